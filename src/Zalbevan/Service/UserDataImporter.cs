/*
 * Copies the FenraRen folder under ApplicationData into the Zalbevan data directory once, keeping
 * the relative layout. A marker file in the target is written only after every file has been
 * copied. An interrupted import therefore runs again next time and skips the files it already
 * placed.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;

    /// <summary>Copies the earlier version's data into the data directory, once.</summary>
    public static class UserDataImporter
    {
        private const String ImportedMarkerName = ".imported";

        public static void Import()
        {
            var source = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenraRen");
            var target = Helpers.GetZalbevanDataDirectory();
            var marker = Path.Combine(target, ImportedMarkerName);

            // No marker is written when the source folder is absent, so this check repeats on each
            // call.
            if (!Directory.Exists(source) || IoHelpers.FileExists(marker))
            {
                return;
            }

            try
            {
                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    var targetFile = Path.Combine(target, Path.GetRelativePath(source, file));

                    // Never over a file that is already there.
                    if (!IoHelpers.FileExists(targetFile))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                        File.Copy(file, targetFile);
                    }
                }

                IoHelpers.CreateEmptyFile(marker);
                Tracer.Trace($"User data imported from {source}");
            }
            catch (Exception e)
            {
                Tracer.Warning("User data import failed", e);
            }
        }
    }
}
