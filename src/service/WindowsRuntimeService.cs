/*
 * Runs a Windows service that starts one Python child process inside a job object and keeps it
 * there until the service stops. The constructor checks the seven service arguments. OnStart
 * checks the interpreter and selector files against their SHA-256 pins and holds them open. It
 * then creates the job, starts the child suspended, assigns it to the job and resumes it. A
 * watchdog thread waits on a duplicated process handle and stops the service if the child exits on
 * its own. Every change to the handles and locks happens under gate, and StopOwned undoes whatever
 * OnStart managed to set up.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public sealed class WindowsRuntimeService : ServiceBase
{
    private readonly string python;
    private readonly string pythonPin;
    private readonly string selector;
    private readonly string selectorPin;
    private readonly string configuration;
    private readonly string controlPolicyPin;
    private readonly object gate = new object();
    /// <summary>
    /// Zero means no job is held. OnStart refuses to run again while this or process is nonzero.
    /// </summary>
    private IntPtr job = IntPtr.Zero;
    private IntPtr process = IntPtr.Zero;
    private FileStream pythonLock;
    private FileStream selectorLock;
    /// <summary>
    /// Set by StopOwned so that the watchdog ignores a child exit that the service itself caused.
    /// </summary>
    private bool stopping;
    /// <summary>
    /// True once the child is in the job. Until then StopOwned must end the child with
    /// TerminateProcess, because terminating the job would not reach it.
    /// </summary>
    private bool assigned;
    private Thread watchdog;

    /// <summary>
    /// The sequential layouts below mirror the native job and process structures. Their sizes go to
    /// the API calls through Marshal.SizeOf, so the field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Basic {
        public long processTime, jobTime; public uint flags; public UIntPtr minWorking, maxWorking; public uint activeLimit;
        public UIntPtr affinity; public uint priority, scheduling; }
    [StructLayout(LayoutKind.Sequential)] private struct Extended { public Basic basic;
        public ulong rOps, wOps, oOps, rBytes, wBytes, oBytes; public UIntPtr processMemory, jobMemory, peakProcess, peakJob; }
    [StructLayout(LayoutKind.Sequential)] private struct Accounting {
        public long user, kernel, periodUser, periodKernel; public uint faults, total, active, terminated; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Startup {
        public uint size; public string reserved, desktop, title;
        public uint x, y, xSize, ySize, xChars, yChars, fill, flags; public ushort show, reserved2;
        public IntPtr bytes, input, output, error; }
    [StructLayout(LayoutKind.Sequential)] private struct ProcessInformation {
        public IntPtr process, thread; public uint processId, threadId; }

    [DllImport("kernel32", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr CreateJobObject(IntPtr attrs, string name);
    [DllImport("kernel32", SetLastError=true)] private static extern bool SetInformationJobObject(IntPtr job, int kind, ref Extended value, uint size);
    [DllImport("kernel32", SetLastError=true)] private static extern bool QueryInformationJobObject(IntPtr job, int kind, out Accounting value, uint size, out uint returned);
    [DllImport("kernel32", SetLastError=true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32", SetLastError=true)] private static extern bool TerminateJobObject(IntPtr job, uint code);
    [DllImport("kernel32", SetLastError=true)] private static extern bool TerminateProcess(IntPtr process, uint code);
    [DllImport("kernel32", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool CreateProcess(string app,
        StringBuilder command, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string cwd, ref Startup startup,
        out ProcessInformation info);
    [DllImport("kernel32", SetLastError=true)] private static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32", SetLastError=true)] private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32", SetLastError=true)] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32", SetLastError=true)] private static extern bool DuplicateHandle(IntPtr source, IntPtr handle,
        IntPtr target, out IntPtr copy, uint access, bool inherit, uint options);

    public WindowsRuntimeService(string[] args)
    {
        // Takes exactly seven arguments: the service name, then three path and pin pairs. The name
        // must match the fixed prefix, optionally followed by a suffix of up to 40 letters, digits
        // or hyphens.
        if (args.Length != 7 || !Regex.IsMatch(args[0], @"\AODRE-PQC-Native(?:-[A-Za-z0-9-]{1,40})?\z"))
            throw new ArgumentException("SERVICE_ARGUMENT_CONTRACT");
        ServiceName = args[0];
        python = Absolute(args[1]); pythonPin = Pin(args[2]);
        selector = Absolute(args[3]); selectorPin = Pin(args[4]);
        configuration = Absolute(args[5]); controlPolicyPin = Pin(args[6]);
        CanStop = true; CanShutdown = true; AutoLog = false;
    }
    /// <summary>
    /// A pin is accepted only as 64 uppercase hex digits. That matches the uppercase, dash-free
    /// form LockPinned compares against.
    /// </summary>
    private static string Pin(string value) { if (!Regex.IsMatch(value, @"\A[0-9A-F]{64}\z")) throw new ArgumentException("SERVICE_PIN_REQUIRED"); return value; }
    private static string Absolute(string value) {
        // Rejects UNC paths and paths containing quotes or line breaks. It also rejects any path
        // that GetFullPath would change, ignoring case, so relative segments such as "C:\a\..\b"
        // fail.
        if (string.IsNullOrEmpty(value) || value.IndexOfAny(new char[]{'\0','\r','\n','"'})>=0
            || !Path.IsPathRooted(value) || value.StartsWith(@"\\")
            || !string.Equals(value, Path.GetFullPath(value), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("SERVICE_LOCAL_ABSOLUTE_PATH_REQUIRED");
        return value;
    }
    private static string Quote(string value) {
        // Doubles trailing backslashes so the closing quote is not escaped. For example, C:\dir\
        // becomes "C:\dir\\". Embedded quotes cannot occur because Absolute rejects them.
        int slashes = value.Length - value.TrimEnd(new char[]{'\\'}).Length;
        return "\"" + value + new string('\\', slashes) + "\"";
    }
    private static FileStream LockPinned(string path, string pin, bool executable) {
        // Checks the file and every ancestor directory up to the drive root, and throws if any of
        // them is a reparse point.
        for (string parent = path; parent != null; parent = Path.GetDirectoryName(parent)) {
            if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("SERVICE_INPUT_REPARSE_POINT");
            if (Path.GetPathRoot(parent) == parent) break;
        }
        // FileShare.Read denies writers for as long as the stream stays open, so the bytes hashed
        // below stay fixed until StopOwned disposes it.
        FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try {
            // Executables may be up to 64 MiB and other inputs up to 1 MiB. Empty files are
            // rejected.
            if (stream.Length <= 0 || stream.Length > (executable ? 67108864 : 1048576)) throw new InvalidOperationException("SERVICE_INPUT_SIZE");
            if (executable && (stream.ReadByte()!=0x4d || stream.ReadByte()!=0x5a))
                throw new InvalidOperationException("SERVICE_EXECUTABLE_FORMAT");
            stream.Position = 0;
            using (SHA256 hash = SHA256.Create())
                if (BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "") != pin)
                    throw new InvalidOperationException("SERVICE_INPUT_PIN_MISMATCH");
            // The stream is rewound and handed to the caller, which owns it from here. It is
            // disposed here only when a check fails.
            stream.Position = 0;
            return stream;
        } catch { stream.Dispose(); throw; }
    }

    protected override void OnStart(string[] ignored)
    {
        lock (gate) {
            if (job != IntPtr.Zero || process != IntPtr.Zero) throw new InvalidOperationException("SERVICE_ALREADY_STARTED");
            stopping = false; assigned = false;
            try {
                // The locks are taken before anything is launched, so the files cannot change
                // between verification and process creation.
                pythonLock = LockPinned(python, pythonPin, true);
                selectorLock = LockPinned(selector, selectorPin, false);
                job = CreateJobObject(IntPtr.Zero, null); if (job==IntPtr.Zero) throw new Win32Exception();
                Extended limits = new Extended(); limits.basic.flags = 0x00002000; // kill-on-close boundary
                if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(Extended)))) throw new Win32Exception();
                Startup startup = new Startup(); startup.size = (uint)Marshal.SizeOf(typeof(Startup));
                // Passing python as the application name as well means the quoted command line
                // cannot redirect which executable runs.
                StringBuilder cmd = new StringBuilder(Quote(python)+" -I -B "+Quote(selector)+" runtime-start --config "+Quote(configuration)+" --control-policy-sha256 "+controlPolicyPin); // manually quoted; lpApplicationName pinned
                string blocks="";
                // The child gets only these variables, when they are set, plus
                // PYTHONDONTWRITEBYTECODE. Each entry ends in a null and a second null ends the
                // block.
                foreach (string key in new string[]{"SYSTEMROOT","WINDIR","TEMP","TMP"}) {
                    string ev=Environment.GetEnvironmentVariable(key); if(!string.IsNullOrEmpty(ev)) blocks+=key+"="+ev+"\0";
                }
                blocks+="PYTHONDONTWRITEBYTECODE=1\0\0";
                IntPtr env = Marshal.StringToHGlobalUni(blocks);
                ProcessInformation pi;
                try {
                    const uint createSuspended=0x00000004, createUnicodeEnv=0x00000400,
                        createNoWindow=0x08000000;
                    // The child starts suspended, inherits no handles and runs in the selector's
                    // directory. It does no work until it has been placed in the job.
                    if (!CreateProcess(python, cmd, IntPtr.Zero, IntPtr.Zero, false, createSuspended|createUnicodeEnv|createNoWindow,
                        env, Path.GetDirectoryName(selector), ref startup, out pi)) throw new Win32Exception();
                }
                finally { Marshal.FreeHGlobal(env); }
                process = pi.process;
                try {
                    if (!AssignProcessToJobObject(job, process)) throw new Win32Exception();
                    // Even if job assignment fails, a process created suspended can be
                    // terminated directly while it is still exclusively owned here.
                    assigned = true;
                    // ResumeThread returns uint.MaxValue on failure. That leaves assigned true, so
                    // the catch below ends the child through the job.
                    if (ResumeThread(pi.thread)==uint.MaxValue) throw new Win32Exception();
                }
                finally { CloseHandle(pi.thread); }
                IntPtr retained;
                // The watchdog gets its own handle, so StopOwned can close process while the wait
                // is still pending.
                if (!DuplicateHandle(GetCurrentProcess(), process, GetCurrentProcess(), out retained, 0, false, 2))
                    throw new Win32Exception();
                watchdog = new Thread(delegate(){ MonitorChild(retained); });
                watchdog.IsBackground = true;
                // If the thread never starts, nothing else would close retained, so it is closed
                // here.
                try { watchdog.Start(); } catch { CloseHandle(retained); throw; }
            }
            catch {
                ExitCode = 1066;
                // Cleans up whatever part of the startup succeeded. This runs while gate is still
                // held, as StopOwned requires.
                StopOwned();
                throw;
            }
        }
    }
    private void MonitorChild(IntPtr retained) {
        try {
            // DuplicateHandle gives the watchdog an independent object reference, so
            // closing the primary handle cannot invalidate this WaitForSingleObject call.
            WaitForSingleObject(retained, uint.MaxValue);
            // Stops only when the exit was unexpected and this thread is still the current
            // watchdog. A watchdog left over from an earlier run must not stop a newer one.
            lock (gate) { if (stopping || watchdog != Thread.CurrentThread) return; ExitCode = 1066; }
            // Called after gate is released. Stop ends in OnStop, which takes gate itself.
            Stop();
        }
        finally { CloseHandle(retained); }
    }
    /// <summary>
    /// The caller must hold gate. Each resource is cleared as it is released, so the method can run
    /// on any partly started state.
    /// </summary>
    private void StopOwned() {
        stopping = true;
        // If the child is still suspended between CreateProcess and job
        // assignment, terminate only that exclusive handle.
        if (process != IntPtr.Zero && !assigned) {
            if (!TerminateProcess(process,1) || WaitForSingleObject(process,5000)!=0)
                throw new InvalidOperationException("SERVICE_SUSPENDED_CHILD_STOP_FAILED");
        }
        if (job != IntPtr.Zero) {
            // Terminating the job also ends any processes the child started inside it.
            if (!TerminateJobObject(job,1)) throw new Win32Exception();
            Stopwatch timeout=Stopwatch.StartNew();
            while(true){Accounting accounting;uint returned;
                // Polls the job's active process count every 20 ms, for up to 15 seconds, until it
                // reaches zero. Only then is the handle closed.
                if(!QueryInformationJobObject(job,1,out accounting,(uint)Marshal.SizeOf(typeof(Accounting)),out returned)
                    || returned!=Marshal.SizeOf(typeof(Accounting)))
                    throw new Win32Exception();
                if(accounting.active==0)break;
                if(timeout.ElapsedMilliseconds>=15000)
                    throw new InvalidOperationException("SERVICE_OWNED_JOB_STOP_TIMEOUT");
                Thread.Sleep(20);}
            CloseHandle(job);job=IntPtr.Zero;
        }
        if (process != IntPtr.Zero) { CloseHandle(process); process = IntPtr.Zero; }
        assigned = false;
        // The file locks are released last, after the child and its job are gone.
        if (selectorLock != null) { selectorLock.Dispose(); selectorLock = null; }
        if (pythonLock != null) { pythonLock.Dispose(); pythonLock = null; }
    }
    protected override void OnStop() { lock(gate) StopOwned(); }
    /// <summary>
    /// A system shutdown follows the same path as a normal stop.
    /// </summary>
    protected override void OnShutdown() { OnStop(); }
    /// <summary>
    /// The command-line arguments go to the constructor. The arguments passed to OnStart are
    /// ignored.
    /// </summary>
    public static void Main(string[] args){ ServiceBase.Run(new WindowsRuntimeService(args)); }
}
