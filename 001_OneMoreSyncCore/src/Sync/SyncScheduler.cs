/*
 * Runs a timer that first fires 45 seconds after Start and then once a minute. Each tick hands
 * every stored task to the coordinator, which decides whether that task is due. CheckNow can also
 * be called directly, and Dispose stops the timer.
 */
using OneMoreSync.Core.Models;
using OneMoreSync.Core.Storage;

namespace OneMoreSync.Core.Sync;

/// <summary>
/// While the app is running, checks every sync task once a minute to see whether it is due.
/// </summary>
public sealed class SyncScheduler : IDisposable
{
    private readonly TaskStore _store;
    private readonly SyncCoordinator _coordinator;
    private Timer? _timer;

    public SyncScheduler(TaskStore store, SyncCoordinator coordinator)
    {
        _store = store;
        _coordinator = coordinator;
    }

    public void Start()
    {
        // A second Start call keeps the running timer instead of adding another one.
        if (_timer is not null) return;
        _timer = new Timer(_ => CheckNow(), null, TimeSpan.FromSeconds(45), TimeSpan.FromMinutes(1));
    }

    public void CheckNow()
    {
        try
        {
            foreach (var task in _store.All())
            {
                // One task's failure is logged and the rest of the tasks are still checked.
                try { _coordinator.MaybeSyncIfDue(task); }
                catch (Exception ex) { AppInfo.LogError("Scheduled check of " + task.DisplayName, ex); }
            }
        }
        catch (Exception ex)
        {
            // Must never let an exception escape a timer callback.
            AppInfo.LogError("Scheduled check", ex);
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
