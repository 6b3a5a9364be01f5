/*
 * Reads and writes typed values in one per-user registry tree. Each getter or setter opens the key
 * it needs, uses it once and disposes it. An empty subKey addresses the root itself, and any other
 * name addresses a child of the root; OpenKey picks between the two, and writes create missing
 * keys on the way. Getters turn a missing key, a missing value, a value of the wrong kind or a
 * caught registry failure into a fallback, and no state is kept beyond the root path chosen at
 * construction.
 */
using System.Globalization;
using Microsoft.Win32;

namespace OneMoreSync.Core.Storage;

/// <summary>
/// Typed access to the per-user configuration store under
/// HKEY_CURRENT_USER\<see cref="RootPath"/>. Writes return false when the OS
/// refuses them (value too large, permission) so callers never need exception
/// handling of their own for the stores above this layer.
/// </summary>
public sealed class AppRegistry
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER; used only when neither a root argument nor the environment
    /// override is given.
    /// </summary>
    private const string DefaultRootPath = @"Software\Wellatec\One More Sync";

    /// <summary>
    /// When ONEMORESYNC_REGISTRY_ROOT is set and no root is passed in, the store
    /// lives under that registry key instead of the default one.
    /// </summary>
    public AppRegistry(string? rootPath = null)
    {
        var overridden = Environment.GetEnvironmentVariable("ONEMORESYNC_REGISTRY_ROOT");
        // An explicit argument wins even when it is empty. The override is trimmed of whitespace
        // and then of backslashes at either end, so " \Software\Test\ " becomes "Software\Test".
        RootPath = rootPath ?? (string.IsNullOrWhiteSpace(overridden)
            ? DefaultRootPath
            : overridden.Trim().Trim('\\'));
    }

    public string RootPath { get; }

    /// <summary>
    /// Compared case-insensitively, so a root that differs from the default only in letter case
    /// still counts as the default.
    /// </summary>
    public bool IsDefaultRoot =>
        string.Equals(RootPath, DefaultRootPath, StringComparison.OrdinalIgnoreCase);

    public RegistryKey OpenRoot(bool writable = false)
    {
        if (!writable)
        {
            var readable = Registry.CurrentUser.OpenSubKey(RootPath, writable: false);
            if (readable is not null)
                return readable;
            // A read-only request for a missing root creates the root and returns it writable
            // instead of returning null.
            return Registry.CurrentUser.CreateSubKey(RootPath, writable: true)!;
        }

        return Registry.CurrentUser.CreateSubKey(RootPath, writable: true)!;
    }

    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        // The name is appended under the root as given, so a nested name such as "A\B" addresses a
        // deeper key.
        var path = $@"{RootPath}\{name}";
        // Writable opens create the path if it is missing. Read-only opens return null when the
        // key is absent, which every getter turns into its fallback.
        return writable
            ? Registry.CurrentUser.CreateSubKey(path, writable: true)
            : Registry.CurrentUser.OpenSubKey(path, writable: false);
    }

    public void DeleteSubKeyTree(string name)
    {
        try
        {
            // A missing tree is ignored, and IO, access and security failures are swallowed, so
            // deletion is best effort and reports nothing.
            Registry.CurrentUser.DeleteSubKeyTree($@"{RootPath}\{name}", throwOnMissingSubKey: false);
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    public string? GetString(string subKey, string name)
    {
        try
        {
            using var key = OpenKey(subKey, writable: false);
            // A value stored as another kind, such as a DWORD, yields null through the as cast.
            return key?.GetValue(name) as string;
        }
        catch (Exception ex) when (IsRegistryFailure(ex))
        {
            return null;
        }
    }

    public bool GetBool(string subKey, string name, bool fallback = false)
    {
        try
        {
            using var key = OpenKey(subKey, writable: false);
            // A DWORD counts as true when it is non-zero. A string counts only if bool.TryParse
            // reads it, so "True" works but "1" gives the fallback. A missing key or value gives
            // the fallback.
            return key?.GetValue(name) switch
            {
                int i => i != 0,
                string s => bool.TryParse(s, out var parsed) ? parsed : fallback,
                _ => fallback,
            };
        }
        catch (Exception ex) when (IsRegistryFailure(ex))
        {
            return fallback;
        }
    }

    public int GetInt(string subKey, string name, int fallback = 0)
    {
        try
        {
            using var key = OpenKey(subKey, writable: false);
            // Only a DWORD counts; a string "5" or a QWORD, which reads back as long, returns the
            // fallback.
            return key?.GetValue(name) is int i ? i : fallback;
        }
        catch (Exception ex) when (IsRegistryFailure(ex))
        {
            return fallback;
        }
    }

    public string[] GetStrings(string subKey, string name)
    {
        try
        {
            using var key = OpenKey(subKey, writable: false);
            // Only a multi-string value counts; a single string value gives an empty array, not a
            // one-element array.
            return key?.GetValue(name) as string[] ?? Array.Empty<string>();
        }
        catch (Exception ex) when (IsRegistryFailure(ex))
        {
            return Array.Empty<string>();
        }
    }

    public DateTimeOffset? GetDate(string subKey, string name)
    {
        var raw = GetString(subKey, name);
        // Parses the text that SetDate writes with the "O" format. A missing or unparsable string,
        // including null from GetString, gives null.
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var date) ? date : null;
    }

    public bool SetString(string subKey, string name, string? value)
        => Write(subKey, key =>
        {
            // Null removes the value rather than storing an empty string, so GetString then
            // returns null.
            if (value is null)
                key.DeleteValue(name, throwOnMissingValue: false);
            else
                key.SetValue(name, value, RegistryValueKind.String);
        });

    public bool SetBool(string subKey, string name, bool value)
        => Write(subKey, key => key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord));

    public bool SetInt(string subKey, string name, int value)
        => Write(subKey, key => key.SetValue(name, value, RegistryValueKind.DWord));

    public bool SetStrings(string subKey, string name, IEnumerable<string> values)
        => Write(subKey, key => key.SetValue(name, values.ToArray(), RegistryValueKind.MultiString));

    public bool SetDate(string subKey, string name, DateTimeOffset? value)
        => SetString(subKey, name, value?.ToString("O", CultureInfo.InvariantCulture));

    private bool Write(string subKey, Action<RegistryKey> action)
    {
        try
        {
            using var key = OpenKey(subKey, writable: true);
            // False comes only from a null key here or from a caught registry failure; any other
            // exception thrown by the action propagates.
            if (key is null)
                return false;
            action(key);
            return true;
        }
        catch (Exception ex) when (IsRegistryFailure(ex))
        {
            return false;
        }
    }

    private RegistryKey? OpenKey(string subKey, bool writable)
        => subKey.Length == 0 ? OpenRoot(writable) : OpenSubKey(subKey, writable);

    /// <summary>
    /// The exception types treated as store failures by every getter and by Write.
    /// </summary>
    public static bool IsRegistryFailure(Exception ex)
        => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or ObjectDisposedException;
}
