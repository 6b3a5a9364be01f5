/*
 * Runs the app's main window. The constructor sets up a custom title bar, restores the saved size
 * and position, applies the theme, and hooks window, store and keyboard events. Changing the
 * NavigationView selection is the single path that loads the tasks or settings page into the
 * frame, and that handler also runs a new-task request that RequestNewTask left pending. Closing
 * saves placement, then either leaves the app running in the notification area or cancels the
 * close and queues a quit. ShowDialogAsync allows only one dialog at a time through the
 * _dialogOpen flag.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using OneMoreSync.App.Dialogs;
using OneMoreSync.App.Interop;
using OneMoreSync.App.Services;
using OneMoreSync.App.Views;
using OneMoreSync.Core;
using WinRT.Interop;
using OneMoreSync.Core.Models;
using OneMoreSync.Core.Storage;

namespace OneMoreSync.App;

public sealed partial class MainWindow
{
    // Virtual-key code of the comma key, which has no named VirtualKey member.
    private const Windows.System.VirtualKey CommaKey = (Windows.System.VirtualKey)188;

    /// <summary>
    /// Native window handle, read once in the constructor and used for the DPI lookup and
    /// SetForegroundWindow.
    /// </summary>
    public nint Handle { get; }

    public MainWindow()
    {
        InitializeComponent();

        // Must be set before RestorePlacement, which reads the window's DPI through this handle.
        Handle = WindowNative.GetWindowHandle(this);

        ExtendsContentIntoTitleBar = true;
        // AppTitleBar becomes the drag region, because the content now covers the system title
        // bar.
        SetTitleBar(AppTitleBar);
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));

        // The minimum size is applied only when the presenter is overlapped.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 720;
            presenter.PreferredMinimumHeight = 520;
        }

        RestorePlacement();
        ApplyTheme(AppHost.Settings.Theme);
        // Repaints the caption buttons whenever the resolved theme changes, for example when the
        // system switches light or dark while the app theme is Default.
        Root.ActualThemeChanged += (_, _) => ApplyCaptionButtonColors();
        AppWindow.Closing += OnClosing;
        AppWindow.Changed += OnWindowChanged;
        Closed += OnClosed;

        // Both subscriptions are removed in OnClosed, so a closed window no longer reacts to store
        // changes.
        AppHost.Store.TaskChanged += OnTasksChanged;
        AppHost.Store.ListReplaced += OnListReplaced;

        // This only changes the shortcut text shown on the menu item; the KeyDown handler below
        // performs the shortcut.
        SettingsMenuItem.KeyboardAcceleratorTextOverride = "Ctrl+,";
        // Handles Ctrl+comma. Events already marked handled are skipped, so a control that
        // consumes the comma keeps it.
        Root.KeyDown += (_, e) =>
        {
            if (e.Key != CommaKey || e.Handled)
            {
                return;
            }

            if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
            {
                e.Handled = true;
                Navigate(AppPage.Settings);
            }
        };

        // Setting the selection raises SelectionChanged, which loads TasksPage into the frame.
        Navigation.SelectedItem = TasksItem;
        UpdatePauseAllMenu();
    }

    private void RestorePlacement()
    {
        // The default size is scaled by DPI: at 144 DPI the scale is 1.5, giving 1560 by 1140. A
        // saved placement is used as stored, without scaling.
        var scale = Win32.GetDpiForWindow(Handle) / 96.0;
        var width = (int)(1040 * scale);
        var height = (int)(760 * scale);

        // Example of a rejected placement: with the work area at X 0 and a saved rect at X -1000
        // with width 1000, the right edge is 0, which is not greater than 80. The window is then
        // centred instead.
        if (AppHost.Settings.MainWindowPlacement is { } saved)
        {
            var rect = new Windows.Graphics.RectInt32(saved.X, saved.Y, saved.Width, saved.Height);
            var area = DisplayArea.GetFromRect(rect, DisplayAreaFallback.Nearest).WorkArea;

            // Only honour the saved spot if a useful chunk of the title bar is visible on that screen.
            var visible =
                rect.X + rect.Width > area.X + 80
                && rect.X < area.X + area.Width - 80
                && rect.Y >= area.Y - 8
                && rect.Y < area.Y + area.Height - 80;

            if (visible)
            {
                AppWindow.MoveAndResize(rect);

                // Maximising after MoveAndResize means that restoring the window returns it to the
                // saved normal rect.
                if (saved.Maximized && AppWindow.Presenter is OverlappedPresenter p)
                {
                    p.Maximize();
                }

                return;
            }
        }

        // Fallback path: the window is centred on its display, and each side is kept at least 40
        // px smaller than the work area. Example at scale 1 on a 1366 by 728 work area: 1040 by
        // 688 at offset (163, 20).
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        width = Math.Min(width, work.Width - 40);
        height = Math.Min(height, work.Height - 40);

        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            work.X + (work.Width - width) / 2,
            work.Y + (work.Height - height) / 2,
            width,
            height));
    }

    private void SavePlacement()
    {
        // A presenter that is not overlapped is treated as restored.
        var state = (AppWindow.Presenter as OverlappedPresenter)?.State ?? OverlappedPresenterState.Restored;

        // Nothing is saved while the window is minimised, so the last stored placement stays.
        if (state == OverlappedPresenterState.Minimized)
        {
            return;
        }

        // Keep the last normal rect; just remember whether we're maximised.
        if (state == OverlappedPresenterState.Maximized)
        {
            // If no placement was ever stored, the maximised state is not recorded either.
            if (AppHost.Settings.MainWindowPlacement is { } prior)
            {
                AppHost.Settings.MainWindowPlacement = prior with { Maximized = true };
            }

            return;
        }

        AppHost.Settings.MainWindowPlacement = new AppSettings.WindowPlacement(
            AppWindow.Position.X,
            AppWindow.Position.Y,
            AppWindow.Size.Width,
            AppWindow.Size.Height,
            Maximized: false);
    }

    /// <summary>
    /// Called at startup with the saved theme. Default follows the system, both for the content and
    /// for the title bar.
    /// </summary>
    public void ApplyTheme(AppTheme theme)
    {
        Root.RequestedTheme = theme switch
        {
            AppTheme.Light => ElementTheme.Light,
            AppTheme.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default
        };

        AppWindow.TitleBar.PreferredTheme = theme switch
        {
            AppTheme.Light => TitleBarTheme.Light,
            AppTheme.Dark => TitleBarTheme.Dark,
            _ => TitleBarTheme.UseDefaultAppMode
        };

        // The tray context menu follows the theme too.
        TrayIcon.ApplyMenuTheme(theme);
        // Must run after RequestedTheme is set, because the colours are based on Root.ActualTheme,
        // which resolves Default to light or dark.
        ApplyCaptionButtonColors();
    }

    // The caption buttons sit in our custom title bar; paint them to match the resolved theme
    // so the buttons and the titlebar background stay in lockstep.
    private void ApplyCaptionButtonColors()
    {
        var dark = Root.ActualTheme == ElementTheme.Dark;
        var foreground = dark ? Colors.White : Colors.Black;

        var titleBar = AppWindow.TitleBar;
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = foreground;
        titleBar.ButtonHoverForegroundColor = foreground;
        titleBar.ButtonPressedForegroundColor = foreground;
        titleBar.ButtonInactiveForegroundColor = dark
            ? Windows.UI.Color.FromArgb(255, 154, 154, 154)
            : Windows.UI.Color.FromArgb(255, 117, 117, 117);
        // The hover background is white at 0x33 alpha (about 20%) in dark mode and black at 0x1A
        // (about 10%) in light mode. The pressed state uses stronger alphas.
        titleBar.ButtonHoverBackgroundColor = dark
            ? Windows.UI.Color.FromArgb(0x33, 255, 255, 255)
            : Windows.UI.Color.FromArgb(0x1A, 0, 0, 0);
        titleBar.ButtonPressedBackgroundColor = dark
            ? Windows.UI.Color.FromArgb(0x4D, 255, 255, 255)
            : Windows.UI.Color.FromArgb(0x33, 0, 0, 0);
    }

    /// <summary>
    /// Restores a minimised window, then shows it, since OnWindowChanged may have hidden it, and
    /// then activates it and brings it to the foreground.
    /// </summary>
    public void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter presenter && presenter.State == OverlappedPresenterState.Minimized)
        {
            presenter.Restore();
        }

        AppWindow.Show();
        Activate();
        Win32.SetForegroundWindow(Handle);
    }

    // Hide the window when it is minimised and the "Minimize to notification area" setting is enabled
    private void OnWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Changed fires for many kinds of window change. The window is hidden only when it is
        // visible, the setting is on and the window is minimised. Errors are logged rather than
        // thrown from the event.
        try
        {
            if (!sender.IsVisible || !AppHost.Settings.MinimizeToNotificationArea)
            {
                return;
            }

            if (sender.Presenter is OverlappedPresenter presenter && presenter.State == OverlappedPresenterState.Minimized)
            {
                sender.Hide();
            }
        }
        catch (Exception ex)
        {
            AppInfo.LogError("Hiding the minimised window", ex);
        }
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Placement is saved on every close attempt, including one that is cancelled below.
        SavePlacement();

        if (AppHost.Settings.KeepRunningInNotificationArea)
        {
            // Closing the window doesn't stop sync tasks; the app keeps running in the
            // notification area. Tell the user once.
            if (!AppHost.Settings.NotificationAreaHintShown)
            {
                // The flag is set before the notification is sent, so the hint appears at most
                // once.
                AppHost.Settings.NotificationAreaHintShown = true;
                AppHost.Notifications.Notify(
                    "One More Sync Is Still Running",
                    "Your sync tasks keep running on schedule. Find One More Sync in the notification area, next to the clock; right-click its icon to quit.",
                    null,
                    "tasks");
            }

            return;
        }

        // The close is cancelled, and the quit request runs later from the dispatcher queue,
        // outside this Closing handler.
        args.Cancel = true;
        DispatcherQueue.TryEnqueue(AppActions.RequestQuit);
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        AppHost.Store.TaskChanged -= OnTasksChanged;
        AppHost.Store.ListReplaced -= OnListReplaced;

        // The window is gone but the app can keep running to host tasks. Drop the page.
        ContentFrame.Content = null;
    }

    /// <summary>
    /// Only changes the selection; the page itself is loaded by OnNavigationSelectionChanged.
    /// Nothing happens if the target is already selected.
    /// </summary>
    internal void Navigate(AppPage page)
    {
        // The nav view doesn't have its settings item until it is loaded.
        if (page == AppPage.Settings && Navigation.SettingsItem is null)
        {
            // Removes itself before navigating again, so each registration runs once.
            void Once(object sender, RoutedEventArgs e)
            {
                Navigation.Loaded -= Once;
                Navigate(AppPage.Settings);
            }

            Navigation.Loaded += Once;
            return;
        }

        // SettingsItem is non-null here because of the check above.
        var target = (NavigationViewItemBase)(page == AppPage.Settings ? Navigation.SettingsItem! : TasksItem);

        if (Navigation.SelectedItem != target)
        {
            Navigation.SelectedItem = target;
        }
    }

    private void OnNavigationSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        Type pageType = args.IsSettingsSelected ? typeof(SettingsPage) : typeof(TasksPage);

        // The frame navigates only when the page type changes. The back stack is cleared because
        // the nav view hides its back button.
        if (ContentFrame.CurrentSourcePageType != pageType)
        {
            ContentFrame.Navigate(pageType, null, new Microsoft.UI.Xaml.Media.Animation.EntranceNavigationTransitionInfo());
            ContentFrame.BackStack.Clear();
        }

        // A pending request is used up once TasksPage is in the frame. AddNewTask is queued so
        // that it runs after this handler returns.
        if (_pendingNewTask && ContentFrame.Content is TasksPage tasks)
        {
            _pendingNewTask = false;
            DispatcherQueue.TryEnqueue(tasks.AddNewTask);
        }
    }

    internal void RequestNewTask()
    {
        if (ContentFrame.Content is TasksPage tasks)
        {
            DispatcherQueue.TryEnqueue(tasks.AddNewTask);
        }
        else
        {
            // The flag carries the request across navigation. OnNavigationSelectionChanged acts on
            // it after TasksPage loads.
            _pendingNewTask = true;
            Navigate(AppPage.Tasks);
        }
    }

    private bool _pendingNewTask;

    internal bool IsDialogOpen => _dialogOpen;

    bool _dialogOpen;

    /// <summary>
    /// If a dialog is already showing, this returns None at once without showing the new one. The
    /// flag is cleared in finally, even if ShowAsync throws.
    /// </summary>
    internal async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        if (_dialogOpen)
        {
            return ContentDialogResult.None;
        }

        _dialogOpen = true;

        try
        {
            // A ContentDialog needs the window's XamlRoot to show. Copying RequestedTheme makes
            // the dialog follow the app theme.
            dialog.XamlRoot = Root.XamlRoot;
            dialog.RequestedTheme = Root.RequestedTheme;
            return await dialog.ShowAsync();
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    internal void ShowAbout()
    {
        // Fire-and-forget: the dialog result is ignored.
        _ = ShowDialogAsync(new AboutDialog());
    }

    /// <summary>
    /// Store events are moved onto the dispatcher. The task id is ignored, and the whole list is
    /// read again.
    /// </summary>
    void OnTasksChanged(Guid id) => DispatcherQueue.TryEnqueue(UpdatePauseAllMenu);
    void OnListReplaced() => DispatcherQueue.TryEnqueue(UpdatePauseAllMenu);

    void UpdatePauseAllMenu()
    {
        var tasks = AppHost.Store.All();
        PauseAllMenuItem.Text = AppActions.AllPaused(tasks) ? "Resume All Sync Tasks" : "Pause All Sync Tasks";
        // The item is disabled when there are no tasks. Its text names the action a click will
        // take.
        PauseAllMenuItem.IsEnabled = tasks.Count > 0;
    }

    void OnNewTask(object sender, RoutedEventArgs e) => RequestNewTask();
    void OnSyncAll(object sender, RoutedEventArgs e) => AppActions.SyncAll();
    /// <summary>
    /// Resumes every task when all are paused; otherwise pauses all of them.
    /// </summary>
    void OnPauseAll(object sender, RoutedEventArgs e) =>
        AppActions.SetAllPaused(!AppActions.AllPaused(AppHost.Store.All()));
    void OnSettings(object sender, RoutedEventArgs e) => Navigate(AppPage.Settings);
    /// <summary>
    /// Both backup actions get this window and are not awaited.
    /// </summary>
    void OnCreateBackup(object sender, RoutedEventArgs e) => _ = BackupActions.CreateBackupAsync(this);
    void OnRestoreBackup(object sender, RoutedEventArgs e) => _ = BackupActions.RestoreBackupAsync(this);

    void OnShowTasks(object sender, RoutedEventArgs e) => Navigate(AppPage.Tasks);
    void OnCloseWindow(object sender, RoutedEventArgs e) => Close();
    void OnQuit(object sender, RoutedEventArgs e) => AppActions.RequestQuit();
    void OnHelp(object sender, RoutedEventArgs e) => AppActions.OpenLink("https://www.vendor.example/kb/one-more-sync/");
    /// <summary>
    /// The Help footer item opens the same page as the Help menu. In the XAML it does not take the
    /// nav selection.
    /// </summary>
    void OnHelpItemTapped(object sender, TappedRoutedEventArgs e) => AppActions.OpenLink("https://www.vendor.example/kb/one-more-sync/");
    void OnSupport(object sender, RoutedEventArgs e) => AppActions.OpenLink("https://www.vendor.example/support/");
    void OnWebsite(object sender, RoutedEventArgs e) => AppActions.OpenLink("https://www.vendor.example/software/windows/one-more-sync/");
    void OnPrivacy(object sender, RoutedEventArgs e) => AppActions.OpenLink("https://www.vendor.example/legal/software/one-more-sync/privacy/");
    /// <summary>
    /// Called with true and not awaited.
    /// </summary>
    void OnCheckForUpdates(object sender, RoutedEventArgs e) => AppActions.CheckForUpdatesAsync(true);
    void OnAbout(object sender, RoutedEventArgs e) => ShowAbout();
    void OnReportProblem(object sender, RoutedEventArgs e) => AppActions.ReportProblem();
    /// <summary>
    /// Goes through AppHost.OpenLink with a relative route, unlike the other links, which use
    /// AppActions.OpenLink.
    /// </summary>
    void OnEnterLicenceKey(object sender, RoutedEventArgs e) => AppHost.OpenLink("settings/licence");
}
