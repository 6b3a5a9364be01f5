/*
 * File operations the sync engine needs below System.IO's own: a copy that can be cancelled
 * between blocks and keeps the source's write time, and the free space of a folder's volume.
 */
namespace OneMoreSync.Core.Interop;

public static class NativeFile
{
    /// <summary>Copies into a new file, checking for cancellation after each block.</summary>
    public static void Copy(string source, string destination, Func<bool>? isCancelled)
    {
        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65_536))
        using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536))
        {
            var buffer = new byte[65_536];
            int read;
            while ((read = input.Read(buffer)) > 0)
            {
                if (isCancelled?.Invoke() == true)
                    throw new OperationCanceledException();
                output.Write(buffer, 0, read);
            }
        }

        // The engine compares write times, so the copy must carry the source's.
        File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
    }

    /// <summary>The bytes free to the user on the folder's volume, or null when that can't be read.</summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
