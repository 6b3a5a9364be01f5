/*
 * The actions that the window, the pages, the tray menu and notification links share: syncing,
 * pausing and deleting tasks, quitting, opening web pages and the log, the update check and the
 * licence actions. Each ends in the engine call it stands for and tells the user how it went.
 */
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using OneMoreSync.Core;
using OneMoreSync.Core.Licensing;
using OneMoreSync.Core.Models;
using OneMoreSync.Core.Sync;

namespace OneMoreSync.App.Services;

internal static class AppActions
{
    /// <summary>Raised when <see cref="UpdateStatusText"/> changes, from any thread.</summary>
    public static event Action? UpdateStatusChanged;

    /// <summary>What the last update check found; empty when there is nothing to add to the version line.</summary>
    public static string UpdateStatusText { get; private set; } = "";

    private static bool _checkingForUpdates;

    /// <summary>Runs the action once the current input has been handled.</summary>
    public static void Later(Action action) => AppHost.Dispatcher.TryEnqueue(DispatcherQueuePriority.Low, action.Invoke);

    public static bool AllPaused(IReadOnlyList<SyncTask> tasks) => tasks.Count > 0 && tasks.All(t => t.IsPaused);

    public static void SetAllPaused(bool paused)
    {
        // Tasks already in that state are left alone, so the store is written only for real changes.
        foreach (var task in AppHost.Store.All().Where(t => t.IsPaused != paused))
            AppHost.Store.Update(task.Id, t => t.IsPaused = paused);
    }

    public static void TogglePause(Guid id) => AppHost.Store.Update(id, t => t.IsPaused = !t.IsPaused);

    public static bool IsSyncing(SyncTask task) => AppHost.Coordinator.IsInFlight(task.Id);

    public static void SyncAll()
    {
        if (!AppHost.License.CanContinueSyncing) AppHost.TellSyncingIsOff();
        else _ = AppHost.Coordinator.SyncAllAsync();
    }

    public static void ConfirmAndSync(Guid id)
    {
        if (AppHost.Store.Get(id) is not { } task) return;
        if (!NativeDialog.Confirm("Sync “" + task.DisplayName + "” now?", SyncCoordinator.SyncNowExplanation(task), "Sync Now"))
            return;
        switch (AppHost.Coordinator.Sync(id))
        {
            case SyncDispatchResult.Queued:
                AppHost.Tell("Sync Queued", "“" + task.DisplayName + "” is already syncing. It syncs again as soon as this run ends.", NotificationLinks.Task(id));
                break;
            case SyncDispatchResult.BlockedByLicense:
                AppHost.TellSyncingIsOff();
                break;
            case SyncDispatchResult.BlockedByValidation:
                NativeDialog.Inform("“" + task.DisplayName + "” can’t sync",
                    TaskValidation.Problem(task.FolderAPath, task.FolderBPath) ?? "Check that both folders are set and can be reached.");
                break;
        }
    }

    public static void ConfirmAndDelete(Guid id)
    {
        if (AppHost.Store.Get(id) is not { } task) return;
        if (NativeDialog.Confirm("Delete “" + task.DisplayName + "”?",
                "The sync task is removed. The files in its folders stay as they are.", "Delete"))
            AppHost.Coordinator.DeleteTask(id, AppHost.Availability);
    }

    public static void ShowProblems(Guid id)
    {
        var problems = AppHost.Coordinator.LastProblems(id);
        var name = AppHost.Store.Get(id)?.DisplayName ?? "this task";
        NativeDialog.Inform(problems.Count == 0 ? "No problems in the last sync" : $"Problems in the last sync of “{name}”",
            string.Join("\n\n", problems.Select(p => $"{p.Operation}: {p.Path}\n{p.Reason}")));
    }

    public static void OpenLink(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { AppInfo.LogError("Opening " + url, ex); }
    }

    /// <summary>Shows the log file in Explorer and opens the support page, where it can be sent.</summary>
    public static void ReportProblem()
    {
        if (!NativeDialog.Confirm("Report a problem",
                "The log file will be shown in File Explorer and the support page will open. Attach the log to your message.", "Continue"))
            return;
        var log = Path.Combine(AppInfo.DataDirectory, "log.txt");
        if (File.Exists(log)) OpenExplorer($"/select,\"{log}\"");
        OpenLink("https://www.vendor.example/support/");
    }

    private static void OpenExplorer(string arguments)
    {
        try { Process.Start("explorer.exe", arguments).Dispose(); }
        catch (Exception ex) { AppInfo.LogError("Opening File Explorer", ex); }
    }

    private static void SetUpdateStatus(string text)
    {
        UpdateStatusText = text;
        UpdateStatusChanged?.Invoke();
    }

    public static async Task CheckForUpdatesAsync(bool userInitiated)
    {
        if (_checkingForUpdates) return;
        _checkingForUpdates = true;
        try
        {
            SetUpdateStatus("Checking for updates…");
            var result = await AppHost.Updates.CheckAsync();
            if (result.Error is { } error)
            {
                SetUpdateStatus(error);
                if (userInitiated) NativeDialog.Inform("Couldn’t check for updates", error);
                return;
            }
            if (result.Update is not { } update)
            {
                SetUpdateStatus("");
                if (userInitiated) AppHost.Tell("One More Sync Is Up to Date", $"Version {AppInfo.DisplayVersion} is the latest version.");
                return;
            }

            var version = update.Version.ToString(3);
            SetUpdateStatus($"Version {version} is available.");
            if (!userInitiated)
            {
                AppHost.Notifications.Notify("An Update Is Available",
                    $"One More Sync {version} is ready to install.", "update", "update");
                return;
            }
            if (!NativeDialog.Confirm($"Install One More Sync {version}?",
                    update.Notes + "\n\nOne More Sync closes while the update is installed and starts again afterwards.", "Install", "Later"))
                return;

            SetUpdateStatus("Downloading the update…");
            var staged = await AppHost.Updates.DownloadAndStageAsync(update);
            AppHost.SetPendingUpdate(update);
            // The updater comes inside the package; it waits for this process to end, copies the
            // staged files over this copy and starts it again.
            Process.Start(new ProcessStartInfo(Path.Combine(staged, "OneMoreSync.Updater.exe"))
            {
                ArgumentList = { AppContext.BaseDirectory, Environment.ProcessId.ToString() },
                UseShellExecute = false,
            });
            AppHost.Exit();
        }
        catch (Exception ex)
        {
            AppInfo.LogError("Checking for updates", ex);
            SetUpdateStatus("The update couldn’t be installed. Try again later.");
            if (userInitiated) NativeDialog.Inform("The update couldn’t be installed", "Try again later.");
        }
        finally { _checkingForUpdates = false; }
    }

    public static async Task TryActivationAgainAsync()
    {
        await AppHost.License.CheckInNowAsync();
        if (AppHost.License.Status.State == LicenseState.ActivationRequired)
            NativeDialog.Inform("This PC isn’t activated yet",
                "One More Sync couldn’t reach wellatec.com. Check the internet connection and try again.");
    }

    public static async Task ReleaseThisPcAsync()
    {
        if (!NativeDialog.Confirm("Release this PC?",
                "The licence is removed from this PC, so it can be used on another one.", "Release"))
            return;
        var result = await AppHost.License.ReleaseAsync();
        if (result.Success) AppHost.Tell("This PC Was Released", result.Message.Length > 0 ? result.Message : "The licence can now be used on another PC.", "settings/licence");
        else NativeDialog.Inform("This PC couldn’t be released", result.Message);
    }

    public static IReadOnlyList<TrayIcon.MenuItem> BuildTrayMenu()
    {
        var paused = AllPaused(AppHost.Store.All());
        return
        [
            new("Open One More Sync", () => AppHost.ShowMainWindow()),
            new("New Sync Task", () =>
            {
                AppHost.ShowMainWindow(AppPage.Tasks);
                AppHost.Window?.RequestNewTask();
            }),
            new("Sync All", SyncAll),
            new(paused ? "Resume All Sync Tasks" : "Pause All Sync Tasks", AppHost.Store.Count > 0 ? () => SetAllPaused(!paused) : null),
            new(""),
            new("Settings", () => AppHost.ShowMainWindow(AppPage.Settings)),
            new("Check for Updates", () => _ = CheckForUpdatesAsync(userInitiated: true)),
            new(""),
            new("Quit", RequestQuit),
        ];
    }

    /// <summary>Quits, after asking when a sync is still running.</summary>
    public static void RequestQuit()
    {
        if (AppHost.Coordinator.HasRunningWork && !NativeDialog.Confirm("Quit while syncing?",
                "The running syncs stop now and carry on where they left off when One More Sync starts again.", "Quit"))
            return;
        AppHost.Exit();
    }
}
