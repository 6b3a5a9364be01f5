/*
 * Compares each task's current availability with the set of task ids already announced as
 * unavailable, which is kept in AppSettings. Each pass emits at most two notifications, one for
 * newly unavailable tasks and one for recovered tasks. Compute is pure and builds the new
 * announced set and both lists from its inputs. Process reads the stored set, calls Compute, saves
 * the new set if it differs, and only then notifies, taking task names from the states passed in.
 * Forget removes a single id from the stored set.
 */
using OneMoreSync.Core.Storage;

namespace OneMoreSync.Core.Sync;

/// <summary>
/// Turns transitions in sync-folder availability into notifications.
///
/// A task whose folders vanish is announced once, and again when it can reach them. Which tasks have been
/// announced survives a restart, through the app settings.
/// </summary>
public sealed class AvailabilityNotifier(AppSettings settings, INotifier notifier)
{
    public readonly record struct TaskState(Guid Id, string Name, bool HasIssues, bool HasFolders);

    /// <summary>
    /// What an observation of availability should change.
    /// </summary>
    public sealed class Change
    {
        public List<Guid> BecameUnavailable { get; } = [];
        public List<Guid> BecameAvailable { get; } = [];
        /// <summary>
        /// Replaces the stored announced set after a pass; Process writes it back only when its
        /// contents differ from the stored set.
        /// </summary>
        public HashSet<Guid> Announced { get; set; } = [];
    }

    /// <summary>
    /// Example: with announced {A}, A now reachable, B unreachable with folders and a complete
    /// list, the result is BecameUnavailable [B], BecameAvailable [A] and Announced {B}.
    /// </summary>
    public static Change Compute(
        IReadOnlyList<TaskState> current, IReadOnlySet<Guid> previouslyAnnounced, bool isCompleteList)
    {
        Change change = new();

        // Ids that have left the task list are dropped only when the caller gave us its whole list. A partial
        // revalidation passes isCompleteList: false, where the absence of an id is not evidence the task
        // was deleted.
        HashSet<Guid> announced = isCompleteList
            ? previouslyAnnounced.Where(id => current.Any(t => t.Id == id)).ToHashSet()
            : previouslyAnnounced.ToHashSet();

        foreach (TaskState task in current)
        {
            // A task with no folders configured at all is not announced: nothing about it is unavailable
            // and nothing is waiting to resume - once a folder exists it is subject to the same rules as
            // any other.
            if (task.HasIssues && task.HasFolders)
            {
                // Add returns false for a task that was already announced, so a task that stays
                // unreachable is reported only on the pass where it first fails.
                if (announced.Add(task.Id)) change.BecameUnavailable.Add(task.Id);
                continue;
            }

            // Available again - or edited into configuration that makes no sense, which has nothing to
            // resume and so needs nothing said.
            if (announced.Remove(task.Id) && !task.HasIssues)
            {
                // The id is removed even when the task still has issues but has no folders, which
                // drops it silently; only a task that is now free of issues is announced as back.
                change.BecameAvailable.Add(task.Id);
            }
        }

        change.Announced = announced;
        return change;
    }

    /// <summary>Clears what we had announced about a deleted task, so a recycled id is never spuriously silenced.</summary>
    public void Forget(Guid id)
    {
        // The stored set is copied, edited and assigned back, and nothing is written when the id
        // was not there.
        HashSet<Guid> announced = settings.AnnouncedUnavailableTaskIds.ToHashSet();
        if (announced.Remove(id))
        {
            settings.AnnouncedUnavailableTaskIds = announced;
        }
    }

    public void Process(IReadOnlyList<TaskState> tasks, bool isCompleteList)
    {
        IReadOnlySet<Guid> previouslyAnnounced = settings.AnnouncedUnavailableTaskIds;
        Change change = Compute(tasks, previouslyAnnounced, isCompleteList);

        // Persist before notifying, so a process that dies between the two cannot lose track of what was
        // said and say it a second time next launch.
        if (!change.Announced.SetEquals(previouslyAnnounced))
        {
            settings.AnnouncedUnavailableTaskIds = change.Announced;
        }

        // GroupBy absorbs a repeated id, which ToDictionary alone would reject, and the first name
        // wins.
        Dictionary<Guid, string> names = tasks.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First().Name);

        if (change.BecameUnavailable.Count > 0)
        {
            // Every id in the change came from these same states, so the lookup always finds a
            // name.
            List<string> paused = change.BecameUnavailable.Select(id => names[id]).ToList();
            notifier.Notify(
                paused.Count == 1 ? "Sync Folder Unavailable" : $"{paused.Count} Sync Tasks Unavailable",
                paused.Count == 1
                    ? $"“{paused[0]}” can’t reach its folders. The drive or network share may be disconnected. "
                        + "One More Sync will resume this task when it’s back."
                    : $"{Joined(paused)} can’t reach their folders. The drives or network shares may be disconnected. "
                        + "One More Sync will resume them when they’re back.",
                "availability",
                // One arriving task takes the reader straight to it; several go to the list, where they are all
                // together - opening the first of many at random would be worse than opening none.
                paused.Count == 1
                    ? NotificationLinks.Task(change.BecameUnavailable[0])
                    : "tasks");
        }

        if (change.BecameAvailable.Count > 0)
        {
            List<string> resumed = change.BecameAvailable.Select(id => names[id]).ToList();
            notifier.Notify(
                "Sync Folders Available Again",
                resumed.Count == 1
                    ? $"“{resumed[0]}” can reach its folders again and will sync on its schedule."
                    : $"{Joined(resumed)} can reach their folders again and will sync on their schedules.",
                "availability",
                resumed.Count == 1
                    ? NotificationLinks.Task(change.BecameAvailable[0])
                    : "tasks");
        }
    }

    /// <summary>
    /// Example: a, b, c, d, e gives “a”, “b” and 3 more; an empty list gives an empty string.
    /// </summary>
    public static string Joined(IReadOnlyList<string> names)
    {
        List<string> quoted = names.Select(n => $"“{n}”").ToList();
        return quoted.Count switch
        {
            0 => "",
            1 => quoted[0],
            2 => $"{quoted[0]} and {quoted[1]}",
            3 => $"{quoted[0]}, {quoted[1]} and {quoted[2]}",
            _ => $"{quoted[0]}, {quoted[1]} and {quoted.Count - 2} more",
        };
    }
}
