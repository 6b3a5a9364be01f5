/*
 * Derives this build's AppUserModelID and link scheme from its data root. It sets that ID on the
 * process and writes matching per-user registry entries, so notifications and links are tied to
 * this root. The suffix is computed once, when the class is first used, and is empty for the
 * default root. LinkIn picks this scheme's address out of a command line, which is where the
 * registered shell command puts the link.
 */
using OneMoreSync.Core;
using OneMoreSync.Core.Storage;
using Microsoft.Win32;

namespace OneMoreSync.App.Services;

/// <summary>
/// Gives this build its own Windows identity when it runs against its own root,
/// so it is not mistaken for the installed app.
/// </summary>
/// <remarks>
/// The suffix is the first eight hex characters of the SHA-256 of the uppercased
/// root path, so "a" and "A" name one app. With no override there is no suffix
/// and every name here is exactly what the shipped build uses.
/// </remarks>
internal static class AppIdentity
{
    /// <summary>
    /// Computed once, so Id, Scheme and the registry keys built from them stay consistent for the
    /// whole run.
    /// </summary>
    private static readonly string Suffix = MakeSuffix();

    /// <summary>This process's AppUserModelID.</summary>
    public static string Id => "Wellatec.OneMoreSync" + (Suffix.Length > 0 ? "." + Suffix : "");

    /// <summary>The protocol scheme this root's links travel on.</summary>
    public static string Scheme => "onemoresync" + (Suffix.Length > 0 ? "-" + Suffix.ToLowerInvariant() : "");

    private static string MakeSuffix()
    {
        var registry = new AppRegistry();
        if (registry.IsDefaultRoot) return "";

        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(registry.RootPath.ToUpperInvariant()));
        // Four hash bytes become eight uppercase hex characters. Id uses them as they are, while
        // Scheme lowercases them.
        return Convert.ToHexString(bytes.AsSpan(0, 4));
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    /// <summary>
    /// Sets this process's AppUserModelID; failures are logged.
    /// </summary>
    public static void ApplyToProcess()
    {
        // Only exceptions thrown by the call are logged.
        try { SetCurrentProcessExplicitAppUserModelID(Id); }
        catch (Exception ex) { AppInfo.LogError("Setting the app identity", ex); }
    }

    /// <summary>
    /// Writes the per-user registrations this root needs.
    /// </summary>
    /// <remarks>
    /// <c>Software\Classes\AppUserModelId\&lt;Id&gt;</c> is where Windows finds a
    /// notification's display name; <c>Software\Classes\&lt;Scheme&gt;</c> is where
    /// the protocol link lands.
    /// </remarks>
    public static void Register()
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon-256.png");

            // CreateSubKey opens the key if it exists and creates it otherwise, so repeated
            // registration overwrites the same values instead of failing.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + Id))
            {
                key.SetValue("DisplayName", "One More Sync", RegistryValueKind.String);
                // IconUri is written only when the PNG exists in the Assets folder beside the app.
                if (File.Exists(icon)) key.SetValue("IconUri", icon, RegistryValueKind.String);
                key.SetValue("IconBackgroundColor", "00000000", RegistryValueKind.String);
            }

            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme))
            {
                key.SetValue("", "URL:One More Sync", RegistryValueKind.String);
                // An empty "URL Protocol" value is what marks the key to the shell as a URL scheme
                // handler.
                key.SetValue("URL Protocol", "", RegistryValueKind.String);
                using var command = key.CreateSubKey(@"shell\open\command");
                // Quoting both the executable and %1 keeps a path with spaces together and passes
                // the link as a separate argument, where LinkIn can find it.
                command.SetValue("", $"\"{exe}\" \"%1\"", RegistryValueKind.String);
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as a denied registry write, is logged and swallowed, so the caller
            // carries on.
            AppInfo.LogError("Registering the app with Windows", ex);
        }
    }

    /// <summary>
    /// The activation address in this process's command line, ignoring any other
    /// scheme -- a second root's link, or any other protocol's.
    /// </summary>
    public static string? LinkIn(string commandLine)
    {
        var marker = Scheme + ":";
        // With the default scheme, the command line "app.exe" "onemoresync:/task/5" yields rest
        // /task/5", which is cut at the quote and then trimmed to task/5. A suffixed link such as
        // onemoresync-ab12cd34: does not match the default marker, because '-' follows the name
        // instead of ':'.
        var at = commandLine.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;

        var rest = commandLine[(at + marker.Length)..];
        var end = rest.IndexOfAny(['"', ' ']);
        // The cut at a space or quote happens before unescaping, so an encoded %20 still becomes a
        // space in the result.
        if (end >= 0) rest = rest[..end];
        return Uri.UnescapeDataString(rest).Trim('/');
    }
}
