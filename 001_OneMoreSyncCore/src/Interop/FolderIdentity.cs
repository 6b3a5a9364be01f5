/*
 * Asks the file system which folder a path really is. On Windows a folder's identity is its
 * volume serial number and file index, read through a handle opened for attributes only; on
 * other systems it is the device and inode number that stat gives. Every failure gives null.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace OneMoreSync.Core.Interop;

public static class FolderIdentity
{
    /// <summary>The volume and the file number of the folder, or null when they can't be read.</summary>
    public static (ulong Volume, ulong File)? Of(string path)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                // st_dev and st_ino are the first two 64-bit fields of struct stat on 64-bit Linux.
                var status = new byte[256];
                return stat(path, status) == 0 ? (BitConverter.ToUInt64(status, 0), BitConverter.ToUInt64(status, 8)) : null;
            }

            using var handle = Open(path);
            var info = new byte[52];
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, info))
                return null;
            // BY_HANDLE_FILE_INFORMATION: the volume serial number at 28, the file index at 44 (high) and 48 (low).
            return (BitConverter.ToUInt32(info, 28), (ulong)BitConverter.ToUInt32(info, 44) << 32 | BitConverter.ToUInt32(info, 48));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The path Windows resolves the folder to, through links and substituted drives; null elsewhere or on failure.</summary>
    public static string? ResolvedPath(string path)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        using var handle = Open(path);
        if (handle.IsInvalid)
            return null;
        var buffer = new char[32_768];
        var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
        if (length == 0 || length >= buffer.Length)
            return null;
        var resolved = new string(buffer, 0, (int)length);
        return resolved.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + resolved[8..]
            : resolved.StartsWith(@"\\?\", StringComparison.Ordinal) ? resolved[4..]
            : resolved;
    }

    /// <summary>True when <paramref name="child"/>, or one of the folders above it, is <paramref name="parent"/>.</summary>
    public static bool IsSameOrInside(string child, string parent)
    {
        if (Of(parent) is not { } target)
            return false;
        for (var folder = new DirectoryInfo(child); folder is not null; folder = folder.Parent)
        {
            if (Of(folder.FullName) == target)
                return true;
        }
        return false;
    }

    private static SafeFileHandle Open(string path) =>
        // FILE_READ_ATTRIBUTES, any sharing, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS (needed for folders).
        CreateFileW(path, 0x80, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);

    [DllImport("libc", SetLastError = true)]
    private static extern int stat([MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte[] status);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, byte[] information);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, char[] path, uint length, uint flags);
}
