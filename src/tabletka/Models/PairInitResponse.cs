namespace tabletka.Models;

/// <summary>The relay's answer to a pairing request, read with case-insensitive names.</summary>
public sealed class PairInitResponse
{
    public string PairCode { get; set; } = string.Empty;
    public string DeviceToken { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    /// <summary>Seconds the pair code stays valid.</summary>
    public int ExpiresIn { get; set; }
}
