/*
 * The update.json document that an update source serves: the version on offer, the oldest Windows
 * build it runs on, its notes, one package per architecture and the publisher's signature over
 * UpdateManager.SignedText.
 */
using System.Text.Json.Serialization;

namespace OneMoreSync.Core.Updates;

public sealed class UpdatePackage
{
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
}

public sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("minimumOsBuild")] public int MinimumOsBuild { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("releaseNotesUrl")] public string? ReleaseNotesUrl { get; set; }
    [JsonPropertyName("packages")] public Dictionary<string, UpdatePackage> Packages { get; set; } = [];
    [JsonPropertyName("signature")] public string? Signature { get; set; }
}

[JsonSerializable(typeof(UpdateManifest))]
internal partial class UpdateJsonContext : JsonSerializerContext
{
}
