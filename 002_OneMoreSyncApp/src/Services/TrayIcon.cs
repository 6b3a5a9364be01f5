/*
 * The notification-area icon. Create makes a hidden top-level window that receives the icon's
 * clicks and the broadcasts the app reacts to (resume from sleep, device changes, the end of the
 * session, Explorer restarting). The menu is built anew from MenuProvider each time it opens.
 */
using System.Runtime.InteropServices;
using OneMoreSync.App.Interop;
using OneMoreSync.Core;
using OneMoreSync.Core.Storage;

namespace OneMoreSync.App.Services;

internal sealed unsafe class TrayIcon : IDisposable
{
    /// <summary>One line of the tray menu. Empty text is a separator; no action greys it out.</summary>
    public sealed record MenuItem(string Text, Action? Click = null);

    private const uint CallbackMessage = Win32.WM_APP + 1;
    private static readonly uint TaskbarCreated = Win32.RegisterWindowMessageW("TaskbarCreated");

    /// <summary>Kept in a field so the garbage collector never frees the window procedure.</summary>
    private readonly Win32.WndProc _wndProc;
    private nint _hwnd;
    private nint _icon;
    private string _tooltip = "One More Sync";

    public TrayIcon() => _wndProc = OnMessage;

    public Func<IReadOnlyList<MenuItem>>? MenuProvider { get; set; }
    public event Action? Activated;
    public event Action? ResumedFromSleep;
    public event Action? DevicesChanged;
    public event Action? SessionEnding;

    /// <summary>True once the shell has accepted the icon.</summary>
    public bool IsShown { get; private set; }

    public void Create()
    {
        const string className = "OneMoreSyncTray";
        var instance = Win32.GetModuleHandleW(null);
        fixed (char* name = className)
        {
            var windowClass = new Win32.WNDCLASSW
            {
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                hInstance = instance,
                lpszClassName = name,
            };
            Win32.RegisterClassW(&windowClass);
        }
        // A hidden top-level window rather than a message-only one, so broadcasts reach it.
        _hwnd = Win32.CreateWindowExW(0, className, "One More Sync", 0, 0, 0, 0, 0, 0, 0, instance, 0);
        _icon = Win32.LoadAppIcon(Win32.GetSystemMetrics(Win32.SM_CXSMICON));
        EnsureShown();
    }

    /// <summary>Adds the icon to the notification area unless it is already there.</summary>
    public void EnsureShown()
    {
        if (IsShown || _hwnd == 0) return;
        var data = Data(Win32.NIF_MESSAGE | Win32.NIF_ICON | Win32.NIF_TIP);
        IsShown = Win32.Shell_NotifyIconW(Win32.NIM_ADD, &data);
    }

    public void SetTooltip(string text)
    {
        _tooltip = text;
        if (!IsShown) return;
        var data = Data(Win32.NIF_TIP);
        Win32.Shell_NotifyIconW(Win32.NIM_MODIFY, &data);
    }

    private Win32.NOTIFYICONDATAW Data(uint flags)
    {
        var data = new Win32.NOTIFYICONDATAW
        {
            cbSize = (uint)sizeof(Win32.NOTIFYICONDATAW),
            hWnd = _hwnd,
            uID = 1,
            uFlags = flags,
            uCallbackMessage = CallbackMessage,
            hIcon = _icon,
        };
        var tip = _tooltip.AsSpan(0, Math.Min(_tooltip.Length, 127));
        tip.CopyTo(new Span<char>(data.szTip, 128));
        return data;
    }

    private nint OnMessage(nint hwnd, uint message, nint wParam, nint lParam)
    {
        try
        {
            switch (message)
            {
                case CallbackMessage:
                    switch ((uint)lParam)
                    {
                        case Win32.WM_LBUTTONUP: Activated?.Invoke(); break;
                        case Win32.WM_RBUTTONUP or Win32.WM_CONTEXTMENU: ShowMenu(); break;
                    }
                    return 0;
                case Win32.WM_POWERBROADCAST when wParam == Win32.PBT_APMRESUMEAUTOMATIC:
                    ResumedFromSleep?.Invoke();
                    break;
                case Win32.WM_DEVICECHANGE when wParam is Win32.DBT_DEVNODES_CHANGED or Win32.DBT_DEVICEARRIVAL or Win32.DBT_DEVICEREMOVECOMPLETE:
                    DevicesChanged?.Invoke();
                    break;
                case Win32.WM_ENDSESSION when wParam != 0:
                    SessionEnding?.Invoke();
                    return 0;
                default:
                    // Explorer restarted and lost every icon: put ours back.
                    if (message == TaskbarCreated)
                    {
                        IsShown = false;
                        EnsureShown();
                    }
                    break;
            }
        }
        catch (Exception ex) { AppInfo.LogError("Tray icon", ex); }
        return Win32.DefWindowProcW(hwnd, message, wParam, lParam);
    }

    private void ShowMenu()
    {
        var items = MenuProvider?.Invoke() ?? [];
        var menu = Win32.CreatePopupMenu();
        try
        {
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item.Text.Length == 0) Win32.AppendMenuW(menu, Win32.MF_SEPARATOR, 0, null);
                else Win32.AppendMenuW(menu, item.Click is null ? Win32.MF_GRAYED : Win32.MF_STRING, i + 1, item.Text);
            }
            Win32.GetCursorPos(out var at);
            // The menu only closes on an outside click while this window is in the foreground.
            Win32.SetForegroundWindow(_hwnd);
            var chosen = Win32.TrackPopupMenuEx(menu, Win32.TPM_RETURNCMD | Win32.TPM_RIGHTBUTTON, at.X, at.Y, _hwnd, 0);
            Win32.PostMessageW(_hwnd, 0, 0, 0);
            if (chosen > 0) items[chosen - 1].Click?.Invoke();
        }
        finally { Win32.DestroyMenu(menu); }
    }

    /// <summary>Draws the tray menu light or dark to match the app's theme.</summary>
    public static void ApplyMenuTheme(AppTheme theme)
    {
        try
        {
            Win32.SetPreferredAppMode(theme switch { AppTheme.Dark => 2, AppTheme.Light => 3, _ => 1 });
            Win32.FlushMenuThemes();
        }
        catch (EntryPointNotFoundException) { /* older Windows: menus stay light */ }
    }

    public void Dispose()
    {
        if (IsShown)
        {
            var data = Data(0);
            Win32.Shell_NotifyIconW(Win32.NIM_DELETE, &data);
            IsShown = false;
        }
        if (_hwnd != 0) Win32.DestroyWindow(_hwnd);
        if (_icon != 0) Win32.DestroyIcon(_icon);
        _hwnd = _icon = 0;
    }
}
