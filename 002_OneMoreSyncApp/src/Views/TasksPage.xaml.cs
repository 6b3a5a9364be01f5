/*
 * Keeps a bindable list of task row view models in step with the task store, and draws the header
 * controls, counts and empty states around it. Store, monitor, folder-access, coordinator and
 * settings events all go through QueueRefresh, which merges them into one RefreshNow on the
 * dispatcher. A one-second timer adds further refreshes. RefreshNow reads every task, keeps those
 * passing Matches, updates or rebuilds the rows, and recomputes the header. The flyout built by
 * BuildFilterMenu writes the filter fields, and the static Reveal path lets other code ask the
 * page on screen to scroll to and focus one task.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using OneMoreSync.App.Dialogs;
using OneMoreSync.App.Services;
using OneMoreSync.App.ViewModels;
using OneMoreSync.Core;
using OneMoreSync.Core.Models;

namespace OneMoreSync.App.Views;

/// <summary>
/// All sync tasks: search, filters, and a right-click menu on each one.
/// </summary>
public sealed partial class TasksPage : Page
{
    /// <summary>
    /// Nullable, so every method that shows a dialog checks it first and does nothing without a
    /// window.
    /// </summary>
    private static MainWindow? Window => AppHost.Window;

    /// <summary>
    /// Started in OnLoaded and stopped in OnUnloaded, so ticks only arrive while the page is in the
    /// tree.
    /// </summary>
    private readonly DispatcherQueueTimer _clock;
    private int _ticks;
    /// <summary>
    /// True from the moment a refresh is queued until the queued callback starts, so further events
    /// in that span add nothing.
    /// </summary>
    private bool _refreshQueued;
    /// <summary>
    /// Guards against a second subscription when Loaded fires again, and lets deferred callbacks
    /// and reveals skip work once the page has unloaded.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Raised only while RefreshNow writes PauseAllSwitch.IsOn, so OnPauseAllToggled can tell that
    /// write apart from a user's toggle.
    /// </summary>
    private bool _settingPauseSwitch;
    /// <summary>
    /// Set in OnRowMenuOpening and read by every OnMenu handler, because all rows share one flyout
    /// and its items carry no row of their own.
    /// </summary>
    private TaskItemViewModel? _menuRow;

    /// <summary>
    /// Bound once as the list's ItemsSource; RefreshNow changes it in place and never replaces it.
    /// </summary>
    private readonly ObservableCollection<TaskItemViewModel> _rows = new();

    /// <summary>
    /// Trimmed search text; empty means no search, and any other value counts as one active filter.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Enum fields start at their first member, All, so a new page starts with no radio filter set.
    /// </summary>
    private LastSyncFilter _lastSync;
    private FoldersFilter _folders;
    private CrcFilter _crc;
    private StatusFilter _status;
    /// <summary>
    /// All three modes present means no direction filter; ActiveFilterCount counts any other set,
    /// including an empty one, as one filter.
    /// </summary>
    private readonly HashSet<SyncMode> _directions = new() { SyncMode.Bidirectional, SyncMode.AToB, SyncMode.BToA };

    private enum LastSyncFilter
    {
        All,
        NeverSynced,
        HasSynced,
        Last24Hours,
        Last7Days,
    }

    private enum FoldersFilter
    {
        All,
        MissingOnly,
        AvailableOnly,
    }

    private enum CrcFilter
    {
        All,
        On,
        Off,
    }

    private enum StatusFilter
    {
        All,
        EnabledOnly,
        DisabledOnly,
    }

    public TasksPage()
    {
        InitializeComponent();

        // Demo captures leave out the search box's shortcut hint.
        if (DemoPaths.Active)
        {
            SearchBox.KeyboardAcceleratorPlacementMode =
                KeyboardAcceleratorPlacementMode.Hidden;
        }

        // The list reads _rows directly, so adding, removing or reordering rows updates it without
        // rebinding.
        TaskList.ItemsSource = _rows;

        // Created on this page's dispatcher, so Tick handlers run on the UI thread and may touch
        // controls.
        _clock = DispatcherQueue.CreateTimer();
        _clock.Interval = TimeSpan.FromSeconds(1);
        _clock.Tick += OnClockTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // ----------------------------------------------------------------
    // Reveal
    //
    // The page is told which task to show, the row scrolls into view and
    // then gets the focus. Done after the first refresh, so the row is
    // already in the bound collection.
    // ----------------------------------------------------------------

    /// <summary>The task page on screen, since there is at most one.</summary>
    private static TasksPage? _current;
    /// <summary>
    /// Static so a request made while no page is loaded survives until OnLoaded picks it up; a
    /// later Reveal overwrites an earlier one that has not run yet.
    /// </summary>
    private static Guid? _pendingReveal;

    public static void Reveal(Guid id)
    {
        _pendingReveal = id;
        _current?.RevealPending();
    }

    private void RevealPending()
    {
        // Before load the id stays pending for OnLoaded.
        if (!_loaded || _pendingReveal is not Guid id)
        {
            return;
        }

        // Cleared before any check, so a request for a deleted or unmatched task is dropped rather
        // than retried.
        _pendingReveal = null;

        if (AppHost.Store.Get(id) is null)
        {
            return; // the task has since been deleted
        }

        // A filter or a search may be hiding the row; clearing them is how
        // the user gets to it.
        if (_rows.All(r => r.Id != id))
        {
            // The refresh runs synchronously right away, so the lookup below sees the rows
            // produced under the reset filters.
            SearchBox.Text = "";
            ResetFilters();
            RefreshNow();
        }

        var row = _rows.FirstOrDefault(r => r.Id == id);
        // Still possible if the task is left out even with filters reset; the reveal then ends
        // silently.
        if (row is null)
        {
            return;
        }

        TaskList.ScrollIntoView(row, ScrollIntoViewAlignment.Leading);

        // After a layout pass, so the row really exists as a container.
        DispatcherQueue.TryEnqueue(
            DispatcherQueuePriority.Low,
            () => (TaskList.ContainerFromItem(row) as ListViewItem)?.Focus(FocusState.Keyboard));
    }

    // ----------------------------------------------------------------
    // Lifetime & events
    // ----------------------------------------------------------------

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can be raised more than once for the same page; without this guard each handler
        // below would be attached again.
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        AppHost.Store.TaskChanged += OnTaskChanged;
        AppHost.Store.ListReplaced += QueueRefresh;
        AppHost.Monitor.ActivityChanged += QueueRefresh;
        AppHost.Monitor.CurrentItemChanged += OnCurrentItemChanged;
        AppHost.FolderAccess.ValidationChanged += QueueRefresh;
        AppHost.Coordinator.SyncAllStateChanged += QueueRefresh;
        AppHost.Settings.Changed += OnSettingChanged;

        BuildFilterMenu();
        // Fills _rows and the header at once, instead of waiting for the timer's next refresh.
        RefreshNow();
        _clock.Start();

        // _current is only set while the page is loaded, so the static Reveal never reaches an
        // unloaded page.
        _current = this;
        RevealPending();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }

        _loaded = false;

        // Another TasksPage may already have become current; the slot is only cleared if it still
        // points here.
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }
        // Each subscription made in OnLoaded is removed here, so store and monitor events no
        // longer refresh this page once it is off screen.
        _clock.Stop();
        AppHost.Store.TaskChanged -= OnTaskChanged;
        AppHost.Store.ListReplaced -= QueueRefresh;
        AppHost.Monitor.ActivityChanged -= QueueRefresh;
        AppHost.Monitor.CurrentItemChanged -= OnCurrentItemChanged;
        AppHost.FolderAccess.ValidationChanged -= QueueRefresh;
        AppHost.Coordinator.SyncAllStateChanged -= QueueRefresh;
        AppHost.Settings.Changed -= OnSettingChanged;
    }

    /// <summary>
    /// The id and name arguments are ignored; any change refreshes the whole list.
    /// </summary>
    private void OnTaskChanged(Guid id) => QueueRefresh();

    private void OnSettingChanged(string name) => QueueRefresh();

    private void OnCurrentItemChanged(Guid id) => QueueRefresh();

    /// <summary>
    /// One refresh per event burst rather than one per event.
    /// </summary>
    private void QueueRefresh()
    {
        if (_refreshQueued)
        {
            return;
        }

        // Low priority lets the rest of a burst arrive before the single refresh runs; the flag is
        // cleared inside the callback, so an event raised during RefreshNow queues one more
        // refresh.
        _refreshQueued = true;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            _refreshQueued = false;
            // The page may have unloaded between queueing and running.
            if (_loaded)
            {
                RefreshNow();
            }
        });
    }

    private void OnClockTick(DispatcherQueueTimer sender, object args)
    {
        _ticks++;
        // Refreshes every second while any sync is running, and otherwise on every thirtieth tick,
        // e.g. ticks 30, 60 and 90, about twice a minute.
        if (AppHost.Monitor.IsSyncing || _ticks % 30 == 0)
        {
            RefreshNow();
        }
    }

    /// <summary>
    /// Runs synchronously on the UI thread and is the only code that writes _rows, the empty
    /// states, the stats line, Sync All, Pause all and the filter label.
    /// </summary>
    private void RefreshNow()
    {
        var all = AppHost.Store.All();
        // The rows use the filtered list; the empty states and header counts below use the
        // unfiltered one.
        var filtered = all.Where(Matches).ToList();

        // Reuse the rows that are still present, so the list does not reset
        // its scroll position on every refresh.
        if (filtered.Count == _rows.Count && filtered.Select((t, i) => _rows[i].Id == t.Id).All(x => x))
        {
            // Same count and the same ids in the same order: each row only takes the task's new
            // state, and the ListView sees no collection change.
            for (var i = 0; i < filtered.Count; i++)
            {
                _rows[i].Refresh(filtered[i]);
            }
        }
        else
        {
            // Row objects are kept by Id across the rebuild, so a task that merely moved keeps its
            // view model; Ids must be unique among the rows, since ToDictionary throws on a
            // repeated key.
            var existing = _rows.ToDictionary(r => r.Id);
            _rows.Clear();
            foreach (var task in filtered)
            {
                if (!existing.TryGetValue(task.Id, out var row))
                {
                    row = new TaskItemViewModel(task);
                }
                else
                {
                    row.Refresh(task);
                }

                _rows.Add(row);
            }
        }

        // EmptyState shows when the store has no tasks. FilteredEmptyState shows when tasks exist
        // but none pass, e.g. 4 tasks and 0 matches. The list is hidden in both cases.
        EmptyState.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FilteredEmptyState.Visibility = all.Count > 0 && filtered.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        TaskList.Visibility = filtered.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Three clearly separated groups, so the counts add up to the total:
        // what can run, what cannot right now, and what the user has held
        // back.
        int ready = 0, disabled = 0, paused = 0, ran = 0;
        foreach (var task in all)
        {
            // Folder problems take precedence over pausing: 5 tasks with one paused task whose
            // folder is missing, one other paused task and three fine ones give 3 ready, 1
            // disabled, 1 paused.
            if (!task.HasFolders || AppHost.FolderAccess.HasIssues(task.Id))
            {
                disabled++;
            }
            else if (task.IsPaused)
            {
                paused++;
            }
            else
            {
                ready++;
            }

            // Counted apart from the three groups, so it can overlap any of them.
            if (task.LastSyncedAt is not null)
            {
                ran++;
            }
        }

        // E.g. 5 tasks with 2 rows showing gives "5 tasks · 3 ready · 1 disabled · 1 paused · 4 of
        // 5 have run · showing 2"; the showing part is dropped when every task is shown, and one
        // task reads "1 task".
        StatsText.Text = all.Count == 0
            ? ""
            : $"{all.Count} task{(all.Count == 1 ? "" : "s")}  ·  {ready} ready  ·  {disabled} disabled  ·  {paused} paused  ·  {ran} of {all.Count} have run"
              + (_rows.Count == all.Count ? "" : $"  ·  showing {_rows.Count}");

        // While a sync-all run is active, both Sync All and Pause all are disabled, and the
        // button's text says so.
        var working = AppHost.Coordinator.IsSyncAllRunning;
        SyncAllButton.IsEnabled = all.Count > 0 && !working;
        SyncAllText.Text = working ? "Syncing All…" : "Sync All";

        // "Pause all" is on when every task is paused; turning it on pauses,
        // turning it off resumes. Set quietly, so the switch's own handler
        // does not fire again.
        _settingPauseSwitch = true;
        PauseAllSwitch.IsOn = AppActions.AllPaused(all);
        PauseAllSwitch.IsEnabled = all.Count > 0 && !working;
        _settingPauseSwitch = false;

        var active = ActiveFilterCount;
        // A search, CRC on and one unticked direction give "Filters (3)".
        FilterButtonText.Text = active == 0 ? "Filter" : $"Filters ({active})";
    }

    /// <summary>
    /// Each dimension counts at most once: the search, each radio group not on All, and a direction
    /// set other than all three modes.
    /// </summary>
    private int ActiveFilterCount =>
        (_search.Length > 0 ? 1 : 0)
        + (_lastSync == LastSyncFilter.All ? 0 : 1)
        + (_folders == FoldersFilter.All ? 0 : 1)
        + (_crc == CrcFilter.All ? 0 : 1)
        + (_status == StatusFilter.All ? 0 : 1)
        + (_directions.Count == 3 ? 0 : 1);

    /// <summary>Whether the task passes the search and every filter.</summary>
    private bool Matches(SyncTask task)
    {
        // Missing or unreachable folders count as disabled, as in the header counts.
        var unavailable = !task.HasFolders || AppHost.FolderAccess.HasIssues(task.Id);
        var age = DateTimeOffset.Now - task.LastSyncedAt;
        return (_search.Length == 0
                || task.DisplayName.Contains(_search, StringComparison.OrdinalIgnoreCase)
                || DemoPaths.Shown(task.FolderAPath).Contains(_search, StringComparison.OrdinalIgnoreCase)
                || DemoPaths.Shown(task.FolderBPath).Contains(_search, StringComparison.OrdinalIgnoreCase))
            && _lastSync switch
            {
                LastSyncFilter.NeverSynced => task.LastSyncedAt is null,
                LastSyncFilter.HasSynced => task.LastSyncedAt is not null,
                LastSyncFilter.Last24Hours => age <= TimeSpan.FromHours(24),
                LastSyncFilter.Last7Days => age <= TimeSpan.FromDays(7),
                _ => true,
            }
            && _folders switch
            {
                FoldersFilter.MissingOnly => unavailable,
                FoldersFilter.AvailableOnly => !unavailable,
                _ => true,
            }
            && _crc switch
            {
                CrcFilter.On => task.CrcVerificationEnabled,
                CrcFilter.Off => !task.CrcVerificationEnabled,
                _ => true,
            }
            && _status switch
            {
                StatusFilter.EnabledOnly => !unavailable && !task.IsPaused,
                StatusFilter.DisabledOnly => unavailable || task.IsPaused,
                _ => true,
            }
            && _directions.Contains(task.Mode);
    }

    // ----------------------------------------------------------------
    // Filter menu
    // ----------------------------------------------------------------

    /// <summary>
    /// Rebuilt on load and on every reset, since each item's check mark
    /// reflects the current filter.
    /// </summary>
    private void BuildFilterMenu()
    {
        // Cleared first, so calling this again replaces the menu instead of appending to it.
        var items = FilterFlyout.Items;
        items.Clear();

        void Heading(string text)
        {
            // Disabled items serve as section headings that cannot be clicked.
            items.Add(new MenuFlyoutItem { Text = text, IsEnabled = false });
        }

        void Radio<T>(string group, string text, T value, T current, Action<T> set)
            where T : struct, Enum
        {
            // GroupName makes the items of one group exclusive; IsChecked reflects the field's
            // value when the menu is built.
            var item = new RadioMenuFlyoutItem
            {
                Text = text,
                GroupName = group,
                IsChecked = EqualityComparer<T>.Default.Equals(value, current),
            };
            // value is captured per item; the click writes it through set and refreshes without
            // rebuilding the menu, since the radio item moves its own check mark.
            item.Click += (_, _) =>
            {
                set(value);
                RefreshNow();
            };
            items.Add(item);
        }

        Heading("Last sync");
        Radio("last", "All", LastSyncFilter.All, _lastSync, v => _lastSync = v);
        Radio("last", "Never synced", LastSyncFilter.NeverSynced, _lastSync, v => _lastSync = v);
        Radio("last", "Has synced", LastSyncFilter.HasSynced, _lastSync, v => _lastSync = v);
        Radio("last", "Synced in the last 24 hours", LastSyncFilter.Last24Hours, _lastSync, v => _lastSync = v);
        Radio("last", "Synced in the last 7 days", LastSyncFilter.Last7Days, _lastSync, v => _lastSync = v);

        items.Add(new MenuFlyoutSeparator());
        Heading("Folders");
        Radio("folders", "All", FoldersFilter.All, _folders, v => _folders = v);
        Radio("folders", "Missing or no access", FoldersFilter.MissingOnly, _folders, v => _folders = v);
        Radio("folders", "Available", FoldersFilter.AvailableOnly, _folders, v => _folders = v);

        items.Add(new MenuFlyoutSeparator());
        Heading("CRC verification");
        Radio("crc", "All", CrcFilter.All, _crc, v => _crc = v);
        Radio("crc", "CRC on", CrcFilter.On, _crc, v => _crc = v);
        Radio("crc", "CRC off", CrcFilter.Off, _crc, v => _crc = v);

        items.Add(new MenuFlyoutSeparator());
        Heading("Task status");
        Radio("status", "All", StatusFilter.All, _status, v => _status = v);
        Radio("status", "Enabled", StatusFilter.EnabledOnly, _status, v => _status = v);
        Radio("status", "Disabled (paused or unavailable)", StatusFilter.DisabledOnly, _status, v => _status = v);

        items.Add(new MenuFlyoutSeparator());
        Heading("Sync directions");

        // Directions are independent toggles, not a radio group, so any number of them can be
        // ticked at once.
        foreach (var mode in new[] { SyncMode.Bidirectional, SyncMode.AToB, SyncMode.BToA })
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = mode.DisplayName(),
                IsChecked = _directions.Contains(mode),
            };
            item.Click += (_, _) =>
            {
                // Remove returns false when the mode was absent, so this flips membership.
                if (!_directions.Remove(mode))
                {
                    _directions.Add(mode);
                }
                RefreshNow();
            };
            items.Add(item);
        }

        items.Add(new MenuFlyoutSeparator());
        var reset = new MenuFlyoutItem { Text = "Reset Filters" };
        reset.Click += (_, _) => ResetFilters();
        items.Add(reset);
    }

    private void ResetFilters()
    {
        // The field is cleared directly as well as the box, so the reset does not depend on the
        // box's TextChanged handler.
        _search = "";
        SearchBox.Text = "";
        _lastSync = LastSyncFilter.All;
        _folders = FoldersFilter.All;
        _crc = CrcFilter.All;
        _status = StatusFilter.All;
        // UnionWith puts back any removed mode and leaves the others, restoring the all-three set
        // that ActiveFilterCount treats as no filter.
        _directions.UnionWith([SyncMode.Bidirectional, SyncMode.AToB, SyncMode.BToA]);

        BuildFilterMenu();
        RefreshNow();
    }

    // ----------------------------------------------------------------
    // Header events
    // ----------------------------------------------------------------

    private void OnSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Trimmed, so whitespace alone counts as no search; each keystroke refreshes at once.
        _search = sender.Text.Trim();
        RefreshNow();
    }

    private void OnFocusSearch(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        SearchBox.Focus(FocusState.Keyboard);
        // Bound to Ctrl+F in the markup; marking it handled stops further processing of the key.
        args.Handled = true;
    }

    private void OnClearFilters(object sender, RoutedEventArgs e) => ResetFilters();

    private void OnSyncAll(object sender, RoutedEventArgs e) => AppActions.SyncAll();

    private void OnAddTask(object sender, RoutedEventArgs e) => AppActions.Later(AddNewTask);

    /// <summary>
    /// Switches every task between running and paused.
    /// </summary>
    private void OnPauseAllToggled(object sender, RoutedEventArgs e)
    {
        // Returns when RefreshNow set IsOn itself; only a user toggle pauses or resumes.
        if (_settingPauseSwitch)
        {
            return;
        }

        // On pauses every task, off resumes every task.
        AppActions.SetAllPaused(PauseAllSwitch.IsOn);

        // A refresh is scheduled afterwards, and skipped if the page has unloaded by then.
        AppActions.Later(() =>
        {
            if (_loaded)
            {
                RefreshNow();
            }
        });
    }

    // ----------------------------------------------------------------
    // Add / edit
    // ----------------------------------------------------------------

    /// <summary>
    /// Opens the editor for a new task. While every task is paused, the new
    /// one is created paused as well.
    /// </summary>
    internal async void AddNewTask()
    {
        // With no window, or with a dialog already open, nothing happens, so editors never stack.
        var w = Window;
        if (w is null || w.IsDialogOpen)
        {
            return;
        }

        var task = new SyncTask();

        // A task created while "Pause all" is on starts paused, so the
        // switch really does mean "nothing runs", and the user is told so.
        if (AppActions.AllPaused(AppHost.Store.All()))
        {
            task.IsPaused = true;
            NativeDialog.Inform(
                "All sync tasks are paused",
                "The new sync task will also be created as paused because “Pause all” is switched on. You can resume it later on its own, or switch off “Pause all”.");
        }

        await EditAsync(task, isNew: true);
    }

    /// <summary>
    /// Only a Primary result saves; any other result leaves the store untouched.
    /// </summary>
    private static async Task EditAsync(SyncTask task, bool isNew)
    {
        var w = Window;
        if (w is null)
        {
            return;
        }

        var dialog = new TaskEditorDialog(task, isNew, w);
        if (await w.ShowDialogAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        var edited = dialog.Result;
        if (isNew)
        {
            AppHost.Store.Save(edited);
        }
        else
        {
            // For an existing task only these six fields are copied into the stored one; anything
            // else on it, such as excluded folders, CRC or pause state, keeps its stored value.
            AppHost.Store.Update(edited.Id, t =>
            {
                t.Name = edited.Name;
                t.FolderAPath = edited.FolderAPath;
                t.FolderBPath = edited.FolderBPath;
                t.Mode = edited.Mode;
                t.PurgeDestination = edited.PurgeDestination;
                t.IntervalHours = edited.IntervalHours;
            });
        }

        // Read back from the store, then its folders are revalidated without forcing a recheck; if
        // it is no longer stored, the check is skipped.
        var saved = AppHost.Store.Get(edited.Id);
        if (saved is not null)
        {
            await AppHost.FolderAccess.RevalidateAsync([saved], isCompleteList: false);
        }
    }

    // ----------------------------------------------------------------
    // Row events
    // ----------------------------------------------------------------

    private static TaskItemViewModel? Row(object sender) =>
        (sender as FrameworkElement)?.DataContext as TaskItemViewModel;

    /// <summary>
    /// Each card button's DataContext is its row view model from the item template; Row yields null
    /// for anything else, and every helper below ignores null.
    /// </summary>
    private void OnRowSync(object sender, RoutedEventArgs e) => SyncRow(Row(sender));

    private void OnRowPause(object sender, RoutedEventArgs e) => PauseRow(Row(sender));

    private void OnRowEdit(object sender, RoutedEventArgs e) => EditRow(Row(sender));

    private void OnRowExclusions(object sender, RoutedEventArgs e) => EditExclusions(Row(sender));

    private void OnRowCrc(object sender, RoutedEventArgs e) => ToggleCrc(Row(sender));

    private void OnRowDelete(object sender, RoutedEventArgs e) => DeleteRow(Row(sender));

    /// <summary>
    /// Double-clicking the row opens the editor. A double-click on one of
    /// the row's own buttons belongs to the button, so it is ignored.
    /// </summary>
    private void OnRowDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Walks up from the element actually hit to the card; a Button anywhere on that path means
        // the double-click belongs to that button.
        var source = e.OriginalSource as DependencyObject;
        while (source is not null && !ReferenceEquals(source, sender))
        {
            if (source is Button)
            {
                return;
            }
            source = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(source);
        }

        EditRow(Row(sender));
    }

    /// <summary>
    /// Fills in the context menu for the row it was opened on. Items are
    /// fetched by position, since the shared flyout carries no name.
    /// </summary>
    private void OnRowMenuOpening(object? sender, object? e)
    {
        if (sender is not MenuFlyout flyout)
        {
            return;
        }

        // Target is the card the menu opened on, so its DataContext is that card's row.
        _menuRow = flyout.Target?.DataContext as TaskItemViewModel;

        var row = _menuRow;
        // The indexes below assume the markup order Sync Now, Pause, Stop, separator, Edit,
        // Excluded Folders, CRC; with fewer than 7 items index 6 would not exist, so the menu is
        // left alone. Reordering the markup means updating these indexes.
        if (row is null || flyout.Items.Count < 7)
        {
            return;
        }

        ((MenuFlyoutItem)flyout.Items[0]).IsEnabled = row.CanSyncNow;

        var pause = (MenuFlyoutItem)flyout.Items[1];
        pause.Text = row.PauseLabel;
        pause.Icon = new FontIcon { Glyph = row.PauseGlyph };

        ((MenuFlyoutItem)flyout.Items[2]).IsEnabled = row.IsSyncing;

        // Index 6 is the CRC item; its text and enabled state come from the row.
        var crc = (MenuFlyoutItem)flyout.Items[6];
        crc.Text = row.CrcMenuText;
        crc.IsEnabled = row.CrcMenuEnabled;
    }

    /// <summary>
    /// The sender here is a menu item, not a card, so these handlers use _menuRow rather than
    /// Row(sender).
    /// </summary>
    private void OnMenuSync(object sender, RoutedEventArgs e) => SyncRow(_menuRow);

    private void OnMenuPause(object sender, RoutedEventArgs e) => PauseRow(_menuRow);

    private void OnMenuEdit(object sender, RoutedEventArgs e) => EditRow(_menuRow);

    private void OnMenuExclusions(object sender, RoutedEventArgs e) => EditExclusions(_menuRow);

    private void OnMenuCrc(object sender, RoutedEventArgs e) => ToggleCrc(_menuRow);

    private void OnMenuDelete(object sender, RoutedEventArgs e) => DeleteRow(_menuRow);

    /// <summary>
    /// With no row the path is null, and OpenFolder ignores null or empty paths.
    /// </summary>
    private void OnMenuOpenA(object sender, RoutedEventArgs e) =>
        OpenFolder(_menuRow?.Task.FolderAPath);

    private void OnMenuOpenB(object sender, RoutedEventArgs e) =>
        OpenFolder(_menuRow?.Task.FolderBPath);

    private void OnMenuStop(object sender, RoutedEventArgs e)
    {
        if (_menuRow is { } row)
        {
            AppHost.Coordinator.RequestStop(row.Id);
        }
    }

    /// <summary>
    /// These helpers take a nullable row so card buttons and menu items can share them, and pass
    /// only its Id onward.
    /// </summary>
    private static void SyncRow(TaskItemViewModel? row)
    {
        if (row is not null)
        {
            AppActions.ConfirmAndSync(row.Id);
        }
    }

    private static void PauseRow(TaskItemViewModel? row)
    {
        if (row is not null)
        {
            AppActions.TogglePause(row.Id);
        }
    }

    private static void DeleteRow(TaskItemViewModel? row)
    {
        if (row is not null)
        {
            AppActions.ConfirmAndDelete(row.Id);
        }
    }

    private static async void EditRow(TaskItemViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // Fetches the task from the store by Id; if it has been deleted, no editor opens.
        if (AppHost.Store.Get(row.Id) is { } task)
        {
            await EditAsync(task, isNew: false);
        }
    }

    private static async void EditExclusions(TaskItemViewModel? row)
    {
        if (row is null || AppHost.Store.Get(row.Id) is not { } task || Window is not { } w)
        {
            return;
        }

        var dialog = new ExcludedFoldersDialog(task, w);
        await w.ShowDialogAsync(dialog);
        // The dialog's result is not consulted; only Changed decides whether the folders are
        // written back, as a new list built by ToList.
        if (dialog.Changed)
        {
            AppHost.Store.Update(task.Id, t => t.IgnoredFolderPaths = dialog.Folders.ToList());
        }
    }

    private static void ToggleCrc(TaskItemViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // The per-task flag can only be flipped while the app-wide CRC setting is on; otherwise
        // the user is told and nothing changes.
        if (!AppHost.Settings.CrcVerificationEnabled)
        {
            AppHost.Tell(
                "CRC Verification Is Off",
                "Switch on CRC content verification in Settings first; then it can be used for this task.",
                "settings");
            return;
        }

        // Flipped inside Update, so it negates the stored value.
        AppHost.Store.Update(row.Id, t => t.CrcVerificationEnabled = !t.CrcVerificationEnabled);
    }

    private static async void OpenFolder(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // `Directory.Exists` blocks for as long as the network takes to
        // answer, which on a drive that has not woken is whole seconds.
        bool reachable;
        try
        {
            // Checked on a pool thread so the UI stays responsive; an exception is logged and
            // counts as unreachable.
            reachable = await Task.Run(() => Directory.Exists(path));
        }
        catch (Exception ex)
        {
            AppInfo.LogError("Opening a folder", ex);
            reachable = false;
        }

        if (!reachable)
        {
            AppHost.Tell(
                "Folder Not Reachable",
                $"{path} can’t be reached right now. The drive or network share may be disconnected.",
                null);
            return;
        }

        try
        {
            // ArgumentList passes the path as one argument, so spaces do not split it, and
            // Explorer is started directly rather than through the shell.
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { path }, UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Already reachable a moment ago; nothing to do about it now.
        }
    }
}
