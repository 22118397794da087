namespace tabletka.Models;

/// <summary>One server of a subscription, as parsed from its share link by SubscriptionParser.</summary>
public sealed class VpnNodeEntry
{
    public string Id { get; set; } = string.Empty;
    public string RawUri { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Uuid { get; set; } = string.Empty;
    public string Flow { get; set; } = string.Empty;
    public string Security { get; set; } = string.Empty;
    public string Sni { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public string ShortId { get; set; } = string.Empty;
    public string? SpiderX { get; set; } = string.Empty;
    public string? Network { get; set; } = string.Empty;
    public string HeaderType { get; set; } = string.Empty;
    public string Alpn { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string HostHeader { get; set; } = string.Empty;
    public string? ServiceName { get; set; } = string.Empty;
}
