/*
 * Thin wrappers over file and directory calls. All but FileExists go through
 * Helpers.TryExecuteAction, so an exception becomes a traced error and a false result instead of
 * propagating.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>File operations that trace their failures and report them as false.</summary>
    public static class IoHelpers
    {
        public static Boolean EnsureFileDirectoryExists(String directory)
        {
            // Directory.CreateDirectory succeeds when the directory already exists, so this
            // returns true for an existing path.
            return Helpers.TryExecuteAction(() => Directory.CreateDirectory(directory));
        }

        public static Boolean FileExists(String path)
        {
            return File.Exists(path);
        }

        public static Boolean CreateEmptyFile(String path)
        {
            return Helpers.TryExecuteAction(() => File.Create(path).Dispose());
        }

        public static Boolean DeleteFile(String path)
        {
            return Helpers.TryExecuteAction(() => File.Delete(path));
        }
    }
}
