/*
 * Runs two capture features from one island tab: a screen overlay for screenshots and video, and a
 * microphone voice memo. Every screenshot and recording button, on the expanded view or the
 * compact pill, first calls OpenOrFocusOverlay, which creates one BackdropOverlayForm and reuses
 * it until it closes. The form reports each saved file through FileCaptured, which updates the
 * status text on the overlay's dispatcher and passes the file to the optional file shelf. Voice
 * memos use a separate WasapiCapture toggle: RecordingStopped finishes the WAV file and posts
 * OnVoiceMemoSaved back to the dispatcher.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using tabletka.Core;
using tabletka.Models;
using tabletka.Modules.Backdrop;
using tabletka.Services;

namespace tabletka.Modules.Recorder;

public sealed class RecorderModule : IIslandModule, IDisposable
{
    private readonly OverlayWindow _overlay;
    /// <summary>
    /// Loaded once per module and handed to every overlay form it creates, so all forms share one
    /// set of settings.
    /// </summary>
    private readonly BackdropConfig _cfg = BackdropConfig.Load();
    private readonly FileShelf.FileShelfModule? _fileShelf;
    private BackdropOverlayForm? _overlayForm;
    /// <summary>
    /// Set only for PNG captures; the status-text click reads it to copy that image to the
    /// clipboard.
    /// </summary>
    private string? _lastCapturedImagePath;
    /// <summary>
    /// Makes sure the status-text click handler is attached once, however many files are captured.
    /// </summary>
    private bool _statusCopyHooked;
    /// <summary>
    /// Non-null from a successful start until OnVoiceMemoSaved runs on the dispatcher, so it acts
    /// as the toggle state and stays set while the stop is still finishing.
    /// </summary>
    private WasapiCapture? _voiceCapture;

    private readonly TextBlock _compactText;
    private readonly TextBlock _statusText;
    private readonly Button _openBtn;
    private readonly Button _shotBtn;
    private readonly Button _recBtn;

    public string Name => LocalizationService.T(OverlayTabNames.Recorder);
    public UIElement CompactView { get; }
    public UIElement ExpandedView { get; }
    /// <summary>Screenshot and record buttons that the overlay shows on the compact pill.</summary>
    public UIElement CompactActionsView { get; }
    /// <summary>
    /// Also stays true between a voice-memo stop request and its saved handler, because
    /// _voiceCapture is cleared only there.
    /// </summary>
    public bool IsAnyRecordingActive => _overlayForm is { IsDisposed: false, IsRecording: true } || _voiceCapture != null;

    public RecorderModule(OverlayWindow overlay, FileShelf.FileShelfModule? fileShelf = null)
    {
        _fileShelf = fileShelf;
        _overlay = overlay;
        _compactText = new TextBlock
        {
            Text = LocalizationService.T("backdrop_watching"),
            Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        CompactView = _compactText;

        ExpandedView = new StackPanel { Orientation = Orientation.Vertical };

        // Shows the resolved image directory and the configured video frame rate.
        _statusText = new TextBlock
        {
            Text = string.Format(LocalizationService.T("backdrop_status_format"),
                _cfg.ResolveImageDirectory(), _cfg.VideoFps),
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 8),
        };

        var btns = new StackPanel { Orientation = Orientation.Horizontal };

        _openBtn = new Button
        {
            Content = LocalizationService.T("backdrop_open_overlay"),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            Foreground = new SolidColorBrush(Color.FromRgb(9, 10, 14)),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 6, 0),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        _openBtn.Click += (_, _) => OpenOrFocusOverlay();

        _shotBtn = new Button
        {
            Content = LocalizationService.T("backdrop_shot"),
            Background = new SolidColorBrush(Color.FromArgb(28, 110, 231, 183)),
            Foreground = new SolidColorBrush(Color.FromRgb(167, 243, 208)),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 6, 0),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Captures straight after opening, with no paint delay; the TriggerGlobalScreenshot path
        // adds that delay.
        _shotBtn.Click += (_, _) =>
        {
            OpenOrFocusOverlay();
            _overlayForm?.CaptureVisiblePng();
        };

        _recBtn = new Button
        {
            Content = LocalizationService.T("backdrop_rec"),
            Background = new SolidColorBrush(Color.FromArgb(38, 251, 113, 133)),
            Foreground = System.Windows.Media.Brushes.White,
            Padding = new Thickness(10, 5, 10, 5),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        _recBtn.Click += async (_, _) =>
        {
            OpenOrFocusOverlay();
            if (_overlayForm != null)
                await _overlayForm.ToggleRecordingAsync();
        };

        btns.Children.Add(_openBtn);
        btns.Children.Add(_shotBtn);
        btns.Children.Add(_recBtn);

        ((StackPanel)ExpandedView).Children.Add(_statusText);
        ((StackPanel)ExpandedView).Children.Add(btns);

        var compactActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        compactActions.Children.Add(CreateCompactActionButton("backdrop_shot", TriggerGlobalScreenshot));
        compactActions.Children.Add(CreateCompactActionButton("backdrop_rec", TriggerGlobalRecording));
        CompactActionsView = compactActions;
    }

    /// <summary>
    /// Builds one small pill button whose click simply runs the given action.
    /// </summary>
    private static Button CreateCompactActionButton(string labelKey, Action onClick)
    {
        var button = new Button
        {
            Content = LocalizationService.T(labelKey),
            Background = new SolidColorBrush(Color.FromArgb(28, 248, 250, 252)),
            Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = 10,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Notes whether the form has to be created. If it does, the form is refreshed and given 120 ms
    /// to show before the capture. The check is repeated after the await because the form can be
    /// closed during the delay, and FormClosed then nulls the field.
    /// </summary>
    public async void TriggerGlobalScreenshot()
    {
        bool firstOpen = _overlayForm == null || _overlayForm.IsDisposed;
        OpenOrFocusOverlay();
        if (_overlayForm == null || _overlayForm.IsDisposed) return;

        // If the overlay was just created, give the window a moment to
        // appear before the screenshot.
        if (firstOpen)
        {
            _overlayForm.Refresh();
            await Task.Delay(120);
        }

        if (_overlayForm != null && !_overlayForm.IsDisposed)
            _overlayForm.CaptureVisiblePng();
    }

    /// <summary>
    /// Same open, wait and recheck sequence as the screenshot trigger, but it toggles recording on
    /// the form.
    /// </summary>
    public async void TriggerGlobalRecording()
    {
        bool firstOpen = _overlayForm == null || _overlayForm.IsDisposed;
        OpenOrFocusOverlay();
        if (_overlayForm == null || _overlayForm.IsDisposed) return;

        if (firstOpen)
        {
            _overlayForm.Refresh();
            await Task.Delay(120);
        }

        if (_overlayForm != null && !_overlayForm.IsDisposed)
            await _overlayForm.ToggleRecordingAsync();
    }

    /// <summary>
    /// Ctrl+Alt+D: starts a voice memo from the default microphone into a WAV file in the audio
    /// folder, or ends the one running; the finished memo goes onto the file shelf.
    /// </summary>
    public void TriggerGlobalVoiceRecording()
    {
        // A second press only requests the stop; the writer and capture are disposed in
        // RecordingStopped. Presses made before OnVoiceMemoSaved runs call StopRecording again.
        if (_voiceCapture != null)
        {
            _voiceCapture.StopRecording();
            return;
        }

        WasapiCapture? capture = null;
        WaveFileWriter? writer = null;
        try
        {
            var filePath = BackdropConfig.NewCaptureFilePath(LocalizationService.T("recorder.voice.file"), ".wav");
            capture = new WasapiCapture();
            writer = new WaveFileWriter(filePath, capture.WaveFormat);
            // The handlers capture this local, so they keep the writer made for this memo.
            var fileWriter = writer;
            // Each block also rewrites the WAV header, so a memo cut short by the exit stays playable.
            capture.DataAvailable += (_, e) => { fileWriter.Write(e.Buffer, 0, e.BytesRecorded); fileWriter.Flush(); };
            // Raised once the capture has ended, by the hotkey or by a lost device.
            capture.RecordingStopped += (sender, e) =>
            {
                // Read before Dispose: Length is the number of audio data bytes written, which
                // OnVoiceMemoSaved uses to detect an empty memo.
                var dataLength = fileWriter.Length;
                fileWriter.Dispose();
                ((WasapiCapture)sender!).Dispose();
                if (e.Exception != null)
                    UpdateHelper.LogMessage("recorder.voice", "voice memo ended: " + e.Exception.Message);
                // The stop event may arrive off the UI thread, so the state and UI updates are
                // posted to the overlay's dispatcher.
                _overlay.Dispatcher.InvokeAsync(() => OnVoiceMemoSaved(filePath, dataLength));
            };
            capture.StartRecording();
            // Assigned only after StartRecording returns, so a failed start leaves the toggle off.
            _voiceCapture = capture;
            _compactText.Text = LocalizationService.T("recorder.voice.recording");
            _statusText.Text = _compactText.Text;
        }
        catch (Exception ex)
        {
            // Frees whichever of the writer and capture were created before the failure; a file
            // already opened by the writer stays on disk.
            writer?.Dispose();
            capture?.Dispose();
            UpdateHelper.LogMessage("recorder.voice", "voice memo not started: " + ex.Message);
            _statusText.Text = LocalizationService.T("recorder.voice.error");
        }
    }

    /// <summary>
    /// Runs on the dispatcher. It clears the toggle and picks the compact text from whether an
    /// overlay form reference still exists.
    /// </summary>
    private void OnVoiceMemoSaved(string filePath, long dataLength)
    {
        _voiceCapture = null;
        // A memo that holds no sound has no data after the WAV header, whatever that header's
        // size.
        _compactText.Text = LocalizationService.T(_overlayForm == null ? "backdrop_watching" : "backdrop_overlay_open");
        // A memo that holds no sound has no data after the WAV header, whatever that header's size.
        if (!File.Exists(filePath) || dataLength == 0)
        {
            _statusText.Text = LocalizationService.T("recorder.voice.error");
            return;
        }
        _statusText.Text = string.Format(LocalizationService.T("recorder.voice.saved_format"), Path.GetFileName(filePath));
        _fileShelf?.AddFile(filePath);
    }

    // -- Launch / focus overlay --

    private void OpenOrFocusOverlay()
    {
        // A new form gets its event handlers here, once, so reusing a live form never attaches
        // them twice.
        if (_overlayForm == null || _overlayForm.IsDisposed)
        {
            _overlayForm = new BackdropOverlayForm(_cfg);
            _overlayForm.FileCaptured += OnFileCaptured;
            _overlayForm.ErrorOccurred += err =>
                _overlay.Dispatcher.InvokeAsync(() => _statusText.Text = err);
            // Clearing the field here is what makes the next open build a fresh form.
            _overlayForm.FormClosed += (_, _) =>
            {
                _overlayForm = null;
                _overlay.Dispatcher.InvokeAsync(
                    () => _compactText.Text = LocalizationService.T("backdrop_watching"));
            };
            _overlayForm.Show();
        }
        else
        {
            // A live but hidden form is shown again and brought forward instead of being replaced.
            if (!_overlayForm.Visible)
                _overlayForm.Show();
            _overlayForm.BringToFront();
        }

        _compactText.Text = LocalizationService.T("backdrop_overlay_open");
    }

    /// <summary>
    /// Does nothing when there is no recorded path, the file is gone or it is not a PNG. Any
    /// failure while loading the image or setting the clipboard is swallowed, so a click never
    /// throws.
    /// </summary>
    private void CopyLastImageToClipboard()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_lastCapturedImagePath) || !File.Exists(_lastCapturedImagePath))
                return;

            if (!string.Equals(Path.GetExtension(_lastCapturedImagePath), ".png", StringComparison.OrdinalIgnoreCase))
                return;

            // The image is disposed after SetImage, which releases the lock on the PNG file.
            using var image = System.Drawing.Image.FromFile(_lastCapturedImagePath);
            System.Windows.Forms.Clipboard.SetImage(image);
            _statusText.Text = string.Format(LocalizationService.T("backdrop_copied_format"), Path.GetFileName(_lastCapturedImagePath));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called by the form. The path checks run on the caller's thread; the UI and shelf work is
    /// posted to the dispatcher with isPng already computed.
    /// </summary>
    private void OnFileCaptured(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return;

        bool isPng = string.Equals(Path.GetExtension(filePath), ".png", StringComparison.OrdinalIgnoreCase);
        if (isPng) _lastCapturedImagePath = filePath;

        _overlay.Dispatcher.InvokeAsync(() =>
        {
            // The first capture turns the status line into a clickable copy target for the latest
            // PNG.
            if (!_statusCopyHooked)
            {
                _statusCopyHooked = true;
                _statusText.Cursor = System.Windows.Input.Cursors.Hand;
                _statusText.MouseLeftButtonUp += (_, _) => CopyLastImageToClipboard();
            }

            // A file that is not a PNG is reported as a video.
            _statusText.Text = isPng
                ? string.Format(LocalizationService.T("backdrop_saved_png_format"), Path.GetFileName(filePath))
                : string.Format(LocalizationService.T("backdrop_saved_video_format"), Path.GetFileName(filePath));

            _fileShelf?.AddFile(filePath);
        });
    }

    public void OnActivate() { }
    public void OnDeactivate() { }
    /// <summary>
    /// A running voice memo is only asked to stop here; its file is finished asynchronously by the
    /// RecordingStopped handler.
    /// </summary>
    public void Dispose()
    {
        _voiceCapture?.StopRecording();
        // Close raises FormClosed, which disposes the shown form and clears the field; Dispose
        // still frees a form whose close was cancelled (a recording being stopped).
        if (_overlayForm != null && !_overlayForm.IsDisposed)
        {
            _overlayForm.Close();
            // Null-conditional because the FormClosed handler may already have set the field to
            // null during Close.
            _overlayForm?.Dispose();
            _overlayForm = null;
        }
    }


}
