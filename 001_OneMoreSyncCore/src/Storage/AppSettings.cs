/*
 * Exposes each application setting as a property over AppRegistry: a getter reads one value and a
 * setter writes it. User-facing options then raise Changed with the property name. Options live at
 * the root, update-check state under "Updates" and the window position under "Window". Changed
 * fires whether or not the write succeeded. The hint, update-tracking, announced-task and window
 * setters raise nothing. Nothing is cached, so every get reads the registry again.
 */
namespace OneMoreSync.Core.Storage;

/// <summary>
/// The application settings, as typed properties over the registry root.
/// Every getter falls back to a default and every value the user writes goes
/// through AppRegistry, which swallows store failures, so the UI always works
/// from a coherent set of values.
/// </summary>
public sealed class AppSettings(AppRegistry registry)
{
    public AppRegistry Registry { get; } = registry;

    /// <summary>
    /// Receives the property name, such as "Theme", after the value is written; handlers run
    /// synchronously inside the setter.
    /// </summary>
    public event Action<string>? Changed;

    public readonly record struct WindowPlacement : IEquatable<WindowPlacement>
    {
        public WindowPlacement(int X, int Y, int Width, int Height, bool Maximized)
        {
            this.X = X;
            this.Y = Y;
            this.Width = Width;
            this.Height = Height;
            this.Maximized = Maximized;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// Maximized is the only member with an init accessor; the position and size are fixed once
        /// constructed.
        /// </summary>
        public bool Maximized { get; init; }
    }

    public bool CrcVerificationEnabled
    {
        // Defaults to false when unset or unreadable.
        get => Registry.GetBool("", "CrcVerificationEnabled");
        set { Registry.SetBool("", "CrcVerificationEnabled", value); Changed?.Invoke(nameof(CrcVerificationEnabled)); }
    }

    public bool SyncHiddenFilesEnabled
    {
        get => Registry.GetBool("", "SyncHiddenFilesEnabled");
        set { Registry.SetBool("", "SyncHiddenFilesEnabled", value); Changed?.Invoke(nameof(SyncHiddenFilesEnabled)); }
    }

    public AppTheme Theme
    {
        get
        {
            var raw = Registry.GetInt("", "Theme");
            // A missing value reads as 0 and is cast like any value from 0 to 2; other numbers,
            // such as 7 or -1, fall back to AppTheme.System.
            return raw is >= 0 and <= 2 ? (AppTheme)raw : AppTheme.System;
        }
        set { Registry.SetInt("", "Theme", (int)value); Changed?.Invoke(nameof(Theme)); }
    }

    public bool KeepRunningInNotificationArea
    {
        // Defaults to true, unlike the other flags at the root.
        get => Registry.GetBool("", "KeepRunningInNotificationArea", true);
        set
        {
            Registry.SetBool("", "KeepRunningInNotificationArea", value);
            Changed?.Invoke(nameof(KeepRunningInNotificationArea));
        }
    }

    public bool MinimizeToNotificationArea
    {
        get => Registry.GetBool("", "MinimizeToNotificationArea");
        set
        {
            Registry.SetBool("", "MinimizeToNotificationArea", value);
            Changed?.Invoke(nameof(MinimizeToNotificationArea));
        }
    }

    public bool NotificationAreaHintShown
    {
        get => Registry.GetBool("", "NotificationAreaHintShown");
        set => Registry.SetBool("", "NotificationAreaHintShown", value);
    }

    public bool AutomaticUpdateChecks
    {
        // Also defaults to true when the value is missing.
        get => Registry.GetBool("Updates", "AutomaticChecks", true);
        set { Registry.SetBool("Updates", "AutomaticChecks", value); Changed?.Invoke(nameof(AutomaticUpdateChecks)); }
    }

    /// <summary>
    /// Read-only here; an absent value gives an empty string.
    /// </summary>
    public string UpdateSource => Registry.GetString("Updates", "Source") ?? "";

    public DateTimeOffset? LastUpdateCheck
    {
        get => Registry.GetDate("Updates", "LastCheck");
        set => Registry.SetDate("Updates", "LastCheck", value);
    }

    public string SkippedUpdateVersion
    {
        get => Registry.GetString("Updates", "SkippedVersion") ?? "";
        // An empty string deletes the value, and the getter maps absence back to "", so the two
        // round-trip.
        set => Registry.SetString("Updates", "SkippedVersion", string.IsNullOrEmpty(value) ? null : value);
    }

    public IReadOnlySet<Guid> AnnouncedUnavailableTaskIds
    {
        get
        {
            var ids = new HashSet<Guid>();
            // Entries that do not parse as GUIDs are dropped, and duplicates collapse in the set.
            foreach (var raw in Registry.GetStrings("", "AnnouncedUnavailableTaskIDs"))
            {
                if (Guid.TryParse(raw, out var id))
                    ids.Add(id);
            }

            return ids;
        }
        // Written in "D" form and sorted, so the same set always stores the same list regardless
        // of enumeration order.
        set => Registry.SetStrings(
            "", "AnnouncedUnavailableTaskIDs", value.Select(id => id.ToString("D")).Order());
    }

    public WindowPlacement? MainWindowPlacement
    {
        get
        {
            var width = Registry.GetInt("Window", "Width");
            var height = Registry.GetInt("Window", "Height");
            // A width or height under 200, including the 0 read when nothing was saved, makes the
            // getter return null.
            if (width < 200 || height < 200)
                return null;
            return new WindowPlacement(
                Registry.GetInt("Window", "X"),
                Registry.GetInt("Window", "Y"),
                width,
                height,
                Registry.GetBool("Window", "Maximized"));
        }
        set
        {
            // Null is ignored rather than clearing the saved values.
            if (value is not { } placement)
                return;
            Registry.SetInt("Window", "X", placement.X);
            Registry.SetInt("Window", "Y", placement.Y);
            Registry.SetInt("Window", "Width", placement.Width);
            Registry.SetInt("Window", "Height", placement.Height);
            Registry.SetBool("Window", "Maximized", placement.Maximized);
        }
    }
}
