namespace Zalbevan;

using System;

// Custom exception for native crashes
public class NativeCrashException : Exception
{
    /// <summary>
    /// Carries the native crash report as its message, so telemetry receives it as an ordinary
    /// exception.
    /// </summary>
    public NativeCrashException() { }
    public NativeCrashException(string message) : base(message) { }
}
