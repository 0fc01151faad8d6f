/*
 * Runs the macOS application: it checks the process environment, installs crash handlers, sets up
 * session and error monitoring, and then runs the AppKit event loop. If the environment check
 * fails, Main pauses five seconds and returns without registering handlers or starting the app.
 * Unhandled managed exceptions and exceptions marshaled toward Objective-C are both logged as
 * fatal. Both handlers then stop sleep prevention through SystemSleepManager, report the exception
 * to Sentry with any plugin crash name, and flush telemetry.
 */
using System;
using System.IO;
using System.Threading;

using Zalbevan;

internal static class Program
{
    private static void Main(string[] args)
    {
        if (!IsValidEnvironment()) {
            Thread.Sleep(5000);
            return;
        }
        // The `as` cast yields null for a non-Exception object, and HandleUnhandledException
        // accepts that null.
        AppDomain.CurrentDomain.UnhandledException += delegate(object _, UnhandledExceptionEventArgs eventArgs)
        {
            HandleUnhandledException(eventArgs.ExceptionObject as Exception);
        };
        // Raised when a managed exception is about to cross into native Objective-C code.
        ObjCRuntime.Runtime.MarshalManagedException += Runtime_MarshalManagedException;
    
        Zalbevan.LpsSession.Initialize(BeldaZo.Native.NativeMethodsMac.GetHostIdStatic(), Environment.OSVersion.Version.ToString());
        Zalbevan.Service.SentryErrorMonitoring.Init();
        Zalbevan.Tracer.Trace("Main");
        try
        {
            AppKit.NSApplication.Init();
            // Blocks in the event loop; the trace lines below run only if it returns, or after an
            // exception has been handled.
            AppKit.NSApplication.Main(args);
        }
        catch (Exception ex)
        {
            HandleUnhandledException(ex);
        }
        Zalbevan.Tracer.Trace("Application terminating");
        Zalbevan.Tracer.EnableLogFile(enable: false);
        Zalbevan.Tracer.Trace("Mmain");
    }
    
    private static bool IsValidEnvironment()
    {
        var tid = Environment.CurrentManagedThreadId;
        var user = Environment.UserName;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var tempDir = Path.GetTempPath();

        // Rejects the process when Main is not on managed thread 1, when the user is "helper", or
        // when the app-data or temp path is empty or contains "Temp"; a temp path of "/tmp/Temp/"
        // fails, while one without that word passes.
        if (tid != 1
            || user.EqualsNoCase("helper")
            || string.IsNullOrEmpty(appData)
            || appData.ContainsNoCase("Temp")
            || string.IsNullOrEmpty(tempDir)
            || tempDir.ContainsNoCase("Temp"))
        {
            Zalbevan.Tracer.Fatal($"Invalid environment detected:\ntid = {tid}\nuser = {user}\nappData= {appData}\ntempDir= {tempDir}\n");
            return false;
        }

        Zalbevan.Tracer.Trace($"Environment OK:\ntid = {tid}\nuser = {user}\nappData= {appData}\ntempDir= {tempDir}\n");
        return true;
    }

    
    private static void Runtime_MarshalManagedException(object sender, ObjCRuntime.MarshalManagedExceptionEventArgs args)
    {
        Zalbevan.Tracer.Fatal("Marshal Exception", args.Exception);

        Zalbevan.Tracer.Warning("Marshal Exception - Stop System Sleep Prevention");
        // Sleep prevention ends before the reporting calls, so it is released even if one of them
        // throws.
        BeldaZo.SystemSleepManager.Instance.Stop();
    
        var pluginCrashName = Zalbevan.Service.PluginCrashChecker.FindPluginCrash(args.Exception);
        // Adds the exception mode as a tag and as marshal context, together with the throw-site
        // signature ("none" when absent), the managed thread id and a marshal-specific
        // fingerprint.
        Zalbevan.Service.SentryErrorMonitoring.CaptureException(
            args.Exception,
            Zalbevan.Service.LpsErrorLevel.Fatal,
            pluginCrashName,
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "exception_mode", args.ExceptionMode.ToString() },
            },
            new System.Collections.Generic.Dictionary<string, object?>
            {
                {
                    "marshal",
                    new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "exception_mode", args.ExceptionMode.ToString() },
                        { "throw_site_signature", Zalbevan.Service.SentryErrorMonitoring.GetThrowSiteSignature(args.Exception) ?? "none" },
                        { "managed_tid", Environment.CurrentManagedThreadId.ToString() },
                    }
                },
            },
            fingerprint: Zalbevan.Service.SentryErrorMonitoring.BuildMarshalFingerprint(args.Exception));
        Zalbevan.ScarifTelemetry.Instance.Flush();
    }
    
    private static void HandleUnhandledException(Exception? ex)
    {
        Zalbevan.Tracer.Fatal("Unhandled Exception", ex);

        Zalbevan.Tracer.Warning("Unhandled Exception - Stop System Sleep Prevention");
        BeldaZo.SystemSleepManager.Instance.Stop();

        var pluginCrashName = Zalbevan.Service.PluginCrashChecker.FindPluginCrash(ex);
        // Unlike the marshal path, this report passes no tags, context or fingerprint.
        Zalbevan.Service.SentryErrorMonitoring.CaptureException(ex, Zalbevan.Service.LpsErrorLevel.Fatal, pluginCrashName, null, null, null);
        Zalbevan.ScarifTelemetry.Instance.Flush();
    }
}
