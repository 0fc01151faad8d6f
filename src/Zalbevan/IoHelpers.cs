namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>File operations that trace their failures and report them as false.</summary>
    public static class IoHelpers
    {
        public static Boolean EnsureFileDirectoryExists(String directory)
        {
            return Try(() => Directory.CreateDirectory(directory), $"Could not create directory {directory}");
        }

        public static Boolean FileExists(String path)
        {
            return File.Exists(path);
        }

        public static Boolean CreateEmptyFile(String path)
        {
            return Try(() => File.Create(path).Dispose(), $"Could not create file {path}");
        }

        public static Boolean DeleteFile(String path)
        {
            return Try(() => File.Delete(path), $"Could not delete file {path}");
        }

        private static Boolean Try(Action action, String failure)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                Tracer.Warning(failure, e);
                return false;
            }
        }
    }
}
