/*
 * Guards against a second running instance by locking a file in the data directory. Lock makes
 * sure the directory and an empty file exist with at least 0644 permissions, then opens the file
 * with an exclusive lock that lasts as long as the descriptor kept in lockFd. Unlock closes that
 * descriptor and then deletes the file. Each step traces a warning and returns false on failure,
 * and a later step runs only if the earlier one succeeded.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Zalbevan;

internal static class LockFile
{
    private const Int32 O_RDONLY = 0x00;
    /// <summary>
    /// These are BSD open flags as used on macOS. O_EXLOCK takes an exclusive lock as part of the
    /// open, and without O_NONBLOCK the call waits while another process holds that lock.
    /// </summary>
    private const Int32 O_EXLOCK = 0x20;

    /// <summary>
    /// Computed once, when the class is first used.
    /// </summary>
    private static readonly String LockFilePath = Path.Combine(
        Helpers.GetZalbevanDataDirectory(),
        ".lock"
    );

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern Int32 open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] String path,
        Int32 flags
    );

    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    private static extern System.IntPtr close(System.IntPtr fd);

    /// <summary>
    /// The lock lasts as long as this descriptor is open; zero means no lock is held.
    /// </summary>
    private static System.IntPtr lockFd = IntPtr.Zero;

    /// <summary>
    /// Empties the file before locking. A leftover file is kept, so a lock that another instance
    /// holds on it is still in force.
    /// </summary>
    public static Boolean Lock()
    {
        if (!InitializeLockFile())
        {
            return false;
        }

        // Only reached once the file exists with the right mode, which matters because open is
        // called without O_CREAT.
        return OpenLockFile();
    }

    public static Boolean Unlock()
    {
        // If the descriptor cannot be closed, the file is left in place and false is returned.
        if (!CloseLockFile())
        {
            return false;
        }

        return DeleteLockFile();
    }

    private static Boolean InitializeLockFile()
    {
        if (!IoHelpers.EnsureFileDirectoryExists(Helpers.GetZalbevanDataDirectory()))
        {
            Tracer.Warning($"Dev: Could not create the data directory.");
            return false;
        }

        if (!IoHelpers.CreateEmptyFile(LockFilePath))
        {
            Tracer.Warning($"Dev: Failed to create the lock file.");
            return false;
        }

        // NOTE: Force 0644 permission in order to allow non-root mouse service to hold lock (and to read PID)
        try
        {
            // HasFlag with the combined value is true only when all four bits are set; otherwise
            // the mode is replaced by exactly 0644.
            if (!File.GetUnixFileMode(LockFilePath).HasFlag(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead))
            {
                Tracer.Trace("Adjusting perms to include 'read' for non-root users to read PID from lock file.");
                File.SetUnixFileMode(LockFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            }
        }
        catch (Exception ex)
        {
            Tracer.Warning("Error setting permissions on lock file.", ex);
            return false;
        }

        Tracer.Trace("Lock file successfully initialized.");
        return true;
    }

    private static Boolean OpenLockFile()
    {
        Tracer.Trace("Opening lock file ...");

        // The Int32 descriptor widens into the IntPtr field, and open returns -1 on failure.
        lockFd = open(LockFilePath, O_RDONLY | O_EXLOCK);

        // SetLastError makes the marshaller capture errno from this call, and errno is checked
        // before the descriptor.
        var e = Marshal.GetLastWin32Error();
        if (e != 0)
        {
            Tracer.Warning($"Open failed with error {e}");
            return false;
        }

        if ((lockFd == System.IntPtr.Zero) || lockFd == -1)
        {
            Tracer.Warning($"Failed to open the lock file.");
            return false;
        }

        Tracer.Trace("Lock file opened. And ... (insert busta rhymes?!)");
        return true;
    }

    private static Boolean CloseLockFile()
    {
        Tracer.Trace("Closing lock file ...");

        // The descriptor is closed even when the file is gone, so the lock is still released.
        if (!IoHelpers.FileExists(LockFilePath))
        {
            Tracer.Warning($"Lock file not found.");
        }

        if ((lockFd == System.IntPtr.Zero) || lockFd == -1)
        {
            Tracer.Warning("lockFd is invalid; cannot close.");
            return false;
        }

        var result = close(lockFd);
        // The field is cleared before the error checks, so a later Unlock does not retry a failed
        // close.
        lockFd = IntPtr.Zero;

        var e = Marshal.GetLastWin32Error();
        if (e != 0)
        {
            Tracer.Warning($"close failed with error {e}");
            return false;
        }

        // close returns 0 on success and -1 on failure.
        if (result != 0)
        {
            Tracer.Warning($"Failed to close lock file -- or was already closed?");
            return false;
        }

        Tracer.Trace("Lock file closed.");
        return true;
    }

    private static Boolean DeleteLockFile()
    {
        Tracer.Trace("Deleting Native Lock ...");

        if (!IoHelpers.FileExists(LockFilePath))
        {
            Tracer.Warning($"Nothing to delete, lock file not found.");
            // A missing file counts as success, so Unlock can go on.
            return true;
        }
        if (!IoHelpers.DeleteFile(LockFilePath))
        {
            Tracer.Warning($"Failed to delete the lock file.");
            return false;
        }

        Tracer.Trace("Lock file deleted.");
        return true;
    }
}
