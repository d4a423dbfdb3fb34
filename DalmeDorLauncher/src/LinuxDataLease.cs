/*
 * Takes an exclusive, non-blocking advisory lock on a lock file inside a data root on Linux x64
 * and returns it as a FileStream. Acquire checks that the path and its root are canonical and not
 * linked, opens the file without following a final symlink, and locks it. It then repeats the root
 * check and compares the opened descriptor's inode and device with what the path names now, so a
 * file swapped in between is rejected. Native loader failures become IOException, and failed libc
 * calls report their error through NativeFailure.
 */
using System.ComponentModel;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DalmeDor.Launcher;

internal static class LinuxDataLease
{
    private const int OReadWrite = 0x2;
    private const int OCreate = 0x40;
    private const int ONoFollow = 0x20000;
    private const int OCloseOnExec = 0x80000;
    private const int LockExclusiveNonblocking = 4 | 2;
    private const int AtCurrentDirectory = -100;
    private const int AtSymlinkNoFollow = 0x100;
    private const int AtEmptyPath = 0x1000;
    private const uint StatxBasic = 0x7ff;
    private const uint StatxRequired = 0x1u | 0x2u | 0x100u;
    private const ushort RegularFile = 0x8000;

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int Open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mode);
    [DllImport("libc", EntryPoint = "flock", SetLastError = true)]
    private static extern int Flock(int fd, int operation);
    [DllImport("libc", EntryPoint = "realpath", SetLastError = true)]
    private static extern nint RealPath([MarshalAs(UnmanagedType.LPUTF8Str)] string path, nint resolvedPath);
    [DllImport("libc", EntryPoint = "free")]
    private static extern void Free(nint buffer);
    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern int Statx(int directoryFd, [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int flags, uint mask, [Out] byte[] result);

    internal static FileStream Acquire(string path)
    {
        // The flag constants and statx field offsets used below are only reached past this
        // platform check.
        if (!OperatingSystem.IsLinux() || RuntimeInformation.ProcessArchitecture is not Architecture.X64)
        { throw new IOException("Linux data leasing requires the reviewed x64 flock contract."); }
        int descriptor;
        SafeFileHandle handle;
        try
        {
            // The root is checked before open so that the lock file is never created under a
            // linked or noncanonical directory.
            VerifyCanonicalRoot(path);
            descriptor = Open(path, OReadWrite | OCreate | ONoFollow | OCloseOnExec, 0x180);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        { throw new IOException("Linux data lease OS locking is unavailable.", error); }
        if (descriptor < 0) { throw NativeFailure("Open data lease with O_NOFOLLOW"); }
        // From here the handle owns the descriptor, and disposing it also closes the descriptor
        // and with it the lock.
        handle = new SafeFileHandle(descriptor, true);
        try
        {
            try
            {
                // Because the lock is non-blocking, flock fails at once if another process already
                // holds it, instead of waiting.
                if (Flock(descriptor, LockExclusiveNonblocking) != 0)
                { throw NativeFailure("Acquire exclusive data flock"); }
                // The checks are repeated after locking because the path could have been replaced
                // between open and flock, and the lock only counts if the path still names the
                // opened file.
                VerifyCanonicalRoot(path);
                VerifyOpenedIdentity(descriptor, path);
            }
            catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
            { throw new IOException("Linux data lease OS locking or inode verification is unavailable.", error); }
            return new FileStream(handle, FileAccess.ReadWrite);
        }
        catch
        {
            // Any failure after open closes the descriptor, so a failed attempt leaves neither an
            // open file nor a held lock.
            handle.Dispose();
            throw;
        }
    }

    private static void VerifyCanonicalRoot(string path)
    {
        // Example: "/data/./x" becomes "/data/x" under GetFullPath, the strings differ, and the
        // path is rejected.
        if (!Path.IsPathFullyQualified(path) || !string.Equals(Path.GetFullPath(path), path, StringComparison.Ordinal))
        { throw new IOException("Data lease path must be absolute and canonical."); }
        VerifyRoot(Path.GetDirectoryName(path) ?? throw new IOException("Data lease has no data root."));
    }

    internal static void VerifyRoot(string root)
    {
        if (!Path.IsPathFullyQualified(root) || !string.Equals(Path.GetFullPath(root), root, StringComparison.Ordinal))
        { throw new IOException("Data root must be absolute and canonical."); }

        // Newly installed roots may not exist yet, so the nearest existing
        // ancestor is resolved and must already be canonical.
        var candidate = root;
        // Example: for root /a/b/c where only /a exists, the loop visits /a/b/c, then /a/b, then
        // stops at /a.
        while (!Directory.Exists(candidate))
        {
            if (File.Exists(candidate)) { throw new IOException("Data root contains a nondirectory component."); }
            var parent = Path.GetDirectoryName(candidate);
            // A parent equal to its child means the filesystem root was passed without finding a
            // directory.
            if (parent is null || parent == candidate) { throw new IOException("No existing data-root ancestor."); }
            candidate = parent;
        }
        nint resolved;
        // With a zero buffer, realpath allocates the result itself, and the finally block frees
        // it.
        try { resolved = RealPath(candidate, IntPtr.Zero); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        { throw new IOException("Data root canonical validation is unavailable.", error); }
        if (resolved == IntPtr.Zero) { throw NativeFailure("Resolve data root without linked ancestors"); }
        try
        {
            // realpath resolves symlinks, so any linked ancestor yields a string that differs from
            // the candidate.
            if (!string.Equals(Marshal.PtrToStringUTF8(resolved), candidate, StringComparison.Ordinal))
            { throw new IOException("Data root or an ancestor is linked or noncanonical."); }
        }
        finally { Free(resolved); }
    }

    private static void VerifyOpenedIdentity(int fd, string path)
    {
        var opened = new byte[256];
        var current = new byte[256];
        // The first call reads the open descriptor itself through an empty path, and the second
        // reads the path without following a final symlink.
        if (Statx(fd, "", AtEmptyPath, StatxBasic, opened) != 0
            || Statx(AtCurrentDirectory, path, AtSymlinkNoFollow, StatxBasic, current) != 0)
        { throw NativeFailure("Verify data lease inode with statx"); }
        // Both results must be regular files with the same inode and the same device pair.
        if (!IsRegular(opened) || !IsRegular(current) || ReadInode(opened) != ReadInode(current)
            || ReadDevice(opened) != ReadDevice(current))
        { throw new IOException("Opened data lease does not identify the intended regular lock file."); }
    }

    private static bool IsRegular(byte[] info)
    {
        var mask = BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(0, 4));
        var mode = BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(28, 2));
        // The result mask must report every field in StatxRequired before the mode's file type
        // bits are trusted.
        return (mask & StatxRequired) == StatxRequired && (mode & 0xf000) == RegularFile;
    }
    private static ulong ReadInode(byte[] info) => BinaryPrimitives.ReadUInt64LittleEndian(info.AsSpan(32, 8));
    private static (uint, uint) ReadDevice(byte[] info) =>
        (BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(136, 4)),
         BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(140, 4)));

    /// <summary>
    /// The message includes the error text for the last P/Invoke error, so it must be built right
    /// after the failing call.
    /// </summary>
    private static IOException NativeFailure(string action)
        => new($"{action} failed: {new Win32Exception(Marshal.GetLastPInvokeError()).Message}");
}
