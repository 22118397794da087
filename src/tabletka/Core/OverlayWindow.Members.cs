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
        /// Room left around the pill for the outer glow.
        /// </summary>
        private const double WindowGlowPad = 12;

        // ------------------------------------------------------------------
        // Settings labels and codes
        // ------------------------------------------------------------------

        private const string RussianGameGlowLabel = "Подсветка в играх";
        private const string EnglishGameGlowLabel = "Game glow";
        private const string RussianUpdateChannelLabel = "Канал обновлений";
        private const string EnglishUpdateChannelLabel = "Update channel";
        private const string RussianOpenBtnLabel = "Открыть";
        private const string EnglishOpenBtnLabel = "Open";

        /// <summary>The update channel codes behind the two channel buttons: release, then beta.</summary>
        private static string UpdateChannelRelease => UpdateManager.ChannelRelease;
        private static string UpdateChannelBeta => UpdateManager.ChannelBeta;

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
        private MouseWheelHandler? _volumeHud;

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
        /// Ends the volume overlay when its hide timer fires: the module's compact and expanded
        /// views come back, the HUD's handlers are unhooked, and the island collapses unless the
        /// pointer is on it or it is kept open.
        /// </summary>
        private void RestoreFromVolumeOverlay()
        {
            if (!_isVolumeOverlayActive)
            {
                return;
            }

            DetachVolumeHud();
            RestoreCurrentModuleView();
            if (_isExpanded && !_keepExpanded && !IslandContainer.IsMouseOver && !SubPillContainer.IsMouseOver)
            {
                CollapseIslandToCompact();
            }
        }

        /// <summary>
        /// Takes the volume HUD off the island: its wheel handler is unhooked and the active
        /// module's compact view comes back.
        /// </summary>
        private void DetachVolumeHud()
        {
            _isVolumeOverlayActive = false;
            if (_volumeHud == null)
            {
                return;
            }

            IslandContainer.MouseWheel -= _volumeHud.OnOverlayMouseWheel;
            _volumeHud = null;
            CompactContentPresenter.Content = ActiveModuleReg?.GetOrCreate().CompactView;
        }

        /// <summary>
        /// Opens the volume HUD: a row in the compact pill and a card in the expanded island, both
        /// wired to the HUD's handlers. A HUD that is already open is only updated.
        /// UpdateVolumeVisuals starts the hide timer.
        /// </summary>
        private void ShowVolumeOverlay()
        {
            if (_isVolumeOverlayActive && _volumeHud != null)
            {
                _volumeHud.UpdateVolumeVisuals(_lastVol, _lastMute);
                return;
            }

            var hud = new MouseWheelHandler { Owner = this, currentScalar = _lastVol };

            // Compact row: icon, track and percent within the compact pill.
            hud.cIcon = new TextBlock { FontSize = 13, Foreground = ThemeBrushes.TextPrimary, VerticalAlignment = VerticalAlignment.Center };
            hud.cPct = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrushes.SecondaryText, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            hud.cFillCol = new ColumnDefinition();
            hud.cEmptyCol = new ColumnDefinition();
            hud.cTrackBg = new Border();
            hud.cTrackFill = new Border();
            hud.cTrack = VolumeTrack(hud.cFillCol, hud.cEmptyCol, hud.cTrackBg, hud.cTrackFill, CompactWidth / 2, 4);
            hud.cTrack.Margin = new Thickness(8, 0, 0, 0);
            var compactRow = new StackPanel { Orientation = Orientation.Horizontal, Children = { hud.cIcon, hud.cTrack, hud.cPct } };

            // Expanded card: title with the icon, the level, and a wider track with a thumb.
            hud.bigTitle = new TextBlock { FontSize = 13, Foreground = ThemeBrushes.TextTertiary };
            hud.bigPct = new TextBlock { FontSize = 34, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 14) };
            hud.bigFillCol = new ColumnDefinition();
            hud.bigEmptyCol = new ColumnDefinition();
            hud.bigTrackBg = new Border();
            hud.bigTrackFill = new Border();
            hud.bigTrack = VolumeTrack(hud.bigFillCol, hud.bigEmptyCol, hud.bigTrackBg, hud.bigTrackFill, ExpandedWidth - 60, 8);
            hud.thumbLeftCol = new ColumnDefinition();
            hud.thumbRightCol = new ColumnDefinition();
            hud.bigThumb = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = ThemeBrushes.PlainWhite, HorizontalAlignment = HorizontalAlignment.Right, IsHitTestVisible = false };
            var thumbRow = new Grid { ColumnDefinitions = { hud.thumbLeftCol, hud.thumbRightCol }, Children = { hud.bigThumb } };
            Grid.SetColumnSpan(thumbRow, 2);
            hud.bigTrack.Children.Add(thumbRow);
            var card = new Border
            {
                Background = ThemeBrushes.CardBackground,
                BorderBrush = ThemeBrushes.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16),
                Child = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { hud.bigTitle, hud.bigPct, hud.bigTrack } }
            };

            hud.cIcon.MouseLeftButtonDown += hud.OnIconMouseDown;
            hud.cTrack.MouseLeftButtonDown += hud.OnTrackMouseDown;
            hud.cTrack.MouseMove += hud.OnTrackMouseMove;
            hud.cTrack.MouseLeftButtonUp += hud.OnTrackMouseUp;
            hud.cTrack.MouseWheel += hud.OnTrackMouseWheel;
            hud.bigTitle.MouseLeftButtonDown += hud.OnBigIconMouseDown;
            hud.bigTrack.MouseLeftButtonDown += hud.OnBigTrackMouseDown;
            hud.bigTrack.MouseMove += hud.OnBigTrackMouseMove;
            hud.bigTrack.MouseLeftButtonUp += hud.OnBigTrackMouseUp;
            IslandContainer.MouseWheel += hud.OnOverlayMouseWheel;

            CompactContentPresenter.Content = compactRow;
            ModuleContentPresenter.Content = card;
            if (_isExpanded)
            {
                ExpandedHeader.Text = LocalizationService.T("volume");
            }

            _volumeHud = hud;
            _isVolumeOverlayActive = true;
            hud.UpdateVolumeVisuals(_lastVol, _lastMute);

            // A track is a grid whose two columns UpdateVolumeVisuals sizes as fill and empty; the
            // background spans both, so a click's X over it is the new level. The transparent
            // grid is taller than the bar, so it takes the mouse around it.
            static Grid VolumeTrack(ColumnDefinition fillCol, ColumnDefinition emptyCol, Border bg, Border fill, double width, double barHeight)
            {
                bg.Height = fill.Height = barHeight;
                bg.CornerRadius = fill.CornerRadius = new CornerRadius(barHeight / 2);
                bg.Background = ThemeBrushes.ChipBackground;
                Grid.SetColumnSpan(bg, 2);
                return new Grid
                {
                    Width = width,
                    Height = barHeight + 12,
                    Background = Brushes.Transparent,
                    VerticalAlignment = VerticalAlignment.Center,
                    ColumnDefinitions = { fillCol, emptyCol },
                    Children = { bg, fill }
                };
            }
        }

        /// <summary>
        /// Watches the default output device: a change made outside the overlay updates the cached
        /// level and mute state and shows them in the volume HUD, while the overlay is visible and
        /// neither hidden by a fullscreen program nor in ghost mode.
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
                if (IsVisible && !_isHiddenByFullscreen && !_isGhostMode)
                {
                    ShowVolumeOverlay();
                }
            }));
        }
    }
}
