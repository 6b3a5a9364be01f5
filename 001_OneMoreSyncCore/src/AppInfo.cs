/*
 * Facts about this build and the running process, and the diagnostic log. The log is a plain text
 * file in the per-user data folder; writing it never throws.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace OneMoreSync.Core;

public static class AppInfo
{
    public static Version Version { get; } = typeof(AppInfo).Assembly.GetName().Version is { } v
        ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0))
        : new Version(1, 0, 0);

    public static string DisplayVersion => Version.ToString(3);

    /// <summary>The processor family this process runs as, named as update packages name it.</summary>
    public static string Architecture => RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";

    public static string Copyright { get; } =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "One More Sync");

    public static string UpdatesDirectory => Path.Combine(DataDirectory, "Updates");

    private static readonly Lock LogGate = new();

    public static void LogError(string context, Exception? exception) =>
        LogNote(context, exception?.ToString() ?? "Unknown error");

    public static void LogNote(string context, string message)
    {
        try
        {
            using (LogGate.EnterScope())
            {
                Directory.CreateDirectory(DataDirectory);
                File.AppendAllText(Path.Combine(DataDirectory, "log.txt"),
                    $"{DateTimeOffset.Now:O} {context}: {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
