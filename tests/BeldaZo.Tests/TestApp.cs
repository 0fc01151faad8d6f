/*
 * Gives every test the same separate environment, plus ways to run the program in it. A module
 * initializer makes a temporary home and sets the process environment from Settings before any
 * test runs, and ResetData rebuilds that home's data folder for each test. Launch and Command
 * drive the app in this process, and Capture collects its console text. AppProcess starts the
 * built executable with the same settings in a home of its own, reading its output in the
 * background. SentryListener serves HTTP on a free loopback port and keeps request bodies for the
 * tests to check.
 */
namespace BeldaZo.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using AppKit;

    using Xunit;

    /// <summary>
    /// Runs the program for the tests in a temporary home with the README's settings: in this
    /// process (the AppDelegate over the macOS stand-in) or as its own process, as a user who is
    /// not root (through a user namespace when the tests run as root, as CI does).
    /// </summary>
    internal static class TestApp
    {
        /// <summary>
        /// Two applications with two profiles each, and defaults only for Zalbevan2. RuleTests
        /// depends on exactly these names and on there being no Zalbevan1 defaults.
        /// </summary>
        public const String Profiles = """
            {
              "Applications": [
                { "Name": "Safari", "Profiles": [ { "Name": "browse", "DisplayName": "Browsing" }, { "Name": "read", "DisplayName": "Reading" } ] },
                { "Name": "Mail", "Profiles": [ { "Name": "mail", "DisplayName": "Mailing" }, { "Name": "triage", "DisplayName": "Triage" } ] }
              ],
              "DefaultProfiles": { "Zalbevan2": { "Safari": "read", "Mail": "mail" } }
            }
            """;

        /// <summary>
        /// Climbs five directories from the test output folder to reach the repository, where the
        /// stubs folders used in Settings sit. A different output depth breaks these paths.
        /// </summary>
        public static readonly String RepositoryRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        /// <summary>
        /// Created once per run, the first time the class is used, and not deleted by this code.
        /// </summary>
        public static readonly String Home = Directory.CreateTempSubdirectory("beldazo-tests").FullName;

        /// <summary>
        /// Static fields are set before SetUp replaces PATH, so this keeps the original search
        /// path. Settings can therefore prepend the stubs folder once, not once per call.
        /// </summary>
        public static readonly String SystemPath = Environment.GetEnvironmentVariable("PATH");

        /// <summary>
        /// Judged by the user name, not by a numeric user id.
        /// </summary>
        public static Boolean IsRoot => Environment.UserName == "root";

        public static String DataDirectory => Path.Combine(Home, ".config", "Zalbevan", "Data");

        /// <summary>
        /// Runs when the test assembly loads, before any test, so every manager or service the
        /// tests create reads the temporary HOME and XDG_CONFIG_HOME.
        /// </summary>
        [ModuleInitializer]
        internal static void SetUp()
        {
            Directory.CreateDirectory(Path.Combine(Home, ".config"));

            foreach (var setting in Settings(Home))
            {
                Environment.SetEnvironmentVariable(setting.Key, setting.Value);
            }
        }

        /// <summary>
        /// Shared by this process and each AppProcess, which passes its own home. The repository's
        /// stubs/bin is searched before the system PATH. A null value removes a variable, so
        /// SENTRY_DSN is cleared unless an AppProcess gives it in its extra settings.
        /// </summary>
        public static Dictionary<String, String> Settings(String home) => new Dictionary<String, String>
        {
            { "HOME", home },
            { "XDG_CONFIG_HOME", Path.Combine(home, ".config") },
            { "PATH", Path.Combine(RepositoryRoot, "stubs", "bin") + ":" + SystemPath },
            { "ZALBEVAN_APPLICATION_PATH", Path.Combine(RepositoryRoot, "stubs", "Zalbevan.app") },
            { "ZALBEVAN_DEVICES", "Zalbevan2:CT-0001,Zalbevan1:L1-0001" },
            { "SENTRY_DSN", null }
        };

        /// <summary>Clears the Zalbevan config folder, then writes the data files given (path, text).</summary>
        public static void ResetData(params (String Path, String Text)[] files)
        {
            // The whole Zalbevan folder is deleted, not only Data, so nothing the previous test
            // left beside the data files remains.
            if (Directory.Exists(Path.Combine(Home, ".config", "Zalbevan")))
            {
                Directory.Delete(Path.Combine(Home, ".config", "Zalbevan"), true);
            }

            // With no files given, the folder is only removed.
            WriteFiles(Home, files);
        }

        public static void WriteFiles(String home, params (String Path, String Text)[] files)
        {
            foreach (var file in files)
            {
                // Paths are relative to the data folder and may hold subfolders, such as a culture
                // folder, which are created as needed. An absolute path would replace the whole
                // prefix in Path.Combine.
                var path = Path.Combine(home, ".config", "Zalbevan", "Data", file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Text);
            }
        }

        /// <summary>
        /// Starts the app in this process as AppKit does: the delegate, then DidFinishLaunching.
        /// The app before it has stopped its sleep manager, as at quit.
        /// </summary>
        public static AppDelegate Launch()
        {
            SystemSleepManager.Instance.Stop();

            var app = new AppDelegate();
            app.DidFinishLaunching(null);
            return app;
        }

        /// <summary>What the stand-in prints for a command typed to the running app.</summary>
        public static String Command(String line) => Capture(() => NSApplication.RunCommand(line));

        /// <summary>What the action prints on standard output, or on standard error (the trace).</summary>
        public static String Capture(Action action, Boolean errors = false)
        {
            // Only the stream chosen by errors is swapped. The original writer is kept so finally
            // restores it even when the action throws.
            var saved = errors ? Console.Error : Console.Out;
            var writer = new StringWriter();
            // Synchronized keeps the StringWriter consistent when threads the action starts write
            // while output is redirected.
            Set(TextWriter.Synchronized(writer));

            try
            {
                action();
            }
            finally
            {
                Set(saved);
            }

            // The text is read after the console is restored, so anything written after the action
            // returns goes to the original stream and not into the result.
            return writer.ToString();

            void Set(TextWriter target)
            {
                if (errors)
                {
                    Console.SetError(target);
                }
                else
                {
                    Console.SetOut(target);
                }
            }
        }
    }

    /// <summary>The program started as its own process, commands typed on its standard input.</summary>
    internal sealed class AppProcess : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Both builders are filled from event handlers on other threads, so every access goes
        /// through Append or Read, which lock the builder.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();
        private readonly StringBuilder _errors = new StringBuilder();

        public AppProcess(String home = null, Boolean asRoot = false, params (String Name, String Value)[] settings)
        {
            // Passing a home lets a test start another process over the same data. Otherwise a
            // fresh temporary home is made, with .config created as SetUp does.
            this.Home = home ?? Directory.CreateTempSubdirectory("beldazo-run").FullName;
            Directory.CreateDirectory(Path.Combine(this.Home, ".config"));

            // The executable is expected beside the test assemblies in the build output.
            var app = Path.Combine(AppContext.BaseDirectory, "BeldaZo");
            var startInfo = new ProcessStartInfo(app) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };

            // A wrapper is needed only when the wanted user and the current user differ. A
            // non-root run that wants root gets unshare mapping it to root, and a root run that
            // wants a normal user enters the shared namespace. Otherwise the executable starts
            // directly.
            if (asRoot && !TestApp.IsRoot)
            {
                Prefix(startInfo, "unshare", "--user", "--map-root-user");
            }
            else if (!asRoot && TestApp.IsRoot)
            {
                // One user namespace for every copy, so that each sees the others' executables.
                Prefix(startInfo, "nsenter", "--user", "--target", UserNamespace.Value.Id.ToString(), "--preserve-credentials");
            }

            // Base settings go in first and the caller's pairs after them, so an extra setting
            // with the same name wins.
            foreach (var setting in TestApp.Settings(this.Home))
            {
                startInfo.Environment[setting.Key] = setting.Value;
            }

            foreach (var setting in settings)
            {
                startInfo.Environment[setting.Name] = setting.Value;
            }

            // Reading starts right after Start. A null Data marks the end of a stream, and Append
            // skips it.
            this._process = Process.Start(startInfo);
            this._process.OutputDataReceived += (_, e) => Append(this._output, e.Data);
            this._process.ErrorDataReceived += (_, e) => Append(this._errors, e.Data);
            this._process.BeginOutputReadLine();
            this._process.BeginErrorReadLine();
        }

        /// <summary>A namespace in which root is mapped to the user nobody, held open by a sleeping process.</summary>
        private static readonly Lazy<Process> UserNamespace = new Lazy<Process>(() =>
        {
            // The sleep keeps the namespace alive for up to an hour, and the ProcessExit handler
            // kills it when the test host ends. The short pause gives unshare time to make the
            // namespace before nsenter targets its id.
            var holder = Process.Start("unshare", "--user --map-user=65534 --map-group=65534 sleep 3600");
            AppDomain.CurrentDomain.ProcessExit += (_, _) => holder.Kill();
            Thread.Sleep(200);
            return holder;
        });

        public String Home { get; }

        public String DataDirectory => Path.Combine(this.Home, ".config", "Zalbevan", "Data");

        /// <summary>
        /// Each read copies all text received so far, under the builder's lock.
        /// </summary>
        public String Output => Read(this._output);

        public String Errors => Read(this._errors);

        public void Send(String line)
        {
            // Flushing after each line makes the command reach the program at once instead of when
            // the buffer fills.
            this._process.StandardInput.WriteLine(line);
            this._process.StandardInput.Flush();
        }

        /// <summary>Waits until the program has printed the text on standard output.</summary>
        public void WaitFor(String text)
        {
            var watch = Stopwatch.StartNew();

            while (!this.Output.Contains(text))
            {
                // Fails after 30 seconds, or as soon as the process has exited without printing
                // the text. The second Contains check still counts output that arrived just before
                // the exit.
                Assert.False(watch.Elapsed > TimeSpan.FromSeconds(30) || this._process.HasExited && !this.Output.Contains(text),
                    $"'{text}' not printed.\nOutput:\n{this.Output}\nErrors:\n{this.Errors}");
                Thread.Sleep(50);
            }
        }

        public Int32 WaitForExit()
        {
            // The timed wait fails the test after 30 seconds. The untimed call that follows also
            // waits for the redirected streams to drain, so Output is complete when the exit code
            // is returned.
            Assert.True(this._process.WaitForExit(30000), "The program did not exit.");
            this._process.WaitForExit();
            return this._process.ExitCode;
        }

        public void Dispose()
        {
            if (!this._process.HasExited)
            {
                // Passing true kills the whole process tree, including the program under an
                // unshare or nsenter wrapper.
                this._process.Kill(true);
            }

            this._process.Dispose();
        }

        private static void Prefix(ProcessStartInfo startInfo, params String[] command)
        {
            // The executable becomes the first argument and the wrapper becomes the file name.
            // Inserting the wrapper's arguments at the front, from last to first, keeps their
            // order, so the prefix unshare --user --map-root-user runs unshare --user
            // --map-root-user followed by the BeldaZo path.
            startInfo.ArgumentList.Add(startInfo.FileName);
            startInfo.FileName = command[0];

            for (var i = command.Length - 1; i > 0; i--)
            {
                startInfo.ArgumentList.Insert(0, command[i]);
            }
        }

        private static void Append(StringBuilder text, String line)
        {
            if (line != null)
            {
                lock (text)
                {
                    text.AppendLine(line);
                }
            }
        }

        private static String Read(StringBuilder text)
        {
            lock (text)
            {
                return text.ToString();
            }
        }
    }

    /// <summary>A Sentry endpoint on 127.0.0.1 that keeps the bodies it receives.</summary>
    internal sealed class SentryListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly StringBuilder _received = new StringBuilder();

        public SentryListener()
        {
            // Binding port 0 lets the system choose a free loopback port. The port is written into
            // the DSN, then released so HttpListener can take it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            this.Dsn = $"http://key@127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/1";
            port.Stop();

            this._listener.Prefixes.Add($"http://127.0.0.1:{new Uri(this.Dsn).Port}/");
            this._listener.Start();
            // Serve runs in the background while the listener is open, so the constructor returns
            // without waiting for a request.
            Task.Run(this.Serve);
        }

        public String Dsn { get; }

        /// <summary>Waits until a body holds the text, then gives all received.</summary>
        public String WaitFor(String text)
        {
            var watch = Stopwatch.StartNew();

            // Unlike AppProcess.WaitFor, this does not fail on timeout. After 20 seconds it
            // returns what was received and leaves the assertion to the caller.
            while (!this.Received.Contains(text) && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(50);
            }

            return this.Received;
        }

        private String Received
        {
            get
            {
                lock (this._received)
                {
                    return this._received.ToString();
                }
            }
        }

        public void Dispose()
        {
            // Closing makes IsListening false, so the Serve loop takes no further requests.
            this._listener.Close();
        }

        private async Task Serve()
        {
            while (this._listener.IsListening)
            {
                var context = await this._listener.GetContextAsync();
                // Bodies marked gzip are decompressed before reading, so stored text is plain
                // either way. Each request is answered with 200 after its body is stored.
                var body = context.Request.Headers["Content-Encoding"] == "gzip"
                    ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress)
                    : context.Request.InputStream;

                using (var reader = new StreamReader(body))
                {
                    var text = await reader.ReadToEndAsync();

                    lock (this._received)
                    {
                        this._received.AppendLine(text);
                    }
                }

                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
