using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using App.Services;
using tabletka.Services;

namespace tabletka.Core
{
    public partial class OverlayWindow : Window
    {
        // ------------------------------------------------------------------
        // Island geometry
        // ------------------------------------------------------------------

        private const double CompactWidth = 296;
        private const double CompactHeight = 38;
        private const double ExpandedWidth = 400;
        private const double ExpandedHeight = 250;
        private const double SettingsExpandedHeight = 480;
        /// <summary>
        /// Room left around the pill for the outer glow; also the padding the window box adds on
        /// each side (ComputeTargetWindowBox).
        /// </summary>
        private const double WindowGlowPad = 12;

        // ------------------------------------------------------------------
        // Settings labels and codes
        // ------------------------------------------------------------------

        private const string RussianGameGlowLabel = "Подсветка в играх";
        private const string BuiltInGameGlowLabel = "Game glow";
        private const string RussianLanyardTitleLabel = "Канал обновлений";
        private const string EnglishLanyardTitleLabel = "Update channel";
        private const string RussianOpenBtnLabel = "Открыть";
        private const string EnglishOpenBtnLabel = "Open";

        /// <summary>The update channel codes behind the two channel buttons: release, then beta.</summary>
        private static string EnglishDesc1 => UpdateManager.ChannelRelease;
        private static string EnglishDesc2 => UpdateManager.ChannelBeta;

        /// <summary>
        /// Audio glow modes as stored in AppConfig.AudioGlowMode. The mode buttons compare them
        /// with the trimmed, lower-cased setting, so they are lower case.
        /// </summary>
        private const string GlowModeSubtle = "subtle";
        private const string GlowModeAura = "aura";
        private const string GlowModeNeon = "neon";
        private const string GlowModeIridescent = "iridescent";

        // ------------------------------------------------------------------
        // State
        // ------------------------------------------------------------------

        private static bool _isHiddenByFullscreen;
        private static bool _isGamingModeActive;
        private static bool _isSystemMonitorActive;

        private bool _isExpanded;
        private bool _keepExpanded;
        private bool _isSettingsOpen;
        private bool _isIslandAnimating;
        private bool _isCollapsingWindow;
        private bool _postAnimExpandingState;
        private int _islandAnimGeneration;
        private bool _isVolumeOverlayActive;
        private bool _isDraggingVolumeHud;
        private bool _isGhostMode;
        private bool _suppressNextMouseUpAfterExpand;
        private bool _suppressDpiReanchor;
        private int _currentIndex;
        private string _lazySettingsTabCacheLang = string.Empty;

        private bool _isDraggingPill;
        private bool _pillDragStarted;
        private double _pillDragStartRatio;
        private System.Drawing.Point _pillDragStartCursorPx;

        private DispatcherTimer _hoverLeaveCollapseTimer = null!;
        private DispatcherTimer _postAnimSettleTimer = null!;
        private DispatcherTimer _metricBindDebounce = null!;
        private DispatcherTimer _topmostWatchdog = null!;
        private DispatcherTimer _volumeHudHideTimer = null!;
        private DispatcherTimer _trackTempReturnTimer = null!;
        private DispatcherTimer _autoCollapseTimer = null!;
        private DispatcherTimer _pinnedReturnTimer = null!;
        private DispatcherTimer? _fullscreenCheckTimer;
        private DispatcherTimer? _ghostTimer;
        private DispatcherTimer? _marqueeTimer;
        private DispatcherTimer? _compactNoticeTimer;
        private DispatcherTimer? _liveEventDismissTimer;
        private DispatcherTimer? _downloadGlowTimer;
        private DispatcherTimer? _cursorFollowTimer;

        private HwndSource? _hwndSource;
        private HwndSource? _hotkeyHwndSource;
        private IntPtr _cachedSelfHwnd;
        private IntPtr _activeMonitorHandle;

        private int _boostedGamePid;
        private int _cachedImagePathPid;
        private int _cachedProcNamePid;

        private Point _cachedSubOrigin;
        private Size _cachedSubSize;
        private bool _cachedSubVisible;

        private double _marqueeMaxOffset;
        private int _marqueePhase;
        private double _marqueePhaseElapsed;
        private object? _savedCompactContent;

        private bool _isLiveBannerActive;
        private Border? _liveBannerOverlay;
        private MarqueeTextControl? _liveBannerText;
        private CancellationTokenSource? _pillNotifCts;

        private Border? _activeHostCard;
        private UIElement? _suspendedCardContent;
        private ProcessInspectorOverlay? _cardProcessInspector;

        // Glow and accent
        private bool _hasAlertAccent;
        // The island starts silent: no audio glow is shown until sound arrives.
        private bool _isGlowIdleState = true;
        private float _smoothedAudioGlow;
        private long _lastAccentPaletteTick;
        private bool _invertAudioGradient;
        private double _glowOrbitAngle;
        private LinearGradientBrush? _reusableGlowBrush;
        private SolidColorBrush? _reusableDotBrush;
        private (Color Outer, Color Inner, Color Core)? _albumArtGlowPalette;

        // Download glow
        private int _activeMediaDownloads;
        private double _downloadFlashIntensity;
        private double _flashElapsedSec;
        private LinearGradientBrush? _downloadGlowBrush;

        // Volume watcher
        private MMDeviceEnumerator? _volEnum;
        private MMDevice? _volDev;
        private bool _lastMute;

        // ------------------------------------------------------------------
        // Modules settings page
        // ------------------------------------------------------------------

        private void SetModuleEnabled(ModuleRegistration reg, bool enabled)
        {
            if (IsModuleEnabled(reg) != enabled)
            {
                ToggleModuleEnabled(reg);
            }
        }

        private void ToggleDesktopModule(ModuleRegistration reg)
        {
            ToggleModuleEnabled(reg);
            BuildDesktopModulesPanel();
        }

        /// <summary>
        /// Drops the built settings panels. With restorePreviousView the inline settings are left
        /// for the module that was shown before them.
        /// </summary>
        private void ClosePanel(bool restorePreviousView)
        {
            InvalidateLazySettingsTabCache();
            if (restorePreviousView && _isSettingsOpen)
            {
                RestoreCurrentModuleView();
            }
        }

        /// <summary>
        /// Builds the modules panel again wherever it is shown: the inline settings and every open
        /// tray settings window.
        /// </summary>
        private void BuildDesktopModulesPanel()
        {
            RefreshAllSettingsViews();
        }

        /// <summary>
        /// The desktop modules page runs the same diagnostics check as the other diagnostics
        /// buttons; the button stays disabled while it runs.
        /// </summary>
        private void OnCopyDiagnosticsClick(object sender, RoutedEventArgs e)
        {
            new ModuleSearchContext { ModuleOwner = this, diagBtn = (Button)sender }.OnDiagnosticsClick(sender, e);
        }

        /// <summary>
        /// Title of the VPN card while connected: the status text, followed by the ping when one
        /// has been measured.
        /// </summary>
        private static string FormatLiveConnectedTitle(string connectedText, int? pingMs)
        {
            return pingMs is int ms && ms > 0 ? $"{connectedText} · {ms}ms" : connectedText;
        }

        // ------------------------------------------------------------------
        // Volume overlay and passive volume watcher
        // ------------------------------------------------------------------

        /// <summary>
        /// Ends the volume overlay when its hide timer fires: the module view comes back, and the
        /// island collapses unless the pointer is on it or it is kept open.
        /// </summary>
        private void RestoreFromVolumeOverlay()
        {
            if (!_isVolumeOverlayActive)
            {
                return;
            }

            _isVolumeOverlayActive = false;
            RestoreCurrentModuleView();
            if (_isExpanded && !_keepExpanded && !IslandContainer.IsMouseOver && !SubPillContainer.IsMouseOver)
            {
                CollapseIslandToCompact();
            }
        }

        /// <summary>
        /// Watches the default output device without showing anything: changes made outside the
        /// overlay only update the cached level and mute state, so the volume controls start from
        /// the real values.
        /// </summary>
        private void InstallPassiveVolumeObserver()
        {
            try
            {
                _volEnum ??= new MMDeviceEnumerator();
                AttachVolumeDevice(_volEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia));
            }
            catch
            {
                // No output device: the watcher stays off until the endpoint is refreshed.
            }
        }

        /// <summary>
        /// Moves the watcher to the current default output device, after the device was switched.
        /// </summary>
        private void RefreshVolumeWatcherEndpoint()
        {
            DetachVolumeDevice();
            InstallPassiveVolumeObserver();
        }

        private void AttachVolumeDevice(MMDevice device)
        {
            DetachVolumeDevice();
            _volDev = device;
            _lastVol = device.AudioEndpointVolume.MasterVolumeLevelScalar;
            _lastMute = device.AudioEndpointVolume.Mute;
            device.AudioEndpointVolume.OnVolumeNotification += OnPassiveVolumeNotification;
        }

        private void DetachVolumeDevice()
        {
            if (_volDev == null)
            {
                return;
            }

            try
            {
                _volDev.AudioEndpointVolume.OnVolumeNotification -= OnPassiveVolumeNotification;
            }
            catch { }
            _volDev.Dispose();
            _volDev = null;
        }

        private void OnPassiveVolumeNotification(AudioVolumeNotificationData data)
        {
            // Notifications arrive on an audio thread. Those echoing a change made in the overlay
            // within the last 600 ms are skipped, so a drag is not overwritten by its own echoes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if ((DateTime.UtcNow - _lastManualVolumeUtc).TotalMilliseconds < 600)
                {
                    return;
                }

                _lastVol = data.MasterVolume;
                _lastMute = data.Muted;
            }));
        }
    }
}
