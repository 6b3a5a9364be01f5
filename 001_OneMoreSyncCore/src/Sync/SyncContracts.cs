/*
 * The contracts between the sync engine, the coordinator and whoever hosts them: where progress,
 * problems and notifications go, and the answers each side gives back.
 */
namespace OneMoreSync.Core.Sync;

/// <summary>Shows a desktop notification. The kind groups notifications; the link reopens a page.</summary>
public interface INotifier
{
    void Notify(string title, string body, string? kind = null, string? link = null);
}

/// <summary>Receives the item a run is working on.</summary>
public interface ISyncProgress
{
    void Report(string item, bool force = false);
}

/// <summary>Decides what a run does about an item that cannot be transferred.</summary>
public interface ISyncProblemHandler
{
    SyncProblemAction Handle(SyncProblem problem);
}

public enum SyncProblemAction
{
    Skip,
    Retry,
    Stop,
}

/// <summary>The user's answer to a problem put to them during an interactive run.</summary>
public enum SyncProblemChoice
{
    Skip,
    TryAgain,
    SkipAll,
    StopSync,
}

/// <summary>Asks the user about a problem of the task's run and blocks until they answer.</summary>
public delegate SyncProblemChoice SyncProblemPrompt(Guid taskId, string taskName, SyncProblem problem);

public enum SyncDispatchResult
{
    Started,
    Queued,
    BlockedByQuit,
    BlockedByLicense,
    BlockedByValidation,
}

public enum SyncOutcomeKind
{
    Completed,
    Stopped,
    OutOfSpace,
    FoldersOverlap,
    FolderAccessFailed,
}
