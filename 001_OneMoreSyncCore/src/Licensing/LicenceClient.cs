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
    Unreachable,
    Revoked,
    Done = Ok,
    Refused = BadKey,
    DeviceLimit = Limited,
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

/// <summary>The licence service: moves a PC onto a key, and off it again.</summary>
public interface ILicenceService
{
    Task<LicenceReply> ActivateAsync(string key, string device, string? name, CancellationToken cancellation = default);

    Task<LicenceReply> ReleaseAsync(string key, string device, CancellationToken cancellation = default);
}

/// <summary>
/// Talks to the licence service over HTTP: each call posts an <see cref="ActivateRequest"/> and
/// sorts the <see cref="ServiceAnswer"/> into a <see cref="LicenceReply"/>. A failed connection or
/// an answer that can't be read is Unreachable.
/// </summary>
public sealed class HttpLicenceService(string serviceUrl, HttpMessageHandler? handler) : ILicenceService
{
    private readonly HttpClient _http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
    {
        BaseAddress = new Uri(serviceUrl.EndsWith('/') ? serviceUrl : serviceUrl + "/"),
        Timeout = TimeSpan.FromSeconds(30),
    };

    public Task<LicenceReply> ActivateAsync(string key, string device, string? name, CancellationToken cancellation = default) =>
        PostAsync("api/licence/activate", new ActivateRequest { Key = key, Device = device, Name = name }, cancellation);

    public Task<LicenceReply> ReleaseAsync(string key, string device, CancellationToken cancellation = default) =>
        PostAsync("api/licence/release", new ActivateRequest { Key = key, Device = device }, cancellation);

    private async Task<LicenceReply> PostAsync(string path, ActivateRequest request, CancellationToken cancellation)
    {
        const string unreachable = "We couldn’t reach wellatec.com. Check the internet connection and try again.";
        ServiceAnswer? answer;
        try
        {
            using var reply = await _http.PostAsJsonAsync(path, request, cancellation).ConfigureAwait(false);
            answer = await reply.Content.ReadFromJsonAsync<ServiceAnswer>(cancellation).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException
            or (OperationCanceledException and not TaskCanceledException { CancellationToken.IsCancellationRequested: true }))
        {
            return new LicenceReply(LicenceReplyKind.Unreachable, unreachable);
        }

        if (answer is null)
            return new LicenceReply(LicenceReplyKind.Unreachable, unreachable);
        var message = answer.Message ?? "";
        return answer.Error switch
        {
            null when answer.Activation is not null || answer.Released == true =>
                new LicenceReply(LicenceReplyKind.Done, message, answer.Activation, answer.Active ?? 0, answer.Max ?? 0),
            "revoked" => new LicenceReply(LicenceReplyKind.Revoked, message),
            "device_limit" => new LicenceReply(LicenceReplyKind.DeviceLimit, message, null, answer.Active ?? 0, answer.Max ?? 0),
            "in_use" => new LicenceReply(LicenceReplyKind.InUse, message),
            null => new LicenceReply(LicenceReplyKind.Unreachable, unreachable),
            _ => new LicenceReply(LicenceReplyKind.Refused, message.Length > 0 ? message : "This key isn’t valid."),
        };
    }
}
