/*
 * Mirrors the stored settings, the startup registration, the update status and the licence state
 * into the page's controls, and writes each user change straight back to AppHost.Settings or the
 * matching service. OnLoaded fills every control while _loading is true, so handlers that test
 * _loading skip those loaded values. It then subscribes to the update and licence status events,
 * and OnUnloaded removes them again. Those events queue ShowUpdateStatus or ShowLicense on the
 * page's DispatcherQueue before anything is redrawn. A static reference to the live page lets
 * other code ask it to scroll to the section named in PendingSection.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OneMoreSync.App.Services;
using OneMoreSync.Core;
using OneMoreSync.Core.Licensing;
using OneMoreSync.Core.Storage;

namespace OneMoreSync.App.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// True while the code itself sets controls, so handlers leave the settings alone. It starts
    /// true so that toggle events raised before OnLoaded has filled the controls are ignored.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Makes a page that loads more than once add each event handler only once, and makes an unload
    /// with nothing subscribed remove nothing.
    /// </summary>
    private bool _subscribed;

    // The settings page that is showing, so the section to jump to can be sent to it.
    private static SettingsPage? _current;

    /// <summary>Where to jump to straight after the page opens — "settings/licence" or "settings/updates".</summary>
    public static string? PendingSection { get; set; }

    /// <summary>
    /// Jump to <see cref="PendingSection"/> right now, if this settings page is showing.
    /// </summary>
    public static void RevealPending() => _current?.Reveal();

    private void Reveal()
    {
        // PendingSection is cleared before it is matched, so each request scrolls at most once,
        // whether it comes through RevealPending or through the queued call from OnLoaded.
        string? section = PendingSection;
        PendingSection = null;

        // Only the two known section names map to a header; null or any other value leaves the
        // page where it is.
        FrameworkElement? target = section switch
        {
            "settings/licence" => LicenceHeader,
            "settings/updates" => UpdatesHeader,
            _ => null,
        };

        if (target is null) return;

        // A ratio of 0 aligns the header with the top of the visible area instead of just anywhere
        // in view.
        target.StartBringIntoView(new BringIntoViewOptions()
        {
            VerticalAlignmentRatio = 0,
            AnimationDesired = true,
        });

        // Coming here for the licence puts the cursor in the key box, when there is a key to enter.
        if (section == "settings/licence" && KeyRow.Visibility == Visibility.Visible && KeyBox.IsEnabled)
            KeyBox.Focus(FocusState.Programmatic);
    }

    public SettingsPage()
    {
        InitializeComponent();

        // Checked once, when the page is constructed; HideDemoSections is then added before
        // OnLoaded and runs on each Loaded.
        if (DemoPaths.Active)
            Loaded += HideDemoSections;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Set on load rather than in the constructor, so it only points at a page that is in the
        // visual tree.
        _current = this;

        // The page's layout isn't settled when Loaded goes up, so the jump is asked for again once it has.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, Reveal);

        // Set before any of the toggles are filled in, so the handlers, which check _loading, don't write back
        // the values being loaded.
        _loading = true;
        AppSettings settings = AppHost.Settings;
        StartupSwitch.IsOn = StartupRegistration.IsEnabled;
        KeepRunningSwitch.IsOn = settings.KeepRunningInNotificationArea;
        MinimizeToTraySwitch.IsOn = settings.MinimizeToNotificationArea;
        // Relies on AppTheme's numeric values following the item order: system setting, light,
        // dark.
        ThemeBox.SelectedIndex = (int)settings.Theme;
        HiddenSwitch.IsOn = settings.SyncHiddenFilesEnabled;
        CrcSwitch.IsOn = settings.CrcVerificationEnabled;
        AutoUpdateSwitch.IsOn = settings.AutomaticUpdateChecks;
        AboutTitle.Text = "One More Sync " + AppInfo.DisplayVersion;
        AboutDetail.Text = AppInfo.Copyright;
        _loading = false;

        if (!_subscribed)
        {
            _subscribed = true;
            AppActions.UpdateStatusChanged += OnUpdateStatusChanged;
            AppHost.License.StatusChanged += OnLicenseChanged;
        }

        // A page that was left while a check was mid-way still shows what has happened since: the result of a check runs on
        // and is there to come back to.
        ShowUpdateStatus();
        ShowLicense();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Cleared only while it still refers to this page, so a newer page that loaded before this
        // one unloaded keeps its reference.
        if (_current == this)
            _current = null;

        if (!_subscribed)
            return;

        _subscribed = false;
        AppActions.UpdateStatusChanged -= OnUpdateStatusChanged;
        AppHost.License.StatusChanged -= OnLicenseChanged;
    }

    private void OnStartupToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;

        if (!StartupRegistration.SetEnabled(StartupSwitch.IsOn))
        {
            AppActions.Later(() => NativeDialog.Inform(
                "Couldn’t change the startup setting",
                "Windows didn’t allow One More Sync to change its startup entry."));
        }

        // The switch is re-read from StartupRegistration.IsEnabled after every attempt, so a
        // failed change flips it back to the real state; _loading stops that flip from calling
        // this handler again.
        _loading = true;
        StartupSwitch.IsOn = StartupRegistration.IsEnabled;
        _loading = false;
    }

    private void OnMinimizeToTrayToggled(object sender, RoutedEventArgs e)
    {
        if (!_loading) AppHost.Settings.MinimizeToNotificationArea = MinimizeToTraySwitch.IsOn;
    }

    private void OnKeepRunningToggled(object sender, RoutedEventArgs e)
    {
        if (!_loading) AppHost.Settings.KeepRunningInNotificationArea = KeepRunningSwitch.IsOn;
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        // -1, which the ComboBox reports when nothing is selected, and any index past the three
        // items never reach the cast.
        if (_loading || ThemeBox.SelectedIndex < 0 || ThemeBox.SelectedIndex > 2) return;

        AppTheme theme = (AppTheme)ThemeBox.SelectedIndex;
        AppHost.Settings.Theme = theme;
        // The theme is applied to the window at once; with no window only the setting is stored.
        AppHost.Window?.ApplyTheme(theme);
    }

    private void OnHiddenToggled(object sender, RoutedEventArgs e)
    {
        if (!_loading) AppHost.Settings.SyncHiddenFilesEnabled = HiddenSwitch.IsOn;
    }

    private void OnCrcToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;

        AppHost.Settings.CrcVerificationEnabled = CrcSwitch.IsOn;

        // Show the warning only after the toggle has drawn its turned-on state.
        if (CrcSwitch.IsOn)
        {
            AppActions.Later(() => NativeDialog.Inform(
                "CRC verification can slow down syncs",
                "One More Sync will read files in both folders and compute CRC32 checksums before copying. This detects changes more accurately, but full-folder syncs may take longer.\n\nSwitch it on for each task that should use it with the CRC button in the task list."));
        }
    }

    private void OnCreateBackup(object sender, RoutedEventArgs e)
    {
        // Backup needs the main window, so the click does nothing when AppHost.Window is null.
        if (AppHost.Window is { } window) BackupActions.CreateBackupAsync(window);
    }

    private void OnRestoreBackup(object sender, RoutedEventArgs e)
    {
        if (AppHost.Window is { } window) BackupActions.RestoreBackupAsync(window);
    }

    private void OnAutoUpdateToggled(object sender, RoutedEventArgs e)
    {
        if (!_loading) AppHost.Settings.AutomaticUpdateChecks = AutoUpdateSwitch.IsOn;
    }

    /// <summary>
    /// The outcome is not shown here; it comes back through UpdateStatusChanged and
    /// ShowUpdateStatus.
    /// </summary>
    private void OnCheckForUpdates(object sender, RoutedEventArgs e)
        => AppActions.CheckForUpdatesAsync(true);

    private void OnUpdateStatusChanged()
        => DispatcherQueue.TryEnqueue(ShowUpdateStatus);

    private void ShowUpdateStatus()
    {
        string status = AppActions.UpdateStatusText;
        // An empty status text falls back to the version plus the last check time in the short
        // local format, or to "Not checked yet." when no check time is stored.
        if (status.Length == 0)
        {
            status = AppHost.Settings.LastUpdateCheck is { } when
                ? $"Version {AppInfo.DisplayVersion}. Last checked {when.LocalDateTime:g}."
                : $"Version {AppInfo.DisplayVersion}. Not checked yet.";
        }

        UpdateStatusText.Text = status;
    }

    // Marshalled back to the UI thread before anything is shown.
    private void OnLicenseChanged()
        => DispatcherQueue.TryEnqueue(ShowLicense);

    private void ShowLicense()
    {
        LicenseStatus status = AppHost.License.Status;
        // Licensed and ActivationRequired both count as holding a licence: the key row and Buy are hidden
        // and Release is shown.
        bool active = status.State == LicenseState.Licensed || status.State == LicenseState.ActivationRequired;

        switch (status.State)
        {
            case LicenseState.Licensed:
                LicenseTitle.Text = "Licensed to " + status.Licensee;
                // A provisional enrolment names the days left to go online, with "day" only for
                // exactly 1, so 3 gives "within 3 days". Otherwise the last check-in date is added
                // when there is one, and nothing when there isn't.
                LicenseDetail.Text = "Licence ID " + status.LicenceId
                    + (status.Provisional ? $" · this PC isn’t activated yet. Connect it to the internet once within {status.ProvisionalDaysLeft} day{(status.ProvisionalDaysLeft == 1 ? "" : "s")}." : status.CheckedIn is { } checkedIn ? $" · last checked {checkedIn.LocalDateTime:d}" : "");
                break;

            case LicenseState.ActivationRequired:
                LicenseTitle.Text = "Connect once to activate";
                LicenseDetail.Text = "Connect this PC to the internet once to activate your licence. After that, One More Sync works offline."
                    + TrialDaysNote(status.TrialDaysLeft) + $" Licensed to {status.Licensee}, licence ID {status.LicenceId}.";
                break;

            case LicenseState.Trial:
                LicenseTitle.Text = $"Trial: {status.TrialDaysLeft} day{(status.TrialDaysLeft == 1 ? "" : "s")} left";
                LicenseDetail.Text = "Everything works during the trial. Enter your licence key to keep syncing afterwards.";
                break;

            case LicenseState.Revoked:
                LicenseTitle.Text = "The licence was withdrawn";
                LicenseDetail.Text = "Syncing is switched off. Your sync tasks are kept. Enter a licence key to keep syncing.";
                break;

            // Any state not matched above ends up here.
            default:
                LicenseTitle.Text = "The 14-day trial has ended";
                LicenseDetail.Text = "Enter your licence key to keep syncing. Your sync tasks are kept.";
                break;
        }

        KeyRow.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        BuyButton.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        // Follows Provisional alone, independent of which case the switch took.
        VerifyLicenseButton.Visibility = status.Provisional ? Visibility.Visible : Visibility.Collapsed;
        ReleaseButton.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        UpdateActivationButton();
    }

    /// <summary>A note on how much of the trial is left while this PC still has to be activated.</summary>
    internal static string TrialDaysNote(int days)
        => days > 0 ? $" Syncing carries on for the {days} trial day{(days == 1 ? "" : "s")} left." : " Until then, nothing is synced.";

    private async void OnVerifyLicense(object sender, RoutedEventArgs e)
    {
        // Re-enabled in finally even when the attempt throws; the licence view is redrawn only
        // after a normal return.
        VerifyLicenseButton.IsEnabled = false;
        try
        {
            await AppActions.TryActivationAgainAsync();
        }
        finally
        {
            VerifyLicenseButton.IsEnabled = true;
        }

        ShowLicense();
    }

    private void OnKeyChanged(object sender, TextChangedEventArgs e) => UpdateActivationButton();

    private void UpdateActivationButton()
    {
        // Returns early if any of the three controls doesn't exist yet, as can happen when an
        // event fires while the XAML is still loading.
        if (ActivateButton is null || ActivateProgress is null || KeyBox is null) return;
        // Enabled only when no activation is running and the key has at least one non-whitespace
        // character, so "   " keeps it off.
        ActivateButton.IsEnabled = !ActivateProgress.IsActive && KeyBox.Text.Any(c => !char.IsWhiteSpace(c));
    }

    private void OnKeyBoxKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Enter activates only when the button itself would; marking the event handled keeps the
        // key from going on to the TextBox.
        if (e.Key != Windows.System.VirtualKey.Enter || !ActivateButton.IsEnabled) return;
        e.Handled = true;
        OnActivate(sender, e);
    }

    private void SetBusy(bool busy)
    {
        // IsActive is set before UpdateActivationButton runs, so the button reads the new busy
        // state. The label is hidden by opacity rather than collapsed, so the button keeps its
        // width while the ring shows.
        ActivateProgress.IsActive = busy;
        ActivateProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ActivateText.Opacity = busy ? 0 : 1;
        UpdateActivationButton();
        KeyBox.IsEnabled = !busy;
        ReleaseButton.IsEnabled = !busy;
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        LicenseActionResult result;
        SetBusy(true);
        try
        {
            result = await AppHost.License.EnterKeyAsync(KeyBox.Text);
        }
        catch (Exception ex)
        {
            AppInfo.LogError("Entering a licence key", ex);
            // Any exception becomes a failed result with a general message, so the dialog below
            // still appears; the error is logged first.
            result = new(false, "Something went wrong. Try again, or ask our support.", false);
        }
        finally
        {
            SetBusy(false);
        }

        // The key is cleared only on success, so a rejected key stays in the box to be corrected.
        if (result.Success) KeyBox.Text = "";
        ShowLicense();

        // Success is announced through AppHost.Tell with the licence section as its target;
        // failure opens a dialog, deferred like the other dialogs on this page.
        if (result.Success)
            AppHost.Tell("One More Sync Is Licensed", result.Message, "settings/licence");
        else
            AppActions.Later(() => NativeDialog.Inform("The licence key wasn’t accepted", result.Message));
    }

    private void OnRelease(object sender, RoutedEventArgs e)
        => AppActions.Later(Release);

    private async void Release()
    {
        // Uses the same busy handling as activation: the key box, Release and Activate stay locked
        // until the release finishes, then the licence view is redrawn.
        SetBusy(true);
        try
        {
            await AppActions.ReleaseThisPcAsync();
        }
        finally
        {
            SetBusy(false);
        }

        ShowLicense();
    }

    private void OnBuy(object sender, RoutedEventArgs e)
        => AppActions.OpenLink("https://wellatec.com/software/windows/one-more-sync/");

    private void OnHelp(object sender, RoutedEventArgs e)
        => AppActions.OpenLink("https://wellatec.com/kb/one-more-sync/");

    private void OnAbout(object sender, RoutedEventArgs e)
        => AppHost.Window?.ShowAbout();

    // In demo mode the updates section and everything after it on the page is hidden.
    private void HideDemoSections(object sender, RoutedEventArgs e)
    {
        // Collapses UpdatesHeader and every later child of the panel that directly holds it, so
        // the licence and about sections go as well; without a Panel parent nothing is hidden.
        if (VisualTreeHelper.GetParent(UpdatesHeader) is not Panel panel) return;

        for (int i = panel.Children.IndexOf(UpdatesHeader); i >= 0 && i < panel.Children.Count; i++)
            panel.Children[i].Visibility = Visibility.Collapsed;
    }
}
