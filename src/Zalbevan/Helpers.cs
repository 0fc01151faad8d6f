namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    using Foundation;

    public static class Helpers
    {
        /// <summary>&lt;ApplicationData&gt;/Zalbevan/Data; its parent is the config folder.</summary>
        public static String GetZalbevanDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalbevan", "Data");
        }

        /// <summary>The Zalbevan app bundle: the setting ZALBEVAN_APPLICATION_PATH, else /Applications/Zalbevan.app.</summary>
        public static String GetZalbevanApplicationPath()
        {
            var path = Environment.GetEnvironmentVariable("ZALBEVAN_APPLICATION_PATH");

            return path.IsNullOrEmpty() ? "/Applications/Zalbevan.app" : Path.GetFullPath(path);
        }

        public static Boolean IsZalbevanApplicationInstalled()
        {
            return Directory.Exists(GetZalbevanApplicationPath());
        }

        /// <summary>The CFBundleShortVersionString of the app's Contents/Info.plist, or null.</summary>
        public static String GetZalbevanApplicationVersion()
        {
            return NSDictionary.FromFile(Path.Combine(GetZalbevanApplicationPath(), "Contents", "Info.plist"))?["CFBundleShortVersionString"]?.Description;
        }

        public static Task StartNewTask(Action action, TaskCreationOptions options = TaskCreationOptions.None)
        {
            return Task.Factory.StartNew(action, CancellationToken.None, options, TaskScheduler.Default);
        }

        /// <summary>Runs the action; what it throws is traced, not passed on.</summary>
        public static Boolean TryExecuteAction(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                Tracer.Error("TryExecuteAction failed", e);
                return false;
            }
        }

        public static Boolean IsDebugBuild()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }
    }
}
