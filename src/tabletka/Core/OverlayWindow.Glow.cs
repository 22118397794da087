using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Resources;
using tabletka.Services;

namespace tabletka.Core
{
    public partial class OverlayWindow : Window
    {
        /// <summary>Length of one pulse of a success or reveal flash.</summary>
        private const double FlashPulseSeconds = 0.6;

        private static readonly (Color Outer, Color Inner, Color Core) IridescentPalette =
            (Color.FromRgb(244, 114, 182), Color.FromRgb(168, 85, 247), Color.FromRgb(99, 102, 241));

        // ------------------------------------------------------------------
        // Frozen brushes
        // ------------------------------------------------------------------

        /// <summary>
        /// One frozen brush per colour, shared through BrushCache; the key packs the ARGB bytes.
        /// </summary>
        private static SolidColorBrush GetFrozenBrush(byte a, byte r, byte g, byte b)
        {
            uint key = ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
            return BrushCache.GetOrAdd(key, _ => CreateFrozenUiBrush(a, r, g, b));
        }

        private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b) => CreateFrozenUiBrush(255, r, g, b);

        /// <summary>Island rim: a vertical fade from the top colour to the bottom one.</summary>
        private static Brush CreateFrozenRimBrush(Color top, Color bottom)
        {
            var brush = new LinearGradientBrush(top, bottom, new Point(0.5, 0), new Point(0.5, 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Diagonal gradient over the Windows accent palette, light to deep, at the given alpha
        /// (0-255). Each colour pair is built once and kept in AccentGradientCache.
        /// </summary>
        private static LinearGradientBrush CreateWindowsAccentGradient(double alpha)
        {
            var (outer, _, core) = GetWindowsAccentPalette();
            byte a = (byte)Math.Clamp(Math.Round(alpha), 0, 255);
            Color from = Color.FromArgb(a, outer.R, outer.G, outer.B);
            Color to = Color.FromArgb(a, core.R, core.G, core.B);
            ulong key = ((ulong)PackArgb(from) << 32) | PackArgb(to);
            return AccentGradientCache.GetOrAdd(key, _ =>
            {
                var brush = new LinearGradientBrush(from, to, new Point(0, 0), new Point(1, 1));
                brush.Freeze();
                return brush;
            });
        }

        private static uint PackArgb(Color c) => ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;

        // ------------------------------------------------------------------
        // Palettes (Outer = light, Inner = base, Core = deep)
        // ------------------------------------------------------------------

        /// <summary>
        /// The palette of the Windows accent colour. A grey or white accent gives the bright mono
        /// palette; when no accent can be read the cached palette (cyan at first) stays.
        /// </summary>
        private static (Color Outer, Color Inner, Color Core) GetWindowsAccentPalette()
        {
            try
            {
                Color accent = SystemParameters.WindowGlassColor;
                int max = Math.Max(accent.R, Math.Max(accent.G, accent.B));
                int min = Math.Min(accent.R, Math.Min(accent.G, accent.B));
                if (max < 40)
                {
                    _cachedWinAccentTuple = SignatureCyanPalette;
                }
                else if (max - min < 24)
                {
                    _cachedWinAccentTuple = MonoWhitePalette;
                }
                else
                {
                    Color inner = Color.FromRgb(accent.R, accent.G, accent.B);
                    _cachedWinAccentTuple = (Mix(inner, Colors.White, 0.45), inner, Mix(inner, Colors.Black, 0.35));
                }
            }
            catch
            {
            }

            return _cachedWinAccentTuple;
        }

        private static Color Mix(Color from, Color to, double amount) => Color.FromRgb(
            (byte)Math.Round(from.R + (to.R - from.R) * amount),
            (byte)Math.Round(from.G + (to.G - from.G) * amount),
            (byte)Math.Round(from.B + (to.B - from.B) * amount));

        /// <summary>
        /// Palette of an audio glow mode; the mode is compared trimmed and ignoring case. Unknown
        /// modes use the Windows accent.
        /// </summary>
        internal (Color Outer, Color Inner, Color Core) GetAudioGlowPalette(string mode)
        {
            switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
            {
                case GlowModeSubtle:
                    return MonoWhitePalette;
                case GlowModeNeon:
                    return SignatureCyanPalette;
                case GlowModeIridescent:
                    return IridescentPalette;
                default:
                    return GetWindowsAccentPalette();
            }
        }

        /// <summary>
        /// Palette of a game glow preset (the swatches of the system settings); presets are
        /// compared ignoring case and an unknown one is Scarlet.
        /// </summary>
        private static (Color Outer, Color Inner, Color Core) GetGameGlowPalette(string preset)
        {
            switch ((preset ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "emerald":
                    return (Color.FromRgb(110, 231, 183), Color.FromRgb(16, 185, 129), Color.FromRgb(4, 120, 87));
                case "violet":
                    return (Color.FromRgb(216, 180, 254), Color.FromRgb(168, 85, 247), Color.FromRgb(109, 40, 217));
                case "amber":
                    return (Color.FromRgb(252, 211, 77), Color.FromRgb(245, 158, 11), Color.FromRgb(180, 83, 9));
                default:
                    return (Color.FromRgb(255, 128, 160), Color.FromRgb(255, 46, 99), Color.FromRgb(190, 18, 60));
            }
        }

        /// <summary>True while a game runs and the game glow is switched on.</summary>
        private static bool IsGameGlowActive => _isGamingModeActive && ConfigService.Current.EnableGameModeGlow;

        /// <summary>
        /// The media visualizer palette: the album art palette when one is set, otherwise the
        /// palette of the chosen audio glow mode.
        /// </summary>
        internal (Color Outer, Color Inner, Color Core) GetActiveAudioVisualizerPalette()
        {
            return _albumArtGlowPalette ?? GetAudioGlowPalette(ConfigService.Current.AudioGlowMode ?? UiStrings.gxv());
        }

        /// <summary>The island glow palette: the game preset while the game glow is on, else the visualizer palette.</summary>
        private (Color Outer, Color Inner, Color Core) GetActiveGlowPalette()
        {
            return IsGameGlowActive
                ? GetGameGlowPalette(ConfigService.Current.GameModeGlowPreset ?? UiStrings.gxy())
                : GetActiveAudioVisualizerPalette();
        }

        /// <summary>
        /// Sets or clears (null) the palette taken from the current album art. The accent
        /// brightness is checked again on the next audio update.
        /// </summary>
        internal void SetAlbumArtGlowPalette((Color Outer, Color Inner, Color Core)? palette)
        {
            _albumArtGlowPalette = palette;
            _lastAccentPaletteTick = 0;
        }

        internal void OnAudioGlowModeChanged()
        {
            _lastAccentPaletteTick = 0;
            if (_isGlowIdleState)
            {
                ApplyIdleOrGameFrameVisual();
            }
        }

        /// <summary>
        /// Called when the gaming state, the game glow switch or its preset changes. While audio
        /// plays the glow picks the palette up by itself; a silent island gets its frame now.
        /// </summary>
        internal void OnGamingVisualStateChanged()
        {
            _lastAccentPaletteTick = 0;
            if (_isGlowIdleState || _smoothedAudioGlow <= 0.0f)
            {
                ApplyIdleOrGameFrameVisual();
            }
        }

        /// <summary>
        /// Frame of a silent island: the game preset colours while the game glow is on, else the
        /// idle dot and rim. An alert accent or a download glow keeps the frame until it ends.
        /// </summary>
        private void ApplyIdleOrGameFrameVisual()
        {
            if (_hasAlertAccent || IsMediaDownloadVisualActive)
            {
                return;
            }

            if (IsGameGlowActive)
            {
                var (outer, inner, core) = GetGameGlowPalette(ConfigService.Current.GameModeGlowPreset ?? UiStrings.gxy());
                StatusDot.Fill = GetFrozenBrush(255, inner.R, inner.G, inner.B);
                IslandContainer.BorderBrush = CreateFrozenRimBrush(
                    Color.FromArgb(170, outer.R, outer.G, outer.B),
                    Color.FromArgb(70, core.R, core.G, core.B));
            }
            else
            {
                StatusDot.Fill = IdleDotBrush;
                IslandContainer.BorderBrush = IdleRimBrush;
            }
        }

        /// <summary>
        /// Ends an accent requested by a module (RequestAttention) and puts back the plain dot and
        /// rim; the audio glow takes the rim over again on its next update.
        /// </summary>
        public void ResetAccent()
        {
            _hasAlertAccent = false;
            if (IsMediaDownloadVisualActive)
            {
                return;
            }

            if (IsGameGlowActive)
            {
                ApplyIdleOrGameFrameVisual();
                return;
            }

            StatusDot.Fill = ResetDotBrush;
            IslandContainer.BorderBrush = ResetRimBrush;
        }

        /// <summary>
        /// The island shadow as an effect that may be changed: the shared IslandCardGlow resource
        /// (or a frozen one) is replaced by a copy first.
        /// </summary>
        private DropShadowEffect EnsureMutableIslandShadow()
        {
            if (IslandContainer.Effect is DropShadowEffect current)
            {
                if (!current.IsFrozen && !ReferenceEquals(current, TryFindResource("IslandCardGlow")))
                {
                    return current;
                }

                var copy = current.Clone();
                IslandContainer.Effect = copy;
                return copy;
            }

            var shadow = new DropShadowEffect { RenderingBias = RenderingBias.Performance };
            IslandContainer.Effect = shadow;
            return shadow;
        }

        // ------------------------------------------------------------------
        // Download glow
        // ------------------------------------------------------------------

        /// <summary>
        /// Runs every 33 ms while a download or a flash is shown. A flash runs its pulses in its
        /// own colours; a download without a flash breathes in the active palette. With neither,
        /// the timer stops and the normal visuals come back.
        /// </summary>
        private void OnDownloadGlowTick(object? sender, EventArgs e)
        {
            double t = _downloadGlowClock.Elapsed.TotalSeconds;
            bool downloading = Volatile.Read(ref _activeMediaDownloads) > 0;
            Color bright;
            Color core;
            double level;

            if (_downloadFlashIntensity > 0)
            {
                _flashElapsedSec = t;
                if (t >= _flashPulseCount * FlashPulseSeconds)
                {
                    _downloadFlashIntensity = 0;
                }
                else
                {
                    // Each pulse starts at full strength and fades; the floor keeps the flash
                    // counted as active between pulses.
                    double phase = (t % FlashPulseSeconds) / FlashPulseSeconds;
                    _downloadFlashIntensity = 0.15 + (0.85 * (1.0 - phase) * (1.0 - phase));
                }
            }

            if (_downloadFlashIntensity > 0)
            {
                bright = _flashBrightColor;
                core = _flashCoreColor;
                level = _downloadFlashIntensity;
            }
            else if (downloading)
            {
                var (outer, inner, _) = GetActiveGlowPalette();
                bright = outer;
                core = inner;
                // A slow breath between 0.45 and 0.75, one cycle every 1.4 s.
                level = 0.45 + (0.3 * (0.5 + (0.5 * Math.Sin(t * Math.PI * 2.0 / 1.4))));
            }
            else
            {
                StopDownloadGlowAndRestore();
                return;
            }

            byte edgeAlpha = (byte)Math.Clamp(90 + (165 * level), 0, 255);
            byte coreAlpha = (byte)Math.Clamp(60 + (150 * level), 0, 255);
            _downloadOrbitTransform.Angle = (t * 140.0) % 360.0;

            if (_downloadGlowBrush is null)
            {
                _downloadGlowBrush = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    RelativeTransform = _downloadOrbitTransform
                };
                _downloadGlowBrush.GradientStops.Add(new GradientStop(bright, 0.0));
                _downloadGlowBrush.GradientStops.Add(new GradientStop(core, 0.5));
                _downloadGlowBrush.GradientStops.Add(new GradientStop(bright, 1.0));
            }

            _downloadGlowBrush.GradientStops[0].Color = Color.FromArgb(edgeAlpha, bright.R, bright.G, bright.B);
            _downloadGlowBrush.GradientStops[1].Color = Color.FromArgb(coreAlpha, core.R, core.G, core.B);
            _downloadGlowBrush.GradientStops[2].Color = Color.FromArgb(edgeAlpha, bright.R, bright.G, bright.B);

            IslandContainer.BorderBrush = _downloadGlowBrush;
            OuterGlowBorder.BorderBrush = _downloadGlowBrush;
            StatusDot.Fill = GetFrozenBrush(255, bright.R, bright.G, bright.B);

            // The outer glow is shown only where the audio glow would be shown too.
            if (IsVisible && !_isIslandAnimating && !_isSettingsOpen && !_isHiddenByFullscreen)
            {
                if (OuterGlowBorder.Visibility != Visibility.Visible)
                {
                    OuterGlowBorder.Visibility = Visibility.Visible;
                }
                if (OuterGlowBorder.BorderThickness.Left != 4.0d)
                {
                    OuterGlowBorder.BorderThickness = new Thickness(4.0d);
                }
                if (OuterGlowBorder.Effect is not BlurEffect)
                {
                    OuterGlowBorder.Effect = new BlurEffect { RenderingBias = RenderingBias.Performance, Radius = 12.0d };
                }
                OuterGlowBorder.BeginAnimation(UIElement.OpacityProperty, null);
                OuterGlowBorder.Opacity = Math.Clamp(0.15 + (0.55 * level), 0.0, 0.7);
            }
        }

        /// <summary>
        /// Stops the download glow and hands the frame back: the glow layers are hidden and the
        /// audio glow rebuilds them on its next update.
        /// </summary>
        private void StopDownloadGlowAndRestore()
        {
            _downloadGlowTimer?.Stop();
            _downloadGlowClock.Reset();
            _downloadFlashIntensity = 0;
            _flashElapsedSec = 0;

            if (_downloadGlowBrush is null)
            {
                return;
            }

            _downloadGlowBrush = null;
            _smoothedAudioGlow = 0.0f;
            _isGlowIdleState = true;
            SetGlowLayersVisible(false);
            ApplyIdleOrGameFrameVisual();
        }
    }
}
