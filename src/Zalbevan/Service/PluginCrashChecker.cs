namespace Zalbevan.Service
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    public static class PluginCrashChecker
    {
        /// <summary>
        /// A breadcrumb naming the first assembly on the exception's stack that is not part of the
        /// app (loaded from outside its folder and the runtime's); null when none.
        /// </summary>
        public static String FindPluginCrash(Exception exception)
        {
            if (exception is null)
            {
                return null;
            }

            foreach (var frame in new StackTrace(exception, false).GetFrames())
            {
                var assembly = frame.GetMethod()?.Module.Assembly;
                var location = assembly?.Location;

                if (!location.IsNullOrEmpty()
                    && !location.StartsWith(AppContext.BaseDirectory, StringComparison.Ordinal)
                    && !location.StartsWith(RuntimeEnvironment.GetRuntimeDirectory(), StringComparison.Ordinal))
                {
                    return $"Plugin crash in {assembly.GetName().Name} ({location})";
                }
            }

            return null;
        }
    }
}
