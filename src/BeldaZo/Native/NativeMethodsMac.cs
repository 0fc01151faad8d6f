/*
 * Implements the native process and host operations on macOS. The host id comes from parsing the
 * output of the ioreg tool, and process lookup walks the managed process list by name. A polite
 * exit sends SIGTERM through the libc kill call, while a hard kill goes through Process.Kill.
 * Failures while reading the host id or zipping the logs are traced and swallowed rather than
 * thrown.
 */
namespace BeldaZo.Native
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    using AppKit;

    using Zalbevan;

    public class NativeMethodsMac : INativeMethods
    {
        private const Int32 SIGTERM = 15;

        [DllImport("libc", SetLastError = true)]
        private static extern Int32 kill(Int32 pid, Int32 signal);

        /// <summary>The IOPlatformUUID that ioreg reports, or null.</summary>
        public static String GetHostIdStatic()
        {
            try
            {
                var startInfo = new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice") { RedirectStandardOutput = true };

                using (var process = Process.Start(startInfo))
                {
                    // Output is read to the end before WaitForExit, so a full pipe buffer cannot
                    // block the child while this side waits for it to exit.
                    var match = Regex.Match(process.StandardOutput.ReadToEnd(), "\"IOPlatformUUID\" = \"([^\"]+)\"");
                    process.WaitForExit();

                    return match.Success ? match.Groups[1].Value : null;
                }
            }
            catch (Exception e)
            {
                Tracer.Warning("Could not read the host id", e);
                return null;
            }
        }

        public void LaunchConfigTool(String arguments)
        {
            Process.Start(CommonStrings.ConfigWindowPath, arguments)?.Dispose();
        }

        public void LaunchTroubleShooter()
        {
            Process.Start(Path.Combine(Helpers.GetZalbevanApplicationPath(), "Contents", "MacOS", "ZalbevanTroubleshooter"))?.Dispose();
        }

        /// <summary>The id of a running process named as the file name of nameOrPath; 0 when none.</summary>
        public Int32 GetProcessId(String nameOrPath)
        {
            var name = Path.GetFileName(nameOrPath);

            // Matching is exact and case-sensitive on ProcessName, and the first hit wins; for
            // "/x/Contents/MacOS/Tool" the name compared is "Tool". Every process object is
            // disposed, including the matching one, after its Id has been read.
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    if (process.ProcessName == name)
                    {
                        return process.Id;
                    }
                }
            }

            return 0;
        }

        /// <summary>Asks the process to exit (SIGTERM); true when the signal was sent.</summary>
        public Boolean ExitProcess(Int32 processId, Int32 exitCode)
        {
            // kill returns 0 when the signal was delivered and -1 otherwise, with the reason in
            // errno, which SetLastError keeps readable.
            return kill(processId, SIGTERM) == 0;
        }

        public void KillProcess(Int32 processId)
        {
            // GetProcessById throws when no process has that id, so a process that has already
            // exited surfaces as an exception to the caller.
            using (var process = Process.GetProcessById(processId))
            {
                process.Kill();
            }
        }

        /// <summary>Zips the log folder into a dated file on the Desktop.</summary>
        public void ZipLogFilesToDesktop()
        {
            try
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create);
                // The name carries the time to the second. ZipFile.CreateFromDirectory throws when
                // the zip already exists, so a second call within the same second lands in the
                // catch and is only traced.
                var zipPath = Path.Combine(desktop, $"Zalbevan-Logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip");

                ZipFile.CreateFromDirectory(Tracer.GetLogDirectory(), zipPath);
                Tracer.Trace($"Logs zipped to {zipPath}");
            }
            catch (Exception e)
            {
                Tracer.Warning("Could not zip the logs", e);
            }
        }

        public String GetFrontmostApplicationName()
        {
            return NSWorkspace.SharedWorkspace.FrontmostApplication?.LocalizedName;
        }
    }
}
