/*
 * Drives the overlay's animated glow and builds the Bluetooth settings view. SetAudioGlow smooths
 * an incoming audio level and uses it to drive one shared rotating gradient brush, which is
 * applied to the island border, two glow layers and the status dot. SetGlowLayersVisible switches
 * those layers and their effects between the lit and hidden states. The media-download methods
 * keep a thread-safe counter of active downloads, and the flash methods start a 33 ms
 * render-priority timer whose ticks go to OnDownloadGlowTick. While a download or flash is active,
 * IsMediaDownloadVisualActive makes SetAudioGlow return at once, so the two visuals never both
 * write to the glow layers.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using tabletka.Services;
using System.Windows.Automation;
using App.Services;

namespace tabletka.Core
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// A request to show the layers while the island animates or settings are open falls
        /// through to the hide branch, so `visible` is only a request.
        /// </summary>
        private void SetGlowLayersVisible(bool visible)
        {
            if (visible && !_isIslandAnimating && !_isSettingsOpen)
            {
                // Both effects are cleared so that the only effect left in the lit state is the
                // island's drop shadow.
                DeepAmbientGlow.Effect = null;
                if (RootPillStack is not null)
                {
                    RootPillStack.Effect = null;
                }

                // Only the middle palette colour is used for the shadow here; SetAudioGlow later
                // recolours it to the lit end of the gradient.
                var (_, glowColor, _) = GetActiveGlowPalette();
                var islandShadow = EnsureMutableIslandShadow();
                islandShadow.ShadowDepth = 0;
                islandShadow.Color = glowColor;
                islandShadow.BlurRadius = 18;
                // The shadow opacity follows the smoothed level. At level 0.5 it is 0.45 + 0.175 =
                // 0.625, and at level 1.0 it reaches exactly the 0.8 cap.
                islandShadow.Opacity = Math.Clamp(0.45d + (_smoothedAudioGlow * 0.35d), 0.0, 0.8);

                // The thickness is written only when it differs, so repeated calls do not reassign
                // it.
                if (IslandContainer.BorderThickness.Left != 1.4d)
                {
                    IslandContainer.BorderThickness = new Thickness(1.4d);
                }

                // A border that is collapsed or almost transparent counts as hidden, and that is
                // what picks the fade-in path below.
                bool wasHidden = OuterGlowBorder.Visibility != Visibility.Visible || OuterGlowBorder.Opacity < 0.01;

                // At level 0.5 the target opacity is 0.25 + 0.225 = 0.475, and at level 1.0 it is
                // the 0.7 cap.
                double targetOp = Math.Clamp(0.25d + (_smoothedAudioGlow * 0.45d), 0.0, 0.7);
                OuterGlowBorder.Visibility = Visibility.Visible;

                if (OuterGlowBorder.BorderThickness.Left != 4.0d)
                {
                    OuterGlowBorder.BorderThickness = new Thickness(4.0d);
                }

                // An existing BlurEffect is reused and only its radius is corrected, so no new
                // effect is allocated on each call.
                if (OuterGlowBorder.Effect is not BlurEffect outerBlur)
                {
                    outerBlur = new BlurEffect { RenderingBias = RenderingBias.Performance, Radius = 12.0d };
                    OuterGlowBorder.Effect = outerBlur;
                }
                else if (Math.Abs(outerBlur.Radius - 12.0d) > 0.5d)
                {
                    outerBlur.Radius = 12.0d;
                }

                if (wasHidden)
                {
                    // The fade lets go of the opacity when it ends (FillBehavior.Stop) and the
                    // base value is already the target, so later audio updates' writes show.
                    var revealAnim = new DoubleAnimation(0.0d, targetOp, TimeSpan.FromMilliseconds(140))
                    {
                        EasingFunction = EaseOutCubic,
                        FillBehavior = FillBehavior.Stop
                    };
                    OuterGlowBorder.Opacity = targetOp;
                    OuterGlowBorder.BeginAnimation(UIElement.OpacityProperty, revealAnim);
                }
                else
                {
                    // Any running opacity animation is removed first, because an active animation
                    // would hide the local value written on the next line.
                    OuterGlowBorder.BeginAnimation(UIElement.OpacityProperty, null);
                    OuterGlowBorder.Opacity = targetOp;
                }

                if (DeepAmbientGlow.BorderThickness.Left != 6.0d)
                {
                    DeepAmbientGlow.BorderThickness = new Thickness(6.0d);
                }
                // The deep layer stays collapsed here. SetAudioGlow makes it visible again on
                // later frames when the island is idle and settings are closed.
                DeepAmbientGlow.Visibility = Visibility.Collapsed;
                DeepAmbientGlow.Opacity = 0.0d;
            }
            else
            {
                // Animations are removed before the zero writes; otherwise a running fade would
                // keep overriding the new opacity.
                DeepAmbientGlow.BeginAnimation(UIElement.OpacityProperty, null);
                OuterGlowBorder.BeginAnimation(UIElement.OpacityProperty, null);
                DeepAmbientGlow.Opacity = 0.0d;
                OuterGlowBorder.Opacity = 0.0d;
                DeepAmbientGlow.Effect = null;
                OuterGlowBorder.Effect = null;
                if (DeepAmbientGlow.Visibility != Visibility.Collapsed)
                {
                    DeepAmbientGlow.Visibility = Visibility.Collapsed;
                }
                if (OuterGlowBorder.Visibility != Visibility.Collapsed)
                {
                    OuterGlowBorder.Visibility = Visibility.Collapsed;
                }
                
                // Dropping the island shadow here is why the show branch has to get it back
                // through EnsureMutableIslandShadow.
                IslandContainer.Effect = null;
                if (RootPillStack is not null)
                {
                    RootPillStack.Effect = null;
                }
            }
        }

        /// <summary>
        /// Each call moves the smoothed level one step toward `intensity`. Below a small threshold
        /// it latches into an idle state; above it, it updates the shared brush colours, the
        /// rotation angle and the layer opacities. The early-return checks run in priority order.
        /// </summary>
        public void SetAudioGlow(float intensity)
        {
            // Download and flash visuals own the glow layers while they are active, so audio
            // updates are ignored completely.
            if (IsMediaDownloadVisualActive)
            {
                return;
            }

            // While the window is collapsing or hidden by fullscreen, the glow is reset only once
            // and the idle latch makes later calls do nothing.
            if (_isCollapsingWindow || _isHiddenByFullscreen)
            {
                if (!_isGlowIdleState)
                {
                    _smoothedAudioGlow = 0.0f;
                    _isGlowIdleState = true;
                    SetGlowLayersVisible(false);
                }
                return;
            }

            // Unlike the case above, this path hides the layers on every call and does not set the
            // idle latch, so the next audible call takes the show path again.
            if (!IsVisible || _hasAlertAccent || _isIslandAnimating)
            {
                _smoothedAudioGlow = 0.0f;
                SetGlowLayersVisible(false);
                return;
            }

            // The smoothing is asymmetric: it rises with factor 0.3 and falls with 0.12. From 0
            // with full intensity the level goes 0.3, then 0.51; from 0.5 with silence it drops
            // only to 0.44.
            float target = Math.Clamp(intensity, 0.0f, 1.0f);
            float factor = target > _smoothedAudioGlow ? 0.3f : 0.12f;
            _smoothedAudioGlow += (target - _smoothedAudioGlow) * factor;
            // A scaled level below 0.05 means a smoothed level below 0.005. The level then snaps
            // to zero, and the layers are hidden and the idle visual applied only on the first
            // such call.
            float scaledLevel = _smoothedAudioGlow * 10.0f;
            if (scaledLevel < 0.05f)
            {
                _smoothedAudioGlow = 0.0f;
                if (_isGlowIdleState)
                {
                    return;
                }
                _isGlowIdleState = true;
                SetGlowLayersVisible(false);
                ApplyIdleOrGameFrameVisual();
                return;
            }

            // The show routine runs when leaving idle, or when something else has hidden the outer
            // border. On other frames only opacities and colours change.
            if (!_isIslandAnimating && !_isSettingsOpen &&
                (_isGlowIdleState || OuterGlowBorder.Visibility != Visibility.Visible))
            {
                SetGlowLayersVisible(true);
            }
            _isGlowIdleState = false;

            // The palette's brightness is checked at most every 3000 ms using Rec. 709 luma
            // weights. A core colour above 175 on the 0–255 scale swaps the lit and dark ends of
            // the gradient.
            long currentTick = Environment.TickCount64;
            if (currentTick - _lastAccentPaletteTick > 3000)
            {
                _lastAccentPaletteTick = currentTick;
                Color accentCore = GetActiveGlowPalette().Core;
                double lumAccent = (0.2126 * accentCore.R) + (0.7152 * accentCore.G) + (0.0722 * accentCore.B);
                _invertAudioGradient = lumAccent > 175;
            }

            var (paletteColorA, middle, paletteColorB) = GetActiveGlowPalette();
            Color litColor = _invertAudioGradient ? paletteColorB : paletteColorA;
            Color darkColor = _invertAudioGradient ? paletteColorA : paletteColorB;
            // Each call rotates the gradient by 0.65 degrees plus up to 1.1 more; at level 0.5 the
            // step is 1.2 degrees. The modulo keeps the angle in the range 0–360.
            _glowOrbitAngle = (_glowOrbitAngle + 0.65d + (_smoothedAudioGlow * 1.1d)) % 360.0d;
            _glowOrbitTransform.Angle = _glowOrbitAngle;

            // `normalized` equals the smoothed level again. At 0.5 the edge alpha is 150 + 52.5,
            // truncated to 202, and the middle alpha is 45 + 72.5, truncated to 117.
            float normalized = scaledLevel / 10.0f;
            byte edgeAlpha = (byte)Math.Min(255, 150.0f + normalized * 105.0f);
            byte middleAlpha = (byte)Math.Min(255, 45.0f + normalized * 145.0f);

            // The brush is created once with four stops at 0, 0.35, 0.7 and 1.0, and the else
            // branch writes to stops 0–3 by index, so it depends on this count and order. All
            // three borders share the brush, so changing a stop recolours all of them, and its
            // RelativeTransform is the orbit rotation set above.
            if (_reusableGlowBrush is null)
            {
                _reusableGlowBrush = new LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(1, 1),
                    RelativeTransform = _glowOrbitTransform
                };
                _reusableGlowBrush.GradientStops.Add(new GradientStop(Color.FromArgb(edgeAlpha, litColor.R, litColor.G, litColor.B), 0.0));
                _reusableGlowBrush.GradientStops.Add(new GradientStop(Color.FromArgb(middleAlpha, middle.R, middle.G, middle.B), 0.35));
                _reusableGlowBrush.GradientStops.Add(new GradientStop(Color.FromArgb(edgeAlpha, darkColor.R, darkColor.G, darkColor.B), 0.7));
                _reusableGlowBrush.GradientStops.Add(new GradientStop(Color.FromArgb(edgeAlpha, litColor.R, litColor.G, litColor.B), 1.0));

                DeepAmbientGlow.BorderBrush = _reusableGlowBrush;
                OuterGlowBorder.BorderBrush = _reusableGlowBrush;
                IslandContainer.BorderBrush = _reusableGlowBrush;
            }
            else
            {
                _reusableGlowBrush.GradientStops[0].Color = Color.FromArgb(edgeAlpha, litColor.R, litColor.G, litColor.B);
                _reusableGlowBrush.GradientStops[1].Color = Color.FromArgb(middleAlpha, middle.R, middle.G, middle.B);
                _reusableGlowBrush.GradientStops[2].Color = Color.FromArgb(edgeAlpha, darkColor.R, darkColor.G, darkColor.B);
                _reusableGlowBrush.GradientStops[3].Color = Color.FromArgb(edgeAlpha, litColor.R, litColor.G, litColor.B);

                // If another code path has replaced the island's brush, all three borders are
                // reassigned; the island border is the one checked for all of them.
                if (IslandContainer.BorderBrush != _reusableGlowBrush)
                {
                    DeepAmbientGlow.BorderBrush = _reusableGlowBrush;
                    OuterGlowBorder.BorderBrush = _reusableGlowBrush;
                    IslandContainer.BorderBrush = _reusableGlowBrush;
                }
            }

            if (!_isIslandAnimating && !_isSettingsOpen)
            {
                if (DeepAmbientGlow.Visibility != Visibility.Visible)
                {
                    DeepAmbientGlow.Visibility = Visibility.Visible;
                }
                if (OuterGlowBorder.Visibility != Visibility.Visible)
                {
                    OuterGlowBorder.Visibility = Visibility.Visible;
                }

                // The deep layer ranges from 0.10 to 0.38 and the outer border from 0.18 to 0.60.
                // These writes replace the opacities that SetGlowLayersVisible set earlier in this
                // same call.
                DeepAmbientGlow.Opacity = Math.Clamp(0.10d + (normalized * 0.28d), 0.0, 0.38);
                OuterGlowBorder.Opacity = Math.Clamp(0.18d + (normalized * 0.42d), 0.0, 0.60);
            }

            // A new dot brush is made only when the lit colour changes, and it is frozen because
            // it is never changed after creation.
            if (_reusableDotBrush == null || _reusableDotBrush.Color != litColor)
            {
                _reusableDotBrush = new SolidColorBrush(litColor);
                _reusableDotBrush.Freeze();
            }
            
            StatusDot.Fill = _reusableDotBrush;

            // The sub-pill shares the animated border only while it is open.
            if (IsSubPillOpen && SubPillContainer.BorderBrush != _reusableGlowBrush)
            {
                SubPillContainer.BorderBrush = _reusableGlowBrush;
            }

            // Only an existing island drop shadow is adjusted, and its colour moves from the
            // middle palette colour to the lit one. Its opacity ranges from 0.42 to 0.75.
            if (IslandContainer.Effect is DropShadowEffect islandShadow)
            {
                if (islandShadow.Color != litColor)
                {
                    islandShadow.Color = litColor;
                }
                islandShadow.Opacity = Math.Clamp(0.42d + (normalized * 0.33d), 0.0, 0.75);
            }
        }

        /// <summary>
        /// The 24×24 path is scaled by the Viewbox to `size` while keeping its aspect ratio. With a
        /// transparent fill, only the rounded stroke in the given brush is visible.
        /// </summary>
        internal static UIElement CreateBluetoothVectorGlyph(Brush stroke, double size = 13) => new Viewbox
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Path
            {
                Data = Geometry.Parse(global::Resources.UiStrings.BluetoothGlyphData()),
                Stroke = stroke,
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent,
                Width = 24,
                Height = 24
            }
        };

        /// <summary>
        /// Builds the settings content and stores its controls on a BluetoothPanel, whose click and
        /// snapshot handlers update them. The cached state is drawn at once, and then a refresh is
        /// started whose result goes to OnSnapshotTaskCompleted.
        /// </summary>
        private UIElement BuildBluetoothSettingsView()
        {
            var ui = new BluetoothPanel();
            ui.Window = this;
            ui.Bluetooth = BluetoothDeviceCache.Instance;
            var stack = new StackPanel { Margin = new Thickness(2, 1, 2, 4) };
            var headerCard = new Border
            {
                Background = ThemeBrushes.CardBackground,
                BorderBrush = ThemeBrushes.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 8, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };
            ui.headerCard = headerCard;
            // LastChildFill gives the remaining width to the last child added. That is why the
            // actions panel, docked right, is added before the title panel.
            var headerDock = new DockPanel { LastChildFill = true };
            var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            ui.powerBtn = new Button
            {
                Content = LocalizationService.T(global::Resources.UiStrings.BluetoothPowerLabel()),
                Background = ThemeBrushes.AccentButtonBackground,
                Foreground = ThemeBrushes.AccentButtonForeground,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 4.5, 10, 4.5),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };

            ui.refreshBtn = new Button
            {
                Content = global::Resources.UiStrings.RefreshGlyph(),
                ToolTip = LocalizationService.T(global::Resources.UiStrings.RefreshTooltip()),
                Background = ThemeBrushes.SubtleButtonBackground,
                Foreground = ThemeBrushes.PrimaryText,
                BorderThickness = new Thickness(0),
                Width = 26, Height = 26, Padding = new Thickness(0),
                Margin = new Thickness(5, 0, 0, 0),
                FontSize = 12, FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };

            var mediaSettingsButton = new Button
            {
                Content = LocalizationService.T(global::Resources.UiStrings.ExternalSettingsLabel()),
                ToolTip = LocalizationService.T(global::Resources.UiStrings.ExternalSettingsTooltip()),
                Background = ThemeBrushes.ChipBackground,
                Foreground = ThemeBrushes.ChipForeground,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 4.5, 8, 4.5),
                Margin = new Thickness(5, 0, 0, 0),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            // This button opens the system Bluetooth settings directly rather than going through
            // the panel's handlers.
            mediaSettingsButton.Click += (_, _) => BluetoothDeviceCache.OpenBluetoothSettings();

            actionsPanel.Children.Add(ui.powerBtn);
            actionsPanel.Children.Add(ui.refreshBtn);
            actionsPanel.Children.Add(mediaSettingsButton);
            DockPanel.SetDock(actionsPanel, Dock.Right);

            var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            ui.iconBox = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(8), Background = ThemeBrushes.ChipBackground, Margin = new Thickness(0, 0, 8, 0), Child = CreateBluetoothVectorGlyph(ThemeBrushes.ChipForeground, 15) };
            ui.statusTxt = new TextBlock { Text = LocalizationService.T(global::Resources.UiStrings.BluetoothStatusLabel()), Foreground = ThemeBrushes.SecondaryText, FontSize = 10.5, Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            titlePanel.Children.Add(ui.iconBox);
            titlePanel.Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children = {
                    new TextBlock { Text = global::Resources.UiStrings.BluetoothTitle(), Foreground = ThemeBrushes.PrimaryText, FontSize = 12.5, FontWeight = FontWeights.Bold },
                    ui.statusTxt
                }
            });

            headerDock.Children.Add(actionsPanel);
            headerDock.Children.Add(titlePanel);
            headerCard.Child = headerDock;
            stack.Children.Add(headerCard);

            // The feedback line starts collapsed; the panel keeps a reference to it so it can show
            // messages later.
            var feedbackText = new TextBlock
            {
                Foreground = ThemeBrushes.MutedText,
                FontSize = 10.5,
                Margin = new Thickness(4, 0, 4, 6),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            ui.feedbackTxt = feedbackText;
            stack.Children.Add(feedbackText);

            var devHost = new StackPanel();
            ui.devicesHost = devHost;
            stack.Children.Add(devHost);

            ui.powerBtn.Click += ui.OnPowerClick;
            ui.refreshBtn.Click += ui.OnRefreshClick;

            ui.RenderSnapshot(ui.Bluetooth.CurrentState);
            // The refresh task is discarded. Its completion is handled only by the continuation,
            // and the view is returned without waiting for it.
            _ = ui.Bluetooth.RefreshAsync(true, default).ContinueWith(ui.OnSnapshotTaskCompleted);

            return stack;
        }

        /// <summary>
        /// The counter is read with Volatile because other threads change it through Interlocked. A
        /// flash that is still fading counts as active until its intensity drops to 0.01 or below.
        /// </summary>
        public bool IsMediaDownloadVisualActive => Volatile.Read(ref _activeMediaDownloads) > 0 || _downloadFlashIntensity > 0.01;

        /// <summary>
        /// The timer is created lazily and only once, and is not started here. A 33 ms interval
        /// gives about 30 ticks per second at render priority.
        /// </summary>
        private void EnsureDownloadGlowTimer()
        {
            if (_downloadGlowTimer is not null)
            {
                return;
            }

            _downloadGlowTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            _downloadGlowTimer.Tick += OnDownloadGlowTick;
        }

        /// <summary>
        /// The counter is incremented at once on the calling thread, and the UI work is queued to
        /// the dispatcher. The count is checked again in the queued work because a matching End may
        /// run before it does.
        /// </summary>
        public void BeginMediaDownloadGlow()
        {
            Interlocked.Increment(ref _activeMediaDownloads);
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (Volatile.Read(ref _activeMediaDownloads) <= 0)
                {
                    StopDownloadGlowAndRestore();
                    return;
                }

                // The window is not shown while it is hidden for fullscreen, so a download does
                // not bring it back over a fullscreen app.
                if (!IsVisible && !_isHiddenByFullscreen)
                {
                    Show();
                }

                EnsureDownloadGlowTimer();
                // The flash state is reset so that a new download starts from a fresh glow even if
                // a flash was still fading.
                _downloadFlashIntensity = 0;
                _flashElapsedSec = 0;
                _downloadGlowClock.Restart();
                if (!_downloadGlowTimer!.IsEnabled)
                {
                    _downloadGlowTimer.Start();
                }
            }));
        }

        /// <summary>
        /// The decrement runs on the calling thread. An End without a matching Begin would make the
        /// count −1; it is clamped back to 0, and the method goes on to the finishing feedback.
        /// </summary>
        public void EndMediaDownloadGlow(bool success)
        {
            int remaining = Interlocked.Decrement(ref _activeMediaDownloads);
            if (remaining < 0)
            {
                remaining = 0;
                Interlocked.Exchange(ref _activeMediaDownloads, 0);
            }

            // Only the last active download to finish plays the success or failure feedback.
            if (remaining > 0)
            {
                return;
            }

            if (success)
            {
                var green = Color.FromRgb(110, 231, 183);
                var deepGreen = Color.FromRgb(16, 185, 129);
                TriggerSingleFlash(green, deepGreen, playSound: true);
            }
            else
            {
                // On failure, the glow is stopped only if no new download has begun before the
                // dispatcher runs this work.
                SoundEffects.PlayFalling();
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (Volatile.Read(ref _activeMediaDownloads) <= 0)
                    {
                        _downloadFlashIntensity = 0;
                        _flashElapsedSec = 0;
                        StopDownloadGlowAndRestore();
                    }
                }));
            }
        }

        /// <summary>
        /// One pulse with the default sound; TriggerMultipleFlash uses three pulses with the rising
        /// sound.
        /// </summary>
        public void TriggerSingleFlash(Color brightColor, Color coreColor, bool playSound = true)
        {
            if (playSound)
            {
                SoundEffects.PlayDefault();
            }

            StartFlashAnimation(brightColor, coreColor, 1);
        }

        public void TriggerMultipleFlash(Color brightColor, Color coreColor, bool playSound = true)
        {
            if (playSound)
            {
                SoundEffects.PlayRising();
            }

            StartFlashAnimation(brightColor, coreColor, 3);
        }

        /// <summary>
        /// All flash state is written on the dispatcher thread. Intensity 1.0 starts the flash and
        /// makes IsMediaDownloadVisualActive true, and a pulse count below 1 is raised to 1.
        /// </summary>
        private void StartFlashAnimation(Color brightColor, Color coreColor, int pulseCount)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (!IsVisible && !_isHiddenByFullscreen)
                {
                    Show();
                }

                EnsureDownloadGlowTimer();
                _flashBrightColor = brightColor;
                _flashCoreColor = coreColor;
                _flashPulseCount = Math.Max(1, pulseCount);
                _flashElapsedSec = 0;
                _downloadFlashIntensity = 1.0;
                _downloadGlowClock.Restart();
                if (!_downloadGlowTimer!.IsEnabled)
                {
                    _downloadGlowTimer.Start();
                }
            }));
        }
    }
}
