/*
 * Runs an AppleScript or other OSA script through the osascript tool and reports its exit status,
 * collecting both output streams into one string; a failure to start the tool is traced and
 * reported as false.
 */
namespace Zalbevan
{
    using System;
    using System.Diagnostics;

    public static class AppleScript
    {
        /// <summary>
        /// Runs the script with osascript -e, the arguments after it and, when given, -l language.
        /// output gets what osascript printed (empty on a clean success); true when it exited 0.
        /// </summary>
        public static Boolean TryRun(String script, String[] arguments, String language, ref String output)
        {
            try
            {
                // ArgumentList passes each item as its own argument, so the script text needs no
                // quoting. -l must come before -e, and the extra arguments after the script go to
                // the script's run handler.
                var startInfo = new ProcessStartInfo("osascript")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };

                if (!language.IsNullOrEmpty())
                {
                    startInfo.ArgumentList.Add("-l");
                    startInfo.ArgumentList.Add(language);
                }

                startInfo.ArgumentList.Add("-e");
                startInfo.ArgumentList.Add(script);

                foreach (var argument in arguments ?? Array.Empty<String>())
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using (var process = Process.Start(startInfo))
                {
                    // Standard error is drained asynchronously while standard output is read, so
                    // neither pipe can fill up and stall osascript. Output puts stdout before
                    // stderr and trims trailing newlines, so "ok\n" becomes "ok".
                    var error = process.StandardError.ReadToEndAsync();
                    var printed = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    output = (printed + error.Result).TrimEnd('\n');
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                // output keeps whatever value the caller passed in.
                Tracer.Warning("AppleScript could not run", e);
                return false;
            }
        }
    }
}
