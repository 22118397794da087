using System.Collections.Generic;
using tabletka.Core;

namespace tabletka.Models;

/// <summary>
/// The settings saved in config.json by ConfigService. Defaults are the values the code falls back
/// to or resets to; blank water dates and timestamps are filled by ConfigService.NormalizeDailyState
/// on load.
/// </summary>
public sealed class AppConfig
{
    /// <summary>Language code ("ru", "en"); empty means the user's language is detected.</summary>
    public string Language { get; set; } = string.Empty;
    public string UpdateChannel { get; set; } = string.Empty;
    /// <summary>Address of the update manifest (JSON, see UpdateManifest); empty means no update is looked for.</summary>
    public string UpdateManifestUrl { get; set; } = string.Empty;
    public string? DownloadBaseDirectory { get; set; } = string.Empty;
    public string EncryptedDeezerArl { get; set; } = string.Empty;

    public AnchorPosition AnchorPoint { get; set; } = AnchorPosition.TopCenter;
    public double HorizontalOffsetRatio { get; set; }
    public MonitorMode MonitorMode { get; set; } = MonitorMode.FollowCursorDisplay;
    public string TargetMonitorDeviceName { get; set; } = string.Empty;
    public bool HideInFullscreen { get; set; }
    public bool EnableLiveEvents { get; set; } = true;
    public bool EnableGameModeGlow { get; set; }
    public string? GameModeGlowPreset { get; set; }
    public List<string>? CustomGameProcesses { get; set; } = new();
    public string? AudioGlowMode { get; set; }
    public double VisualizerGain { get; set; } = 1.0;
    public int SensorUpdateIntervalSeconds { get; set; } = 2;

    public List<string> DisabledModules { get; set; } = new();
    public int PinnedModuleIndex { get; set; } = -1;
    public int LastActiveModuleIndex { get; set; }

    public string NewsAlertKeywords { get; set; } = string.Empty;
    public string? NewsCity { get; set; } = string.Empty;
    public string TrafficOrigin { get; set; } = string.Empty;
    public string TrafficDestination { get; set; } = string.Empty;
    /// <summary>CoinGecko coin ids that the rates tab shows, in this order.</summary>
    public List<string> CryptoRatesCoins { get; set; } = new() { "bitcoin", "ethereum", "solana", "the-open-network" };
    public List<SnippetEntry> SavedSnippets { get; set; } = new();
    public List<ServerNodeEntry> ServerNodes { get; set; } = new();

    public int DailyWaterGoalMl { get; set; } = 2000;
    public int WaterSipMl { get; set; } = 250;
    public int ActiveHoursPerDay { get; set; } = 16;
    public bool WaterAutoSchedule { get; set; } = true;
    public int WaterReminderMinutes { get; set; } = 60;
    /// <summary>Local calendar day (yyyy-MM-dd) that DrankWaterMl and the timestamps below belong to.</summary>
    public string WaterDate { get; set; } = string.Empty;
    public int DrankWaterMl { get; set; }
    public string WaterDayStartUtcIso { get; set; } = string.Empty;
    public string LastWaterDrinkUtcIso { get; set; } = string.Empty;
    public string NextWaterReminderUtcIso { get; set; } = string.Empty;
}
