namespace OneMoreSync.Core.Sync;

/// <summary>The kind of outcome a sync cycle had, with the counts of the run.</summary>
public readonly record struct SyncOutcome(SyncOutcomeKind Kind, SyncResult Result);
