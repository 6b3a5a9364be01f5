/*
 * Decides, per sync task, whether each of its two folders can be read, and keeps the latest answer
 * in a cache keyed by task id. A pass collects the distinct folder paths of the given tasks and
 * probes them in parallel, at most 16 at a time. It then derives each task's FolderAccess from the
 * shared results and writes it into the cache. Passes run one at a time under _round, while _gate
 * is taken only for single cache reads and writes, so readers are never blocked for a whole pass.
 * After classifying, a pass hands per-task states to AvailabilityNotifier and then raises
 * ValidationChanged.
 */
using System.Collections.Concurrent;
using OneMoreSync.Core.Models;
using OneMoreSync.Core.Storage;

namespace OneMoreSync.Core.Sync;

/// <summary>
/// How reachable a task's folders are. This is the mounted-volume check: it reports whether a folder can
/// be read on disk.
/// </summary>
public readonly record struct FolderAccess(bool FolderAIsAccessible, bool FolderBIsAccessible)
{
    /// <summary>
    /// True when either side is unreachable, so (true, false) and (false, false) both report
    /// issues.
    /// </summary>
    public bool HasIssues => !FolderAIsAccessible || !FolderBIsAccessible;
}

/// <summary>
/// Knows which sync folders can actually be reached, and remembers that across cycles.
///
/// One authority: <see cref="RevalidateAllAsync"/> checks every task the same way, and whole passes are
/// serialised so they never overlap.
/// </summary>
public sealed class FolderAccessManager
{
    private readonly TaskStore _store;
    private readonly AvailabilityNotifier _availability;

    /// <summary>
    /// Guards the cache.
    ///
    /// The cache is what every consumer reads, and a complete sweep rewrites it - dropping entries for
    /// tasks that left the list.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Written only by Revalidate, and shrunk only by Forget or by a complete pass.
    /// </summary>
    private readonly Dictionary<Guid, FolderAccess> _cache = [];

    /// <summary>
    /// Serialises whole passes.
    ///
    /// <see cref="_gate"/> is entered once per task rather than held across the pass. A whole pass holds this
    /// from start to finish, so a pass that began late cannot write its stale answer over a newer one.
    /// </summary>
    private readonly Lock _round = new();

    public FolderAccessManager(TaskStore store, AvailabilityNotifier availability)
    {
        _store = store;
        _availability = availability;
    }

    /// <summary>
    /// What the folders were found to be after the last check, or <c>null</c> if this task has never been
    /// checked. Nothing is ever checked on demand: unknown is not unavailable, so callers must not treat
    /// <c>null</c> as "missing".
    /// </summary>
    public FolderAccess? Cached(Guid id)
    {
        using (_gate.EnterScope())
        {
            return _cache.TryGetValue(id, out FolderAccess access) ? access : null;
        }
    }

    /// <summary>
    /// Raised after a revalidation pass has finished and updated <see cref="Cached"/> - including one that
    /// found nothing to re-announce - on whatever thread ran it.
    /// </summary>
    public event Action? ValidationChanged;

    /// <summary>
    /// A task that was never checked yields null here and so reports no issues, in keeping with the
    /// rule on Cached.
    /// </summary>
    public bool HasIssues(Guid id) => Cached(id)?.HasIssues == true;

    /// <summary>Drops a deleted task's state, so a recycled id can neither inherit it nor leak.</summary>
    public void Forget(Guid id)
    {
        using (_gate.EnterScope())
        {
            _cache.Remove(id);
        }
    }

    /// <summary>
    /// Whether a sync path can be reached on its mounted volume. An unreadable path reports unavailable
    /// rather than throwing, and a directory is listed without following a single file.
    /// </summary>
    public static bool IsFolderAccessible(string path)
    {
        // A blank path counts as unreachable without touching the disk; Revalidate also filters
        // such paths out before probing.
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            if (!Directory.Exists(path)) return false;
            using IEnumerator<string> entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            // Pulling one entry forces the directory to be opened and read, so a folder that
            // exists but cannot be listed fails here; the result is ignored because an empty
            // folder is still reachable.
            _ = entries.MoveNext();
            return true;
        }
        catch (Exception ex) when (SyncFileEngine.IsFileFailure(ex))
        {
            // Only exceptions that SyncFileEngine.IsFileFailure accepts become false; any other
            // exception propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// Checks every task in the store. Returns the number whose folders cannot be reached.
    /// Runs off the calling thread: every check is synchronous file I/O, and a folder on a mounted remote
    /// share can take a long time to answer.
    /// </summary>
    public Task<int> RevalidateAllAsync() =>
        RevalidateAsync(_store.All(), isCompleteList: true);

    /// <summary>
    /// Checks the given tasks, not necessarily the whole list. <paramref name="isCompleteList"/> says
    /// whether the list really is everything, because that is what licenses dropping entries that have left.
    /// </summary>
    public Task<int> RevalidateAsync(IReadOnlyList<SyncTask> tasks, bool isCompleteList = false) => Task.Run(() =>
    {
        // Held for the whole pass on the worker thread, so a second call waits here until the
        // first has written its results and notified.
        using (_round.EnterScope())
        {
            return Revalidate(tasks, isCompleteList);
        }
    });

    private int Revalidate(IReadOnlyList<SyncTask> tasks, bool isCompleteList)
    {
        // Checked on a bounded worker pool, before any task is classified, so one hung mount cannot hold up
        // the rest.
        //
        // Tasks commonly share folders, so distinct paths are checked once and shared.
        ConcurrentDictionary<string, bool> reachable = new(StringComparer.OrdinalIgnoreCase);
        // Example: tasks (A=X, B=Y) and (A=x, B=Z) give the paths X, Y and Z, because X and x
        // collapse under the case-insensitive comparison.
        List<string> paths = tasks.SelectMany(t => new[] { t.FolderAPath, t.FolderBPath })
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The semaphore caps concurrent probes at 16; the other threads block in Wait until a slot
        // frees.
        using (SemaphoreSlim slots = new(16))
        {
            // Each path gets its own long-running thread so a stuck probe does not occupy a pool
            // thread; WaitAll returns only once every probe has finished.
            Task.WaitAll(paths.Select(path => Task.Factory.StartNew(() =>
            {
                slots.Wait();
                // A probe that throws leaves no entry for its path, and Reachable below then
                // treats that path as unreachable.
                try { reachable[path] = IsFolderAccessible(path); }
                catch (Exception)
                {
                }
                finally { _ = slots.Release(); }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)).ToArray());
        }

        List<AvailabilityNotifier.TaskState> states = new(tasks.Count);
        int unavailable = 0;

        foreach (SyncTask task in tasks)
        {
            // A path that has no entry, because it was blank or its probe threw, counts as
            // unreachable.
            bool Reachable(string path) => !string.IsNullOrWhiteSpace(path) && reachable.TryGetValue(path, out bool ok) && ok;

            FolderAccess access = new(Reachable(task.FolderAPath), Reachable(task.FolderBPath));

            using (_gate.EnterScope())
            {
                // Written one task at a time, so until the loop ends a reader can see some tasks
                // from this pass and others from the previous one.
                _cache[task.Id] = access;
            }

            if (access.HasIssues)
            {
                unavailable++;
            }

            // HasFolders travels with the state so the notifier can leave out tasks that have no
            // folders configured.
            states.Add(new AvailabilityNotifier.TaskState(task.Id, task.DisplayName, access.HasIssues, task.HasFolders));
        }

        // Only a complete pass may forget what it cannot see.
        if (isCompleteList)
        {
            using (_gate.EnterScope())
            {
                // Removes every cached id that is absent from the given tasks; n cached ids
                // against m tasks costs n×m comparisons.
                foreach (Guid id in _cache.Keys.Where(id => tasks.All(t => t.Id != id)).ToList())
                {
                    _ = _cache.Remove(id);
                }
            }
        }

        // This runs inside the _round pass, so announcements from consecutive passes are processed
        // in order.
        _availability.Process(states, isCompleteList);
        ValidationChanged?.Invoke();
        // Counts tasks, not paths: two tasks that share one dead folder count as 2.
        return unavailable;
    }
}
