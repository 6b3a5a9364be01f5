/*
 * Wires the app's singletons together at startup and keeps them reacting to events from outside.
 * Initialize captures the calling thread's dispatcher, builds the services in dependency order,
 * hooks licence, network, tray and session events, and starts timers that resume cut-off syncs,
 * retry the tray icon, check the licence and run housekeeping. Most outside events go through
 * ScheduleRevalidation, whose one shared timer re-checks folder access, resumes cut-off runs and
 * can ask the scheduler for due work. Sync threads reach the UI through AskAboutProblem, which
 * queues a question box on the dispatcher and waits for the answer. Exit sets a shared flag that
 * stops window reopening and question boxes, then winds the engine down before quitting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using OneMoreSync.Core;
using OneMoreSync.Core.Licensing;
using OneMoreSync.Core.Models;
using OneMoreSync.Core.Storage;
using OneMoreSync.Core.Sync;
using OneMoreSync.Core.Updates;
using OneMoreSync.App.Interop;
using OneMoreSync.App.Views;

namespace OneMoreSync.App.Services;

/// <summary>
/// The process-wide singletons: settings, the task store, the sync engine,
/// the scheduler, the notification service and the tray icon. Created once
/// when the app starts.
/// </summary>
internal static class AppHost
{
    /// <summary>
    /// Properties with a private setter are assigned in Initialize. Until then they hold null
    /// despite the null! initialiser.
    /// </summary>
    public static AppRegistry Registry { get; private set; } = null!;
    public static AppSettings Settings { get; private set; } = null!;
    public static TaskStore Store { get; private set; } = null!;
    /// <summary>
    /// Monitor, Notifications and Tray are built by the static initialiser, so they already exist
    /// when Initialize passes Notifications to later constructors.
    /// </summary>
    public static SyncActivityMonitor Monitor { get; } = new();
    public static NotificationService Notifications { get; } = new();
    public static AvailabilityNotifier Availability { get; private set; } = null!;
    public static FolderAccessManager FolderAccess { get; private set; } = null!;
    public static SyncCoordinator Coordinator { get; private set; } = null!;
    public static SyncScheduler Scheduler { get; private set; } = null!;
    public static LicenseManager License { get; private set; } = null!;
    public static UpdateManager Updates { get; private set; } = null!;
    /// <summary>The update that has been downloaded and is waiting to be
    /// installed, if any.</summary>
    public static AvailableUpdate? PendingUpdate { get; set; }
    /// <summary>Raised when a downloaded update becomes available.</summary>
    public static event Action? PendingUpdateChanged;
    public static TrayIcon Tray { get; } = new();
    /// <summary>
    /// Null whenever no window is open. ShowMainWindow sets it, and the window's Closed handler
    /// clears it.
    /// </summary>
    public static MainWindow? Window { get; private set; }
    /// <summary>
    /// Handlers for events raised off the UI thread use TryEnqueue on this queue to reach the UI
    /// thread. Every timer in this class is created from it.
    /// </summary>
    public static DispatcherQueue Dispatcher { get; private set; } = null!;

    /// <summary>
    /// Makes the one-time parts of HousekeepingAsync run only on its first tick.
    /// </summary>
    private static bool _firstHousekeeping = true;

    public static void Initialize()
    {
        // Must come first: every timer and every TryEnqueue below depends on it.
        Dispatcher = DispatcherQueue.GetForCurrentThread();
        // Each constructor from here on takes instances built on earlier lines, so this order
        // cannot be shuffled.
        Registry = new AppRegistry();
        Settings = new AppSettings(Registry);
        Store = new TaskStore(Registry);
        Availability = new AvailabilityNotifier(Settings, Notifications);
        FolderAccess = new FolderAccessManager(Store, Availability);
        Coordinator = new SyncCoordinator(Store, Settings, Monitor, FolderAccess, Notifications);
        Scheduler = new SyncScheduler(Store, Coordinator);
        License = LicenseManager.ForApp(Registry);
        Updates = new UpdateManager(Settings);

        // Syncs ask the licence whether they may go on, and why not when
        // they have to stop.
        Coordinator.IsSyncingAllowed = () => License.CanContinueSyncing;
        // Any state other than Revoked or ActivationRequired is reported as "Trial ended".
        Coordinator.LicenceStopReason = () => License.Status.State switch
        {
            LicenseState.Revoked => "Licence withdrawn",
            LicenseState.ActivationRequired => "Licence not activated",
            _ => "Trial ended",
        };
        // A new licence unblocks the tasks that were waiting for one.
        License.StatusChanged += () => Dispatcher.TryEnqueue(() =>
        {
            // Only a status that allows syncing triggers a re-check. It goes through the shared
            // revalidation timer with the schedule check switched on.
            if (License.CanContinueSyncing)
                ScheduleRevalidation(TimeSpan.FromSeconds(1), alsoCheckSchedule: true);
        });
        // Licence notices are shown as notifications that open the licence
        // settings.
        License.Notice += (title, message) =>
            Dispatcher.TryEnqueue(() => Notifications.Notify(title, message, link: "settings/licence"));
        // The coordinator calls this for a failed item and acts on the returned choice (retry,
        // skip, skip all or stop).
        Coordinator.ProblemPrompt = AskAboutProblem;

        // Syncs that were cut off last time (sleep, a crash, the PC being
        // switched off) are picked up again 20 seconds after start, once the
        // folders have been checked. Files already copied are not copied twice.
        if (Coordinator.RecoverInterruptedSyncs().Count > 0)
        {
            // A one-shot timer, so the resume runs only once per launch.
            var resume = Dispatcher.CreateTimer();
            resume.Interval = TimeSpan.FromSeconds(20);
            resume.IsRepeating = false;
            resume.Tick += async (_, _) =>
            {
                try
                {
                    // Awaited first, so ResumeCutOff sees the current state of each folder.
                    await FolderAccess.RevalidateAllAsync();
                    // Returns how many runs restarted. 0 shows no notification, 1 the singular
                    // text, 2 or more the counted text.
                    var resumed = Coordinator.ResumeCutOff();
                    if (resumed > 0)
                        Notifications.Notify("Picking Up Where It Left Off",
                            resumed == 1
                                ? "A sync that was cut off last time is running again. Files already copied are not copied twice."
                                : $"{resumed} syncs that were cut off last time are running again. Files already copied are not copied twice.",
                            null, null);
                }
                catch (Exception ex) { AppInfo.LogError("Resuming interrupted syncs", ex); }
            };
            resume.Start();
        }

        Notifications.Register();
        Store.SaveFailed += () => Notifications.Notify("One More Sync Can’t Save Changes",
            "Windows refused to store changes to your sync tasks in the registry. One More Sync keeps running; the changes may be lost when it closes.",
            link: "log");

        // Network changes come in bursts: re-check the folders and the
        // schedule once they have settled.
        NetworkChange.NetworkAddressChanged += (_, _) => Dispatcher.TryEnqueue(() =>
        {
            // Every event restarts the shared timer, so a burst of address changes ends in a
            // single check 8 seconds after the last one.
            ScheduleRevalidation(TimeSpan.FromSeconds(8), alsoCheckSchedule: true);
        });
        NetworkChange.NetworkAvailabilityChanged += (_, _) => Dispatcher.TryEnqueue(() =>
        {
            ScheduleRevalidation(TimeSpan.FromSeconds(8), alsoCheckSchedule: true);
        });
        // While a sync is cut off or a task's folders have problems, look in
        // again every two minutes.
        var periodic = Dispatcher.CreateTimer();
        periodic.Interval = TimeSpan.FromMinutes(2);
        periodic.Tick += (_, _) =>
        {
            // The tick does nothing unless a run is cut off or some task's folders report issues.
            if (Coordinator.HasCutOffRuns ||
                Store.All().Any(t => FolderAccess.HasIssues(t.Id)))
                ScheduleRevalidation(TimeSpan.FromSeconds(1), alsoCheckSchedule: true);
        };
        periodic.Start();
        // With no window open the owner handle is 0.
        NativeDialog.Owner = () => Window?.Handle ?? 0;
        Tray.MenuProvider = AppActions.BuildTrayMenu;
        Tray.Activated += () => ShowMainWindow();
        // A dropped Wi-Fi connection or a mapped drive that went away comes
        // back from sleep without the system surfacing a device change, so
        // re-check once things have had a moment to settle.
        Tray.ResumedFromSleep += () => ScheduleRevalidation(TimeSpan.FromSeconds(15), alsoCheckSchedule: true);
        // Passes false, but ScheduleRevalidation ORs the flag, so a schedule check requested
        // earlier is kept.
        Tray.DevicesChanged += () => ScheduleRevalidation(TimeSpan.FromSeconds(3), false);
        // Windows is ending the session: stop the running syncs and mark them
        // interrupted so they carry on at the next launch.
        Tray.SessionEnding += () =>
        {
            // Blocks new starts before marking and stopping, so the scheduler cannot slip a new
            // run in between.
            Coordinator.BlockNewStarts = true;
            Coordinator.MarkActiveSyncsInterrupted();
            Coordinator.RequestStopAll();
        };
        // Created after all tray handlers are attached, so no early tray event is missed.
        Tray.Create();
        TrayIcon.ApplyMenuTheme(Settings.Theme);
        Monitor.ActivityChanged += () => Dispatcher.TryEnqueue(UpdateTrayTooltip);
        // Sets the first tooltip, because ActivityChanged only fires when activity changes.
        UpdateTrayTooltip();

        // Keep any "start with Windows" registration pointing at this copy of
        // One More Sync.
        StartupRegistration.RefreshPath();
        // Started without waiting on it, so startup carries on while the folders are checked.
        FolderAccess.RevalidateAllAsync();
        Scheduler.Start();
        // The first check runs at once and the timer repeats it every minute. CheckLicenseAsync
        // logs its own exceptions, so the discarded tasks carry none.
        _ = CheckLicenseAsync();
        var licenseTimer = Dispatcher.CreateTimer();
        licenseTimer.Interval = TimeSpan.FromMinutes(1);
        licenseTimer.Tick += (_, _) => _ = CheckLicenseAsync();
        licenseTimer.Start();

        // The tray icon may not show right after start (for example while
        // Explorer is restarting), so try again every 3 seconds, up to 40
        // times, until it does.
        var trayCheck = Dispatcher.CreateTimer();
        trayCheck.Interval = TimeSpan.FromSeconds(3);
        // Captured by the tick lambda. The retries stop at 40 attempts, about two minutes.
        int trayAttempts = 0;
        trayCheck.Tick += (timer, _) =>
        {
            Tray.EnsureShown();
            // When the icon shows, the || short-circuits and the counter is not incremented.
            if (Tray.IsShown || ++trayAttempts >= 40) timer.Stop();
        };
        if (!Tray.IsShown) trayCheck.Start();

        // Housekeeping 40 seconds after start and then every 3 hours: clean
        // up old update files, warn when syncing is switched off, and look
        // for a new version when an automatic check is due.
        _housekeepingTimer = Dispatcher.CreateTimer();
        // The first tick comes after 40 seconds. That tick changes the interval to 3 hours for
        // every later tick.
        _housekeepingTimer.Interval = TimeSpan.FromSeconds(40);
        _housekeepingTimer.Tick += (timer, _) =>
        {
            timer.Interval = TimeSpan.FromHours(3);
            _ = HousekeepingAsync();
        };
        _housekeepingTimer.Start();
    }

    /// <summary>
    /// Kept in a field so Exit can stop it.
    /// </summary>
    private static DispatcherQueueTimer? _housekeepingTimer;

    private static async Task HousekeepingAsync()
    {
        try
        {
            if (_firstHousekeeping)
            {
                _firstHousekeeping = false;
                // Skipped while an update is pending, so a download waiting to install isn't
                // cleared.
                if (PendingUpdate is null) Updates.CleanUp();

                // The warning is skipped when there are no tasks to sync.
                if (!License.Status.AllowsSyncing && Store.Count > 0)
                {
                    TellSyncingIsOff();
                }
            }

            // Runs on every housekeeping tick, not only the first.
            if (Updates.IsAutomaticCheckDue)
                await AppActions.CheckForUpdatesAsync(userInitiated: false);
        }
        catch (Exception ex)
        {
            AppInfo.LogError("Housekeeping", ex);
        }
    }

    /// <summary>Says why the licence keeps syncing switched off; the notice opens the licence settings.</summary>
    public static void TellSyncingIsOff()
    {
        var licence = License.Status.State;
        Notifications.Notify("Syncing Is Switched Off",
            licence switch
            {
                LicenseState.Revoked => "The licence was withdrawn, so One More Sync isn’t syncing. Open One More Sync to enter a licence key.",
                LicenseState.ActivationRequired => "Connect this PC to the internet once to activate your licence. After that, One More Sync works offline.",
                _ => "The 14-day trial has ended. Enter your licence key to keep syncing.",
            },
            link: "settings/licence");
    }

    public static async Task CheckLicenseAsync()
    {
        try
        {
            await License.CheckInIfDueAsync();
            // The connect notice is shown only when TakeConnectRequest returns true. The
            // trial-days note from SettingsPage is appended to the message.
            if (License.TakeConnectRequest())
                Notifications.Notify("Connect Once to Activate",
                    "Connect this PC to the internet once to activate your licence. After that, One More Sync works offline." + SettingsPage.TrialDaysNote(License.Status.TrialDaysLeft),
                    link: "settings/licence");
        }
        catch (Exception ex) { AppInfo.LogError("Checking the licence", ex); }
    }

    /// <summary>
    /// Created lazily and shared by every revalidation request.
    /// </summary>
    private static DispatcherQueueTimer? _revalidateTimer;
    /// <summary>
    /// Volatile because AskAboutProblem reads it in a polling loop on sync threads while Exit sets
    /// it on the UI thread.
    /// </summary>
    private static volatile bool _exiting;
    /// <summary>
    /// Accumulates requests until the timer fires. Any request asking for the schedule check sets
    /// it.
    /// </summary>
    private static bool _checkScheduleAfterRevalidation;

    /// <summary>
    /// Runs the folder check a little later. Bursts of device and network
    /// events share one timer; each event restarts it with its own delay.
    /// </summary>
    private static void ScheduleRevalidation(TimeSpan delay, bool alsoCheckSchedule)
    {
        // Example: a network event (true) followed by a device event (false) still leaves the flag
        // true.
        _checkScheduleAfterRevalidation |= alsoCheckSchedule;
        _revalidateTimer ??= CreateRevalidationTimer();
        // Stopping and restarting resets the countdown, so the last event's delay wins. Example: a
        // network event at 0 s (8 s delay) and then a device event at 2 s (3 s delay) fire once at
        // 5 s.
        _revalidateTimer.Stop();
        _revalidateTimer.Interval = delay;
        _revalidateTimer.Start();
    }

    private static DispatcherQueueTimer CreateRevalidationTimer()
    {
        var timer = Dispatcher.CreateTimer();
        timer.IsRepeating = false;
        timer.Tick += async (_, _) =>
        {
            try
            {
                // Read and cleared before the await, so events arriving during the check set the
                // flag for the next run.
                var alsoCheckSchedule = _checkScheduleAfterRevalidation;
                _checkScheduleAfterRevalidation = false;

                await FolderAccess.RevalidateAllAsync();
                // Folders that are back let syncs that were cut off carry on
                // from where they stopped.
                await Task.Run(() => Coordinator.ResumeCutOff());

                // Let the scheduler look for due work, off the dispatcher
                // thread.
                if (alsoCheckSchedule) await Task.Run(Scheduler.CheckNow);
            }
            catch (Exception ex) { AppInfo.LogError("Checking the folders", ex); }
        };
        return timer;
    }

    private static void UpdateTrayTooltip()
    {
        int active = Monitor.ActiveSyncCount;
        // The text switches between plain, singular and counted forms: 0 → name only, 1 → "syncing
        // 1 task", 3 → "syncing 3 tasks".
        Tray.SetTooltip(active switch
        {
            0 => "One More Sync",
            1 => "One More Sync: syncing 1 task",
            _ => $"One More Sync: syncing {active} tasks",
        });
    }

    public static void SetPendingUpdate(AvailableUpdate update)
    {
        // Setting PendingUpdate directly does not raise PendingUpdateChanged. Only this method
        // raises it.
        PendingUpdate = update;
        PendingUpdateChanged?.Invoke();
    }

    public static void ShowMainWindow(AppPage? page = null)
    {
        // Nothing reopens the window once the app is exiting.
        if (_exiting) return;

        // Cancels a pending memory trim because the window is coming back.
        _trimTimer?.Stop();
        if (Window is null)
        {
            Window = new MainWindow();
            // Clearing Window lets the next call build a fresh window, and a trim follows a few
            // seconds later.
            Window.Closed += (_, _) =>
            {
                Window = null;
                ScheduleMemoryTrim();
            };
        }
        // Navigates only when a page is given. Otherwise the window keeps its current page.
        if (page is { } p) Window.Navigate(p);
        Window.BringToFront();
        // Folder access is re-checked every time the window is shown.
        FolderAccess.RevalidateAllAsync();
    }

    /// <summary>Shows a status notification.</summary>
    public static void Tell(string title, string body, string? link = null)
        => Notifications.Notify(title, body, "status", link);

    /// <summary>
    /// Work out where a toast or tray message asked One More Sync to go and do
    /// it. Unrecognised links just open the window.
    /// </summary>
    public static void OpenLink(string? link)
    {
        // Parse yields the area and, for task links, the task id.
        var (area, taskId) = NotificationLinks.Parse(link);
        switch (area)
        {
            // The when guard sends a task link without an id to the default case.
            case "task" when taskId is Guid id:
                ShowMainWindow(AppPage.Tasks);
                TasksPage.Reveal(id);
                break;
            case "problems" when taskId is Guid id:
                ShowMainWindow(AppPage.Tasks);
                TasksPage.Reveal(id);
                AppActions.ShowProblems(id);
                break;
            // The area string is handed to SettingsPage, which scrolls to that section after
            // navigation.
            case "settings" or "settings/licence" or "settings/updates":
                SettingsPage.PendingSection = area;
                ShowMainWindow(AppPage.Settings);
                SettingsPage.RevealPending();
                break;
            case "log":
                ShowMainWindow();
                AppActions.ReportProblem();
                break;
            case "tasks":
                ShowMainWindow(AppPage.Tasks);
                break;
            case "update":
                ShowMainWindow();
                // Started without waiting, so OpenLink returns at once.
                AppActions.CheckForUpdatesAsync(userInitiated: true);
                break;
            default:
                ShowMainWindow();
                break;
        }
    }

    /// <summary>
    /// Frees memory a few seconds after the window has been closed.
    /// </summary>
    private static DispatcherQueueTimer? _trimTimer;

    private static void ScheduleMemoryTrim()
    {
        // Created once and reused across window closes.
        _trimTimer ??= Dispatcher.CreateTimer();
        _trimTimer.IsRepeating = false;
        _trimTimer.Interval = TimeSpan.FromSeconds(3);
        // Removing before adding keeps exactly one OnTrim subscription, however many times the
        // window closes.
        _trimTimer.Tick -= OnTrim;
        _trimTimer.Tick += OnTrim;
        _trimTimer.Start();
    }

    private static void OnTrim(DispatcherQueueTimer sender, object args)
    {
        // The window came back while we were waiting: leave the pages and
        // thumbnails alone so reopening it stays instant.
        if (Window is not null) return;

        // A full compacting collection, then finalizers run, then a second collection frees what
        // they released. EmptyWorkingSet then trims the process's resident pages.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        GC.Collect();
        Win32.EmptyWorkingSet(Win32.GetCurrentProcess());
    }

    /// <summary>
    /// Called on sync threads and blocks that thread until the user answers, the queue refuses the
    /// work, or the app starts exiting.
    /// </summary>
    private static SyncProblemChoice AskAboutProblem(Guid taskId, string taskName, SyncProblem problem)
    {
        // While exiting, don't open question boxes: skip the item so the
        // close isn't held up.
        if (_exiting) return SyncProblemChoice.Skip;

        // With RunContinuationsAsynchronously, TrySetResult on the UI thread does not run waiting
        // continuations inline there.
        var answered = new TaskCompletionSource<SyncProblemChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        // If the dispatcher refuses the work, the item is skipped at once.
        if (!Dispatcher.TryEnqueue(() =>
            {
                // Starts as Skip, so an early return or an exception still completes the wait with
                // Skip through the finally block.
                var choice = SyncProblemChoice.Skip;
                try
                {
                    if (_exiting) return;

                    // The notification is shown only when the main window is missing or not in the
                    // foreground.
                    if (Window is null || Win32.GetForegroundWindow() != Window.Handle)
                    {
                        Notifications.Notify("Sync Needs Your Attention",
                            $"“{taskName}” couldn’t sync {Path.GetFileName(problem.Path)}. {problem.Reason} One More Sync is waiting for your answer.",
                            "sync", NotificationLinks.Task(taskId));
                    }

                    // Unknown operations fall back to the copy wording.
                    string title = problem.Operation switch
                    {
                        "Delete" => "One item couldn’t be deleted",
                        "Create folder" => "One folder couldn’t be created",
                        "Read folder" => "One folder couldn’t be read",
                        _ => "One file couldn’t be copied",
                    };
                    // Button indices map to choices, with 1 as both default and cancel, so Enter
                    // or Escape choose Skip.
                    switch (NativeDialog.Show(
                        title + " in “" + taskName + "”",
                        problem.Path + "\n\n" + problem.Reason + "\n\nTry Again after fixing it (for example, close the program that has the file open), skip this item, skip every item that has a problem, or stop this sync. Whatever you choose, files already copied stay as they are.",
                        [
                            "Try Again",
                            "Skip",
                            "Skip All",
                            "Stop Sync",
                        ],
                        defaultIndex: 1, cancelIndex: 1))
                    {
                        case 0: choice = SyncProblemChoice.TryAgain; break;
                        case 2: choice = SyncProblemChoice.SkipAll; break;
                        case 3: choice = SyncProblemChoice.StopSync; break;
                        default: choice = SyncProblemChoice.Skip; break;
                    }
                }
                catch (Exception ex)
                {
                    AppInfo.LogError("Asking about a sync problem", ex);
                }
                finally
                {
                    answered.TrySetResult(choice);
                }
            }))
            return SyncProblemChoice.Skip;

        // Poll instead of blocking without a way out: if Exit() starts while
        // we're waiting, the shutdown wins.
        while (!answered.Task.Wait(500))
        {
            // Checked every 500 ms, so a started exit frees the sync thread within half a second.
            if (_exiting) return SyncProblemChoice.Skip;
        }

        // The wait loop has ended, so the result is already set.
        return answered.Task.GetAwaiter().GetResult();
    }

    public static async void Exit()
    {
        // Re-entrancy guard: a second Exit call returns at once.
        if (_exiting) return;
        _exiting = true;

        Coordinator.BlockNewStarts = true;
        // Mark the running syncs as interrupted so they carry on at the next
        // launch.
        Coordinator.MarkActiveSyncsInterrupted();
        Coordinator.RequestStopAll();
        // Disposing the scheduler and stopping the timers keeps new work from arriving during the
        // wait.
        Scheduler.Dispose();
        _housekeepingTimer?.Stop();
        _revalidateTimer?.Stop();

        // Give running syncs up to 3 seconds to wind down.
        var deadline = Stopwatch.StartNew();
        // Awaits rather than blocks, so the UI thread keeps pumping while syncs finish. At most
        // about 3 seconds.
        while (Coordinator.HasRunningWork && deadline.Elapsed < TimeSpan.FromSeconds(3))
            await Task.Delay(50);

        // Tray and notifications are torn down only after the wait, so they stay usable while
        // syncs wind down.
        Tray.Dispose();
        Notifications.Dispose();
        try { Window?.Close(); } catch (Exception) { /* already closed: shutdown continues below */ }
        Application.Current.Exit();
    }
}
