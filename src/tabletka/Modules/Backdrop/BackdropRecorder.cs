using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using App.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using tabletka.Services;

namespace tabletka.Modules.Backdrop;

/// <summary>
/// Records the frame to an MP4 file in the video folder. Each frame is copied from the screen
/// under the frame, drawn into its backdrop by the renderer and piped as raw BGRA pixels into
/// ffmpeg, an outside program looked up by MediaResolver.FindToolPath; without it a start fails
/// with a logged message. With RecordSystemAudio the chosen output device is captured through
/// WASAPI loopback into a WAV file that ffmpeg joins to the video when the recording stops.
/// </summary>
public sealed class BackdropRecorder
{
    private readonly Stopwatch _clock = new();
    private readonly object _audioSync = new();
    private Process? _encoder;
    private Thread? _frameThread;
    private volatile bool _stopRequested;
    private WasapiLoopbackCapture? _loopback;
    private WaveFileWriter? _audioWriter;
    private long _audioBytes;
    private string? _videoPath;
    private string? _audioPath;
    private string _outputPath = string.Empty;
    private volatile int _captureX;
    private volatile int _captureY;

    public bool IsRecording { get; private set; }
    public TimeSpan Elapsed => _clock.Elapsed;
    public float AudioPeakLevel { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>
    /// Starts recording the screen rectangle <paramref name="capture"/> framed into an
    /// outWidth × outHeight picture whose frame is <paramref name="innerRect"/>. Returns the path
    /// the video will have, or an empty string with LastError set.
    /// </summary>
    public Task<string> StartAsync(BackdropConfig cfg, BackdropRenderer renderer, Rectangle capture,
                                   int outWidth, int outHeight, Rectangle innerRect)
    {
        if (IsRecording) return Task.FromResult(_outputPath);
        LastError = null;

        var encoderExe = MediaResolver.FindToolPath("ffmpeg");
        if (string.IsNullOrEmpty(encoderExe))
        {
            LastError = LocalizationService.T("backdrop.error.encoderMissing");
            UpdateHelper.LogMessage("backdrop.recorder", "no encoder: ffmpeg was not found in the program folder, its tools folder or on PATH");
            return Task.FromResult(string.Empty);
        }

        int fps = Math.Clamp(cfg.VideoFps, 1, 120);
        _outputPath = BackdropConfig.NewCaptureFilePath(LocalizationService.T("backdrop.capture.file.video"), ".mp4");
        // With system audio the video goes to a temporary file first and is joined with the sound
        // into the output at the stop.
        _videoPath = cfg.RecordSystemAudio
            ? Path.Combine(Path.GetTempPath(), "tabletka-rec-" + Guid.NewGuid().ToString("N") + ".mp4")
            : _outputPath;

        try
        {
            _encoder = StartEncoder(encoderExe, "-y -f rawvideo -pix_fmt bgra -s " + outWidth + "x" + outHeight + " -r " + fps
                + " -i - -vf crop=trunc(iw/2)*2:trunc(ih/2)*2 -c:v libx264 -preset veryfast -pix_fmt yuv420p \"" + _videoPath + "\"",
                redirectInput: true);
        }
        catch (Exception ex)
        {
            LastError = LocalizationService.T("backdrop.error.startFail");
            UpdateHelper.LogMessage("backdrop.recorder", "encoder did not start: " + ex.Message);
            return Task.FromResult(string.Empty);
        }

        if (cfg.RecordSystemAudio)
            StartSystemAudio(cfg.SystemAudioDeviceId);

        _captureX = capture.X;
        _captureY = capture.Y;
        _stopRequested = false;
        _clock.Restart();
        IsRecording = true;
        var size = capture.Size;
        _frameThread = new Thread(() => FrameLoop(cfg, renderer, size, outWidth, outHeight, innerRect, fps))
        {
            IsBackground = true,
            Name = "backdrop-recorder"
        };
        _frameThread.Start();
        return Task.FromResult(_outputPath);
    }

    /// <summary>Ends the recording and returns the finished video's path, or an empty string when nothing was recording.</summary>
    public async Task<string> StopAsync()
    {
        if (!IsRecording) return string.Empty;
        _stopRequested = true;
        var thread = _frameThread;
        if (thread is not null)
            await Task.Run(() => thread.Join()).ConfigureAwait(false);
        _frameThread = null;

        StopSystemAudio();

        var encoder = _encoder;
        _encoder = null;
        if (encoder is not null)
        {
            // Closing the pipe tells ffmpeg that the last frame has come; it then finishes the file.
            try { encoder.StandardInput.Close(); } catch { }
            await WaitForExitAsync(encoder).ConfigureAwait(false);
        }

        _clock.Stop();
        IsRecording = false;
        AudioPeakLevel = 0f;

        if (_videoPath is not null && _videoPath != _outputPath)
            await JoinAudioAsync(_videoPath, _audioPath).ConfigureAwait(false);
        _audioPath = null;
        return _outputPath;
    }

    /// <summary>The frame was moved while recording: the next frames are copied from here.</summary>
    public void UpdateCaptureLocation(int screenX, int screenY)
    {
        _captureX = screenX;
        _captureY = screenY;
    }

    private void FrameLoop(BackdropConfig cfg, BackdropRenderer renderer, Size captureSize,
                           int outWidth, int outHeight, Rectangle innerRect, int fps)
    {
        var stdin = _encoder!.StandardInput.BaseStream;
        var buffer = new byte[outWidth * outHeight * 4];
        long written = 0;
        try
        {
            using var fragment = new Bitmap(captureSize.Width, captureSize.Height, PixelFormat.Format32bppArgb);
            using var frame = new Bitmap(outWidth, outHeight, PixelFormat.Format32bppArgb);
            while (!_stopRequested)
            {
                try
                {
                    using var g = Graphics.FromImage(fragment);
                    g.CopyFromScreen(_captureX, _captureY, 0, 0, captureSize, CopyPixelOperation.SourceCopy);
                }
                catch
                {
                    // A failed copy (a locked desktop, a secure screen) repeats the last picture.
                }

                using (var g = Graphics.FromImage(frame))
                    renderer.RenderScene(g, cfg, outWidth, outHeight, fragment, drawHud: false, previewCropFrame: innerRect);

                var bits = frame.LockBits(new Rectangle(0, 0, outWidth, outHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    Marshal.Copy(bits.Scan0, buffer, 0, buffer.Length);
                }
                finally
                {
                    frame.UnlockBits(bits);
                }

                // The stream runs at a fixed rate: a slow frame is repeated until the video has as
                // many frames as the clock asks for, so the video lasts as long as the recording.
                long due = (long)(_clock.Elapsed.TotalSeconds * fps) + 1;
                do
                {
                    stdin.Write(buffer, 0, buffer.Length);
                    written++;
                } while (written < due);

                var wait = TimeSpan.FromSeconds((double)written / fps) - _clock.Elapsed;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
            }
        }
        catch (Exception ex)
        {
            // The encoder has gone (it failed or was closed): the stop reports what it left.
            LastError = LocalizationService.T("backdrop.error.recordEmpty");
            UpdateHelper.LogMessage("backdrop.recorder", "frame loop ended: " + ex.Message);
        }
    }

    private void StartSystemAudio(string? deviceId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = string.IsNullOrWhiteSpace(deviceId)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : enumerator.GetDevice(deviceId);
            _audioPath = Path.Combine(Path.GetTempPath(), "tabletka-rec-" + Guid.NewGuid().ToString("N") + ".wav");
            _loopback = new WasapiLoopbackCapture(device);
            _audioWriter = new WaveFileWriter(_audioPath, _loopback.WaveFormat);
            _audioBytes = 0;
            _loopback.DataAvailable += OnAudioData;
            _loopback.StartRecording();
        }
        catch (Exception ex)
        {
            // The video is still recorded, without sound.
            UpdateHelper.LogMessage("backdrop.recorder", "system audio not recorded: " + ex.Message);
            StopSystemAudio();
            DeleteQuietly(_audioPath);
            _audioPath = null;
        }
    }

    private void OnAudioData(object? sender, WaveInEventArgs e)
    {
        lock (_audioSync)
        {
            if (_audioWriter is not null)
                WriteAudio(_audioWriter, e);
        }
    }

    private void WriteAudio(WaveFileWriter writer, WaveInEventArgs e)
    {
        var format = writer.WaveFormat;

        // Loopback delivers nothing while the device is silent; the gap is written as silence so
        // that the sound stays in step with the picture.
        long due = (long)(_clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) - e.BytesRecorded;
        due -= due % format.BlockAlign;
        if (due - _audioBytes > format.AverageBytesPerSecond / 10)
        {
            var silence = new byte[due - _audioBytes];
            writer.Write(silence, 0, silence.Length);
            _audioBytes += silence.Length;
        }
        writer.Write(e.Buffer, 0, e.BytesRecorded);
        _audioBytes += e.BytesRecorded;

        // The shared-mode mix format is 32-bit float; the loudest sample of the block is the level.
        if (format.BitsPerSample != 32) return;
        float peak = 0f;
        for (int i = 0; i + 4 <= e.BytesRecorded; i += 4)
            peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(e.Buffer, i)));
        AudioPeakLevel = Math.Min(1f, peak);
    }

    private void StopSystemAudio()
    {
        var loopback = _loopback;
        _loopback = null;
        if (loopback is not null)
        {
            try { loopback.StopRecording(); } catch { }
            loopback.DataAvailable -= OnAudioData;
            loopback.Dispose();
        }
        lock (_audioSync)
        {
            _audioWriter?.Dispose();
            _audioWriter = null;
        }
    }

    /// <summary>Joins the temporary video and sound into the output; without sound, or if that fails, the video alone becomes the output.</summary>
    private async Task JoinAudioAsync(string videoPath, string? audioPath)
    {
        var encoderExe = MediaResolver.FindToolPath("ffmpeg");
        var joined = false;
        try
        {
            if (!string.IsNullOrEmpty(encoderExe) && File.Exists(videoPath) && File.Exists(audioPath))
            {
                using var proc = StartEncoder(encoderExe, "-y -i \"" + videoPath + "\" -i \"" + audioPath
                    + "\" -map 0:v -map 1:a -c:v copy -c:a aac -b:a 192k \"" + _outputPath + "\"", redirectInput: false);
                await WaitForExitAsync(proc).ConfigureAwait(false);
                joined = proc.ExitCode == 0 && File.Exists(_outputPath);
            }
            if (!joined && File.Exists(videoPath))
                File.Move(videoPath, _outputPath, overwrite: true);
        }
        catch (Exception ex)
        {
            UpdateHelper.LogMessage("backdrop.recorder", "sound not joined: " + ex.Message);
        }
        finally
        {
            DeleteQuietly(videoPath);
            DeleteQuietly(audioPath);
        }
    }

    private static Process StartEncoder(string encoderExe, string arguments, bool redirectInput)
    {
        var proc = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = encoderExe,
                Arguments = "-hide_banner -loglevel error " + arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = redirectInput,
                RedirectStandardError = true
            }
        };
        // The encoder's complaints go to the log; reading them also keeps its error pipe from filling.
        proc.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
                UpdateHelper.LogMessage("backdrop.recorder", "ffmpeg: " + e.Data);
        };
        proc.Start();
        proc.BeginErrorReadLine();
        return proc;
    }

    private static async Task WaitForExitAsync(Process proc)
    {
        // A stuck encoder is given half a minute to finish the file, then ended.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            await proc.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(true); } catch { }
            UpdateHelper.LogMessage("backdrop.recorder", "ffmpeg did not finish in time and was ended");
        }
    }

    private static void DeleteQuietly(string? path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}
