/*
 * Sets up the WinUI application for a given app instance and routes launch and activation
 * arguments to actions. The constructor logs unhandled UI and unobserved task exceptions and keeps
 * the dispatcher running until an explicit shutdown. OnLaunched initializes the host, then handles
 * the current activation. Later activations are queued onto the host dispatcher. Handle acts on
 * the first match among quit, sync all, open link, stay hidden and show window.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using OneMoreSync.App.Services;
using OneMoreSync.Core;

namespace OneMoreSync.App;

public partial class App : Application
{
    private readonly AppInstance _instance;

    public App(AppInstance instance)
    {
        _instance = instance;
        InitializeComponent();
        // Closing the last window therefore does not end the process, so the tray app keeps
        // running until AppHost.Exit.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        UnhandledException += (_, e) =>
        {
            AppInfo.LogError($"Unhandled: {e.Message}", e.Exception);
            // Marking the exception handled keeps the app running after it is logged.
            e.Handled = true;
        };
        TaskScheduler.UnobservedTaskException +=
            (_, e) => { AppInfo.LogError("Background task", e.Exception); e.SetObserved(); };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            AppHost.Initialize();
        }
        catch (Exception ex)
        {
            AppInfo.LogError("Startup", ex);
            // Rethrowing after logging lets a failed initialization still end startup.
            throw;
        }

        // Honour the activation (protocol link, --open=, --quit …) whether this is
        // the first instance or a redirect from a launched one.
        _instance.Activated += (_, activation) =>
            AppHost.Dispatcher.TryEnqueue(() => Handle(activation, true));
        // This first call is not redirected, so an empty argument string falls back to the process
        // command line.
        Handle(_instance.GetActivatedEventArgs(), false);
    }

    /// <summary>Acts on startup flags and activation arguments (protocol link, --open=…).</summary>
    private static void Handle(AppActivationArguments activation, bool redirected)
    {
        string commandLine = "";
        if (activation.Kind == ExtendedActivationKind.Launch &&
            activation.Data is Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launch)
            commandLine = launch.Arguments ?? "";

        // Invoked with no arguments at all (double-click, taskbar, Start menu):
        // resolve the command line ourselves.
        if (!redirected && commandLine.Length == 0)
            commandLine = Environment.CommandLine;

        // The match is a plain substring test, so a flag counts anywhere in the text, including
        // inside a link.
        bool Switch(string argument) =>
            commandLine.Contains(argument, StringComparison.OrdinalIgnoreCase);
        string? Argument(string name)
        {
            int i = commandLine.IndexOf(name, StringComparison.OrdinalIgnoreCase);
            // The value runs to the first space or quote, so "--open=abc def" yields "abc"; a
            // quoted value runs to its closing quote. A name with no value counts as absent.
            if (i < 0) return null;
            var rest = commandLine[(i + name.Length)..];
            var value = rest.StartsWith('"') ? rest[1..].Split('"')[0] : rest.Split([' ', '"'])[0];
            return value.Length == 0 ? null : value;
        }

        if (Switch("--quit"))
        {
            AppHost.Exit();
            return;
        }

        if (Switch("--sync-all"))
        {
            AppActions.SyncAll();
            return;
        }

        // An explicit --open= value takes precedence over a link found by LinkIn.
        string? link = Argument("--open=") ?? AppIdentity.LinkIn(commandLine);
        if (link is not null)
        {
            AppActions.Later(() => AppHost.OpenLink(link));
            return;
        }

        // --background starts the tray process without opening the window;
        // plain launches open the main window like any app.
        if (Switch("--background") && !redirected)
            return;
        // A redirected activation with --background reaches this line and shows the window. A null
        // page leaves the page choice to ShowMainWindow.
        AppHost.ShowMainWindow(Switch("--settings") ? AppPage.Settings : null);
    }
}
