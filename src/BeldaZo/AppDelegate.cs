/*
 * Hosts the macOS menu-bar app's lifecycle and implements the Zalbevan.INativeGui callbacks the
 * shared service uses to reach the desktop. The constructor enforces one running instance, repairs
 * data-folder ownership, takes the instance lock and imports user data. It then starts the native
 * app, telemetry and the ZalbevanService in that order. DidFinishLaunching builds the status-bar
 * item and its menu. WillTerminate reverses the startup steps, flushes telemetry and ends the
 * error-monitoring session. UI work is sent to the main thread through the two dispatch helpers at
 * the end of the file.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Zalbevan.Service;

namespace BeldaZo
{
    /// <summary>
    /// Registered under this name so AppKit can find the delegate class from native code.
    /// </summary>
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate, Zalbevan.INativeGui
    {
        #region Private Fields

        /// <summary>
        /// Created in the constructor from _nativeApp, so it can only exist after the native app
        /// has started.
        /// </summary>
        private readonly Zalbevan.ZalbevanService _zalbevanService;
        private readonly Native.NativeAppMac        _nativeApp;
        private NSStatusItem                        _statusItem;
        /// <summary>
        /// Set from _nativeApp.GetNativeMethods() with an "as" cast to the macOS type; the
        /// process-launch, process-control and log-zipping calls below all go through it.
        /// </summary>
        private Native.NativeMethodsMac             _nativeMethods;
        /// <summary>
        /// Written on the main thread by GetModifierKeysNative and read back by GetModifierKeys on
        /// the calling thread.
        /// </summary>
        private Zalbevan.ModifierKey               _modifierKeys = Zalbevan.ModifierKey.None;
        private ScarifTelemetrySender               _telemetrySender;

        #endregion

        #region Constructors

        /// <summary>
        /// Startup order matters: the instance check and lock come first, the native app is started
        /// before the service is built, and the native-methods reference is taken from the started
        /// app.
        /// </summary>
        public AppDelegate()
        {
            // When another copy is found, StopZalbevan asks AppKit to terminate this process; the
            // rest of the constructor still runs until that happens.
            if (this.IsZalbevanAlreadyRunning())
            {
                Zalbevan.Tracer.Warning("An instance of FenraRen is already running, shutting that one down.");

                this.StopZalbevan();
            }

            // Ownership is repaired before the lock is taken, so the lock and the imported data
            // are written into a folder the current user owns.
            EnsureConfigFolderPermissions();

            if (!global::LockFile.Lock())
            {
                Zalbevan.Tracer.Fatal("FenraRen could not acquire its instance lock.");

                this.StopZalbevan();
            }

            UserDataImporter.Import();

            // Start tracing
            Zalbevan.Tracer.Trace("FenraRen for macOS Version: " + Foundation.NSProcessInfo.ProcessInfo.OperatingSystemVersionString, Zalbevan.TraceType.Info);

            Environment.SetEnvironmentVariable("MONO_THREADS_SUSPEND", "preemptive");

            // Init and instantiate the components
            Zalbevan.Tracer.Trace("Initializing components");
            this._nativeApp = new BeldaZo.Native.NativeAppMac(this);

            // Start the components
            this._nativeApp.Start();

            // now initialize the telemetry modules
            this._telemetrySender = new ScarifTelemetrySender();
            this._telemetrySender.Start();

            // The service receives the already-started native app as its platform layer.
            this._zalbevanService = new Zalbevan.ZalbevanService(this._nativeApp);

            this._nativeMethods = this._nativeApp.GetNativeMethods() as Native.NativeMethodsMac;

            SentryErrorMonitoring.SetLifecycleTag(LpsLifecycle.Running);

            Zalbevan.ScarifTelemetry.Instance.InitializeTelemetry();
        }

        /// <summary>
        /// Each bundle-identifier lookup includes this process, so a count of 2 or more means
        /// another instance exists. Two identifiers are checked, and a match on either one counts.
        /// </summary>
        private bool IsZalbevanAlreadyRunning()
        {
            if (NSRunningApplication.GetRunningApplications(Zalbevan.CommonStrings.ZalbevanBundleIdentifier).Length >= 2 /*this process and the other one already running*/)
            {
                return true;
            }

            if (NSRunningApplication.GetRunningApplications("com.calbelia.FenraRen").Length >= 2 /*this process and the other one already running*/)
            {
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Managed view of the leading fields of the C passwd record returned by getpwuid; only
        /// NamePointer is read.
        /// </summary>
        private struct PasswdEntry
        {
            public IntPtr NamePointer;
            public IntPtr PasswordPointer;
            public uint   UserId;
            public uint   GroupId;
            public IntPtr ClassPointer;
            public IntPtr GecosPointer;
            public IntPtr HomeDirectoryPointer;
        };

        [DllImport("libc", SetLastError = false)]
        private static extern uint getuid();

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr getpwuid(uint uid);

        /// <summary>
        /// Looks up the passwd entry for the real user id and copies its name as an ANSI string.
        /// Any exception is logged and gives false with userName left null.
        /// </summary>
        public static bool TryGetRealUserName(out string userName)
        {
            userName = null;

            try
            {
                var pwdPointer = getpwuid(getuid());

                if (pwdPointer == IntPtr.Zero)
                {
                    Zalbevan.Tracer.Warning($"TryGetRealUserName: getpwuid failed with error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}");
                }

                var pwd = System.Runtime.InteropServices.Marshal.PtrToStructure<PasswdEntry>(pwdPointer);

                userName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pwd.NamePointer);
            }
            catch (Exception ex)
            {
                Zalbevan.Tracer.Warning("TryGetRealUserName: ", ex);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Works on the parent of the data directory. The folder itself is checked first, then
        /// every entry under it recursively. Enumeration stops at the first entry that triggers an
        /// ownership change, because the chown is recursive over the whole folder. Exceptions are
        /// logged and not rethrown, so startup continues.
        /// </summary>
        private void EnsureConfigFolderPermissions()
        {
            string folderPath = Directory.GetParent(Zalbevan.Helpers.GetZalbevanDataDirectory()).FullName;

            // The owner name reported by NSFileManager is compared against Environment.UserName.
            string currentUserName = Environment.UserName;

            try
            {
                using (NSFileManager fileManager = new NSFileManager())
                {
                    // A true result means a recursive chown has already been attempted, so
                    // checking further entries would be redundant.
                    if (EnsureFolderPermissions(folderPath, fileManager, folderPath, currentUserName))
                    {
                        return;
                    }

                    foreach (var fse in Directory.EnumerateFileSystemEntries(folderPath, "*", SearchOption.AllDirectories))
                    {
                        if (EnsureFolderPermissions(fse, fileManager, folderPath, currentUserName))
                        {
                            return;
                        }
                    }
                }

                Zalbevan.Tracer.Trace("EnsureConfigFolderPermissions success");
            }
            catch (Exception ex)
            {
                Zalbevan.Tracer.Warning("EnsureConfigFolderPermissions failed", ex);
            }
        }

        /// <summary>
        /// Returns true only when the entry's owner differs and the recursive chown was attempted.
        /// It returns false when attributes could not be read, so the caller moves on to the next
        /// entry.
        /// </summary>
        private static bool EnsureFolderPermissions(string folder, NSFileManager fileManager, string folderPath, string currentUserName)
        {
            var attributes = fileManager.GetAttributes(folder, out var error);

            if (error != null)
            {
                Zalbevan.Tracer.Warning($"EnsureConfigFolderPermissions failed for: {folder} - {error}");
                return false;
            }

            if (attributes.OwnerAccountName != currentUserName)
            {
                Zalbevan.Tracer.Warning($"EnsureConfigFolderPermissions owner [{attributes.OwnerAccountName}] differs for: {folder}");

                // Builds an AppleScript that runs chown with administrator privileges. Both the
                // user:staff pair and the folder path go through "quoted form of" after escaping,
                // so spaces or quotes in them stay inside one shell argument. The prompt text is
                // appended after the alert.
                var script  = $"do shell script \"chown -R \" & quoted form of \"{EscapeForAppleScript(currentUserName)}:staff\" & \" \" & quoted form of \"{EscapeForAppleScript(folderPath)}\" with administrator privileges with prompt ";
                const string prompt  = "To use FenraRen, it needs to change ownership of its data folder to the current user.";
                const string message = "This is okay. You must authorize FenraRen to continue by entering your Password/Passcode used to log into Your mac. Afterwards, the folder will be owned by the current user.\n";

                var alert = new NSAlert()
                {
                    AlertStyle  = NSAlertStyle.Informational,
                    MessageText = $"SERVICE PERMISSIONS REQUEST!",
                    InformativeText = $"{prompt} \n PLEASE READ! \n {message}"
                };

                // The informational alert is shown modally before the system password dialog, so
                // the user sees why credentials are requested.
                alert.RunModal();

                script += $"\"{message}\"";

                string scriptResults = null;

                // Any text left in scriptResults is logged as a failure, but the method still
                // returns true and the caller stops scanning.
                Zalbevan.AppleScript.TryRun(script, null, null, ref scriptResults);

                Zalbevan.Tracer.Trace("AppleScript.TryRun results: " + scriptResults);

                if ("" != scriptResults)
                {
                    Zalbevan.Tracer.Warning("EnsureConfigFolderPermissions script failed");
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Escapes backslashes first and then double quotes, so the backslashes added for quotes
        /// are not doubled. For example, a"b becomes a\"b. A null input returns null.
        /// </summary>
        private static string EscapeForAppleScript(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        #region INativeGui implementation

        /// <summary>
        /// Set together by ShowUpdateAvailable; UpdateIcon reads UpdateAvailable to pick the
        /// status-bar image.
        /// </summary>
        public bool UpdateAvailable = false;
        public string UpdateAvailableVersion = null;
        public string UpdateDownloadUrl = null;

        /// <summary>
        /// The image is looked up on the calling thread, but the status item is changed on the main
        /// thread without waiting. The assignment is skipped when the button already holds the same
        /// image reference.
        /// </summary>
        public void UpdateIcon()
        {
            var imageName = this.UpdateAvailable ? "StatusIconLogoUpdateAvailable" : "StatusIconLogo";

            var nsImage = NSImage.ImageNamed(imageName);

            this.BeginExecuteOnMainThread(() =>
            {
                var statusImage = this._statusItem.Button.Image;

                if (statusImage != nsImage)
                {
                    this._statusItem.Button.Image = NSImage.ImageNamed(imageName);
                }
            });
        }

        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
        private static extern bool AXIsProcessTrusted();

        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
        private static extern bool AXIsProcessTrustedWithOptions(IntPtr handle);

        public static bool IsProcessTrusted()
        {
            return AXIsProcessTrusted();
        }

        /// <summary>
        /// Takes ownership of the options dictionary and disposes it once the native call returns.
        /// </summary>
        public static bool IsProcessTrustedWithOptions(NSDictionary options)
        {
            using (options)
            {
                return AXIsProcessTrustedWithOptions(options.Handle);
            }
        }

        /// <summary>
        /// Passes AXTrustedCheckOptionPrompt set to true, which makes macOS show the
        /// accessibility-permission prompt when the process is not yet trusted. The trust result is
        /// discarded.
        /// </summary>
        private void RequestAccessibilityPermissions()
        {
            var options = new NSObject[] { NSObject.FromObject("AXTrustedCheckOptionPrompt") };
            var values  = new NSObject[] { NSObject.FromObject(true) };

            IsProcessTrustedWithOptions(NSDictionary.FromObjectsAndKeys(values, options));
        }

        /// <summary>
        /// Shutdown runs in this order: stop the components, release the instance lock, zip and
        /// clear logs when file logging is on, and then flush telemetry.
        /// </summary>
        public override void WillTerminate(NSNotification notification)
        {
            Zalbevan.Tracer.Trace("FenraRen shutting down");

            SentryErrorMonitoring.SetLifecycleTag(LpsLifecycle.Terminated);

            SystemSleepManager.Instance.Stop();

            this._nativeApp.Stop();

            this._zalbevanService.Stop();

            if (!global::LockFile.Unlock())
            {
                Zalbevan.Tracer.Warning("WillTerminate could not release the instance lock");
            }

            if (Zalbevan.Tracer.IsLogFileEnabled())
            {
                // File logging is turned off before zipping, so the log files are no longer
                // written to while they are archived and then cleared.
                Zalbevan.Tracer.EnableLogFile(false);
                this._nativeMethods.ZipLogFilesToDesktop();
                Zalbevan.Tracer.ClearLogDirectory();
            }

            // Telemetry is flushed on a long-running task, and Wait blocks termination until the
            // sender has stopped. The monitoring session is ended only after that.
            Zalbevan.Helpers.StartNewTask(() =>
            {
                ServiceTelemetrySender.TrackCounterEvents();

                Zalbevan.ScarifTelemetry.Instance.Flush();

                this._telemetrySender.Stop();
            }, TaskCreationOptions.LongRunning).Wait();

            SentryErrorMonitoring.EndSession();
        }

        #endregion

        #region INativeGui Implementation
        /// <summary>
        /// The status item is created hidden by ConstructStatusBarMenu and made visible only here,
        /// after launch.
        /// </summary>
        public override void DidFinishLaunching(NSNotification notification)
        {
            this.ConstructStatusBarMenu();
            this.ShowTrayIcon(true);
        }

        /// <summary>
        /// _statusItem must be assigned before UpdateIcon runs, because the icon update reads its
        /// button.
        /// </summary>
        private void ConstructStatusBarMenu()
        {
            this._statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Variable);
            this._statusItem.Visible = false;
            this._statusItem.Title          = "";
            this._statusItem.HighlightMode  = true;
            this.UpdateIcon();

            this._statusItem.Menu = new NSMenu("createService");
            // The menu delegate gets the menu, this GUI object and the service, so menu actions
            // can call back into both.
            this._statusItem.Menu.Delegate = new ZalbevanMenuDelegate(this._statusItem.Menu, this, this._zalbevanService);
        }

        /// <summary>
        /// Balloon tips are not shown on macOS; the request is only traced.
        /// </summary>
        public void ShowBalloonTip(string text, string title = "", Zalbevan.BalloonTipIcon balloonTipIcon = Zalbevan.BalloonTipIcon.Info)
        {
            Zalbevan.Tracer.Trace($"Ignore ShowBalloonTip({title} - {text})");

            return; // NOT SUPPORTED
        }

        /// <summary>
        /// The command-line arguments are read from the service on the calling thread. The config
        /// tool is launched on a background task, so the caller does not wait for it.
        /// </summary>
        public void OpenConfigurationWindow()
        {
            var cliArgs = this._zalbevanService.GetConfigurationWindowCommandLineArguments();

            Zalbevan.Helpers.StartNewTask(() => { this._nativeMethods.LaunchConfigTool(cliArgs); }, TaskCreationOptions.LongRunning);
        }

        public void OpenTroubleshooter()
        {
            Zalbevan.Helpers.StartNewTask(() => { this._nativeMethods.LaunchTroubleShooter(); }, TaskCreationOptions.LongRunning);
        }

        public void Beep()
        {
        }

        /// <summary>
        /// Looks the process up by ConfigWindowPath and asks it to exit with code 0. It falls back
        /// to a kill when ExitProcess returns false. Exceptions are traced and swallowed.
        /// </summary>
        public void CloseConfigurationWindow()
        {
            try
            {
                Zalbevan.Tracer.Trace(Zalbevan.CommonStrings.CloseConfigWindowMessage);

                var processId = this._nativeMethods.GetProcessId(Zalbevan.CommonStrings.ConfigWindowPath);

                if (processId > 0)
                {
                    if (!this._nativeMethods.ExitProcess(processId, 0))
                    {
                        this._nativeMethods.KillProcess(processId);
                    }
                }
            }
            catch (Exception e)
            {
                Zalbevan.Tracer.Trace("Exception closing configuration window: ", e);
            }
        }

        /// <summary>
        /// Looks the process up by ConfigWindowNameMac. A process id above zero counts as open, and
        /// any exception gives false.
        /// </summary>
        public bool IsConfigurationWindowOpen()
        {
            try
            {
                var processId = this._nativeMethods.GetProcessId(Zalbevan.CommonStrings.ConfigWindowNameMac);

                return processId > 0;
            }
            catch (Exception e)
            {
                Zalbevan.Tracer.Warning("DesktopApp.IsConfigurationWindowOpen() exception: ", e);
            }
            return false;
        }

        public void ResetSystemIdleTimer()
        {
            SystemSleepManager.Instance.ResetSystemIdleTimer();
        }

        /// <summary>
        /// Maps AppKit flags onto the shared enum: Control to Control, Command to Alt, Option to
        /// Win and Shift to Shift. For example, Command+Shift yields Alt | Shift.
        /// </summary>
        private void GetModifierKeysNative()
        {
            var result = Zalbevan.ModifierKey.None;

            var flags = NSEvent.CurrentModifierFlags;
            if ((flags & NSEventModifierMask.ControlKeyMask) != 0)
            {
                result |= Zalbevan.ModifierKey.Control;
            }

            if ((flags & NSEventModifierMask.CommandKeyMask) != 0)
            {
                result |= Zalbevan.ModifierKey.Alt;
            }

            if ((flags & NSEventModifierMask.AlternateKeyMask) != 0)
            {
                result |= Zalbevan.ModifierKey.Win;
            }

            if ((flags & NSEventModifierMask.ShiftKeyMask) != 0)
            {
                result |= Zalbevan.ModifierKey.Shift;
            }

            this._modifierKeys = result;
        }

        /// <summary>
        /// ExecuteOnMainThread blocks until the main-thread read finishes, so _modifierKeys holds
        /// the fresh value when it is returned.
        /// </summary>
        public Zalbevan.ModifierKey GetModifierKeys()
        {
            this.ExecuteOnMainThread(() =>
            {
                this.GetModifierKeysNative();
            });

            Zalbevan.Tracer.Trace($"GetModifierKeys(): {this._modifierKeys}");

            return this._modifierKeys;
        }

        /// <summary>
        /// Fixed value rather than a query of system keyboard settings; GetKeyboardSpeed below
        /// works the same way.
        /// </summary>
        public int GetKeyboardDelay()
        {
            return 500;
        }

        public int GetKeyboardSpeed()
        {
            return 50;
        }

        public void ShowUpdateAvailable(bool updateAvailable, string version, string downloadUrl)
        {
            this.UpdateAvailable        = updateAvailable;
            this.UpdateAvailableVersion = version;
            this.UpdateDownloadUrl      = downloadUrl;
            this.UpdateIcon();
        }

        /// <summary>
        /// The defaults value is in seconds and is converted to milliseconds. For example, "0.5"
        /// becomes 500. A missing or unparsable value keeps the 500 ms default.
        /// </summary>
        public int GetDoubleClickTime()
        {
            var doubleClickTimeInMs = 500;
            if (double.TryParse(NSUserDefaults.StandardUserDefaults.StringForKey("com.apple.trackpad.doubleClickTime"), out var parsedDoubleClickTime))
            {
                doubleClickTimeInMs = (int)(parsedDoubleClickTime * 1000);
            }
            Zalbevan.Tracer.Trace($"DoubleClickTime = {doubleClickTimeInMs}");

            return doubleClickTimeInMs;
        }

        /// <summary>
        /// Termination is requested on the main thread, which leads AppKit to call WillTerminate.
        /// Exceptions from the dispatch are logged.
        /// </summary>
        public void StopZalbevan()
        {
            Zalbevan.Tracer.Trace("StopZalbevan");

            try
            {
                this.ExecuteOnMainThread(() =>
                {
                    NSApplication.SharedApplication.Terminate(this);
                });
            }
            catch (Exception e)
            {
                Zalbevan.Tracer.Error("Exception in StopZalbevan", e);
            }
        }
        #endregion

        public void ShowTrayIcon(bool show)
        {
            this.ExecuteOnMainThread(() => { this._statusItem.Visible = show; });
        }

        #region Main thread dispatch helpers
        /// <summary>
        /// Runs synchronously: the caller waits until the wrapped action has finished on the main
        /// thread.
        /// </summary>
        public void ExecuteOnMainThread(Action action)
        {
            this.InvokeOnMainThread(() => { Zalbevan.Helpers.TryExecuteAction(action); });
        }

        /// <summary>
        /// Queues the wrapped action on the main thread and returns at once.
        /// </summary>
        public void BeginExecuteOnMainThread(Action action)
        {
            this.BeginInvokeOnMainThread(() => { Zalbevan.Helpers.TryExecuteAction(action); });
        }
        #endregion
    }
}
