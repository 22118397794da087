namespace tabletka.Core;

/// <summary>
/// Locale keys of the module tabs, passed to OverlayWindow.RegisterModule. Before a module is
/// created its name is LocalizationService.T of this key; afterwards it is the module's own Name,
/// so each key is the one that module's Name translates.
/// </summary>
public static class OverlayTabNames
{
    public const string Media = "Module_Media";
    public const string Hud = nameof(Hud);
    public const string Recorder = nameof(Recorder);
    public const string CryptoRates = "rates";
    public const string News = "Новости";
    public const string Traffic = "traffic";
    public const string Downloader = nameof(Downloader);
    public const string Torrents = "torrents";
    public const string FileShelf = nameof(FileShelf);
    public const string Clipboard = nameof(Clipboard);
    public const string Snippets = nameof(Snippets);
    public const string QuickTools = nameof(QuickTools);
    public const string ServerPulse = "serverpulse.name";
    public const string Timer = "timer_module_name";
    public const string Hydration = "hydration.module.name";
    public const string SmokeTracker = "mod.smoke.name";
}
