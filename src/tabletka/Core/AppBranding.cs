namespace tabletka.Core;

/// <summary>The window icon and the tray tooltip, before the update channel suffix is added.</summary>
public static class AppBranding
{
    public const string IconPackUri = "pack://application:,,,/Assets/tabletka.ico";
    public const string TrayTooltipEn = "tabletka";
    public const string TrayTooltipRu = "tabletka";
}
