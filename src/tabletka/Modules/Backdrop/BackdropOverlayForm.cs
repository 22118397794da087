/*
 * Shows a borderless, capture-excluded overlay window whose inner frame marks a screen region to
 * screenshot or record, with configurable padding drawn around the captured pixels. Mouse drags,
 * arrow keys and a context menu change the window bounds, the four padding values and the view
 * options, all held in one shared BackdropConfig that is saved as it changes. Paint, screenshot
 * export and recording all go through the same BackdropRenderer.RenderScene call, so what the
 * overlay shows and what lands in the file share one layout. Recording runs in BackdropRecorder.
 * While it is recording or stopping, geometry edits are refused and closing is deferred until the
 * stop has finished.
 */
using NAudio.CoreAudioApi;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Services;
using tabletka.Core;
using tabletka.Services;

namespace tabletka.Modules.Backdrop;

public sealed class BackdropOverlayForm : Form
{
    /// <summary>
    /// Applied to the handle in OnHandleCreated, so the overlay is left out of screen grabs by
    /// other programs, including the overlay's own CopyFromScreen captures of the frame area.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

    /// <summary>
    /// Called with all margins at -1, which extends the DWM frame over the whole client area of the
    /// borderless window.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS pMarInset);

    /// <summary>
    /// Field order is left, right, top, bottom, which is the layout DwmExtendFrameIntoClientArea
    /// reads through the ref parameter.
    /// </summary>
    private struct MARGINS
    {
        public int cxLeftWidth;
        public int cxRightWidth;
        public int cyTopHeight;
        public int cyBottomHeight;
    }

    /// <summary>
    /// Display-affinity flag passed to SetWindowDisplayAffinity, as explained at its call site.
    /// </summary>
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
    /// <summary>
    /// Width in client pixels of the band along each window edge and each frame edge that acts as a
    /// grip; it is also the inset that keeps the frame border clickable in click-through mode.
    /// </summary>
    private const int ResizeBorder = 11;
    /// <summary>
    /// Distance in screen pixels within which a dragged frame edge jumps onto the matching monitor
    /// edge.
    /// </summary>
    private const int EdgeSnapThreshold = 9;

    /// <summary>
    /// The single settings object shared by this form, its menu, the settings window and the
    /// recorder; every geometry edit writes straight into it.
    /// </summary>
    private readonly BackdropConfig _cfg;
    /// <summary>
    /// Draws both the on-screen overlay and the exported images and frames; it is disposed in
    /// OnFormClosing.
    /// </summary>
    private readonly BackdropRenderer _renderer = new();
    private readonly BackdropRecorder _recorder = new();
    /// <summary>
    /// One-shot timer: about 1200 ms after a screenshot it stops itself and clears the frozen
    /// preview image.
    /// </summary>
    private readonly System.Windows.Forms.Timer _previewResetTimer;
    /// <summary>
    /// Repaints every 80 ms while recording, about 12 times a second, so the elapsed time and audio
    /// peak shown by the renderer keep moving.
    /// </summary>
    private readonly System.Windows.Forms.Timer _recUiTimer;

    /// <summary>
    /// Last screenshot fragment, shown inside the frame until the preview timer fires; the form
    /// owns it and ClearPreview disposes it.
    /// </summary>
    private Image? _previewImg;
    /// <summary>
    /// Client-space rectangle where the preview image is drawn; it can be offset from the frame
    /// when part of the frame lay off-screen at capture time.
    /// </summary>
    private Rectangle? _previewCropFrame;

    /// <summary>
    /// Non-null only while a settings window is open; its Closed handler sets it back to null so
    /// the next request builds a new one.
    /// </summary>
    private BackdropSettingsWindow? _settingsWindow;
    /// <summary>
    /// True from the moment a stop begins until StopAsync finishes; it blocks new starts, the close
    /// key and geometry edits.
    /// </summary>
    private bool _isStopping;
    /// <summary>
    /// Ensures at most one deferred stop-and-close task is started, however many times the user
    /// tries to close during a stop.
    /// </summary>
    private bool _closePendingAfterStop;
    /// <summary>
    /// BackdropHotZone.None means no drag is in progress; any other value is the zone picked on
    /// left mouse-down and decides what OnMouseMove changes.
    /// </summary>
    private string _dragZone = BackdropHotZone.None;
    /// <summary>
    /// The cursor is replaced only when the hovered zone differs from this value, not on every
    /// mouse move.
    /// </summary>
    private string _lastHoverZone = BackdropHotZone.None;
    /// <summary>
    /// Text the renderer shows during a drag (position, frame size, padding); it is set to null on
    /// mouse-up.
    /// </summary>
    private string? _interactBadge;
    /// <summary>
    /// Drag snapshot: cursor position, window bounds and the four pads captured at mouse-down.
    /// OnMouseMove computes every step from this snapshot plus the total cursor delta instead of
    /// adding up small moves.
    /// </summary>
    private Point _dragStartScreen;
    private Rectangle _dragStartBounds;
    private int _dragStartPadLeft;
    private int _dragStartPadTop;
    private int _dragStartPadRight;
    private int _dragStartPadBottom;

    /// <summary>Кешированный список устройств вывода (обновляется в фоне, чтобы меню открывалось мгновенно).</summary>
    private bool _audioEnumInFlight;
    /// <summary>
    /// Volatile because the background enumeration replaces the whole list object and the UI thread
    /// reads it; a list is never changed after it is published.
    /// </summary>
    private volatile List<(string Id, string Name)> _cachedAudioDevices = new();

    /// <summary>
    /// Window message numbers and hit-test results used by WndProc.
    /// </summary>
    private const int WM_NCHITTEST = 0x0084;
    private const int WM_NCRBUTTONUP = 0x00A5;
    private const int HTTRANSPARENT = -1;
    private const int HTCLIENT = 1;
    /// <summary>
    /// When true, clicks inside the inset frame go through to whatever lies beneath, and the title
    /// gets a hint about how to turn it off.
    /// </summary>
    private bool _clickThrough = false;

    /// <summary>
    /// Raised with the saved file path after a successful screenshot or a recording larger than
    /// 1024 bytes.
    /// </summary>
    public event Action<string>? FileCaptured;
    /// <summary>
    /// Raised when recording starts, when a stop begins, when it ends, and when system-audio
    /// settings change, so listeners can re-read IsRecording, IsStopping and the config.
    /// </summary>
    public event Action? RecordingStateChanged;
    /// <summary>
    /// Raised after padding, size, position resets or FPS change; the constructor subscribes
    /// UpdateClickThroughRegion to it.
    /// </summary>
    public event Action? GeometryChanged;
    /// <summary>
    /// Carries a localized, user-facing message; exceptions are logged separately through
    /// UpdateHelper.
    /// </summary>
    public event Action<string>? ErrorOccurred;

    public bool IsRecording => _recorder.IsRecording;
    public bool IsStopping => _isStopping;
    public TimeSpan RecordingElapsed => _recorder.Elapsed;
    public float AudioPeakLevel => _recorder.AudioPeakLevel;
    public BackdropConfig Config => _cfg;

    public BackdropOverlayForm(BackdropConfig? config = null)
    {
        // NormalizeDimensions runs before Size is set, so the window opens at the normalized
        // stored size. Size must be set before RestoreOrCenterLocation, which uses Width and
        // Height for its visibility test and for centering.
        _cfg = config ?? BackdropConfig.Load();
        _cfg.NormalizeDimensions();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(64, 64);
        Size = new Size(_cfg.WsWidth, _cfg.WsHeight);
        RestoreOrCenterLocation();
        TopMost = _cfg.OverlayTopMost;
        Opacity = _cfg.OverlayOpacity;
        ShowInTaskbar = false;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = Color.Black;
        UpdateWindowTitle();

        // Both timers are WinForms timers, so their Tick handlers run on the UI thread and may
        // touch the form directly.
        _previewResetTimer = new System.Windows.Forms.Timer { Interval = 1200 };
        _previewResetTimer.Tick += (_, _) => { _previewResetTimer.Stop(); ClearPreview(); };
        _recUiTimer = new System.Windows.Forms.Timer { Interval = 80 };
        _recUiTimer.Tick += (_, _) => Invalidate();
        // The menu is built once; its Opening handler re-localizes and re-syncs every item each
        // time it opens.
        ContextMenuStrip = BuildContextMenu();
        // The click-through region depends on the frame rectangle, so it is rebuilt whenever
        // geometry changes or the window is resized.
        GeometryChanged += UpdateClickThroughRegion;
        Resize += (_, _) => UpdateClickThroughRegion();
        LocalizationService.LanguageChanged += OnLanguageChanged;
        // The first menu build happens before this enumeration finishes, so at startup the device
        // submenu holds only the default entry until a later opening.
        RefreshAudioDevicesCacheAsync();
    }

    /// <summary>Обновляет список устройств для меню без COM в UI-потоке.</summary>
    private void RefreshAudioDevicesCacheAsync()
    {
        // Reentrancy guard: the menu triggers a refresh on every opening, and this skips starting
        // a second enumeration while one is still running.
        if (_audioEnumInFlight) return;
        _audioEnumInFlight = true;
        // Runs the NAudio/COM enumeration on a thread-pool thread so opening the menu never waits
        // on it.
        Task.Run(() =>
        {
            try
            {
                var list = new List<(string Id, string Name)>();
                using var e = new MMDeviceEnumerator();
                // Only active playback (render) endpoints are listed, since these are the devices
                // whose system audio can be recorded.
                foreach (var d in e.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    // Each MMDevice is disposed right after its ID and friendly name are copied
                    // into the tuple.
                    using (d)
                        list.Add((d.ID, d.FriendlyName));
                }
                // The new list is published with one reference assignment; if enumeration throws,
                // the empty catch keeps the previous cache.
                _cachedAudioDevices = list;
            }
            catch { }
            finally
            {
                // Reset in finally so a failed enumeration does not block later refreshes.
                _audioEnumInFlight = false;
            }
        });
    }

    /// <summary>
    /// Central apply step for settings-window and menu changes: re-normalize, push opacity and
    /// topmost to the window, optionally resize, save and notify.
    /// </summary>
    public void ApplyConfigChanges(bool resizeWindow = false)
    {
        if (IsDisposed) return;
        _cfg.NormalizeDimensions();
        Opacity = _cfg.OverlayOpacity;
        TopMost = _cfg.OverlayTopMost;
        // The window is resized only when asked and only when not recording or stopping, because
        // the capture geometry is fixed while a recording runs.
        if (resizeWindow && !_recorder.IsRecording && !_isStopping)
        {
            Size = new Size(_cfg.WsWidth, _cfg.WsHeight);
            // After a preset size change the window may reach past the screens; the clamp keeps at
            // least 48 px of the frame on the virtual screen.
            ClampPositionSoFrameVisible();
        }
        _cfg.Save();
        Invalidate();
        GeometryChanged?.Invoke();
    }

    public void OpenSettingsDialog()
    {
        // На случай если вызвано не из UI WPF потока
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsDisposed) return;

            // Повторное открытие - поднимаем уже существующее окно вместо множественных экземпляров
            if (_settingsWindow != null && _settingsWindow.IsLoaded)
            {
                if (_settingsWindow.WindowState == System.Windows.WindowState.Minimized)
                    _settingsWindow.WindowState = System.Windows.WindowState.Normal;
                _settingsWindow.Activate();
                return;
            }

            // The settings window reports changes through this callback. It is marshalled back to
            // this form's WinForms thread with BeginInvoke before ApplyConfigChanges touches
            // window properties.
            _settingsWindow = new BackdropSettingsWindow(_cfg, resizeWindow =>
            {
                if (IsDisposed) return;
                BeginInvoke(new Action(() => ApplyConfigChanges(resizeWindow)));
            });

            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
            _settingsWindow.Activate();
        }));
    }

    /// <summary>
    /// LocalizationService.LanguageChanged may fire on any thread, so the title update and repaint
    /// are posted to the form's thread.
    /// </summary>
    private void OnLanguageChanged()
    {
        if (IsDisposed)
            return;
        // BeginInvoke throws if the handle does not exist or is being destroyed; the empty catch
        // drops the update in that case.
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed)
                    return;
                UpdateWindowTitle();
                Invalidate();
            }));
        }
        catch { }
    }

    /// <summary>
    /// The title is rebuilt on every click-through toggle and language change, so the hint suffix
    /// appears only while click-through is on.
    /// </summary>
    private void UpdateWindowTitle()
    {
        var prefix = LocalizationService.T("backdrop.window.title");
        Text = _clickThrough ? (prefix + " (НАЖИМАЙТЕ F4 ИЛИ T ДЛЯ ОТМЕНЫ)") : prefix;
    }

    /// <summary>
    /// Builds the right-click menu. Items that change geometry check the recording state
    /// themselves, and the Opening handler below also disables them while recording or stopping.
    /// </summary>
    private ContextMenuStrip BuildContextMenu()
    {
        var menu = new ContextMenuStrip();

        var mSettings = new ToolStripMenuItem(Localize("backdrop.menu.settings.hotkey"));
        mSettings.Click += (_, _) => OpenSettingsDialog();
        menu.Items.Add(mSettings);

        // CheckOnClick flips Checked before CheckedChanged runs, so the handler just copies the
        // new state into the config.
        var mWmToggle = new ToolStripMenuItem(Localize("backdrop.menu.watermark.show")) { Checked = _cfg.WatermarkEnabled, CheckOnClick = true };
        mWmToggle.CheckedChanged += (_, _) => { _cfg.WatermarkEnabled = mWmToggle.Checked; _cfg.Save(); Invalidate(); };
        menu.Items.Add(mWmToggle);

        menu.Items.Add(new ToolStripSeparator());

        var mPadding = new ToolStripMenuItem(Localize("backdrop.menu.padding"));
        var padItems = new List<(ToolStripMenuItem item, int value)>();
        // Each value sets all four pads to the same amount; 0 shows the "none" label instead of
        // "0px".
        foreach (var val in new[] { 0, 24, 48, 64, 96 })
        {
            // An item is checked only when all four pads equal its value, so after a mouse drag
            // that makes the pads uneven, no item is checked.
            var padItem = new ToolStripMenuItem(val != 0 ? $"{val}{Localize("backdrop.unit.px")}" : Localize("backdrop.menu.padding.none"))
            {
                Tag = val,
                Checked = _cfg.PadLeft == val && _cfg.PadTop == val && _cfg.PadRight == val && _cfg.PadBottom == val
            };
            padItem.Click += (_, _) => { if (_recorder.IsRecording || _isStopping) return; _cfg.PadLeft = _cfg.PadTop = _cfg.PadRight = _cfg.PadBottom = val; ApplyConfigChanges(); };
            padItems.Add((padItem, val));
            mPadding.DropDownItems.Add(padItem);
        }
        menu.Items.Add(mPadding);

        var mSizePresets = new ToolStripMenuItem(Localize("backdrop.menu.size"));
        // Presets are fixed window sizes in pixels, e.g. 1280 by 720 for 16:9. The localization
        // key is stored in Tag so the Opening handler can re-translate the label.
        foreach (var (key, width, height) in new[] { ("backdrop.size.16_9", 1280, 720), ("backdrop.size.4_3", 960, 720), ("backdrop.size.1_25", 900, 720), ("backdrop.size.1_1", 800, 800), ("backdrop.size.9_16", 540, 960) })
        {
            var item = new ToolStripMenuItem(Localize(key)) { Tag = key };
            item.Click += (_, _) => { if (_recorder.IsRecording || _isStopping) return; _cfg.WsWidth = width; _cfg.WsHeight = height; ApplyConfigChanges(true); };
            mSizePresets.DropDownItems.Add(item);
        }
        menu.Items.Add(mSizePresets);

        var mRadius = new ToolStripMenuItem(Localize("backdrop.menu.radius"));
        foreach (var val in new[] { 0, 12, 20, 32, 48 })
        {
            var radiusItem = new ToolStripMenuItem($"{val}{Localize("backdrop.unit.px")}") { Tag = val, Checked = _cfg.Radius == val };
            // These items do not use CheckOnClick, so after a click the handler walks all sibling
            // items and checks only the one whose Tag matches the chosen value.
            radiusItem.Click += (_, _) => { _cfg.Radius = val; _cfg.Save(); foreach (ToolStripMenuItem child in mRadius.DropDownItems) child.Checked = (int)child.Tag! == val; Invalidate(); };
            mRadius.DropDownItems.Add(radiusItem);
        }
        menu.Items.Add(mRadius);

        var mOpacity = new ToolStripMenuItem(Localize("backdrop.menu.opacity"));
        foreach (var val in new[] { 100, 92, 80, 65, 50 })
        {
            // The stored opacity is a 0..1 double, so it is scaled and rounded before comparing,
            // e.g. 0.92 gives 92 and checks the 92% item.
            var opacityItem = new ToolStripMenuItem($"{val}{Localize("backdrop.unit.percent")}") { Tag = val, Checked = Math.Round(_cfg.OverlayOpacity * 100) == val };
            opacityItem.Click += (_, _) => { _cfg.OverlayOpacity = (double)val / 100; Opacity = _cfg.OverlayOpacity; _cfg.Save(); foreach (ToolStripMenuItem child in mOpacity.DropDownItems) child.Checked = (int)child.Tag! == val; };
            mOpacity.DropDownItems.Add(opacityItem);
        }
        menu.Items.Add(mOpacity);

        var mFps = new ToolStripMenuItem(Localize("backdrop.menu.fps"));
        foreach (var val in new[] { 30, 60 })
        {
            var fpsItem = new ToolStripMenuItem($"{val} {Localize("backdrop.fps.suffix")}") { Tag = val, Checked = _cfg.VideoFps == val };
            // FPS cannot change mid-recording; GeometryChanged is raised so that listeners pick up
            // the new value.
            fpsItem.Click += (_, _) => { if (_recorder.IsRecording || _isStopping) return; _cfg.VideoFps = val; _cfg.Save(); foreach (ToolStripMenuItem child in mFps.DropDownItems) child.Checked = (int)child.Tag! == val; GeometryChanged?.Invoke(); };
            mFps.DropDownItems.Add(fpsItem);
        }
        menu.Items.Add(mFps);

        var mView = new ToolStripMenuItem(Localize("backdrop.menu.visibility"));
        var viewItems = new List<(ToolStripMenuItem item, string labelKey, Func<bool> getter)>();
        // Shared builder for the visibility toggles: the getter and setter reach the matching
        // config flag, and the getter is kept so Opening can re-sync Checked after the settings
        // window changes a flag.
        void AddViewItem(string key, Func<bool> getter, Action<bool> setter)
        {
            var item = new ToolStripMenuItem(Localize(key)) { Checked = getter() };
            item.Click += (_, _) => { var v = !getter(); setter(v); item.Checked = v; _cfg.Save(); Invalidate(); };
            viewItems.Add((item, key, getter));
            mView.DropDownItems.Add(item);
        }

        AddViewItem("backdrop.menu.view.guides", () => _cfg.ShowGuides, v => _cfg.ShowGuides = v);
        AddViewItem("backdrop.menu.view.grid", () => _cfg.ShowGrid, v => _cfg.ShowGrid = v);
        AddViewItem("backdrop.menu.view.center", () => _cfg.ShowCenter, v => _cfg.ShowCenter = v);
        AddViewItem("backdrop.menu.view.safeArea", () => _cfg.ShowSafeArea, v => _cfg.ShowSafeArea = v);
        AddViewItem("backdrop.menu.view.hotkeyCaption", () => _cfg.ShowHotkeyCaption, v => _cfg.ShowHotkeyCaption = v);
        menu.Items.Add(mView);

        var mKeys = new ToolStripMenuItem(Localize("backdrop.menu.keymap"));
        // Help lines only: these items are disabled and just show the localized shortcut
        // descriptions.
        var keyHelpLabels = new[]
        {
            "backdrop.menu.keymap.left",
            "backdrop.menu.keymap.right",
            "backdrop.menu.keymap.up",
            "backdrop.menu.keymap.down",
            "backdrop.menu.keymap.shiftLeft",
            "backdrop.menu.keymap.shiftRight",
            "backdrop.menu.keymap.shiftUp",
            "backdrop.menu.keymap.shiftDown",
            "backdrop.menu.keymap.altStep",
            "backdrop.menu.keymap.ctrlSize",
            "backdrop.menu.keymap.ctrlAltReset",
            "backdrop.menu.keymap.close"
        };
        var keyHelpItems = new List<(ToolStripMenuItem item, string labelKey)>();
        foreach (var labelKey in keyHelpLabels)
        {
            // Label keys are kept with each item so the text can be re-localized on each opening.
            var item = new ToolStripMenuItem(Localize(labelKey)) { Enabled = false };
            keyHelpItems.Add((item, labelKey));
            mKeys.DropDownItems.Add(item);
        }
        menu.Items.Add(mKeys);

        menu.Items.Add(new ToolStripSeparator());

        var mClickThrough = new ToolStripMenuItem(Localize("backdrop.menu.clickThrough")) { Checked = _clickThrough };
        mClickThrough.Click += (_, _) => ToggleClickThrough();
        menu.Items.Add(mClickThrough);

        var mCenter = new ToolStripMenuItem(Localize("backdrop.menu.center"));
        mCenter.Click += (_, _) => CenterOnScreen();
        menu.Items.Add(mCenter);

        var mReset = new ToolStripMenuItem(Localize("backdrop.menu.resetSize"));
        mReset.Click += (_, _) => ResetDimensionsToDefault();
        menu.Items.Add(mReset);

        var mOpenFolder = new ToolStripMenuItem(Localize("backdrop.menu.openFolder"));
        mOpenFolder.Click += (_, _) => OpenSavesFolderInExplorer();
        menu.Items.Add(mOpenFolder);
        menu.Items.Add(new ToolStripSeparator());

        var mShot = new ToolStripMenuItem(Localize("backdrop.menu.screenshot"));
        mShot.Click += (_, _) => CaptureVisiblePng();
        menu.Items.Add(mShot);

        var mSysAudio = new ToolStripMenuItem(Localize("backdrop.menu.systemAudio")) { Checked = _cfg.RecordSystemAudio, CheckOnClick = true };
        // The guard returns without saving while recording or stopping; the Opening handler later
        // resets Checked from the config value.
        mSysAudio.CheckedChanged += (_, _) =>
        {
            if (_recorder.IsRecording || _isStopping)
                return;
            _cfg.RecordSystemAudio = mSysAudio.Checked;
            _cfg.Save();
            RecordingStateChanged?.Invoke();
        };
        menu.Items.Add(mSysAudio);

        var mAudioDev = new ToolStripMenuItem(Localize("backdrop.menu.outputDevice"));

        // Rebuilds the device submenu from the cached list without touching COM, then starts a
        // background refresh, so a device that was just plugged in appears on the next opening,
        // not this one.
        void RefreshAudioDeviceMenu()
        {
            mAudioDev.Text = Localize("backdrop.menu.outputDevice");
            mAudioDev.Enabled = !_recorder.IsRecording && !_isStopping;
            mAudioDev.DropDownItems.Clear();

            // A null or whitespace device ID in the config means the default output device, which
            // is what this item selects and when it shows as checked.
            var mDefault = new ToolStripMenuItem(Localize("backdrop.menu.outputDeviceDefault"))
            {
                Checked = string.IsNullOrWhiteSpace(_cfg.SystemAudioDeviceId)
            };
            mDefault.Click += (_, _) =>
            {
                _cfg.SystemAudioDeviceId = null;
                _cfg.Save();
            };
            mAudioDev.DropDownItems.Add(mDefault);

            var devices = _cachedAudioDevices;
            if (devices.Count > 0)
                mAudioDev.DropDownItems.Add(new ToolStripSeparator());

            // Device IDs are compared ignoring case when deciding which item is checked.
            foreach (var (deviceId, name) in devices)
            {
                var mi = new ToolStripMenuItem(name)
                {
                    Checked = string.Equals(_cfg.SystemAudioDeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                };
                // Picking a specific device also turns system audio recording on, so the choice
                // takes effect without a separate toggle.
                mi.Click += (_, _) =>
                {
                    _cfg.SystemAudioDeviceId = deviceId;
                    _cfg.RecordSystemAudio = true;
                    _cfg.Save();
                    RecordingStateChanged?.Invoke();
                };
                mAudioDev.DropDownItems.Add(mi);
            }

            RefreshAudioDevicesCacheAsync();
        }

        RefreshAudioDeviceMenu();
        menu.Items.Add(mAudioDev);

        var mRec = new ToolStripMenuItem(Localize("backdrop.menu.toggleRecording"));
        // Async lambda so the menu click can await the start or stop; the await does not block the
        // UI thread.
        mRec.Click += async (_, _) =>
        {
            await ToggleRecordingAsync();
        };
        menu.Items.Add(mRec);

        var mClose = new ToolStripMenuItem(Localize("backdrop.menu.close"));
        mClose.Click += (_, _) => Close();
        menu.Items.Add(mClose);

        // Runs before each display: every caption is re-localized and every check mark and enabled
        // state is re-read from the config and the recorder, so this is the one place the menu
        // catches up with changes made elsewhere.
        menu.Opening += (_, e) =>
        {
            // lockUi disables items that change geometry or capture settings while a recording
            // runs or is stopping.
            var lockUi = _recorder.IsRecording || _isStopping;
            mSettings.Text = Localize("backdrop.menu.settings.hotkey");

            mWmToggle.Text = Localize("backdrop.menu.watermark.show");
            mWmToggle.Checked = _cfg.WatermarkEnabled;

            mPadding.Text = Localize("backdrop.menu.padding");
            mPadding.Enabled = !lockUi;
            foreach (var (item, val) in padItems)
            {
                item.Text = val != 0 ? $"{val}{Localize("backdrop.unit.px")}" : Localize("backdrop.menu.padding.none");
                item.Checked = _cfg.PadLeft == val && _cfg.PadTop == val && _cfg.PadRight == val && _cfg.PadBottom == val;
            }

            mSizePresets.Text = Localize("backdrop.menu.size");
            mSizePresets.Enabled = !lockUi;
            foreach (ToolStripMenuItem sizeItem in mSizePresets.DropDownItems)
                sizeItem.Text = Localize((string)sizeItem.Tag!);
            mRadius.Text = Localize("backdrop.menu.radius");
            mOpacity.Text = Localize("backdrop.menu.opacity");
            mFps.Text = Localize("backdrop.menu.fps");
            mFps.Enabled = !lockUi;

            foreach (ToolStripMenuItem subItem in mFps.DropDownItems)
                subItem.Checked = (int)subItem.Tag! == _cfg.VideoFps;

            mView.Text = Localize("backdrop.menu.visibility");
            foreach (var (item, key, getter) in viewItems)
            {
                item.Text = Localize(key);
                item.Checked = getter();
            }

            mKeys.Text = Localize("backdrop.menu.keymap");
            foreach (var (item, labelKey) in keyHelpItems)
                item.Text = Localize(labelKey);

            mClickThrough.Checked = _clickThrough;
            mClickThrough.Text = Localize("backdrop.menu.clickThrough");
            mCenter.Text = Localize("backdrop.menu.center");
            mReset.Text = Localize("backdrop.menu.resetSize");
            mReset.Enabled = !lockUi;
            mOpenFolder.Text = Localize("backdrop.menu.openFolder");
            mShot.Text = Localize("backdrop.menu.screenshot");
            // Screenshots stay allowed during a recording and are only blocked while the recording
            // is stopping.
            mShot.Enabled = !_isStopping;
            mSysAudio.Text = Localize("backdrop.menu.systemAudio");
            mSysAudio.Checked = _cfg.RecordSystemAudio;
            mSysAudio.Enabled = !lockUi;
            RefreshAudioDeviceMenu();
            // The same item starts or stops recording; only its caption changes with the state.
            mRec.Text = _recorder.IsRecording ? Localize("backdrop.menu.toggleRecording.stop") : Localize("backdrop.menu.toggleRecording");
            mRec.Enabled = !_isStopping;
            mClose.Text = Localize("backdrop.menu.close");
        };

        return menu;
    }

    /// <summary>
    /// Short wrapper so the menu code and other types in the assembly can look up localized text
    /// with one call.
    /// </summary>
    internal static string Localize(string key)
    {
        return LocalizationService.T(key);
    }

    /// <summary>
    /// Both native calls act on the window handle, so they run here and are applied again whenever
    /// the handle is re-created.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // WDA_EXCLUDEFROMCAPTURE: окно невидимо в программах записи/трансляции (др.
        // процессы), но всегда видимо на экране у пользователя.
        SetWindowDisplayAffinity(Handle, WDA_EXCLUDEFROMCAPTURE);
        // Margins of -1 make DWM extend the frame over the whole client area.
        var margins = new MARGINS { cxLeftWidth = -1, cxRightWidth = -1, cyTopHeight = -1, cyBottomHeight = -1 };
        DwmExtendFrameIntoClientArea(Handle, ref margins);
    }

    /// <summary>
    /// The renderer does all drawing; the HUD, preview, recording timer, audio level, click-through
    /// state and drag badge are all passed in each time.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        _renderer.RenderScene(
            e.Graphics, _cfg, ClientSize.Width, ClientSize.Height,
            _previewImg, drawHud: true, previewCropFrame: _previewCropFrame,
            isRecording: _recorder.IsRecording, recordingElapsed: _recorder.Elapsed,
            audioPeakLevel: _recorder.AudioPeakLevel,
            systemAudioChecked: _cfg.RecordSystemAudio,
            clickThrough: _clickThrough,
            interactionBadge: _interactBadge);
    }

    /// <summary>
    /// Hit-tests a client point in priority order: outer window edges that have less than
    /// ResizeBorder of padding, then frame-edge pad handles, then outer edges left over, then move.
    /// Example at 960x600 with PadLeft 0: point (5,300) has onLeft and PadLeft &lt; 11, so it
    /// returns ResizeW at once. With PadLeft 64 the early rules skip that side. If the frame's left
    /// edge is at x 64, |5-64| = 59 &gt; 11, so no pad handle matches and the fallback returns
    /// ResizeW.
    /// </summary>
    private string DetectHitZone(Point clientPt)
    {
        int w = ClientSize.Width;
        int h = ClientSize.Height;

        bool onLeft = clientPt.X <= ResizeBorder;
        bool onRight = clientPt.X >= w - ResizeBorder;
        bool onTop = clientPt.Y <= ResizeBorder;
        bool onBottom = clientPt.Y >= h - ResizeBorder;

        // 1. Внешние диагонали - ресайз окна (приоритет выше резинок)
        if (onLeft && _cfg.PadLeft < ResizeBorder && onTop && _cfg.PadTop < ResizeBorder) return BackdropHotZone.ResizeNW;
        if (onRight && _cfg.PadRight < ResizeBorder && onTop && _cfg.PadTop < ResizeBorder) return BackdropHotZone.ResizeNE;
        if (onLeft && _cfg.PadLeft < ResizeBorder && onBottom && _cfg.PadBottom < ResizeBorder) return BackdropHotZone.ResizeSW;
        if (onRight && _cfg.PadRight < ResizeBorder && onBottom && _cfg.PadBottom < ResizeBorder) return BackdropHotZone.ResizeSE;

        // 2. Внешние края - ресайз окна
        if (onLeft && _cfg.PadLeft < ResizeBorder) return BackdropHotZone.ResizeW;
        if (onRight && _cfg.PadRight < ResizeBorder) return BackdropHotZone.ResizeE;
        if (onTop && _cfg.PadTop < ResizeBorder) return BackdropHotZone.ResizeN;
        if (onBottom && _cfg.PadBottom < ResizeBorder) return BackdropHotZone.ResizeS;

        // 3. Резинки - ресайз поля фрейма
        var frame = _cfg.GetFrameRect(w, h);
        const int grip = ResizeBorder;
        bool nearL = Math.Abs(clientPt.X - frame.Left) <= grip && clientPt.Y >= frame.Top - grip && clientPt.Y <= frame.Bottom + grip;
        bool nearR = Math.Abs(clientPt.X - frame.Right) <= grip && clientPt.Y >= frame.Top - grip && clientPt.Y <= frame.Bottom + grip;
        bool nearT = Math.Abs(clientPt.Y - frame.Top) <= grip && clientPt.X >= frame.Left - grip && clientPt.X <= frame.Right + grip;
        bool nearB = Math.Abs(clientPt.Y - frame.Bottom) <= grip && clientPt.X >= frame.Left - grip && clientPt.X <= frame.Right + grip;

        if (nearL && nearT) return BackdropHotZone.PadHandleNW;
        if (nearR && nearT) return BackdropHotZone.PadHandleNE;
        if (nearL && nearB) return BackdropHotZone.PadHandleSW;
        if (nearR && nearB) return BackdropHotZone.PadHandleSE;
        if (nearL) return BackdropHotZone.PadHandleW;
        if (nearR) return BackdropHotZone.PadHandleE;
        if (nearT) return BackdropHotZone.PadHandleN;
        if (nearB) return BackdropHotZone.PadHandleS;

        // 4. Запасной ресайз окна (когда поля >= ResizeBorder)
        if (onLeft && onTop) return BackdropHotZone.ResizeNW;
        if (onRight && onTop) return BackdropHotZone.ResizeNE;
        if (onLeft && onBottom) return BackdropHotZone.ResizeSW;
        if (onRight && onBottom) return BackdropHotZone.ResizeSE;
        if (onLeft) return BackdropHotZone.ResizeW;
        if (onRight) return BackdropHotZone.ResizeE;
        if (onTop) return BackdropHotZone.ResizeN;
        if (onBottom) return BackdropHotZone.ResizeS;

        return BackdropHotZone.MoveWindow;
    }

    /// <summary>
    /// Corner zones use diagonal arrows and edge zones use straight arrows. Anything else,
    /// including MoveWindow and None, shows the four-way move cursor.
    /// </summary>
    private static Cursor CursorForZone(string zone) => zone switch
    {
        var z when z == BackdropHotZone.ResizeNW || z == BackdropHotZone.PadHandleNW => Cursors.SizeNWSE,
        var z when z == BackdropHotZone.ResizeNE || z == BackdropHotZone.PadHandleNE => Cursors.SizeNESW,
        var z when z == BackdropHotZone.ResizeSW || z == BackdropHotZone.PadHandleSW => Cursors.SizeNESW,
        var z when z == BackdropHotZone.ResizeSE || z == BackdropHotZone.PadHandleSE => Cursors.SizeNWSE,
        var z when z == BackdropHotZone.ResizeW || z == BackdropHotZone.PadHandleW => Cursors.SizeWE,
        var z when z == BackdropHotZone.ResizeE || z == BackdropHotZone.PadHandleE => Cursors.SizeWE,
        var z when z == BackdropHotZone.ResizeN || z == BackdropHotZone.PadHandleN => Cursors.SizeNS,
        var z when z == BackdropHotZone.ResizeS || z == BackdropHotZone.PadHandleS => Cursors.SizeNS,
        _ => Cursors.SizeAll
    };

    /// <summary>
    /// While recording, the recorder is told the screen position of the frame's top-left corner
    /// whenever the window moves, so moving the overlay also moves the captured area.
    /// </summary>
    private void SyncRecorderCaptureLocation()
    {
        if (!_recorder.IsRecording)
            return;
        var fr = _cfg.GetFrameRect(ClientSize.Width, ClientSize.Height);
        var scr = PointToScreen(new Point(fr.X, fr.Y));
        _recorder.UpdateCaptureLocation(scr.X, scr.Y);
    }

    /// <summary>
    /// The position is stored only while the form is visible, has a handle and is in Normal state,
    /// so positions from construction or minimizing are not stored. Saving happens later on
    /// mouse-up, key moves or close.
    /// </summary>
    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        if (Visible && IsHandleCreated && WindowState == FormWindowState.Normal)
        {
            _cfg.WindowLeft = Left;
            _cfg.WindowTop = Top;
        }
        SyncRecorderCaptureLocation();
    }

    /// <summary>
    /// Turns a proposed window location into a final one: optional edge snapping of the frame to
    /// its monitor, then a hard clamp against the virtual screen. Snap example: fr.Left 64, rawLeft
    /// -60 gives frameLeft 4; the monitor starts at 0, |4| &lt;= 9, so rawLeft becomes -64 and the
    /// frame sits exactly on the edge. Holding Alt skips snapping.
    /// </summary>
    private Point ApplyEdgeSnapAndClamp(int rawLeft, int rawTop)
    {
        var fr = _cfg.GetFrameRect(Width, Height);
        var vs = SystemInformation.VirtualScreen;

        int frameLeft = rawLeft + fr.Left;
        int frameTop = rawTop + fr.Top;
        int frameRight = frameLeft + fr.Width;
        int frameBottom = frameTop + fr.Height;

        // EdgeSnap с поиском ближней грани (применяем если не зажат Alt)
        if (_cfg.SnapToScreenEdges && !(ModifierKeys.HasFlag(Keys.Alt)))
        {
            var center = new Point(frameLeft + fr.Width / 2, frameTop + fr.Height / 2);
            // Snapping uses the monitor under the frame's center, so on multi-monitor setups each
            // edge snaps to the screen the frame is mostly on.
            var mon = Screen.FromPoint(center).Bounds;

            if (Math.Abs(frameLeft - mon.Left) <= EdgeSnapThreshold)
                rawLeft = mon.Left - fr.Left;
            else if (Math.Abs(frameRight - mon.Right) <= EdgeSnapThreshold)
                rawLeft = mon.Right - fr.Right;
            if (Math.Abs(frameTop - mon.Top) <= EdgeSnapThreshold)
                rawTop = mon.Top - fr.Top;
            else if (Math.Abs(frameBottom - mon.Bottom) <= EdgeSnapThreshold)
                rawTop = mon.Bottom - fr.Bottom;
        }

        // Жесткий Clamp по виртуальным экранам (hard-constraint) - нельзя выйти за все экраны
        int leftLimit = vs.Left - fr.Left - Math.Max(0, fr.Width - 48);
        int rightLimit = vs.Right - fr.Left - 48;
        int topLimit = vs.Top - fr.Top - Math.Max(0, fr.Height - 48);
        int bottomLimit = vs.Bottom - fr.Top - 48;

        // Math.Max guards the case where the limits cross, e.g. a frame narrower than 48 px,
        // because Math.Clamp throws when min is greater than max.
        int finalLeft = Math.Clamp(rawLeft, leftLimit, Math.Max(leftLimit, rightLimit));
        int finalTop = Math.Clamp(rawTop, topLimit, Math.Max(topLimit, bottomLimit));

        return new Point(finalLeft, finalTop);
    }

    /// <summary>
    /// Re-runs the snap and clamp on the current location after a size change.
    /// </summary>
    private void ClampPositionSoFrameVisible()
    {
        Location = ApplyEdgeSnapAndClamp(Left, Top);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        // With no drag active, only the cursor shape is updated. During recording every point
        // counts as MoveWindow, so only moving is possible.
        if (_dragZone == BackdropHotZone.None)
        {
            var z = _recorder.IsRecording ? BackdropHotZone.MoveWindow : DetectHitZone(e.Location);
            if (z != _lastHoverZone)
            {
                _lastHoverZone = z;
                Cursor = CursorForZone(z);
            }
            return;
        }

        // Screen coordinates are used because the window itself moves during a drag, which would
        // shift client coordinates under the cursor.
        var cur = Control.MousePosition;
        int dx = cur.X - _dragStartScreen.X;
        int dy = cur.Y - _dragStartScreen.Y;

        if (_dragZone == BackdropHotZone.MoveWindow)
        {
            // The delta is added to the mouse-down bounds, not the current ones, so snapping and
            // clamping never build up error over many moves.
            var finalLoc = ApplyEdgeSnapAndClamp(_dragStartBounds.X + dx, _dragStartBounds.Y + dy);
            Location = finalLoc;
            var fr = _cfg.GetFrameRect(ClientSize.Width, ClientSize.Height);
            _interactBadge = $"{LocalizationService.T("backdrop.badge.window")} X:{finalLoc.X + fr.Left} Y:{finalLoc.Y + fr.Top} " +
                             $"{LocalizationService.T("backdrop.badge.frameShort")}:{fr.Width}{LocalizationService.T("backdrop.unit.px")}" +
                             $"{LocalizationService.T("backdrop.badge.frameHeightPolitBreak")}{fr.Height}";
            Invalidate();
            return;
        }

        // Pad and window resizing are refused while recording; only the move branch above stays
        // active.
        if (_recorder.IsRecording)
            return;

        // Pad handle drag: the zone string is tested for the letters L, R, T and B to decide which
        // pads follow the cursor. A left or top pad grows with positive dx or dy, a right or
        // bottom pad shrinks.
        if (_dragZone.StartsWith(BackdropHotZone.PadHandlePrefix, StringComparison.Ordinal))
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            int minGap = 32;

            if (_dragZone.Contains('L'))
            {
                // The pad is limited so at least minGap (32 px) of frame remains, and values of 5
                // or below snap to 0. Example with w 960 and PadRight 64: PadLeft can reach at
                // most 960-64-32 = 864, and a result of 4 becomes 0.
                int nextPl = Math.Max(0, Math.Min(w - _cfg.PadRight - minGap, _dragStartPadLeft + dx));
                _cfg.PadLeft = nextPl <= 5 ? 0 : nextPl;
            }
            if (_dragZone.Contains('R'))
            {
                int nextPr = Math.Max(0, Math.Min(w - _cfg.PadLeft - minGap, _dragStartPadRight - dx));
                _cfg.PadRight = nextPr <= 5 ? 0 : nextPr;
            }
            if (_dragZone.Contains('T'))
            {
                int nextPt = Math.Max(0, Math.Min(h - _cfg.PadBottom - minGap, _dragStartPadTop + dy));
                _cfg.PadTop = nextPt <= 5 ? 0 : nextPt;
            }
            if (_dragZone.Contains('B'))
            {
                int nextPb = Math.Max(0, Math.Min(h - _cfg.PadTop - minGap, _dragStartPadBottom - dy));
                _cfg.PadBottom = nextPb <= 5 ? 0 : nextPb;
            }

            var fr = _cfg.GetFrameRect(w, h);
            _interactBadge = $"{fr.Width}{LocalizationService.T("backdrop.unit.px")}" +
                             $"{LocalizationService.T("backdrop.badge.frameHeightPolitBreak")}{fr.Height} {LocalizationService.T("backdrop.badge.padding")}: " +
                             $"L={_cfg.PadLeft} T={_cfg.PadTop} R={_cfg.PadRight} B={_cfg.PadBottom}";
            Invalidate();
            return;
        }

        // ==========================================
        // ЕДИНАЯ МАТЕМАТИКА РЕСАЙЗА ВНЕШНЕГО ОКНА
        // ==========================================
        int nx = _dragStartBounds.X;
        int ny = _dragStartBounds.Y;
        int nw = _dragStartBounds.Width;
        int nh = _dragStartBounds.Height;

        // Горизонталь:
        if (_dragZone.Contains('L')) { nx += dx; nw -= dx; }
        if (_dragZone.Contains('R')) { nw += dx; }

        // Вертикаль:
        if (_dragZone.Contains('T')) { ny += dy; nh -= dy; }
        if (_dragZone.Contains('B')) { nh += dy; }

        // Clamping (чтобы не выворачивалось и не уходило в минус)
        int minW = 64, minH = 64;
        if (nw < minW)
        {
            if (_dragZone.Contains('L')) nx -= (minW - nw);
            nw = minW;
        }
        if (nh < minH)
        {
            if (_dragZone.Contains('T')) ny -= (minH - nh);
            nh = minH;
        }

        // Window size is capped at 4000 px per side, the same upper bound used for Ctrl+arrow
        // resizing.
        nw = Math.Min(4000, nw);
        nh = Math.Min(4000, nh);

        // Делаем padding адаптивным при ресайзе (сохраняем относительные пропорции padding)
        int maxPadX = Math.Max(0, nw - 32);
        int oldPadX = _dragStartPadLeft + _dragStartPadRight;
        if (oldPadX > maxPadX && oldPadX > 0)
        {
            double ratioX = (double)maxPadX / oldPadX;
            _cfg.PadLeft = (int)Math.Floor(_dragStartPadLeft * ratioX);
            _cfg.PadRight = Math.Max(0, maxPadX - _cfg.PadLeft);
        }
        else
        {
            _cfg.PadLeft = _dragStartPadLeft;
            _cfg.PadRight = _dragStartPadRight;
        }

        int maxPadY = Math.Max(0, nh - 32);
        int oldPadY = _dragStartPadTop + _dragStartPadBottom;
        if (oldPadY > maxPadY && oldPadY > 0)
        {
            double ratioY = (double)maxPadY / oldPadY;
            _cfg.PadTop = (int)Math.Floor(_dragStartPadTop * ratioY);
            _cfg.PadBottom = Math.Max(0, maxPadY - _cfg.PadTop);
        }
        else
        {
            _cfg.PadTop = _dragStartPadTop;
            _cfg.PadBottom = _dragStartPadBottom;
        }

        // The config size is updated with every move so GetFrameRect and later saves see the new
        // size before mouse-up.
        _cfg.WsWidth = nw;
        _cfg.WsHeight = nh;

        Bounds = new Rectangle(nx, ny, nw, nh);

        var currentFr = _cfg.GetFrameRect(nw, nh);
        _interactBadge = $"{currentFr.Width}{LocalizationService.T("backdrop.unit.px")}" +
                         $"{LocalizationService.T("backdrop.badge.frameHeightPolitBreak")}{currentFr.Height} {LocalizationService.T("backdrop.badge.window")}: {nw}{LocalizationService.T("backdrop.unit.px")}" +
                         $"{LocalizationService.T("backdrop.badge.frameHeightPolitBreak")}{nh}" +
                         $"{LocalizationService.T("backdrop.unit.px")}";
        Invalidate();
    }

    /// <summary>
    /// Restores the fixed 960x600 window with 64 px padding on all sides, then centers and saves.
    /// It is refused while recording or stopping.
    /// </summary>
    private void ResetDimensionsToDefault()
    {
        if (_recorder.IsRecording || _isStopping)
            return;
        _cfg.WsWidth = 960;
        _cfg.WsHeight = 600;
        _cfg.PadLeft = _cfg.PadTop = _cfg.PadRight = _cfg.PadBottom = 64;
        _cfg.NormalizeDimensions();
        Size = new Size(_cfg.WsWidth, _cfg.WsHeight);
        CenterOnScreen();
        _cfg.Save();
        Invalidate();
        GeometryChanged?.Invoke();
    }

    /// <summary>
    /// Shift+right click is handled on mouse-down in the client area as a shortcut for the reset.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);

        if (e.Button == MouseButtons.Right && ModifierKeys.HasFlag(Keys.Shift))
        {
            ResetDimensionsToDefault();
            return;
        }

        if (e.Button != MouseButtons.Left)
            return;

        // Snapshot of everything the drag math needs. During recording the zone is forced to
        // MoveWindow so a press on an edge cannot start a resize.
        _dragZone = _recorder.IsRecording ? BackdropHotZone.MoveWindow : DetectHitZone(e.Location);
        _dragStartScreen = Control.MousePosition;
        _dragStartBounds = Bounds;
        _dragStartPadLeft = _cfg.PadLeft;
        _dragStartPadTop = _cfg.PadTop;
        _dragStartPadRight = _cfg.PadRight;
        _dragStartPadBottom = _cfg.PadBottom;
        // Mouse capture keeps mouse-move and mouse-up events coming to the form when the cursor
        // leaves the window during a fast drag.
        Capture = true;
    }

    protected override void WndProc(ref Message m)
    {
        // Hit testing is overridden so the borderless form handles all dragging itself: the whole
        // window reports HTCLIENT, except the inset frame in click-through mode.
        if (m.Msg == WM_NCHITTEST)
        {
            // Сначала стандартный хит-тест
            base.WndProc(ref m);

            // Если включен click-through, нажатия внутри рамки проходят насквозь
            if (_clickThrough)
            {
                // lParam packs screen X in the low word and Y in the high word. The short casts
                // keep negative coordinates on monitors left of or above the primary one.
                int lParam = m.LParam.ToInt32();
                int x = (short)(lParam & 0xFFFF);
                int y = (short)((lParam >> 16) & 0xFFFF);
                var clientPt = PointToClient(new Point(x, y));

                var fr = _cfg.GetFrameRect(ClientSize.Width, ClientSize.Height);
                // Inset рамки внутрь на ResizeBorder, чтобы клики и драги по самой рамке всегда работали
                var innerRect = Rectangle.Inflate(fr, -ResizeBorder, -ResizeBorder);

                if (innerRect.Width > 0 && innerRect.Height > 0 && innerRect.Contains(clientPt))
                {
                    m.Result = (IntPtr)HTTRANSPARENT;
                    return;
                }
            }

            // Заставляем Windows классифицировать все клики по форме как клиентскую область (HTCLIENT),
            // чтобы стандартное ресайз-окно рамки Windows не перехватывало левый клик мыши
            m.Result = (IntPtr)HTCLIENT;
            return;
        }

        // A non-client right-button release is handled here: Shift resets the layout and the menu
        // is not shown; otherwise the menu opens at the screen point from lParam.
        if (m.Msg == WM_NCRBUTTONUP)
        {
            // Shift + ПКМ — сброс размеров до первого запуска (важно перехватить до контекстного меню)
            if (ModifierKeys.HasFlag(Keys.Shift))
            {
                ResetDimensionsToDefault();
                return;
            }

            int lParam = m.LParam.ToInt32();
            int x = (short)(lParam & 0xFFFF);
            int y = (short)((lParam >> 16) & 0xFFFF);
            ContextMenuStrip?.Show(new Point(x, y));
            return;
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Ensures the save folder exists, then opens it through the shell. Any failure is ignored
    /// because this is only a convenience action.
    /// </summary>
    private static void OpenSavesFolderInExplorer()
    {
        try
        {
            var path = MediaStorageRouter.BaseDirectory;
            MediaStorageRouter.EnsureWritableDirectory(path);
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch
        {
            /* ignored */
        }
    }

    /// <summary>
    /// Changes the state first, then rebuilds the window region and the title from it, then
    /// repaints to show the new mode.
    /// </summary>
    private void ToggleClickThrough()
    {
        _clickThrough = !_clickThrough;
        UpdateClickThroughRegion();
        UpdateWindowTitle();
        Invalidate();
    }

    // HTTRANSPARENT hands a click on only to windows of this thread, so with click-through on the
    // inner frame is cut out of the window region: clicks there reach any program below, while the
    // border band stays the form's for dragging, the menu and focus.
    private void UpdateClickThroughRegion()
    {
        // Setting Region back to null when click-through is off or the inset frame is empty
        // restores the full window shape.
        var innerRect = Rectangle.Inflate(_cfg.GetFrameRect(ClientSize.Width, ClientSize.Height), -ResizeBorder, -ResizeBorder);
        Region? region = null;
        if (_clickThrough && innerRect.Width > 0 && innerRect.Height > 0)
        {
            region = new Region(ClientRectangle);
            region.Exclude(innerRect);
        }
        Region = region;
    }

    /// <summary>
    /// Ends a drag: releases capture, clears the badge, and writes position and geometry to disk
    /// once, not on every mouse move.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left && _dragZone != BackdropHotZone.None)
        {
            _dragZone = BackdropHotZone.None;
            _interactBadge = null;
            Capture = false;
            // Сохраняем финальную позицию только при нормальном состоянии и только один раз (без write-per-pixel при драге)
            if (WindowState == FormWindowState.Normal)
            {
                _cfg.WindowLeft = Left;
                _cfg.WindowTop = Top;
            }
            _cfg.NormalizeDimensions();
            _cfg.Save();
            Invalidate();
            GeometryChanged?.Invoke();
        }
    }

    /// <summary>
    /// async void because it is an event override; the R key awaits ToggleRecordingAsync. S or
    /// Ctrl+C screenshot, R records, T toggles click-through, Home centers, Escape closes unless a
    /// stop is in progress.
    /// </summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if ((e.KeyCode == Keys.S && !e.Control && !e.Alt) || (e.KeyCode == Keys.C && e.Control && !e.Alt))
        {
            e.SuppressKeyPress = true;
            CaptureVisiblePng();
            return;
        }

        if ((e.KeyCode == Keys.R) && !e.Control && !e.Alt)
        {
            e.SuppressKeyPress = true;
            await ToggleRecordingAsync();
            return;
        }
        if (e.KeyCode == Keys.T && !e.Control && !e.Alt)
        {
            e.SuppressKeyPress = true;
            ToggleClickThrough();
            return;
        }
        if (e.KeyCode == Keys.Home)
        {
            e.SuppressKeyPress = true;
            CenterOnScreen();
            return;
        }
        if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            if (!_isStopping)
                Close();
            return;
        }

        // Arrow-key editing of geometry is ignored while recording; the action keys above still
        // work.
        if (_recorder.IsRecording)
            return;

        // Each arrow gives a step of 1 px, or 10 px with Shift; other keys exit here without
        // suppressing the key press.
        int stepX = e.KeyCode == Keys.Left ? -1 : e.KeyCode == Keys.Right ? 1 : 0;
        int stepY = e.KeyCode == Keys.Up ? -1 : e.KeyCode == Keys.Down ? 1 : 0;
        if (stepX == 0 && stepY == 0)
            return;

        e.SuppressKeyPress = true;
        int mul = e.Shift ? 10 : 1;
        stepX *= mul;
        stepY *= mul;

        // Alt+Left adds one to the right pad (stepX -1 is subtracted) and Alt+Up adds one to the
        // bottom pad. The same 32 px minimum frame limit as the pad drag applies.
        if (e.Alt)
        {
            // Alt+Стрелки меняют правое и нижнее поле
            int minGap = 32;
            _cfg.PadRight = Math.Max(0, Math.Min(ClientSize.Width - _cfg.PadLeft - minGap, _cfg.PadRight - stepX));
            _cfg.PadBottom = Math.Max(0, Math.Min(ClientSize.Height - _cfg.PadTop - minGap, _cfg.PadBottom - stepY));
            _cfg.NormalizeDimensions();
            _cfg.Save();
            Invalidate();
            GeometryChanged?.Invoke();
        }
        else if (e.Control)
        {
            int nw = Math.Clamp(Width + stepX, 64, 4000);
            int nh = Math.Clamp(Height + stepY, 64, 4000);
            _cfg.WsWidth = nw;
            _cfg.WsHeight = nh;
            _cfg.NormalizeDimensions();
            Size = new Size(_cfg.WsWidth, _cfg.WsHeight);
            _cfg.Save();
            Invalidate();
            GeometryChanged?.Invoke();
        }
        else
        {
            // Plain arrows move the window with the same 48 px visibility limits as
            // ApplyEdgeSnapAndClamp, but with no edge snapping.
            var fr = _cfg.GetFrameRect(Width, Height);
            var vs = SystemInformation.VirtualScreen;
            int leftLimit = vs.Left - fr.Left - Math.Max(0, fr.Width - 48);
            int rightLimit = vs.Right - fr.Left - 48;
            int topLimit = vs.Top - fr.Top - Math.Max(0, fr.Height - 48);
            int bottomLimit = vs.Bottom - fr.Top - 48;
            Location = new Point(
                Math.Clamp(Left + stepX, leftLimit, Math.Max(leftLimit, rightLimit)),
                Math.Clamp(Top + stepY, topLimit, Math.Max(topLimit, bottomLimit)));
            _cfg.WindowLeft = Left;
            _cfg.WindowTop = Top;
            _cfg.Save();
        }
    }

    /// <summary>
    /// Grabs the frame's on-screen pixels, shows them as a frozen preview, and saves a PNG with the
    /// padding rendered around them; the PNG is also put on the clipboard if possible.
    /// </summary>
    public void CaptureVisiblePng()
    {
        try
        {
            var fr = _cfg.GetFrameRect(ClientSize.Width, ClientSize.Height);
            var origin = PointToScreen(new Point(fr.X, fr.Y));
            var capSource = new Rectangle(origin.X, origin.Y, fr.Width, fr.Height);
            // The frame is cut down to the virtual screen. Fewer than 4 px left in either
            // direction is reported as an empty capture.
            var cap = Rectangle.Intersect(capSource, SystemInformation.VirtualScreen);
            if (cap.Width < 4 || cap.Height < 4)
            {
                ErrorOccurred?.Invoke(LocalizationService.T("backdrop.error.captureEmpty"));
                return;
            }

            var fragmentBmp = new Bitmap(cap.Width, cap.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(fragmentBmp))
            {
                g.CopyFromScreen(cap.Location, Point.Empty, cap.Size, CopyPixelOperation.SourceCopy);
            }

            // The old preview is disposed before the new bitmap takes its place, and the form
            // keeps ownership of fragmentBmp until the next ClearPreview.
            ClearPreview();
            _previewImg = fragmentBmp;
            // If the frame reached past the top-left of the virtual screen, the preview is shifted
            // by the cut-off amount. Example: frame at screen x -100 with the virtual screen
            // starting at 0 gives cap.X 0 and offsetX 100.
            int offsetX = Math.Max(0, cap.X - capSource.X);
            int offsetY = Math.Max(0, cap.Y - capSource.Y);
            _previewCropFrame = new Rectangle(fr.X + offsetX, fr.Y + offsetY, cap.Width, cap.Height);
            Invalidate();

            // Output size is the captured size plus the padding. Example: an 800x500 capture with
            // 64 px pads gives a 928x628 image, with the capture drawn at (64,64).
            int outW = cap.Width + _cfg.PadLeft + _cfg.PadRight;
            int outH = cap.Height + _cfg.PadTop + _cfg.PadBottom;
            var innerRect = new Rectangle(_cfg.PadLeft, _cfg.PadTop, cap.Width, cap.Height);

            var folder = _cfg.ResolveImageDirectory();
            Directory.CreateDirectory(folder);
            // The file name contains the output size and a local timestamp to the second.
            var file = Path.Combine(folder,
                $"{LocalizationService.T("backdrop.capture.file.shot")}{outW}{LocalizationService.T("backdrop.unit.multiply")}{outH}{LocalizationService.T("backdrop.capture.file.timestampBreak")}{DateTime.Now:yyyyMMdd_HHmmss}.png");

            using var outBmp = new Bitmap(outW, outH, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(outBmp))
            {
                // HUD elements, the recording state and the badge are switched off so the exported
                // image holds only the scene.
                _renderer.RenderScene(g, _cfg, outW, outH, fragmentBmp, drawHud: false,
                    previewCropFrame: innerRect,
                    isRecording: false, recordingElapsed: default, audioPeakLevel: 0, systemAudioChecked: false, clickThrough: false,
                    interactionBadge: null);
                outBmp.Save(file, ImageFormat.Png);

                try
                {
                    // A clipboard failure, for example when another process holds the clipboard,
                    // is ignored because the file is already saved.
                    System.Windows.Forms.Clipboard.SetImage(outBmp);
                }
                catch { }
            }

            // Stop then Start restarts the 1200 ms countdown, so quick repeated shots each keep
            // their preview for the full time.
            _previewResetTimer.Stop();
            _previewResetTimer.Start();
            FileCaptured?.Invoke(file);
        }
        catch (Exception ex)
        {
            UpdateHelper.LogMessage("backdrop.log.screenshotError", "backdrop.log.failBreak" + ex.Message);
            ErrorOccurred?.Invoke(LocalizationService.T("backdrop.error.screenshotGeneric"));
        }
    }

    /// <summary>
    /// Starts or stops recording depending on the recorder state. The _isStopping flag makes a
    /// press during a stop do nothing.
    /// </summary>
    public async Task ToggleRecordingAsync()
    {
        if (_isStopping) return;

        if (_recorder.IsRecording)
        {
            // RecordingStateChanged is raised before the await so listeners can show the stopping
            // state, and again in finally once the stop is done.
            _isStopping = true;
            RecordingStateChanged?.Invoke();

            try
            {
                _recUiTimer.Stop();
                string file = await _recorder.StopAsync();
                if (!IsDisposed) Invalidate();

                // A stop counts as successful only if the returned path exists and the file is
                // larger than 1024 bytes; anything smaller is reported as an empty recording.
                if (!string.IsNullOrWhiteSpace(file) && File.Exists(file) && new FileInfo(file).Length > 1024)
                    FileCaptured?.Invoke(file);
                else
                    ErrorOccurred?.Invoke(LocalizationService.T("backdrop.error.recordEmpty"));
            }
            catch (Exception ex)
            {
                UpdateHelper.LogMessage("backdrop.log.videoError", "backdrop.log.videoError.detail" + ex.Message);
                ErrorOccurred?.Invoke(LocalizationService.T("backdrop.error.recordEmpty"));
            }
            finally
            {
                _isStopping = false;
                RecordingStateChanged?.Invoke();
            }
            return;
        }

        // Start path: the capture rectangle is the frame in screen coordinates cut down to the
        // virtual screen, and a recording needs at least 16 px in each direction.
        ClearPreview();
        var fr = _cfg.GetFrameRect(ClientSize.Width, ClientSize.Height);
        var scr = PointToScreen(new Point(fr.X, fr.Y));
        var wanted = new Rectangle(scr.X, scr.Y, fr.Width, fr.Height);
        var capture = Rectangle.Intersect(wanted, SystemInformation.VirtualScreen);
        if (capture.Width < 16 || capture.Height < 16)
        {
            ErrorOccurred?.Invoke(LocalizationService.T("backdrop.error.captureEmpty"));
            return;
        }

        // Output frames are the capture size plus padding, with the capture placed at the pad
        // offset. Example: 800x450 with 64 px pads gives 928x578 output.
        int outW = capture.Width + _cfg.PadLeft + _cfg.PadRight;
        int outH = capture.Height + _cfg.PadTop + _cfg.PadBottom;
        var innerRendRect = new Rectangle(_cfg.PadLeft, _cfg.PadTop, capture.Width, capture.Height);

        try
        {
            var outputPath = await _recorder.StartAsync(_cfg, _renderer, capture, outW, outH, innerRendRect);
            // A blank path or a recorder that is not recording after StartAsync counts as a failed
            // start; the recorder's own LastError is shown when it has one.
            if (string.IsNullOrWhiteSpace(outputPath) || !_recorder.IsRecording)
            {
                ErrorOccurred?.Invoke(_recorder.LastError ?? LocalizationService.T("backdrop.error.captureEmpty"));
                RecordingStateChanged?.Invoke();
                return;
            }

            // The repaint timer runs only during recording and is stopped as the first step of a
            // stop.
            _recUiTimer.Start();
            RecordingStateChanged?.Invoke();
            Invalidate();
        }
        catch (Exception ex)
        {
            UpdateHelper.LogMessage("backdrop.log.videoError", "backdrop.log.videoError.detail" + ex.Message);
            ErrorOccurred?.Invoke(string.IsNullOrWhiteSpace(ex.Message) ? LocalizationService.T("backdrop.error.startFail") : ex.Message);
            RecordingStateChanged?.Invoke();
        }
    }

    /// <summary>
    /// The stored position is used only if the frame at that position overlaps one screen by at
    /// least 48x48 px; otherwise, for example after a monitor is removed, the window is centered.
    /// </summary>
    private void RestoreOrCenterLocation()
    {
        if (_cfg.WindowLeft.HasValue && _cfg.WindowTop.HasValue)
        {
            // Проверяем, что хотя бы часть окна находится в пределах видимых экранов
            var fr = _cfg.GetFrameRect(Width, Height);
            var testRect = new Rectangle(_cfg.WindowLeft.Value + fr.Left, _cfg.WindowTop.Value + fr.Top, fr.Width, fr.Height);
            bool visible = false;
            foreach (var scr in Screen.AllScreens)
            {
                var intersect = Rectangle.Intersect(testRect, scr.Bounds);
                // Требуем минимальный захват хотя бы с одного монитора
                if (intersect.Width >= 48 && intersect.Height >= 48)
                {
                    visible = true;
                    break;
                }
            }

            if (visible)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(_cfg.WindowLeft.Value, _cfg.WindowTop.Value);
                return;
            }
        }

        CenterOnScreen();
    }

    /// <summary>
    /// Centers on the working area of the form's current screen and saves the position. Example: a
    /// 1920x1040 area with a 960 px wide window gives ox = 480. A window larger than the area is
    /// placed at the area's top-left because of Math.Max(0, …).
    /// </summary>
    public void CenterOnScreen()
    {
        var area = Screen.FromControl(this).WorkingArea;
        int ox = area.X + Math.Max(0, (area.Width - Width) / 2);
        int oy = area.Y + Math.Max(0, (area.Height - Height) / 2);
        Location = new Point(ox, oy);
        _cfg.WindowLeft = ox;
        _cfg.WindowTop = oy;
        _cfg.Save();
        Invalidate();
    }

    /// <summary>
    /// Safe to call with no preview; the repaint is skipped once the form is disposed, since the
    /// timer and close path can reach here late.
    /// </summary>
    private void ClearPreview()
    {
        _previewImg?.Dispose();
        _previewImg = null;
        _previewCropFrame = null;
        if (!IsDisposed) Invalidate();
    }

    /// <summary>
    /// Deferred close: stops the recording if needed, then polls every 50 ms until no stop is
    /// running, so it also waits for a stop started elsewhere. Close is then posted to the form's
    /// thread and succeeds because recording is over.
    /// </summary>
    private async Task StopRecordingAndCloseAsync()
    {
        try
        {
            if (_recorder.IsRecording && !_isStopping)
                await ToggleRecordingAsync();
            while (_isStopping)
                await Task.Delay(50);
        }
        catch { }
        finally
        {
            // Reset in finally so a later close attempt can start a new deferred close even if the
            // stop threw.
            _closePendingAfterStop = false;
            if (!IsDisposed)
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed) Close();
                }));
        }
    }

    /// <summary>
    /// A user close while recording or stopping is cancelled and turned into the deferred
    /// stop-and-close. Other close reasons fall through to the synchronous cleanup below.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if ((_recorder.IsRecording || _isStopping) &&
            e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            if (!_closePendingAfterStop)
            {
                _closePendingAfterStop = true;
                _ = StopRecordingAndCloseAsync();
            }
            return;
        }

        // The static LanguageChanged event is unsubscribed first so the service stops calling into
        // a closing form.
        LocalizationService.LanguageChanged -= OnLanguageChanged;
        try
        {
            // Закрываем окно настроек корректно, ставим NULL.
            var sw = _settingsWindow;
            _settingsWindow = null;
            if (sw != null)
            {
                // The settings window belongs to the WPF dispatcher, so it is closed there. The
                // field is cleared first so its Closed handler and any late callbacks find null.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { sw.Close(); } catch { /* ignored */ }
                }));
            }
        }
        catch { /* ignored */ }

        if (WindowState == FormWindowState.Normal)
        {
            _cfg.WindowLeft = Left;
            _cfg.WindowTop = Top;
        }
        _cfg.Save();
        _previewResetTimer.Stop();
        _recUiTimer.Stop();
        // Reached only when the close reason is not UserClosing; the recording is stopped
        // synchronously here because the form is going away.
        if (_recorder.IsRecording)
        {
            try
            {
                _recorder.StopAsync().GetAwaiter().GetResult();
            }
            catch { /* ignored */ }
        }
        // Preview and renderer are released last, after the recorder that uses the renderer has
        // been stopped.
        ClearPreview();
        _renderer.Dispose();
        base.OnFormClosing(e);
    }
}
