/*
 * Drives the media pill's moving parts: scrolling marquees for the compact line and the track
 * title and artist, a drag-to-set visualizer gain slider, the seek bar, the system volume slider
 * and mute button, and the per-frame render loop that feeds the visualizer. Marquees run as chains
 * of one-shot timers and animations, and each chain holds a generation number, so any newer call
 * ends the older chain. Gain changes go straight into ConfigService.Current, with the disk save
 * held back until dragging pauses. Volume is read and written through a cached default render
 * endpoint from NAudio. Rendering and audio-capture restarts can be requested from background
 * threads; interlocked flags merge repeated requests, and _audioCaptureLock keeps capture start
 * and stop from running at the same time.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;
using NAudio.CoreAudioApi;

namespace tabletka.Modules.Media
{
    public partial class MediaModule : IIslandModule, IDisposable
    {
        /// <summary>
        /// Puts the compact line into lyric mode. It hides the visualizer panel and shows the
        /// prefixed lyric, or the gap label for a blank line. The marquee is re-run only when the
        /// text really changes, so a repeated line does not reset the scroll.
        /// </summary>
        private void SetCompactLiveLyricText(string lyricLine)
        {
            if (_compactVizPanel.Visibility != Visibility.Collapsed) _compactVizPanel.Visibility = Visibility.Collapsed;
            string newText = string.IsNullOrWhiteSpace(lyricLine)
                ? Loc.LyricGap
                : $"{Loc.LyricPrefix}{lyricLine}";

            if (_compactText.Text == newText) return;
            _compactText.Text = newText;
            UpdateCompactMarquee();
        }

        /// <summary>
        /// Undoes lyric mode by showing the visualizer panel again and restoring the saved track
        /// text. The same equality check avoids needless marquee restarts.
        /// </summary>
        private void RestoreStandardCompactTrackText()
        {
            if (_compactVizPanel != null && _compactVizPanel.Visibility != Visibility.Visible) _compactVizPanel.Visibility = Visibility.Visible;
            if (_compactText.Text == _standardCompactTrackText) return;
            _compactText.Text = _standardCompactTrackText;
            UpdateCompactMarquee();
        }

        /// <summary>
        /// Skips all work when the text is unchanged and the width moved by less than 4 px, so
        /// layout jitter does not restart the scroll. When the host has no real width yet (10 px
        /// or less), a fixed estimate is used instead: 235 with live lyrics, 190 otherwise.
        /// </summary>
        private void UpdateCompactMarquee(bool forceRestart = false)
        {
            // A null Text falls back to the music label, so the comparison and the measurement
            // below always have a string.
            string txt = _compactText.Text ?? Loc.Music;
            double viewW = _compactMarqueeHost.ActualWidth > 10
                ? _compactMarqueeHost.ActualWidth
                : IsLiveLyricsActive ? 235 : 190;

            if (!forceRestart && txt == _lastCompactMarqueeText && Math.Abs(viewW - _lastCompactMarqueeWidth) < 4)
                return;
            _lastCompactMarqueeText = txt;
            _lastCompactMarqueeWidth = viewW;
            // Bumping the generation makes the Completed handler of any earlier animation see a
            // mismatch and stop, so an old scroll cannot re-arm the timer after new text arrives.
            _compactMarqueeGen++;
            _compactMarqueeLoopTimer?.Stop();
            // Passing null removes the running animation, so the base value X = 0 set next
            // actually shows.
            _compactMarqueeTransform.BeginAnimation(TranslateTransform.XProperty, null);
            _compactMarqueeTransform.X = 0;
            // Trimming is turned off and MaxWidth is unbounded before measuring, so DesiredSize
            // reports the full natural width of the text rather than a clipped width.
            _compactText.TextTrimming = TextTrimming.None;
            _compactText.MaxWidth = double.PositiveInfinity;
            _compactText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double overflow = _compactText.DesiredSize.Width - viewW;
            // Overflow of 2 px or less counts as fitting. For example, text 300 px wide in a 190
            // px host overflows by 110, giving a scroll distance of 118 once the 8 px padding
            // below is added.
            if (overflow <= 2)
            {
                _compactMarqueeOverflow = 0;
                return;
            }
            _compactMarqueeOverflow = overflow + 8;
            _compactMarqueeMovingLeft = true;
            // The timer is created once and then reused. Removing the handler before adding it
            // keeps exactly one subscription however often this runs.
            if (_compactMarqueeLoopTimer == null) _compactMarqueeLoopTimer = new DispatcherTimer(DispatcherPriority.Normal);
            _compactMarqueeLoopTimer.Tick -= OnCompactMarqueeLoopTick;
            _compactMarqueeLoopTimer.Tick += OnCompactMarqueeLoopTick;
            // Waits 1.2 s before the first leftward scroll so the start of the text can be read.
            _compactMarqueeLoopTimer.Interval = TimeSpan.FromSeconds(1.2);
            _compactMarqueeLoopTimer.Start();
        }

        /// <summary>
        /// Each tick is one-shot: it stops the timer and animates one leg. When that leg completes,
        /// the direction flips and the timer restarts, giving a 1.4 s pause before a leftward leg
        /// and 1.0 s before the return.
        /// </summary>
        private void OnCompactMarqueeLoopTick(object? sender, EventArgs e)
        {
            _compactMarqueeLoopTimer?.Stop();
            if (_compactMarqueeOverflow <= 2) return;
            // Captures the generation so a completion that belongs to a replaced scroll does
            // nothing.
            int gen = _compactMarqueeGen;
            double fromX = _compactMarqueeMovingLeft ? 0 : -_compactMarqueeOverflow;
            double toX = _compactMarqueeMovingLeft ? -_compactMarqueeOverflow : 0;
            // Speed is 32 px/s with the time clamped to 1.4–9 s. An overflow of 118 takes about
            // 3.7 s, 20 is raised to 1.4 s, and 400 (12.5 s) is capped at 9 s.
            double dur = Math.Clamp(_compactMarqueeOverflow / 32.0, 1.4, 9.0);
            DoubleAnimation anim = new DoubleAnimation(fromX, toX, TimeSpan.FromSeconds(dur))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            anim.Completed += (_, _) =>
            {
                if (gen != _compactMarqueeGen || _compactMarqueeOverflow <= 2) return;
                _compactMarqueeMovingLeft = !_compactMarqueeMovingLeft;
                if (_compactMarqueeLoopTimer != null)
                {
                    _compactMarqueeLoopTimer.Interval = TimeSpan.FromSeconds(_compactMarqueeMovingLeft ? 1.4 : 1.0);
                    _compactMarqueeLoopTimer.Start();
                }
            };
            _compactMarqueeTransform.BeginAnimation(TranslateTransform.XProperty, anim);
        }

        /// <summary>
        /// Stops a track marquee while the pointer hovers. Clearing LastText and setting LastViewW
        /// to -1 defeats the unchanged-text shortcut, so the next ApplyMarqueeIfOverflow call
        /// measures again and restarts. A transform with no stored state is still reset to X = 0.
        /// </summary>
        private static void PauseMarqueeForHover(TranslateTransform transform)
        {
            if (_trackMarqueeStates.TryGetValue(transform, out var st))
            {
                st.Generation++;
                st.Timer?.Stop();
                st.LastText = string.Empty;
                st.LastViewW = -1;
            }
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            transform.X = 0;
        }

        /// <summary>
        /// Title and artist scroll on their own, each with its own state keyed by its transform.
        /// </summary>
        private void UpdateTrackMarquee(bool forceRestart = false)
        {
            ApplyMarqueeIfOverflow(_trackTitleText, _titleMarqueeCanvas, _titleMarqueeTransform, forceRestart);
            ApplyMarqueeIfOverflow(_trackArtistText, _artistMarqueeCanvas, _artistMarqueeTransform, forceRestart);
        }

        /// <summary>
        /// Uses the same scroll algorithm as the compact marquee, but keeps its generation, timer,
        /// last text and width, overflow and direction in a per-transform state object. That lets
        /// one static method serve several text boxes.
        /// </summary>
        private static void ApplyMarqueeIfOverflow(TextBox tb, Canvas host, TranslateTransform transform, bool forceRestart = false)
        {
            var st = _trackMarqueeStates.GetOrCreateValue(transform);

            // While text is selected or the host is hovered, the text stays parked at X = 0 so
            // selecting or reading is not disturbed. The cleared cache forces a fresh measure once
            // this condition ends.
            if (tb.SelectionLength > 0 || host.IsMouseOver)
            {
                st.Generation++;
                st.Timer?.Stop();
                st.LastText = string.Empty;
                st.LastViewW = -1;
                transform.BeginAnimation(TranslateTransform.XProperty, null);
                transform.X = 0;
                return;
            }

            double viewW = host.ActualWidth;
            // A host of 40 px or less is treated as not yet laid out. Unlike the compact marquee,
            // no estimated width is used, and the previous state is left untouched.
            if (viewW <= 40) return;
            string txt = tb.Text ?? string.Empty;
            if (!forceRestart && st.LastText == txt && Math.Abs(viewW - st.LastViewW) < 4) return;
            st.LastText = txt;
            st.LastViewW = viewW;
            // The new generation is captured by the closures below; any later call or hover pause
            // increments it and ends this chain.
            int gen = ++st.Generation;
            st.Timer?.Stop();
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            transform.X = 0;
            // Measured with unbounded size to get the natural text width; TextTrimming and
            // MaxWidth are not changed here.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double overflow = tb.DesiredSize.Width - viewW;
            if (overflow <= 2)
            {
                st.Overflow = 0;
                return;
            }
            st.Overflow = overflow + 8;
            st.MovingLeft = true;
            RestartMarquee(1.2);

            // Makes a new one-shot timer for each pause. Every leg checks the generation captured
            // by the enclosing call, so a chain stops at its next tick or completion once it has
            // been replaced.
            void RestartMarquee(double delaySec)
            {
                st.Timer = new DispatcherTimer(DispatcherPriority.Normal);
                st.Timer.Tick += (_, _) =>
                {
                    st.Timer?.Stop();
                    if (gen != st.Generation || st.Overflow <= 2) return;
                    double fromX = st.MovingLeft ? 0 : -st.Overflow;
                    double toX = st.MovingLeft ? -st.Overflow : 0;
                    double dur = Math.Clamp(st.Overflow / 32.0, 1.4, 9.0);
                    DoubleAnimation anim = new DoubleAnimation(fromX, toX, TimeSpan.FromSeconds(dur))
                    {
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    anim.Completed += (_, _) =>
                    {
                        if (gen != st.Generation || st.Overflow <= 2) return;
                        st.MovingLeft = !st.MovingLeft;
                        // Pauses 1.4 s before scrolling left again and 1.0 s before returning
                        // right.
                        RestartMarquee(st.MovingLeft ? 1.4 : 1.0);
                    };
                    transform.BeginAnimation(TranslateTransform.XProperty, anim);
                };
                st.Timer.Interval = TimeSpan.FromSeconds(delaySec);
                st.Timer.Start();
            }
        }

        /// <summary>
        /// The gain slider takes the place of the track info panel, so exactly one of the two is
        /// visible.
        /// </summary>
        private void ToggleGainSlider()
        {
            _isGainSliderOpen = !_isGainSliderOpen;
            _trackInfoPanel.Visibility = _isGainSliderOpen ? Visibility.Collapsed : Visibility.Visible;
            _gainSliderPanel.Visibility = _isGainSliderOpen ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Debounces saving. Each call restarts a 220 ms timer, so during a drag the config is
        /// written once, 220 ms after the last change. The pending flag makes a flush with nothing
        /// new a no-op.
        /// </summary>
        private void ScheduleGainConfigSave()
        {
            _hasPendingGainSave = true;
            if (_gainSaveTimer == null)
            {
                _gainSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
                _gainSaveTimer.Tick += (_, _) =>
                {
                    _gainSaveTimer?.Stop();
                    FlushGainConfigSave();
                };
            }

            _gainSaveTimer.Stop();
            _gainSaveTimer.Start();
        }

        private void FlushGainConfigSave()
        {
            if (!_hasPendingGainSave) return;
            _hasPendingGainSave = false;
            // Save errors are swallowed. The pending flag is already cleared, so a failed save is
            // not retried until the next gain change.
            try { ConfigService.Save(); } catch { }
        }

        /// <summary>
        /// Finishes a drag: releases capture, hides the value popup, lets the overlay collapse
        /// again, and writes any pending gain at once instead of waiting for the debounce.
        /// </summary>
        private void EndGainDrag()
        {
            if (_gainTrackBg.IsMouseCaptured)
                _gainTrackBg.ReleaseMouseCapture();
            _gainPopupText.Visibility = Visibility.Collapsed;
            _overlay.SetKeepExpanded(false);
            _gainSaveTimer?.Stop();
            FlushGainConfigSave();
        }

        private async void GainTrack_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Keeps the overlay expanded so it does not shrink under the pointer, and captures the
            // mouse so moves outside the track still reach the handlers.
            _overlay.SetKeepExpanded(true);
            _gainTrackBg.CaptureMouse();
            _gainPopupText.Visibility = Visibility.Visible;
            await PerformGainSeekAsync(e.GetPosition(_gainTrackBg).X);
        }

        private async void GainTrack_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_gainTrackBg.IsMouseCaptured) return;
            // A move with the left button up ends the drag, so the capture and the expanded state
            // are not left held.
            if (e.LeftButton != MouseButtonState.Pressed) { EndGainDrag(); return; }
            await PerformGainSeekAsync(e.GetPosition(_gainTrackBg).X);
        }

        private void GainTrack_MouseUp(object sender, MouseButtonEventArgs e) => EndGainDrag();

        /// <summary>
        /// Maps the X position linearly onto a gain of 0.5x–8.0x. For example, width 200 and clickX
        /// 100 give ratio 0.5 and gain 4.25. saveImmediate skips the debounce and saves at once.
        /// The method finishes synchronously.
        /// </summary>
        private async Task PerformGainSeekAsync(double clickX, bool saveImmediate = false)
        {
            double width = _gainTrackBg.ActualWidth;
            if (width <= 0) return;

            double ratio = Math.Clamp(clickX / width, 0, 1);
            double newGain = 0.5 + (ratio * 7.5);

            ConfigService.Current.VisualizerGain = newGain;
            if (saveImmediate) { _gainSaveTimer?.Stop(); _hasPendingGainSave = false; ConfigService.Save(); }
            else ScheduleGainConfigSave();

            _gainValueText.Text = $"{newGain:0.0}x";
            _gainTrackFill.Width = width * ratio;
            _gainPopupText.Text = $"{newGain:0.0}x";
            // Places the popup 10 px left of the fill's end, clamped to [0, width − 25] so it
            // stays over the track. At width 200 and ratio 1, 190 is clamped to 175.
            double popupX = Math.Clamp(width * ratio - 10, 0, width - 25);
            _gainPopupText.Margin = new Thickness(popupX, -14, 0, 0);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Inverse of the drag mapping: gain 4.25 gives norm 0.5, which fills half the track. It
        /// does nothing while the slider is closed or not yet laid out, because the fill width
        /// would be meaningless.
        /// </summary>
        private void UpdateGainSliderUi()
        {
            if (!_isGainSliderOpen || _gainTrackBg.ActualWidth <= 0) return;

            double current = ConfigService.Current.VisualizerGain;
            _gainValueText.Text = $"{current:0.0}x";
            double norm = (current - 0.5) / 7.5;
            _gainTrackFill.Width = _gainTrackBg.ActualWidth * Math.Clamp(norm, 0, 1);
        }

        /// <summary>
        /// Parses path markup into a 12 px icon inside a 28×26 button with a 5 px right gap. A
        /// primary button gets a dark icon on a light background; the others get a white icon on a
        /// faint translucent one.
        /// </summary>
        private static Button CreateVectorMediaButton(string geometryData, Action onClick, bool isPrimary)
        {
            Path svgPath = new Path
            {
                Data = Geometry.Parse(geometryData),
                Fill = isPrimary ? new SolidColorBrush(Color.FromRgb(9, 10, 14)) : Brushes.White,
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform
            };

            Button btn = new Button
            {
                Content = svgPath,
                Background = isPrimary
                    ? new SolidColorBrush(Color.FromRgb(248, 250, 252))
                    : new SolidColorBrush(Color.FromArgb(40, 226, 232, 240)),
                Width = 28,
                Height = 26,
                Margin = new Thickness(0, 0, 5, 0),
                Cursor = Cursors.Hand
            };
            btn.Click += (_, _) => onClick();
            return btn;
        }

        /// <summary>
        /// These seek handlers do not capture the mouse, so a drag seeks only while the pointer
        /// stays over the track.
        /// </summary>
        private async void SeekTrack_MouseDown(object sender, MouseButtonEventArgs e) => await PerformSeekAsync(e.GetPosition(_seekTrackBg).X);
        private async void SeekTrack_MouseMove(object sender, MouseEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) await PerformSeekAsync(e.GetPosition(_seekTrackBg).X); }

        /// <summary>
        /// Extrapolates the position between updates. While playing, it adds the time since the
        /// anchor timestamp to the stored position: 1:00 with the anchor 2.5 s ago gives 1:02.5.
        /// The result is capped at a known duration. While paused, the stored position is returned
        /// as is.
        /// </summary>
        private TimeSpan GetCurrentPlaybackPosition()
        {
            if (!_isPlaying) return _trackPosition;
            double elapsed = (Stopwatch.GetTimestamp() - _timelineAnchorTicks) / (double)Stopwatch.Frequency;
            // A negative elapsed time is clamped to zero so the position never goes backward.
            if (elapsed < 0) elapsed = 0;
            TimeSpan pos = _trackPosition + TimeSpan.FromSeconds(elapsed);
            if (_trackDuration.TotalSeconds > 0 && pos > _trackDuration) pos = _trackDuration;
            return pos;
        }

        private void UpdateSeekBarUi()
        {
            TimeSpan current = GetCurrentPlaybackPosition();
            // With no known duration there is nothing to fill against, so the bar stays empty and
            // a placeholder is shown.
            if (_trackDuration.TotalSeconds <= 0)
            {
                _seekTrackFill.Width = 0;
                _elapsedText.Text = current.TotalSeconds > 0 ? FormatTime(current) : Loc.ZeroTime;
                _durationText.Text = Loc.DurPlaceholder;
                return;
            }
            _elapsedText.Text = FormatTime(current);
            _durationText.Text = FormatTime(_trackDuration);
            if (_seekTrackBg.ActualWidth > 0)
            {
                double ratio = Math.Clamp(current.TotalSeconds / _trackDuration.TotalSeconds, 0, 1);
                double fillWidth = _seekTrackBg.ActualWidth * ratio;
                // Width changes of 0.2 px or less are skipped to avoid needless layout passes.
                if (Math.Abs(_seekTrackFill.Width - fillWidth) > 0.2) _seekTrackFill.Width = fillWidth;
            }
        }

        /// <summary>
        /// Under an hour the format is MM:SS (185 s gives "03:05"); from an hour up it is H:MM:SS
        /// (3725 s gives "1:02:05").
        /// </summary>
        private static string FormatTime(TimeSpan ts) => ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}" : $"{ts.Minutes:D2}:{ts.Seconds:D2}";

        /// <summary>
        /// The top of the vertical track is 100 % and the bottom 0 %. Before layout the height
        /// falls back to 76 px, so Y = 19 gives 1 − 19/76 = 0.75.
        /// </summary>
        private void UpdateVolumeFromMouse(MouseEventArgs e)
        {
            double trackHeight = _volTrackBg.ActualHeight > 0 ? _volTrackBg.ActualHeight : 76;
            double pos = e.GetPosition(_volTrackBg).Y;
            double scalar = Math.Clamp(1.0 - (pos / trackHeight), 0.0, 1.0);
            SetSystemVolume((float)scalar);
        }
        /// <summary>
        /// Capture keeps the drag tracking outside the track, and marking the event handled stops
        /// the press from bubbling further.
        /// </summary>
        private void VolTrack_MouseDown(object? sender, MouseButtonEventArgs e) { _isDraggingMediaVol = true; _volTrackHitArea.CaptureMouse(); UpdateVolumeFromMouse(e); e.Handled = true; }
        private void VolTrack_MouseMove(object? sender, MouseEventArgs e) { if (_isDraggingMediaVol && e.LeftButton == MouseButtonState.Pressed && _volTrackHitArea.IsMouseCaptured) UpdateVolumeFromMouse(e); }
        private void VolTrack_MouseUp(object? sender, MouseButtonEventArgs e) { _isDraggingMediaVol = false; if (_volTrackHitArea.IsMouseCaptured) _volTrackHitArea.ReleaseMouseCapture(); e.Handled = true; }
        /// <summary>
        /// Caches the default multimedia render endpoint. If the lookup fails, null is returned and
        /// the lookup is tried again on the next call; once cached, the endpoint is not refreshed
        /// here.
        /// </summary>
        private MMDevice? GetAudioEndpoint()
        {
            if (_cachedEndpoint != null) return _cachedEndpoint;
            try { _cachedEndpoint = _audioEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); } catch { }
            return _cachedEndpoint;
        }
        private void VolPanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                MMDevice? endpoint = GetAudioEndpoint();
                if (endpoint == null) return;
                // Each wheel event moves the volume by 2 % whatever the delta size, for example
                // 0.50 to 0.52.
                float step = e.Delta > 0 ? 0.02f : -0.02f;
                SetSystemVolume(Math.Clamp(endpoint.AudioEndpointVolume.MasterVolumeLevelScalar + step, 0f, 1f));
                e.Handled = true;
            }
            catch { }
        }
        /// <summary>
        /// Visuals are updated before the endpoint is touched, so the slider responds even if there
        /// is no endpoint or the call throws. Setting a level also unmutes.
        /// </summary>
        private void SetSystemVolume(float scalar)
        {
            scalar = Math.Clamp(scalar, 0f, 1f);
            UpdateVolumeVisualsImmediate(scalar, false);
            try
            {
                MMDevice? endpoint = GetAudioEndpoint();
                if (endpoint == null) return;
                if (endpoint.AudioEndpointVolume.Mute) endpoint.AudioEndpointVolume.Mute = false;
                endpoint.AudioEndpointVolume.MasterVolumeLevelScalar = scalar;
            }
            catch { }
        }
        /// <summary>
        /// Flips mute on the endpoint, then redraws from the level read back, showing the muted
        /// style or the real level.
        /// </summary>
        private void ToggleSystemMute()
        {
            try
            {
                MMDevice? endpoint = GetAudioEndpoint();
                if (endpoint == null) return;
                bool newMuteState = !endpoint.AudioEndpointVolume.Mute;
                endpoint.AudioEndpointVolume.Mute = newMuteState;
                UpdateVolumeVisualsImmediate(endpoint.AudioEndpointVolume.MasterVolumeLevelScalar, newMuteState);
            }
            catch { }
        }
        /// <summary>
        /// Rounds to whole percent and skips redrawing when neither the percent nor the mute state
        /// has changed. At 0.3 the result is 30 %: the low icon (below 45), fill row 0.3 star and
        /// empty row 0.7 star. Mute draws an empty track and the muted brush.
        /// </summary>
        private void UpdateVolumeVisualsImmediate(float scalar, bool muted)
        {
            scalar = Math.Clamp(scalar, 0f, 1f);
            int percent = (int)Math.Round(scalar * 100.0f);
            if (percent == _lastVolPct && muted == _lastVolMuted) return;
            _lastVolPct = percent; _lastVolMuted = muted;
            float visualScalar = muted ? 0f : scalar;

            _muteBtn.Content = muted || percent == 0 ? Loc.MediaVolMute : percent < 45 ? Loc.MediaVolLow : Loc.MediaVolHigh;
            _volPctText.Text = !muted ? $"{percent}{Loc.PercSuffix}" : Loc.MediaVolMutedLabel;
            // The 0.0001 floor keeps each row's star value positive at 0 % and 100 %.
            _volEmptyRow.Height = new GridLength(Math.Max(0.0001, 1.0 - visualScalar), GridUnitType.Star);
            _volFillRow.Height = new GridLength(Math.Max(0.0001, 1.0 * visualScalar), GridUnitType.Star);
            _volTrackFill.Background = muted ? _volMutedBrush : _volActiveBrush;
        }
        /// <summary>An intermediate value from SetSystemVolume is often read back at once; another tool (master volume) changes only Windows → the overlay syncs with the real endpoint after a short pause.</summary>
        public void RefreshSystemVolumeUi()
        {
            if (_isDraggingMediaVol) return;
            try
            {
                MMDevice? endpoint = GetAudioEndpoint();
                if (endpoint == null) return;
                UpdateVolumeVisualsImmediate(endpoint.AudioEndpointVolume.MasterVolumeLevelScalar, endpoint.AudioEndpointVolume.Mute);
            }
            catch { }
        }
        /// <summary>
        /// Clears the pending flag first so a later background request can queue another wake. It
        /// subscribes at most once, and never after dispose or while fullscreen hides the overlay.
        /// </summary>
        private void EnsureRenderingActive()
        {
            System.Threading.Interlocked.Exchange(ref _renderWakePending, 0);
            if (_isDisposed || _isRenderingSubscribed || OverlayWindow.IsHiddenByFullscreen) return;
            CompositionTarget.Rendering += OnCompositionRendering;
            _isRenderingSubscribed = true;
        }
        private void PauseRenderingIfActive()
        {
            if (!_isRenderingSubscribed) return;
            CompositionTarget.Rendering -= OnCompositionRendering;
            _isRenderingSubscribed = false;
        }
        /// <summary>
        /// May be called from any thread. CompareExchange lets only the first caller since the last
        /// wake post to the dispatcher. If posting throws, the flag is reset so future requests are
        /// not blocked forever.
        /// </summary>
        private void RequestWakeRenderingFromBackground()
        {
            if (_isDisposed || _isRenderingSubscribed || OverlayWindow.IsHiddenByFullscreen) return;
            if (System.Threading.Interlocked.CompareExchange(ref _renderWakePending, 1, 0) != 0) return;
            try
            {
                Application.Current?.Dispatcher.BeginInvoke(new Action(EnsureRenderingActive));
            }
            catch
            {
                System.Threading.Interlocked.Exchange(ref _renderWakePending, 0);
            }
        }

        /// <summary>
        /// Merges bursts of device-change requests into one restart run on the thread pool after
        /// 120 ms. The flag is cleared in finally even if the restart throws.
        /// </summary>
        private void ScheduleAudioDeviceRebind()
        {
            if (_isDisposed) return;
            if (System.Threading.Interlocked.CompareExchange(ref _audioRebindScheduled, 1, 0) != 0) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(120).ConfigureAwait(false);
                    if (_isDisposed) return;
                    RestartAudioCaptureOnDefaultDevice();
                }
                finally
                {
                    System.Threading.Interlocked.Exchange(ref _audioRebindScheduled, 0);
                }
            });
        }

        /// <summary>
        /// Stop and start run under one lock, so a concurrent StartAudioCapture or StopAudioCapture
        /// cannot interleave with the rebind.
        /// </summary>
        private void RestartAudioCaptureOnDefaultDevice()
        {
            lock (_audioCaptureLock)
            {
                if (_isDisposed) return;
                StopAudioCaptureUnsafe();
                StartAudioCaptureUnsafe();
            }
        }

        /// <summary>
        /// Callers must hold _audioCaptureLock, as every caller shown here does. Resetting the FFT
        /// fill position and the peak makes a new capture start from an empty buffer.
        /// </summary>
        private void StopAudioCaptureUnsafe()
        {
            if (_loopbackCapture == null) return;
            try { _loopbackCapture.StopRecording(); } catch { }
            try { _loopbackCapture.Dispose(); } catch { }
            _loopbackCapture = null;
            _fftPos = 0;
            _currentPeak = 0f;
        }

        /// <summary>
        /// Rendering fires every frame, so the work is throttled: 120 ms between updates when not
        /// playing, 24 ms when playing with the pill expanded, and 33 ms otherwise. When fullscreen
        /// hides the overlay, the handler unsubscribes itself.
        /// </summary>
        private void OnCompositionRendering(object? sender, EventArgs e)
        {
            if (OverlayWindow.IsHiddenByFullscreen)
            {
                PauseRenderingIfActive();
                return;
            }
            long now = Stopwatch.GetTimestamp();
            double minInterval = !_isPlaying ? 120 : OverlayWindow.IsPillExpanded ? 24 : 33;
            double elapsed = (now - _lastRenderTicks) * 1000.0 / Stopwatch.Frequency;
            if (elapsed < minInterval) return;
            _lastRenderTicks = now;
            UpdateVisualizerAndGlow();
        }
        /// <summary>
        /// Builds one twiddle factor, the cosine and sine of −2π/len, for each radix-2 stage length
        /// 2, 4, 8 … up to FftSize.
        /// </summary>
        private static (double Cos, double Sin)[] BuildFftStageTwiddles()
        {
            var stages = new System.Collections.Generic.List<(double Cos, double Sin)>(16);
            for (int len = 2; len <= FftSize; len <<= 1)
            {
                double theta = -2.0 * Math.PI / len;
                stages.Add((Math.Cos(theta), Math.Sin(theta)));
            }
            return stages.ToArray();
        }
        /// <summary>
        /// Recomputes only when the sample rate changes. Bands are spaced logarithmically from 32
        /// Hz to the smaller of 15500 Hz and 45 % of the rate; at 48000 Hz the top is 15500. Bar 0
        /// covers the highest band and the last bar the band starting at 32 Hz.
        /// </summary>
        private void EnsureBandLut(int sampleRate)
        {
            if (_cachedBandSampleRate == sampleRate) return;
            _cachedBandSampleRate = sampleRate;
            double minFreq = 32.0;
            double maxFreq = Math.Min(15500.0, sampleRate * 0.45);
            int barCount = _cachedBandLut.Length;
            for (int i = 0; i < barCount; i++)
            {
                double t1 = (double)(barCount - 1 - i) / barCount;
                double t2 = (double)(barCount - i) / barCount;
                double f1 = minFreq * Math.Pow(maxFreq / minFreq, t1);
                double f2 = minFreq * Math.Pow(maxFreq / minFreq, t2);
                int fStart = Math.Clamp((int)Math.Floor(f1 * FftSize / sampleRate), 1, 511);
                // fEnd is never below fStart, so every band covers at least one bin.
                int fEnd = Math.Clamp((int)Math.Ceiling(f2 * FftSize / sampleRate), fStart, 511);
                // The weight grows as the band gets lower: about 1 for bar 0, up to 4.8 for the
                // last bar, whose t1 is 0.
                double weight = 1.0 + (1.0 - t1) * 3.8;
                _cachedBandLut[i] = (fStart, fEnd, weight);
            }
        }
        /// <summary>
        /// Stops the timer when disposed, when the overlay is hidden, or under fullscreen. It runs
        /// only while playing with the expanded view shown (250 ms) or live lyrics active (350 ms),
        /// and the interval is assigned only when it differs.
        /// </summary>
        private void SyncVizTimerState()
        {
            if (_isDisposed || !_overlay.IsVisible || OverlayWindow.IsHiddenByFullscreen)
            {
                _vizTimer.Stop(); return;
            }
            bool expanded = OverlayWindow.IsPillExpanded && ExpandedView.IsVisible;
            if (_isPlaying && (expanded || IsLiveLyricsActive))
            {
                TimeSpan desired = TimeSpan.FromMilliseconds(expanded ? 250 : 350);
                if (_vizTimer.Interval != desired) _vizTimer.Interval = desired;
                if (!_vizTimer.IsEnabled) _vizTimer.Start();
            }
            else if (_vizTimer.IsEnabled) _vizTimer.Stop();
        }
        /// <summary>
        /// Starts capture only if none exists, so repeated calls under the lock are harmless.
        /// </summary>
        private void StartAudioCapture()
        {
            lock (_audioCaptureLock)
            {
                if (_loopbackCapture == null && !_isDisposed) StartAudioCaptureUnsafe();
            }
        }
        private void EnsureAudioCaptureRunning() => StartAudioCapture();
        private void StopAudioCapture()
        {
            lock (_audioCaptureLock) { StopAudioCaptureUnsafe(); }
        }
    }
}
