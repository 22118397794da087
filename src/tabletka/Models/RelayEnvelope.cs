using System.Text.Json;
using System.Text.Json.Serialization;

namespace tabletka.Models;

/// <summary>
/// One message on the relay socket, in both directions. The wire names are camelCase like the
/// payloads; Payload starts as an empty object, so an envelope sent without one (the heartbeat)
/// still serializes and a received one without it reads as having no properties.
/// </summary>
public sealed class RelayEnvelope
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonPropertyName("topic")]
    public string Topic { get; set; } = string.Empty;

    /// <summary>Unix time in milliseconds.</summary>
    [JsonPropertyName("ts")]
    public long Ts { get; set; }

    [JsonPropertyName("device")]
    public string Device { get; set; } = string.Empty;

    [JsonPropertyName("payload")]
    public JsonElement Payload { get; set; } = JsonSerializer.SerializeToElement(new { });
}
