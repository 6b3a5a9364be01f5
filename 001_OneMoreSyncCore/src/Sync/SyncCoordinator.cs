/*
 * Runs folder-to-folder syncs and tracks which tasks are running, queued, stopped, waiting to
 * retry or waiting to resume, all in sets guarded by one lock. Each entry point (Sync,
 * SyncAllAsync, MaybeSyncIfDue, ResumeInterrupted) builds a Job snapshot from the stored task and
 * claims the task with BeginIfPossible. The run then goes through RunToEnd, which rejects stale
 * jobs, marks the store, calls Run for the pre-checks and the engine pass, and hands the outcome
 * to RecordProblems and Finish. Finish writes the result to the store and notifies, and it puts
 * interrupted tasks into the cut-off set that ResumeCutOff later drains. RecoverInterruptedSyncs
 * must run once at start, before any sync.
 */
using System.Text;
using OneMoreSync.Core.Models;
using OneMoreSync.Core.Storage;

namespace OneMoreSync.Core.Sync;

/// <summary>
/// Holds no disk state of its own: the task records live in the store, and the coordinator keeps
/// only in-memory bookkeeping that lasts for the life of the process.
/// </summary>
public sealed class SyncCoordinator(TaskStore store, AppSettings settings, SyncActivityMonitor monitor, FolderAccessManager folderAccess, INotifier notifier)
{
    #region Fields and wiring
    /// <summary>
    /// A scheduled or resumed run that ends in anything but Completed blocks scheduled retries for
    /// this long. For example, a run that fails at 10:00 makes MaybeSyncIfDue refuse that task
    /// until 10:15.
    /// </summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Each run replaces its task's entry with a copy of that run's problems. A run with no
    /// problems removes the entry, so LastProblems returns an empty list.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<SyncProblem>> _lastProblems = [];

    /// <summary>
    /// Tasks whose run was cut off and that are waiting to be resumed.
    /// </summary>
    private readonly HashSet<Guid> _cutOff = [];

    /// <summary>
    /// Guards every set and dictionary below. Each reader and writer takes it, and it is held only
    /// for short bookkeeping, never across a run.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// A task id is here from the moment BeginIfPossible claims it until End releases it, so a
    /// single task never has two runs at once.
    /// </summary>
    private readonly HashSet<Guid> _inFlight = [];
    /// <summary>
    /// Read by each run's stop check. It is cleared when a run is claimed and when it ends, so an
    /// old request cannot stop a later run.
    /// </summary>
    private readonly HashSet<Guid> _stopRequested = [];
    /// <summary>
    /// Manual requests that arrived while the task was already running. Being a set, repeated
    /// presses collapse into one follow-up run.
    /// </summary>
    private readonly HashSet<Guid> _queuedManual = [];
    /// <summary>
    /// Earliest time a scheduled run may retry a task after an unsuccessful background run.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _retryNotBefore = [];
    /// <summary>
    /// 0 or 1, switched with Interlocked so that two Sync All calls cannot both start.
    /// </summary>
    private int _syncAllRunning;
    /// <summary>
    /// Once true, no new run is started, problems are skipped without asking, and a stopped run
    /// leaves the task's store flags as they were.
    /// </summary>
    public volatile bool BlockNewStarts;
    /// <summary>
    /// Set to 1 the first time a scheduled start is refused for licence reasons, so that note is
    /// logged once rather than on every schedule check.
    /// </summary>
    private int _loggedLicenceStop;
    private Action? BlockedByLicense;

    private readonly TaskStore store = store;
    private readonly AppSettings settings = settings;
    private readonly SyncActivityMonitor monitor = monitor;
    private readonly FolderAccessManager folderAccess = folderAccess;
    private readonly INotifier notifier = notifier;
    #endregion

    #region Notifications

    /// <summary>Sends a desktop notification, logging - never surfacing - a failure.</summary>
    private void Notify(string title, string body, string? link = null)
    {
        // A failed notification must not abort the worker thread that is finishing a run.
        try
        {
            notifier.Notify(title, body, "sync", link);
        }
        catch (Exception exception)
        {
            AppInfo.LogError("Notification", exception);
        }
    }
    #endregion

    /// <summary>
    /// Whether any task whose run was cut off is waiting to be resumed —
    /// i.e. Resume Syncing would resume something.
    /// </summary>
    public bool HasCutOffRuns
    {
        get
        {
            lock (_gate)
            {
                // Filled by Finish and RecoverInterruptedSyncs, and emptied by ResumeInterrupted
                // and DeleteTask.
                return _cutOff.Count > 0;
            }
        }
    }

    #region Dispatch

    public int ResumeCutOff()
    {
        // Returns 0 without touching the set when quitting or when syncing is not allowed.
        if (BlockNewStarts || !IsSyncingAllowed())
        {
            return 0;
        }

        List<Guid> pending;
        lock (_gate)
        {
            // Tasks whose folders still have access issues are left in the set for a later
            // attempt. The list is copied so that ResumeInterrupted can remove ids from the set
            // while it walks them.
            pending = [.. _cutOff.Where(id => !folderAccess.HasIssues(id))];
        }

        return ResumeInterrupted(pending);
    }
    /// <summary>
    /// When null, even an interactive run skips each problem without asking.
    /// </summary>
    public SyncProblemPrompt? ProblemPrompt { get; set; }
    /// <summary>
    /// Returns the problems of the task's latest run that had any, or an empty list when there were
    /// none or the task never ran.
    /// </summary>
    public IReadOnlyList<SyncProblem> LastProblems(Guid taskId)
    {
        lock (_gate)
        {
            return _lastProblems.TryGetValue(taskId, out IReadOnlyList<SyncProblem>? problems)
                ? problems
                : [];
        }
    }

    /// <summary>
    /// No sync starts while this returns false.
    /// </summary>
    public Func<bool> IsSyncingAllowed { get; set; } = static () => true;

    /// <summary>What is stopping syncing - written to the log.</summary>
    public Func<string> LicenceStopReason { get; set; } = static () => "Trial ended";
    #endregion

    #region The Sync All lane
    /// <summary>Raised - on the button's thread - when <see cref="IsSyncAllRunning"/> changes.</summary>
    public event Action? SyncAllStateChanged;

    /// <summary>True while Sync All is working through the tasks.</summary>
    public bool IsSyncAllRunning => Volatile.Read(ref _syncAllRunning) != 0;

    /// <summary>Any sync at all is running right now - a manual one, or one of Sync All's.</summary>
    public bool HasRunningWork
    {
        get
        {
            lock (_gate)
            {
                // Counts Sync All as running even between two tasks, when no task id is in flight.
                return _inFlight.Count > 0 || IsSyncAllRunning;
            }
        }
    }

    /// <summary>
    /// Runs <paramref name="change"/> only when nothing at all is running, and reports
    /// whether it ran. The check and the caller's change happen under the same lock that
    /// starting a sync takes, so a task cannot slip into the lane between the check and the change.
    /// </summary>
    public bool TryWhenIdle(Func<bool> change)
    {
        lock (_gate)
        {
            // The && short-circuits, so change is never called while anything runs, and the method
            // then returns false.
            return _inFlight.Count == 0 && !IsSyncAllRunning && change();
        }
    }
    #endregion

    #region Sync Now

    /// <summary>Sync one task now, on a background thread, or queue it if it is already running.</summary>
    public SyncDispatchResult Sync(Guid taskId)
    {
        // The checks run in a fixed order (quit, licence, task exists, validation) and only then
        // is the task claimed. A refused request is not queued.
        if (BlockNewStarts)
        {
            return SyncDispatchResult.BlockedByQuit;
        }

        if (!IsSyncingAllowed())
        {
            BlockedByLicense?.Invoke();
            return SyncDispatchResult.BlockedByLicense;
        }

        var liveTask = store.Get(taskId);
        if (liveTask is null)
        {
            // A task id that is no longer in the store is reported as a validation block.
            return SyncDispatchResult.BlockedByValidation;
        }

        // Interactive so that problems during this run are put to the user through ProblemPrompt.
        // Unlike Sync All, a paused task is not skipped here.
        var job = MakeJob(liveTask) with { Interactive = true };
        if (job.DisabledByValidation)
        {
            return SyncDispatchResult.BlockedByValidation;
        }

        // The task is already running from some source, such as a schedule, Sync All or a resume.
        // The request is remembered, and the run that is ending starts it again through
        // StartQueuedIfNeeded.
        if (!BeginIfPossible(job.Id))
        {
            lock (_gate)
            {
                _queuedManual.Add(job.Id);
            }
            monitor.SetTaskQueued(job.Id, true);
            // A run that ended between the failed claim and the add may have looked at the queue
            // already, so the request is started here.
            if (!IsInFlight(job.Id))
            {
                StartQueuedIfNeeded(job.Id);
            }
            return SyncDispatchResult.Queued;
        }

        monitor.SetTaskQueued(job.Id, false);
        // The follow-up after the run lets a request queued during this run start right away.
        StartThread(job, background: false, afterwards: () => StartQueuedIfNeeded(job.Id));
        return SyncDispatchResult.Started;
    }
    #endregion

    #region Sync All
    public Task SyncAllAsync()
    {
        if (BlockNewStarts)
        {
            return Task.CompletedTask;
        }

        if (!IsSyncingAllowed())
        {
            BlockedByLicense?.Invoke();
            return Task.CompletedTask;
        }

        // Tasks already in flight are skipped by BeginIfPossible in the loop below.
        // A second Sync All while one is already going does nothing.
        if (Interlocked.Exchange(ref _syncAllRunning, 1) != 0)
        {
            return Task.CompletedTask;
        }

        SyncAllStateChanged?.Invoke();

        // Tasks run one after another on this single thread. Each RunToEnd blocks until that task
        // is finished, so LongRunning keeps the pool from being tied up.
        return Task.Factory.StartNew(() =>
        {
            try
            {
                // store.All() gives snapshots. Each is read again below so the run uses current
                // settings and skips tasks deleted since the list was taken.
                foreach (var taskSnapshot in store.All())
                {
                    if (BlockNewStarts || !IsSyncingAllowed())
                    {
                        // A quit or a lost licence ends the whole pass, not just this task. The
                        // finally block still clears the running flag.
                        return;
                    }

                    var liveTask = store.Get(taskSnapshot.Id);
                    if (liveTask is null)
                    {
                        continue;
                    }

                    var job = MakeJob(liveTask) with { Interactive = true };
                    // Sync All skips paused tasks, while Sync Now does not.
                    if (job.DisabledByValidation || job.IsPaused)
                    {
                        continue;
                    }

                    if (!BeginIfPossible(job.Id))
                    {
                        // A task already running elsewhere is skipped, not queued.
                        continue;
                    }

                    RunToEnd(job);
                    // The run happens on this thread, so any manual request queued during it is
                    // started here.
                    StartQueuedIfNeeded(job.Id);
                }
            }
            finally
            {
                Volatile.Write(ref _syncAllRunning, 0);
                SyncAllStateChanged?.Invoke();
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }
    #endregion

    #region Scheduling
    /// <summary>True if a sync was started.</summary>
    public bool MaybeSyncIfDue(SyncTask task)
    {
        // An IntervalHours of zero or less means the task has no schedule.
        if (BlockNewStarts || task.IntervalHours <= 0)
        {
            return false;
        }

        var now = DateTimeOffset.Now;
        // A task never synced has no LastSyncedAt and is due at once. With IntervalHours 6 and a
        // last sync at 08:00, a check at 13:59 returns false and one at 14:00 goes on.
        if (task.LastSyncedAt is { } last && now - last < TimeSpan.FromHours(task.IntervalHours))
        {
            return false;
        }

        lock (_gate)
        {
            if (_retryNotBefore.TryGetValue(task.Id, out var retryAt) && now < retryAt)
            {
                return false;
            }
        }

        var job = MakeJob(task);
        if (job.DisabledByValidation || job.IsPaused)
        {
            return false;
        }

        // This check comes after the validation checks, so the licence note is logged only for
        // tasks that could otherwise have run.
        if (!IsSyncingAllowed())
        {
            if (Interlocked.Exchange(ref _loggedLicenceStop, 1) == 0)
            {
                AppInfo.LogNote("Scheduled sync", LicenceStopReason() + ": scheduled runs don’t start until syncing is allowed again.");
            }
            return false;
        }

        if (!BeginIfPossible(job.Id))
        {
            // A scheduled run that finds the task busy is dropped, not queued. The next schedule
            // check tries again.
            return false;
        }

        // Background here means non-interactive, below-normal priority, and a retry delay if the
        // run does not complete.
        StartThread(job, background: true, afterwards: () => StartQueuedIfNeeded(job.Id));
        return true;
    }
    #endregion

    #region The worker thread
    private void StartThread(Job job, bool background, Action afterwards)
    {
        var thread = new Thread(() =>
        {
            try
            {
                var outcome = RunToEnd(job);
                // Only scheduled and resumed runs are throttled. A manual run that fails can be
                // started again at once.
                if (background && outcome.Kind != SyncOutcomeKind.Completed)
                {
                    lock (_gate)
                    {
                        _retryNotBefore[job.Id] = DateTimeOffset.Now + RetryDelay;
                    }
                }

                // Runs after the retry stamp is written, so a follow-up sync sees up-to-date
                // bookkeeping.
                afterwards();
            }
            catch (Exception exception)
            {
                // An exception escaping a thread would end the process, so anything thrown by the
                // run or by the follow-up is logged here.
                AppInfo.LogError("Sync worker for " + job.Name, exception);
            }
        })
        {
            // A background thread does not keep the process alive when the app exits.
            IsBackground = true,
            Name = "One More Sync worker",
            Priority = background ? ThreadPriority.BelowNormal : ThreadPriority.Normal,
        };

        thread.Start();
    }

    private SyncOutcome RunToEnd(Job job)
    {
        // If the user edited this task's folders or mode while it was queued, refuse the
        // stale request: running the old job would copy between folders the user
        // no longer has there.
        var currentTask = store.Get(job.Id);
        // The purge comparison uses the same rule as MakeJob (purge only for one-way modes), so
        // only a change in the effective setting makes the job stale.
        if (currentTask is null || currentTask.IsPaused != job.IsPaused
            || currentTask.Mode != job.Mode || currentTask.FolderAPath != job.FolderA
            || currentTask.FolderBPath != job.FolderB
            || (currentTask.Mode != SyncMode.Bidirectional && currentTask.PurgeDestination) != job.Options.PurgeDestination)
        {
            // The claim is released without writing the store or notifying. The Stopped outcome
            // still makes a background caller stamp a retry delay.
            End(job.Id);
            return new SyncOutcome(SyncOutcomeKind.Stopped, new SyncResult());
        }

        SyncOutcome outcome;
        try
        {
            // Record on the store that this task is syncing. The task can be deleted between
            // the check above and this update; a task that is gone cannot be worked on.
            if (!IsSyncingAllowed() || !store.Update(job.Id, task =>
            {
                task.IsSyncing = true;
                task.SyncStoppedDuringExecution = false;
                // Running again answers any earlier cut-off.
                task.PendingResume = false;
            }))
            {
                outcome = new SyncOutcome(SyncOutcomeKind.Stopped, new SyncResult());
            }
            else
            {
                monitor.BeginSync(job.Id);
                outcome = Run(job);
            }
        }
        catch (Exception exception)
        {
            AppInfo.LogError("Sync of " + job.Name, exception);
            // An unexpected exception is treated as a folder access failure, so Finish keeps the
            // task unpaused and queues it to resume.
            outcome = new SyncOutcome(SyncOutcomeKind.FolderAccessFailed, new SyncResult());
        }
        finally
        {
            // Cleared before anything below can fail.
            try
            {
                // Runs even after an exception, so the activity monitor never shows a task as
                // still syncing. Its own try keeps a monitor failure from skipping the recording
                // below.
                monitor.UpdateCurrentItem(job.Id, null);
                monitor.EndSync(job.Id);
            }
            catch (Exception exception)
            {
                AppInfo.LogError("Sync state of " + job.Name, exception);
            }
        }

        try
        {
            // Problems are recorded before Finish, so LastProblems is already current when the
            // completion notification links to the problem list.
            RecordProblems(job, outcome.Result);
            Finish(job, outcome);
            return outcome;
        }
        catch (Exception exception)
        {
            AppInfo.LogError("Finishing sync of " + job.Name, exception);
            // Writing the outcome failed: make sure the syncing flag is cleared anyway.
            try
            {
                // Without this, the record would stay marked as syncing, and the next start would
                // treat the task as interrupted.
                store.Update(job.Id, task => task.IsSyncing = false);
            }
            catch (Exception)
            {
                // The record cannot be written at all; nothing more can be done here.
            }

            return outcome;
        }
        finally
        {
            // Always releases the claim, even when recording fails, so later requests for this
            // task can start.
            End(job.Id);
        }
    }
    #endregion

    #region Running and recording

    private void RecordProblems(Job job, SyncResult result)
    {
        lock (_gate)
        {
            if (result.Problems.Count == 0)
            {
                // Clearing on a clean run means the problem list shown is never from an older run.
                _lastProblems.Remove(job.Id);
            }
            else
            {
                _lastProblems[job.Id] = [.. result.Problems];
            }
        }

        if (result.Problems.Count == 0)
        {
            return;
        }

        // The first 50 problems go to the diagnostic log.
        var detail = new StringBuilder();
        detail.Append(result.Failed).Append(" item(s) could not be synced.");
        // With 73 problems and Failed at 73, the log holds 50 detail lines followed by "…and 23
        // more."
        foreach (var problem in result.Problems.Take(50))
        {
            detail.AppendLine().Append("  ").Append(problem.Operation).Append(": ").Append(problem.Path).Append(" - ").Append(problem.Reason);
        }

        if (result.Problems.Count > 50)
        {
            detail.AppendLine().Append("  …and ").Append(result.Failed - 50).Append(" more.");
        }

        AppInfo.LogNote("Sync of " + job.Name, detail.ToString());
    }

    private SyncOutcome Run(Job job)
    {
        var result = new SyncResult();

        // Could have been removed while the request was queued.
        if (TaskValidation.Problem(job.FolderA, job.FolderB) != null
            || !Directory.Exists(job.FolderA) || !Directory.Exists(job.FolderB))
        {
            return new SyncOutcome(SyncOutcomeKind.FolderAccessFailed, result);
        }
        // Overlap is checked on disk, after path validation. It ends as FoldersOverlap, which
        // Finish turns into a pause.
        if (TaskValidation.OverlapOnDisk(job.FolderA, job.FolderB) != null)
        {
            return new SyncOutcome(SyncOutcomeKind.FoldersOverlap, result);
        }

        // Check the space on every folder this run writes to.
        foreach (var destination in job.Mode switch
        {
            SyncMode.AToB => new[] { job.FolderB },
            SyncMode.BToA => new[] { job.FolderA },
            _ => new[] { job.FolderA, job.FolderB },
        })
        {
            if (SyncFileEngine.IsVolumeNearlyFull(destination))
            {
                return new SyncOutcome(SyncOutcomeKind.OutOfSpace, new SyncResult { OutOfSpace = true, FullVolumeName = SyncFileEngine.VolumeName(destination) });
            }
        }

        bool cancelled = false;
        // The |= latches the result, so once a stop or a licence loss is seen, every later check
        // keeps answering true even if syncing is allowed again.
        bool ShouldStop() => cancelled |= IsStopRequested(job.Id) || !IsSyncingAllowed();
        var progress = new ThrottledSyncProgress(monitor, job.Id, 250);
        // A new handler for each run, so a Skip All or an announced problem never carries over
        // into the next run.
        var options = job.Options with { Problems = new RunProblems(this, job) };

        SyncResult run = job.Mode switch
        {
            SyncMode.AToB => SyncFileEngine.SyncOneWay(job.FolderA, job.FolderB, options, ShouldStop, progress),
            SyncMode.BToA => SyncFileEngine.SyncOneWay(job.FolderB, job.FolderA, options, ShouldStop, progress),
            _ => SyncFileEngine.SyncBidirectional(job.FolderA, job.FolderB, options, ShouldStop, progress),
        };

        // Out of space takes precedence over the other results, so the task is paused rather than
        // queued for an automatic resume.
        if (run.OutOfSpace)
        {
            return new SyncOutcome(SyncOutcomeKind.OutOfSpace, run);
        }

        // A folder can disappear during the run, for example a network share or an external drive.
        if (run.FolderBecameUnavailable || !Directory.Exists(job.FolderA) || !Directory.Exists(job.FolderB))
        {
            return new SyncOutcome(SyncOutcomeKind.FolderAccessFailed, run);
        }

        // ShouldStop is checked once more, so a stop that arrives as the engine finishes still
        // counts as a stop and not as a completed run.
        return new SyncOutcome(ShouldStop() || run.StoppedOnProblem ? SyncOutcomeKind.Stopped : SyncOutcomeKind.Completed, run);
    }

    /// <summary>Asks the user about each problem of an interactive run. Otherwise - or after
    /// Skip All, or while quitting - a problem is skipped; an unattended run announces its
    /// first problem in a notification.</summary>
    private sealed class RunProblems(SyncCoordinator owner, Job job) : ISyncProblemHandler
    {
        private readonly SyncCoordinator owner = owner;
        private readonly Job job = job;
        private bool _skipAll;
        private bool _announced;

        public SyncProblemAction Handle(SyncProblem problem)
        {
            var prompt = owner.ProblemPrompt;
            // A non-interactive run, a run after Skip All, a run with no prompt set, and a run
            // during a quit all skip the item.
            if (_skipAll || !job.Interactive || prompt is null || owner.BlockNewStarts)
            {
                // Only unattended runs notify, and only for their first problem, so a run with
                // many failures sends one notification.
                if (!_announced && !job.Interactive)
                {
                    _announced = true;
                    owner.Notify(
                        "Sync Problem",
                        $"“{job.Name}”: {Path.GetFileName(problem.Path)} couldn’t be synced. {problem.Reason} One More Sync is carrying on with the rest.",
                        NotificationLinks.Problems(job.Id));
                }
                return SyncProblemAction.Skip;
            }

            // The prompt blocks this worker thread until the user answers. Any choice not listed
            // is treated as Skip.
            return prompt(job.Id, job.Name, problem) switch
            {
                SyncProblemChoice.TryAgain => SyncProblemAction.Retry,
                SyncProblemChoice.StopSync => SyncProblemAction.Stop,
                SyncProblemChoice.SkipAll => SkipAllThen(),
                _ => SyncProblemAction.Skip,
            };
        }

        private SyncProblemAction SkipAllThen()
        {
            // The problem that triggered Skip All is skipped too. Later ones are skipped without a
            // notification, because the run is interactive.
            _skipAll = true;
            return SyncProblemAction.Skip;
        }
    }
    #endregion

    #region The finish and the follow-up notification

    private void Finish(Job job, SyncOutcome outcome)
    {
        switch (outcome.Kind)
        {
            case SyncOutcomeKind.Completed:
                store.Update(job.Id, task =>
                {
                    task.IsSyncing = false;
                    // MaybeSyncIfDue measures the next interval from this time.
                    task.LastSyncedAt = DateTimeOffset.Now;
                    task.SyncStoppedDuringExecution = false;
                });
                lock (_gate)
                {
                    // A completed run lifts any retry delay left by an earlier failed background
                    // run.
                    _retryNotBefore.Remove(job.Id);
                }
                Notify(
                    outcome.Result.Failed > 0 ? "Sync Completed with Problems" : "Sync Completed",
                    SyncFileEngine.CompletionMessage(job.Name, outcome.Result),
                    outcome.Result.Failed > 0 ? NotificationLinks.Problems(job.Id) : NotificationLinks.Task(job.Id));
                break;
            case SyncOutcomeKind.Stopped:
                // During a shutdown the run was stopped by the quit: leave the task's flags alone.
                if (!BlockNewStarts)
                {
                    // A stop caused by the licence is queued to resume. A stop the user asked for
                    // only records that it was stopped.
                    var expired = !IsSyncingAllowed();
                    store.Update(job.Id, task =>
                    {
                        task.IsSyncing = false;
                        task.SyncStoppedDuringExecution = true;
                        // Only a stop because syncing is no longer allowed resumes automatically.
                        task.PendingResume = expired;
                    });

                    if (expired)
                    {
                        lock (_gate)
                        {
                            _cutOff.Add(job.Id);
                        }
                        Notify("Syncing Paused", "One More Sync needs a valid trial or licence to continue. Your task was kept.", "settings/licence");
                    }
                }
                break;
            case SyncOutcomeKind.OutOfSpace:
                // Stay paused until the user frees space and resumes the task.
                store.Update(job.Id, task =>
                {
                    task.IsSyncing = false;
                    task.SyncStoppedDuringExecution = false;
                    task.IsPaused = true;
                });
                var volume = outcome.Result.FullVolumeName;
                // Falls back to a generic wording when the engine gave no volume name.
                var disk = volume is { Length: > 0 } ? "“" + volume + "”" : "The destination disk";
                Notify("Sync Paused: Disk Full",
                    disk + " is out of space, so “" + job.Name + "” was paused. Files already there are untouched. Free up some space, then resume the task in One More Sync.", NotificationLinks.Task(job.Id));
                break;
            case SyncOutcomeKind.FoldersOverlap:
                // The two folders resolve to one place, or one is inside the other: retrying
                // cannot help, so the task is paused.
                store.Update(job.Id, task =>
                {
                    task.IsSyncing = false;
                    task.SyncStoppedDuringExecution = false;
                    task.IsPaused = true;
                });
                Notify("Sync Paused: Same Folder Twice",
                    "The two folders of “" + job.Name + "” lead to the same place, or one is inside the other (for example a drive letter and the network path it stands for). Nothing was changed. Edit the task and choose two separate folders.", NotificationLinks.Task(job.Id));
                break;
            case SyncOutcomeKind.FolderAccessFailed:
                // Keep the task unpaused: it is resumed when the folders answer again.
                store.Update(job.Id, task =>
                {
                    task.IsSyncing = false;
                    task.SyncStoppedDuringExecution = false;
                    // Set the flag as well as queuing the cut-off below, so the resume is
                    // also found from the store after a restart.
                    task.PendingResume = true;
                });
                lock (_gate)
                {
                    _cutOff.Add(job.Id);
                }

                // Revalidation blocks this worker until it finishes. A task deleted meanwhile
                // skips it and is treated as still inaccessible.
                var issue = store.Get(job.Id);
                var stillInaccessible = true;
                if (issue is not null)
                {
                    stillInaccessible = folderAccess.RevalidateAsync([issue], false).GetAwaiter().GetResult() == 0;
                }

                // The notification is sent only when revalidation returns 0. Otherwise the task is
                // left queued to resume without a message.
                if (stillInaccessible)
                {
                    Notify(
                        outcome.Result.ConnectionLost ? "Sync Interrupted: Connection Lost" : "Sync Couldn’t Finish",
                        outcome.Result.ConnectionLost ? "The connection to a folder of “" + job.Name + "” dropped during the sync. Files already copied are complete, and nothing half-written was left in place. One More Sync carries on by itself when the folder answers again." : "One More Sync couldn’t reach the folders of “" + job.Name + "” during the run. It carries on by itself when they answer again.", NotificationLinks.Task(job.Id));
                }
                break;
        }
    }
    #endregion

    #region Helpers

    private Job MakeJob(SyncTask task)
    {
        // Built anew from the stored task each time, so a Job reflects the settings at the moment
        // it was created.
        var options = new SyncOptions
        {
            // A two-way sync never deletes, so purging applies only to one-way syncs.
            PurgeDestination = task.PurgeDestination && task.Mode != SyncMode.Bidirectional,
            UseCrcVerification = settings.CrcVerificationEnabled && task.CrcVerificationEnabled,
            IncludeHiddenFiles = settings.SyncHiddenFilesEnabled,
            IgnoredFolderPaths = SyncFileEngine.NormalizedIgnoredFolders(task.IgnoredFolderPaths),
        };

        return new Job(
            Id: task.Id,
            Name: task.DisplayName,
            FolderA: task.FolderAPath,
            FolderB: task.FolderBPath,
            Mode: task.Mode,
            Options: options,
            IsPaused: task.IsPaused,
            DisabledByValidation: !task.HasFolders || folderAccess.HasIssues(task.Id));
    }
    private bool BeginIfPossible(Guid id)
    {
        lock (_gate)
        {
            // HashSet.Add under the lock is the single claim. Of two concurrent callers, only one
            // gets true.
            if (!_inFlight.Add(id))
            {
                return false;
            }

            // Clears a stop left over from an earlier request, so a new run does not stop at once.
            _stopRequested.Remove(id);
            return true;
        }
    }

    private void End(Guid id)
    {
        lock (_gate)
        {
            _inFlight.Remove(id);
            _stopRequested.Remove(id);
        }
    }

    public bool IsInFlight(Guid id)
    {
        lock (_gate)
        {
            return _inFlight.Contains(id);
        }
    }

    private bool IsStopRequested(Guid id)
    {
        lock (_gate)
        {
            return _stopRequested.Contains(id);
        }
    }
    #endregion

    #region Stopping and queued syncs
    public void RequestStop(Guid id)
    {
        lock (_gate)
        {
            // Only running tasks can be asked to stop. Queued requests are cancelled through
            // CancelQueuedSync instead.
            if (!_inFlight.Contains(id))
            {
                return;
            }

            _stopRequested.Add(id);
        }

        // The running sync notices the request and winds down; the record says it was stopped.
        store.Update(id, task => task.SyncStoppedDuringExecution = true);
    }

    public void RequestStopAll()
    {
        Guid[] ids;
        lock (_gate)
        {
            // Copied because RequestStop takes the lock again and finishing runs remove ids
            // meanwhile.
            ids = [.. _inFlight];
        }

        foreach (var id in ids)
        {
            RequestStop(id);
        }
    }

    public void CancelQueuedSync(Guid id)
    {
        bool wasQueued;
        lock (_gate)
        {
            wasQueued = _queuedManual.Remove(id);
        }

        if (wasQueued)
        {
            // The monitor is touched only when a request was actually queued.
            monitor.SetTaskQueued(id, false);
        }
    }

    private void StartQueuedIfNeeded(Guid id)
    {
        bool wasQueued;
        lock (_gate)
        {
            wasQueued = _queuedManual.Remove(id);
        }

        // Nothing was queued during the run, so the task simply stays idle.
        if (!wasQueued)
        {
            return;
        }

        // If the queued sync could neither start nor be queued again, clear its queued mark.
        if (!store.Contains(id) || Sync(id) is not (SyncDispatchResult.Started or SyncDispatchResult.Queued))
        {
            monitor.SetTaskQueued(id, false);
        }
    }
    #endregion

    #region Interrupted runs and crash recovery

    /// <summary>Call once, at start, before anything else syncs. Every task a previous run
    /// left syncing or waiting to resume is marked as interrupted and queued for resuming.</summary>
    public IReadOnlyList<Guid> RecoverInterruptedSyncs()
    {
        var interrupted = new List<Guid>();
        // A task still marked IsSyncing at start means the last process ended mid-run, or marked
        // the run through MarkActiveSyncsInterrupted.
        foreach (var task in store.All())
        {
            if (task.IsSyncing || task.PendingResume)
            {
                interrupted.Add(task.Id);
                store.Update(task.Id, t =>
                {
                    t.IsSyncing = false;
                    t.SyncStoppedDuringExecution = true;
                    // PendingResume is kept in the store as well, so the resume survives another
                    // restart before it happens.
                    t.PendingResume = true;
                });
                lock (_gate)
                {
                    _cutOff.Add(task.Id);
                }
            }
        }

        // The caller passes these ids to ResumeInterrupted once it is ready for syncs to start.
        return interrupted;
    }

    /// <summary>Start a background sync for each of these tasks, unless that task has been
    /// paused, is invalid or in-flight already, or syncing is not allowed. Returns how many started.</summary>
    public int ResumeInterrupted(IEnumerable<Guid> taskIds)
    {
        var resumed = 0;
        foreach (var id in taskIds)
        {
            // A quit or a lost licence ends the loop. The remaining ids stay in the cut-off set.
            if (BlockNewStarts)
            {
                break;
            }

            if (!IsSyncingAllowed())
            {
                break;
            }

            var task = store.Get(id);
            // Deleted and paused tasks are dropped from the cut-off set for good. Invalid or busy
            // ones below are kept for another try.
            if (task is null || task.IsPaused)
            {
                lock (_gate)
                {
                    _cutOff.Remove(id);
                }
                continue;
            }

            var job = MakeJob(task);
            if (job.DisabledByValidation || job.IsPaused)
            {
                continue;
            }

            if (!BeginIfPossible(job.Id))
            {
                continue;
            }

            lock (_gate)
            {
                _cutOff.Remove(job.Id);
                // A resume starts at once, so it also lifts any retry delay from an earlier
                // failure.
                _retryNotBefore.Remove(job.Id);
            }

            // Resumed runs are non-interactive. Their problems are skipped and announced in one
            // notification.
            StartThread(job, background: true, afterwards: () => StartQueuedIfNeeded(job.Id));
            resumed++;
        }

        return resumed;
    }

    /// <summary>Keeps each running task's record marked as syncing, so the next start
    /// treats it as interrupted and resumes it.</summary>
    public void MarkActiveSyncsInterrupted()
    {
        // Meant for the quit: with BlockNewStarts set, Finish leaves these flags alone, so they
        // survive to the next start. The list is copied before any update.
        foreach (var id in monitor.ActiveTaskIds().ToList())
        {
            store.Update(id, task =>
            {
                task.IsSyncing = true;
                task.SyncStoppedDuringExecution = false;
            });
        }
    }
    #endregion

    #region Deletion

    /// <summary>Stops and removes a task and any record of it.</summary>
    public void DeleteTask(Guid id, AvailabilityNotifier availability)
    {
        // Stops the run first, then drops any queued follow-up, so no new run starts for a task
        // that is being removed.
        RequestStop(id);
        CancelQueuedSync(id);
        store.Delete(id);
        folderAccess.Forget(id);
        availability.Forget(id);
        lock (_gate)
        {
            // Cleared after the store delete, so neither a schedule check nor a resume finds
            // leftover state for this id.
            _retryNotBefore.Remove(id);
            _cutOff.Remove(id);
        }
    }
    #endregion

    #region Static helpers

    /// <summary>Plain-language line for the confirm dialog, derived directly from the
    /// task's live settings.</summary>
    public static string SyncNowExplanation(SyncTask task)
    {
        // An empty path is shown as a generic folder label rather than as empty quotes.
        var first = task.FolderAPath.Length == 0 ? "Folder A" : "“" + task.FolderAPath + "”";
        var second = task.FolderBPath.Length == 0 ? "Folder B" : "“" + task.FolderBPath + "”";
        var purge = task.PurgeDestination && task.Mode != SyncMode.Bidirectional;
        // For A to B with purge on, A "C:\Docs" and B "D:\Backup", this gives the copy sentence
        // followed by a sentence saying that items in "D:\Backup" that are not in "C:\Docs" will
        // be deleted.
        return task.Mode switch
        {
            SyncMode.AToB => "New and newer files in " + first + " will be copied to " + second + ", replacing older copies there."
                             + (purge ? " Files and folders in " + second + " that aren’t in " + first + " will be deleted." : ""),
            SyncMode.BToA => "New and newer files in " + second + " will be copied to " + first + ", replacing older copies there."
                             + (purge ? " Files and folders in " + first + " that aren’t in " + second + " will be deleted." : ""),
            _ => "Files will be copied in both directions between " + first + " and " + second + ". "
                 + "Where a file exists in both, the more recently modified copy replaces the other. Nothing is deleted.",
        };
    }
    #endregion

    /// <summary>
    /// An immutable snapshot of a task at request time. RunToEnd compares it with the live record
    /// so that a queued job whose settings changed is refused.
    /// </summary>
    private sealed record Job(
        Guid Id,
        string Name,
        string FolderA,
        string FolderB,
        SyncMode Mode,
        SyncOptions Options,
        bool IsPaused,
        bool DisabledByValidation)
    {
        /// <summary>True for a sync the user started - Sync Now or Sync All - where a problem
        /// can be asked about. False for scheduled and resumed runs, which must keep syncing
        /// on their own.</summary>
        public bool Interactive { get; init; }
    }
}
