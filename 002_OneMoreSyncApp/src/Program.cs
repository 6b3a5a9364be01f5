/*
 * Sets up the runtime and COM wrappers, then allows one instance per settings registry root. A
 * later launch redirects its activation to the first instance and exits. The first instance logs
 * fatal errors and starts WinUI on a dispatcher-backed context.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using OneMoreSync.App.Services;
using OneMoreSync.Core;
using OneMoreSync.Core.Storage;
using System.Security.Cryptography;
using System.Text;

namespace OneMoreSync.App;

public static class Program
{
    [global::System.STAThread]
    private static int Main(string[] args)
    {
        // Tell the Windows App Runtime where to find the framework runtime
        // packages: the application's own directory.
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);

        WinRT.ComWrappersSupport.InitializeComWrappers();
        AppIdentity.ApplyToProcess();

        // Single instance per registry root. A second launch hands itself
        // off to the running one.
        var rootKey = new AppRegistry().RootPath.ToUpperInvariant();
        // Only the first 8 hash bytes are kept, giving a fixed 16-hex-character key; upper-casing
        // makes roots differing only in case share an instance.
        var key = "OneMoreSync-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rootKey)).AsSpan(0, 8));
        var instance = AppInstance.FindOrRegisterForKey(key);
        if (!instance.IsCurrent)
        {
            // Running on a threadpool thread, not on a UI message loop, so
            // the bounded synchronous wait cannot deadlock.
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // The inner wait stops after ten seconds, and the process returns 0 whether or not the
            // redirect completed.
            Task.Run(() => instance.RedirectActivationToAsync(activation).AsTask().Wait(TimeSpan.FromSeconds(10))).Wait();
            return 0;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) => AppInfo.LogError("Fatal", e.ExceptionObject as Exception);
        Application.Start(p =>
        {
            try
            {
                // Installed before App is constructed, so its awaits resume on the UI thread.
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                _ = new App(instance);
            }
            catch (Exception ex)
            {
                AppInfo.LogError("Application start", ex);
                // Rethrowing after logging lets the startup failure still propagate.
                throw;
            }
        });
        return 0;
    }
}
