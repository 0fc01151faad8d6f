/*
 * Keeps idle system sleep blocked while device activity goes on, and lets the machine sleep again
 * once 5000 ms pass with no further activity. Start arms a one-shot timer. Each
 * ResetSystemIdleTimer call stops that timer, begins an NSProcessInfo activity that disables idle
 * sleep if none is held, and then restarts the countdown. When the timer elapses, the activity is
 * ended, and Stop or Dispose removes the timer and ends the activity. One lock guards the timer
 * and the activity token, because the Elapsed callback runs on a thread-pool thread.
 */
namespace BeldaZo
{
    using System;
    using System.Timers;

    using Foundation;

    public sealed class SystemSleepManager: IDisposable
    {
        /// <summary>
        /// Lazy builds the single instance the first time Instance is read, and its default mode
        /// makes that creation thread-safe.
        /// </summary>
        private static readonly Lazy<SystemSleepManager> _instance = new(() => new ());
        private readonly object _objLock = new ();

        /// <summary>
        /// Token from BeginActivity; while it is non-null, idle sleep is blocked, so repeated
        /// resets begin only one activity.
        /// </summary>
        private NSObject? _activity;
        /// <summary>
        /// Null until Start; Reset does nothing before Start or after Stop.
        /// </summary>
        private Timer? _idleTimer = null;
        /// <summary>
        /// Milliseconds of quiet after the last reset before sleep is allowed again.
        /// </summary>
        private const int _defaultIdleTimeout = 5000;

        // Public properties

        public static SystemSleepManager Instance => _instance.Value;

        // Private constructor
        private SystemSleepManager()
        {
        }

        // IDisposable Pattern

        public void Dispose()
        {
            lock (this._objLock) {
                Stop();
            }
        }

        // Public Methods

        public void Start()
        {
            lock (this._objLock) {
 
                Zalbevan.Tracer.Trace($"SystemSleepManage - Start (idleTimeout:{_defaultIdleTimeout})");

                this._idleTimer = new Timer(_defaultIdleTimeout);
                this._idleTimer.Elapsed += OnIdleTimerTimeout;
                // With AutoReset off, the timer fires once per Start; each reset arms it again.
                this._idleTimer.AutoReset = false;
                this._idleTimer.Start();
            }
        }
    
        public void Stop()
        {
            lock (this._objLock) {

                Zalbevan.Tracer.Trace("SystemSleepManager - Stop");

                if (this._idleTimer != null) {
                    this._idleTimer.Stop();
                    this._idleTimer.Elapsed -= OnIdleTimerTimeout;
                    this._idleTimer.Dispose();
                    this._idleTimer = null;
                }

                // Runs even when no timer exists, so Stop always ends any activity still held.
                AllowSystemSleep();
            }
        }

        public void ResetSystemIdleTimer()
        {
            lock (this._objLock) {
                // With no timer, nothing would end the activity, so none begins.
                if (this._idleTimer == null) {
                    return;
                }
                // Stopping before starting restarts the full countdown, so a reset at 4.9 s moves
                // the release from 5 s to 9.9 s.
                this._idleTimer?.Stop();
                PreventSystemSleep();
                this._idleTimer?.Start();
            }
        }

        // Private Methods

        private void PreventSystemSleep()
        {
            if (this._activity != null) {
                return;
            }
            try {
                this._activity = new NSProcessInfo().BeginActivity(NSActivityOptions.IdleSystemSleepDisabled, "Device activity is occurring");
            } catch (Exception ex) {
                Zalbevan.Tracer.Warning("SystemSleepManager - PreventSystemSleep failed: " + ex.Message);
            }
        }

        private void AllowSystemSleep()
        {
            if (this._activity == null) {
                return;
            }
            try {
                // The token is cleared in both branches, so a failed EndActivity still lets the
                // next PreventSystemSleep begin a new activity instead of returning early.
                new NSProcessInfo().EndActivity(this._activity);
                this._activity = null;
            } catch (Exception ex) {
                Zalbevan.Tracer.Warning("SystemSleepManager - AllowSystemSleep failed: " + ex.Message);
                this._activity = null;
            }
        }

        private void OnIdleTimerTimeout(object? sender, ElapsedEventArgs e)
        {
            // Takes the lock because the timer fires on a thread-pool thread. A reset that ran
            // while this call waited has armed the timer again, so sleep stays blocked.
            lock (this._objLock) {
                if (this._idleTimer?.Enabled == true) {
                    return;
                }
                AllowSystemSleep();
            }
        }
    }
}
