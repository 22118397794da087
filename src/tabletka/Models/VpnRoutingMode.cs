namespace tabletka.Models;

/// <summary>
/// The two routing modes the VPN settings tab offers, stored in PcVpnState.RoutingMode as
/// VpnManager.ModeSmartRuDirect and VpnManager.ModeFullTunnelGlobal.
/// </summary>
public enum VpnRoutingMode
{
    SmartRuDirect,
    FullVpn
}
