namespace Zalbevan.Service
{
    using System;
    using System.Collections.Generic;

    using Sentry;

    public enum LpsLifecycle
    {
        Running,
        Terminated
    }

    /// <summary>
    /// Error monitoring on Sentry. The DSN comes from SENTRY_DSN; without it nothing is sent.
    /// </summary>
    public static class SentryErrorMonitoring
    {
        private static readonly TimeSpan FlushTimeout = TimeSpan.FromSeconds(5);

        public static void Init()
        {
            SentrySdk.Init(options =>
            {
                // An empty DSN disables the SDK, where a missing one is an error.
                options.Dsn = Environment.GetEnvironmentVariable("SENTRY_DSN") ?? "";
                options.AutoSessionTracking = true;
                options.IsGlobalModeEnabled = true;
                // Program.HandleUnhandledException reports these itself.
                options.DisableAppDomainUnhandledExceptionCapture();
            });
        }

        public static void SetLifecycleTag(LpsLifecycle lifecycle)
        {
            SentrySdk.ConfigureScope(scope => scope.SetTag("Lifecycle", lifecycle.ToString()));
        }

        public static void EndSession()
        {
            SentrySdk.EndSession();
            SentrySdk.Flush(FlushTimeout);
        }

        /// <summary>
        /// Sends a fatal event with the breadcrumb, tags, extras and fingerprint; a session crash
        /// also ends the session as crashed.
        /// </summary>
        public static void CaptureFatalException(Exception exception, String breadcrumb, Dictionary<String, String> tags = null, Dictionary<String, Object> extra = null, String[] fingerprint = null, Boolean entireSessionCrash = false)
        {
            if (!breadcrumb.IsNullOrEmpty())
            {
                SentrySdk.AddBreadcrumb(breadcrumb);
            }

            var sentryEvent = new SentryEvent(exception) { Level = SentryLevel.Fatal };

            foreach (var tag in tags ?? new Dictionary<String, String>())
            {
                sentryEvent.SetTag(tag.Key, tag.Value);
            }

            foreach (var item in extra ?? new Dictionary<String, Object>())
            {
                sentryEvent.SetExtra(item.Key, item.Value);
            }

            if (fingerprint != null)
            {
                sentryEvent.SetFingerprint(fingerprint);
            }

            SentrySdk.CaptureEvent(sentryEvent);

            if (entireSessionCrash)
            {
                SentrySdk.EndSession(SessionEndStatus.Crashed);
            }

            SentrySdk.Flush(FlushTimeout);
        }

        /// <summary>The type and method the exception was thrown from, or null.</summary>
        public static String GetThrowSiteSignature(Exception exception)
        {
            var site = exception?.TargetSite;

            return site is null ? null : $"{site.DeclaringType?.FullName}.{site.Name}";
        }

        /// <summary>Groups marshal crashes by exception type and throw site.</summary>
        public static String[] BuildMarshalFingerprint(Exception exception)
        {
            return new[] { "MarshalManagedException", exception?.GetType().FullName ?? "(none)", GetThrowSiteSignature(exception) ?? "(unavailable)" };
        }
    }

    public static class SentryTelemetry
    {
        /// <summary>Sends the crash as a fatal event, then flushes.</summary>
        public static void SendCrashReport(Exception exception, String breadcrumb = null)
        {
            SentryErrorMonitoring.CaptureFatalException(exception, breadcrumb);
        }
    }
}
