namespace Zalbevan
{
    using System;

    /// <summary>The running session: host id, OS version and a new session id.</summary>
    public static class LpsSession
    {
        public static String HostId { get; private set; }

        public static String OsVersion { get; private set; }

        public static String SessionId { get; private set; }

        public static void Initialize(String hostId, String osVersion)
        {
            HostId = hostId;
            OsVersion = osVersion;
            SessionId = Guid.NewGuid().ToString();
            Tracer.Trace($"Session {SessionId} on host {hostId}, OS {osVersion}");
        }
    }
}
