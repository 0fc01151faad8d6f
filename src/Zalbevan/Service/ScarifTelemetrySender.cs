/*
 * Two helpers feed ScarifTelemetry: a timer that flushes its queue to disk every minute after
 * Start, and named counters that service code bumps and TrackCounterEvents turns into queued
 * events.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>Flushes ScarifTelemetry on a timer while it runs.</summary>
    public class ScarifTelemetrySender
    {
        private static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(1);

        private Timer _timer;

        public void Start()
        {
            // The first flush comes a minute after Start. Flushes run on thread-pool threads, and
            // the lock inside ScarifTelemetry serializes them.
            this._timer = new Timer(_ => ScarifTelemetry.Instance.Flush(), null, FlushInterval, FlushInterval);
        }

        public void Stop()
        {
            this._timer?.Dispose();
            this._timer = null;
        }
    }

    /// <summary>Counts what the service does and queues the counts as telemetry events.</summary>
    public static class ServiceTelemetrySender
    {
        internal const String ProfileChangesCounter = "ProfileChanges";
        internal const String ApplicationLocksCounter = "ApplicationLocks";
        internal const String ImageRotationsCounter = "ImageRotations";

        private static readonly ConcurrentDictionary<String, Int32> Counters = new ConcurrentDictionary<String, Int32>();

        internal static void Count(String counter)
        {
            Counters.AddOrUpdate(counter, 1, (_, count) => count + 1);
        }

        /// <summary>Queues one event per counter counted, then resets them.</summary>
        public static void TrackCounterEvents()
        {
            foreach (var counter in Counters.Keys)
            {
                // TryRemove hands back the count atomically, so an increment made after it starts
                // a fresh entry at 1 for the next call rather than being lost.
                if (Counters.TryRemove(counter, out var count))
                {
                    ScarifTelemetry.Instance.QueueEvent(counter, new Dictionary<String, Object> { { "Count", count } });
                }
            }
        }
    }
}
