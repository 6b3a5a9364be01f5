/*
 * Shows modal messages and confirmations with the Win32 task dialog and maps the pressed button
 * back to a zero-based index. Every string is copied to unmanaged memory, which is freed once the
 * call returns. Inform and Confirm are thin wrappers over Show. When TaskDialogIndirect fails or
 * its entry point is missing, a message box with OK or OK/Cancel is shown instead, and its answer
 * is mapped the same way. Heading and text pass through DemoPaths before display.
 */
using System.Runtime.InteropServices;
using OneMoreSync.App.Interop;

namespace OneMoreSync.App.Services;

/// <summary>
/// A modal dialog owned by the main window.
/// </summary>
/// <remarks>
/// Used instead of ContentDialog, which cannot be opened without a XamlRoot.
/// Falls back to a message box when the task dialog cannot be shown.
/// </remarks>
internal static class NativeDialog
{
    /// <summary>
    /// Button ids start at 100, so they never equal standard ids such as IDOK (1) or IDCANCEL (2);
    /// Show subtracts this base to get the index.
    /// </summary>
    private const int IdBase = 100;

    /// <summary>The dialogs are owned by the main window. Read on demand, so it can
    /// be assigned after MainWindow exists; HWND 0 means no owner.</summary>
    public static Func<nint> Owner { get; set; } = () => 0;

    public static void Inform(string heading, string text)
    {
        // With one button serving as both default and cancel, every outcome returns 0, and the
        // result is discarded.
        Show(heading, text, ["OK"], defaultIndex: 0, cancelIndex: 0);
    }

    /// <summary>True when the user chose <paramref name="action"/> (the default).</summary>
    public static bool Confirm(string heading, string text, string action, string cancel = "Cancel")
    {
        // Index 1 is the cancel button, so Escape, the close box or a dialog that fails to show
        // all yield false.
        return Show(heading, text, [action, cancel], defaultIndex: 0, cancelIndex: 1) == 0;
    }

    /// <summary>
    /// Shows a modal dialog and returns the index of the button pressed, or
    /// <paramref name="cancelIndex"/> for Escape, the window's close box, or a
    /// failure to show -- which is what the caller should treat as "do nothing".
    /// </summary>
    public static unsafe int Show(
        string heading,
        string text,
        IReadOnlyList<string> buttons,
        int defaultIndex = 0,
        int cancelIndex = -1)
    {
        // Swap a private account folder for a generic one so a screenshot never
        // shows the real one.
        heading = DemoPaths.ShownInText(heading);
        text = DemoPaths.ShownInText(text);
        // Owner is read once, so the task dialog and any fallback use the same window.
        var owner = Owner();
        // Every string Pin allocates is recorded here and freed in the finally block after the
        // dialog closes, even when an exception is thrown.
        var strings = new List<nint>();
        try
        {
            // stackalloc memory stays in place for the native call without pinning and lives until
            // Show returns.
            Win32.TASKDIALOG_BUTTON* dialogButtons = stackalloc Win32.TASKDIALOG_BUTTON[buttons.Count];
            for (var i = 0; i < buttons.Count; i++)
            {
                dialogButtons[i] = new Win32.TASKDIALOG_BUTTON
                {
                    nButtonID = IdBase + i,
                    pszButtonText = Pin(buttons[i]),
                };
            }

            // The application's own icon; 0 falls back to the plain dialog.
            var icon = Win32.LoadAppIcon(Win32.GetSystemMetrics(Win32.SM_CXICON));

            // cbSize tells the API which struct layout it received. nDefaultButton clamps the
            // index into range: with three buttons, a defaultIndex of 5 selects id 102, the last
            // button.
            var config = new Win32.TASKDIALOGCONFIG
            {
                cbSize = (uint)sizeof(Win32.TASKDIALOGCONFIG),
                hwndParent = owner,
                dwFlags = Win32.TDF_ALLOW_DIALOG_CANCELLATION | Win32.TDF_SIZE_TO_CONTENT
                    | (owner != 0 ? Win32.TDF_POSITION_RELATIVE_TO_WINDOW : 0)
                    | (icon != 0 ? Win32.TDF_USE_HICON_MAIN : 0),
                pszWindowTitle = Pin("One More Sync"),
                hMainIcon = icon,
                pszMainInstruction = Pin(heading),
                pszContent = Pin(text),
                cButtons = (uint)buttons.Count,
                pButtons = dialogButtons,
                nDefaultButton = IdBase + int.Clamp(defaultIndex, 0, buttons.Count - 1),
            };

            int pressed;
            // A negative HRESULT means the dialog could not be shown, so the message box is tried
            // instead.
            if (Win32.TaskDialogIndirect(&config, &pressed, null, null) < 0)
            {
                return Fallback(owner, heading, text, buttons, cancelIndex);
            }
            // The result is mapped back by id. Any other value, such as IDCANCEL from Escape or
            // the close box allowed by TDF_ALLOW_DIALOG_CANCELLATION, returns cancelIndex. With
            // buttons [Replace, Cancel], id 101 gives 1.
            return pressed >= IdBase && pressed < IdBase + buttons.Count
                ? pressed - IdBase
                : cancelIndex;
        }
        catch (EntryPointNotFoundException)
        {
            // comctl32 version 6 missing, e.g. with no side-by-side manifest in force.
            return Fallback(owner, heading, text, buttons, cancelIndex);
        }
        finally
        {
            foreach (var ptr in strings) Marshal.FreeHGlobal(ptr);
        }

        unsafe char* Pin(string value)
        {
            // StringToHGlobalUni writes a null-terminated UTF-16 copy, which the native string
            // fields require.
            var ptr = Marshal.StringToHGlobalUni(value);
            strings.Add(ptr);
            return (char*)ptr;
        }
    }

    private static int Fallback(nint owner, string heading, string text, IReadOnlyList<string> buttons, int cancelIndex)
    {
        // The message box offers only OK or OK and Cancel, so custom labels are dropped and any
        // list of two or more buttons becomes OK/Cancel.
        var style = (uint)(Win32.MB_ICONINFORMATION | (buttons.Count > 1 ? Win32.MB_OKCANCEL : 0));
        var pressed = Win32.MessageBoxW(owner, $"{heading}\n\n{text}", "One More Sync", style);
        // OK maps to index 0, which is the action in Confirm; anything else, Cancel included,
        // gives cancelIndex.
        return pressed == Win32.IdOk ? 0 : cancelIndex;
    }
}
