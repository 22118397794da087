/*
 * Drives the overlay "pill": the constructor makes StatusDot and BadgeText drag grips that move
 * the pill sideways through ConfigService.Current.HorizontalOffsetRatio, expands the island on a
 * left press, and creates the dispatcher timers that collapse it, settle it after animations,
 * rebind metrics, reassert topmost and return to earlier modules. Window_Loaded then hooks the
 * window procedure, applies localization and attaches the context menu. Settings can be opened
 * from the context menu, OpenSettingsTab or the toggle button; each path sets _isSettingsOpen and
 * animates to SettingsExpandedHeight before rendering inline settings, and
 * RestoreCurrentModuleView goes back to the active module. Instance flags such as _isExpanded,
 * _isSettingsOpen and _suppressNextMouseUpAfterExpand tie these handlers together.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using WpfColor = System.Windows.Media.Color;
using tabletka.Models;
using tabletka.Services;
using tabletka.Modules.HardwareHud;
using tabletka.Modules.Recorder;
using Resources;
using App.Services;

namespace tabletka.Core;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Static, so every OverlayWindow shares it; it changes only through NotifyPillExpanded.
    /// </summary>
    public static bool IsPillExpanded { get; private set; }
    public static event Action<bool> PillExpandedChanged;

    /// <summary>
    /// A call with the current value does nothing, so subscribers hear only real changes. The
    /// property is set before the event, and exceptions thrown by subscribers are swallowed, so the
    /// new value stays even when a handler fails.
    /// </summary>
    private static void NotifyPillExpanded(bool expanded)
    {
        if (IsPillExpanded == expanded) return;
        IsPillExpanded = expanded;
        try
        {
            PillExpandedChanged?.Invoke(expanded);
        }
        catch { }
    }

    /// <summary>
    /// True while the mouse-up that follows an expanding press has not yet been swallowed, or for
    /// 320 ms after _expandedAtUtc. With _expandedAtUtc still at DateTime.MinValue the elapsed time
    /// is huge, so only the flag counts.
    /// </summary>
    public bool IsJustExpandedGuardActive
        => _suppressNextMouseUpAfterExpand || (DateTime.UtcNow - _expandedAtUtc).TotalMilliseconds < 320;

    /// <summary>
    /// Frozen WPF objects cannot be changed, so one instance can be shared by many animations.
    /// </summary>
    private static CubicEase CreateFrozenEaseOut()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        ease.Freeze();
        return ease;
    }

    private static SolidColorBrush CreateFrozenUiBrush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(WpfColor.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Runs a non-blocking, optimized generation-1 collection and then SystemHelpers.TrimMemory;
    /// any exception is ignored, so it can be called from cleanup paths without guarding.
    /// </summary>
    private static void TrimWorkingSetSafe()
    {
        try
        {
            GC.Collect(1, GCCollectionMode.Optimized, blocking: false);
            SystemHelpers.TrimMemory(true);
        }
        catch { }
    }

    private readonly RotateTransform _glowOrbitTransform = new RotateTransform(0, 0.5, 0.5);
    private readonly Stopwatch _downloadGlowClock = new Stopwatch();
    private int _flashPulseCount = 1;
    private WpfColor _flashBrightColor = WpfColor.FromRgb(110, 231, 183);
    private WpfColor _flashCoreColor = WpfColor.FromRgb(16, 185, 129);

    public bool IsSubPillOpen => SubPillContainer.Visibility == Visibility.Visible;

    private readonly RotateTransform _downloadOrbitTransform = new RotateTransform(0, 0.5, 0.5);

    private string _cachedImagePath = string.Empty;
    private string _cachedProcName = string.Empty;
    /// <summary>
    /// Keyed by process id; the tuple keeps the name, full path and a millisecond timestamp.
    /// </summary>
    private readonly Dictionary<int, (string name, string fullPath, long tsMs)> _pidIdentityCache = new();
    /// <summary>
    /// Case-insensitive, so two alerts that differ only in letter case count as the same shown
    /// alert.
    /// </summary>
    private readonly HashSet<string> _shownNewsAlerts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stopwatch _marqueeClock = new Stopwatch();
    private readonly List<ModuleRegistration> _allModules = new();
    private readonly List<ModuleRegistration> _enabledModules = new();
    /// <summary>
    /// -1 means nothing is pinned; the pinned-return timer acts only on an index inside the enabled
    /// module range.
    /// </summary>
    private int _pinnedIndex = -1;

    private string _desktopModuleSearchQuery = string.Empty;

    /// <summary>
    /// DateTime.MinValue and -1 mean "never happened" and "no volume seen yet".
    /// </summary>
    private DateTime _lastManualVolumeUtc = DateTime.MinValue;
    private float _lastVol = -1f;
    private DateTime _expandedAtUtc = DateTime.MinValue;

    private string _settingsTab = UiStrings.hlg();
    private Point _cachedPillOrigin = new Point(24, 24);
    private Size _cachedPillSize = new Size(CompactWidth, CompactHeight);
    /// <summary>
    /// -1 means no module to return to; the track-return timer resets it to -1 on every tick.
    /// </summary>
    private int _returnFromTrackIndex = -1;
    /// <summary>
    /// Stays 1 until RefreshCachedDpi runs on Loaded.
    /// </summary>
    private double _cachedDpiX = 1;
    private double _cachedDpiY = 1;
    private readonly Dictionary<string, UIElement> _lazySettingsTabCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Small borderless hand-cursor button; isBold switches the weight from SemiBold to Bold.
    /// </summary>
    private static Button CreateVpnSmallBtn(string text, SolidColorBrush bg, SolidColorBrush fg, bool isBold = false)
    {
        return new Button
        {
            Content = text,
            Background = bg,
            Foreground = fg,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 3.5, 8, 3.5),
            Margin = new Thickness(0, 0, 5, 4),
            FontSize = 10,
            FontWeight = isBold ? FontWeights.Bold : FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
        };
    }

    /// <summary>
    /// Negative spans are clamped to zero. Three shapes: hours plus minutes, minutes plus seconds,
    /// or seconds alone. For example, 75 s gives TotalMinutes 1.25, so the result is "1", the
    /// minutes separator, the 15 seconds formatted with the UiStrings.hla() format, and the seconds
    /// suffix.
    /// </summary>
    private static string FormatVpnUptime(TimeSpan ts)
    {
        if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
        if (ts.TotalHours >= 1.0)
            return $"{(int)ts.TotalHours}{UiStrings.hkz()}{ts.Minutes.ToString(UiStrings.hla())}{UiStrings.hlb()}";
        if (ts.TotalMinutes >= 1.0)
            return $"{(int)ts.TotalMinutes}{UiStrings.hlc()}{ts.Seconds.ToString(UiStrings.hla())}{UiStrings.hld()}";
        return $"{(int)ts.TotalSeconds}{UiStrings.hld()}";
    }

    /// <summary>
    /// Null or whitespace gives an empty string, and unparsable text comes back unchanged. With
    /// RoundtripKind a trailing "Z" yields a Utc value, which is converted to local time, while an
    /// unspecified value is shown as parsed.
    /// </summary>
    private static string FormatVpnExpiry(string iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return string.Empty;
        if (DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var dt))
        {
            var local = dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
            return string.Format(LocalizationService.T(UiStrings.hle()), local.ToString(UiStrings.hlf()));
        }
        return iso;
    }

    public OverlayWindow()
    {
        // XAML elements must exist before any handler below touches them.
        InitializeComponent();

        // The hotkeys need a window handle, so they are registered once the HWND exists and released
        // when the window closes.
        SourceInitialized += delegate { RegisterGlobalHotkeys(); };
        Closed += delegate { UnregisterGlobalHotkeys(); };

        // Local function so the grip handlers can capture this window's drag fields. A null handle
        // is skipped. The UiStrings.hxe() tag marks the element as a grip, which the island press
        // handler checks so that grabbing it does not expand the pill.
        void AttachPillEdgeDragHandle(FrameworkElement handle)
        {
            if (handle == null)
            {
                return;
            }

            handle.Tag = UiStrings.hxe();
            handle.Cursor = Cursors.SizeWE;

            // Records the starting ratio and the cursor in screen pixels, then captures the mouse
            // so moves outside the grip still arrive.
            handle.PreviewMouseLeftButtonDown += (_, e) =>
            {
                _isDraggingPill = true;
                _pillDragStarted = false;
                _pillDragStartRatio = ConfigService.Current.HorizontalOffsetRatio;
                _pillDragStartCursorPx = System.Windows.Forms.Control.MousePosition;
                handle.CaptureMouse();
                e.Handled = true;
            };

            handle.PreviewMouseMove += (_, e) =>
            {
                if (!_isDraggingPill || e.LeftButton != MouseButtonState.Pressed)
                {
                    return;
                }

                var cursorNow = System.Windows.Forms.Control.MousePosition;
                var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
                // Converts the pixel delta to device-independent units. The scale is floored at
                // 0.5 so the divisor can never be zero.
                var deltaDip = (cursorNow.X - _pillDragStartCursorPx.X) / Math.Max(0.5, dpi);

                // A 2-unit dead zone keeps a plain click from moving the pill.
                if (!_pillDragStarted && Math.Abs(deltaDip) >= 2.0)
                {
                    _pillDragStarted = true;
                }

                if (_pillDragStarted)
                {
                    var (_, monitor) = GetCurrentMonitorRectsInDip();
                    var pillWidth = IslandContainer.ActualWidth > 0 ? IslandContainer.ActualWidth : (_isExpanded ? ExpandedWidth : CompactWidth);
                    // The ratio range -1..1 maps to half of the free monitor width, less a 20-unit
                    // margin, with a floor of 40. For example, on a 1920-wide monitor with a
                    // 400-wide pill, maxOffset is (1920-400-20)/2 = 750, so a 75-unit drag shifts
                    // the ratio by 0.1.
                    var maxOffset = Math.Max(40.0, (monitor.Width - pillWidth - 20.0) / 2.0);
                    var nextRatio = Math.Clamp(_pillDragStartRatio + deltaDip / maxOffset, -1.0, 1.0);

                    // Snaps to the exact center when within 0.035 of it.
                    if (Math.Abs(nextRatio) < 0.035)
                    {
                        nextRatio = 0.0;
                    }

                    ConfigService.Current.HorizontalOffsetRatio = nextRatio;
                    // Positions without animation so the pill follows the cursor. The config is
                    // written only on release.
                    ApplyAnchorPosition(animate: false);
                }

                e.Handled = true;
            };

            handle.PreviewMouseLeftButtonUp += (_, e) =>
            {
                if (!_isDraggingPill)
                {
                    return;
                }

                // Read before the flags are cleared; only a real drag is saved, not a click.
                var moved = _pillDragStarted;
                _isDraggingPill = false;
                _pillDragStarted = false;

                if (handle.IsMouseCaptured)
                {
                    handle.ReleaseMouseCapture();
                }

                if (moved)
                {
                    ConfigService.Save();
                }

                e.Handled = true;
            };
        }

        // Applied now and again on each language change.
        ApplyOverlayLocalization();
        LocalizationService.LanguageChanged += ApplyOverlayLocalization;
        InitCompactMarquee();

        // Both edge elements become horizontal drag grips.
        AttachPillEdgeDragHandle(StatusDot);
        AttachPillEdgeDragHandle(BadgeText);

        IslandContainer.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject src)
            {
                // Walks up from the hit element to the island. A press on a drag grip, or on a
                // button of the compact pill (next track, recorder actions), must not expand it.
                for (DependencyObject node = src; node != null && node != IslandContainer; node = VisualTreeHelper.GetParent(node))
                {
                    if (node is Button || node is FrameworkElement fe && Equals(fe.Tag, UiStrings.hxe()))
                    {
                        return;
                    }
                }
            }

            // First press on the compact pill: the timers that could collapse it or switch modules
            // are stopped so they cannot undo the expansion mid-animation. The suppress flag makes
            // the matching mouse-up handler swallow the release, so the expanding click is not
            // also taken as a click on the new expanded content.
            if (!_isExpanded)
            {
                _autoCollapseTimer?.Stop();
                _pinnedReturnTimer?.Stop();
                _volumeHudHideTimer?.Stop();
                _trackTempReturnTimer?.Stop();

                _isExpanded = true;
                _expandedAtUtc = DateTime.UtcNow;
                _suppressNextMouseUpAfterExpand = true;
                AnimateIsland(ExpandedWidth, ExpandedHeight, expanding: true);
                e.Handled = true;
                return;
            }

            // A press on an already expanded island clears any leftover flag, so its release goes
            // through normally.
            _suppressNextMouseUpAfterExpand = false;
        };

        IslandContainer.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (_suppressNextMouseUpAfterExpand)
            {
                _suppressNextMouseUpAfterExpand = false;
                e.Handled = true;
            }
        };

        Loaded += (_, _) =>
        {
            // Cached DPI is refreshed first so the hit-test bounds computed next use the current
            // scale.
            RefreshCachedDpi();
            RefreshHitTestBounds();
            SanitizeHeaderButtons();
        };

        // Hit-test bounds are recomputed on every size or visibility change of the window, the
        // island or the sub-pill.
        SizeChanged += (_, _) => RefreshHitTestBounds();
        IslandContainer.SizeChanged += (_, _) => RefreshHitTestBounds();
        SubPillContainer.SizeChanged += (_, _) => RefreshHitTestBounds();
        SubPillContainer.IsVisibleChanged += (_, _) => RefreshHitTestBounds();
        PreviewKeyDown += OnOverlayPreviewKeyDown;
        IslandContainer.PreviewMouseDown += OnIslandMiddleMouseDown;
        StateChanged += (_, _) => SyncModuleTimersWithWindowState();
        IsVisibleChanged += (_, _) => SyncModuleTimersWithWindowState();

        // Losing activation starts a collapse check that also clears focus.
        Deactivated += (_, _) =>
        {
            ScheduleCollapseCheck(forceClearFocus: true);
        };

        // One-shot 140 ms delay after the pointer leaves, so brief exits do not collapse the pill.
        _hoverLeaveCollapseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        _hoverLeaveCollapseTimer.Tick += (_, _) =>
        {
            _hoverLeaveCollapseTimer.Stop();
            ExecuteCollapseIfEligible(false);
        };

        _postAnimSettleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(110) };
        _postAnimSettleTimer.Tick += (_, _) =>
        {
            _postAnimSettleTimer.Stop();
            // If the expansion state has flipped since the animation started, this settle is stale
            // and is skipped. Otherwise the expanded side rebinds metrics and restores the glow
            // when audio glow is above 0.02 or an alert accent is set; the compact side restarts
            // the marquee from its start position.
            if (_isExpanded != _postAnimExpandingState)
            {
                return;
            }

            _isIslandAnimating = false;
            RefreshHitTestBounds();

            if (_postAnimExpandingState)
            {
                ScheduleMetricBindRefresh();
                if (IsVisible && !_isSettingsOpen && (_smoothedAudioGlow > 0.02f || _hasAlertAccent))
                {
                    SetGlowLayersVisible(true);
                }
            }
            else
            {
                RecalculateCompactMarquee(resetPosition: true);
                if (!_isGlowIdleState && IsVisible)
                {
                    SetGlowLayersVisible(true);
                }
            }
        };

        // Background-priority debounce. ScheduleMetricBindRefresh starts it only when it is idle,
        // so a burst of calls yields one tick about 140 ms after the first call of the burst.
        _metricBindDebounce = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(140)
        };

        _metricBindDebounce.Tick += (_, _) =>
        {
            _metricBindDebounce.Stop();

            UpdateSystemMonitorVisibilityState();

            // Metric click handlers are attached only while the hardware HUD module is shown in
            // the expanded island with settings closed.
            if (_isExpanded && !_isSettingsOpen && IsActiveModuleType<HardwareHudModule>())
            {
                AttachMetricClickHandlers(ModuleContentPresenter);
            }
        };

        SystemHelpers.ScheduleTrim();

        InitializeLiveEvents();
        InitializeFullscreenDetector();
        InitializeDpiAwareness();
        InitializeClickAndGhostBehavior();
        // Metadata overrides apply to every FrameworkElement in the process: tooltips appear after
        // 180 ms and stay for 15 s.
        ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(180));
        ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(15000));

        CenterAtTop();
        // Every 6 s, while visible, compact and not hidden by fullscreen, topmost is reasserted.
        // The handle is read lazily because it is zero until the native window exists.
        _topmostWatchdog = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(6) };
        _topmostWatchdog.Tick += (_, _) =>
        {
            if (!IsVisible || _isExpanded || _isHiddenByFullscreen)
            {
                return;
            }

            if (_cachedSelfHwnd == IntPtr.Zero)
            {
                _cachedSelfHwnd = new WindowInteropHelper(this).Handle;
            }

            if (_cachedSelfHwnd != IntPtr.Zero)
            {
                IdleDetector.ReassertTopmost(_cachedSelfHwnd);
            }
        };
        _topmostWatchdog.Start();

        _volumeHudHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _volumeHudHideTimer.Tick += (_, _) =>
        {
            // While the volume HUD is dragged the timer keeps running and tries again 5 s later.
            if (_isDraggingVolumeHud)
            {
                return;
            }

            _volumeHudHideTimer.Stop();
            RestoreFromVolumeOverlay();
        };

        _trackTempReturnTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _trackTempReturnTimer.Tick += (_, _) =>
        {
            _trackTempReturnTimer.Stop();
            // One-shot after 10 s: returns to the saved module only if the index is still valid
            // and settings are closed, without persisting the choice. In every case the saved
            // index is cleared.
            if (_returnFromTrackIndex >= 0 && _returnFromTrackIndex < EnabledModuleCount && !_isSettingsOpen)
            {
                var back = _returnFromTrackIndex;
                _returnFromTrackIndex = -1;
                SwitchToModule(back, persist: false);
            }
            else
            {
                _returnFromTrackIndex = -1;
            }
        };

        _autoCollapseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        _autoCollapseTimer.Tick += (_, _) =>
        {
            _autoCollapseTimer.Stop();
            // Collapses after 7 s only when neither the island nor the sub-pill is hovered and
            // keep-expanded is off.
            if (_isExpanded && !IslandContainer.IsMouseOver && !SubPillContainer.IsMouseOver && !_keepExpanded)
            {
                CollapseIslandToCompact();
            }
        };

        _pinnedReturnTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _pinnedReturnTimer.Tick += (_, _) =>
        {
            _pinnedReturnTimer.Stop();
            // A running recording keeps the recorder module on screen; the pinned module returns
            // only while the pill is compact and another module is shown.
            if (ActiveModuleInstance is RecorderModule rec && rec.IsAnyRecordingActive) return;
            if (!_isExpanded && !_keepExpanded && _pinnedIndex >= 0 && _pinnedIndex < EnabledModuleCount && _currentIndex != _pinnedIndex)
            {
                SwitchToModule(_pinnedIndex, persist: false);
            }
        };
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // The native handle exists by now, so the window style and the WndProc hook can be applied
        // here. FromHwnd may return null, which leaves the hook unset.
        IdleDetector.ApplyToolWindowNoActivate(hwnd);

        _hwndSource = HwndSource.FromHwnd(hwnd);
        _hwndSource?.AddHook(WndProc);

        LocalizationService.LanguageChanged += ApplyLocalization;
        ApplyLocalization();
        InstallPassiveVolumeObserver();
        AttachPillContextMenu();
    }

    /// <summary>
    /// Three actions plus a separator, attached to the island only. A failure to open the audio
    /// folder through the shell is ignored.
    /// </summary>
    private void AttachPillContextMenu()
    {
        var menu = new ContextMenu();

        var mediaItem = new MenuItem { Header = LocalizationService.T(UiStrings.hlh()) };
        mediaItem.Click += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = MediaStorageRouter.AudioDirectory,
                    UseShellExecute = true,
                });
            }
            catch { }
        };
        var settingsItem = new MenuItem { Header = LocalizationService.T(UiStrings.hli()) };
        settingsItem.Click += (_, _) =>
        {
            // Expands first if needed and records the time for the just-expanded guard. The second
            // AnimateIsland call targets the settings height either way.
            if (!_isExpanded)
            {
                _isExpanded = true;
                _expandedAtUtc = DateTime.UtcNow;
                AnimateIsland(ExpandedWidth, SettingsExpandedHeight, expanding: true);
            }
            _isSettingsOpen = true;
            UpdateSettingsButtonVisual();
            ExpandedHeader.Text = LocalizationService.T(UiStrings.hjr());
            AnimateIsland(ExpandedWidth, SettingsExpandedHeight, expanding: true);
            RenderInlineSettings();
        };
        var closeItem = new MenuItem { Header = LocalizationService.T(UiStrings.hlj()) };
        closeItem.Click += (_, _) => HideToTray();

        menu.Items.Add(mediaItem);
        menu.Items.Add(settingsItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(closeItem);

        IslandContainer.ContextMenu = menu;
    }

    /// <summary>
    /// Tooltips and button visuals are refreshed. Open settings are rendered again so their text
    /// uses the new language; otherwise the header shows the active module's name in upper case.
    /// </summary>
    private void ApplyLocalization()
    {
        SettingsBtn.ToolTip = LocalizationService.T(UiStrings.hlk());
        HideBtn.ToolTip = LocalizationService.T(UiStrings.hll());
        CloseBtn.ToolTip = LocalizationService.T(UiStrings.hlm());
        UpdatePinButtonVisual();
        UpdateSettingsButtonVisual();

        if (_isSettingsOpen)
        {
            ExpandedHeader.Text = LocalizationService.T(UiStrings.hjr());
            AnimateIsland(ExpandedWidth, SettingsExpandedHeight, expanding: true);
            RenderInlineSettings();
        }
        else if (ActiveModuleReg is { } reg)
        {
            ExpandedHeader.Text = reg.GetDisplayName().ToUpperInvariant();
            UpdateBadgeAndDots();
        }
    }

    private void UpdateSettingsButtonVisual()
    {
        // Page dots are hidden while settings are open and shown again when they close.
        if (_isSettingsOpen)
        {
            PageDotsPanel.Visibility = Visibility.Collapsed;
            SettingsBtn.Background = HeaderActiveBgBrush;
            SettingsBtn.Foreground = HeaderActiveFgBrush;
        }
        else
        {
            PageDotsPanel.Visibility = Visibility.Visible;
            SettingsBtn.Background = HeaderIdleBgBrush;
            SettingsBtn.Foreground = HeaderIdleFgBrush;
        }
    }

    /// <summary>
    /// The visibility state updates at once; only the handler attachment waits for the debounce.
    /// </summary>
    private void ScheduleMetricBindRefresh()
    {
        UpdateSystemMonitorVisibilityState();

        if (!_metricBindDebounce.IsEnabled)
        {
            _metricBindDebounce.Start();
        }
    }

    public void OpenSettings()
    {
        OpenSettingsTab(null);
    }

    /// <summary>
    /// Calls from other threads are marshalled with a blocking Invoke. A null or blank key keeps
    /// the last tab; any other key is trimmed and lower-cased. The window is shown and activated
    /// and the sub-pill hidden before the settings view is built.
    /// </summary>
    public void OpenSettingsTab(string tabKey)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => OpenSettingsTab(tabKey));
            return;
        }

        if (!string.IsNullOrWhiteSpace(tabKey))
        {
            _settingsTab = tabKey.Trim().ToLowerInvariant();
        }

        if (!IsVisible)
        {
            Show();
        }

        Activate();
        HideSubPill();

        _isSettingsOpen = true;
        // Marked expanded like the other expand paths, so the animation's completion settles it.
        if (!_isExpanded) _expandedAtUtc = DateTime.UtcNow;
        _isExpanded = true;
        UpdateSettingsButtonVisual();
        ExpandedHeader.Text = LocalizationService.T(UiStrings.hjr());
        AnimateIsland(ExpandedWidth, SettingsExpandedHeight, expanding: true);
        RenderInlineSettings();
        ScheduleMetricBindRefresh();
    }

    private void ToggleSettings_Click(object sender, RoutedEventArgs e)
    {
        // Flips the state. Closing goes through RestoreCurrentModuleView, which clears the flag
        // again and rebuilds the module view.
        _isSettingsOpen = !_isSettingsOpen;
        UpdateSettingsButtonVisual();

        if (_isSettingsOpen)
        {
            ExpandedHeader.Text = LocalizationService.T(UiStrings.hjr());
            AnimateIsland(ExpandedWidth, SettingsExpandedHeight, expanding: true);
            RenderInlineSettings();
            ScheduleMetricBindRefresh();
        }
        else
        {
            RestoreCurrentModuleView();
        }
    }

    private void RestoreCurrentModuleView()
    {
        _isSettingsOpen = false;
        UpdateSettingsButtonVisual();

        if (ActiveModuleReg is { } reg)
        {
            var mod = reg.GetOrCreate();
            ExpandedHeader.Text = reg.GetDisplayName().ToUpperInvariant();
            // The module's view is wrapped again each time; instances come from GetOrCreate, so it
            // is reused if already created.
            ModuleContentPresenter.Content = WrapCardWithVersion(mod.ExpandedView);

            // Re-animates only when the height is more than 1 unit from ExpandedHeight, for
            // example when coming back from SettingsExpandedHeight; a compact pill is left as it
            // is.
            if (_isExpanded && Math.Abs(IslandContainer.Height - ExpandedHeight) > 1.0)
            {
                AnimateIsland(ExpandedWidth, ExpandedHeight, expanding: true);
            }
        }

        ScheduleMetricBindRefresh();
    }
}
