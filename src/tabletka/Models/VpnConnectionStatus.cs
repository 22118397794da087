namespace tabletka.Models;

public enum VpnConnectionStatus
{
    Disconnected,
    DownloadingCore,
    Connecting,
    Connected,
    Error
}
