using System.Text.Json.Serialization;

namespace tabletka.Models;

/// <summary>
/// Relay addresses and pairing of this device, stored encrypted by RelayAuthStore, which fills the
/// blank addresses and DeviceId on load.
/// </summary>
public sealed class RelayAuthState
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceToken { get; set; } = string.Empty;
    public string? RoomId { get; set; } = string.Empty;
    public string RelayHttpUrl { get; set; } = string.Empty;
    public string RelayWsUrl { get; set; } = string.Empty;

    /// <summary>Paired once the relay has issued a device token; unpairing clears it.</summary>
    [JsonIgnore]
    public bool IsPaired => !string.IsNullOrWhiteSpace(DeviceToken);
}
