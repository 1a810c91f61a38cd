/*
 * Tests for WindowsRuntimeService, run on Linux. They call its non-public lifecycle methods by
 * reflection and inspect the launched Python process through /proc. Each test instance copies the
 * stub python.exe and selector.py into a fresh temp directory, writes a config file there, and
 * builds the arguments with SHA-256 pins of those copies. Dispose stops any service that was
 * created before it deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

public sealed class WindowsRuntimeServiceTests : IDisposable
{
    /// <summary>
    /// A well-formed pin of 64 uppercase hex digits, used where the file's real hash is not needed.
    /// </summary>
    const string Pin = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";
    /// <summary>
    /// Resolves the stubs folder four levels above the build output directory.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    readonly string dir = Path.Combine(Path.GetTempPath(), "runtime-" + Guid.NewGuid().ToString("N"));
    readonly string python, selector, config;
    WindowsRuntimeService service;

    public WindowsRuntimeServiceTests()
    {
        Directory.CreateDirectory(dir);
        python = Path.Combine(dir, "python.exe"); selector = Path.Combine(dir, "selector.py"); config = Path.Combine(dir, "runtime.conf");
        File.Copy(Path.Combine(Stubs, "python.exe"), python);
        File.Copy(Path.Combine(Stubs, "selector.py"), selector);
        File.WriteAllText(config, "policy: test\n");
    }
    public void Dispose() { if (service != null) Call("OnStop"); Directory.Delete(dir, true); }

    /// <summary>
    /// BitConverter.ToString gives "AB-CD-…", so stripping the dashes yields the same uppercase
    /// form as Pin. The constructor test shows a lowercase pin is refused.
    /// </summary>
    static string Sha256(string path) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""); }
    /// <summary>
    /// Argument order is service name, python path and pin, selector path and pin, config path and
    /// pin. The python pin always hashes the real copy, even when pythonPath points at a symlink.
    /// </summary>
    WindowsRuntimeService Service(string pythonPath = null, string selectorPin = null, string configPin = null) =>
        service = new WindowsRuntimeService(new[] { "ODRE-PQC-Native", pythonPath ?? python, Sha256(python), selector,
            selectorPin ?? Sha256(selector), config, configPin ?? Sha256(config) });
    // mono-service drives the service by reflection; so do these tests.
    void Call(string method, params object[] args)
    {
        // Unwrapping TargetInvocationException lets Assert.Throws see the service's own exception
        // type and message, with its original stack kept.
        try { typeof(WindowsRuntimeService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
    void Start() => Call("OnStart", new object[] { new string[0] });
    // python.exe hands over to python3 through /bin/sh, and cmdline reads empty while python3 is exec'd: match python3 itself.
    int[] Runtimes() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p.All(char.IsDigit)).Where(p => {
        // Zombie entries are skipped: the state letter follows the closing parenthesis of the
        // command name in stat.
        try { return File.ReadAllText("/proc/" + p + "/cmdline").StartsWith("/usr/bin/python3\0-I\0-B\0" + selector + "\0", StringComparison.Ordinal) && !File.ReadAllText("/proc/" + p + "/stat").Contains(") Z "); }
        catch (IOException) { return false; } }).Select(int.Parse).ToArray();
    /// <summary>
    /// Polls every 50 ms and fails the test once 10 seconds pass without the condition holding.
    /// </summary>
    static void Until(Func<bool> condition) { for (var t = Stopwatch.StartNew(); !condition(); Thread.Sleep(50)) Assert.True(t.ElapsedMilliseconds < 10000); }

    [Theory]
    [InlineData(-1, null, "SERVICE_ARGUMENT_CONTRACT")]
    [InlineData(0, "ODRE-PQC-Other", "SERVICE_ARGUMENT_CONTRACT")]
    [InlineData(4, "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", "SERVICE_PIN_REQUIRED")]
    [InlineData(1, "runtime/python.exe", "SERVICE_LOCAL_ABSOLUTE_PATH_REQUIRED")]
    [InlineData(5, "/srv/../runtime.conf", "SERVICE_LOCAL_ABSOLUTE_PATH_REQUIRED")]
    [InlineData(0, "ODRE-PQC-Native-East-2", null)]
    public void ConstructorChecksTheArgumentContract(int index, string value, string error)
    {
        var args = new[] { "ODRE-PQC-Native", "/opt/python.exe", Pin, "/opt/selector.py", Pin, "/etc/runtime.conf", Pin };
        // Index -1 drops the last argument, leaving six; any other index replaces that one
        // argument with value.
        if (index < 0) args = args.Take(6).ToArray(); else args[index] = value;
        // A null error marks a valid case, whose name comes through as ServiceName.
        if (error == null) Assert.Equal(value, new WindowsRuntimeService(args).ServiceName);
        else Assert.Equal(error, Assert.Throws<ArgumentException>(() => new WindowsRuntimeService(args)).Message);
    }

    [Fact]
    public void StartRunsThePinnedRuntimeInItsJobAndStopAndShutdownEndIt()
    {
        Service(); Start();
        Until(() => Runtimes().Length == 1);
        int pid = Runtimes()[0];
        // The selector must run with -I -B, and the config's own hash is passed on after
        // --control-policy-sha256.
        Assert.EndsWith(" -I -B " + selector + " runtime-start --config " + config + " --control-policy-sha256 " + Sha256(config),
            File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ').TrimEnd());
        Assert.Equal(dir, Process.Start(new ProcessStartInfo("readlink", "/proc/" + pid + "/cwd") { RedirectStandardOutput = true,
            UseShellExecute = false }).StandardOutput.ReadToEnd().Trim());
        string[] environment = File.ReadAllText("/proc/" + pid + "/environ").Split('\0');
        Assert.Contains("PYTHONDONTWRITEBYTECODE=1", environment);
        Assert.DoesNotContain(environment, e => e.StartsWith("PATH=") || e.StartsWith("HOME="));
        // While the runtime runs, the selector cannot be opened for writing; after OnStop it can
        // be, as the second open shows.
        Assert.Throws<IOException>(() => new FileStream(selector, FileMode.Open, FileAccess.Write).Dispose());
        Assert.Equal("SERVICE_ALREADY_STARTED", Assert.Throws<InvalidOperationException>(() => Start()).Message);

        Call("OnStop");
        Assert.Empty(Runtimes());
        new FileStream(selector, FileMode.Open, FileAccess.Write).Dispose();
        Start();
        Until(() => Runtimes().Length == 1);
        Call("OnShutdown");
        Assert.Empty(Runtimes());
        // A shutdown after a normal run leaves exit code 0.
        Assert.Equal(0, service.ExitCode);
    }

    [Theory]
    [InlineData("pin", "SERVICE_INPUT_PIN_MISMATCH")]
    [InlineData("format", "SERVICE_EXECUTABLE_FORMAT")]
    [InlineData("empty", "SERVICE_INPUT_SIZE")]
    [InlineData("link", "SERVICE_INPUT_REPARSE_POINT")]
    public void StartRefusesInputsThatDoNotHoldTheirPins(string fault, string error)
    {
        string pythonPath = python;
        // The pin is computed after this rewrite, so the hash matches and only the format check
        // can fail; the empty case likewise reaches the size check.
        if (fault == "format") File.WriteAllText(python, "#!/bin/sh\n");
        if (fault == "empty") File.WriteAllText(python, "");
        if (fault == "link") Process.Start("ln", "-s " + python + " " + (pythonPath = python + ".link")).WaitForExit();
        Service(pythonPath, fault == "pin" ? Pin : null);
        Assert.Equal(error, Assert.Throws<InvalidOperationException>(() => Start()).Message);
        // A refused start sets exit code 1066 and must leave no runtime behind.
        Assert.Equal(1066, service.ExitCode);
        Assert.Empty(Runtimes());
    }

    [Fact]
    public void WatchdogStopsTheServiceWhenTheRuntimeExitsByItself()
    {
        // The pin is taken from "policy: other", but the file then holds "policy: test". The
        // runtime is started with a mismatched config pin, and the test expects it to exit on its
        // own.
        File.WriteAllText(config, "policy: other\n");
        string pin = Sha256(config);
        File.WriteAllText(config, "policy: test\n");
        Service(configPin: pin); Start();
        Until(() => service.ExitCode == 1066);
        // Once the content matches the pin again, the test retries Start until the stopped service
        // accepts it and a runtime appears.
        File.WriteAllText(config, "policy: other\n");
        Until(() => { try { Start(); return true; } catch (InvalidOperationException) { return false; } });
        Until(() => Runtimes().Length == 1);
    }
}
