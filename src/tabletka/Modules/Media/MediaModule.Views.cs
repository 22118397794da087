/*
 * Builds the media island's two visual trees in code: a compact line of small visualizer bars
 * beside a clipped, translatable track label, and an expanded card. The card is a grid of album
 * art and details, then a seek row and a controls row, with a volume column that spans all three
 * rows. After building both trees, the constructor subscribes to fullscreen, pill-expansion,
 * overlay-visibility and language events, and each resyncs the visualizer timer and rendering. The
 * helper methods write their controls into fields that the rest of the partial class reads, so
 * build order matters: `BuildActionButtons` and `BuildLyricsPanel` must run before
 * `_languageHandler` is first invoked, because it writes to their buttons and lines.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using tabletka.Core;
using tabletka.Models;
using tabletka.Modules.Downloader;
using tabletka.Services;

namespace tabletka.Modules.Media;

public partial class MediaModule : IIslandModule, IDisposable
{
    /// <summary>
    /// These are WPF path-markup geometry strings handed to `CreateVectorMediaButton`. The
    /// play/pause button starts with `PlayIconPathData`, and its `Path` is kept in `_playPausePath`
    /// so its data can be swapped later.
    /// </summary>
    private const string PlayIconPathData = "M 0,0 L 12,7 L 0,14 Z";
    private const string PauseIconPathData = "M 0,0 H 4 V 14 H 0 Z M 8,0 H 12 V 14 H 8 Z";
    private const string PreviousIconPathData = "M 0,0 H 2 V 14 H 0 Z M 12,0 L 3,7 L 12,14 Z";
    private const string NextIconPathData = "M 0,0 L 9,7 L 0,14 Z M 10,0 H 12 V 14 H 10 Z";

    /// <summary>
    /// Builds the compact line (visualizer bars and the scrolling track text) and the expanded
    /// card (album art, title and artist or lyrics, visualizer and its gain, seek bar, transport,
    /// lyrics and download buttons, and the volume column), wires the controls and starts the
    /// media session manager, so track changes are seen while another tab is active.
    /// </summary>
    public MediaModule(OverlayWindow overlay, DownloaderModule downloader)
    {
        // `_overlay` is used later for its visibility changes and as the dispatcher the language
        // handler posts back to.
        _overlay = overlay;
        _downloader = downloader;

        // --- Compact View ---
        _compactVizPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // Each bar starts at 3 by 3 with the cached idle brush and is kept in `_compactVizBars`,
        // so later code can change heights and fills by index.
        for (int i = 0; i < CompactVizBarCount; i++)
        {
            var bar = new Rectangle { Width = 3, Height = 3, RadiusX = 1.5, RadiusY = 1.5, Margin = new Thickness(1, 0, 1, 0), VerticalAlignment = VerticalAlignment.Center, Fill = _cachedCompactIdleBrush };
            _compactVizBars.Add(bar);
            _compactVizPanel.Children.Add(bar);
        }
        _compactMarqueeTransform = new TranslateTransform();
        // The default label is kept in its own field as well as shown, so the compact line has a
        // text to show when no track is known.
        _standardCompactTrackText = Loc.Music;
        _compactText = new TextBlock
        {
            Text = _standardCompactTrackText,
            Foreground = ThemeBrushes.TextPrimary,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            RenderTransform = _compactMarqueeTransform
        };
        // The text sits on a canvas, which never clips or trims it, so the translate can scroll
        // the whole line; the grid around it clips to the visible width.
        var compactTextCanvas = new Canvas { Height = 17 };
        compactTextCanvas.Children.Add(_compactText);
        // Re-running `UpdateCompactMarquee` on every size change recomputes the scroll against the
        // width actually visible.
        _compactMarqueeHost = new Grid { ClipToBounds = true, Height = 17, VerticalAlignment = VerticalAlignment.Center };
        _compactMarqueeHost.Children.Add(compactTextCanvas);
        _compactMarqueeHost.SizeChanged += (_, _) => UpdateCompactMarquee();
        // With the fixed width of 214, the Auto column takes the bar panel's natural width and the
        // star column gives the marquee host whatever is left.
        var compactRoot = new Grid { Width = 214, VerticalAlignment = VerticalAlignment.Center };
        compactRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        compactRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The bar panel stays in the default column 0, so only the host needs a column set.
        Grid.SetColumn(_compactMarqueeHost, 1);
        compactRoot.Children.Add(_compactVizPanel);
        compactRoot.Children.Add(_compactMarqueeHost);
        CompactView = compactRoot;

        // --- Expanded View: album art ---
        _albumArtImage = new Image { Stretch = Stretch.UniformToFill, Clip = new RectangleGeometry(new Rect(0, 0, 84, 84), 12, 12) };
        var artHost = new Grid { Width = 84, Height = 84, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 10, 0) };
        artHost.Children.Add(new Border { Background = ThemeBrushes.ChipBackground, CornerRadius = new CornerRadius(12) });
        artHost.Children.Add(new TextBlock { Text = "♪", FontSize = 28, Foreground = ThemeBrushes.TextMuted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        artHost.Children.Add(_albumArtImage);

        // --- Title, artist and source ---
        _titleMarqueeTransform = new TranslateTransform();
        // The same transform instance is passed to `CreateMarqueeCanvas`, so the hover pause acts
        // on exactly the transform that scrolls this text.
        _trackTitleText = CreateSelectableText(14, FontWeights.Bold, ThemeBrushes.TextPrimary);
        _trackTitleText.RenderTransform = _titleMarqueeTransform;
        _titleMarqueeCanvas = CreateMarqueeCanvas(_trackTitleText, _titleMarqueeTransform, 22);
        _artistMarqueeTransform = new TranslateTransform();
        _trackArtistText = CreateSelectableText(11.5, FontWeights.Normal, ThemeBrushes.SecondaryText);
        _trackArtistText.RenderTransform = _artistMarqueeTransform;
        _artistMarqueeCanvas = CreateMarqueeCanvas(_trackArtistText, _artistMarqueeTransform, 18);
        // The source badge does not scroll; it is a plain block that cuts long text with an
        // ellipsis.
        _sourceBadgeText = new TextBlock { FontSize = 9.5, Foreground = ThemeBrushes.TextTertiary, Margin = new Thickness(2, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        _trackInfoPanel = new StackPanel();
        _trackInfoPanel.Children.Add(_titleMarqueeCanvas);
        _trackInfoPanel.Children.Add(_artistMarqueeCanvas);
        _trackInfoPanel.Children.Add(_sourceBadgeText);

        // --- Visualizer gain (takes the place of the track info while open) ---
        var gainLabel = new TextBlock { FontSize = 10.5, Foreground = ThemeBrushes.TextTertiary, VerticalAlignment = VerticalAlignment.Center };
        _gainValueText = new TextBlock { FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = ThemeBrushes.TextPrimary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
        var gainCloseBtn = ThemeBrushes.Btn("✕", new Thickness(6, 1, 6, 1), 10);
        gainCloseBtn.Click += (_, _) => ToggleGainSlider();
        // Children docked Right stack inward from the right edge in insertion order, so the close
        // button sits at the far right and the value text next to it. The label, added last, fills
        // the remaining space, because `LastChildFill` is left at its default of true.
        var gainHeader = new DockPanel();
        DockPanel.SetDock(gainCloseBtn, Dock.Right);
        DockPanel.SetDock(_gainValueText, Dock.Right);
        gainHeader.Children.Add(gainCloseBtn);
        gainHeader.Children.Add(_gainValueText);
        gainHeader.Children.Add(gainLabel);
        // The fill starts at zero width; `UpdateGainSliderUi` sizes it from the track's width and
        // is re-run whenever the track resizes.
        _gainTrackFill = new Border { HorizontalAlignment = HorizontalAlignment.Left, Width = 0, CornerRadius = new CornerRadius(4), Background = ThemeBrushes.AccentCyan };
        _gainTrackBg = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = ThemeBrushes.ChipBackground, Cursor = Cursors.Hand, Child = _gainTrackFill };
        // The down, move and up handlers on the background border together make the gain draggable
        // as well as clickable.
        _gainTrackBg.MouseLeftButtonDown += GainTrack_MouseDown;
        _gainTrackBg.MouseMove += GainTrack_MouseMove;
        _gainTrackBg.MouseLeftButtonUp += GainTrack_MouseUp;
        _gainTrackBg.SizeChanged += (_, _) => UpdateGainSliderUi();
        // The popup text shares the grid cell with the track, and the host's top margin of 16
        // leaves room above the track. It ignores hit testing, so hovering over it never steals
        // mouse events from the track, and it stays collapsed until shown.
        _gainPopupText = new TextBlock { FontSize = 9, FontWeight = FontWeights.Bold, Foreground = ThemeBrushes.AccentCyan, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        var gainTrackHost = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        gainTrackHost.Children.Add(_gainTrackBg);
        gainTrackHost.Children.Add(_gainPopupText);
        // The gain panel starts collapsed and later shares a single grid cell with
        // `_trackInfoPanel`, so both occupy the same space.
        _gainSliderPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        _gainSliderPanel.Children.Add(gainHeader);
        _gainSliderPanel.Children.Add(gainTrackHost);

        // --- Visualizer (a click opens or closes the gain) ---
        _vizPanel = new StackPanel { Orientation = Orientation.Horizontal, Height = 18, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Background = Brushes.Transparent, Cursor = Cursors.Hand };
        for (int i = 0; i < VizBarCount; i++)
        {
            var bar = new Rectangle { Width = 4, Height = 3, RadiusX = 2, RadiusY = 2, Margin = new Thickness(1, 0, 1, 0), VerticalAlignment = VerticalAlignment.Bottom, Fill = _cachedIdleBarBrush };
            _vizBars.Add(bar);
            _vizPanel.Children.Add(bar);
        }
        // The event is marked handled, so the click that toggles the gain does not also reach
        // handlers further up the tree.
        _vizPanel.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            ToggleGainSlider();
        };

        var infoHost = new Grid();
        infoHost.Children.Add(_trackInfoPanel);
        infoHost.Children.Add(_gainSliderPanel);
        var trackMeta = new StackPanel();
        trackMeta.Children.Add(infoHost);
        trackMeta.Children.Add(_vizPanel);
        _trackMetaHost = trackMeta;

        // The track meta and the collapsed lyrics panel overlap in column 1 of the top row, with
        // the art in the Auto column 0.
        var detailHost = new Grid();
        Grid.SetColumn(detailHost, 1);
        detailHost.Children.Add(_trackMetaHost);
        detailHost.Children.Add(BuildLyricsPanel());
        var topRow = new Grid();
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.Children.Add(artHost);
        topRow.Children.Add(detailHost);

        // --- Seek bar ---
        _elapsedText = new TextBlock { Text = Loc.ZeroTime, FontSize = 9.5, Foreground = ThemeBrushes.TextTertiary, VerticalAlignment = VerticalAlignment.Center };
        _durationText = new TextBlock { Text = Loc.DurPlaceholder, FontSize = 9.5, Foreground = ThemeBrushes.TextTertiary, VerticalAlignment = VerticalAlignment.Center };
        // The fill starts at zero width; `UpdateSeekBarUi` sizes it from the track's width
        // whenever the track resizes.
        _seekTrackFill = new Border { HorizontalAlignment = HorizontalAlignment.Left, Width = 0, CornerRadius = new CornerRadius(2), Background = ThemeBrushes.PlainWhite };
        _seekTrackBg = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = ThemeBrushes.ChipBackground, VerticalAlignment = VerticalAlignment.Center, Child = _seekTrackFill };
        _seekTrackBg.SizeChanged += (_, _) => UpdateSeekBarUi();
        // A taller transparent strip around the thin track makes it easy to hit.
        var seekHitArea = new Grid { Height = 14, Background = Brushes.Transparent, Cursor = Cursors.Hand, Margin = new Thickness(8, 0, 8, 0) };
        seekHitArea.Children.Add(_seekTrackBg);
        // The handlers sit on the 14-high hit area rather than on the 4-high track, so presses
        // anywhere in the strip count.
        seekHitArea.MouseLeftButtonDown += SeekTrack_MouseDown;
        seekHitArea.MouseMove += SeekTrack_MouseMove;
        var seekRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        seekRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        seekRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        seekRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(seekHitArea, 1);
        Grid.SetColumn(_durationText, 2);
        seekRow.Children.Add(_elapsedText);
        seekRow.Children.Add(seekHitArea);
        seekRow.Children.Add(_durationText);

        // --- Transport and actions ---
        var prevBtn = CreateVectorMediaButton(PreviousIconPathData, () => _currentSession?.TrySkipPreviousAsync(), false);
        _playPauseBtn = CreateVectorMediaButton(PlayIconPathData, TriggerTogglePlayPause, true);
        // The cast relies on `CreateVectorMediaButton` putting a `Path` as the button's content.
        // Keeping that `Path` lets the icon geometry change without rebuilding the button.
        _playPausePath = (Path)_playPauseBtn.Content;
        var nextBtn = CreateVectorMediaButton(NextIconPathData, TriggerSkipNext, false);
        var transport = new StackPanel { Orientation = Orientation.Horizontal };
        transport.Children.Add(prevBtn);
        transport.Children.Add(_playPauseBtn);
        transport.Children.Add(nextBtn);
        // With `LastChildFill` off, the transport keeps its natural width on the left and the
        // right-docked actions stay at the right edge.
        var controlsRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0), LastChildFill = false };
        var actions = BuildActionButtons();
        DockPanel.SetDock(actions, Dock.Right);
        controlsRow.Children.Add(transport);
        controlsRow.Children.Add(actions);

        // --- Volume column (top is full volume; the wheel steps it anywhere on the column) ---
        _volPctText = new TextBlock { FontSize = 9.5, Foreground = ThemeBrushes.TextTertiary, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
        _volTrackFill = new Border { CornerRadius = new CornerRadius(3), Background = _volActiveBrush };
        var volTrackGrid = new Grid();
        // The filled share of the column is the fill row's star weight over the sum of both
        // weights, counted from the bottom. With the starting 1 and 0.0001, the fill gets about 76
        // × 0.0001 / 1.0001 ≈ 0.008 px, so the column reads as empty until a volume is applied.
        _volEmptyRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
        _volFillRow = new RowDefinition { Height = new GridLength(0.0001, GridUnitType.Star) };
        volTrackGrid.RowDefinitions.Add(_volEmptyRow);
        volTrackGrid.RowDefinitions.Add(_volFillRow);
        Grid.SetRow(_volTrackFill, 1);
        volTrackGrid.Children.Add(_volTrackFill);
        _volTrackBg = new Border { Width = 6, Height = 76, CornerRadius = new CornerRadius(3), Background = ThemeBrushes.ChipBackground, Child = volTrackGrid };
        // The 26-wide transparent grid widens the 6-wide track into an easy target for presses and
        // drags.
        _volTrackHitArea = new Grid { Width = 26, Background = Brushes.Transparent, Cursor = Cursors.Hand };
        _volTrackHitArea.Children.Add(_volTrackBg);
        _volTrackHitArea.MouseLeftButtonDown += VolTrack_MouseDown;
        _volTrackHitArea.MouseMove += VolTrack_MouseMove;
        _volTrackHitArea.MouseLeftButtonUp += VolTrack_MouseUp;
        _muteBtn = new Button
        {
            Content = Loc.MediaVolHigh,
            Width = 28,
            Height = 24,
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 11,
            Background = ThemeBrushes.GlassOverlay,
            Foreground = ThemeBrushes.TextPrimary,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        _muteBtn.Click += (_, _) => ToggleSystemMute();
        // The tag is the one the overlay's wheel pager leaves alone, so the wheel sets the volume
        // here instead of switching tabs.
        var volumePanel = new StackPanel { Width = 36, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent, Tag = Resources.UiStrings.hjn() };
        volumePanel.Children.Add(_volPctText);
        volumePanel.Children.Add(_volTrackHitArea);
        volumePanel.Children.Add(_muteBtn);
        // `PreviewMouseWheel` tunnels, so the panel sees the wheel before any of its children can
        // act on it.
        volumePanel.PreviewMouseWheel += VolPanel_PreviewMouseWheel;

        // Column 0 stretches for the card content and column 1 sizes to the volume panel. Rows 1
        // and 2 size to the seek and control rows, and row 0 takes the rest.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(seekRow, 1);
        Grid.SetRow(controlsRow, 2);
        Grid.SetColumn(volumePanel, 1);
        Grid.SetRowSpan(volumePanel, 3);
        root.Children.Add(topRow);
        root.Children.Add(seekRow);
        root.Children.Add(controlsRow);
        root.Children.Add(volumePanel);
        ExpandedView = root;

        // --- Timers, overlay and system hooks ---
        _vizTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        _vizTimer.Tick += OnVizTimerTick;
        // The handlers are kept in fields because static events on `OverlayWindow` hold their
        // delegates, and with them this module. Keeping the reference lets the same delegate be
        // removed later.
        _fullscreenHandler = hidden =>
        {
            SyncVizTimerState();
            if (hidden) PauseRenderingIfActive();
            else EnsureRenderingActive();
        };
        OverlayWindow.FullscreenStateChanged += _fullscreenHandler;
        // On expansion, the seek bar, gain, volume and title marquee are refreshed, since their
        // sizes and values may have changed while the card was hidden; on collapse, only the
        // compact marquee is re-measured.
        _pillExpandedHandler = expanded =>
        {
            SyncVizTimerState();
            EnsureRenderingActive();
            if (expanded)
            {
                UpdateSeekBarUi();
                UpdateGainSliderUi();
                RefreshSystemVolumeUi();
                UpdateTrackMarquee();
            }
            else UpdateCompactMarquee();
        };
        OverlayWindow.PillExpandedChanged += _pillExpandedHandler;
        // When the overlay becomes visible, rendering is resumed; when it hides, rendering is
        // paused, and the visualizer timer is resynced either way.
        _overlayVisibleHandler = (_, _) =>
        {
            SyncVizTimerState();
            if (_overlay.IsVisible) EnsureRenderingActive();
            else PauseRenderingIfActive();
        };
        _overlay.IsVisibleChanged += _overlayVisibleHandler;
        // Errors from a language switch are swallowed so a missing key cannot crash the raiser.
        _languageHandler = () =>
        {
            // When raised off the UI thread, the handler re-posts itself to the overlay's
            // dispatcher and returns; the field is already set, because the lambda is assigned
            // before the subscription.
            if (!_overlay.Dispatcher.CheckAccess())
            {
                _overlay.Dispatcher.BeginInvoke(_languageHandler);
                return;
            }
            try
            {
                gainLabel.Text = LocalizationService.T("media.gain");
                _vizPanel.ToolTip = LocalizationService.T("media.gain_tip");
                prevBtn.ToolTip = LocalizationService.T("media.previous");
                _playPauseBtn.ToolTip = LocalizationService.T("media.play_pause");
                nextBtn.ToolTip = LocalizationService.T("media.next");
                _muteBtn.ToolTip = LocalizationService.T("media.mute");
                _lyricsBtn.Content = LocalizationService.T("media.lyrics");
                _copyLyricsBtn.ToolTip = LocalizationService.T("media.copy_lyrics");
                _lyricsNextLine.ToolTip = LocalizationService.T("media.lyrics_next_tip");
                // The localized tip is a format string, and the format name fills its placeholder.
                _mp3Btn.ToolTip = string.Format(LocalizationService.T("media.download_tip"), "MP3");
                _flacBtn.ToolTip = string.Format(LocalizationService.T("media.download_tip"), "FLAC");
                // Forces the volume label to be rewritten in the new language.
                _lastVolPct = -1;
                RefreshSystemVolumeUi();
                ApplyLyricsView();
                // The media properties are reloaded on a pool thread without awaiting, so the
                // handler returns at once.
                _ = System.Threading.Tasks.Task.Run(RefreshMediaPropertiesAsync);
            }
            catch { }
        };
        LocalizationService.LanguageChanged += _languageHandler;
        // The one direct call on the UI thread fills every label and tooltip before the first
        // display, including the lyrics button, which is created with empty content.
        _languageHandler();

        // The notifier calls back on a system audio thread; the endpoint cache is dropped so the
        // volume column follows the new default device, and the capture rebinds to it.
        _audioDeviceNotifier = new AudioDeviceChangeNotifier(() =>
        {
            _cachedEndpoint = null;
            ScheduleAudioDeviceRebind();
        });
        // Session startup is fire-and-forget; the constructor continues without waiting for it.
        _ = InitMediaSessionAsync();
        // The capture runs from here until Dispose, whichever tab shows: it feeds the island
        // glow as well as the visualizer.
        StartAudioCapture();
    }

    /// <summary>
    /// The lyrics card, shown instead of the track info: three synced lines (the next one seeks
    /// there on a click) or the plain text in a scroll area.
    /// </summary>
    private Border BuildLyricsPanel()
    {
        // The previous and next lines are smaller and muted around the bold current line; all
        // three are selectable text boxes.
        _lyricsPrevLine = CreateSelectableText(10.5, FontWeights.Normal, ThemeBrushes.TextMuted);
        _lyricsCurrLine = CreateSelectableText(13, FontWeights.Bold, ThemeBrushes.TextPrimary);
        _lyricsCurrLine.Margin = new Thickness(0, 3, 0, 3);
        _lyricsNextLine = CreateSelectableText(10.5, FontWeights.Normal, ThemeBrushes.TextTertiary);
        _lyricsNextLine.Cursor = Cursors.Hand;
        // The tunneling preview press is marked handled, so the text box does not take the click
        // for caret or selection before the seek runs.
        _lyricsNextLine.PreviewMouseLeftButtonDown += async (_, e) =>
        {
            e.Handled = true;
            await SeekToLyricLineAsync();
        };
        foreach (var line in new[] { _lyricsPrevLine, _lyricsCurrLine, _lyricsNextLine })
            line.TextWrapping = TextWrapping.Wrap;
        _lyricsSyncedStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _lyricsSyncedStack.Children.Add(_lyricsPrevLine);
        _lyricsSyncedStack.Children.Add(_lyricsCurrLine);
        _lyricsSyncedStack.Children.Add(_lyricsNextLine);

        _lyricsPlainText = CreateSelectableText(11, FontWeights.Normal, ThemeBrushes.SecondaryText);
        _lyricsPlainText.TextWrapping = TextWrapping.Wrap;
        // The scroll bar is hidden, but scrolling is still driven by the wheel handler below.
        _lyricsPlainScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Content = _lyricsPlainText };
        // The text box's own scroller would swallow the wheel, so it is passed to the outer one.
        _lyricsPlainText.PreviewMouseWheel += (_, e) =>
        {
            // A standard notch of 120 gives 40 px per step. Subtracting means a positive delta
            // (wheel up) moves the view toward the top.
            _lyricsPlainScroll.ScrollToVerticalOffset(_lyricsPlainScroll.VerticalOffset - e.Delta / 3.0);
            e.Handled = true;
        };

        var content = new Grid();
        content.Children.Add(_lyricsSyncedStack);
        content.Children.Add(_lyricsPlainScroll);
        // The whole lyrics card starts collapsed, and the synced stack inside it starts collapsed
        // as well.
        _lyricsPanel = new Border { Child = content, Visibility = Visibility.Collapsed };
        return _lyricsPanel;
    }

    /// <summary>The lyrics toggle, the copy button (shown with the lyrics) and the MP3 and FLAC downloads.</summary>
    private StackPanel BuildActionButtons()
    {
        var padding = new Thickness(8, 3, 8, 3);
        // The lyrics button starts with empty content; the language handler supplies its text.
        _lyricsBtn = ThemeBrushes.Btn(string.Empty, padding, 10.5);
        _lyricsBtn.Click += (_, _) => ToggleLyricsPanel();
        _copyLyricsBtn = ThemeBrushes.Btn("⧉", padding, 10.5);
        // The copy button starts collapsed.
        _copyLyricsBtn.Visibility = Visibility.Collapsed;
        _copyLyricsBtn.Click += (_, _) => CopyLyricsToClipboard();
        _mp3Btn = ThemeBrushes.Btn("MP3", padding, 10.5);
        _mp3Btn.Click += (_, _) => DownloadCurrentTrack("MP3");
        _flacBtn = ThemeBrushes.Btn("FLAC", padding, 10.5);
        _flacBtn.Click += (_, _) => DownloadCurrentTrack("FLAC");

        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The four buttons get one height of 26 and a left gap of 4, so they line up as a single
        // strip.
        foreach (var btn in new[] { _lyricsBtn, _copyLyricsBtn, _mp3Btn, _flacBtn })
        {
            btn.Height = 26;
            btn.Margin = new Thickness(4, 0, 0, 0);
            panel.Children.Add(btn);
        }
        return panel;
    }

    /// <summary>
    /// A borderless read-only text box: it reads like a label but its text can be selected and
    /// copied.
    /// </summary>
    private static TextBox CreateSelectableText(double fontSize, FontWeight weight, Brush foreground) => new()
    {
        IsReadOnly = true,
        IsTabStop = false,
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
        Padding = new Thickness(0),
        Foreground = foreground,
        CaretBrush = Brushes.Transparent,
        FontSize = fontSize,
        FontWeight = weight
    };

    /// <summary>
    /// The clipping host of a title or artist line: hovering holds the text still for reading,
    /// and leaving, resizing or a changed selection lets the marquee measure again.
    /// </summary>
    private Canvas CreateMarqueeCanvas(TextBox text, TranslateTransform transform, double height)
    {
        // The transparent background makes hover events fire over empty parts of the line, not
        // only over the glyphs. `ClipToBounds` is needed because a canvas does not clip its
        // children by default.
        var canvas = new Canvas { Height = height, ClipToBounds = true, Background = Brushes.Transparent };
        canvas.Children.Add(text);
        canvas.MouseEnter += (_, _) => PauseMarqueeForHover(transform);
        canvas.MouseLeave += (_, _) => UpdateTrackMarquee();
        canvas.SizeChanged += (_, _) => UpdateTrackMarquee();
        // Selection changes re-run the marquee, so selecting text re-measures the line.
        text.SelectionChanged += (_, _) => UpdateTrackMarquee();
        return canvas;
    }
}
