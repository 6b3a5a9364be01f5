using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OneMoreSync.Core.Storage;

[JsonSerializable(typeof(List<BackupTask>))]
[JsonSourceGenerationOptions(WriteIndented = true)]
internal partial class BackupJsonContext : JsonSerializerContext
{
}
