/*
 * One sync task as the store keeps it: two folders, a direction, a schedule and the state of its
 * latest run. The store hands out copies, so changing one changes nothing until it goes back
 * through TaskStore.Save or TaskStore.Update.
 */
using System.Text.Json.Serialization;

namespace OneMoreSync.Core.Models;

/// <summary>Which way a task copies. The values follow the order of the editor's choices.</summary>
public enum SyncMode
{
    AToB,
    BToA,
    Bidirectional,
}

public static class SyncModeExtensions
{
    public static string DisplayName(this SyncMode mode) => mode switch
    {
        SyncMode.AToB => "A → B",
        SyncMode.BToA => "B → A",
        _ => "A ↔ B",
    };

    public static string AccessibleName(this SyncMode mode) => mode switch
    {
        SyncMode.AToB => "Folder A to Folder B",
        SyncMode.BToA => "Folder B to Folder A",
        _ => "Both ways",
    };
}

public sealed class SyncTask
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string FolderAPath { get; set; } = "";
    public string FolderBPath { get; set; } = "";
    public SyncMode Mode { get; set; }
    public int IntervalHours { get; set; } = 24;
    public DateTimeOffset? LastSyncedAt { get; set; }
    public bool IsSyncing { get; set; }
    public bool SyncStoppedDuringExecution { get; set; }
    public bool PendingResume { get; set; }
    public bool IsPaused { get; set; }
    public bool PurgeDestination { get; set; }
    public bool CrcVerificationEnabled { get; set; }
    public List<string> IgnoredFolderPaths { get; set; } = [];

    /// <summary>The name, or the last part of Folder A while the task has none.</summary>
    [JsonIgnore]
    public string DisplayName => Name.Trim().Length > 0 ? Name.Trim()
        : FolderAPath.Length > 0 ? Path.GetFileName(FolderAPath.TrimEnd('\\', '/')) is { Length: > 0 } last ? last : FolderAPath
        : "Untitled Sync Task";

    [JsonIgnore]
    public bool HasFolders => !string.IsNullOrWhiteSpace(FolderAPath) && !string.IsNullOrWhiteSpace(FolderBPath);

    /// <summary>When the schedule next makes the task due, or null when it has no schedule.</summary>
    public DateTimeOffset? NextScheduledSync() =>
        IntervalHours <= 0 ? null : LastSyncedAt is { } last ? last + TimeSpan.FromHours(IntervalHours) : DateTimeOffset.Now;

    public SyncTask Clone()
    {
        var copy = (SyncTask)MemberwiseClone();
        copy.IgnoredFolderPaths = [.. IgnoredFolderPaths];
        return copy;
    }
}
