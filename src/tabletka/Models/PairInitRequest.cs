using System.Text.Json.Serialization;

namespace tabletka.Models;

/// <summary>Body of the pairing request posted to the relay's HTTP address.</summary>
public sealed class PairInitRequest
{
    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("roomId")]
    public string RoomId { get; set; } = string.Empty;
}
