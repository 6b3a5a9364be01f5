/*
 * Keeps in-memory run state for sync tasks under one lock: the start times of running tasks, each
 * task's latest reported item, and the tasks marked as queued. BeginSync records a start, keeping
 * any earlier one, and clears the old item and the queued mark. EndSync removes the start and the
 * item. ActivityChanged fires after every BeginSync and EndSync call and after any queued mark
 * that actually changes. CurrentItemChanged fires only when an item really changes, and every
 * event is raised outside the lock. ThrottledSyncProgress sits in front of UpdateCurrentItem and
 * drops reports that arrive within the interval.
 */
using System.Diagnostics;

namespace OneMoreSync.Core.Sync;

/// <summary>
/// Which sync tasks are running right now, and since when.
///
/// A duplicate start keeps the first start time, and a single finish clears the task. The state is only
/// ever kept in memory and never written back anywhere.
/// </summary>
public sealed class SyncActivityMonitor
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Having an entry here is what counts as running for ActiveSyncCount, IsTaskSyncing and
    /// ActiveTaskIds.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _started = [];
    private readonly Dictionary<Guid, string> _currentItems = [];
    /// <summary>
    /// Independent of _started: a task can be queued without running, and BeginSync clears the
    /// mark.
    /// </summary>
    private readonly HashSet<Guid> _queued = [];

    /// <summary>Raised whenever the set of running tasks changes.</summary>
    public event Action? ActivityChanged;

    /// <summary>Raised when a task's current item changes — not on every item.</summary>
    public event Action<Guid>? CurrentItemChanged;

    public int ActiveSyncCount
    {
        get { using (_gate.EnterScope()) { return _started.Count; } }
    }

    public bool IsSyncing => ActiveSyncCount > 0;

    public bool IsTaskSyncing(Guid id)
    {
        using (_gate.EnterScope())
        {
            return _started.ContainsKey(id);
        }
    }

    /// <summary>When this task's run began.</summary>
    public DateTimeOffset? StartedAt(Guid id)
    {
        using (_gate.EnterScope())
        {
            return _started.TryGetValue(id, out DateTimeOffset at) ? at : null;
        }
    }

    public string? CurrentItem(Guid id)
    {
        using (_gate.EnterScope())
        {
            return _currentItems.GetValueOrDefault(id);
        }
    }

    public Guid[] ActiveTaskIds()
    {
        using (_gate.EnterScope())
        {
            // Returns a copy of the keys, so callers can iterate it without holding the lock.
            return [.. _started.Keys];
        }
    }

    public bool IsTaskQueued(Guid id)
    {
        using (_gate.EnterScope())
        {
            return _queued.Contains(id);
        }
    }

    public void BeginSync(Guid id)
    {
        using (_gate.EnterScope())
        {
            // Keeps the original start if the task is already running.
            _started.TryAdd(id, DateTimeOffset.Now);
            // Dropping the previous item keeps a new run from showing the last item of an earlier
            // one.
            _currentItems.Remove(id);
            _ = _queued.Remove(id);
        }

        // Raised after the lock is released, so handlers can call back into the monitor; it fires
        // even when the task was already running.
        ActivityChanged?.Invoke();
    }

    public void EndSync(Guid id)
    {
        using (_gate.EnterScope())
        {
            _ = _started.Remove(id);
            _ = _currentItems.Remove(id);
        }

        ActivityChanged?.Invoke();
    }

    /// <summary>
    /// Whether a task has been claimed to run soon.
    /// </summary>
    public void SetTaskQueued(Guid id, bool queued)
    {
        bool changed;
        using (_gate.EnterScope())
        {
            // changed is false when the mark was already in the requested state, so a repeated
            // call raises nothing.
            changed = queued ? _queued.Add(id) : _queued.Remove(id);
        }

        if (changed)
        {
            ActivityChanged?.Invoke();
        }
    }

    public void UpdateCurrentItem(Guid id, string? item)
    {
        using (_gate.EnterScope())
        {
            if (string.IsNullOrEmpty(item))
            {
                // A null or empty item clears the entry; if there was none, nothing changed and no
                // event fires.
                if (!_currentItems.Remove(id)) return;
            }
            else
            {
                // Reporting the same item again is a no-op.
                if (_currentItems.TryGetValue(id, out string? current) && current == item) return;
                _currentItems[id] = item;
            }
        }

        CurrentItemChanged?.Invoke(id);
    }
}

/// <summary>
/// Rate-limits per-item progress onto the activity monitor, so a scan that touches thousands of entries
/// posts a handful of updates rather than one per file.
/// </summary>
public sealed class ThrottledSyncProgress(SyncActivityMonitor monitor, Guid taskId, int minimumIntervalMilliseconds = 250) : ISyncProgress
{
    // Seeded so the first item goes out immediately.
    private long _lastPublished = long.MinValue / 2;

    public void Report(string item, bool force = false)
    {
        long now = Stopwatch.GetTimestamp();
        // The seed puts the first report far beyond any interval, so it publishes at once. With
        // 250 ms, reports at 0, 100 and 300 ms publish the first and the third. force skips the
        // check.
        if (!force && Stopwatch.GetElapsedTime(_lastPublished, now).TotalMilliseconds < minimumIntervalMilliseconds)
        {
            return;
        }

        // Only published reports move the timestamp, so dropped reports do not extend the quiet
        // period.
        _lastPublished = now;
        monitor.UpdateCurrentItem(taskId, item);
    }
}
