/*
 * Adds the overlay's ghost-mode exit, the live-event banner, the compact marquee, the module
 * registry, the download notice and the per-metric process views. Live events come in through
 * TriggerLiveEvent or the news keyword check and end in DismissLiveEvent, which runs from the
 * window timer, from a click, or from a water notification. Modules live in _allModules in the
 * order they were registered, and _enabledModules is the subset the config does not disable.
 * _currentIndex and _pinnedIndex index _enabledModules, so RebuildActiveModules recomputes them
 * from registrations whenever that list changes. RecalculateCompactMarquee and OnMarqueeTick share
 * the marquee phase fields, and only the first may restart the cycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using tabletka.Models;
using tabletka.Modules.ClipboardHistory;
using tabletka.Modules.Hydration;
using tabletka.Modules.Media;
using tabletka.Modules.Recorder;
using tabletka.Modules.SmokeTracker;
using tabletka.Modules.Timer;
using Microsoft.Win32;
using tabletka.Services;
using App.Services;
using Resources;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Net.Http;

namespace tabletka.Core
{
    public partial class OverlayWindow : Window
    {
        public void ExitGhostMode()
        {
            // Calling this while not in ghost mode does nothing, so callers can call it at any
            // time.
            if (!_isGhostMode) return;

            _isGhostMode = false;
            _ghostTimer?.Stop();

            // The handle is zero until the window has a native source; in that case the style is
            // left alone but the opacity is still restored.
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                long exStyle = GetExStyle(hwnd).ToInt64();
                // Only the WS_EX_TRANSPARENT bit is cleared and the other extended style bits are
                // kept, so mouse input can reach the window again.
                SetExStyle(hwnd, new IntPtr(exStyle & ~WS_EX_TRANSPARENT));
            }

            BeginAnimation(OpacityProperty, new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(220)));
        }

        // ------------------------------------------------------------------
        // Live events
        // ------------------------------------------------------------------

        public void InitializeLiveEvents()
        {
            // Sets the default lifetime of a banner. This must run before any code that restarts
            // _liveEventDismissTimer, and the Tick handler calls DismissLiveEvent.
            _liveEventDismissTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _liveEventDismissTimer.Tick += (_, _) => DismissLiveEvent();

            // The preview event fires for a left click anywhere in the window, and the banner
            // itself is not hit-testable, so a click dismisses it even over child controls that
            // handle the click.
            PreviewMouseLeftButtonDown += (_, _) =>
            {
                if (_isLiveBannerActive)
                    DismissLiveEvent();
            };

            // Stops the timer so that no dismiss tick runs against a closed window.
            Closed += (_, _) => _liveEventDismissTimer?.Stop();
        }

        public static void OnWaterDrunkGlobal()
        {
            // This static entry point acts only when the application's main window is an
            // OverlayWindow; otherwise the notification is dropped.
            if (Application.Current?.MainWindow is OverlayWindow overlay)
                overlay.NotifyWaterDrunk();
        }

        public void NotifyWaterDrunk()
        {
            // Drinking water clears any active banner, whatever its kind.
            if (_isLiveBannerActive)
                DismissLiveEvent();
        }

        public void CheckUrgentNewsTrigger(IEnumerable<string> headlines)
        {
            if (!ConfigService.Current.EnableLiveEvents) return;

            string rawKeywords = ConfigService.Current.NewsAlertKeywords;
            if (string.IsNullOrWhiteSpace(rawKeywords)) return;

            // Splits on commas and semicolons, trims each part and drops keywords under three
            // characters. For example "war; AI, storm" gives ["war", "storm"], because "AI" is too
            // short.
            string[] keywords = rawKeywords
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim())
                .Where(k => k.Length >= 3)
                .ToArray();
            if (keywords.Length == 0) return;

            foreach (string title in headlines)
            {
                // Titles already in _shownNewsAlerts are skipped, so one headline raises at most
                // one alert until the set is cleared.
                if (string.IsNullOrWhiteSpace(title) || _shownNewsAlerts.Contains(title))
                    continue;
                if (!keywords.Any(k => title.Contains(k, StringComparison.OrdinalIgnoreCase)))
                    continue;

                _shownNewsAlerts.Add(title);
                // The set is capped by clearing it completely once it passes 200 titles. After
                // that, earlier headlines can alert again.
                if (_shownNewsAlerts.Count > 200)
                    _shownNewsAlerts.Clear();

                // Shows a news banner for 12 seconds without force, so the config switch and
                // fullscreen hiding still apply.
                TriggerLiveEvent(UiStrings.hel() + title.Trim(), LiveEventKind.News, 12, false);
                // At most one alert fires per call. The first unseen matching headline wins, and
                // later matches wait for a later call.
                return;
            }
        }

        public void TriggerLiveEvent(string message, LiveEventKind kind = LiveEventKind.Info, int seconds = 10, bool force = false)
        {
            // force bypasses both the config switch and the fullscreen check. Without force,
            // either one suppresses the event.
            if (!force && !ConfigService.Current.EnableLiveEvents) return;
            if (!force && _isHiddenByFullscreen) return;

            if (kind == LiveEventKind.Compact)
            {
                // A compact notice is handled right away on the calling path, not through the
                // dispatcher queue used for banners.
                ShowCompactNotice(message, seconds);
                return;
            }

            // The banner parameters are captured in a LiveBannerUpdate and applied later on the
            // window's dispatcher, so this method returns before the banner changes.
            var update = new LiveBannerUpdate
            {
                Owner = this,
                kind = kind,
                message = message,
                seconds = seconds
            };
            Dispatcher.BeginInvoke(new Action(update.ApplyLiveBanner));
        }

        public void DismissLiveEvent()
        {
            // Stops the timer first so that a pending tick cannot dismiss a banner shown after
            // this call.
            _liveEventDismissTimer?.Stop();
            _isLiveBannerActive = false;
            // The overlay may not exist yet, for example before any banner was built, so only the
            // flag is reset then.
            if (_liveBannerOverlay != null)
                _liveBannerOverlay.Visibility = Visibility.Collapsed;
        }

        private void EnsureLiveBannerVisual()
        {
            // The banner visual is created once and then reused.
            if (_liveBannerOverlay != null) return;
            // The banner can only be added when the window content is a Panel. Otherwise nothing
            // is created and _liveBannerOverlay stays null.
            if (Content is not Panel root) return;

            _liveBannerText = new MarqueeTextControl
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(12, 0, 12, 0)
            };

            _liveBannerOverlay = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(11, 15, 23)),
                BorderThickness = new Thickness(1.4),
                CornerRadius = new CornerRadius(18),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Child = _liveBannerText
            };

            root.Children.Add(_liveBannerOverlay);
        }

        // ------------------------------------------------------------------
        // Compact marquee
        // ------------------------------------------------------------------

        private void InitCompactMarquee()
        {
            // A 33 ms interval gives about 30 ticks a second. Movement is still driven by measured
            // time, not by the tick count.
            _marqueeTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(33) };
            _marqueeTimer.Tick += OnMarqueeTick;

            CompactMarqueeScroll.SizeChanged += (_, e) =>
            {
                // Size changes during the island animation are ignored, because intermediate
                // widths would restart or clamp the marquee needlessly.
                if (_isIslandAnimating) return;
                // Width changes under 2 pixels are ignored, which filters layout jitter.
                if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) >= 2)
                    RecalculateCompactMarquee(false);
            };

            CompactContentPresenter.SizeChanged += (_, e) =>
            {
                if (_isIslandAnimating) return;
                if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) >= 2)
                    RecalculateCompactMarquee(false);
            };

            // Becoming visible or hidden always resets the marquee to its start position.
            CompactHost.IsVisibleChanged += (_, _) => RecalculateCompactMarquee(true);
        }

        private void RecalculateCompactMarquee(bool resetPosition)
        {
            if (_marqueeTimer == null) return;

            // While hidden, animating or hidden by fullscreen, the content snaps back to 0 and no
            // ticks run.
            if (!CompactHost.IsVisible || _isIslandAnimating || IsHiddenByFullscreen)
            {
                _marqueeTimer.Stop();
                CompactMarqueeTransform.X = 0;
                return;
            }

            // Falls back to ActualWidth when the scroll viewer has not reported a viewport yet.
            double viewport = CompactMarqueeScroll.ViewportWidth;
            if (viewport <= 0)
                viewport = CompactMarqueeScroll.ActualWidth;

            double overflow = CompactContentPresenter.ActualWidth - viewport;
            // Content that fits, or overflows by 2 pixels or less, is centred and does not scroll.
            if (overflow <= 2 || viewport <= 0)
            {
                _marqueeTimer.Stop();
                _marqueeMaxOffset = 0;
                CompactContentPresenter.HorizontalAlignment = HorizontalAlignment.Center;
                CompactMarqueeTransform.X = 0;
                return;
            }

            CompactContentPresenter.HorizontalAlignment = HorizontalAlignment.Left;
            // The 6 pixels of slack let the last glyphs clear the edge. Example: a viewport of 200
            // and content of 260 give an overflow of 60 and a maximum offset of 66.
            _marqueeMaxOffset = overflow + 6;

            // A forced reset or a stopped timer starts the cycle again from phase 0 with a fresh
            // clock.
            if (resetPosition || !_marqueeTimer.IsEnabled)
            {
                _marqueePhase = 0;
                _marqueePhaseElapsed = 0;
                CompactMarqueeTransform.X = 0;
                _marqueeClock.Restart();
                _marqueeTimer.Start();
                return;
            }

            // When the timer is already running, the current offset is only clamped. This keeps
            // the scroll position after a resize that shrinks the overflow.
            if (-CompactMarqueeTransform.X > _marqueeMaxOffset)
                CompactMarqueeTransform.X = -_marqueeMaxOffset;
        }

        private void OnMarqueeTick(object sender, EventArgs e)
        {
            // The same stop conditions as in RecalculateCompactMarquee are checked on every tick,
            // plus a zero offset, so the timer stops itself.
            if (!CompactHost.IsVisible || _isIslandAnimating || IsHiddenByFullscreen || _marqueeMaxOffset <= 0)
            {
                _marqueeTimer?.Stop();
                CompactMarqueeTransform.X = 0;
                return;
            }

            // The time since the last tick is measured, so speed does not depend on tick
            // regularity.
            double dt = _marqueeClock.Elapsed.TotalSeconds;
            _marqueeClock.Restart();
            // A non-positive step or one over 0.1 s, such as after a stall, is replaced by 0.016
            // s. This prevents a visible jump.
            if (dt <= 0 || dt > 0.1)
                dt = 0.016;

            _marqueePhaseElapsed += dt;

            switch (_marqueePhase)
            {
                case 0: // hold at start
                    CompactMarqueeTransform.X = 0;
                    if (_marqueePhaseElapsed >= 1.4)
                    {
                        _marqueePhase = 1;
                        _marqueePhaseElapsed = 0;
                    }
                    break;

                case 1: // scroll towards the end
                {
                    // Scrolls left at 26 px/s. With the 66-pixel example offset, reaching the end
                    // takes about 2.5 seconds.
                    double next = CompactMarqueeTransform.X - 26 * dt;
                    // Overshooting is clamped to the exact end, and the phase switches to the end
                    // hold on the same tick.
                    if (-next >= _marqueeMaxOffset)
                    {
                        CompactMarqueeTransform.X = -_marqueeMaxOffset;
                        _marqueePhase = 2;
                        _marqueePhaseElapsed = 0;
                        return;
                    }
                    CompactMarqueeTransform.X = next;
                    break;
                }

                case 2: // hold at end
                    CompactMarqueeTransform.X = -_marqueeMaxOffset;
                    if (_marqueePhaseElapsed >= 1.4)
                    {
                        _marqueePhase = 3;
                        _marqueePhaseElapsed = 0;
                    }
                    break;

                case 3: // scroll back
                {
                    // Returns at 35.1 px/s, faster than the forward scroll. The 66-pixel example
                    // takes about 1.9 seconds to come back.
                    double next = CompactMarqueeTransform.X + 35.1 * dt;
                    // Reaching or passing 0 snaps to the start and begins the 1.4-second start
                    // hold again.
                    if (next >= 0)
                    {
                        CompactMarqueeTransform.X = 0;
                        _marqueePhase = 0;
                        _marqueePhaseElapsed = 0;
                        return;
                    }
                    CompactMarqueeTransform.X = next;
                    break;
                }
            }
        }

        // ------------------------------------------------------------------
        // Modules
        // ------------------------------------------------------------------

        private static SolidColorBrush CreateFrozenModuleBrush(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            // A frozen brush cannot be modified afterwards and can be shared, including across
            // threads.
            brush.Freeze();
            return brush;
        }

        private int EnabledModuleCount => _enabledModules.Count;

        private ModuleRegistration ActiveModuleReg
        {
            get
            {
                // Returns null for an out-of-range index, including when no module is enabled, so
                // callers use null-conditional access.
                if (_currentIndex < 0 || _currentIndex >= _enabledModules.Count)
                    return null;
                return _enabledModules[_currentIndex];
            }
        }

        private IIslandModule ActiveModuleInstance => ActiveModuleReg?.Instance;

        private bool IsActiveModuleType<TModule>() where TModule : class, IIslandModule
            => ActiveModuleReg?.ModuleType == typeof(TModule);

        /// <summary>
        /// A module's key is its runtime type name. DisabledModules stores these keys, so all
        /// registrations of one type are enabled or disabled together.
        /// </summary>
        private static string GetModuleKey(IIslandModule m) => m.GetType().Name;

        private static bool IsModuleKeyEnabled(string key)
            => !ConfigService.Current.DisabledModules.Contains(key);

        private bool IsModuleEnabled(ModuleRegistration reg) => IsModuleKeyEnabled(reg.Key);

        internal bool IsModuleEnabled(IIslandModule m) => IsModuleKeyEnabled(GetModuleKey(m));

        /// <summary>
        /// Unlike the instance overload, this does not activate a module or refresh the badge. The
        /// factory runs only when eagerCreate is true or when GetOrCreate is called later.
        /// </summary>
        public void RegisterModule<TModule>(string nameLocaleKey, Func<TModule> factory, bool eagerCreate = false)
            where TModule : class, IIslandModule
        {
            string key = typeof(TModule).Name;
            var reg = new ModuleRegistration
            {
                Key = key,
                ModuleType = typeof(TModule),
                NameLocaleKey = nameLocaleKey,
                Factory = factory
            };

            _allModules.Add(reg);
            // Disabled modules stay in _allModules, so enabling them later needs no new
            // registration.
            if (IsModuleKeyEnabled(key))
                _enabledModules.Add(reg);

            if (eagerCreate)
                reg.GetOrCreate();
        }

        public void RegisterModule(IIslandModule module)
        {
            var reg = new ModuleRegistration(module);
            _allModules.Add(reg);
            if (!IsModuleEnabled(reg)) return;

            _enabledModules.Add(reg);
            // The first enabled module becomes active immediately. Later ones only update the
            // badge and dots.
            if (_enabledModules.Count == 1)
            {
                SwitchToModule(0, false);
                return;
            }
            UpdateBadgeAndDots();
        }

        public TModule GetOrCreateRegisteredModule<TModule>() where TModule : class, IIslandModule
            => _allModules.FirstOrDefault(r => r.ModuleType == typeof(TModule))?.GetOrCreate() as TModule;

        internal TModule GetRegisteredModuleInstance<TModule>() where TModule : class, IIslandModule
            => _allModules.FirstOrDefault(r => r.ModuleType == typeof(TModule))?.Instance as TModule;

        public void WarmupBackgroundModules(bool relayPaired)
        {
            foreach (ModuleRegistration reg in _allModules)
            {
                bool enabled = IsModuleEnabled(reg);

                // Media and Hydration are created when enabled or when a relay is paired.
                // Clipboard is created only when enabled, and Timer and SmokeTracker only when
                // paired. Other modules stay lazy.
                if (reg.ModuleType == typeof(MediaModule) && (enabled || relayPaired))
                    reg.GetOrCreate();
                else if (reg.ModuleType == typeof(ClipboardModule) && enabled)
                    reg.GetOrCreate();
                else if (reg.ModuleType == typeof(HydrationModule) && (enabled || relayPaired))
                    reg.GetOrCreate();
                else if (relayPaired &&
                         (reg.ModuleType == typeof(TimerModule) || reg.ModuleType == typeof(SmokeTrackerModule)))
                    reg.GetOrCreate();
            }
        }

        public void EnsureRelayModulesInitialized() => WarmupBackgroundModules(true);

        internal void DisposeCreatedModules()
        {
            // Reference equality makes sure an instance shared by several registrations is
            // disposed only once.
            var disposed = new HashSet<IIslandModule>(ReferenceEqualityComparer.Instance);
            foreach (ModuleRegistration reg in _allModules)
            {
                IIslandModule instance = reg.Instance;
                // Registrations whose module was never created are skipped.
                if (instance == null || !disposed.Add(instance)) continue;

                if (instance is IDisposable disposable)
                {
                    // Exceptions are swallowed, so one failing module does not stop the others
                    // from being disposed.
                    try { disposable.Dispose(); } catch { }
                }
            }
        }

        private void ToggleModuleEnabled(ModuleRegistration reg)
        {
            bool wasEnabled = IsModuleEnabled(reg);
            // The last enabled module cannot be disabled, which keeps at least one module shown.
            if (wasEnabled && _enabledModules.Count <= 1) return;

            ModuleRegistration current = ActiveModuleReg;
            // The current and pinned registrations are captured before the rebuild, because their
            // indices into _enabledModules change afterwards.
            ModuleRegistration pinned = _pinnedIndex >= 0 && _pinnedIndex < _enabledModules.Count
                ? _enabledModules[_pinnedIndex]
                : null;

            if (wasEnabled)
            {
                // Guards against adding a duplicate key to the config list.
                if (!ConfigService.Current.DisabledModules.Contains(reg.Key))
                    ConfigService.Current.DisabledModules.Add(reg.Key);

                // The active module is deactivated once, by RebuildActiveModules, when another
                // takes its place.
                if (reg.Instance != null && reg != current)
                {
                    try { reg.Instance.OnDeactivate(); } catch { }
                }
            }
            else
            {
                // Removing the key re-enables the module. The rebuild below adds it back in
                // registration order.
                ConfigService.Current.DisabledModules.Remove(reg.Key);
            }

            RebuildActiveModules(current, pinned);
            // Saves the config after the rebuild, so the pin index the rebuild writes is saved
            // too.
            ConfigService.Save();
        }

        private void RebuildActiveModules(ModuleRegistration keepCurrentReg = null, ModuleRegistration keepPinnedReg = null)
        {
            IIslandModule previous = ActiveModuleInstance;

            _enabledModules.Clear();
            foreach (ModuleRegistration reg in _allModules)
            {
                if (IsModuleEnabled(reg))
                    _enabledModules.Add(reg);
            }

            // If the config disables every registered module, all of them are re-enabled and the
            // disabled list is wiped.
            if (_enabledModules.Count == 0 && _allModules.Count > 0)
            {
                ConfigService.Current.DisabledModules.Clear();
                _enabledModules.AddRange(_allModules);
            }

            if (keepPinnedReg != null)
            {
                // The pin follows its registration to its new position, or becomes -1 if that
                // module was just disabled. Example: with [A, B, C] and C pinned at 2, disabling B
                // gives [A, C] and a pin index of 1.
                _pinnedIndex = _enabledModules.IndexOf(keepPinnedReg);
                ConfigService.Current.PinnedModuleIndex = _pinnedIndex;
            }
            else if (_pinnedIndex >= _enabledModules.Count)
            {
                _pinnedIndex = -1;
                ConfigService.Current.PinnedModuleIndex = -1;
            }

            int targetIndex = 0;
            if (keepCurrentReg != null)
            {
                int idx = _enabledModules.IndexOf(keepCurrentReg);
                if (idx >= 0)
                    targetIndex = idx;
            }
            // Falls back to index 0 when the previous current module is gone. The clamp keeps the
            // index at 0 when the list is empty.
            _currentIndex = Math.Clamp(targetIndex, 0, Math.Max(0, _enabledModules.Count - 1));

            ModuleRegistration active = ActiveModuleReg;
            // The old module is deactivated only if a different instance now takes its place.
            if (previous != null && !ReferenceEquals(previous, active?.Instance))
                previous.OnDeactivate();

            if (active != null)
            {
                IIslandModule module = active.GetOrCreate();
                module.OnActivate();
                // The active module is created if needed, activated, and its compact view is
                // installed.
                CompactContentPresenter.Content = module.CompactView;

                if (CompactNextTrackBtn != null)
                {
                    // The next-track button appears only for the media module.
                    CompactNextTrackBtn.Visibility = active.ModuleType == typeof(MediaModule)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }

                if (CompactRecorderActionHost != null)
                {
                    if (module is RecorderModule recorder)
                    {
                        CompactRecorderActionHost.Content = recorder.CompactActionsView;
                        CompactRecorderActionHost.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        CompactRecorderActionHost.Content = null;
                        CompactRecorderActionHost.Visibility = Visibility.Collapsed;
                    }
                }

                // New compact content has a new width, so the marquee restarts from its start
                // position.
                RecalculateCompactMarquee(true);

                // While settings are open, the expanded header and content are left alone. The
                // compact view still updates.
                if (!_isSettingsOpen)
                {
                    ExpandedHeader.Text = active.GetDisplayName().ToUpperInvariant();
                    ModuleContentPresenter.Content = WrapCardWithVersion(module.ExpandedView);
                }
            }

            UpdateBadgeAndDots();
            UpdatePinButtonVisual();
        }

        public void RestoreSavedModule()
        {
            // Rebuilds first if nothing is enabled yet, so a config with every module disabled
            // still ends up showing modules.
            if (_enabledModules.Count == 0 && _allModules.Count > 0)
                RebuildActiveModules(null, null);
            if (_enabledModules.Count == 0) return;

            int pinned = ConfigService.Current.PinnedModuleIndex;
            // A valid pin index takes priority over the last active index. Both are positions in
            // _enabledModules.
            if (pinned >= 0 && pinned < _enabledModules.Count)
            {
                _pinnedIndex = pinned;
                SwitchToModule(_pinnedIndex, false);
                UpdatePinButtonVisual();
                return;
            }

            int last = ConfigService.Current.LastActiveModuleIndex;
            if (last >= 0 && last < _enabledModules.Count)
                SwitchToModule(last, false);
            else
                SwitchToModule(0, false);

            UpdatePinButtonVisual();
        }

        private void TogglePin_Click(object sender, RoutedEventArgs e)
        {
            if (_enabledModules.Count == 0) return;

            // Pressing the button on the pinned module unpins it. Otherwise the current module
            // becomes the pin and replaces any earlier pin.
            _pinnedIndex = _pinnedIndex == _currentIndex ? -1 : _currentIndex;

            ConfigService.Current.PinnedModuleIndex = _pinnedIndex;
            ConfigService.Save();
            UpdatePinButtonVisual();
            UpdateBadgeAndDots();
        }

        private void UpdatePinButtonVisual()
        {
            // The active look appears only while the shown module is the pinned one.
            if (_pinnedIndex >= 0 && _pinnedIndex == _currentIndex)
            {
                PinBtn.Background = PinBtnActiveBgBrush;
                PinBtn.Foreground = PinBtnActiveFgBrush;
                PinBtn.ToolTip = LocalizationService.T(UiStrings.hem());
                return;
            }

            PinBtn.Background = PinBtnIdleBgBrush;
            PinBtn.Foreground = PinBtnIdleFgBrush;
            PinBtn.ToolTip = LocalizationService.T(UiStrings.hen());
        }

        private void StartPinnedReturnIfNeeded()
        {
            // An active recording blocks the return to the pinned module.
            if (ActiveModuleInstance is RecorderModule recorder && recorder.IsAnyRecordingActive)
            {
                _pinnedReturnTimer.Stop();
                return;
            }

            // When a different module is shown while collapsed, the timer is stopped and then
            // started, which restarts its full interval on each call.
            if (_pinnedIndex >= 0 && _pinnedIndex < _enabledModules.Count && _currentIndex != _pinnedIndex && !_isExpanded)
            {
                _pinnedReturnTimer.Stop();
                _pinnedReturnTimer.Start();
                return;
            }

            _pinnedReturnTimer.Stop();
        }

        // ------------------------------------------------------------------
        // Download notification
        // ------------------------------------------------------------------

        public void ShowDownloadNotification(string fileName, string formatTag = "MEDIA")
        {
            // The notice runs on the application dispatcher, so callers may be on any thread.
            Application.Current.Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                // Cancels the previous notice's pending restore, so only the newest notice ends
                // the banner.
                _pillNotifCts?.Cancel();
                _pillNotifCts = new CancellationTokenSource();
                CancellationToken token = _pillNotifCts.Token;

                DownloadTracker.egd();

                string shortName = Path.GetFileName(fileName);
                string banner = UiStrings.ldv() + formatTag + UiStrings.fyd() + shortName;

                // Searches the window content for a visible text block to use as the status line.
                TextBlock compactTb = FindCompactStatusTextBlock(Content as DependencyObject);
                string previousText = compactTb?.Text;
                // The old text is remembered so it can be put back after the delay.
                if (compactTb != null)
                    compactTb.Text = banner;

                try
                {
                    // Tints the window border only when the content is a Border. Any other content
                    // keeps its border.
                    if (Content is Border border)
                        border.BorderBrush = new SolidColorBrush(Color.FromRgb(110, 231, 183));
                }
                catch { }

                try
                {
                    await Task.Delay(4000, token);
                    // The text is put back only if nothing else has replaced the banner and there
                    // was non-blank text to restore.
                    if (compactTb != null && compactTb.Text == banner && !string.IsNullOrWhiteSpace(previousText))
                        compactTb.Text = previousText;
                    ResetAccent();
                }
                catch (OperationCanceledException) { }
            }));
        }

        private static TextBlock FindCompactStatusTextBlock(DependencyObject root)
        {
            if (root == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(root);
            // Searches depth-first, testing each child before descending into it, so the first
            // visible non-blank TextBlock whose trimmed text does not match the UiStrings.heo()
            // pattern is returned.
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBlock tb && tb.IsVisible && !string.IsNullOrWhiteSpace(tb.Text)
                    && !Regex.IsMatch(tb.Text.Trim(), UiStrings.heo()))
                    return tb;

                TextBlock nested = FindCompactStatusTextBlock(child);
                if (nested != null) return nested;
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Process details
        // ------------------------------------------------------------------

        public void ShowTopProcessesInCard(MetricKind kind, Border targetCard = null)
        {
            // The arguments are captured in a context object, and the card update is queued on the
            // window's dispatcher. A null targetCard is passed on unchanged.
            var context = new CardProcessContext
            {
                HostWindow = this,
                targetCard = targetCard,
                kind = kind
            };
            Dispatcher.BeginInvoke(new Action(context.ApplyInspectorToCard));
        }

        private void RestoreHostCard()
        {
            // Puts the suspended child back into the card it was taken from. Both fields are
            // cleared either way, so a second call does nothing.
            if (_activeHostCard != null && _suspendedCardContent != null)
                _activeHostCard.Child = _suspendedCardContent;

            _activeHostCard = null;
            _suspendedCardContent = null;
        }

        private async Task ShowCollapsedPillProcessFallbackAsync(MetricKind kind)
        {
            // Gets the top three processes for the metric and shows nothing when the list is
            // empty.
            List<ProcessEntry> top = await ProcessResourceReport.GetTopProcessesAsync(kind, 3);
            if (top.Count == 0) return;

            string summary = string.Join(UiStrings.krm(),
                top.ConvertAll(t => t.fng() + UiStrings.gws() + t.fni() + UiStrings.gvi()));

            // Shown as a 25-second info banner without force, so the config switch and fullscreen
            // hiding can suppress it.
            TriggerLiveEvent(ProcessResourceReport.MetricHeader(kind) + UiStrings.ile() + summary, LiveEventKind.Info, 25, false);
        }

        private static Border FindActiveCardBorder(DependencyObject root)
        {
            if (root == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                // A card is the first visible Border in depth-first order that is at least 180 by
                // 75 pixels and has a child.
                if (child is Border border && border.IsVisible && border.ActualHeight >= 75
                    && border.ActualWidth >= 180 && border.Child != null)
                    return border;

                Border nested = FindActiveCardBorder(child);
                if (nested != null) return nested;
            }
            return null;
        }

        public void AttachMetricClickHandlers(DependencyObject root)
        {
            if (root == null) return;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);

                if (child is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text))
                {
                    // Classification uses the trimmed, upper-cased text, so case in the source
                    // labels does not matter.
                    string text = tb.Text.Trim().ToUpperInvariant();
                    MetricKind? kind = null;

                    // The tests run in order: CPU, GPU, memory, disk. A label that matches more
                    // than one group gets the first match.
                    if (text.StartsWith(UiStrings.gya())
                        || text.Contains(LocalizationService.T(UiStrings.hep())))
                        kind = MetricKind.Cpu;
                    else if (text.StartsWith(UiStrings.gyb())
                        || text.Contains(LocalizationService.T(UiStrings.heq()))
                        || text.Contains(LocalizationService.T(UiStrings.her())))
                        kind = MetricKind.Gpu;
                    else if (text.StartsWith(UiStrings.hes())
                        || text.StartsWith(UiStrings.het())
                        || text.Contains(LocalizationService.T(UiStrings.heu()))
                        || text.Contains(LocalizationService.T(UiStrings.heu())))
                        kind = MetricKind.Memory;
                    else if (text.StartsWith(UiStrings.hev())
                        || text.StartsWith(UiStrings.hew())
                        || text.Contains(LocalizationService.T(UiStrings.hey()))
                        || text.Contains(LocalizationService.T(UiStrings.hez())))
                        kind = MetricKind.Disk;

                    // The UiStrings.hfa() tag marks elements that are already wired, so calling
                    // this again on the same tree adds no duplicate handlers.
                    if (kind.HasValue && tb.Tag as string != UiStrings.hfa())
                    {
                        tb.Tag = UiStrings.hfa();
                        tb.Cursor = Cursors.Hand;
                        tb.ToolTip = LocalizationService.T(UiStrings.hfb());

                        var context = new MetricClickContext
                        {
                            TileOwner = this,
                            metricKind = kind.Value
                        };
                        // Clicks are attached to the parent element so the whole tile responds.
                        // The text block itself is the target when its parent is a Canvas or not a
                        // FrameworkElement.
                        context.clickTarget = tb.Parent is FrameworkElement parent && parent is not Canvas
                            ? parent
                            : tb;

                        // The text block was tagged just above, so the reference check is what
                        // still lets a text block that is its own target get a handler. A parent
                        // that is already tagged is skipped, so sibling labels add no second
                        // handler.
                        if (ReferenceEquals(context.clickTarget, tb) || context.clickTarget.Tag as string != UiStrings.hfa())
                        {
                            context.clickTarget.Tag = UiStrings.hfa();
                            context.clickTarget.Cursor = Cursors.Hand;
                            context.clickTarget.MouseLeftButtonUp += context.OnCardClick;
                        }
                    }
                }

                // Every child is visited, including matched text blocks, so labels nested anywhere
                // below the root are found.
                AttachMetricClickHandlers(child);
            }
        }

        private static Border FindParentCardBorder(DependencyObject element)
        {
            DependencyObject current = element;
            while (current != null)
            {
                // Starts at the parent, so the element itself is never returned. Unlike
                // FindActiveCardBorder, this does not check visibility or require a child.
                current = VisualTreeHelper.GetParent(current);
                if (current is Border border && border.ActualHeight >= 75 && border.ActualWidth >= 180)
                    return border;
            }
            return null;
        }
    }
}
