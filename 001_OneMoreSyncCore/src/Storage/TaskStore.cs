/*
 * Keeps the sync tasks in memory and writes the whole list back to the registry, as JSON in the
 * root's "Tasks" value, after every change. Every reader gets copies, and every change is made
 * under one lock, written, and then announced outside the lock.
 */
using System.Text.Json;
using OneMoreSync.Core.Models;

namespace OneMoreSync.Core.Storage;

/// <summary>The list of sync tasks, saved in the per-user registry tree.</summary>
public sealed class TaskStore
{
    private readonly AppRegistry _registry;
    private readonly Lock _gate = new();
    private readonly List<SyncTask> _tasks;

    /// <summary>Raised with the id of a task that was added, changed or deleted.</summary>
    public event Action<Guid>? TaskChanged;

    /// <summary>Raised when the whole list was replaced, as by restoring a backup.</summary>
    public event Action? ListReplaced;

    /// <summary>Raised when the registry refused a write; the change stays in memory.</summary>
    public event Action? SaveFailed;

    public TaskStore(AppRegistry registry)
    {
        _registry = registry;
        _tasks = Load(registry.GetString("", "Tasks"));
    }

    private static List<SyncTask> Load(string? json)
    {
        try
        {
            return json is null ? [] : JsonSerializer.Deserialize<List<SyncTask>>(json) ?? [];
        }
        catch (JsonException ex)
        {
            AppInfo.LogError("Reading the sync tasks", ex);
            return [];
        }
    }

    public int Count
    {
        get { using (_gate.EnterScope()) { return _tasks.Count; } }
    }

    public IReadOnlyList<SyncTask> All()
    {
        using (_gate.EnterScope())
        {
            return _tasks.Select(t => t.Clone()).ToList();
        }
    }

    public SyncTask? Get(Guid id)
    {
        using (_gate.EnterScope())
        {
            return _tasks.Find(t => t.Id == id)?.Clone();
        }
    }

    public bool Contains(Guid id)
    {
        using (_gate.EnterScope())
        {
            return _tasks.Exists(t => t.Id == id);
        }
    }

    /// <summary>Adds the task, or replaces the stored one with the same id.</summary>
    public void Save(SyncTask task)
    {
        Change(() =>
        {
            var index = _tasks.FindIndex(t => t.Id == task.Id);
            if (index < 0) _tasks.Add(task.Clone());
            else _tasks[index] = task.Clone();
            return true;
        }, task.Id);
    }

    /// <summary>Applies the change to the stored task. False when no task has this id.</summary>
    public bool Update(Guid id, Action<SyncTask> change) => Change(() =>
    {
        var task = _tasks.Find(t => t.Id == id);
        if (task is null) return false;
        change(task);
        return true;
    }, id);

    public void Delete(Guid id) => Change(() => _tasks.RemoveAll(t => t.Id == id) > 0, id);

    public bool ReplaceAll(IEnumerable<SyncTask> tasks)
    {
        bool saved;
        using (_gate.EnterScope())
        {
            _tasks.Clear();
            _tasks.AddRange(tasks.Select(t => t.Clone()));
            saved = Write();
        }

        if (!saved) SaveFailed?.Invoke();
        ListReplaced?.Invoke();
        return true;
    }

    private bool Change(Func<bool> change, Guid id)
    {
        bool saved;
        using (_gate.EnterScope())
        {
            if (!change()) return false;
            saved = Write();
        }

        if (!saved) SaveFailed?.Invoke();
        TaskChanged?.Invoke(id);
        return true;
    }

    private bool Write() => _registry.SetString("", "Tasks", JsonSerializer.Serialize(_tasks));
}
