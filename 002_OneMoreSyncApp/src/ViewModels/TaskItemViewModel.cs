/*
 * Turns one SyncTask, together with the app-wide monitor, the cached folder-access results and the
 * global CRC setting, into flat bindable properties for a single list row. The constructor and
 * every later Refresh run the same full recomputation, so no property keeps a value from an
 * earlier task snapshot. Refresh first derives a few shared flags (disabled, paused, stopped,
 * visibly syncing). The badges, status line, icon and spoken summary then choose among these in a
 * fixed priority order. One property-changed notification for all properties is raised only after
 * everything is assigned.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Media;
using OneMoreSync.App.Services;
using OneMoreSync.Core.Models;
using OneMoreSync.Core.Sync;

namespace OneMoreSync.App.ViewModels;

/// <summary>Bindable state for one task UI.</summary>
public sealed class TaskItemViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    // Shared across all tasks, created lazily, so this avoids allocating a new brush for
    // every row.
    private static SolidColorBrush? _blue;
    private static SolidColorBrush? _orange;
    private static SolidColorBrush? _red;
    private static SolidColorBrush? _indigo;

    private static SolidColorBrush Blue => _blue ??= new(Windows.UI.Color.FromArgb(0xFF, 0x12, 0x85, 0xF2));
    private static SolidColorBrush Orange => _orange ??= new(Windows.UI.Color.FromArgb(0xFF, 0xE8, 0x8A, 0x1A));
    private static SolidColorBrush Red => _red ??= new(Windows.UI.Color.FromArgb(0xFF, 0xD1, 0x34, 0x38));
    private static SolidColorBrush Indigo => _indigo ??= new(Windows.UI.Color.FromArgb(0xFF, 0x5C, 0x5F, 0xD6));

    /// <summary>
    /// Set once from the first task. Refresh replaces Task without checking that the new task
    /// carries the same Id.
    /// </summary>
    public Guid Id { get; }
    public SyncTask Task { get; private set; }

    public string Name { get; private set; } = "";
    public string ModeText { get; private set; } = "";
    public string IntervalText { get; private set; } = "";
    public bool HasExclusions { get; private set; }
    public string ExclusionsText { get; private set; } = "";

    public bool CrcOn { get; private set; }

    public string CrcGlyph { get; private set; } = "";
    public string CrcToolTip { get; private set; } = "";
    public double CrcOpacity { get; private set; } = 1;

    public bool IsDisabled { get; private set; }

    public string FolderAText { get; private set; } = "";
    public string FolderBText { get; private set; } = "";
    public bool FolderAMissing { get; private set; }
    public bool FolderBMissing { get; private set; }
    public bool FolderAOk { get; private set; }
    public bool FolderBOk { get; private set; }

    public string LastSyncText { get; private set; } = "";

    public bool ShowPausedBadge { get; private set; }
    public bool ShowStoppedBadge { get; private set; }
    public bool ShowSyncingBadge { get; private set; }
    public bool IsQueued { get; private set; }
    public bool IsSyncing { get; private set; }

    public string StatusText { get; private set; } = "";
    public bool HasStatusText { get; private set; }

    public string CurrentItemText { get; private set; } = "";
    public bool HasCurrentItem { get; private set; }

    public bool CanSyncNow { get; private set; }
    public bool IsPaused { get; private set; }
    public string PauseGlyph { get; private set; } = "";
    public string PauseLabel { get; private set; } = "";
    public string PauseToolTip { get; private set; } = "";
    public string CrcMenuText { get; private set; } = "";
    public bool CrcMenuEnabled { get; private set; }

    public string Glyph { get; private set; } = "";
    /// <summary>
    /// Refresh always overwrites this initial value, so it only matters before the first Refresh
    /// completes.
    /// </summary>
    public Brush GlyphBrush { get; private set; } = Blue;
    public string AccessibleSummary { get; private set; } = "";

    public TaskItemViewModel(SyncTask task)
    {
        // Refresh is called here before any binding can subscribe, so its change notification
        // reaches no handler on this first pass.
        Id = task.Id;
        Task = task;
        Refresh(task);
    }

    /// <summary>
    /// Fully repopulates this row. Fires a single change for the whole instance
    /// (<see cref="string.Empty"/> is WinUI's convention for "every property changed"), which
    /// re-queries every binding, rather than one event per property.
    /// </summary>
    public void Refresh(SyncTask task)
    {
        Task = task;

        var monitor = AppHost.Monitor;
        // Cached, not live. A still-missing entry reads as "healthy" below, which is correct for
        // a selected folder that simply hasn't been checked yet.
        var access = AppHost.FolderAccess.Cached(task.Id);
        // This global switch is separate from the task's own CrcVerificationEnabled. While the
        // switch is off, the per-task state is still shown, but at 0.55 opacity, with a hint
        // tooltip and a disabled menu item.
        var crc = AppHost.Settings.CrcVerificationEnabled;

        IsSyncing = monitor.IsTaskSyncing(task.Id);
        IsQueued = monitor.IsTaskQueued(task.Id);
        IsPaused = task.IsPaused;
        // && binds tighter than ||, so this reads (HasFolders && HasIssues) || !HasFolders. A task
        // without both folders is always disabled. A task with folders is disabled only when a
        // cached entry reports issues.
        var isDisabled = task.HasFolders && access is { HasIssues: true } || !task.HasFolders;
        IsDisabled = isDisabled;
        var stopped = task.SyncStoppedDuringExecution;
        // A stop request made while the run is still active hides the syncing state. The status
        // line shows "Stopping…" instead.
        var showSyncing = IsSyncing && !stopped;

        Name = task.DisplayName;
        ModeText = task.Mode.DisplayName();
        IntervalText = $"Every {task.IntervalHours} h";
        HasExclusions = task.IgnoredFolderPaths.Count > 0;
        ExclusionsText = $"{task.IgnoredFolderPaths.Count} excluded";
        CrcOn = task.CrcVerificationEnabled;
        CrcGlyph = CrcOn ? "\uE73E" : "\uE711";
        CrcOpacity = crc ? 1.0 : 0.55;
        CrcToolTip = !crc
            ? "Turn on CRC Content Verification in Settings first."
            : CrcOn
                ? "CRC verification is on for this task. Click to turn off."
                : "CRC verification is off for this task. Click to turn on.";
        CrcMenuText = CrcOn ? "Turn CRC Verification Off" : "Turn CRC Verification On";
        CrcMenuEnabled = crc;
        // The three badges are mutually exclusive, in the priority disabled, then paused, then
        // stopped or syncing. Stopped and syncing can never coincide because showSyncing already
        // requires !stopped.
        ShowPausedBadge = !isDisabled && IsPaused;
        ShowStoppedBadge = !isDisabled && !IsPaused && stopped;
        ShowSyncingBadge = !isDisabled && !IsPaused && showSyncing;

        FolderAText = task.FolderAPath.Length == 0 ? "No folder selected" : DemoPaths.Shown(task.FolderAPath);
        FolderBText = task.FolderBPath.Length == 0 ? "No folder selected" : DemoPaths.Shown(task.FolderBPath);
        // An empty path always counts as missing. A selected path counts as missing only when a
        // cached entry explicitly marks it inaccessible, so an absent entry leaves it OK.
        FolderAMissing = task.FolderAPath.Length == 0 || access is { FolderAIsAccessible: false };
        FolderBMissing = task.FolderBPath.Length == 0 || access is { FolderBIsAccessible: false };
        FolderAOk = !FolderAMissing;
        FolderBOk = !FolderBMissing;

        LastSyncText = task.LastSyncedAt is { } lastSync
            ? $"Last synced {lastSync.LocalDateTime:g}"
            : "Never synced";

        if (isDisabled)
        {
            StatusText = task.HasFolders
                ? "Disabled: a folder is missing or can’t be opened"
                : "Disabled: choose both folders";
        }
        else if (showSyncing)
        {
            StatusText = monitor.StartedAt(task.Id) is { } startedAt
                ? $"Started {startedAt.LocalDateTime:t} · running {Elapsed(DateTimeOffset.Now - startedAt)}"
                : "Sync in progress";
        }
        else
        {
            // Capacity 3 is the most parts this branch can add: one stop-related part, one queued
            // part, and one paused or next-sync part.
            var parts = new List<string>(3);
            if (IsSyncing && stopped)
            {
                parts.Add("Stopping…");
            }
            else if (stopped)
            {
                parts.Add("Sync stopped during execution");
            }

            if (IsQueued)
            {
                parts.Add("Sync queued");
            }

            if (IsPaused)
            {
                // Paused takes precedence over the next-run estimate, so a paused task never shows
                // a countdown.
                parts.Add("Paused: scheduled and Sync All runs are skipped");
            }
            else if (task.NextScheduledSync() is { } next)
            {
                var untilNext = next - DateTimeOffset.Now;
                // Rounding up makes any remaining fraction count as a full minute. For example,
                // 0.4 min gives "in 1 min", 59.5 min becomes 60 and gives "in 1 h", and 119 min
                // gives "in 1 h" because the hour division truncates. An overdue time such as -2.3
                // min rounds to -2 and reads "due now".
                var minutes = (int)Math.Ceiling(untilNext.TotalMinutes);
                parts.Add(minutes <= 0 ? "Next sync due now"
                    : minutes < 60 ? $"Next sync in {minutes} min"
                    : $"Next sync in {minutes / 60} h");
            }

            // If none of these parts applies, the result is an empty string, which makes
            // HasStatusText false.
            StatusText = string.Join(" · ", parts);
        }

        HasStatusText = StatusText.Length > 0;

        // The monitor is only asked for the current item while the run is visibly syncing. A
        // stopping run shows no item.
        var currentItem = showSyncing ? monitor.CurrentItem(task.Id) : null;
        CurrentItemText = string.IsNullOrEmpty(currentItem) ? "" : "Current: " + DemoPaths.ShownInText(currentItem);
        HasCurrentItem = CurrentItemText.Length > 0;

        // Stays false for the whole time the monitor reports a run, including while it is
        // stopping.
        CanSyncNow = !isDisabled && !IsSyncing;
        PauseGlyph = IsPaused ? "\uE768" : "\uE769";
        PauseLabel = IsPaused ? "Resume" : "Pause";
        PauseToolTip = IsPaused ? "Resume scheduled sync for this task" : "Pause scheduled sync for this task";

        // The static brushes are shared and handed out repeatedly.
        if (isDisabled)
        {
            GlyphBrush = Red;
            Glyph = "\uE7BA"; // warning
        }
        else if (IsPaused)
        {
            GlyphBrush = Orange;
            Glyph = "\uE769"; // pause
        }
        else if (stopped)
        {
            GlyphBrush = Orange;
            Glyph = "\uE7BA"; // warning
        }
        else if (IsQueued)
        {
            GlyphBrush = Indigo;
            Glyph = "\uE823"; // queued
        }
        else
        {
            GlyphBrush = Blue;
            Glyph = "\uE895"; // sync
        }

        // The summary is built independently of StatusText. It uses the mode's accessible name and
        // spelled-out "hours" so that screen readers speak it clearly.
        var summaryParts = new List<string> { Name, task.Mode.AccessibleName(), $"every {task.IntervalHours} hours" };
        if (isDisabled)
        {
            summaryParts.Add("disabled, folder unavailable");
        }
        else if (IsPaused)
        {
            summaryParts.Add("paused");
        }
        else if (stopped)
        {
            summaryParts.Add("stopped during execution");
        }
        else if (showSyncing)
        {
            summaryParts.Add("syncing");
        }

        // Queued is appended separately, so it can accompany any of the states above, for example
        // "paused, queued".
        if (IsQueued)
        {
            summaryParts.Add("queued");
        }

        // LastSyncText already holds the "Last synced …" sentence here, so it is reused as the
        // final part.
        summaryParts.Add(task.LastSyncedAt is null ? "never synced" : LastSyncText);
        AccessibleSummary = string.Join(", ", summaryParts);

        // This must stay last. Bindings re-read every property when the event fires, so any
        // assignment after it would not reach the UI until the next Refresh.
        PropertyChanged?.Invoke(this, Everything);
    }

    /// <summary>
    /// Produces hours:minutes:seconds without wrapping the hours at 24. For example, 26 h 5 min 3 s
    /// renders as "26:05:03".
    /// </summary>
    private static string Elapsed(TimeSpan time)
    {
        // A start time later than now would give a negative span. It is clamped so that the text
        // reads 00:00:00 instead of a negative duration.
        if (time < TimeSpan.Zero)
        {
            time = TimeSpan.Zero;
        }

        return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
    }

    /// <summary>Shared instance: constructing a fresh one-off event args object per Refresh call would allocate on every tick.</summary>
    private static readonly PropertyChangedEventArgs Everything = new(string.Empty);
}
