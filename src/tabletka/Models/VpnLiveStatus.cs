using System;

namespace tabletka.Models;

/// <summary>A snapshot of the running connection, rebuilt by VpnManager on every change.</summary>
public sealed class VpnLiveStatus
{
    public VpnConnectionStatus Status { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
    public int? PingMs { get; set; }
    public string? XrayVersion { get; set; } = string.Empty;
    public bool IsCoreInstalled { get; set; }
    public bool IsSystemProxyApplied { get; set; }
    public int SocksPort { get; set; }
    public int HttpPort { get; set; }
    public bool AllowLan { get; set; }
    public DateTime? ConnectedSinceUtc { get; set; }
    public string ExternalIp { get; set; } = string.Empty;
    public string ExternalCountry { get; set; } = string.Empty;
    public string ExternalCity { get; set; } = string.Empty;
    public VpnNodeEntry? ActiveNode { get; set; }
}
