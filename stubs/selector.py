# Stand-in for the runtime selector: runtime-start --config PATH --control-policy-sha256 PIN checks the
# configuration against its pin, then runs as the runtime until it is stopped.
import hashlib, signal, sys

if len(sys.argv) != 6 or sys.argv[1:3] != ["runtime-start", "--config"] or sys.argv[4] != "--control-policy-sha256":
    sys.exit("usage: selector.py runtime-start --config PATH --control-policy-sha256 PIN")
with open(sys.argv[3], "rb") as config:
    if hashlib.sha256(config.read()).hexdigest().upper() != sys.argv[5]:
        sys.exit("runtime-start: the configuration does not match --control-policy-sha256")
print("runtime started with", sys.argv[3], flush=True)
while True:
    signal.pause()
