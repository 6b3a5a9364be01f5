/*
 * Produces task and problems links that carry a task GUID, and splits such links back into their
 * kind and id.
 */
namespace OneMoreSync.Core.Sync;

/// <summary>Builds and reads the links a notification uses to reopen a task's details or its problems.</summary>
public static class NotificationLinks
{
    public static string Task(Guid id) => "task/" + id.ToString("D");

    public static string Problems(Guid id) => "problems/" + id.ToString("D");

    /// <summary>Splits a link into its kind and the task it refers to, if there is one.</summary>
    public static (string, Guid?) Parse(string? link)
    {
        if (string.IsNullOrWhiteSpace(link))
            return ("", null);
        var slash = link.IndexOf('/');
        // A link of task, a slash and a GUID gives (task, id). A leading slash or a tail that
        // isn't a GUID returns the whole link with no id.
        if (slash > 0 && Guid.TryParse(link.Substring(slash + 1), out var id))
            return (link.Substring(0, slash), id);
        return (link, null);
    }
}
