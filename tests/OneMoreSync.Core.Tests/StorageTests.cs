using OneMoreSync.Core.Models;
using OneMoreSync.Core.Storage;

namespace OneMoreSync.Core.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void TasksAreAddedEditedRemovedAndKeptInTheRegistry()
    {
        var changed = new List<Guid>();
        _host.Store.TaskChanged += changed.Add;
        var first = _host.AddTask(@"C:\A", @"D:\B");
        var second = _host.AddTask(@"C:\C", @"D:\D", SyncMode.Bidirectional);

        Assert.True(_host.Store.Update(first.Id, t => t.Name = "Photos"));
        _host.Store.Delete(second.Id);
        Assert.False(_host.Store.Update(second.Id, t => t.Name = "gone"));

        var reopened = new TaskStore(new AppRegistry(_host.Registry.RootPath)).All();
        Assert.Equal("Photos", Assert.Single(reopened).DisplayName);
        Assert.Equal([first.Id, second.Id, first.Id, second.Id], changed);
    }

    [Fact]
    public void SettingsAndThemeAreSavedAndReadBack()
    {
        var named = new List<string>();
        _host.Settings.Changed += named.Add;
        _host.Settings.Theme = AppTheme.Dark;
        _host.Settings.KeepRunningInNotificationArea = false;

        var reread = new AppSettings(new AppRegistry(_host.Registry.RootPath));
        Assert.Equal(AppTheme.Dark, reread.Theme);
        Assert.False(reread.KeepRunningInNotificationArea);
        Assert.Equal(["Theme", "KeepRunningInNotificationArea"], named);

        _host.Registry.SetInt("", "Theme", 7);
        Assert.Equal(AppTheme.System, reread.Theme);
    }

    [Fact]
    public void BackupRestoresTheTasksItSaved()
    {
        var task = _host.AddTask(@"C:\A", @"D:\B", SyncMode.BToA, t =>
        {
            t.IgnoredFolderPaths = ["Cache"];
            t.LastSyncedAt = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        });
        var document = BackupFile.Encode(_host.Store.All());

        _host.Store.Delete(task.Id);
        var restored = BackupFile.Decode(document);
        Assert.True(_host.Coordinator.TryWhenIdle(() => _host.Store.ReplaceAll(restored)));

        var back = Assert.Single(_host.Store.All());
        Assert.Equal((task.Id, SyncMode.BToA, "Cache", task.LastSyncedAt), (back.Id, back.Mode, back.IgnoredFolderPaths[0], back.LastSyncedAt));
        Assert.Throws<BackupFormatException>(() => BackupFile.Decode("{\"not\":\"a list\"}"u8.ToArray()));
    }
}
