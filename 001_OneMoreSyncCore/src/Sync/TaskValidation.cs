/*
 * Decides whether two folder paths can form a sync task. Problem works on the text alone: it
 * rejects blank, malformed or relative paths, then compares the standardized forms for equality or
 * nesting. OverlapOnDisk asks the file system, through FolderIdentity, whether the paths meet
 * under other names, and returns null when it cannot tell. Both checks use Standardized and
 * IsInside, so they compare paths in the same form.
 */
using OneMoreSync.Core.Interop;

namespace OneMoreSync.Core.Sync;

/// <summary>
/// Catches a sync task whose two folders are the same, or one inside the other. Either would make the
/// run compare a folder with itself, and on a purge sync delete the very files it just copied.
/// </summary>
public static class TaskValidation
{
    /// <summary>Why the two folders can't be used together, or null when they can.</summary>
    public static string? Problem(string pathA, string pathB)
    {
        if (string.IsNullOrWhiteSpace(pathA)) return "Choose Folder A.";
        if (string.IsNullOrWhiteSpace(pathB)) return "Choose Folder B.";
        string a, b;
        try
        {
            // Standardized calls GetFullPath, which can throw on a malformed path; the catch below
            // turns that into a message.
            a = Standardized(pathA);
            b = Standardized(pathB);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return "One of the folder paths isn’t valid.";
        }
        // This check runs on the raw trimmed input because GetFullPath above has already turned
        // any relative path into an absolute one against the working directory.
        if (!Path.IsPathFullyQualified(pathA.Trim()))
            return "Folder A needs a full path, such as D:\\Photos or \\\\server\\share.";
        if (!Path.IsPathFullyQualified(pathB.Trim()))
            return "Folder B needs a full path, such as D:\\Photos or \\\\server\\share.";
        if (a == b) return "Folder A and Folder B are the same folder.";
        // For A = C:\DATA and B = C:\DATA\SUB, B starts with C:\DATA\, so it is inside A; C:\DATA2
        // does not, because of the added separator.
        if (IsInside(a, b) || IsInside(b, a)) return "One folder is inside the other. Choose two separate folders.";
        return null;
    }

    /// <summary>
    /// Catches what <see cref="Problem"/> can't: two names pointing at one folder, through a
    /// junction, symlink, or a substituted drive. No string comparison sees that; the file
    /// system's own answer does.
    /// </summary>
    public static string? OverlapOnDisk(string pathA, string pathB)
    {
        try
        {
            var fullA = Path.GetFullPath(pathA.Trim());
            var fullB = Path.GetFullPath(pathB.Trim());
            // If either folder's identity can't be read, this check gives no answer instead of a
            // guess.
            if (FolderIdentity.Of(fullA) is not { } identityA || FolderIdentity.Of(fullB) is not { } identityB)
                return null;
            if (identityA.Volume == identityB.Volume && identityA.File == identityB.File)
                return "Folder A and Folder B are the same folder, reached under two different names.";
            // Where each drive letter really points.
            if (FolderIdentity.ResolvedPath(fullA) is { } resolvedA
                && FolderIdentity.ResolvedPath(fullB) is { } resolvedB)
            {
                var inA = Standardized(resolvedA);
                var inB = Standardized(resolvedB);
                if (inA == inB || IsInside(inA, inB) || IsInside(inB, inA))
                    return "One folder is inside the other, reached under a different name. Choose two separate folders.";
            }
            if (FolderIdentity.IsSameOrInside(fullB, fullA) || FolderIdentity.IsSameOrInside(fullA, fullB))
                return "One folder is inside the other, reached under a different name. Choose two separate folders.";
            return null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException
            or NotSupportedException or UnauthorizedAccessException)
        {
            // Each of these failures returns null, the same answer as when no overlap is found, so
            // a caller can't tell the two apart.
            return null;
        }
    }

    /// <summary>
    /// The full path with everything that makes two spellings of one place look different,
    /// resolved: '/' becomes '\', and Ä as one character equals "A" followed by
    /// the combining dots.
    /// </summary>
    public static string Standardized(string path)
    {
        // Normalize uses form C, so a decomposed Ä becomes the single composed character before
        // any comparison.
        var full = Path.GetFullPath(path.Trim()).Normalize();
        var root = Path.GetPathRoot(full) ?? "";
        // The root keeps its separator, so C:\ stays C:\ while C:\Data\ becomes C:\Data; trimming
        // the root would leave C:, a different path.
        if (full.Length > root.Length) full = full.TrimEnd('\\', '/');
        // Upper-casing makes D:\Photos and d:\photos compare equal.
        return full.ToUpperInvariant();
    }

    /// <summary>True when <paramref name="child"/> lies within <paramref name="parent"/>.</summary>
    public static bool IsInside(string child, string parent)
    {
        // A root such as C:\ already ends with the separator and is not doubled; for C:\DATA the
        // prefix checked is C:\DATA\.
        var p = parent.EndsWith('\\') ? parent : parent + '\\';
        return child.StartsWith(p, StringComparison.Ordinal);
    }
}
