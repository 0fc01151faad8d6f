/*
 * Keeps macOS from idle-sleeping while activity keeps arriving, and lets it sleep again after five
 * quiet seconds. Start creates a one-shot timer. Each ResetSystemIdleTimer call begins an
 * NSProcessInfo activity if none is held and restarts the countdown, and when the countdown runs
 * out OnIdleTimerTimeout ends that activity. Stop and Dispose tear the timer down and end any held
 * activity. Every public entry point and the timer callback take _startStopLock, and the private
 * helpers rely on their callers already holding it.
 */
namespace BeldaZo
{
    using System;
    using Foundation;

    using AppKit;

    using Zalbevan;
    using BeldaZo.Native;

    public sealed class SystemSleepManager : IDisposable
    {
        /// <summary>
        /// Every reset restarts the countdown in full, so resets at 0 s and at 3 s leave sleep
        /// blocked until about 8 s.
        /// </summary>
        private const Int32 IdleTimerTimeoutInMs = 5 * 1000; // 5 seconds

        public static SystemSleepManager Instance => _instance.Value;
        /// <summary>
        /// Lazy's default mode builds exactly one instance, even when several threads ask for it at
        /// once.
        /// </summary>
        static readonly Lazy<SystemSleepManager> _instance = new Lazy<SystemSleepManager>(() => new SystemSleepManager());

        private readonly Object _startStopLock = new Object();

        /// <summary>
        /// Holds the token returned by BeginActivity; null means this class is not blocking sleep.
        /// </summary>
        private NSObject _idleSleepPreventionObject = null;
        private System.Timers.Timer _idleTimer;

        private SystemSleepManager()
        {
        }

        public void Dispose()
        {
            lock (_startStopLock)
            {
                Stop();
            }
        }

        public void Start()
        {
            lock (_startStopLock)
            {
                this._idleTimer = new(IdleTimerTimeoutInMs);
                this._idleTimer.Elapsed += this.OnIdleTimerTimeout;
                // One-shot: the timer fires once per countdown, and only a reset arms it again.
                this._idleTimer.AutoReset = false;
                this._idleTimer.Start();

                Tracer.Trace($"Initializing Idle Timer with {IdleTimerTimeoutInMs}ms interval");
            }
        }

        public void Stop()
        {
            lock (_startStopLock)
            {
                if (this._idleTimer != null)
                {
                    this._idleTimer.Elapsed -= this.OnIdleTimerTimeout;
                    this._idleTimer.Stop();
                    this._idleTimer.Dispose();
                    this._idleTimer = null;
                }
                this.AllowSystemSleep();
            }
        }

        public void ResetSystemIdleTimer()
        {
            lock (_startStopLock)
            {
                // Before Start or after Stop there is no timer to end an activity, so none begins.
                if (this._idleTimer == null)
                {
                    return;
                }

                // Stopping before starting makes the countdown begin again from zero instead of
                // continuing.
                this._idleTimer.Stop();
                this.PreventSystemSleep();
                this._idleTimer.Start();
            }
        }

        private void PreventSystemSleep()
        {
            // Repeated resets reuse the activity already held, so at most one is open at a time.
            if (_idleSleepPreventionObject != null)
            {
                return;
            }

            try
            {
                // A UserInitiated activity disables idle system sleep while it is held. A failure
                // is only traced and leaves the field null, so the next reset tries again.
                this._idleSleepPreventionObject = new NSProcessInfo()
                    .BeginActivity(NSActivityOptions.UserInitiated, "Prevent idle sleep");
            }
            catch (Exception e)
            {
                Tracer.Warning("Exception in Mac.SystemSleepManager.PreventSystemSleep: " + e.Message);
            }
        }

        private void AllowSystemSleep()
        {
            if (_idleSleepPreventionObject == null)
            {
                return;
            }

            try
            {
                new NSProcessInfo().EndActivity(_idleSleepPreventionObject);
                this._idleSleepPreventionObject = null;

            }
            catch (Exception e)
            {
                Tracer.Warning("Exception in Mac.SystemSleepManager.AllowSystemSleep: " + e.Message);
                // The field is cleared here as well, so a failed end does not make the guard in
                // PreventSystemSleep skip every later BeginActivity.
                this._idleSleepPreventionObject = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it takes the lock. If it fires after Stop, it does
        /// nothing because no activity is held. If a reset armed the timer again while this call
        /// waited for the lock, sleep stays blocked until that new countdown ends.
        /// </summary>
        private void OnIdleTimerTimeout(Object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (_startStopLock)
            {
                if (this._idleTimer != null && this._idleTimer.Enabled)
                {
                    return;
                }

                this.AllowSystemSleep();
            }
        }
    }
}
