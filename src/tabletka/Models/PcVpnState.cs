using System.Collections.Generic;

namespace tabletka.Models;

/// <summary>
/// The VPN state VpnManager saves: the subscription, its nodes and the connection settings. The
/// ports default to the values VpnManager.LoadState restores out-of-range ports to.
/// </summary>
public sealed class PcVpnState
{
    /// <summary>
    /// What "reset to defaults" puts in the custom domain boxes. Empty, because the built-in
    /// direct domains are always added by SubscriptionParser.BuildConfigJson itself.
    /// </summary>
    public const string DefaultDirectDomains = "";
    public const string DefaultProxyDomains = "";
    public const string DefaultBlockDomains = "";

    public string OrderId { get; set; } = string.Empty;
    public string SubscriptionUrlOrKey { get; set; } = string.Empty;
    public string PlanId { get; set; } = string.Empty;
    public string ExpiresIso { get; set; } = string.Empty;
    public string ProfileTitle { get; set; } = string.Empty;
    public long UsedBytes { get; set; }
    public long TotalBytes { get; set; }
    public bool IsPackageEnded { get; set; }
    public int? PanelRemainingDays { get; set; }
    public string ActiveNodeId { get; set; } = string.Empty;
    public List<VpnNodeEntry> Nodes { get; set; } = new();

    /// <summary>VpnManager.ModeSmartRuDirect or VpnManager.ModeFullTunnelGlobal; read by VpnManager.GetRoutingMode.</summary>
    public string RoutingMode { get; set; } = string.Empty;
    public bool EnableSystemProxy { get; set; }
    public bool AutoConnectOnStartup { get; set; }
    public bool AllowLan { get; set; }
    /// <summary>Defaults to true like the directByProtocol parameter of SubscriptionParser.BuildConfigJson.</summary>
    public bool BypassBitTorrent { get; set; } = true;
    public int SocksPort { get; set; } = 10808;
    public int HttpPort { get; set; } = 10809;
    public string CustomDirectDomains { get; set; } = DefaultDirectDomains;
    public string CustomProxyDomains { get; set; } = DefaultProxyDomains;
    public string CustomBlockDomains { get; set; } = DefaultBlockDomains;
}
