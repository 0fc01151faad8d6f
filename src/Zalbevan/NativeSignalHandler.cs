/*
 * Installs one managed callback as the native handler for five fatal signals through libc
 * sigaction. When one of those signals arrives, it builds a text crash report, hands it to logging
 * and telemetry, and then aborts the process. Initialize stores the delegate in a static field,
 * turns it into a function pointer and registers it for each signal. The callback first resets all
 * five signals to their default handling, so the final abort call ends the process instead of
 * re-entering the handler. The report combines process details, selected environment variables,
 * the parts of one colon-separated variable and a managed stack trace.
 */
namespace Zalbevan
{
    #region Usings

    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;

    using Zalbevan.Service;

    #endregion

    /// <summary>Handles native crash signals and reports them.</summary>
    public static class NativeSignalHandler
    {
        #region Private Fields

        private const Int32 SIGILL = 4;
        private const Int32 SIGABRT = 6;
        private const Int32 SIGFPE = 8;
        private const Int32 SIGBUS = 10;
        private const Int32 SIGSEGV = 11;
        private const Int32 SA_SIGINFO = 0x40;
        private static readonly IntPtr SIG_DFL = IntPtr.Zero;
        /// <summary>
        /// Holds the delegate for the process lifetime. Native code keeps only the function pointer
        /// made from it, so without this reference the garbage collector could reclaim the delegate
        /// and a later signal would call into freed code.
        /// </summary>
        private static SignalHandler _signalHandler;

        #endregion

        #region Private Delegates

        /// <summary>
        /// Cdecl matches the three-argument handler form that native code calls when SA_SIGINFO is
        /// set: signal number, pointer to signal info, and a context pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SignalHandler(Int32 signal, IntPtr info, IntPtr context);

        #endregion

        #region Private Structs

        /// <summary>
        /// Mirrors the native sigaction argument in field order; only the handler pointer, mask and
        /// flags are filled in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SignalStruct
        {
            public IntPtr sa_sigaction;

            /// <summary>
            /// The mask is always zero, so no extra signals are blocked while the handler runs.
            /// </summary>
            public UInt32 sa_mask;

            public Int32 sa_flags;
        }

        /// <summary>
        /// Read from the info pointer passed to the handler; only si_pid and si_uid are used in the
        /// report.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SignalInfo
        {
            public Int32 si_signo;  // Signal number
            public Int32 si_errno;  // Error number
            public Int32 si_code;   // Signal code
            public Int32 si_pid;    // Sending process ID
            public Int32 si_uid;    // Real user ID of sending process
            public Int32 si_status; // Exit value or signal
            public IntPtr si_addr;  // Memory location that caused the error
            public IntPtr si_value; // Signal value
        }

        #endregion

        #region Native Methods

        [DllImport("libc")]
        private static extern Int32 sigaction(Int32 signal, ref SignalStruct action, IntPtr oldAction);

        [DllImport("libc")]
        private static extern void abort();

        [DllImport("libproc")]
        private static extern Int32 proc_pidpath(Int32 pid, StringBuilder buffer, UInt32 bufferSize);

        #endregion

        /// <summary>
        /// Maps the five handled signal numbers to their names; any other number, such as 2, gives
        /// "Unknown signal".
        /// </summary>
        internal static String GetActionTypeString(Int32 signal)
        {
            switch (signal)
            {
                case SIGILL:
                    return "SIGILL";
                case SIGABRT:
                    return "SIGABRT";
                case SIGFPE:
                    return "SIGFPE";
                case SIGBUS:
                    return "SIGBUS";
                case SIGSEGV:
                    return "SIGSEGV";
                default:
                    return "Unknown signal";
            }
        }

        /// <summary>Initializes the handler and registers it for the specified signals.</summary>
        public static void Initialize()
        {
            // Assigning the static field in the same statement keeps the delegate reachable before
            // any pointer to it is handed to native code.
            var handler = _signalHandler = HandleSignal;

            RegisterSignalHandler(SIGSEGV, handler);
            RegisterSignalHandler(SIGABRT, handler);
            RegisterSignalHandler(SIGFPE, handler);
            RegisterSignalHandler(SIGILL, handler);
            RegisterSignalHandler(SIGBUS, handler);
            Tracer.Trace("Native signal handlers registered");
        }

        private static void RegisterSignalHandler(Int32 signal, SignalHandler handler)
        {
            // SA_SIGINFO selects the three-argument calling form declared by SignalHandler;
            // without it the info argument would not carry the signal details read later.
            var action = new SignalStruct
            {
                sa_sigaction = Marshal.GetFunctionPointerForDelegate(handler),
                sa_flags = SA_SIGINFO,
                sa_mask = 0,
            };

            // The return value is ignored, so a failed registration leaves that signal's earlier
            // handling in place without any notice.
            sigaction(signal, ref action, IntPtr.Zero);
        }

        private static void HandleSignal(Int32 signal, IntPtr info, IntPtr context)
        {
            // Runs before anything else so that abort at the end, which raises SIGABRT, takes the
            // default action instead of calling this method again.
            RestoreDefaultHandlers();

            // PtrToStructure copies the native fields, in declared order, into a managed value.
            var signalInfo = Marshal.PtrToStructure<SignalInfo>(info);
            var buildType = Helpers.IsDebugBuild() ? "Debug" : "Release";

            var report = new StringBuilder();
            report.AppendLine("Crash Detected");
            report.AppendLine($"{signal} - {GetSignalName(signal)}");
            report.AppendLine($"Timestamp: {Tracer.GetDateTime()}");
            report.AppendLine($"LP PID: {Environment.ProcessId}");
            report.AppendLine($"{buildType}");
            report.AppendLine($"Thread Id: {Environment.CurrentManagedThreadId}");
            report.AppendLine($"Machine name: {Environment.MachineName}");
            report.AppendLine($"OSVersion: {Environment.OSVersion}");

            // The pid comes from the signal info as delivered and is used both in the "Crashed"
            // line and to look up an executable path.
            var pid = signalInfo.si_pid;
            var processPath = GetProcessNameByPid(pid);

            report.AppendLine($"Crashed: PID: {pid}, Path: {processPath}, UID: {signalInfo.si_uid}");
            report.AppendLine();
            report.AppendLine("--- Environment variables ---");

            // Each name is printed with its value, or with an empty value when the variable is
            // unset; a name appears once for every time it is listed.
            var variableNames = new[]
            {
                "DYLD_LIBRARY_PATH",
                "PATH",
                "DYLD_LIBRARY_PATH",
                "LD_LIBRARY_PATH",
                "DYLD_FRAMEWORK_PATH",
                "MONO_PATH",
                "DYLD_FALLBACK_LIBRARY_PATH",
                "DOTNET_ROOT",
            };

            for (var i = 0; i < variableNames.Length; i++)
            {
                var variableName = variableNames[i];

                report.AppendLine($"{variableName}: {Environment.GetEnvironmentVariable(variableName) ?? ""}");
            }

            var pathVariable = Environment.GetEnvironmentVariable("CFNETWORK_LIBRARY_PATH");

            report.AppendLine("--- Path variables parts ---");

            // If the variable is unset, the section header is still written with no entries. Split
            // keeps empty parts, so "a::b" prints three quoted lines: "a", "" and "b".
            var paths = pathVariable?.Split(':', StringSplitOptions.None) ?? Array.Empty<String>();

            for (var i = 0; i < paths.Length; i++)
            {
                var path = paths[i];

                report.AppendLine($"  \"{path}\"");
            }

            // StackTrace(true) asks for file and line data; any failure is written into the report
            // instead, so the remaining steps still run.
            try
            {
                var stackTrace = new StackTrace(true);

                report.AppendLine();
                report.AppendLine("--- StackTrace ---");
                report.AppendLine(stackTrace.ToString());
            }
            catch (Exception ex)
            {
                report.AppendLine($"--- Unable to get stack backtrace ---\n{ex}");
            }

            // The report is logged, sent as a crash report and flushed before abort ends the
            // process; abort does not return.
            Tracer.Fatal(report.ToString());
            SentryTelemetry.SendCrashReport(new NativeCrashException(report.ToString()), null);
            ScarifTelemetry.Instance.Flush();
            Tracer.Warning("Abort");

            abort();
        }

        private static void RestoreDefaultHandlers()
        {
            SetDefaultHandler(SIGSEGV);
            SetDefaultHandler(SIGABRT);
            SetDefaultHandler(SIGFPE);
            SetDefaultHandler(SIGILL);
            SetDefaultHandler(SIGBUS);
        }

        /// <summary>
        /// A zero handler pointer with no flags restores the system default action for the signal.
        /// </summary>
        private static void SetDefaultHandler(Int32 signal)
        {
            var action = new SignalStruct
            {
                sa_sigaction = SIG_DFL,
                sa_flags = 0,
                sa_mask = 0,
            };

            sigaction(signal, ref action, IntPtr.Zero);
        }

        /// <summary>
        /// Returns "Unknown" when proc_pidpath returns zero or less, or when the call throws, for
        /// example if the library cannot be loaded; in that case the exception is logged as a
        /// warning. The buffer's capacity, 4096, is passed as the size limit.
        /// </summary>
        private static String GetProcessNameByPid(Int32 pid)
        {
            const String UnknownPath = "Unknown";
            var processPath = UnknownPath;

            try
            {
                var pathBuffer = new StringBuilder(0x1000);

                if (proc_pidpath(pid, pathBuffer, (UInt32)pathBuffer.Capacity) > 0)
                {
                    processPath = pathBuffer.ToString();
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning($"Unable to get process name by pid: {pid}, exception: ", ex);
            }

            return processPath;
        }

        /// <summary>
        /// Same mapping as GetActionTypeString; it supplies the name on the report's signal line.
        /// </summary>
        private static String GetSignalName(Int32 signal)
        {
            switch (signal)
            {
                case SIGILL:
                    return "SIGILL";
                case SIGABRT:
                    return "SIGABRT";
                case SIGFPE:
                    return "SIGFPE";
                case SIGBUS:
                    return "SIGBUS";
                case SIGSEGV:
                    return "SIGSEGV";
                default:
                    return "Unknown signal";
            }
        }
    }
}
