/*
 * Defines the reply kinds, the reply record callers get, and the JSON shapes for the activation
 * request and the service's answer, whose attribute names fix the field names.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OneMoreSync.Core.Licensing;

/// <summary>
/// What the licence service answered, sorted into kinds.
/// </summary>
public enum LicenceReplyKind
{
    Ok,
    BadKey,
    InUse,
    Limited,
    Unreachable
}

/// <summary>
/// Activation, Active and Max default to null and zero, so a reply can carry only a kind and
/// message.
/// </summary>
public sealed record LicenceReply(
    LicenceReplyKind Kind,
    string Message,
    string? Activation = null,
    int Active = 0,
    int Max = 0);

/// <summary>
/// The request body sent to the licence service.
/// </summary>
internal sealed class ActivateRequest
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("device")] public string Device { get; set; } = "";
    [JsonPropertyName("name")] public string? Name { get; set; }
}

/// <summary>
/// Every property is nullable, so a field the service omits deserializes as null rather than as
/// false or zero.
/// </summary>
internal sealed class ServiceAnswer
{
    [JsonPropertyName("activation")] public string? Activation { get; set; }
    [JsonPropertyName("released")] public bool? Released { get; set; }
    [JsonPropertyName("active")] public int? Active { get; set; }
    [JsonPropertyName("max")] public int? Max { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}
