/*
 * Names the two values, Tasks and Settings, that identify a main-window page.
 */
using OneMoreSync.Core.Models;

namespace OneMoreSync.App.Services
{
    /// <summary>Pages of the main window.</summary>
    internal enum AppPage
    {
        Tasks,
        Settings,
    }
}
