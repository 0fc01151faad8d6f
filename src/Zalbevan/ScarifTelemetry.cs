/*
 * Collects telemetry as serialized JSON lines in an in-memory queue guarded by one lock, and Flush
 * appends the whole queue to a local outbox file in one batch. Events are serialized when queued,
 * so later changes to the caller's data dictionary don't alter them.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.Json;

    /// <summary>
    /// Queues telemetry events and appends them, one JSON line each, to
    /// &lt;data&gt;/Telemetry/outbox.jsonl when flushed. There is no server.
    /// </summary>
    public sealed class ScarifTelemetry
    {
        private readonly Object _sync = new Object();
        private readonly List<String> _queuedEvents = new List<String>();

        private ScarifTelemetry()
        {
        }

        /// <summary>
        /// The private constructor plus this property give the process a single shared queue.
        /// </summary>
        public static ScarifTelemetry Instance { get; } = new ScarifTelemetry();

        /// <summary>Queues the session event.</summary>
        public void InitializeTelemetry()
        {
            this.QueueEvent("Session", new Dictionary<String, Object>
            {
                { "HostId", LpsSession.HostId },
                { "OsVersion", LpsSession.OsVersion },
                { "SessionId", LpsSession.SessionId }
            });
        }

        public void QueueEvent(String name, Dictionary<String, Object> data)
        {
            var line = JsonSerializer.Serialize(new { Event = name, Time = DateTime.UtcNow, Data = data });

            lock (this._sync)
            {
                this._queuedEvents.Add(line);
            }
        }

        public void Flush()
        {
            // Holding the lock across the file write makes QueueEvent wait for a flush in
            // progress, so an event added meanwhile is never cleared unwritten.
            lock (this._sync)
            {
                if (this._queuedEvents.Count == 0)
                {
                    return;
                }

                try
                {
                    var directory = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Telemetry");
                    Directory.CreateDirectory(directory);
                    File.AppendAllLines(Path.Combine(directory, "outbox.jsonl"), this._queuedEvents);
                    this._queuedEvents.Clear();
                }
                catch (Exception e)
                {
                    // The queue is not cleared on failure, so its events go out with the next
                    // successful flush.
                    Tracer.Warning("Telemetry not flushed", e);
                }
            }
        }
    }
}
