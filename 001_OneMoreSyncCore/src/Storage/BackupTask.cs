/*
 * Holds one backup task as a mutable record. System.Text.Json maps its properties to the camelCase
 * names given by the attributes, so renaming a C# property leaves the JSON unchanged. Strings
 * default to empty and IntervalHours to 24, so fields absent from the JSON keep those values after
 * deserialization.
 */
using System.Text.Json.Serialization;

namespace OneMoreSync.Core.Storage;

/// <summary>
/// A backup sync folder pair with its persisted settings, serialized as JSON.
/// </summary>
public sealed class BackupTask
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("folderAPath")]
    public string FolderAPath { get; set; } = "";

    [JsonPropertyName("folderBPath")]
    public string FolderBPath { get; set; } = "";

    [JsonPropertyName("syncMode")]
    public string SyncMode { get; set; } = "";

    [JsonPropertyName("intervalHours")]
    public int IntervalHours { get; set; } = 24;

    /// <summary>
    /// A number rather than a date type; null when no value is present in the JSON.
    /// </summary>
    [JsonPropertyName("lastSyncedAt")]
    public double? LastSyncedAt { get; set; }

    [JsonPropertyName("isSyncing")]
    public bool IsSyncing { get; set; }

    [JsonPropertyName("syncStoppedDuringExecution")]
    public bool SyncStoppedDuringExecution { get; set; }

    [JsonPropertyName("isPaused")]
    public bool IsPaused { get; set; }

    [JsonPropertyName("purgeDestination")]
    public bool PurgeDestination { get; set; }

    [JsonPropertyName("crcVerificationEnabled")]
    public bool CrcVerificationEnabled { get; set; }

    [JsonPropertyName("folderABookmarkKey")]
    public string FolderABookmarkKey { get; set; } = "";

    [JsonPropertyName("folderBBookmarkKey")]
    public string FolderBBookmarkKey { get; set; } = "";

    /// <summary>
    /// Nullable, so a missing entry stays null rather than becoming an empty list.
    /// </summary>
    [JsonPropertyName("ignoredFolderPaths")]
    public List<string>? IgnoredFolderPaths { get; set; }
}
