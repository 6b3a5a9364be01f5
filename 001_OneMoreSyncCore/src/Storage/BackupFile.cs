/*
 * Turns the task list into the backup document and back. The document is a JSON array of
 * BackupTask records; the mode is written by name and the last sync as Unix seconds. Decoding
 * refuses anything that is not such an array, and gives each task without a readable id a new one.
 */
using System.Text.Json;
using OneMoreSync.Core.Models;

namespace OneMoreSync.Core.Storage;

/// <summary>The file is not a backup this program can read.</summary>
public sealed class BackupFormatException(string message) : Exception(message);

public static class BackupFile
{
    public static string DefaultFileName(DateTime now) => $"One More Sync Backup {now:yyyy-MM-dd HHmm}.json";

    public static byte[] Encode(IReadOnlyList<SyncTask> tasks) =>
        JsonSerializer.SerializeToUtf8Bytes(tasks.Select(ToBackup).ToList(), BackupJsonContext.Default.ListBackupTask);

    public static IReadOnlyList<SyncTask> Decode(byte[] document)
    {
        List<BackupTask>? backup;
        try
        {
            backup = JsonSerializer.Deserialize(document, BackupJsonContext.Default.ListBackupTask);
        }
        catch (JsonException)
        {
            throw new BackupFormatException("The file couldn’t be read as a list of sync tasks.");
        }

        if (backup is null || backup.Contains(null!))
            throw new BackupFormatException("The file couldn’t be read as a list of sync tasks.");
        return backup.Select(FromBackup).ToList();
    }

    private static BackupTask ToBackup(SyncTask task) => new()
    {
        Id = task.Id.ToString("D"),
        Name = task.Name,
        FolderAPath = task.FolderAPath,
        FolderBPath = task.FolderBPath,
        SyncMode = task.Mode.ToString(),
        IntervalHours = task.IntervalHours,
        LastSyncedAt = task.LastSyncedAt?.ToUnixTimeMilliseconds() / 1000.0,
        IsSyncing = task.IsSyncing,
        SyncStoppedDuringExecution = task.SyncStoppedDuringExecution,
        IsPaused = task.IsPaused,
        PurgeDestination = task.PurgeDestination,
        CrcVerificationEnabled = task.CrcVerificationEnabled,
        IgnoredFolderPaths = [.. task.IgnoredFolderPaths],
    };

    private static SyncTask FromBackup(BackupTask backup) => new()
    {
        Id = Guid.TryParse(backup.Id, out var id) ? id : Guid.NewGuid(),
        Name = backup.Name,
        FolderAPath = backup.FolderAPath,
        FolderBPath = backup.FolderBPath,
        Mode = Enum.TryParse<SyncMode>(backup.SyncMode, ignoreCase: true, out var mode) ? mode : SyncMode.AToB,
        IntervalHours = backup.IntervalHours,
        LastSyncedAt = backup.LastSyncedAt is { } seconds ? DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000)) : null,
        SyncStoppedDuringExecution = backup.SyncStoppedDuringExecution,
        IsPaused = backup.IsPaused,
        PurgeDestination = backup.PurgeDestination,
        CrcVerificationEnabled = backup.CrcVerificationEnabled,
        IgnoredFolderPaths = backup.IgnoredFolderPaths ?? [],
    };
}
