/*
 * Fills the about dialog once, when it is built, from app info, a greeting helper and the current
 * licence status, and leaves clicks to app-wide actions. The licence ID and the release button
 * appear only in the Licensed and ActivationRequired states. Each link button keeps its address in Tag,
 * and both its tooltip and the shared click handler read it from there. The logo is chosen when
 * the dialog loads and again each time its effective theme changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using OneMoreSync.App.Services;
using OneMoreSync.Core;
using OneMoreSync.Core.Licensing;

namespace OneMoreSync.App.Dialogs;

public sealed partial class AboutDialog : ContentDialog
{
    public AboutDialog()
    {
        InitializeComponent();

        VersionText.Text = $"Version {AppInfo.DisplayVersion} ({AppInfo.Architecture})";
        GreetingText.Text = AboutGreeting.Hello(now: DateTime.Now, firstName: AboutGreeting.FirstName);
        ThanksText.Text = AboutGreeting.Thanks;
        CopyrightText.Text = AppInfo.Copyright;

        // License status.
        var status = AppHost.License.Status;
        // Offline grace counts as licensed here, so the ID and the release button show even though
        // the text asks the user to connect.
        bool licensed = status.State is LicenseState.Licensed or LicenseState.ActivationRequired;
        // Any state not named below gets the trial-ended text. The trial count is pluralised, so 1
        // gives "1 day left" and 0 gives "0 days left".
        LicenseText.Text = status.State switch
        {
            LicenseState.Licensed => $"Licensed to {status.Licensee}",
            LicenseState.Trial => $"Trial: {status.TrialDaysLeft} day{(status.TrialDaysLeft == 1 ? "" : "s")} left",
            LicenseState.Revoked => "The licence was withdrawn",
            LicenseState.ActivationRequired => "Connect once to activate",
            _ => "The 14-day trial has ended",
        };
        // Cleared when not licensed, so no stale or design-time text remains behind the collapsed
        // block.
        LicenceIdText.Text = licensed ? "Licence ID " + status.LicenceId : "";
        LicenceIdText.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        ReleaseButton.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;

        // The addresses live in Tag, in one place, rather than as NavigateUri: the buttons are ours,
        // not the browser’s, so nothing can open until our own handler says so.
        CompanyLink.Tag = "https://vendor.example/";
        WebsiteLink.Tag = "https://vendor.example/software/windows/one-more-sync/";
        HelpLink.Tag = "https://vendor.example/kb/one-more-sync/";
        SupportLink.Tag = "https://vendor.example/support/";
        PrivacyLink.Tag = "https://vendor.example/legal/software/one-more-sync/privacy/";
        LicenceLink.Tag = "https://vendor.example/legal/software/one-more-sync/license/";
        ImprintLink.Tag = "https://vendor.example/legal/imprint/";
        AccessibilityLink.Tag = "https://vendor.example/legal/accessibility/";
        foreach (var link in new[] { CompanyLink, WebsiteLink, HelpLink, SupportLink, PrivacyLink,
                                     LicenceLink, ImprintLink, AccessibilityLink })
        {
            // The tooltip shows the same Tag string the click handler opens. The cast relies on
            // every Tag being set just above.
            ToolTipService.SetToolTip(link, (string)link.Tag!);
        }

        // Loaded covers the first display and ActualThemeChanged covers later switches, so the
        // logo follows the theme while the dialog stays open.
        Loaded += (_, _) => SetLogo();
        ActualThemeChanged += (_, _) => SetLogo();
    }

    /// <summary>
    /// Picks the logo that contrasts with the theme the dialog is showing in, rather than the
    /// system one, since the two can differ: a light window under a dark system wants the black mark.
    /// </summary>
    private void SetLogo()
    {
        // Any theme other than Dark, including the default, gets the light-background file.
        var file = ActualTheme == ElementTheme.Dark ? "CompanyLogo-dark.png" : "CompanyLogo.png";
        CompanyLogo.Source = new BitmapImage(new Uri("ms-appx:///Assets/" + file));
    }

    // Releasing goes through our own ReleaseThisPcAsync instead of opening a web page, so there is
    // no browser back and forth and the licence state in the app follows at once.
    private void OnRelease(object sender, RoutedEventArgs e)
    {
        // The dialog closes first, and the release is handed to AppActions.Later rather than
        // awaited in this void handler.
        Hide();
        AppActions.Later(() => AppActions.ReleaseThisPcAsync());
    }

    private void OnLink(object sender, RoutedEventArgs e)
    {
        // The pattern match skips any sender without a string Tag, so such a button does nothing.
        if (sender is FrameworkElement { Tag: string url })
        {
            AppActions.OpenLink(url);
        }
    }
}
