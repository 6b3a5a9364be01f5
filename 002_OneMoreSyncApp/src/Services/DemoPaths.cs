/*
 * Rewrites path prefixes in both directions between real roots and the generic roots shown on
 * screen, using one fixed map built when the class is first used. Load returns an empty array, so
 * Active is false and Shown, Real and ShownInText hand back their input unchanged.
 */
namespace OneMoreSync.App.Services;

/// <summary>
/// Swaps real account folders for generic ones while taking screenshots, so the
/// machine's Windows account name never reaches the window title, a status box,
/// or a dialog.
/// </summary>
/// <remarks>
/// Pairs of shown root and real root. With an empty map this is a pass-through:
/// paths come back unchanged.
/// </remarks>
internal static class DemoPaths
{
    /// <summary>
    /// The first pair whose root matches wins, so a more specific root has to come before any root
    /// it lies under.
    /// </summary>
    private static readonly (string Shown, string Real)[] Map = Load();

    /// <summary>False for the whole run when the map is empty.</summary>
    public static bool Active => Map.Length != 0;

    private static (string Shown, string Real)[] Load() => [];

    /// <summary>For window titles, notices and log lines.</summary>
    public static string Shown(string? path) => Swap(path, toShown: true);

    public static string Real(string? path) => Swap(path, toShown: false);

    public static string ShownInText(string? text)
    {
        foreach (var (shown, real) in Map)
        {
            // Unlike Swap, this replaces every occurrence anywhere in the text,
            // case-insensitively, applying each pair in turn.
            text = text!.Replace(real, shown, StringComparison.OrdinalIgnoreCase);
        }
        return text!;
    }

    private static string Swap(string? path, bool toShown)
    {
        if (Map.Length == 0 || string.IsNullOrEmpty(path)) return path!;

        foreach (var (shown, real) in Map)
        {
            var from = toShown ? real : shown;
            var to = toShown ? shown : real;
            // With shown "D:\Shown\" and real "C:\Real\", Shown("c:\real\docs\a.txt") returns
            // "D:\Shown\docs\a.txt".
            if (path.StartsWith(from, StringComparison.OrdinalIgnoreCase))
            {
                return to + path[from.Length..];
            }
            // A path equal to the root itself has no trailing separator.
            var bare = from.TrimEnd('\\');
            // The length check stops a drive root such as "C:\", trimmed to "C:", from matching a
            // bare drive string.
            if (bare.Length > 2 && path.Equals(bare, StringComparison.OrdinalIgnoreCase))
            {
                return to.TrimEnd('\\');
            }
        }
        return path;
    }
}
