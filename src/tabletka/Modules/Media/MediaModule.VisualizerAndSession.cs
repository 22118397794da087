/*
 * Captures the system's audio output through WASAPI loopback, mixes it to mono, runs each full
 * block through an in-place radix-2 FFT, and reduces the spectrum to per-band bar targets. A
 * per-frame UI update reads those targets to size the visualizer bars and set the overlay's audio
 * glow. The file also tracks the current Windows media session (SMTC): it attaches change
 * handlers, re-attaches when the session switches, and keeps play state, position and duration in
 * fields read by the seek bar and relay publishing. When SMTC reports no usable duration, online
 * search services are queried in turn, and accepted results are cached per track signature. The
 * capture callback and SMTC handlers run off the UI thread, and their UI work is marshalled
 * through the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using App.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;
using Windows.Media.Control;

namespace tabletka.Modules.Media;

public partial class MediaModule : IIslandModule, IDisposable
{
    /// <summary>
    /// Creates the loopback capture, wires its handlers and starts it. If construction throws,
    /// _loopbackCapture is left unchanged; if StartRecording throws, the new capture has already
    /// been stored.
    /// </summary>
    private void StartAudioCaptureUnsafe()
    {
        WasapiLoopbackCapture capture;
        try
        {
            capture = new WasapiLoopbackCapture();
            // The format is read once. The callback reinterprets the bytes as 32-bit floats, so it
            // relies on the capture format being float.
            int sampleRate = capture.WaveFormat.SampleRate;
            // Flooring the channel count at 1 keeps the frame division and invChannels away from a
            // divide by zero.
            int channels = Math.Max(1, capture.WaveFormat.Channels);
            
            capture.DataAvailable += (_, e) =>
            {
                // While disposed or hidden by a fullscreen app, incoming samples are dropped
                // rather than queued. The peak is forced to zero so the UI side can go to sleep.
                if (_isDisposed || OverlayWindow.IsHiddenByFullscreen)
                {
                    _currentPeak = 0f;
                    return;
                }

                // A buffer smaller than one frame is skipped.
                if (e.BytesRecorded < channels * sizeof(float)) return;
                // The float view is built without copying. Trailing bytes that do not fill a whole
                // float are dropped by the cast.
                ReadOnlySpan<float> allSamples = MemoryMarshal.Cast<byte, float>(e.Buffer.AsSpan(0, e.BytesRecorded));
                // Integer division drops any partial frame. For example, 1001 floats in stereo
                // give 500 frames.
                int frames = allSamples.Length / channels;

                // When paused and already near silence, a cheap scan decides whether to bother
                // mixing and running the FFT. If nothing exceeds ±0.002, the whole buffer is
                // discarded.
                if (!_isPlaying && _currentPeak < 0.002f)
                {
                    bool hasLikelySignal = false;
                    // The scan reads only the first channel of every 8th frame. In stereo that
                    // means indices 0, 16, 32 and so on.
                    int stride = channels * 8;
                    for (int i = 0; i < allSamples.Length; i += stride)
                    {
                        float value = allSamples[i];
                        if (value > 0.002f || value < -0.002f) { hasLikelySignal = true; break; }
                    }
                    if (!hasLikelySignal) return;
                }

                float invChannels = 1f / channels;
                // Each frame is averaged across channels. For example, stereo samples 0.4 and -0.2
                // give 0.1. The result is appended to _fftBuffer, and _fftPos persists across
                // callbacks, so one FFT block can span several capture buffers.
                for (int f = 0; f < frames; f++)
                {
                    int sampleBase = f * channels;
                    float sum = 0f;
                    for (int c = 0; c < channels; c++)
                        sum += allSamples[sampleBase + c];
                    float mono = sum * invChannels;
                    _fftBuffer[_fftPos++] = mono;

                    // Once the block is full, the write position wraps and the block is processed
                    // synchronously, before any later sample overwrites it.
                    if (_fftPos >= _fftBuffer.Length)
                    {
                        _fftPos = 0;
                        ProcessFftFrame(_fftBuffer, sampleRate);
                        // Rendering is woken from the background only when this block left the
                        // peak above 0.004 and no rendering subscription is active.
                        if (_currentPeak > 0.004f && !_isRenderingSubscribed) RequestWakeRenderingFromBackground();
                    }
                }
            };

            // A rebind is scheduled only for an error stop, only while not disposed, and only if
            // this capture is still the current one. A stop raised by a replaced capture therefore
            // does nothing.
            capture.RecordingStopped += (_, args) =>
            {
                if (!_isDisposed && args.Exception != null && ReferenceEquals(_loopbackCapture, capture)) 
                    ScheduleAudioDeviceRebind();
            };

            // The capture is stored before StartRecording so that the ReferenceEquals check in
            // RecordingStopped matches this instance.
            _loopbackCapture = capture;
            capture.StartRecording();
        }
        catch
        {}
    }

    /// <summary>
    /// Turns one block of mono samples into band targets. It uses the shared scratch arrays _fftRe
    /// and _fftIm, and in this file it is called only from the capture callback.
    /// </summary>
    private void ProcessFftFrame(float[] samples, int sampleRate)
    {
        double[] re = _fftRe;
        double[] im = _fftIm;
        // The input is real, so the imaginary part starts at zero. The real part is fully
        // overwritten by the loop below.
        Array.Clear(im, 0, FftSize);
        float blockPeak = 0f;
        for (int i = 0; i < FftSize; i++)
        {
            float s = samples[i];
            float abs = s < 0 ? -s : s;
            if (abs > blockPeak) blockPeak = abs;
            // The peak is measured on the raw samples, while the FFT input is multiplied by the
            // Hann window.
            re[i] = s * HannWindow[i];
        }
        // The peak holds and then decays. For example, a previous peak of 0.5 followed by a quiet
        // block peaking at 0.1 gives max(0.1, 0.44) = 0.44.
        _currentPeak = Math.Max(blockPeak, _currentPeak * 0.88f);
        // Below 0.002 the FFT is skipped and every target is zeroed outright instead of decaying.
        if (_currentPeak < 0.002f)
        {
            Array.Clear(_bandTargets, 0, _bandTargets.Length);
            Array.Clear(_compactBandTargets, 0, _compactBandTargets.Length);
            return;
        }

        // j holds the bit-reversed counterpart of i and is advanced by a reversed-order increment.
        int j = 0;
        for (int i = 1; i < FftSize; i++)
        {
            int bit = 512;
            // Bit-reversal permutation for a 1024-point transform. 512 is the top bit of a 10-bit
            // index, so this only works while FftSize is 1024. Changing the size means changing
            // this constant.
            while ((j & bit) != 0) { j ^= bit; bit >>= 1; }
            j ^= bit;
            // Swapping only when i < j exchanges each pair exactly once and leaves self-mapped
            // indices alone.
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        // These are iterative Cooley–Tukey butterfly stages with len = 2, 4, … up to FftSize.
        // FftStageTwiddles must hold one rotation step per stage, indexed by stageIndex.
        int stageIndex = 0;
        for (int len = 2; len <= FftSize; len <<= 1, stageIndex++)
        {
            var (wLenRe, wLenIm) = FftStageTwiddles[stageIndex];
            int halfLen = len >> 1;
            for (int i = 0; i < FftSize; i += len)
            {
                // Each group starts its twiddle at 1+0i and advances it by complex multiplication
                // with the stage step after every butterfly, so no trig calls are needed in the
                // loop.
                double wr = 1.0, wi = 0.0;
                for (int j2 = 0; j2 < halfLen; j2++)
                {
                    int idx = i + j2, idxh = idx + halfLen;
                    // The upper element is multiplied by the current twiddle. The butterfly then
                    // stores the sum in the lower slot and the difference in the upper slot.
                    double re_h = re[idxh] * wr - im[idxh] * wi;
                    double im_h = re[idxh] * wi + im[idxh] * wr;
                    // The lower values are cached because re[idx] and im[idx] are overwritten
                    // before the upper slot is written.
                    double re_idx = re[idx], im_idx = im[idx];
                    re[idx] = re_idx + re_h;
                    im[idx] = im_idx + im_h;
                    re[idxh] = re_idx - re_h;
                    im[idxh] = im_idx - im_h;
                    // nwr is a temporary because the update of wi needs the old wr.
                    double nwr = wr * wLenRe - wi * wLenIm;
                    wi = wr * wLenIm + wi * wLenRe;
                    wr = nwr;
                }
            }
        }

        // The band lookup table is built or reused for this sample rate. Each entry gives an
        // inclusive bin range and a gain.
        EnsureBandLut(sampleRate);
        int nBands = _bandTargets.Length;
        for (int b = 0; b < nBands; b++)
        {
            var (startBin, endBin, gain) = _cachedBandLut[b];
            double e = 0;
            int count = endBin - startBin + 1;
            for (int k = startBin; k <= endBin; k++)
                e += Math.Sqrt(re[k] * re[k] + im[k] * im[k]) * (1.0 / FftSize);
            // The mean magnitude is multiplied by the gain and by 14, compressed with a square
            // root, and clamped to [0, 1.35]. For example, a mean of 0.001 with gain 1 gives
            // sqrt(0.014) ≈ 0.118.
            float target = (float)Math.Clamp(Math.Sqrt(e / count * gain * 14.0), 0, 1.35);
            // The target attacks fast and releases slowly. For example, a previous value of 0.5
            // and a new value of 0.1 give 0.4.
            _bandTargets[b] = Math.Max(target, _bandTargets[b] * 0.8f);
        }
        // Each compact bar averages four consecutive bands, so bar 2 uses bands 8–11. _bandTargets
        // must hold at least 4 × CompactVizBarCount entries.
        for (int b = 0; b < CompactVizBarCount; b++)
        {
            int start = b * 4;
            float avg = (_bandTargets[start] + _bandTargets[start + 1] + _bandTargets[start + 2] + _bandTargets[start + 3]) * 0.25f;
            _compactBandTargets[b] = avg;
        }
    }

    /// <summary>
    /// Runs per rendered frame on the UI thread. It reads the peak and band targets written by the
    /// capture thread, smooths them, and writes the bar heights, brushes and glow.
    /// </summary>
    private void UpdateVisualizerAndGlow()
    {
        // Lyrics sync runs before the visibility check, so it keeps updating while the overlay is
        // hidden.
        if (IsLiveLyricsActive)
        {
            UpdateLyricsSyncUi(force: false);
        }

        if (!_overlay.IsVisible) return;
        float currentPeak = _currentPeak;

        // On the first silent frame, the glow and all bars are reset to 3 px with the idle
        // brushes. Later silent frames skip that reset. Rendering is paused only if nothing is
        // playing and live lyrics are off.
        if (currentPeak <= 0.003f && _smoothedVisualPeak < 0.003f)
        {
            if (!_isVizSleeping) 
            { 
                _isVizSleeping = true; 
                _smoothedVisualPeak = 0f; 
                _overlay.SetAudioGlow(0); 
                for (int k = 0; k < _vizBars.Count; k++) 
                { 
                    _barHeights[k] = 3f; 
                    _vizBars[k].Height = 3; 
                    _vizBars[k].Fill = _cachedIdleBarBrush; 
                } 
                for (int k = 0; k < _compactVizBars.Count; k++) 
                { 
                    _compactVizBars[k].Height = 3; 
                    _compactVizBars[k].Fill = _cachedCompactIdleBrush; 
                } 
            }

            if (!_isPlaying && !IsLiveLyricsActive)
            {
                PauseRenderingIfActive();
            }
            return;
        }

        _isVizSleeping = false;
        double visualGain = ConfigService.Current.VisualizerGain;
        double visualGainClamped = Math.Clamp(visualGain, 0.5, 8.0);
        // The drive is 0.72 times the clamped gain. For example, a gain of 2 gives a drive of
        // 1.44, and a configured gain of 20 is capped at 8, giving 5.76.
        float reactiveDrive = (float)(visualGainClamped * 0.72);
        float livePeak = currentPeak > 0.003f ? currentPeak : 0f;
        // Smoothing is asymmetric: the value rises 28% of the gap per frame and falls 12%. For
        // example, smoothed 0.1 toward a peak of 0.3 becomes 0.156.
        float attack = livePeak > _smoothedVisualPeak ? 0.28f : 0.12f;
        _smoothedVisualPeak += (livePeak - _smoothedVisualPeak) * attack;
        // The glow also follows the average of bands 17–21, so _bandTargets needs at least 22
        // entries.
        float bandAvg = (_bandTargets[17] + _bandTargets[18] + _bandTargets[19] + _bandTargets[20] + _bandTargets[21]) / 5f;
        float reactiveGlow = MathF.Max(_smoothedVisualPeak * 1.35f, bandAvg * 1.25f) * reactiveDrive;
        // Multiplying by 10 and then dividing by 10 only clamps the glow to [0, 1]. For example,
        // smoothed 0.2, band average 0.1 and drive 0.72 give max(0.27, 0.125) × 0.72 ≈ 0.194.
        float scaledGlow = Math.Clamp(reactiveGlow * 10f, 0f, 10f);
        _overlay.SetAudioGlow(scaledGlow / 10f);

        var (visColor, visLight, _) = _overlay.GetActiveAudioVisualizerPalette();
        // The brushes are rebuilt only when none exist yet or the palette colours change. They are
        // frozen so the same instances can be assigned to every bar.
        if (_cachedBarGrad == null || _cachedCompactActiveBrush == null || visColor != _lastVizColor || visLight != _lastVizLight)
        {
            _lastVizColor = visColor;
            _lastVizLight = visLight;
            // The gradient runs from the light colour at the bottom, through the accent at 65%, to
            // near-white at the top.
            var vizGrad = new LinearGradientBrush { StartPoint = new Point(0.5, 1), EndPoint = new Point(0.5, 0) };
            vizGrad.GradientStops.Add(new GradientStop(visLight, 0.0));
            vizGrad.GradientStops.Add(new GradientStop(visColor, 0.65));
            vizGrad.GradientStops.Add(new GradientStop(Color.FromRgb(248,250,252), 1.0));
            vizGrad.Freeze();
            _cachedBarGrad = vizGrad;
            var compactActive = new SolidColorBrush(visColor);
            compactActive.Freeze();
            _cachedCompactActiveBrush = compactActive;
        }

        // Between 0.003 and 0.008 the visualizer is awake, but bars ease back to 3 px with the
        // idle brush.
        bool isPeakTransient = _smoothedVisualPeak > 0.008f;

        if (OverlayWindow.IsPillExpanded && ExpandedView.IsVisible)
        {
            Brush currentBrush = isPeakTransient ? _cachedBarGrad! : _cachedIdleBarBrush;
            for (int i = 0; i < _vizBars.Count; i++)
            {
                // Heights run from 3 to 16 px. _barHeights keeps the smoothed height, which rises
                // 35% of the gap per frame and falls 20%. For example, band 0.5 with drive 0.72
                // gives bv 0.36 and a target of 7.68.
                float bv = isPeakTransient ? Math.Clamp(_bandTargets[i] * reactiveDrive, 0, 1.15f) : 0f;
                float target = 3f + (bv * 13f);
                float lerp = target > _barHeights[i] ? 0.35f : 0.2f;
                _barHeights[i] += (target - _barHeights[i]) * lerp;
                double clampedH = Math.Clamp(_barHeights[i], 3.0, 16.0);
                // Changes of 0.15 px or less are not written to the element.
                if (Math.Abs(_vizBars[i].Height - clampedH) > 0.15) _vizBars[i].Height = clampedH;
                if (_vizBars[i].Fill != currentBrush) _vizBars[i].Fill = currentBrush;
            }
        }
        else if (!OverlayWindow.IsPillExpanded && CompactView.IsVisible && _compactVizPanel.Visibility == Visibility.Visible)
        {
            Brush currentBrush = isPeakTransient ? _cachedCompactActiveBrush! : _cachedCompactIdleBrush;
            for (int i = 0; i < _compactVizBars.Count; i++)
            {
                // Compact bars run from 3 to 12 px with a single 28% easing rate. They use the
                // element's current Height as their smoothing state.
                float bv = isPeakTransient ? Math.Clamp(_compactBandTargets[i] * reactiveDrive, 0, 1.1f) : 0f;
                double target = 3 + (bv * 9);
                double current = _compactVizBars[i].Height;
                double lerped = Math.Clamp(current + (target - current) * 0.28, 3, 12);
                if (Math.Abs(_compactVizBars[i].Height - lerped) > 0.15) _compactVizBars[i].Height = lerped;
                if (_compactVizBars[i].Fill != currentBrush) _compactVizBars[i].Fill = currentBrush;
            }
        }
    }

    /// <summary>
    /// The three session handlers are created once here. AttachCurrentSession reuses them through
    /// ??=, so DetachCurrentSession removes the same delegate instances it added. Any failure,
    /// including a null manager, leaves session tracking off.
    /// </summary>
    private async Task InitMediaSessionAsync()
    {
        try
        {
            _sessionManager = await Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            if (_sessionManager == null) return;
            _smtcMediaPropsHandler = async (session, _) => await RefreshMediaPropertiesAsync().ConfigureAwait(false);
            _smtcPlaybackInfoHandler = (session, _) => RefreshPlaybackState();
            _smtcTimelineHandler = (session, _) => RefreshTimelineState();
            // Session switches are routed through AttachCurrentSessionAndRefresh.
            _sessionManager.CurrentSessionChanged += (_, _) => AttachCurrentSessionAndRefresh();
            AttachCurrentSession();
            _ = Task.Run(async () => await RefreshMediaPropertiesAsync().ConfigureAwait(false));
        }
        catch
        { }
    }

    /// <summary>
    /// Removes the three handlers from the current session. Exceptions from removal are ignored,
    /// and _currentSession is cleared either way.
    /// </summary>
    private void DetachCurrentSession()
    {
        if (_currentSession == null) return;
        try
        {
            if (_smtcMediaPropsHandler != null)
                _currentSession.MediaPropertiesChanged -= _smtcMediaPropsHandler;
            if (_smtcPlaybackInfoHandler != null)
                _currentSession.PlaybackInfoChanged -= _smtcPlaybackInfoHandler;
            if (_smtcTimelineHandler != null)
                _currentSession.TimelinePropertiesChanged -= _smtcTimelineHandler;
        }
        catch
        { }
        _currentSession = null;
    }

    /// <summary>
    /// Does nothing when the manager still returns the same session object, so repeated change
    /// events do not subscribe twice. A null session clears the album-art glow palette.
    /// </summary>
    private void AttachCurrentSession()
    {
        try
        {
            var session = _sessionManager?.GetCurrentSession();
            if (ReferenceEquals(session, _currentSession)) return;
            DetachCurrentSession();
            _currentSession = session;
            // Resetting to MinValue makes RefreshTimelineState accept the next SMTC position
            // unconditionally.
            _lastRawSmtcPos = TimeSpan.MinValue;
            if (_currentSession != null)
            {
                _smtcMediaPropsHandler ??= async (s, _) => await RefreshMediaPropertiesAsync();
                _smtcPlaybackInfoHandler ??= (s, _) => RefreshPlaybackState();
                _smtcTimelineHandler ??= (s, _) => RefreshTimelineState();
                _currentSession.MediaPropertiesChanged += _smtcMediaPropsHandler;
                _currentSession.PlaybackInfoChanged += _smtcPlaybackInfoHandler;
                _currentSession.TimelinePropertiesChanged += _smtcTimelineHandler;
                _ = Task.Run(async () => await RefreshMediaPropertiesAsync());
                RefreshPlaybackState();
                RefreshTimelineState();
            }
            else
            {
                _overlay.SetAlbumArtGlowPalette(null);
            }
        }
        catch
        { }
    }

    /// <summary>
    /// Position, play flag and anchor are reset together. The position comes from
    /// GetCurrentPlaybackPosition, which is called before _isPlaying takes its new value. UI
    /// updates are queued to the dispatcher.
    /// </summary>
    private void RefreshPlaybackState()
    {
        try
        {
            var playbackInfo = _currentSession?.GetPlaybackInfo();
            // A missing session or missing playback info counts as not playing.
            bool isPlaying = playbackInfo?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            var now = GetCurrentPlaybackPosition();
            _trackPosition = now;
            _isPlaying = isPlaying;
            _timelineAnchorTicks = Stopwatch.GetTimestamp();
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _playPausePath.Data = _isPlaying ? PauseIconGeometry : PlayIconGeometry;
                SyncVizTimerState();
                if (_isPlaying || IsLiveLyricsActive) EnsureRenderingActive();
                if (OverlayWindow.IsPillExpanded && ExpandedView.IsVisible) UpdateSeekBarUi();
                PublishMediaStateToRelay();
            }));
        }
        catch
        { }
    }

    private void RefreshTimelineState()
    {
        try
        {
            var timeline = _currentSession?.GetTimelineProperties();
            if (timeline == null) return;

            // Fallbacks apply in order while the duration is still 1 s or less: the seek range,
            // then EndTime alone, then MaxSeekTime alone. For example, Start 0, End 0 and a seek
            // range of 0–200 s give 200 s.
            TimeSpan candidateDuration = timeline.EndTime - timeline.StartTime;
            if (candidateDuration.TotalSeconds <= 1.0 && timeline.MaxSeekTime > timeline.MinSeekTime)
                candidateDuration = timeline.MaxSeekTime - timeline.MinSeekTime;
            if (candidateDuration.TotalSeconds <= 1.0 && timeline.EndTime.TotalSeconds > 1.0)
                candidateDuration = timeline.EndTime;
            if (candidateDuration.TotalSeconds <= 1.0 && timeline.MaxSeekTime.TotalSeconds > 1.0)
                candidateDuration = timeline.MaxSeekTime;

            // Position is measured from StartTime. If that comes out negative while the raw
            // position is non-negative, the raw position is used.
            TimeSpan normalizedPosition = timeline.Position - timeline.StartTime;
            if (normalizedPosition.TotalSeconds < 0 && timeline.Position.TotalSeconds >= 0)
                normalizedPosition = timeline.Position;

            // This flag is computed before the cached fallback is applied, so a cached duration
            // alone does not make the SMTC position count.
            bool hasPositiveSmtc = candidateDuration.TotalSeconds > 1.0 || normalizedPosition.TotalSeconds > 0.1;
            if (candidateDuration.TotalSeconds <= 1.0 && !string.IsNullOrEmpty(_lastTrackSignature) && _durationFallbackCache.TryGetValue(_lastTrackSignature, out var cachedFallbackDuration) && cachedFallbackDuration.TotalSeconds > 1.0)
                candidateDuration = cachedFallbackDuration;

            // With no duration from either source, a provisional one is set only when none is
            // known yet: position + 30 s, at least 120 s. For example, position 150 s gives 180 s,
            // and 40 s gives 120 s.
            if (candidateDuration.TotalSeconds > 1.0)
                _trackDuration = candidateDuration;
            else if (normalizedPosition.TotalSeconds > 1.0 && _trackDuration.TotalSeconds <= 1.0)
                _trackDuration = TimeSpan.FromSeconds(Math.Max(normalizedPosition.TotalSeconds + 30.0, 120.0));

            if (hasPositiveSmtc && normalizedPosition.TotalSeconds >= 0)
            {
                // A report is accepted when it is the first since attach, when it moved more than
                // 150 ms from the last raw report, or when it is more than 1.2 s off the
                // extrapolated position. Repeats of a stale value therefore do not drag the
                // extrapolated position back.
                if (_lastRawSmtcPos == TimeSpan.MinValue || (Math.Abs((normalizedPosition - _lastRawSmtcPos).TotalMilliseconds) > 150 || Math.Abs((normalizedPosition - GetCurrentPlaybackPosition()).TotalSeconds) > 1.2)) 
                {
                    _trackPosition = normalizedPosition;
                    _timelineAnchorTicks = Stopwatch.GetTimestamp();
                }
                // The raw value is recorded even when it was not applied.
                _lastRawSmtcPos = normalizedPosition;
            }
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { UpdateSeekBarUi(); }));
        }
        catch
        { }
    }

    /// <summary>
    /// _resolvedDurationSig is set before any await, so each signature starts the lookup chain only
    /// once in a row. Only results between 5 and 7200 s are cached and applied.
    /// </summary>
    private async Task ResolveFallbackDurationAsync(string sig, string artist, string title)
    {
        if (string.IsNullOrWhiteSpace(title) || _resolvedDurationSig == sig) return;
        _resolvedDurationSig = sig;

        if (_durationFallbackCache.TryGetValue(sig, out TimeSpan cachedResolved) && cachedResolved.TotalSeconds > 1.0)
        {
            ApplyResolvedDuration(sig, cachedResolved);
            return;
        }

        // The localized placeholder artist is treated as no artist.
        string cleanArtist = string.IsNullOrWhiteSpace(artist) || artist == LocalizationService.T("Неизвестный исполнитель") ? string.Empty : artist.Trim();
        string primaryArtist = ExtractPrimaryArtist(cleanArtist);
        string cleanTitle = title.Trim();
        // The order is: iTunes with the primary artist, iTunes with the full artist if it differs,
        // Deezer with the primary artist, then title-only iTunes and Deezer when there was an
        // artist, then LRCLIB, then TryResolveDurationFromYtDlpAsync.
        double? resolved = await TryResolveDurationFromItunesAsync(primaryArtist, cleanTitle).ConfigureAwait(false);
        if (resolved == null && !string.Equals(primaryArtist, cleanArtist, StringComparison.OrdinalIgnoreCase))
            resolved = await TryResolveDurationFromItunesAsync(cleanArtist, cleanTitle).ConfigureAwait(false);
        if (resolved == null)
            resolved = await TryResolveDurationFromDeezerAsync(primaryArtist, cleanTitle).ConfigureAwait(false);
        if (resolved == null && !string.IsNullOrEmpty(primaryArtist))
            resolved = await TryResolveDurationFromItunesAsync(string.Empty, cleanTitle).ConfigureAwait(false);
        if (resolved == null && !string.IsNullOrEmpty(primaryArtist))
            resolved = await TryResolveDurationFromDeezerAsync(string.Empty, cleanTitle).ConfigureAwait(false);
        if (resolved == null)
            resolved = await TryResolveDurationFromLrcLibAsync(primaryArtist, cleanTitle).ConfigureAwait(false);
        if (resolved == null)
            resolved = await TryResolveDurationFromYtDlpAsync(primaryArtist, cleanTitle).ConfigureAwait(false);

        if (resolved.HasValue && resolved.Value > 5.0 && resolved.Value < 7200.0)
        {
            var resolvedTs = TimeSpan.FromSeconds(resolved.Value);
            _durationFallbackCache[sig] = resolvedTs;
            // Past 64 entries, the first 32 keys in the dictionary's enumeration order are
            // removed.
            if (_durationFallbackCache.Count > 64)
                foreach (string staleSig in _durationFallbackCache.Keys.Take(32).ToList())
                    _durationFallbackCache.TryRemove(staleSig, out _);
            ApplyResolvedDuration(sig, resolvedTs);
        }
    }

    /// <summary>
    /// Returns the text before the first separator. For example, "A, B &amp; C" gives "A". If the
    /// input is only separators, the trimmed input is returned as it is.
    /// </summary>
    private static string ExtractPrimaryArtist(string artist)
    {
        if (string.IsNullOrWhiteSpace(artist)) return string.Empty;
        string[] parts = artist.Split(new[] { ',', ';', '&', '×' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts[0].Trim() : artist.Trim();
    }

    /// <summary>
    /// The result is applied only if the track is still current and its duration is 1 s or less. A
    /// real SMTC duration or the provisional estimate therefore keeps the result out.
    /// </summary>
    private void ApplyResolvedDuration(string sig, TimeSpan resolved)
    {
        if (_lastTrackSignature == sig && _trackDuration.TotalSeconds <= 1.0)
        {
            _trackDuration = resolved;
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { UpdateSeekBarUi(); PublishMediaStateToRelay(); }));
        }
    }

    /// <summary>
    /// Reads up to five iTunes results, where trackTimeMillis is in milliseconds and entries of
    /// 5000 ms or less are skipped. Returns the first result whose title and artist match by
    /// case-insensitive containment in either direction, otherwise the first valid duration. A 4 s
    /// timeout or any error gives null.
    /// </summary>
    private static async Task<double?> TryResolveDurationFromItunesAsync(string artist, string title)
    {
        try
        {
            string term = string.IsNullOrWhiteSpace(artist) ? title : $"{artist} {title}";
            string url = $"https://itunes.apple.com/search?term={Uri.EscapeDataString(term)}&media=music&entity=song&limit=5";
            using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using JsonDocument doc = JsonDocument.Parse(await HttpClientProvider.GetShared().GetStringAsync(url, cts.Token).ConfigureAwait(false));
            if (!doc.RootElement.TryGetProperty("results", out JsonElement results) || results.ValueKind != JsonValueKind.Array) return null;
            double? bestMs = null;
            foreach (JsonElement item in results.EnumerateArray())
            {
                if (!item.TryGetProperty("trackTimeMillis", out JsonElement durEl) || !durEl.TryGetDouble(out double ms) || ms <= 5000) continue;
                bestMs ??= ms;
                string track = item.TryGetProperty("trackName", out JsonElement tn) ? tn.GetString() ?? "" : "";
                string artistName = item.TryGetProperty("artistName", out JsonElement an) ? an.GetString() ?? "" : "";
                bool titleMatch = track.Contains(title, StringComparison.OrdinalIgnoreCase) || title.Contains(track, StringComparison.OrdinalIgnoreCase);
                bool artistMatch = string.IsNullOrEmpty(artist) || artistName.Contains(artist, StringComparison.OrdinalIgnoreCase) || artist.Contains(artistName, StringComparison.OrdinalIgnoreCase);
                if (titleMatch && artistMatch) return ms / 1000.0;
            }
            return bestMs.HasValue ? bestMs.Value / 1000.0 : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Follows the same matching as the iTunes lookup, but Deezer gives the duration in seconds and
    /// the artist name under artist.name.
    /// </summary>
    private static async Task<double?> TryResolveDurationFromDeezerAsync(string artist, string title)
    {
        try
        {
            string query = string.IsNullOrWhiteSpace(artist) ? title : $"{artist} {title}";
            string url = $"https://api.deezer.com/search?q={Uri.EscapeDataString(query)}&limit=5";
            using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using JsonDocument doc = JsonDocument.Parse(await HttpClientProvider.GetShared().GetStringAsync(url, cts.Token).ConfigureAwait(false));
            if (!doc.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array) return null;
            double? bestSeconds = null;
            foreach (JsonElement item in data.EnumerateArray())
            {
                if (!item.TryGetProperty("duration", out JsonElement durEl) || !durEl.TryGetDouble(out double seconds) || seconds <= 5) continue;
                bestSeconds ??= seconds;
                string track = item.TryGetProperty("title", out JsonElement tn) ? tn.GetString() ?? "" : "";
                string artistName = item.TryGetProperty("artist", out JsonElement ae) && ae.TryGetProperty("name", out JsonElement an) ? an.GetString() ?? "" : "";
                bool titleMatch = track.Contains(title, StringComparison.OrdinalIgnoreCase) || title.Contains(track, StringComparison.OrdinalIgnoreCase);
                bool artistMatch = string.IsNullOrEmpty(artist) || artistName.Contains(artist, StringComparison.OrdinalIgnoreCase) || artist.Contains(artistName, StringComparison.OrdinalIgnoreCase);
                if (titleMatch && artistMatch) return seconds;
            }
            return bestSeconds;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the first LRCLIB entry with a duration over 5 s, without matching names. The
    /// response root must be an array.
    /// </summary>
    private static async Task<double?> TryResolveDurationFromLrcLibAsync(string artist, string title)
    {
        try
        {
            string url = string.IsNullOrWhiteSpace(artist)
                ? $"https://lrclib.net/api/search?track_name={Uri.EscapeDataString(title)}"
                : $"https://lrclib.net/api/search?track_name={Uri.EscapeDataString(title)}&artist_name={Uri.EscapeDataString(artist)}";
            using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using JsonDocument doc = JsonDocument.Parse(await HttpClientProvider.GetShared().GetStringAsync(url, cts.Token).ConfigureAwait(false));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            foreach (JsonElement item in doc.RootElement.EnumerateArray())
            {
                if (item.TryGetProperty("duration", out JsonElement durEl) && durEl.TryGetDouble(out double seconds) && seconds > 5)
                    return seconds;
            }
            return null;
        }
        catch { return null; }
    }

}
