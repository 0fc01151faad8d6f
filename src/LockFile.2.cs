using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Holds one descriptor for the whole process; Lock and Unlock are meant to be called in pairs.
/// </summary>
internal static class LockFile
{
    // ReSharper disable once InconsistentNaming
    private static IntPtr fd = IntPtr.Zero;
    /// <summary>
    /// Not used by the shown code.
    /// </summary>
    private const int O_RDONLY = 0;
    /// <summary>
    /// Passed straight to open(), which then takes an exclusive lock on the file as it opens it.
    /// </summary>
    private const int O_EXLOCK = 32;
    private static readonly string LockFileName = Path.Combine(Zalbevan.Helpers.GetZalbevanDataDirectory(), ".appInstance.lock");

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string pathname,
        int flags);

    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    private static extern IntPtr close(IntPtr fd);

    /// <summary>
    /// Empties the file and then opens it. A lock file left by an earlier run is kept, so a lock
    /// that another instance holds on it is still in force.
    /// </summary>
    public static bool Lock()
    {
        if (!InitializeLockFile()) {
            return false;
        }
        return OpenLockFile();
    }

    /// <summary>
    /// The file is deleted only when the close succeeds; after a failed close it stays on disk.
    /// </summary>
    public static bool Unlock()
    {
        if (!CloseLockFile()) {
            return false;
        }
        return DeleteLockFile();
    }

    private static bool InitializeLockFile()
    {
        // Ensure that the lock file's directory exists
        if (!Zalbevan.IoHelpers.EnsureFileDirectoryExists(Zalbevan.Helpers.GetZalbevanDataDirectory())) {
            Zalbevan.Tracer.Warning("Failed to create \".zalbevan\" directory");
            return false;
        }

        // Create the lock file, or empty the one from a previous run
        if (!Zalbevan.IoHelpers.CreateEmptyFile(LockFileName)) {
            Zalbevan.Tracer.Warning("Error creating application lock file");
            return false;
        }

        // Make sure the lock file permissions are the same regardless of the user's umask
        try {
            var currentMode = File.GetUnixFileMode(LockFileName);
            const UnixFileMode requiredMode =
                UnixFileMode.UserRead | UnixFileMode.UserWrite | 
                UnixFileMode.GroupRead | UnixFileMode.GroupWrite |
                UnixFileMode.OtherRead | UnixFileMode.OtherWrite;
            // HasFlag needs all six bits, so a file missing any read or write bit is set to 0666.
            if (!currentMode.HasFlag(requiredMode)) {
                Zalbevan.Tracer.Trace("Setting permissions for application lock file");
                File.SetUnixFileMode(LockFileName, requiredMode);
            }
        } catch (Exception e) {
            Zalbevan.Tracer.Warning("Error setting permissions for application lock file", e);
            return false;
        }

        Zalbevan.Tracer.Trace("Application lock file creation successful");
        return true;
    }

    private static bool OpenLockFile()
    {
        Zalbevan.Tracer.Trace("Open application lock file");

        fd = open(LockFileName, O_EXLOCK);

        // On .NET, errno can be accessed as Marshal.GetLastPInvokeError() or Marshal.GetLastWin32Error()
        var err = Marshal.GetLastWin32Error();

        // Any nonzero errno counts as failure, even when open returned a valid descriptor.
        if (err != 0) {
            Zalbevan.Tracer.Warning($"Error opening application lock file, err = {err}");
            return false;
        }

        // Zero is treated as "no descriptor" here too, though it is a valid POSIX descriptor.
        if (fd == IntPtr.Zero || fd == -1) {
            Zalbevan.Tracer.Warning("Error opening application lock file, bad descriptor");
            return false;
        }

        Zalbevan.Tracer.Trace("Application lock file open OK");
        return true;
    }

    private static bool CloseLockFile()
    {
        Zalbevan.Tracer.Trace("Close application lock file");

        // The descriptor is closed even when the file is missing, so the lock is still released.
        if (!Zalbevan.IoHelpers.FileExists(LockFileName)) {
            Zalbevan.Tracer.Warning("Application lock file not found");
        }

        if (fd == IntPtr.Zero || fd == -1) {
            Zalbevan.Tracer.Warning("Bad application lock file descriptor");
            return false;
        }

        var result = close(fd);
        fd = IntPtr.Zero;

        // On .NET, errno can be accessed as Marshal.GetLastPInvokeError() or Marshal.GetLastWin32Error()
        var err = Marshal.GetLastWin32Error();

        // errno is checked before the return value, so a leftover errno fails the close even when
        // close returned 0.
        if (err != 0) {
            Zalbevan.Tracer.Warning($"Error closing application lock file, err = {err}");
            return false;
        }

        if (result != 0) {
            Zalbevan.Tracer.Warning("Error closing application lock file, unknown error");
            return false;
        }

        Zalbevan.Tracer.Trace("Application lock file close OK");
        return true;
    }

    private static bool DeleteLockFile()
    {
        Zalbevan.Tracer.Trace("Delete application lock file");
        // A missing file counts as success, so deleting twice is harmless.
        if (!Zalbevan.IoHelpers.FileExists(LockFileName)) {
            Zalbevan.Tracer.Warning("Application lock file already deleted");
            return true;
        }

        if (!Zalbevan.IoHelpers.DeleteFile(LockFileName))
        {
            Zalbevan.Tracer.Warning("Error deleting application lock file");
            return false;
        }

        Zalbevan.Tracer.Trace("Application lock file deletion successful");
        return true;
    }
}
