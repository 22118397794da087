/*
 * Holds the overlay window's shared static data and its small nested helper types. It covers
 * brushes and colour palettes built once by helper methods, two brush caches, monitor-info struct
 * sizes, two case-insensitive process-name sets and a list of install-path fragments. The nested
 * classes carry state into callbacks. ModuleRegistration builds a module on first request.
 * MonitorEnumState collects monitor handles and info. VpnToggleContext toggles the VPN and then
 * posts a live event back through the window's Dispatcher. LiveBannerUpdate writes straight into
 * the owner's banner controls and dismiss timer, so it has to run on the UI thread.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using App.Services;
using tabletka;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Core;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Static, so one value is shared by every OverlayWindow in the process.
    /// </summary>
    public static bool AllowExplicitExit { get; set; }

    private static readonly SolidColorBrush IdleDotBrush = CreateFrozenBrush(226, 232, 240);
    private static readonly SolidColorBrush ResetDotBrush = CreateFrozenBrush(203, 213, 225);
    private static readonly Brush IdleRimBrush = CreateFrozenRimBrush(Color.FromArgb(85, 248, 250, 252), Color.FromArgb(24, 148, 163, 184));
    private static readonly Brush ResetRimBrush = CreateFrozenRimBrush(Color.FromArgb(54, 226, 232, 240), Color.FromArgb(14, 226, 232, 240));
    /// <summary>
    /// ConcurrentDictionary lets more than one thread read and add entries without a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, SolidColorBrush> BrushCache = new();

    /// <summary>
    /// Pairs a module's key, type and name key with a factory, so the module is only built when
    /// something first asks for it.
    /// </summary>
    private sealed class ModuleRegistration
    {
        public required string Key { get; init; }
        public required Type ModuleType { get; init; }
        public required string NameLocaleKey { get; init; }
        public required Func<IIslandModule> Factory { get; init; }
        public IIslandModule? Instance { get; private set; }
        public bool IsCreated => Instance is not null;

        /// <summary>
        /// Used with an object initializer, and the required modifiers make the compiler insist
        /// that Key, ModuleType, NameLocaleKey and Factory are all set there.
        /// </summary>
        public ModuleRegistration() { }

        /// <summary>
        /// SetsRequiredMembers lets callers use this constructor without an initializer, because it
        /// assigns every required member itself. Instance is set at once, so IsCreated is true from
        /// the start.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
        public ModuleRegistration(IIslandModule existing)
        {
            // Key is the runtime type's simple name, so a module of type WeatherModule gets the
            // key "WeatherModule".
            Key = existing.GetType().Name;
            ModuleType = existing.GetType();
            // Here NameLocaleKey holds the module's Name, but GetDisplayName never reads it in
            // this case because Instance is already set.
            NameLocaleKey = existing.Name;
            Instance = existing;
            Factory = () => existing;
        }

        /// <summary>
        /// The first call runs Factory and stores its result in Instance. Later calls return that
        /// stored object and never call Factory again.
        /// </summary>
        public IIslandModule GetOrCreate() => Instance ??= Factory();

        // Return the user's translated name without forcing module construction.
        public string GetDisplayName() => Instance is null
            ? LocalizationService.T(NameLocaleKey)
            : LocalizationService.TranslateModuleName(Instance.Name);
    }

    private static readonly (Color Outer, Color Inner, Color Core) SignatureCyanPalette =
        (Color.FromRgb(0x7D, 0xD3, 0xFC), Color.FromRgb(0x38, 0xBD, 0xF8), Color.FromRgb(0x02, 0x84, 0xC7));

    // White-gray islands are milky and easily washed out. Use very bright, readable values.
    private static readonly (Color Outer, Color Inner, Color Core) MonoWhitePalette =
        (Color.FromRgb(255, 255, 255), Color.FromRgb(226, 232, 240), Color.FromRgb(148, 163, 184));

    /// <summary>
    /// Mutable, and it starts with the same three colours as SignatureCyanPalette, so it stays cyan
    /// until something assigns it.
    /// </summary>
    private static (Color Outer, Color Inner, Color Core) _cachedWinAccentTuple =
        (Color.FromRgb(0x7D, 0xD3, 0xFC), Color.FromRgb(0x38, 0xBD, 0xF8), Color.FromRgb(0x02, 0x84, 0xC7));

    private static readonly ConcurrentDictionary<ulong, LinearGradientBrush> AccentGradientCache = new();

    /// <summary>
    /// Computed once with Marshal.SizeOf. Win32 requires a MONITORINFO or MONITORINFOEX to carry
    /// its own size in cbSize before GetMonitorInfo fills it.
    /// </summary>
    private static readonly int MonitorInfoSize = Marshal.SizeOf<MONITORINFO>();
    private static readonly int MonitorInfoExSize = Marshal.SizeOf<MONITORINFOEX>();

    /// <summary>
    /// Matching ignores case, so "Discord" and "DISCORD" both hit the "discord" entry.
    /// </summary>
    private static readonly HashSet<string> NonGameProcessBlacklist = new(StringComparer.OrdinalIgnoreCase)
    {
        "iexplore", "brave", "opera", "vivaldi", "firefox",
        "notepad", "wordpad", "winword", "excel", "powerpnt",
        "explorer", "dwm", "taskmgr", "cmd", "powershell",
        "pwsh", "windowsterminal", "wt", "code", "visualstudio",
        "devenv", "notepad++", "fotosizer", "irfanview",
        "discord", "telegram", "whatsapp", "viber",
        "olimp", "betcity", "fonbet", "ligastavok", "parimatch", "melbet", "1xbet", "leon", "winline", "marathonbet",
        "tconsole", "terminal", "postman", "insomnia",
        "obsidian", "obsidiandev",
        "spotify", "foobar2000", "aimp", "musicbee",
        "skype", "zoom", "slack", "teams",
        "photoshop", "illustrator", "indesign",
        "premiere", "aftereffects", "afterfx",
        "blender", "maya", "max3dsmax", "cinema4d",
        "invidia", "nvidia", "geforce",
    };

    /// <summary>
    /// The comparer ignores case, so names that differ only in case collapse into one entry, as do
    /// exact repeats such as "DayZ". HashSet.Add just returns false for them, so the initializer
    /// does not throw.
    /// </summary>
    private static readonly HashSet<string> KnownGameProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "DayZ_x64", "DayZ64", "DayZ", "DayZServer_x64", "DayZ_BE",
        "EscapeFromTarkov", "EFT",
        "ArmA3_x64", "arma3", "ArmA2", "ArmA2OA", "DayZ",
        "javaw", "javaos_aw",
        "RustClient", "Rust",
        "StarRail", "StarRailQT",
        "csgo", "cs2", "CounterStrike2",
        "dota2",
        "leagueClientUx", "LeagueClientUx", "LeagueClient",
        "VALORANT-Win64-Shipping", "VALORANT",
        "GTA5", "GTAV",
        "r5apex", "R5Apex",
        "BeamNG.drive", "BeamNG.TechPC",
        "hearts_of_iron_iv",
        "WoW", "WowClassic",
        "FiveM", "FiveM_Demo",
        "cslol-manager", "FortniteClient-Win64-Shipping",
        "simrisingsource", "MenwarS", "MenWarSS", "MenWarS_x64",
        "MechWarriorOnline", "GameSalad",
        "Unreal_Tournament_2014",
        "ShadowOfWar",
        "TheWitcher2DX11", "WitcherControl", "WitcherDX12", "Witcher3DX11", "Witcher3", "Witcher4", "WitcherControlDX12", "Witcher2",
        "Aydreams_Edge_UE4_Game", "Aydreams_Edge_UE4_Game-Win64-Shipping", "TriggerCuts_High",
        "Serce_o_Setki_Lat_UE4_Game", "Serce_o_Setki_Lat_UE4_Game-Win64-Shipping",
        "Welcome_2_oundation", "Welcome_2_oundation-Win64-Shipping",
        "KiritoMayo", "KiritoMayo-Win64-Shipping",
        "UnrealPupil", "UnrealPupil-Win64-Shipping",
        "HuntShowdown", "notch",
        "Borderlands3", "pBorderlands3",
        "Palia",
        "WarThunder", "war_thunder", "warthunder",
        "Tay3", "Tay_2",
        "Woohooah", "loader",
        "ScKrtax", "Crimsonica", "ShakeTights", "TiKC", "TSLRemaster", "TSLRemaster-Win64-Shipping",
        "clair_obscur",
        "Helltaker",
        "vampireBIA", "VampireBIA",
        "OblivionRemastered", "OblivionRemastered-Win64-Shipping",
        "PrincesQuest98", "PrincesQuest98-Win64-Shipping",
        "RationalIslet",
        "PirateOnPlanet",
        "Standoff2", "Standoff2-Win64-Shipping",
        "mg_client",
        "FollowTheDora",
        "BitComet",
        "TheTalosPrincipleVR", "TheTalosPrincipleVR-Win64-Shipping",
        "CodBlack", "COD_BO1", "CoD4MP", "CoDWAW",
        "Trackmania2",
        "ffxiv_dx11", "ffxiv", "ffxiv_dx9",
        "saints", "RDR2",
        "Cronos", "Cronos (Steam)",
        "WWSBPro", "WIZARDSGAME", "WorldWarShip",
        "acs", "ashes_of_singularity",
        "ffgame", "BF-1", "BF3", "BF2", "BF4",
        "Project1", "Project2", "Project3", "Project4",
        "Deadlock",
        "homm3_win", "homm5", "HOMM4_CD_V1_2",
        "tekken_hack", "tekken",
        "balanceArmy",
        "Oblivion", "OblivionRemastered",
        "fallout3", "falloutnv",
        "deadspace",
        "TooHuman",
        "RPCS3",
        "rdr",
        "ERICA", "erica", "ERICA_CD_V1_0", "ERICA_Youth",
        "g1remake",
        "Empires",
        "PathofExile", "PathOfExile", "PathOfExileSteam",
        "tombraider", "TombRaiderChronicles", "tombraiderpcrestored",
        "PirateOnPlanet", "rdr2",
        "FAA", "FAC", "FDF", "FM",
        "fortnite", "FortniteClient-Win64-Shipping",
        "csgoq",
        "discoverd", "table_of_content",
        "bfv", "bfhp", "bfv2",
        "DiRE", "DiRE_DX11",
        "Free the commando",
        "iw3sp", "iw4mp",
        "acaowgame", "uccw2", "ac1",
        "puzzle.mydom",
        "singularity",
        "ScummVM", "scummvm",
        "terzetto",
        "Titanfall", "titanfall2",
        "tg_1",
        "Dishonored", "DishongedDefinative",
        "CityofMembers",
        "plaguecdtest",
        "OmiGOS",
        "bms",
        "Apex", "linewar", "Marathon",
        "Metro4ds", "metro", "metro2033", "metroll",
        "panzar8",
        "ZombiU", "zombu3",
        "bit_generations",
        "WormsArmageddon",
        "NeedForHeroesX2", "NFSHP",
        "MaudiolZ", "Magicteu",
        "KnightsOnline",
        "latit1", "latour1", "LoLLauncher", "LoLClient",
        "creatures_exes", "creatures_exes_tools",
        "Spellforce",
        "Pirates", "pirates",
        "SpaceCrew",
        "smartass",
        "BioHazardWolfContBS",
        "dcw",
        "serious_sam_7", "sspaeuwin", "seriousA",
        "blasteroids_hq", "BlasTEroidS_Win2k",
        "WindowsXP", "Menttr",
        "eden", "EvdiaLauncher",
        "FalloutL5",
        "bfw",
        "Unrealtest",
        "Alliance",
        "newEra", "newola",
        "BMW41",
        "KillingFloor",
        "wizard",
        "Oblivion2",
        "bgame", "Billypedia", "grh2",
        "Cubes3",
        "Barcode", "Barcodez",
        "Simple_Pinball",
        "ml_arena", "mlpc", "ml",
        "McStorage", "mc",
        "Running_Cat", "ScumAndVillainy", "LineOfSight", "OddSquirrel", "Game3", "Game4", "Game5"
    };

    /// <summary>
    /// Fragments are lowercase and use backslashes, matching the Windows path form.
    /// </summary>
    private static readonly string[] KnownGamePathMarkers =
    [
        "steamapps\\common", "steam\\steamapps",
        "epicgames", "epic games",
        "battle.net", "rockstar games",
        "steamlibrary\\steamapps\\common",
        "renpy", "rpgmv", "rpgmz", "godot", "unity",
    ];

    /// <summary>
    /// Each of these brushes is built once and shared by all instances rather than being allocated
    /// again on every restyle.
    /// </summary>
    private static readonly SolidColorBrush PinBtnActiveBgBrush = CreateFrozenModuleBrush(255, 248, 250, 252);
    private static readonly SolidColorBrush PinBtnActiveFgBrush = CreateFrozenModuleBrush(255, 9, 10, 14);
    private static readonly SolidColorBrush PinBtnIdleBgBrush   = CreateFrozenModuleBrush(20, 226, 232, 240);
    private static readonly SolidColorBrush PinBtnIdleFgBrush   = CreateFrozenModuleBrush(255, 148, 163, 184);

    private static readonly SolidColorBrush ModBadgeOnBg   = GetFrozenBrush(46, 52, 211, 153);
    private static readonly SolidColorBrush ModBadgeOffBg  = GetFrozenBrush(24, 100, 116, 139);
    private static readonly SolidColorBrush ModBadgeOnFg   = GetFrozenBrush(255, 110, 231, 183);
    private static readonly SolidColorBrush ModBadgeOffFg  = GetFrozenBrush(255, 100, 116, 139);
    private static readonly SolidColorBrush ModTileOnBg    = GetFrozenBrush(28, 56, 189, 248);
    private static readonly SolidColorBrush ModTileOffBg   = GetFrozenBrush(16, 148, 163, 184);
    private static readonly SolidColorBrush ModTileOnBorder  = GetFrozenBrush(88, 56, 189, 248);
    private static readonly SolidColorBrush ModTileOffBorder = GetFrozenBrush(34, 148, 163, 184);
    private static readonly SolidColorBrush ModTitleOnFg   = GetFrozenBrush(255, 241, 245, 249);
    private static readonly SolidColorBrush ModTitleOffFg  = GetFrozenBrush(255, 148, 163, 184);
    /// <summary>
    /// One easing instance is shared by every animation that uses it.
    /// </summary>
    private static readonly CubicEase EaseOutCubic = CreateFrozenEaseOut();
    private static readonly FontFamily PagerDisplayFont = new("Zinc Sans Bold");
    private static readonly FontFamily VersionTextFont = new("Cascadia Mono SemiBold");
    private static readonly SolidColorBrush HeaderActiveBgBrush = CreateFrozenUiBrush(255, 248, 250, 252);
    private static readonly SolidColorBrush HeaderActiveFgBrush = CreateFrozenUiBrush(255, 9, 10, 14);
    private static readonly SolidColorBrush HeaderIdleBgBrush   = CreateFrozenUiBrush(24, 226, 232, 240);
    private static readonly SolidColorBrush HeaderIdleFgBrush   = CreateFrozenUiBrush(255, 203, 213, 225);
    private static readonly SolidColorBrush TabIdleBgBrush   = CreateFrozenUiBrush(22, 226, 232, 240);
    private static readonly SolidColorBrush TabIdleBorderBrush = CreateFrozenUiBrush(40, 148, 163, 184);
    private static readonly SolidColorBrush TabIdleFgBrush   = CreateFrozenUiBrush(255, 226, 232, 240);
    private static readonly SolidColorBrush PagerIdleBrush   = CreateFrozenUiBrush(255, 148, 163, 184);
    private static readonly SolidColorBrush PagerPinnedBrush = CreateFrozenUiBrush(255, 255, 255, 255);
    private static readonly SolidColorBrush PagerHoverBrush  = CreateFrozenUiBrush(255, 226, 232, 240);
    private static readonly SolidColorBrush UpdateAlertDotBrush = CreateFrozenUiBrush(255, 239, 68, 68);

    /// <summary>
    /// As a record it compares by value: two entries are equal only when the handle, name, index,
    /// sizes, both rectangles and both scale factors all match.
    /// </summary>
    private sealed record ConnectedMonitorInfo(
        IntPtr Handle,
        string DeviceName,
        int Index,
        bool IsPrimary,
        int WidthPx,
        int HeightPx,
        RECT MonitorRect,
        RECT WorkRect,
        double ScaleX,
        double ScaleY);

    /// <summary>
    /// Mutable per-dot state: which module slot the dot maps to and whether it is currently active
    /// or pinned.
    /// </summary>
    private sealed class PagerDotState
    {
        public int MappedModuleIndex;
        public bool IsActive;
        public bool IsPinned;
    }

    /// <summary>
    /// Carries the result list into an instance-method callback, so the callback needs no captured
    /// closure.
    /// </summary>
    private sealed class MonitorEnumState
    {
        /// <summary>
        /// Starts as null, so it must be assigned before OnMonitorEnumerated runs, or the Add call
        /// throws.
        /// </summary>
        public List<(nint, MONITORINFOEX)> raw = null!;

        internal bool OnMonitorEnumerated(nint hMon, nint hdc, ref RECT clip, nint data)
        {
            // cbSize must be set before the call, or the Win32 info query rejects the struct.
            var info = new MONITORINFOEX { cbSize = MonitorInfoExSize };
            // A monitor whose info query fails is left out of raw, not added half-filled.
            if (GetMonitorInfoEx(hMon, ref info))
                raw.Add((hMon, info));
            // Returning true whatever the query's outcome tells the monitor enumeration to go on,
            // so one failed monitor does not end the walk.
            return true;
        }
    }

    /// <summary>
    /// Holds what the toggle needs after its await: the manager, the direction of the switch and
    /// the window to report to.
    /// </summary>
    private sealed class VpnToggleContext
    {
        public VpnManager Vpn = null!;
        public bool turningOff;
        public OverlayWindow Owner = null!;

        internal async Task ToggleAndReportAsync()
        {
            // ConfigureAwait(false) means the code after this line may resume on a pool thread,
            // which is why the report below goes through the Dispatcher. An exception from
            // ToggleAsync surfaces to whoever awaits this task, and then nothing is reported.
            await Vpn.ToggleAsync().ConfigureAwait(false);
            // When switching off, no banner is raised at all.
            if (!turningOff)
            {
                // Read once after the toggle, so the status, error and node shown all come from
                // the same snapshot object.
                var live = Vpn.LiveStatus;
                string msg;
                if (live.Status != VpnConnectionStatus.Connected)
                {
                    // For example, a Disconnected status with LastError "timeout" gives "VPN:
                    // timeout". A blank error uses the localized fallback text.
                    msg = "VPN: " + (string.IsNullOrWhiteSpace(live.LastError)
                        ? LocalizationService.T(LocalizationService.Keys.VpnNotConnectedFallback)
                        : live.LastError);
                }
                else
                {
                    // For example, a node named "Frankfurt" with HttpPort 8080 gives "VPN:
                    // Frankfurt | HTTP:8080". With no active node, the localized no-server text
                    // takes the name's place.
                    msg = $"VPN: {live.ActiveNode?.Name ?? LocalizationService.T(LocalizationService.Keys.NoServerSelected)} | HTTP:{Vpn.Snapshot.HttpPort}";
                }

                // A connected result shows as Success, any other status in the Critical colour.
                var kind = live.Status == VpnConnectionStatus.Connected ? LiveEventKind.Success : LiveEventKind.Critical;
                // BeginInvoke queues TriggerLiveEvent on the window's UI thread and does not wait
                // for it, so this task can finish before the banner appears.
                Owner.Dispatcher.BeginInvoke(new Action(() => Owner.TriggerLiveEvent(msg, kind, 4, false)));
            }
        }
    }

    /// <summary>
    /// Carries one banner request (owner, kind, text, duration) into ApplyLiveBanner.
    /// </summary>
    private sealed class LiveBannerUpdate
    {
        public OverlayWindow Owner = null!;
        public LiveEventKind kind;
        public string message = string.Empty;
        public int seconds;

        internal void ApplyLiveBanner()
        {
            // Builds the banner visuals if needed. If they still don't exist afterwards, the
            // method quits before touching anything.
            Owner.EnsureLiveBannerVisual();
            if (Owner._liveBannerOverlay == null || Owner._liveBannerText == null) return;

            // Info is blue, Warning amber and Critical rose. Success and any other kind fall
            // through to green.
            Color borderColor = kind switch
            {
                LiveEventKind.Info => Color.FromRgb(56, 189, 248),
                LiveEventKind.Warning => Color.FromRgb(251, 191, 36),
                LiveEventKind.Critical => Color.FromRgb(244, 63, 94),
                _ => Color.FromRgb(52, 211, 153)
            };

            // A new brush and shadow are made on each call, since the colour changes with every
            // request.
            Owner._liveBannerOverlay.BorderBrush = new SolidColorBrush(borderColor);
            Owner._liveBannerOverlay.Effect = new DropShadowEffect { Color = borderColor, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.75 };
            Owner._liveBannerText.Text = message;
            Owner._liveBannerText.Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252));
            Owner._liveBannerOverlay.Visibility = Visibility.Visible;
            Owner._isLiveBannerActive = true;

            // Stopping first means a new banner restarts the countdown from its full duration,
            // instead of inheriting whatever time the previous banner had left.
            Owner._liveEventDismissTimer?.Stop();
            // With no timer, the banner is shown but nothing in this method schedules its
            // dismissal.
            if (Owner._liveEventDismissTimer != null)
            {
                // Clamped to 3–30 seconds: 1 becomes 3, 4 stays 4, and 45 becomes 30.
                Owner._liveEventDismissTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(seconds, 3, 30));
                Owner._liveEventDismissTimer.Start();
            }
        }
    }

    private sealed partial class CardProcessContext
    {
        /// <summary>
        /// All fields start unset, so whoever creates the context must assign the host window and
        /// the target card before use.
        /// </summary>
        public OverlayWindow HostWindow = null!;
        public Border targetCard = null!;
        public MetricKind kind;
    }
}
