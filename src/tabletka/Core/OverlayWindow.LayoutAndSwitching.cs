/*
 * Lays out, positions and hit-tests the overlay's pill and its sub-pill, and switches between the
 * enabled modules and the inline settings view. Anchor helpers decide alignment, stacking order
 * and transform origin, while RefreshHitTestBounds caches pill geometry that WndProc and
 * IsCursorInsideStrictPill use for each WM_NCHITTEST message. ShowSubPill, HideSubPill and
 * SwitchToModule change content and then call ApplyAnchorPosition so the window is placed again.
 * Reveal, attention and track-change entry points share the _isExpanded, _currentIndex,
 * _returnFromTrackIndex and timer state, showing the window, switching module and expanding as
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using App.Services;
using tabletka.Models;
using tabletka.Modules.Media;
using tabletka.Modules.Recorder;
using tabletka.Services;
using UiStrings = Resources.UiStrings;

namespace tabletka.Core
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Rebuilds the whole settings UI from scratch on every call, including each tab click, so
        /// the active-tab styling always follows _settingsTab.
        /// </summary>
        private void RenderInlineSettings()
        {
            // Keyboard input is switched off before the view is rebuilt; tab bodies come from
            // GetOrCreateSettingsTabView rather than being rebuilt here.
            EnableKeyboardInput(false);

            // Row 0 holds the header (back button and tabs) at its natural height; row 1 takes all
            // remaining space for the scrollable tab body.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };

            bool isUk = string.Equals(LocalizationService.CurrentLanguage, UiStrings.fux(), StringComparison.OrdinalIgnoreCase);

            var backBtn = new Button
            {
                Content = UiStrings.hln(),
                Background = TabIdleBgBrush,
                BorderBrush = TabIdleBorderBrush,
                Foreground = TabIdleFgBrush,
                Padding = new Thickness(7, 2.5, 7, 2.5),
                Margin = new Thickness(4, 0, 0, 2),
                VerticalAlignment = VerticalAlignment.Top,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                ToolTip = isUk ? UiStrings.hlp() : UiStrings.hlo()
            };

            // The current tab is captured first and passed on, so the tray settings window opens
            // on the tab being viewed after the island collapses.
            backBtn.Click += (_, _) =>
            {
                string tab = _settingsTab;
                CollapseIslandToCompact();
                (System.Windows.Application.Current as App)?.OpenTraySettingsWindow(tab);
            };
            // Docked right and added before the WrapPanel, so with LastChildFill the tab strip
            // fills whatever width the back button leaves.
            DockPanel.SetDock(backBtn, Dock.Right);
            header.Children.Add(backBtn);

            var tabsPanel = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            
            // One button per tab; the active tab gets the header brushes, a white border and bold
            // text.
            foreach (var (id, title) in GetSettingsTabs())
            {
                // The closure below captures this local, so each button sets its own tab id.
                string targetTab = id;
                bool active = _settingsTab == targetTab;
                var btn = new Button
                {
                    Content = title,
                    Background = active ? HeaderActiveBgBrush : TabIdleBgBrush,
                    BorderBrush = active ? Brushes.White : TabIdleBorderBrush,
                    Foreground = active ? HeaderActiveFgBrush : TabIdleFgBrush,
                    Padding = new Thickness(7, 2.5, 7, 2.5),
                    Margin = new Thickness(2, 0, 2, 2),
                    FontSize = 9.5,
                    FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold,
                    Cursor = Cursors.Hand
                };

                btn.Click += (_, _) =>
                {
                    _settingsTab = targetTab;
                    // Re-renders the whole settings view so the new tab's content and highlighting
                    // appear together.
                    RenderInlineSettings();
                };

                tabsPanel.Children.Add(btn);
            }

            header.Children.Add(tabsPanel);
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // Horizontal scrolling is disabled, so tab content is laid out to the available width
            // and only scrolls vertically.
            var host = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = GetOrCreateSettingsTabView(_settingsTab)
            };

            Grid.SetRow(host, 1);
            root.Children.Add(host);

            ModuleContentPresenter.Content = root;
        }

        /// <summary>
        /// True for the six bottom variants; Left and Right count as neither top nor bottom here.
        /// </summary>
        public static bool IsBottomAnchor(AnchorPosition anchor)
            => anchor is AnchorPosition.Bottom or AnchorPosition.BottomLeft or AnchorPosition.BottomRight or
                AnchorPosition.BottomCenter or AnchorPosition.BottomFarLeft or AnchorPosition.BottomFarRight;

        /// <summary>
        /// Left edge anchors: plain Left, TopLeft and the two bottom-left variants. Anchors that
        /// are neither left nor right are treated as centred by callers.
        /// </summary>
        public static bool IsLeftAnchor(AnchorPosition anchor)
            => anchor is AnchorPosition.Left or AnchorPosition.TopLeft or AnchorPosition.BottomLeft or
                AnchorPosition.BottomFarLeft;

        public static bool IsRightAnchor(AnchorPosition anchor)
            => anchor is AnchorPosition.Right or AnchorPosition.TopRight or AnchorPosition.BottomRight or
                AnchorPosition.BottomFarRight;

        /// <summary>
        /// Returns a relative (0..1) origin at the anchored edge or corner, so scaling grows away
        /// from it. Examples: BottomLeft gives (0,1), Right gives (1,0.5), TopLeft gives (0,0), and
        /// any centred top anchor gives (0.5,0).
        /// </summary>
        private static Point GetAnchorTransformOrigin(AnchorPosition anchor)
        {
            double ox = IsLeftAnchor(anchor) ? 0.0 : IsRightAnchor(anchor) ? 1.0 : 0.5;
            double oy = IsBottomAnchor(anchor) ? 1.0 : (anchor is AnchorPosition.Left or AnchorPosition.Right) ? 0.5 : 0.0;
            return new Point(ox, oy);
        }

        /// <summary>
        /// Puts the sub-pill on the side of the main pill that faces away from the screen edge,
        /// sets the gap and horizontal alignment, then refreshes the cached hit-test geometry.
        /// </summary>
        private void SyncRootStackOrderForAnchor(AnchorPosition anchor)
        {
            // The named elements can still be null before the visual tree exists, in which case
            // nothing is changed.
            if (RootPillStack == null || IslandGrid == null || SubPillContainer == null)
                return;

            bool bottom = IsBottomAnchor(anchor);
            int subIdx = RootPillStack.Children.IndexOf(SubPillContainer);
            int pillIdx = RootPillStack.Children.IndexOf(IslandGrid);

            // Reordering happens only when both elements are children of the stack; otherwise only
            // margin and alignment are updated.
            if (subIdx >= 0 && pillIdx >= 0)
            {
                // Bottom anchors need the sub-pill first (above the pill); top anchors need it
                // last (below). Each branch runs only when the current order is wrong, so repeated
                // calls do not shuffle children.
                if (bottom && subIdx > pillIdx)
                {
                    RootPillStack.Children.Remove(SubPillContainer);
                    RootPillStack.Children.Insert(0, SubPillContainer);
                }
                else if (!bottom && subIdx < pillIdx)
                {
                    RootPillStack.Children.Remove(SubPillContainer);
                    RootPillStack.Children.Add(SubPillContainer);
                }
            }

            // The 8-unit gap always sits on the side that faces the main pill.
            SubPillContainer.Margin = bottom
                ? new Thickness(0, 0, 0, 8)
                : new Thickness(0, 8, 0, 0);

            HorizontalAlignment h = IsLeftAnchor(anchor) ? HorizontalAlignment.Left
                : IsRightAnchor(anchor) ? HorizontalAlignment.Right
                : HorizontalAlignment.Center;

            RootPillStack.HorizontalAlignment = h;
            IslandGrid.HorizontalAlignment = h;
            SubPillContainer.HorizontalAlignment = h;

            // Stacking order and alignment change where both pills sit in the window, so the
            // cached hit-test rectangles must be recomputed.
            RefreshHitTestBounds();
        }

        /// <summary>
        /// Caches the device scale from the composition target (M11/M22, for example 1.25 at 125%);
        /// the cached values stay unchanged while the window has no presentation source yet.
        /// </summary>
        private void RefreshCachedDpi()
        {
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                _cachedDpiX = source.CompositionTarget.TransformToDevice.M11;
                _cachedDpiY = source.CompositionTarget.TransformToDevice.M22;
            }
        }

        /// <summary>
        /// Caches pill and sub-pill size and window-relative origin so hit-testing on every mouse
        /// move avoids layout queries. Any exception is swallowed and the previous cache is kept.
        /// </summary>
        internal void RefreshHitTestBounds()
        {
            try
            {
                if (IslandContainer != null && IsLoaded)
                {
                    // Before first layout ActualWidth/ActualHeight are 0, so the expected expanded
                    // or compact constant is used instead.
                    double w = IslandContainer.ActualWidth > 0 ? IslandContainer.ActualWidth : (_isExpanded ? ExpandedWidth : CompactWidth);
                    double h = IslandContainer.ActualHeight > 0 ? IslandContainer.ActualHeight : (_isExpanded ? ExpandedHeight : CompactHeight);
                    _cachedPillSize = new Size(w, h);
                    _cachedPillOrigin = IslandContainer.TranslatePoint(new Point(0, 0), this);
                }

                // The sub-pill counts for hit-testing only when visible and already measured;
                // otherwise it is marked absent so its old rectangle cannot capture clicks.
                if (SubPillContainer != null && IsLoaded && SubPillContainer.Visibility == Visibility.Visible && SubPillContainer.ActualWidth > 0 && SubPillContainer.ActualHeight > 0)
                {
                    _cachedSubVisible = true;
                    _cachedSubSize = new Size(SubPillContainer.ActualWidth, SubPillContainer.ActualHeight);
                    _cachedSubOrigin = SubPillContainer.TranslatePoint(new Point(0, 0), this);
                }
                else
                {
                    _cachedSubVisible = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Computes the window size needed to hold the pill plus optional sub-pill with 14 units of
        /// padding on every side. Example: pill 360x80 and sub-pill 300x40 gives subH 48 with the
        /// gap, content 360x128 and a result of 388x156.
        /// </summary>
        private (double Width, double Height) ComputeTargetWindowBox(
            double pillW, double pillH, bool? subPillVisibleOverride = null)
        {
            // The override lets callers size the window for a visibility change before layout has
            // caught up.
            bool subVis = subPillVisibleOverride ?? SubPillContainer != null && SubPillContainer.Visibility == Visibility.Visible;
            double subW = 0, subH = 0;

            if (subVis && SubPillContainer != null)
            {
                if (SubPillContainer.ActualWidth > 0 && SubPillContainer.ActualHeight > 0)
                {
                    subW = SubPillContainer.ActualWidth;
                    subH = SubPillContainer.ActualHeight;
                }
                else
                {
                    // A sub-pill that has just been made visible has no ActualWidth yet, so it is
                    // measured with unbounded space to get its desired size.
                    SubPillContainer.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    subW = SubPillContainer.DesiredSize.Width;
                    subH = SubPillContainer.DesiredSize.Height;
                }
                // Adds the 8-unit gap that SyncRootStackOrderForAnchor puts between the two pills.
                if (subH > 0) subH += 8;
            }

            double contentW = Math.Max(pillW, subW);
            double contentH = pillH + subH;
            const double BufferPad = 14.0;
            return (contentW + BufferPad * 2, contentH + BufferPad * 2);
        }

        /// <summary>
        /// Forwards the size and sub-pill visibility overrides to ApplyMonitorAwarePosition and
        /// swallows any exception, so callers such as HideSubPill and SwitchToModule never fail
        /// because of positioning.
        /// </summary>
        public void ApplyAnchorPosition(bool animate = true, double? overridePillW = null, double? overridePillH = null, bool? subPillVisibleOverride = null, int durationMs = 220)
        {
            try
            {
                ApplyMonitorAwarePosition(overridePillW, overridePillH, subPillVisibleOverride);
            }
            catch { }
        }

        /// <summary>
        /// Decides whether a screen point in device pixels falls on the visible rounded pill or
        /// sub-pill, using the geometry cached by RefreshHitTestBounds.
        /// </summary>
        private bool IsCursorInsideStrictPill(int screenX, int screenY)
        {
            // A scale of 0.1 or less means the DPI was never cached, so 1.0 is assumed.
            double dpiX = (_cachedDpiX > 0.1) ? _cachedDpiX : 1.0;
            double dpiY = (_cachedDpiY > 0.1) ? _cachedDpiY : 1.0;

            // Converts device pixels to DIPs and then to window-relative coordinates. Example:
            // scale 1.5, screenX 900, Left 500 gives 600 - 500 = 100.
            double px = screenX / dpiX - Left;
            double py = screenY / dpiY - Top;

            double pillW = _cachedPillSize.Width > 0 ? _cachedPillSize.Width : (_isExpanded ? ExpandedWidth : CompactWidth);
            double pillH = _cachedPillSize.Height > 0 ? _cachedPillSize.Height : (_isExpanded ? ExpandedHeight : CompactHeight);
            // Corner radii differ by state: 24 when expanded, 19 when compact, and 18 for the
            // sub-pill below.
            double radius = _isExpanded ? 24.0 : 19.0;
            if (IsInRoundedRect(px, py, _cachedPillOrigin.X, _cachedPillOrigin.Y, pillW, pillH, radius))
                return true;

            if (_cachedSubVisible && _cachedSubSize.Width > 0 && _cachedSubSize.Height > 0)
            {
                if (IsInRoundedRect(px, py, _cachedSubOrigin.X, _cachedSubOrigin.Y,
                    _cachedSubSize.Width, _cachedSubSize.Height, 18.0))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Point-in-rounded-rectangle test: reject outside the bounding box, then inside each
        /// corner square require the point to lie within that corner's circle.
        /// </summary>
        private static bool IsInRoundedRect(double px, double py, double rx, double ry, double rw, double rh, double r)
        {
            double localX = px - rx;
            double localY = py - ry;

            if (localX < 0 || localY < 0 || localX > rw || localY > rh) return false;

            // The radius is capped at half the shorter side. Example: a 100x40 rect with r=24 uses
            // r=20.
            r = Math.Min(r, Math.Min(rw, rh) / 2);

            // Top-left corner, circle centred at (r,r). With r=20 the point (2,2) gives
            // 18²+18²=648 > 400, so it is outside.
            if (localX < r && localY < r)
                return (localX - r) * (localX - r) + (localY - r) * (localY - r) <= r * r;
            if (localX > (rw - r) && localY < r)
                return (localX - (rw - r)) * (localX - (rw - r)) + (localY - r) * (localY - r) <= r * r;
            if (localX < r && localY > (rh - r))
                return (localX - r) * (localX - r) + (localY - (rh - r)) * (localY - (rh - r)) <= r * r;
            if (localX > (rw - r) && localY > (rh - r))
                return (localX - (rw - r)) * (localX - (rw - r)) + (localY - (rh - r)) * (localY - (rh - r)) <= r * r;

            // Points in the edge strips or the middle are inside.
            return true;
        }

        /// <summary>
        /// Window hook that answers WM_NCHITTEST so only points on the pill shapes are handled
        /// normally; every other message is left to WPF.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            const int WM_NCHITTEST = 0x0084;

            if (msg == WM_NCHITTEST)
            {
                long pt = lParam.ToInt64();
                // lParam packs screen X in the low word and Y in the high word; casting to short
                // keeps the sign, so monitors left of or above the primary one give negative
                // coordinates.
                int screenX = (short)(pt & 0xFFFF);
                int screenY = (short)((pt >> 16) & 0xFFFF);

                if (!IsCursorInsideStrictPill(screenX, screenY))
                {
                    // Points outside the pill shapes are marked handled and answered with
                    // IdleDetector.fqd instead of the default hit-test result.
                    handled = true;
                    return IdleDetector.fqd;
                }

                // Returning zero with handled still false leaves the message to normal processing.
                return IntPtr.Zero;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Shows content in the sub-pill, repositions the window for it, then fades it in and
        /// slides it into place.
        /// </summary>
        public void ShowSubPill(UIElement content)
        {
            SubPillContentPresenter.Content = content;

            // The effect is looked up only when missing; HideSubPill clears it, so each show after
            // a hide reattaches it.
            if (SubPillContainer.Effect == null)
            {
                SubPillContainer.Effect = TryFindResource(UiStrings.hlq()) as Effect;
            }

            SubPillContainer.Visibility = Visibility.Visible;
            
            // The override reports the sub-pill as visible before layout runs, so the window is
            // sized for it immediately.
            ApplyAnchorPosition(animate: true, subPillVisibleOverride: true);

            var fadeAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = EaseOutCubic };
            // Slides in from +8 for bottom anchors (sub-pill above the pill) or -8 for top anchors
            // (sub-pill below), so it always moves away from the pill as it appears.
            var slideAnim = new DoubleAnimation(IsBottomAnchor(tabletka.Services.ConfigService.Current.AnchorPoint) ? 8 : -8, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = EaseOutCubic };
            
            SubPillContainer.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
            SubPillSlide.BeginAnimation(TranslateTransform.YProperty, slideAnim);
        }

        public void HideSubPill()
        {
            // Returns early when already hidden; SwitchToModule calls this on every switch, so the
            // check avoids needless repositioning.
            if (SubPillContainer.Visibility != Visibility.Visible) return;

            SubPillContainer.Visibility = Visibility.Collapsed;
            SubPillContainer.Effect = null;
            // Opacity and slide offset are reset so the next ShowSubPill animation starts from a
            // known state.
            SubPillContainer.Opacity = 0;
            SubPillSlide.Y = -8;
            // Clearing the presenter detaches the shown element so it can be placed elsewhere.
            SubPillContentPresenter.Content = null;

            // Repositions with the sub-pill reported hidden, since its collapsed state may not
            // have been laid out yet.
            ApplyAnchorPosition(animate: true, subPillVisibleOverride: false, durationMs: 180);
        }

        /// <summary>
        /// Hides to tray when visible; otherwise shows the window, restarts the topmost watchdog
        /// and reactivates the current module.
        /// </summary>
        public void ToggleVisibility()
        {
            if (IsVisible)
            {
                HideToTray();
            }
            else
            {
                Show();
                _topmostWatchdog.Start();
                ActiveModuleInstance?.OnActivate();
                var hwnd = new WindowInteropHelper(this).Handle;
                // IdleDetector.fqu is skipped while hidden because of a fullscreen app.
                if (hwnd != IntPtr.Zero && !_isHiddenByFullscreen)
                {
                    IdleDetector.fqu(hwnd);
                }
            }
        }

        /// <summary>
        /// Brings the overlay back whatever state it is in (ghost mode, fullscreen-hidden, or not
        /// shown), places it without animation and flashes with sound.
        /// </summary>
        public void RevealFromExternalLaunch()
        {
            if (_isGhostMode)
                ExitGhostMode();

            if (_isHiddenByFullscreen)
                SetFullscreenHiddenState(false, 0);

            // OnActivate runs only when the window was not already visible, so a visible module is
            // not activated twice.
            if (!IsVisible)
            {
                Show();
                _topmostWatchdog.Start();
                ActiveModuleInstance?.OnActivate();
            }

            ApplyAnchorPosition(animate: false, durationMs: 220);

            var hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero until the window has been shown once; IdleDetector.fqu is only
            // called with a real handle.
            if (hwnd != IntPtr.Zero)
            {
                IdleDetector.fqu(hwnd);
            }

            TriggerSingleFlash(Color.FromRgb(96, 165, 250), Color.FromRgb(37, 99, 235), playSound: true);
        }

        /// <summary>
        /// Reveals the overlay, then expands it when it is compact and at least one module is
        /// enabled.
        /// </summary>
        public void RevealAndExpandFromRemote()
        {
            RevealFromExternalLaunch();

            if (!_isExpanded && EnabledModuleCount > 0)
            {
                _isExpanded = true;
                _expandedAtUtc = DateTime.UtcNow;
                // Expanding from here always shows the current module, not the settings view.
                _isSettingsOpen = false;
                UpdateSettingsButtonVisual();
                RestoreCurrentModuleView();
                AnimateIsland(ExpandedWidth, ExpandedHeight);

                // Stop before Start restarts the auto-collapse countdown from its full interval.
                _autoCollapseTimer.Stop();
                _autoCollapseTimer.Start();
            }
        }

        /// <summary>
        /// Passes the window handle and flag to IdleDetector.fqr; does nothing before the handle
        /// exists.
        /// </summary>
        public void EnableKeyboardInput(bool enable)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                IdleDetector.fqr(hwnd, enable);
            }
        }

        /// <summary>
        /// Centres horizontally on the primary screen only, using WPF's DIP screen width, and
        /// sticks the window to the top edge.
        /// </summary>
        private void CenterAtTop()
        {
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            Left = (screenWidth - Width) / 2;
            Top = 0;
        }

        /// <summary>
        /// While keep is true, every timer that could collapse the island or switch modules is
        /// stopped, and the window is shown and expanded.
        /// </summary>
        public void SetKeepExpanded(bool keep)
        {
            _keepExpanded = keep;
            if (keep)
            {
                _hoverLeaveCollapseTimer.Stop();
                _autoCollapseTimer.Stop();
                _pinnedReturnTimer.Stop();
                _volumeHudHideTimer.Stop();
                _trackTempReturnTimer.Stop();
                
                if (!IsVisible)
                {
                    Show();
                }
                if (!_isExpanded)
                {
                    _isExpanded = true;
                    _expandedAtUtc = DateTime.UtcNow;
                    AnimateIsland(ExpandedWidth, ExpandedHeight);
                }
            }
            else if (!IslandContainer.IsMouseOver && !SubPillContainer.IsMouseOver && _isExpanded)
            {
                CollapseIslandToCompact();
            }
        }

        /// <summary>
        /// Lets an enabled module pull focus: switches to it without saving, tints the status dot
        /// and rim with its accent, and can expand.
        /// </summary>
        public void RequestAttention(IIslandModule caller, Color accentColor, bool autoExpand = true)
        {
            int idx = _enabledModules.FindIndex(r => ReferenceEquals(r.Instance, caller));
            // Callers that are not among the enabled modules are ignored.
            if (idx < 0)
            {
                return;
            }

            if (!IsVisible)
            {
                Show();
            }

            _isSettingsOpen = false;
            UpdateSettingsButtonVisual();

            if (idx != _currentIndex)
            {
                // Switched with persist=false, so the saved last-active module index stays the
                // user's own choice.
                SwitchToModule(idx, false);
            }

            _hasAlertAccent = true;
            StatusDot.Fill = GetFrozenBrush(255, accentColor.R, accentColor.G, accentColor.B);
            // The rim uses the accent at alpha 165 fading to 55.
            IslandContainer.BorderBrush = CreateFrozenRimBrush(
                Color.FromArgb(165, accentColor.R, accentColor.G, accentColor.B),
                Color.FromArgb(55, accentColor.R, accentColor.G, accentColor.B));

            if (autoExpand && !_isExpanded)
            {
                _isExpanded = true;
                AnimateIsland(ExpandedWidth, ExpandedHeight);
                // The timer is restarted so the alert-triggered expansion later collapses on its
                // own.
                _autoCollapseTimer.Stop();
                _autoCollapseTimer.Start();
            }
        }

        /// <summary>
        /// On a track change, clears any alert accent, resets and boosts the audio glow, and
        /// temporarily shows the media module unless a recording is running.
        /// </summary>
        public void NotifyTrackChanged()
        {
            _hasAlertAccent = false;
            _reusableGlowBrush = null;
            // The glow is raised to at least 0.45 and never lowered here.
            _smoothedAudioGlow = Math.Max(_smoothedAudioGlow, 0.45f);

            // While the recorder module is active and recording, no switch takes place.
            if (ActiveModuleInstance is RecorderModule rec && rec.IsAnyRecordingActive)
                return;

            int mediaIndex = _enabledModules.FindIndex(r => r.ModuleType == typeof(MediaModule));
            if (mediaIndex < 0)
            {
                return;
            }

            if (_currentIndex != mediaIndex)
            {
                // The return index is recorded only on the first switch away, so a run of quick
                // track changes still returns to the module the user was on.
                if (_returnFromTrackIndex < 0)
                    _returnFromTrackIndex = _currentIndex;

                _pinnedReturnTimer.Stop();
                _volumeHudHideTimer.Stop();
                _trackTempReturnTimer.Stop();
                // persist=false keeps _returnFromTrackIndex; a persisted switch would reset it.
                SwitchToModule(mediaIndex, false);
            }

            // Each track change restarts the return countdown. If the media module was already
            // current and no return index is pending, no timer runs.
            if (_returnFromTrackIndex >= 0)
            {
                _trackTempReturnTimer.Stop();
                _trackTempReturnTimer.Start();
            }
        }

        /// <summary>
        /// Marks the click handled and skips to the next track when the media module is active.
        /// </summary>
        private void CompactNextTrackBtn_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (ActiveModuleInstance is MediaModule media)
                media.TriggerSkipNext();
        }
        
        /// <summary>
        /// Temporarily replaces the compact marquee content with a text notice and restores it when
        /// the timer fires.
        /// </summary>
        public void ShowCompactNotice(string text, int seconds = 8)
        {
            // Goes through the dispatcher, so callers may be on any thread; errors inside are
            // swallowed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (CompactMarqueeScroll == null) return;
                    
                    // The original content is saved only when no notice is active, so a second
                    // notice cannot save the first notice as the original.
                    if (_compactNoticeTimer == null || !_compactNoticeTimer.IsEnabled)
                        _savedCompactContent = CompactMarqueeScroll.Content;

                    CompactMarqueeScroll.Content = new TextBlock
                    {
                        Text = text,
                        Foreground = CreateWindowsAccentGradient(255),
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };

                    _compactNoticeTimer?.Stop();
                    // A new timer replaces the old one each call, so the latest notice sets the
                    // duration. seconds is clamped to 3..20: 1 gives 3 and 60 gives 20.
                    _compactNoticeTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(Math.Clamp(seconds, 3, 20))
                    };
                    _compactNoticeTimer.Tick += (_, _) =>
                    {
                        _compactNoticeTimer?.Stop();
                        if (CompactMarqueeScroll != null && _savedCompactContent != null)
                        {
                            CompactMarqueeScroll.Content = _savedCompactContent;
                            _savedCompactContent = null;
                        }
                    };
                    _compactNoticeTimer.Start();
                }
                catch { }
            }));
        }

        /// <summary>
        /// Deactivates the current module and activates the one at index, wrapping it into range,
        /// then rebuilds compact and expanded content and the indicators. persist controls whether
        /// the choice is saved.
        /// </summary>
        private void SwitchToModule(int index, bool persist = true)
        {
            if (_enabledModules.Count == 0)
            {
                return;
            }

            // Focus and keyboard input are dropped so a text field in the old module does not keep
            // keystrokes, and any sub-pill is closed.
            Keyboard.ClearFocus();
            var windowHandle = new WindowInteropHelper(this).Handle;
            if (windowHandle != IntPtr.Zero)
            {
                IdleDetector.fqr(windowHandle, false);
            }
            HideSubPill();

            DetachVolumeHud();
            _volumeHudHideTimer.Stop();
            bool wasSettingsOpen = _isSettingsOpen;
            _isSettingsOpen = false;
            UpdateSettingsButtonVisual();

            // The old module is deactivated before _currentIndex changes and the new module is
            // activated.
            ActiveModuleInstance?.OnDeactivate();

            // Wraps both ways: with 4 modules, -1 gives (-1+4)%4 = 3 and 5 gives (1+4)%4 = 1.
            _currentIndex = (index % _enabledModules.Count + _enabledModules.Count) % _enabledModules.Count;
            var registration = _enabledModules[_currentIndex];
            var module = registration.GetOrCreate();
            module.OnActivate();

            ExpandedHeader.Text = registration.GetDisplayName().ToUpperInvariant();

            CompactContentPresenter.Content = module.CompactView;

            if (CompactNextTrackBtn != null)
            {
                // The compact next-track button appears only for the media module.
                CompactNextTrackBtn.Visibility = registration.ModuleType == typeof(MediaModule) ? Visibility.Visible : Visibility.Collapsed;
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

            RecalculateCompactMarquee(resetPosition: true);

            ModuleContentPresenter.Content = WrapCardWithVersion(module.ExpandedView);

            // Restores the expanded height when leaving the settings view, if the island's height
            // differs by more than one unit.
            if (wasSettingsOpen && _isExpanded && Math.Abs(IslandContainer.Height - ExpandedHeight) > 1)
            {
                AnimateIsland(ExpandedWidth, ExpandedHeight);
            }

            UpdateBadgeAndDots();
            UpdatePinButtonVisual();
            StartPinnedReturnIfNeeded();
            ScheduleMetricBindRefresh();

            // A user-driven switch cancels any pending return to the pre-track module and saves
            // the index with a 400 ms debounce.
            if (persist)
            {
                _returnFromTrackIndex = -1;
                _trackTempReturnTimer.Stop();

                tabletka.Services.ConfigService.Current.LastActiveModuleIndex = _currentIndex;
                tabletka.Services.ConfigService.SaveDebounced(400);
            }
        }

        /// <summary>
        /// Builds a word exactly count characters long from a localized target word, shrinking it
        /// by sampling or stretching it by repeating three vowels. Zero or less gives an empty
        /// string.
        /// </summary>
        private static string BuildTabletkaPagerWord(int count)
        {
            if (count <= 0) return string.Empty;
            bool isUk = string.Equals(LocalizationService.CurrentLanguage, UiStrings.fux(), StringComparison.OrdinalIgnoreCase);
            string target = isUk ? UiStrings.fuz() : UiStrings.fuy();
            if (count == target.Length) return target;

            // Picks evenly spaced letters. Example: target length 7 and count 3 gives positions 0,
            // 2 and 4 (floor of i times 7/3).
            if (count < target.Length)
            {
                var sb = new System.Text.StringBuilder(count);
                for (int i = 0; i < count; i++)
                {
                    int pos = (int)Math.Floor(i * (target.Length / (double)count));
                    sb.Append(target[Math.Clamp(pos, 0, target.Length - 1)]);
                }
                return sb.ToString();
            }

            // The extra characters are split across three vowel runs, the first runs getting the
            // remainder. Example: extra 5 gives parts 2, 2 and 1, so runs of 3, 3 and 2 letters.
            int extra = count - target.Length;
            int part1 = extra / 3 + (extra % 3 >= 1 ? 1 : 0);
            int part2 = extra / 3 + (extra % 3 >= 2 ? 1 : 0);
            int part3 = extra / 3;

            // The isUk branch uses Cyrillic 'а' and 'е' runs between its localized fragments; the
            // other branch uses Latin 'a' and 'e'.
            if (isUk)
                return UiStrings.hlr() + new string('а', 1 + part1) + UiStrings.hls() + new string('е', 1 + part2) + UiStrings.hlt() + new string('а', 1 + part3);
            
            return UiStrings.hlu() + new string('a', 1 + part1) + UiStrings.hlv() + new string('e', 1 + part2) + UiStrings.hlw() + new string('a', 1 + part3);
        }
    }
}
