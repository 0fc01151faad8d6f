/*
 * Entry point of a macOS AppKit application. Main refuses to run in an unexpected environment.
 * Otherwise it registers crash handlers, starts session and error monitoring, and hands control to
 * NSApplication.Main until the application ends. Both crash handlers follow the same path: trace
 * the exception, end any sleep prevention held by SystemSleepManager, look for a plugin cause,
 * report through SentryErrorMonitoring, and flush telemetry.
 */
#nullable disable

using System;
using System.Collections.Generic;

using AppKit;

using Zalbevan;
using Zalbevan.Service;

using BeldaZo;
using BeldaZo.Native;

using ObjCRuntime;

internal static class Program
{
    private static void Main(String[] argv)
    {
        if (!IsValidEnvironment())
        {
            // Exits after a five-second pause, without starting anything.
            System.Threading.Thread.Sleep(5000);
            return;
        }

        // The handlers are hooked before the rest of setup, so failures in later initialization
        // are reported too. A thrown object that is not an Exception reaches the handler as null.
        AppDomain.CurrentDomain.UnhandledException += (_, a) => HandleUnhandledException(a.ExceptionObject as Exception);
        Runtime.MarshalManagedException += Runtime_MarshalManagedException;
        // The sigaction layout is macOS's; elsewhere the runtime's own signal handling stays.
        if (OperatingSystem.IsMacOS())
        {
            BeldaZo.NativeSignalHandler.Initialize();
        }

        LpsSession.Initialize(NativeMethodsMac.GetHostIdStatic(), Environment.OSVersion.Version.ToString());

        SentryErrorMonitoring.Init();

        Tracer.Trace("App initialized.");

        try
        {
            NSApplication.Init();
            // Runs the event loop and blocks, so the lines after it run only once it returns.
            NSApplication.Main(argv);
        }
        catch (Exception e)
        {
            HandleUnhandledException(e);
        }

        SentryErrorMonitoring.EndSession();

        Tracer.Trace("App finalized.");
        // "App finalized" is the last entry written while the log file is still enabled.
        Tracer.EnableLogFile(false);
        Tracer.Trace("Leaving Main.");
    }

    private static Boolean IsValidEnvironment()
    {
        var managedTid = Environment.CurrentManagedThreadId;
        var user = Environment.UserName;
        var appSupport = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var tempPath = System.IO.Path.GetTempPath();

        // The environment is accepted only when Main runs on managed thread 1, the user is not
        // root, and neither the application data folder nor the temp path is empty or contains
        // "/Developer/NAS/".
        if (managedTid != 1 || user.EqualsNoCase("root")
            || appSupport.IsNullOrEmpty() || appSupport.ContainsNoCase("/Developer/NAS/")
            || tempPath.IsNullOrEmpty() || tempPath.ContainsNoCase("/Developer/NAS/"))
        {
            Tracer.Fatal($"Service environment is not as expected!\n  - Thread ID: {managedTid}\n  - User: {user}\n  - App Support: {appSupport}\n  - TMP is: {tempPath}.");
            return false;
        }

        Tracer.Trace($"Environment:\n  - Thread ID: {managedTid}\n  - User: {user}\n  - App Support: {appSupport}\n  - TMP is: {tempPath}.");
        return true;
    }

    private static void Runtime_MarshalManagedException(object _, MarshalManagedExceptionEventArgs e)
    {
        Tracer.Fatal("Unhandled Exception.", e.Exception);
        Tracer.Warning("MarshalManagedExceptionEvent ... App terminating...");

        // Ends any held sleep-prevention activity before the process goes down.
        BeldaZo.SystemSleepManager.Instance.Stop();

        String pluginCrashBreadcrumb = PluginCrashChecker.FindPluginCrash(e.Exception);

        Dictionary<String, String> tags = new Dictionary<String, String>();
        // Tagged as a marshalled exception with its mode, and reported with entireSessionCrash
        // false, unlike HandleUnhandledException.
        tags["MarshalManagedException"] = e.ExceptionMode.ToString();
        Dictionary<String, Object> extra = new Dictionary<String, Object>();
        extra["MarshalManagedExceptionData"] = new Dictionary<String, String>()
        {
            { "ExceptionMode", e.ExceptionMode.ToString() },
#pragma warning disable CA1305
            { "ThrowSiteSignature", SentryErrorMonitoring.GetThrowSiteSignature(e.Exception) ?? "(unavailable)" },
#pragma warning restore CA1305
            { "ManagedProcessingThreadId", Environment.CurrentManagedThreadId.ToString() }
        };

        SentryErrorMonitoring.CaptureFatalException(
            e.Exception, pluginCrashBreadcrumb, tags, extra,
            SentryErrorMonitoring.BuildMarshalFingerprint(e.Exception), entireSessionCrash: false);
        // Flushed last, after the report has been captured.
        ScarifTelemetry.Instance.Flush();
    }

    private static void HandleUnhandledException(Exception exception)
    {
        Tracer.Fatal("Unhandled Exception.", exception);
        Tracer.Warning("Application.ThreadException ... App terminating...");

        BeldaZo.SystemSleepManager.Instance.Stop();

        String pluginCrashBreadcrumb = PluginCrashChecker.FindPluginCrash(exception);

        // Reported as crashing the entire session, with no tags, extras or fingerprint.
        SentryErrorMonitoring.CaptureFatalException(exception, pluginCrashBreadcrumb, entireSessionCrash: true);
        ScarifTelemetry.Instance.Flush();
    }
}
