/*
 * Collects the counts and flags that describe how one sync run ended. The fields are public and
 * writable, so code holding the result can update them during the run and read them afterwards.
 */
namespace OneMoreSync.Core.Sync;

/// <summary>
/// Per-operation outcome of a sync run.
/// </summary>
public sealed class SyncResult
{
    public int Copied;
    public int Deleted;
    public int Failed;
    public bool StoppedOnProblem;

    /// <summary>
    /// The stop was a lost share. Distinct from <see cref="StoppedOnProblem"/> because a wrong
    /// decision is recoverable from history and a network blip is not; a caller setting up a
    /// schedule wants to know which one happened.
    /// </summary>
    public bool ConnectionLost;
    public bool PurgeSkippedForSafety;

    /// <summary>
    /// A folder opened for the run could no longer be reached — the mapped drive was disconnected
    /// mid-run.
    /// </summary>
    public bool FolderBecameUnavailable;
    public bool OutOfSpace;

    /// <summary>
    /// The destination volume's name when an out-of-space stop could attribute it unambiguously
    /// (one full volume, or every full volume being the same). Null otherwise — the top-level
    /// message then doesn't guess.
    /// </summary>
    public string? FullVolumeName;
    /// <summary>
    /// Readonly only stops the list being replaced; problems are still added to it.
    /// </summary>
    public readonly List<SyncProblem> Problems = new();
}

/// <summary>
/// Each problem records the path, the operation tried on it and why that operation could not go
/// ahead.
/// </summary>
public sealed record SyncProblem(string Path, string Operation, string Reason);
