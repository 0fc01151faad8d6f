namespace BeldaZo;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Zalbevan;

/// <summary>
/// Installs handlers for fatal native signals. Once one of them arrives, the process always ends
/// through abort.
/// </summary>
public static class NativeSignalHandler
{
    // Unix signal constants          
    const Int32 SIGABRT = 6;        // abort() - the main one for crashes
    const Int32 SIGSEGV = 11;       // Segmentation fault
    const Int32 SIGILL = 4;         // Illegal instruction 
    const Int32 SIGFPE = 8;         // Floating point exception
    const Int32 SIGBUS = 10;        // Bus error
    /// <summary>
    /// Requests the three-argument handler form, so the handler receives a siginfo pointer with the
    /// sender's details.
    /// </summary>
    const Int32 SA_SIGINFO = 0x40;  // Use three-argument signal handler (needed for process info)

    // Delegate for signal handler
    private delegate void SignalHandlerDelegate(Int32 signal, IntPtr info, IntPtr context);

    // Structure for sigaction
    [StructLayout(LayoutKind.Sequential)]
    private struct SigActionStruct
    {
        public IntPtr Handler;     // Function pointer to handler
        public UInt32 Mask;
        public Int32 Flags;
    }

    // Structure for siginfo_t - this gives us sender process info
    [StructLayout(LayoutKind.Sequential)]
    private struct SigInfoStruct
    {
        public Int32 si_signo;       // Signal number
        public Int32 si_errno;       // Error number
        public Int32 si_code;        // Signal code
        public Int32 si_pid;         // Sending process ID (this is what we want!)
        public Int32 si_uid;         // Sending user ID
        public Int32 si_status;      // Exit value or signal
        public IntPtr si_addr;       // Faulting address
        public IntPtr si_value;      // Signal value
    }

    // Import sigaction - the function that sets up signal handlers
    [DllImport("libc", EntryPoint = "sigaction")]
    private static extern Int32 sigaction(Int32 signal, ref SigActionStruct action, IntPtr oldAction);

    // Import abort - to force termination after logging
    [DllImport("libc", EntryPoint = "abort")]
    private static extern void abort();

    // Import proc_pidpath - to get process name from PID
    [DllImport("libproc", EntryPoint = "proc_pidpath")]
    private static extern Int32 proc_pidpath(Int32 pid, StringBuilder buffer, UInt32 bufferSize);

    // Store our handler so it doesn't get garbage collected
    private static SignalHandlerDelegate s_handler;

    // Get default handler pointer (needed to restore default behavior)
    static readonly IntPtr s_defaultHandler;

    public static void Initialize()
    {
        // Keep reference to prevent garbage collection
        s_handler = HandleSignal;

        // Register handlers for the important crash signals
        RegisterSignalHandler(SIGABRT, s_handler);  // Most important - catches abort() calls
        RegisterSignalHandler(SIGSEGV, s_handler);  // Segfaults
        RegisterSignalHandler(SIGILL, s_handler);   // Illegal instructions  
        RegisterSignalHandler(SIGFPE, s_handler);   // Floating point errors
        RegisterSignalHandler(SIGBUS, s_handler);   // Bus errors

        Zalbevan.Tracer.Trace("Native signal handlers installed");
    }

    /// <summary>
    /// Each call replaces any earlier action for the signal. The previous action is discarded
    /// because oldAction is passed as null.
    /// </summary>
    private static void RegisterSignalHandler(Int32 signal, SignalHandlerDelegate handler)
    {
        var action = new SigActionStruct
        {
            Handler = Marshal.GetFunctionPointerForDelegate(handler),
            Mask = 0,
            Flags = SA_SIGINFO  // Use SA_SIGINFO to get sender process information
        };

        // Install the signal handler
        sigaction(signal, ref action, IntPtr.Zero);
    }

    /// <summary>
    /// Runs on the faulting thread, in signal context. Every path ends in abort, so this method
    /// never returns to the faulting code.
    /// </summary>
    private static void HandleSignal(Int32 signal, IntPtr info, IntPtr context)
    {
        // Build a detailed crash report
        var crashReport = new StringBuilder();

        // The finally block guarantees abort even when a reporting step throws. Exceptions are not
        // caught at this level.
        try
        {
            // RESTORE DEFAULT HANDLERS IMMEDIATELY
            RestoreDefaultHandlers();

            // Extract sender process information from siginfo_t
            var siginfo = Marshal.PtrToStructure<SigInfoStruct>(info);
            var senderPid = siginfo.si_pid;
            // If the lookup fails, the report shows "<unknown>" rather than failing.
            var senderProcessName = GetProcessNameByPid(senderPid);

            var release_name = Zalbevan.Helpers.IsDebugBuild() ? "FenraRenDev" : "FenraRen";

            crashReport.AppendLine("=== NATIVE CRASH REPORT ===");

            crashReport.AppendLine($@"Received signal {signal} ({GetSignalName(signal)})");

            crashReport.AppendLine($@"Time: {Zalbevan.Tracer.GetDateTime()}");

            crashReport.AppendLine($@"Process ID: {Environment.ProcessId}");

            crashReport.AppendLine($@"Release Name: {release_name}");

            crashReport.AppendLine($@"Thread: {Environment.CurrentManagedThreadId}");

            crashReport.AppendLine($@"Machine Name: {Environment.MachineName}");

            crashReport.AppendLine($@"Environment.OSVersion: {Environment.OSVersion}");

            crashReport.AppendLine($@"Sender PID: {senderPid}, Sender Process: {senderProcessName}, Sender UID: {siginfo.si_uid}");
            crashReport.AppendLine();

            // Add key environment variables
            crashReport.AppendLine("=== KEY ENVIRONMENT VARIABLES ===");
            // Unset variables print with an empty value, so every listed name always appears in
            // the report.
            var keyVars = new[] { "TMPDIR", "USER", "HOME", "SHLVL", "Garlanix_Dev", "Garlanix_ModuleDevFolder", "GarlanixDev_ModuleDevFolder", "LC_CTYPE", "LD_LIBRARY_PATH" };

            for (var i = 0; i < keyVars.Length; i++)
            {
                var varName = keyVars[i];
                crashReport.AppendLine($"{varName}={Environment.GetEnvironmentVariable(varName) ?? ""}");
            }
            var dyldLibraryPath = Environment.GetEnvironmentVariable("DYLD_LIBRARY_PATH");
            crashReport.AppendLine($"DYLD_LIBRARY_PATH=");
            // An unset variable yields one empty entry. A value like "/a:/b" yields two indented
            // lines, "  /a" and "  /b".
            var libraryPaths = (dyldLibraryPath ?? "").Split(':');
            for (var i = 0; i < libraryPaths.Length; i++)
            {
                var libraryPath = libraryPaths[i];
                crashReport.AppendLine($"  {libraryPath}");
            }

            // Capture managed stack trace
            try
            {
                // Passing true requests file and line details wherever symbols are available.
                var stackTrace = new StackTrace(true);
                crashReport.AppendLine();
                crashReport.AppendLine("=== C# STACK TRACE ===");
                crashReport.AppendLine(stackTrace.ToString());
            }
            catch (Exception ex)
            {
                // A failed capture is recorded in the report itself, so the remaining steps still
                // run.
                crashReport.AppendLine($"Failed to capture C# stack trace: {ex}");
            }

            // Log comprehensive crash information
            Tracer.Fatal(crashReport.ToString());

            // Steps run in this order: log first, so the report exists even if a later step
            // throws. Telemetry is sent and flushed before abort, because abort skips normal
            // managed shutdown.
            SystemSleepManager.Instance.Stop();

            Zalbevan.Service.SentryTelemetry.SendCrashReport(new NativeCrashException(crashReport.ToString()));

            ScarifTelemetry.Instance.Flush();

            Tracer.Warning($"Terminating explicitly.");
        }

        finally
        {
            // Force termination
            abort();
        }
    }

    /// <summary>
    /// Must cover the same five signals that Initialize registers. Otherwise a signal raised during
    /// reporting would re-enter the handler.
    /// </summary>
    private static void RestoreDefaultHandlers()
    {
        SetDefaultHandler(SIGABRT);
        SetDefaultHandler(SIGSEGV);
        SetDefaultHandler(SIGILL);
        SetDefaultHandler(SIGFPE);
        SetDefaultHandler(SIGBUS);
    }

    /// <summary>
    /// Flags is set to 0, dropping the flag used at registration.
    /// </summary>
    private static void SetDefaultHandler(Int32 signal)
    {
        var action = new SigActionStruct
        {
            Handler = s_defaultHandler,
            Mask = 0,
            Flags = 0
        };

        sigaction(signal, ref action, IntPtr.Zero);
    }

    // Helper method to get process name from PID using libproc
    private static String GetProcessNameByPid(Int32 pid)
    {
        var processName = "<unknown>";

        try
        {
            // proc_pidpath returns the path length on success, or 0 or less on failure. On failure
            // the default name is kept.
            var buffer = new StringBuilder(1024);  // PROC_PIDPATHINFO_MAXSIZE

            if (proc_pidpath(pid, buffer, (UInt32)buffer.Capacity) > 0)
            {
                processName = buffer.ToString();
            }
        }
        catch (Exception ex)
        {
            Zalbevan.Tracer.Warning($"Failed to lookup process name for PID {pid}.", ex);
        }

        return processName;
    }

    internal static String GetSignalName(int signal)
    {
        // Unlisted signal numbers still produce readable text that includes the number.
        return signal switch
        {
            SIGABRT => "SIGABRT (Abort)",
            SIGSEGV => "SIGSEGV (Segmentation fault)",
            SIGILL => "SIGILL (Illegal instruction)",
            SIGFPE => "SIGFPE (Floating point exception)",
            SIGBUS => "SIGBUS (Bus error)",
            _ => $"Unknown signal {signal}"
        };
    }
}
