/*
 * Shows the engine's and the app's notices as Windows toasts under this build's identity. A toast
 * with a link opens it through the app's protocol scheme, which AppIdentity registers and
 * App.Handle reads back. Toasts are grouped by kind in the action centre.
 */
using System.Security;
using OneMoreSync.Core;
using OneMoreSync.Core.Sync;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace OneMoreSync.App.Services;

internal sealed class NotificationService : INotifier, IDisposable
{
    private ToastNotifier? _notifier;

    /// <summary>Registers the app's identity and link scheme, then opens the toast channel.</summary>
    public void Register()
    {
        AppIdentity.Register();
        try { _notifier = ToastNotificationManager.CreateToastNotifier(AppIdentity.Id); }
        catch (Exception ex) { AppInfo.LogError("Opening notifications", ex); }
    }

    public void Notify(string title, string body, string? kind = null, string? link = null)
    {
        if (_notifier is null) return;
        try
        {
            var launch = link is null ? "" : $" activationType=\"protocol\" launch=\"{SecurityElement.Escape(AppIdentity.Scheme + ":" + link)}\"";
            var xml = new XmlDocument();
            xml.LoadXml($"<toast{launch}><visual><binding template=\"ToastGeneric\">" +
                $"<text>{SecurityElement.Escape(DemoPaths.ShownInText(title))}</text>" +
                $"<text>{SecurityElement.Escape(DemoPaths.ShownInText(body))}</text>" +
                "</binding></visual></toast>");
            var toast = new ToastNotification(xml);
            if (kind is not null) toast.Group = kind;
            _notifier.Show(toast);
        }
        catch (Exception ex) { AppInfo.LogError("Showing a notification", ex); }
    }

    public void Dispose() => _notifier = null;
}
