namespace OneMoreSync.Core.Sync;

/// <summary>
/// Behaviour of a single sync run.
/// </summary>
public sealed record SyncOptions
{
    /// <summary>
    /// When true, files that exist only in the destination are deleted. Off by default: a
    /// sync run should not delete anything unasked.
    /// </summary>
    public bool PurgeDestination { get; init; }

    /// <summary>
    /// When true, a file present on both sides is compared by size and CRC32.
    /// When false (default), files are compared by modification time and size only.
    /// </summary>
    public bool UseCrcVerification { get; init; }

    /// <summary>
    /// When true, files carrying the Windows hidden attribute are synced like any other;
    /// when false (default) they are skipped. The hidden attribute is how the OS itself
    /// marks files it does not expect users to browse — link icons, thumbnail caches,
    /// desktop.ini — so including them by default copies files that look like noise. The
    /// System attribute is always skipped and cannot be included.
    /// </summary>
    public bool IncludeHiddenFiles { get; init; }

    /// <summary>
    /// Folders under a root that are left out of the run entirely — nothing is copied into
    /// them and, when purging, nothing is removed from them either.
    /// </summary>
    public IReadOnlyList<string> IgnoredFolderPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Where a transfer that cannot go ahead is reported while the run is still going.
    /// Optional: a caller without a host to show one in leaves this <see langword="null"/>
    /// and gets the behaviour from before the handler existed — the problem is recorded on
    /// the result and, where it hits the whole run, the run stops.
    /// </summary>
    public ISyncProblemHandler? Problems { get; init; }

    /// <summary>
    /// Runs after a destination folder must exist and before the file that needs it is
    /// copied.
    /// </summary>
    internal Action<string>? BeforeCopy { get; init; }
}
