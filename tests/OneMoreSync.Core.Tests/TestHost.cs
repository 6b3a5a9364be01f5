/*
 * Wires the Core's settings, task store, availability notifier, folder access manager, activity
 * monitor and sync coordinator together over a registry key and temp folder unique to each host,
 * so tests run in isolation. Notifications go to an in-memory recorder that tests query by title.
 * Tests create folders and save tasks through the helpers, then poll with WaitForRun until the
 * coordinator and the store both report the run finished. Dispose deletes the temp folder tree.
 */
using OneMoreSync.Core.Models;
using OneMoreSync.Core.Storage;
using OneMoreSync.Core.Sync;

namespace OneMoreSync.Core.Tests;

/// <summary>Records what would have been shown as desktop notifications.</summary>
internal sealed class RecordedNotes : INotifier
{
    /// <summary>
    /// The list doubles as its own lock; Notify and Has both take it, so any direct reader should
    /// too.
    /// </summary>
    public readonly List<(string Title, string Body, string? Link)> Notes = [];

    /// <summary>
    /// The kind argument is accepted but not recorded.
    /// </summary>
    public void Notify(string title, string body, string? kind = null, string? link = null)
    {
        lock (Notes) Notes.Add((title, body, link));
    }

    public bool Has(string title)
    {
        lock (Notes) return Notes.Exists(n => n.Title == title);
    }
}

/// <summary>The Core's parts joined as the App joins them, over a registry tree and folders of the test's own.</summary>
internal sealed class TestHost : IDisposable
{
    /// <summary>
    /// A fresh GUID per host keeps each test's settings and tasks apart from every other test's.
    /// </summary>
    public readonly AppRegistry Registry = new(@"Software\OneMoreSyncTests\" + Guid.NewGuid().ToString("N"));
    public readonly string Root = Directory.CreateTempSubdirectory("oms-").FullName;
    public readonly RecordedNotes Notifier = new();
    public readonly AppSettings Settings;
    public readonly TaskStore Store;
    public readonly AvailabilityNotifier Availability;
    public readonly FolderAccessManager FolderAccess;
    public readonly SyncActivityMonitor Monitor = new();
    public readonly SyncCoordinator Coordinator;

    /// <summary>
    /// Each part is built after the parts it takes, so this order must be kept.
    /// </summary>
    public TestHost()
    {
        Settings = new AppSettings(Registry);
        Store = new TaskStore(Registry);
        Availability = new AvailabilityNotifier(Settings, Notifier);
        FolderAccess = new FolderAccessManager(Store, Availability);
        Coordinator = new SyncCoordinator(Store, Settings, Monitor, FolderAccess, Notifier);
    }

    /// <summary>
    /// Each file's content is its own name: Folder("a", "x.txt") creates Root\a\x.txt containing
    /// "x.txt".
    /// </summary>
    public string Folder(string name, params string[] files)
    {
        var path = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        foreach (var file in files)
            File.WriteAllText(Path.Combine(path, file), file);
        return path;
    }

    public SyncTask AddTask(string a, string b, SyncMode mode = SyncMode.AToB, Action<SyncTask>? setup = null)
    {
        // The name counts saved tasks, so an empty store yields "Task 0". Setup runs before Save
        // so its changes are stored.
        var task = new SyncTask { Name = "Task " + Store.Count, FolderAPath = a, FolderBPath = b, Mode = mode };
        setup?.Invoke(task);
        Store.Save(task);
        return task;
    }

    public static void WaitUntil(Func<bool> condition)
    {
        // Polls every 20 ms for up to 20 seconds, then fails the test.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the run.");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// A missing task makes the comparison false, so the wait runs until the timeout.
    /// </summary>
    public void WaitForRun(Guid id) => WaitUntil(() => !Coordinator.IsInFlight(id) && Store.Get(id)?.IsSyncing == false);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
