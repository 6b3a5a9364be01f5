/*
 * The friendly lines at the top of the about dialog: a greeting for the time of day, by first name
 * when the licence carries one, and a thank-you that matches the licence.
 */
using OneMoreSync.Core.Licensing;

namespace OneMoreSync.App.Services;

internal static class AboutGreeting
{
    /// <summary>The first word of the licensee's name, or null when there is none.</summary>
    public static string? FirstName =>
        AppHost.License.Status.Licensee?.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var first, ..] ? first : null;

    public static string Thanks => AppHost.License.Status.State == LicenseState.Licensed
        ? "Thank you for supporting One More Sync."
        : "Thank you for trying One More Sync.";

    public static string Hello(DateTime now, string? firstName)
    {
        var greeting = now.Hour switch
        {
            < 5 or >= 22 => "Hello",
            < 12 => "Good morning",
            < 18 => "Good afternoon",
            _ => "Good evening",
        };
        return firstName is null ? greeting + "!" : $"{greeting}, {firstName}!";
    }
}
