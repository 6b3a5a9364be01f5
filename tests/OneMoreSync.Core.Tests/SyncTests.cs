using OneMoreSync.Core.Models;
using OneMoreSync.Core.Sync;

namespace OneMoreSync.Core.Tests;

public sealed class SyncTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void SyncNowCopiesAToBLeavesExclusionsAndNotifies()
    {
        var a = _host.Folder("a", "one.txt", "two.txt");
        _host.Folder(Path.Combine("a", "Skip"), "hidden.txt");
        var b = _host.Folder("b");
        var task = _host.AddTask(a, b, setup: t => t.IgnoredFolderPaths = ["Skip"]);

        Assert.Equal(SyncDispatchResult.Started, _host.Coordinator.Sync(task.Id));
        _host.WaitForRun(task.Id);

        Assert.Equal("one.txt", File.ReadAllText(Path.Combine(b, "one.txt")));
        Assert.True(File.Exists(Path.Combine(b, "two.txt")));
        Assert.False(Directory.Exists(Path.Combine(b, "Skip")));
        Assert.NotNull(_host.Store.Get(task.Id)!.LastSyncedAt);
        Assert.True(_host.Notifier.Has("Sync Completed"));
    }

    [Fact]
    public void MirrorDeletesWhatTheSourceLacksAndTwoWayDeletesNothing()
    {
        var a = _host.Folder("a", "keep.txt");
        var b = _host.Folder("b", "extra.txt");
        var mirror = _host.AddTask(a, b, SyncMode.AToB, t => t.PurgeDestination = true);
        _host.Coordinator.Sync(mirror.Id);
        _host.WaitForRun(mirror.Id);
        Assert.Equal(["keep.txt"], Directory.GetFiles(b).Select(Path.GetFileName));

        var c = _host.Folder("c", "fromC.txt");
        var d = _host.Folder("d", "fromD.txt");
        var twoWay = _host.AddTask(c, d, SyncMode.Bidirectional, t => t.PurgeDestination = true);
        _host.Coordinator.Sync(twoWay.Id);
        _host.WaitForRun(twoWay.Id);
        Assert.True(File.Exists(Path.Combine(c, "fromD.txt")));
        Assert.True(File.Exists(Path.Combine(d, "fromC.txt")));
    }

    [Fact]
    public void SyncAllSkipsPausedTasksUntilResumed()
    {
        var running = _host.AddTask(_host.Folder("a", "a.txt"), _host.Folder("b"));
        var paused = _host.AddTask(_host.Folder("c", "c.txt"), _host.Folder("d"), setup: t => t.IsPaused = true);

        _host.Coordinator.SyncAllAsync().Wait();
        Assert.True(File.Exists(Path.Combine(_host.Root, "b", "a.txt")));
        Assert.False(File.Exists(Path.Combine(_host.Root, "d", "c.txt")));

        _host.Store.Update(paused.Id, t => t.IsPaused = false);
        _host.Coordinator.SyncAllAsync().Wait();
        Assert.True(File.Exists(Path.Combine(_host.Root, "d", "c.txt")));
        Assert.NotNull(_host.Store.Get(running.Id)!.LastSyncedAt);
    }

    [Fact]
    public void ProblemsGoToThePromptAndStopSyncStopsTheRun()
    {
        var a = _host.Folder("a", "clash");
        var b = _host.Folder("b");
        _host.Folder(Path.Combine("b", "clash"), "inside.txt");
        var task = _host.AddTask(a, b);
        var asked = new List<SyncProblem>();
        _host.Coordinator.ProblemPrompt = (id, name, problem) => { asked.Add(problem); return SyncProblemChoice.StopSync; };

        _host.Coordinator.Sync(task.Id);
        _host.WaitForRun(task.Id);

        Assert.Single(asked);
        Assert.EndsWith("clash", asked[0].Path);
        Assert.True(_host.Store.Get(task.Id)!.SyncStoppedDuringExecution);
        Assert.Null(_host.Store.Get(task.Id)!.LastSyncedAt);
        Assert.Single(_host.Coordinator.LastProblems(task.Id));
    }

    [Fact]
    public void UnattendedRunSkipsProblemsAndAnnouncesTheFirst()
    {
        var a = _host.Folder("a", "clash", "fine.txt");
        var b = _host.Folder("b");
        _host.Folder(Path.Combine("b", "clash"), "inside.txt");
        var task = _host.AddTask(a, b);

        Assert.True(_host.Coordinator.MaybeSyncIfDue(_host.Store.Get(task.Id)!));
        _host.WaitForRun(task.Id);

        Assert.True(File.Exists(Path.Combine(b, "fine.txt")));
        Assert.True(_host.Notifier.Has("Sync Problem"));
        Assert.True(_host.Notifier.Has("Sync Completed with Problems"));
    }

    [Fact]
    public void SchedulerRunsOnlyTasksThatAreDue()
    {
        var due = _host.AddTask(_host.Folder("a", "a.txt"), _host.Folder("b"), setup: t => t.LastSyncedAt = DateTimeOffset.Now.AddHours(-25));
        var recent = _host.AddTask(_host.Folder("c", "c.txt"), _host.Folder("d"), setup: t => t.LastSyncedAt = DateTimeOffset.Now.AddHours(-1));

        using var scheduler = new SyncScheduler(_host.Store, _host.Coordinator);
        scheduler.CheckNow();
        _host.WaitForRun(due.Id);

        Assert.True(File.Exists(Path.Combine(_host.Root, "b", "a.txt")));
        Assert.False(File.Exists(Path.Combine(_host.Root, "d", "c.txt")));
        Assert.Equal(recent.LastSyncedAt, _host.Store.Get(recent.Id)!.LastSyncedAt);

        // A task whose check throws doesn't keep the tick from checking the others.
        var first = _host.AddTask(_host.Folder("e", "e.txt"), _host.Folder("f"));
        var second = _host.AddTask(_host.Folder("g", "g.txt"), _host.Folder("h"));
        var checks = 0;
        _host.Coordinator.IsSyncingAllowed = () => ++checks == 1 ? throw new IOException("unreadable") : true;
        scheduler.CheckNow();
        _host.WaitForRun(first.Id);
        _host.WaitForRun(second.Id);
        Assert.Single(new[] { "f", "h" }, name => Directory.GetFiles(Path.Combine(_host.Root, name)).Length == 1);
    }

    [Fact]
    public void LostFolderIsAnnouncedOnceAndAgainWhenItReturns()
    {
        var a = _host.Folder("a");
        var b = Path.Combine(_host.Root, "drive");
        var task = _host.AddTask(a, b);

        Assert.Equal(1, _host.FolderAccess.RevalidateAllAsync().Result);
        Assert.Equal(1, _host.FolderAccess.RevalidateAllAsync().Result);
        Assert.Single(_host.Notifier.Notes, n => n.Title == "Sync Folder Unavailable" && n.Link == NotificationLinks.Task(task.Id));
        Assert.Equal(SyncDispatchResult.BlockedByValidation, _host.Coordinator.Sync(task.Id));

        Directory.CreateDirectory(b);
        Assert.Equal(0, _host.FolderAccess.RevalidateAllAsync().Result);
        Assert.True(_host.Notifier.Has("Sync Folders Available Again"));
        Assert.Empty(_host.Settings.AnnouncedUnavailableTaskIds);
    }

    [Fact]
    public void LicenceStopBlocksRunsAndResumesCutOffTasks()
    {
        var task = _host.AddTask(_host.Folder("a", "a.txt"), _host.Folder("b"), setup: t => t.IsSyncing = true);
        var allowed = false;
        _host.Coordinator.IsSyncingAllowed = () => allowed;

        Assert.Equal([task.Id], _host.Coordinator.RecoverInterruptedSyncs());
        Assert.Equal(SyncDispatchResult.BlockedByLicense, _host.Coordinator.Sync(task.Id));
        Assert.Equal(0, _host.Coordinator.ResumeCutOff());

        allowed = true;
        Assert.Equal(1, _host.Coordinator.ResumeCutOff());
        _host.WaitForRun(task.Id);
        Assert.True(File.Exists(Path.Combine(_host.Root, "b", "a.txt")));
        Assert.False(_host.Coordinator.HasCutOffRuns);
    }

    [Fact]
    public void ValidationNamesWhatIsWrongWithTheFolders()
    {
        var a = _host.Folder("a");
        Assert.Equal("Choose Folder A.", TaskValidation.Problem(" ", a));
        Assert.Equal("Choose Folder B.", TaskValidation.Problem(a, ""));
        Assert.StartsWith("Folder B needs a full path", TaskValidation.Problem(a, "relative"));
        Assert.Equal("Folder A and Folder B are the same folder.", TaskValidation.Problem(a, a + "/"));
        Assert.Null(TaskValidation.Problem(a, _host.Folder("b")));
    }
}
