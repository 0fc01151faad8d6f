/*
 * Drives the program end to end and checks what it prints and what it leaves on disk. It runs the
 * program either as a separate process fed the AppKit stub's standard-input commands (AppProcess),
 * or inside the test process through TestApp.Launch, whose returned object is called directly. The
 * commands menu, select A/B, activate NAME and quit are the ones the stub's RunCommand
 * understands. The expected menu text follows the stub's PrintMenu layout: two spaces per level,
 * [x] for a checked item and --- for a separator. Most in-process tests first call
 * TestApp.ResetData with the files the data folder should start with. Tests that change
 * environment variables call TestApp.SetUp in a finally block.
 */
namespace BeldaZo.Tests
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    using AppKit;

    using BeldaZo.Native;

    using Xunit;

    using Zalbevan;
    using Zalbevan.Service;

    /// <summary>One test per job of the program, as a user meets it.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_ShowsTheStatusItemAndItsMenu()
        {
            using (var app = new AppProcess())
            {
                app.Send("menu");
                // 33412 is the last line of the full menu listing. Waiting for it makes sure the
                // whole menu has been printed before quit is sent.
                app.WaitFor("33412");
                app.Send("quit");

                Assert.Equal(0, app.WaitForExit());
                Assert.Contains("status item shown, image StatusIconLogo", app.Output);
                // In the PrintMenu layout, top-level items are indented two spaces, so 34807,
                // indented four, is the only item inside the 36070 submenu.
                Assert.Contains("menu\n  36226\n  ---\n  33571\n  36070\n    34807\n  ---\n  33708\n", app.Output);
                // Off macOS the runtime keeps its own signal handling.
                Assert.DoesNotContain("Native signal handlers installed", app.Errors);
            }
        }

        [Fact]
        public void Start_AsRoot_IsRefused()
        {
            // The watch starts before the process, so the elapsed time covers its whole run. A
            // refused start must take at least five seconds and still exit with 0.
            var watch = Stopwatch.StartNew();

            using (var app = new AppProcess(asRoot: true))
            {
                app.Send("menu");

                Assert.Equal(0, app.WaitForExit());
                Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(5));
                Assert.Contains("Service environment is not as expected!", app.Errors);
                Assert.Contains("User: root", app.Errors);
                // No status item line may appear, so the refusal happens before any status item is
                // printed.
                Assert.DoesNotContain("status item", app.Output);
            }
        }

        [Fact]
        public void SecondCopy_Terminates()
        {
            using (var first = new AppProcess())
            {
                // The second copy is started only once the first has printed its status item, so
                // it meets an instance that is already running.
                first.WaitFor("status item shown");

                using (var second = new AppProcess())
                {
                    Assert.Equal(0, second.WaitForExit());
                    Assert.Contains("already running", second.Errors);
                    Assert.DoesNotContain("status item", second.Output);
                }

                // The first copy must still quit normally after the second one was refused.
                first.Send("quit");
                Assert.Equal(0, first.WaitForExit());
            }
        }

        [Fact]
        public void ForeignOwnedConfigFolder_IsGivenBackToTheUser()
        {
            // When not run as root, the test stops here with this message instead of failing later
            // at chown.
            Assert.True(TestApp.IsRoot, "Giving a file to another user needs root, as CI runs the tests.");
            TestApp.ResetData(("Profiles.json", TestApp.Profiles));
            var profiles = Path.Combine(TestApp.DataDirectory, "Profiles.json");
            // Giving Profiles.json to the daemon user leaves a file in the data folder that the
            // user running the app does not own.
            Process.Start("chown", $"daemon \"{profiles}\"").WaitForExit();

            var printed = TestApp.Capture(() => TestApp.Launch());

            Assert.Contains("alert: SERVICE PERMISSIONS REQUEST!", printed);
            // The tests run as root, so giving the file back to the user means root owns it again.
            Assert.Equal("root", new Foundation.NSFileManager().GetAttributes(profiles, out _).OwnerAccountName);

            // Without osascript the repair fails, and that is traced.
            Process.Start("chown", $"daemon \"{profiles}\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", TestApp.SystemPath);

            // The file was handed to daemon once more and PATH narrowed, so this second launch has
            // something to repair and cannot do it. SetUp sits in finally so it runs even when the
            // assert fails.
            try
            {
                Assert.Contains("EnsureConfigFolderPermissions script failed", TestApp.Capture(() => TestApp.Launch(), errors: true));
            }
            finally
            {
                TestApp.SetUp();
            }

            // The failed repair leaves the file owned by daemon.
            Assert.Equal("daemon", new Foundation.NSFileManager().GetAttributes(profiles, out _).OwnerAccountName);
        }

        [Fact]
        public void InstanceLock_IsHeldWhileRunning()
        {
            TestApp.ResetData();
            TestApp.Launch();
            var lockFile = Path.Combine(TestApp.DataDirectory, ".lock");

            Assert.True(File.Exists(lockFile));
            // UserRead | UserWrite | GroupRead | OtherRead is mode 0644: the owner may read and
            // write, everyone else may only read.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead, File.GetUnixFileMode(lockFile));
        }

        [Fact]
        public void EarlierUserData_IsImportedOnce()
        {
            TestApp.ResetData(("Profiles.json", TestApp.Profiles));
            // The earlier program's folder holds both a Settings file and a Profiles.json that
            // differs from the current one.
            var earlier = Path.Combine(TestApp.Home, ".config", "FenraRen");
            Directory.CreateDirectory(Path.Combine(earlier, "Settings"));
            File.WriteAllText(Path.Combine(earlier, "Settings", "keys.json"), "earlier keys");
            File.WriteAllText(Path.Combine(earlier, "Profiles.json"), "earlier profiles");

            TestApp.Launch();
            var imported = Path.Combine(TestApp.DataDirectory, "Settings", "keys.json");

            Assert.Equal("earlier keys", File.ReadAllText(imported));
            // Profiles.json already existed in the data folder, so the current one is kept rather
            // than the earlier copy. Settings/keys.json was missing, so it is copied.
            Assert.Equal(TestApp.Profiles, File.ReadAllText(Path.Combine(TestApp.DataDirectory, "Profiles.json")));

            File.Delete(imported);
            TestApp.Launch();

            // A second launch after the imported file is deleted does not copy it again. The
            // import therefore runs once, not whenever the file is absent.
            Assert.False(File.Exists(imported));
        }

        [Fact]
        public void Menu_ShowsTheCurrentApplicationsProfilesAndTheDevices()
        {
            TestApp.ResetData(("Profiles.json", TestApp.Profiles));
            TestApp.Launch();
            // activate sets the stub's frontmost application, and the menu's profiles section
            // follows it.
            TestApp.Command("activate Safari");

            var menu = TestApp.Command("menu");

            // Traced through PrintMenu: with Safari frontmost, the 36070 submenu lists Browsing
            // and a checked Reading. The device submenu Zalbevan 2.0 CT-0001 has 0° checked and a
            // lock entry naming Safari. Zalbevan 2.4.1 is the version line.
            Assert.Equal(
                "menu\n  36226\n  ---\n  33571\n  36070\n    Browsing\n    [x] Reading\n    ---\n    34807\n  ---\n  33708\n  Zalbevan 1.0\n" +
                "  Zalbevan 2.0 CT-0001\n    [x] Rotate image 0°\n    Rotate image 90°\n    Rotate image 180°\n    Rotate image 270°\n    ---\n    Lock to Safari\n    Unlock\n" +
                "  ---\n  33751\n  33702\n  Zalbevan 2.4.1\n  ---\n  33525\n  33412\n",
                menu);

            // Without a Zalbevan2 device there is no profiles section; without the app, no version.
            Environment.SetEnvironmentVariable("ZALBEVAN_DEVICES", "Zalbevan1:L1-0001");
            Environment.SetEnvironmentVariable("ZALBEVAN_APPLICATION_PATH", "/nonexistent/Zalbevan.app");

            try
            {
                TestApp.Launch();
                // Only a Zalbevan1 device is named, so the Zalbevan 2.0 submenu and the 33571 and
                // 36070 lines are gone. The version line is MenuItem.Version's format Zalbevan {0}
                // filled with an empty value, which prints as Zalbevan and a space.
                Assert.Equal("menu\n  36226\n  ---\n  33708\n  Zalbevan 1.0\n  ---\n  33751\n  33702\n  Zalbevan \n  ---\n  33525\n  33412\n", TestApp.Command("menu"));
            }
            finally
            {
                TestApp.SetUp();
            }
        }

        [Fact]
        public void Menu_TitlesAreTranslatedOnTheNextOpening()
        {
            TestApp.ResetData();
            TestApp.Launch();
            Assert.Contains("  36226\n", TestApp.Command("menu"));

            // The translation file is written after the first opening. The stub calls the
            // delegate's menuNeedsUpdate: on every menu command, so the next opening rebuilds the
            // titles and picks up the translation without a relaunch. Its trans-unit id is the one
            // the localization export lists for 36226.
            TestApp.WriteFiles(TestApp.Home, (Path.Combine("Localization", CultureInfo.CurrentUICulture.Name, "35682.xliff"),
                "<xliff version=\"1.2\"><file><body><trans-unit id=\"35682.createService.OpenZalbevan\"><source>36226</source><target>Zalbevan öffnen</target></trans-unit></body></file></xliff>"));

            Assert.Contains("  Zalbevan öffnen\n", TestApp.Command("menu"));
        }

        [Fact]
        public void Menu_PickingAProfileMakesItTheDefault()
        {
            TestApp.ResetData(("Profiles.json", TestApp.Profiles));
            TestApp.Launch();
            TestApp.Command("activate Safari");

            // FindItem splits the argument on '/', so this picks Browsing inside the 36070
            // submenu.
            TestApp.Command("select 36070/Browsing");

            Assert.Contains("    [x] Browsing\n    Reading\n", TestApp.Command("menu"));
            // Launching again without ResetData keeps the data folder, so this check shows the
            // choice outlives the running app.
            TestApp.Launch();
            Assert.Contains("    [x] Browsing\n    Reading\n", TestApp.Command("menu"));
        }

        [Fact]
        public void Menu_LockingKeepsTheApplicationUntilUnlocked()
        {
            TestApp.ResetData(("Profiles.json", TestApp.Profiles));
            TestApp.Launch();
            TestApp.Command("activate Safari");

            TestApp.Command("select Zalbevan 2.0 CT-0001/Lock to Safari");
            TestApp.Command("activate Mail");

            // Mail is now frontmost, but the lock keeps Safari's profiles in the menu, with
            // Reading still checked.
            Assert.Contains("    Browsing\n    [x] Reading\n", TestApp.Command("menu"));

            TestApp.Command("select Zalbevan 2.0 CT-0001/Unlock");

            // After unlocking, the menu follows the frontmost Mail and shows its profiles, with
            // Mailing checked.
            Assert.Contains("    [x] Mailing\n    Triage\n", TestApp.Command("menu"));
        }

        [Fact]
        public void Menu_RotatingTheImageChecksTheNewRotation()
        {
            TestApp.ResetData();
            TestApp.Launch();

            // Selecting the item raises its Activated event through the stub. The next opening
            // must move the check from 0° to 90°.
            TestApp.Command("select Zalbevan 2.0 CT-0001/Rotate image 90°");

            Assert.Contains("    Rotate image 0°\n    [x] Rotate image 90°\n", TestApp.Command("menu"));
        }

        [Fact]
        public void Menu_ActionsOpenTheirWindowsAndPages()
        {
            using (var app = new AppProcess())
            {
                app.Send("select 36226");
                // The config program is started with this run's data folder, which AppProcess
                // exposes as DataDirectory.
                app.WaitFor($"ZalbevanConfig started: --data-directory {app.DataDirectory}");
                app.Send("select 33525");
                app.WaitFor("ZalbevanTroubleshooter started");
                app.Send("select 33751");
                // The URL lines are printed by the stub's OpenUrl.
                app.WaitFor("URL opened: 34641");
                app.Send("select 33702");
                app.WaitFor("URL opened: 34608");
                // This item ends the program. Exit code 0 and the closed line show that the config
                // program opened earlier is closed on the way out.
                app.Send("select 33412");

                Assert.Equal(0, app.WaitForExit());
                Assert.Contains("ZalbevanConfig closed", app.Output);
            }
        }

        [Fact]
        public void Quit_ZipsTheLogsToTheDesktopAndFlushesTelemetry()
        {
            using (var app = new AppProcess())
            {
                app.Send("select Zalbevan 2.0 CT-0001/Rotate image 180°");
                // There is no wait between the sends: the stub reads the lines in order on one
                // thread and hands each to the main thread before reading the next.
                app.Send("quit");

                Assert.Equal(0, app.WaitForExit());
                Assert.False(File.Exists(Path.Combine(app.DataDirectory, ".lock")));
                // Quitting removes the lock file and leaves the Logs folder empty. The logs end up
                // in exactly one zip on the Desktop.
                Assert.Empty(Directory.GetFiles(Path.Combine(app.Home, ".config", "Zalbevan", "Logs")));

                var zip = Assert.Single(Directory.GetFiles(Path.Combine(app.Home, "Desktop"), "Zalbevan-Logs-*.zip"));
                using (var archive = ZipFile.OpenRead(zip))
                {
                    Assert.Contains("Zalbevan.log", archive.Entries.Select(entry => entry.Name));
                }

                var outbox = File.ReadAllText(Path.Combine(app.DataDirectory, "Telemetry", "outbox.jsonl"));
                // The outbox must hold a Session event tagged with this machine's host id, and an
                // ImageRotations event from the rotation picked before quit.
                Assert.Contains($"\"Event\":\"Session\",", outbox);
                Assert.Contains($"\"HostId\":\"{NativeMethodsMac.GetHostIdStatic()}\"", outbox);
                Assert.Contains("\"Event\":\"ImageRotations\",", outbox);
            }
        }

        [Fact]
        public void LocalizationExport_HoldsTheMenuAndResourceStrings()
        {
            TestApp.ResetData();
            TestApp.Launch();

            // An ordinary launch writes this export under the data folder's Localization folder.
            var export = File.ReadAllText(Path.Combine(TestApp.DataDirectory, "Localization", "35423", "35682.xliff"));

            Assert.Contains("<trans-unit id=\"35682.createService.OpenZalbevan\"><source>36226</source></trans-unit>", export);
            // Resource strings keep their placeholders, such as {0} here, which the menu fills
            // with the version.
            Assert.Contains("<trans-unit id=\"35682.MenuItem.Version\"><source>Zalbevan {0}</source></trans-unit>", export);
        }

        [Fact]
        public void UpdateAvailable_ChangesTheIconAndAddsTheUpdateEntry()
        {
            TestApp.ResetData();
            var app = TestApp.Launch();

            // Capture collects what ShowUpdateAvailable prints, which is the stub's status item
            // line with the new image.
            var printed = TestApp.Capture(() => app.ShowUpdateAvailable(true, "3.0", "https://example.invalid/update"));

            Assert.Contains("image StatusIconLogoUpdateAvailable", printed);
            Assert.StartsWith("menu\n  Update to Zalbevan 3.0\n  36226\n", TestApp.Command("menu"));
            Assert.Equal("URL opened: 34581\n", TestApp.Command("select Update to Zalbevan 3.0"));
        }

        [Fact]
        public void ConfigurationWindow_OpensIsSeenAndCloses()
        {
            TestApp.ResetData();
            var app = TestApp.Launch();

            app.OpenConfigurationWindow();
            var watch = Stopwatch.StartNew();
            // Opening and closing are awaited by polling every 50 ms for up to ten seconds. The
            // assert after each loop fails if the state never changed in time.
            while (!app.IsConfigurationWindowOpen() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }

            Assert.True(app.IsConfigurationWindowOpen());
            app.CloseConfigurationWindow();
            watch.Restart();
            while (app.IsConfigurationWindowOpen() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }

            Assert.False(app.IsConfigurationWindowOpen());
        }

        [Fact]
        public void ModifierKeys_AreMappedFromTheKeyboard()
        {
            var app = TestApp.Launch();

            NSEvent.CurrentModifierFlags = NSEventModifierMask.CommandKeyMask | NSEventModifierMask.AlternateKeyMask | NSEventModifierMask.ShiftKeyMask;
            // Traced: Command maps to Win, Alternate to Alt, and Shift stays Shift. The stub's
            // settable flags stand in for the keyboard.
            Assert.Equal(ModifierKey.Alt | ModifierKey.Win | ModifierKey.Shift, app.GetModifierKeys());

            NSEvent.CurrentModifierFlags = NSEventModifierMask.ControlKeyMask;
            // Control alone gives Control alone, so nothing carries over from the previous flags.
            Assert.Equal(ModifierKey.Control, app.GetModifierKeys());
        }

        [Fact]
        public void KeyboardAndMouseTimes_AreTheDefaults()
        {
            var app = TestApp.Launch();

            Assert.Equal(500, app.GetKeyboardDelay());
            Assert.Equal(50, app.GetKeyboardSpeed());
            Assert.Equal(500, app.GetDoubleClickTime());
        }

        [Fact]
        public void IdleTimerReset_PreventsSleepUntilFiveSecondsAfterTheLastReset()
        {
            var app = TestApp.Launch();

            // Timeline: the reset at 0 s begins the activity. The reset at 3 s moves its end to 8
            // s, so nothing is printed from 3 to 6 s. The end is printed during 6 to 9 s, five
            // seconds after the last reset. After Stop, a reset begins nothing.
            var begun = TestApp.Capture(() => app.ResetSystemIdleTimer());
            Thread.Sleep(3000);
            var reset = TestApp.Capture(() =>
            {
                app.ResetSystemIdleTimer();
                Thread.Sleep(3000);
            });
            var ended = TestApp.Capture(() => Thread.Sleep(3000));
            SystemSleepManager.Instance.Stop();
            var afterStop = TestApp.Capture(() => app.ResetSystemIdleTimer());

            Assert.Equal("sleep activity begun: Prevent idle sleep\n", begun);
            Assert.Empty(reset);
            Assert.Equal("sleep activity ended\n", ended);
            Assert.Empty(afterStop);
        }

        [Fact]
        public void TrayIcon_IsShownAndHidden()
        {
            var app = TestApp.Launch();

            // The stub prints a status line only when Visible actually changes, so each call gives
            // exactly one line, and the image stays StatusIconLogo.
            Assert.Equal("status item hidden, image StatusIconLogo\n", TestApp.Capture(() => app.ShowTrayIcon(false)));
            Assert.Equal("status item shown, image StatusIconLogo\n", TestApp.Capture(() => app.ShowTrayIcon(true)));
        }

        [Fact]
        public void BalloonTip_IsOnlyLogged()
        {
            var app = TestApp.Launch();
            String printed = null;

            // The inner Capture collects standard output, and the outer one, with errors: true,
            // collects the error output of the same call.
            var errors = TestApp.Capture(() => printed = TestApp.Capture(() => app.ShowBalloonTip("text", "title")), errors: true);

            Assert.Empty(printed);
            Assert.Contains("Ignore ShowBalloonTip(title - text)", errors);
        }

        [Fact]
        public void MainThreadDispatch_RunsTheActionsAndTracesWhatTheyThrow()
        {
            var app = TestApp.Launch();
            var ran = 0;

            // ran counts both actions, so 2 shows each ran once. The third action throws, and its
            // message must turn up in the error output.
            app.ExecuteOnMainThread(() => ran++);
            app.BeginExecuteOnMainThread(() => ran++);
            var errors = TestApp.Capture(() => app.ExecuteOnMainThread(() => throw new InvalidOperationException("thrown on the main thread")), errors: true);

            Assert.Equal(2, ran);
            Assert.Contains("thrown on the main thread", errors);
        }

        [Fact]
        public void ManagedExceptionInACallback_IsReportedAsFatal()
        {
            using (var sentry = new SentryListener())
            {
                var home = Directory.CreateTempSubdirectory("beldazo-run").FullName;
                // A Profiles.json that is not JSON makes the start fail inside a callback, and the
                // process must then exit with 1.
                TestApp.WriteFiles(home, ("Profiles.json", "{ not json"));

                // SENTRY_DSN points the process's error reports at the local listener.
                using (var app = new AppProcess(home, false, ("SENTRY_DSN", sentry.Dsn)))
                {
                    Assert.Equal(1, app.WaitForExit());
                    Assert.Contains("[Fatal] Unhandled Exception. System.Text.Json.JsonException", app.Errors);
                }

                // This blocks until the listener has received text containing ThrowSiteSignature.
                // That text is then checked for the fatal level and for a fingerprint naming the
                // managed exception.
                var received = sentry.WaitFor("ThrowSiteSignature");
                Assert.Contains("\"level\":\"fatal\"", received);
                Assert.Contains("\"MarshalManagedException\":\"ThrowObjectiveCException\"", received);
                Assert.Contains("\"fingerprint\":[\"MarshalManagedException\",\"System.Text.Json.JsonException\"", received);
            }
        }

        [Fact]
        public void UnhandledException_IsReportedAsASessionCrash()
        {
            using (var sentry = new SentryListener())
            {
                Environment.SetEnvironmentVariable("SENTRY_DSN", sentry.Dsn);

                try
                {
                    SentryErrorMonitoring.Init();
                    // HandleUnhandledException is non-public and static on Program, so it is found
                    // and invoked through reflection.
                    var handler = typeof(AppDelegate).Assembly.GetType("Program").GetMethod("HandleUnhandledException", BindingFlags.NonPublic | BindingFlags.Static);
                    handler.Invoke(null, new Object[] { new InvalidOperationException("unhandled on a worker") });

                    // The handler must report the exception at fatal level together with a session
                    // marked crashed.
                    var received = sentry.WaitFor("\"status\":\"crashed\"");
                    Assert.Contains("\"level\":\"fatal\"", received);
                    Assert.Contains("unhandled on a worker", received);
                    Assert.Contains("\"status\":\"crashed\"", received);
                }
                finally
                {
                    // Closing the SDK and clearing SENTRY_DSN in finally keeps later tests from
                    // reporting to this listener.
                    Sentry.SentrySdk.Close();
                    Environment.SetEnvironmentVariable("SENTRY_DSN", null);
                }
            }
        }

        [Fact]
        public void RealUserName_IsTheProcessUser()
        {
            // TryGetRealUserName must succeed and agree with the user the test process runs as.
            Assert.True(AppDelegate.TryGetRealUserName(out var userName));
            Assert.Equal(Environment.UserName, userName);
        }
    }
}
