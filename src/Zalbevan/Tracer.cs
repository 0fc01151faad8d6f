/*
 * Every trace call funnels into Write, which formats one line and, under a single lock, writes it
 * to standard error and, unless disabled, appends it to Zalbevan.log. The log folder is Logs under
 * the parent of the data directory, that is <ApplicationData>/Zalbevan/Logs. ClearLogDirectory
 * takes the same lock, so deleting never interleaves with a write.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>Kinds of trace lines.</summary>
    public enum TraceType
    {
        Info,
        Warning,
        Error,
        Fatal
    }

    /// <summary>
    /// Writes trace lines to standard error and, while the log file is enabled (it is from the
    /// start), to a log file in the Logs folder of the config folder.
    /// </summary>
    public static class Tracer
    {
        private static readonly Object _sync = new Object();
        private static Boolean _logFileEnabled = true;

        public static void Trace(String message) => Write(TraceType.Info, message, null);

        public static void Trace(String message, TraceType traceType) => Write(traceType, message, null);

        public static void Trace(String message, Exception exception) => Write(TraceType.Info, message, exception);

        public static void Warning(String message, Exception exception = null) => Write(TraceType.Warning, message, exception);

        public static void Error(String message, Exception exception) => Write(TraceType.Error, message, exception);

        public static void Error(Exception exception, String message) => Write(TraceType.Error, message, exception);

        public static void Fatal(String message, Exception exception = null) => Write(TraceType.Fatal, message, exception);

        public static String GetDateTime() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

        public static Boolean IsLogFileEnabled() => _logFileEnabled;

        public static void EnableLogFile(Boolean enable) => _logFileEnabled = enable;

        /// <summary>The Logs folder beside the data directory.</summary>
        public static String GetLogDirectory() => Path.Combine(Directory.GetParent(Helpers.GetZalbevanDataDirectory()).FullName, "Logs");

        public static void ClearLogDirectory()
        {
            lock (_sync)
            {
                if (!Directory.Exists(GetLogDirectory()))
                {
                    return;
                }

                foreach (var file in Directory.EnumerateFiles(GetLogDirectory()))
                {
                    // A failed delete is traced through Write, which takes _sync again on this
                    // same thread; C# locks are reentrant, so this does not deadlock.
                    IoHelpers.DeleteFile(file);
                }
            }
        }

        private static void Write(TraceType traceType, String message, Exception exception)
        {
            // The line reads "<yyyy-MM-dd HH:mm:ss.fff> [Warning] message", with a space and the
            // exception's ToString appended when one is given.
            var line = $"{GetDateTime()} [{traceType}] {message}{(exception is null ? "" : " " + exception)}";

            lock (_sync)
            {
                Console.Error.WriteLine(line);

                if (!_logFileEnabled)
                {
                    return;
                }

                try
                {
                    Directory.CreateDirectory(GetLogDirectory());
                    File.AppendAllText(Path.Combine(GetLogDirectory(), "Zalbevan.log"), line + Environment.NewLine);
                }
                catch (Exception e)
                {
                    // Log file failures go only to standard error, not back through Write, so a
                    // broken log folder cannot cause recursion.
                    Console.Error.WriteLine($"Log file not written: {e.Message}");
                }
            }
        }
    }
}
