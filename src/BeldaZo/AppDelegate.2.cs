/*
 * The app delegate for the menu-bar process. Its constructor refuses a duplicate instance, repairs
 * ownership of the configuration folder, takes the lock file, and starts the native app layer, the
 * telemetry sender and ZalbevanService. WillTerminate stops those again and releases the lock. It
 * also implements INativeGui, so the native app and service call back into it to update the
 * status-bar icon, open or close the configuration tool, read modifier keys and timings, and stop
 * the app. UI work goes through ExecuteOnMainThread or BeginExecuteOnMainThread because AppKit
 * objects such as the status item are only touched on the main thread.
 */
using AppKit;
using Foundation;
using Zalbevan;
using Zalbevan.Service;
using System;
using System.IO;
using System.Runtime.InteropServices;
using BeldaZo.Native;

namespace BeldaZo
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate, INativeGui
    {
        /// <summary>
        /// Set together with the next two fields by ShowUpdateAvailable; UpdateIcon reads this flag
        /// to pick the blue tray icon.
        /// </summary>
        public bool UpdateAvailable;

        public string UpdateAvailableVersion;

        public string UpdateDownloadUrl;

        private readonly ZalbevanService zalbevanService;

        private readonly NativeAppMac _nativeApp;

        /// <summary>
        /// Created in ConstructStatusBarMenu; UpdateIcon and ShowTrayIcon dereference it, so they
        /// rely on that method having run first.
        /// </summary>
        private NSStatusItem statusBarItem;

        private NativeMethodsMac _nativeMethods;

        /// <summary>
        /// Written on the main thread by GetModifierKeysNative and read back by GetModifierKeys
        /// right after the synchronous main-thread call returns.
        /// </summary>
        private ModifierKey _modifierKey;

        private Zalbevan.Service.ScarifTelemetrySender _scarifTelemetrySender;

        public AppDelegate()
        {
            // Counts running copies of this bundle (or of the second identifier in
            // IsZalbevanAlreadyRunning); two or more means another instance was started besides
            // this one.
            if (this.IsZalbevanAlreadyRunning())
            {
                Tracer.Warning("Received second instance signal; closing.");
                this.StopZalbevan();
            }

            // Runs before the lock file is taken and before user data is imported, so those steps
            // see a folder whose owner has already been checked and, if needed, changed.
            this.EnsureConfigFolderPermissions();

            // Check if Zalbevan is already running
            if (!LockFile.Lock())
            {
                Tracer.Fatal("Waiting for lock, currently locked by another instance of the BeldaZo process.");
                this.StopZalbevan();
            }

            UserDataImporter.Import();

            Tracer.Trace("MacOS version: " + NSProcessInfo.ProcessInfo.OperatingSystemVersionString);
            
            System.Environment.SetEnvironmentVariable("LPS_LIFECYCLE", "background");

            Tracer.Trace("BeldaZo starting...");

            // The native app receives this delegate as its INativeGui; it is started before
            // ZalbevanService is built, because the service is constructed around it.
            this._nativeApp = new NativeAppMac(this);

            this._nativeApp.Start();
            
            this._scarifTelemetrySender = new ScarifTelemetrySender();
            this._scarifTelemetrySender.Start();

            this.zalbevanService = new ZalbevanService(this._nativeApp);

            // The as cast yields null if the native methods object is not the macOS type; log
            // zipping, process lookup and tool launching all call through this field.
            this._nativeMethods = this._nativeApp.GetNativeMethods() as NativeMethodsMac;
            
            SentryErrorMonitoring.SetLifecycleTag(LpsLifecycle.Background);
            
            ScarifTelemetry.Instance.InitializeTelemetry();
        }

        /// Check if BeldaZo is already running.
        private Boolean IsZalbevanAlreadyRunning()
        {
            // The check uses two or more rather than one because the current process is itself in
            // the returned list.
            return NSRunningApplication.GetRunningApplications(CommonStrings.ZalbevanBundleIdentifier).Length >= 2 ||
                   NSRunningApplication.GetRunningApplications("FenraRen").Length >= 2;
        }

        [DllImport("libc")]
        private static extern uint getuid();

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the errno left by getpwuid when it
        /// returns a null pointer.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern nint getpwuid(uint uid);

        /// <summary>
        /// The sequential layout mirrors the leading fields of the native passwd record. Only
        /// UserName is read, and fields after Gecos are left out because PtrToStructure copies only
        /// the declared size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PasswdEntry
        {
            public nint UserName;
            public nint Password;
            public uint UserId;
            public uint GroupId;
            public nint ChangeTime;
            public nint AccessClass;
            public nint Gecos;
        }

        /// Get the real user name from the password file for the current user id.
        public static Boolean TryGetRealUserName(out String userName)
        {
            // Returns false only when an exception is thrown; on success userName holds the ANSI
            // string that pw_name points to.
            userName = null;

            try
            {
                // Get user id
                uint uid = getuid();

                // Get passwd struct from passwd file
                var passwdPointer = getpwuid(uid);

                if (passwdPointer == IntPtr.Zero)
                {
                    int error = Marshal.GetLastWin32Error();

                    Tracer.Warning($"getpwuid(): Returned empty passwd pointer, error: {error}");
                }

                // Marshal passwd struct to get user name
                var passwd = Marshal.PtrToStructure<PasswdEntry>(passwdPointer);

                userName = Marshal.PtrToStringAnsi(passwd.UserName);
            }
            catch (Exception exc)
            {
                Tracer.Warning("TryGetRealUserName(): Exception", exc);

                return false;
            }

            return true;
        }

        private void EnsureConfigFolderPermissions()
        {
            // Get parent folder of the Zalbevan data directory
            var configFolderPath = Directory.GetParent(Helpers.GetZalbevanDataDirectory()).FullName;

            // The expected owner is the current process user; any entry owned by someone else
            // triggers the chown prompt in TryFixFolder.
            var currentUser = Environment.UserName;

            var folderInfo = (currentUser, configFolderPath);

            try
            {
                using (var fileManager = new NSFileManager())
                {
                    // The root folder is checked first. Once any entry triggers a repair attempt
                    // the walk stops, because the recursive chown already covers the whole tree.
                    if (TryFixFolder(configFolderPath, fileManager, ref folderInfo))
                    {
                        return;
                    }

                    // Fix for subfolders and files
                    foreach (var folder in Directory.EnumerateFileSystemEntries(configFolderPath, "*", SearchOption.AllDirectories))
                    {
                        if (TryFixFolder(folder, fileManager, ref folderInfo))
                        {
                            return;
                        }
                    }
                }

                Tracer.Trace("EnsureConfigFolderPermissions(): Access OK!");
            }
            catch (Exception exc)
            {
                Tracer.Warning("EnsureConfigFolderPermissions(): Exception", exc);
            }
        }

        /// <summary>
        /// Returns true only after a repair was attempted, whether or not it succeeded. An
        /// attribute read error or a matching owner returns false, so the caller keeps scanning.
        /// </summary>
        private static Boolean TryFixFolder(String path, NSFileManager fileManager, ref (String, String) folderInfo)
        {
            (var currentUser, var configFolderPath) = folderInfo;

            NSError error = null;

            var attrs = fileManager.GetAttributes(path, out error);

            if (error is not null)
            {
                Tracer.Warning($"EnsureConfigFolderPermissions(): Error occurred while getting folder attributes for path: {path}" +
                               $", error: {error}");

                return false;
            }

            // Folder is not owned by current user?
            if (attrs.OwnerAccountName != currentUser)
            {
                var message = $"EnsureConfigFolderPermissions(): Unexpected owner '{attrs.OwnerAccountName}'" +
                              $" for path '{path}'";

                Tracer.Warning(message);

                NSAlert alert = new NSAlert()
                {
                    AlertStyle = NSAlertStyle.Informational,
                    MessageText = "BeldaZo",
                    InformativeText = "Attempting to fix folder permissions with sudo..."
                };
                // The modal alert blocks until dismissed, so the user sees why the administrator
                // password prompt that follows appears.
                alert.RunModal();

                // Both the owner pair and the folder path are quoted, then embedded in an
                // AppleScript string that runs chown -R with administrator privileges, which makes
                // the system ask for an admin password.
                var script = $"do shell script \"sudo chown -R {QuoteForShellScript(currentUser + ":staff")} {QuoteForShellScript(configFolderPath)}\" with administrator privileges";

                String scriptError = null;

                // scriptError receives the script error text that the following check looks at.
                AppleScript.TryRun(script, null, null, ref scriptError);

                Tracer.Trace($"EnsureConfigFolderPermissions(): sudo returned error: '{scriptError}'");

                if (scriptError != String.Empty)
                {
                    Tracer.Warning("EnsureConfigFolderPermissions(): Failed to fix folder permissions.");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Two layers of escaping. First the value is wrapped in single quotes for the shell, with
        /// each quote replaced by '\''. Then backslashes and double quotes are escaped for the
        /// AppleScript string literal. Example: a'b becomes 'a'\''b', then 'a'\\''b'.
        /// </summary>
        private static String QuoteForShellScript(String value)
        {
            var shellQuoted = "'" + (value ?? String.Empty).Replace("'", "'\\''") + "'";

            return shellQuoted.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        public void UpdateIcon()
        {
            // "tray-icon-blue" marks an available update; otherwise the plain "tray" icon is used.
            var iconName = UpdateAvailable ? "tray-icon-blue" : "tray";

            var itemImage = NSImage.ImageNamed(iconName);

            // May not run on other than main thread
            BeginExecuteOnMainThread(() =>
            {
                if (this.statusBarItem.Button.Image != itemImage)
                {
                    this.statusBarItem.Button.Image = NSImage.ImageNamed(iconName);
                }
            });
        }

        // Check if app is trusted with Accessibility
        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
        private static extern bool AXIsProcessTrusted();

        public static Boolean IsProcessTrusted()
        {
            return AppDelegate.AXIsProcessTrusted();
        }

        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
        private static extern bool AXIsProcessTrustedWithOptions(IntPtr options);

        /// <summary>
        /// The using block disposes the passed dictionary after the native call, so callers hand
        /// over ownership and must not reuse it.
        /// </summary>
        public static Boolean IsProcessTrustedWithOptions(NSDictionary options)
        {
            using (options)
            {
                return AppDelegate.AXIsProcessTrustedWithOptions(options.Handle);
            }
        }

        private void RequestAccessibilityPermissions()
        {
            // Setting AXTrustedCheckOptionPrompt to true asks the system to show its accessibility
            // permission prompt if the process is not yet trusted; the returned trust state is
            // ignored here.
            AppDelegate.IsProcessTrustedWithOptions(
                NSDictionary.FromObjectsAndKeys(
                    new NSObject[] { NSObject.FromObject(true) },
                    new NSObject[] { NSObject.FromObject("AXTrustedCheckOptionPrompt") }));
        }

        public override void WillTerminate(NSNotification notification)
        {
            Tracer.Trace("BeldaZo WillTerminate");
            
            // Teardown order: sleep manager, native app, service, then lock release, so another
            // instance can only take the lock after this one's components have stopped.
            SentryErrorMonitoring.SetLifecycleTag(LpsLifecycle.Terminated);

            // Stop system sleep manager
            SystemSleepManager.Instance.Stop();

            // Stop native app
            this._nativeApp.Stop();

            // Stop Zalbevan service
            this.zalbevanService.Stop();

            // Release Zalbevan Lock file
            if (!LockFile.Unlock())
            {
                Tracer.Warning("AppDelegate: WillTerminate: failed to unlock ZalbevanLock.");
            }

            //Zip up logs to a user friendly location
            if (Tracer.IsLogFileEnabled())
            {
                // Log file writing is switched off before the logs are zipped to the desktop and
                // the log directory is cleared.
                Tracer.EnableLogFile(false);
                this._nativeMethods.ZipLogFilesToDesktop();
                Tracer.ClearLogDirectory();
            }
            
            // Telemetry flushing runs on a task but is waited on, so counter events are sent and
            // the sender stopped before WillTerminate returns.
            Helpers.StartNewTask(() =>
            {
                // Send telemetry counter events
                ServiceTelemetrySender.TrackCounterEvents();

                // Flush and Stop Telemetry message sender
                ScarifTelemetry.Instance.Flush();
                this._scarifTelemetrySender.Stop();
            }).Wait();
        }

        private void ConstructStatusBarMenu()
        {
            // The item starts hidden and only becomes visible when ShowTrayIcon(true) is called;
            // its menu content is built by ZalbevanMenuDelegate.
            this.statusBarItem = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Variable);
            this.statusBarItem.Visible = false;
            this.statusBarItem.Title = "BeldaZo";
            this.statusBarItem.HighlightMode = true;

            this.UpdateIcon();

            this.statusBarItem.Menu = new NSMenu("StatusBarMenu");
            this.statusBarItem.Menu.Delegate = new ZalbevanMenuDelegate(this.statusBarItem.Menu, this, this.zalbevanService);
        }

        /// <summary>
        /// Logs a balloon tip notification; no balloon tip is shown on this platform.
        /// </summary>
        /// <param name="text">Text shown on the balloon tip.</param>
        /// <param name="title">Title of the balloon tip. If empty shows the application name.</param>
        /// <param name="balloonTipIcon">Icon that should be used on the balloon tip. Possible values match the
        ///                              ToolTipIcon enumeration.</param>
        public void ShowBalloonTip(String text, String title = "", BalloonTipIcon balloonTipIcon = BalloonTipIcon.Info)
        {
            // Only traces the title and text; the icon argument is not used.
            Tracer.Trace($"Show Notification: '{title}' '{text}'");
        }

        public void OpenConfigurationWindow()
        {
            // The arguments are read on the calling thread, while the launch runs on a separate
            // task so the caller does not wait for the tool to start.
            var args = this.zalbevanService.GetConfigurationWindowCommandLineArguments();

            Helpers.StartNewTask(() =>
            {
                this._nativeMethods.LaunchConfigTool(args);
            });
        }

        public void OpenTroubleshooter()
        {
            Helpers.StartNewTask(() =>
            {
                this._nativeMethods.LaunchTroubleShooter();
            });
        }

        public void Beep()
        {
        }

        public void CloseConfigurationWindow()
        {
            try
            {
                Tracer.Trace("AppDelegate.CloseConfigurationWindow");

                var name = CommonStrings.CfgUiProcessName;

                // A process id above zero means a running configuration tool was found; zero or
                // less means nothing to close.
                var processId = this._nativeMethods.GetProcessId(name);

                if (processId > 0)
                {
                    // A normal exit with code 0 is tried first, and the process is killed only
                    // when that returns false.
                    if (!this._nativeMethods.ExitProcess(processId, 0))
                    {
                        this._nativeMethods.KillProcess(processId);
                    }
                }
            }
            catch (Exception exc)
            {
                Tracer.Trace("AppDelegate.CloseConfigurationWindow: ", exc);
            }
        }

        public Boolean IsConfigurationWindowOpen()
        {
            try
            {
                var name = CommonStrings.CfgUiProcessName;

                var processId = this._nativeMethods.GetProcessId(name);

                // Any exception during the lookup is logged and treated as "not open".
                return processId > 0;
            }
            catch (Exception exc)
            {
                Tracer.Warning(nameof(this.IsConfigurationWindowOpen), exc);

                return false;
            }
        }

        public void ResetSystemIdleTimer()
        {
            SystemSleepManager.Instance.ResetSystemIdleTimer();
        }

        private void GetModifierKeysNative()
        {
            // Each pressed modifier adds its flag. For example, with Control and Shift held the
            // result is Control | Shift.
            var modifierKeys = ModifierKey.None;

            var modifierFlags = NSEvent.CurrentModifierFlags;

            if ((modifierFlags & NSEventModifierMask.ControlKeyMask) != 0)
            {
                modifierKeys |= ModifierKey.Control;
            }

            if ((modifierFlags & NSEventModifierMask.AlternateKeyMask) != 0)
            {
                modifierKeys |= ModifierKey.Alt;
            }

            if ((modifierFlags & NSEventModifierMask.ShiftKeyMask) != 0)
            {
                modifierKeys |= ModifierKey.Shift;
            }

            if ((modifierFlags & NSEventModifierMask.CommandKeyMask) != 0)
            {
                modifierKeys |= ModifierKey.Command;
            }

            _modifierKey = modifierKeys;
        }

        public ModifierKey GetModifierKeys()
        {
            // ExecuteOnMainThread waits for the action to finish, so _modifierKey already holds
            // the fresh value when it is read below.
            this.ExecuteOnMainThread(() => this.GetModifierKeysNative());

            Tracer.Trace($"GetModifierKeys: {_modifierKey}");

            return _modifierKey;
        }

        public Int32 GetKeyboardDelay()
        {
            // A fixed value; it is not read from the system keyboard settings.
            return 50;
        }

        public Int32 GetKeyboardSpeed()
        {
            // A fixed value; it is not read from the system keyboard settings.
            return 150;
        }

        public void ShowUpdateAvailable(Boolean updateAvailable, String version, String downloadUrl)
        {
            this.UpdateAvailable = updateAvailable;
            this.UpdateAvailableVersion = version;
            this.UpdateDownloadUrl = downloadUrl;
            this.UpdateIcon();
        }

        public Int32 GetDoubleClickTime()
        {
            // 500 is the fallback when the default is missing or does not parse.
            var time = 500;

            if (Double.TryParse(NSUserDefaults.StandardUserDefaults.StringForKey("com.apple.mouse.doubleClickThreshold"), out var value))
            {
                // The stored threshold is in seconds and is converted to milliseconds. For
                // example, "0.25" gives 250.
                time = (Int32)(value * 1000);
            }

            Tracer.Trace($"GetDoubleClickTime: {time}");

            return time;
        }

        public void StopZalbevan()
        {
            Tracer.Trace("StopZalbevan");

            try
            {
                // Termination runs on the main thread, which triggers WillTerminate and its
                // teardown sequence.
                this.ExecuteOnMainThread(() => NSApplication.SharedApplication.Terminate(this));
            }
            catch (Exception exc)
            {
                Tracer.Error("Error StopZalbevan: ", exc);
            }
        }

        public void ShowTrayIcon(Boolean show)
        {
            this.ExecuteOnMainThread(() => this.statusBarItem.Visible = show);
        }
        
        public void ExecuteOnMainThread(Action action)
        {
            // May not run on other than main thread
            this.InvokeOnMainThread(() =>
            {
                Helpers.TryExecuteAction(action);
            });
        }

        public void BeginExecuteOnMainThread(Action action)
        {
            // May not run on other than main thread
            this.BeginInvokeOnMainThread(() =>
            {
                Helpers.TryExecuteAction(action);
            });
        }
    }
}
