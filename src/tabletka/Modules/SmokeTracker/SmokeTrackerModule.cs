/*
 * Tracks how many cigarettes are smoked per day and how long it has been since the last one, with
 * a countdown to a configurable interval. Counts are kept in a JSON state file and mirrored to
 * paired devices over a relay. The constructor builds the compact and expanded WPF views. A
 * one-second dispatcher timer then drives UpdateUiTick, which first settles which day is active
 * and then redraws the cached controls. Each user action, settings change and inbound relay
 * envelope edits the single SmokeState, then calls SaveState to write the file and usually publish
 * a snapshot, then redraws. The active day normally follows the local date, but it can be held on
 * the previous day until 03:00, closed early, or pushed forward with New Day.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Services;
using Tabletka;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.SmokeTracker;

/// <summary>
/// Timer ticks and button clicks already run on the dispatcher thread, and relay input is
/// marshalled to the overlay's dispatcher before it touches state or controls.
/// </summary>
public sealed class SmokeTrackerModule : IIslandModule, IDisposable
{
    /// <summary>
    /// Used only for its Dispatcher, to bring relay callbacks onto the UI thread.
    /// </summary>
    private readonly OverlayWindow _overlay;
    // UI-only refresh (elapsed timer display).
    private readonly System.Windows.Threading.DispatcherTimer _tickTimer;
    // Track the handler so Dispose() can unsubscribe from the static
    // FullscreenStateChanged event.
    private readonly Action<bool> _fullscreenHandler;

    /// <summary>
    /// Kept so Dispose can unsubscribe from LanguageChanged. It resets the texts that UpdateUiTick
    /// does not rewrite.
    /// </summary>
    private readonly Action _languageHandler;
    // Cached controls - updated without recreating
    private readonly TextBlock _compactText;
    private readonly TextBlock _elapsedText;
    private readonly TextBlock _remainingText;
    private readonly TextBlock _countInfoText;
    private readonly TextBlock _dayStartInfoText;
    private readonly Border _smokeProgressFill;
    /// <summary>
    /// Horizontal scale of the fill behind the register label. ScaleX holds the elapsed/target
    /// ratio, clamped to 0..1.
    /// </summary>
    private readonly ScaleTransform _smokeProgressScale;
    private readonly TextBlock _smokeBtnLabel;
    private readonly Button _sleepEarlyBtn;
    private readonly Button _stayUpLateBtn;
    private readonly Button _infoToggleBtn;
    private readonly Button _newDayBtn;
    /// <summary>
    /// The timer view and the stats view share row 0 of the root grid, and ToggleStatsView shows
    /// one and collapses the other.
    /// </summary>
    private readonly Grid _mainTimerView;
    private readonly Border _statsView;
    private readonly TextBlock _statAvgDayText;
    private readonly TextBlock _statWeekText;
    private readonly TextBlock _statMonthText;
    /// <summary>
    /// UTC deadline of an armed New Day confirmation. DateTime.MinValue means not armed, and a
    /// second click before the deadline starts the new day.
    /// </summary>
    private DateTime _newDayConfirmUntilUtc = DateTime.MinValue;
    private bool _showingStats = false;
    /// <summary>
    /// True while an inbound non-delta envelope is being applied, so SaveState does not publish the
    /// received state straight back to the relay.
    /// </summary>
    private bool _suppressRelayPublish = false;
    /// <summary>
    /// LastSmokeUtc value for which the goal sound already played. It is held only in memory, so
    /// after a restart the sound plays once more the first time an already reached goal is drawn.
    /// </summary>
    private DateTime? _goalSoundPlayedForLastSmoke;
    /// <summary>
    /// Single mutable state shared by every handler. LoadState may replace the instance, so code
    /// always reads it through _state.
    /// </summary>
    private SmokeState _state = new();

    /// <summary>
    /// JSON-persisted shape of the tracker. Date keys use yyyy-MM-dd, so ordinal string comparison
    /// orders them like the dates they name.
    /// </summary>
    private sealed class SmokeState
    {
        /// <summary>
        /// UTC time of the last registered smoke. Null means the countdown has no start, which is
        /// the case after a rollover, after Sleep Early, or before any smoke.
        /// </summary>
        public DateTime? LastSmokeUtc { get; set; }
        /// <summary>
        /// Day that counts currently go to. It is usually the local date, but it can lag one day
        /// while staying up late or run ahead after New Day.
        /// </summary>
        public string ActiveDateKey { get; set; } = DateTime.Now.ToString("yyyy-MM-dd");
        /// <summary>
        /// Smoke count per date key. RefreshStatsText sums it over recent windows and averages it
        /// over every stored key.
        /// </summary>
        public Dictionary<string, int> DailyCounts { get; set; } = new();
        /// <summary>
        /// Interval between smokes in minutes, 60 unless loaded or changed.
        /// </summary>
        public int TargetMinutes { get; set; } = 60;
        /// <summary>
        /// Date key closed with Sleep Early. While it equals ActiveDateKey the view shows the
        /// sleeping state, and RegisterSmoke clears it.
        /// </summary>
        public string? EarlySleepClosedDateKey { get; set; }
        // Day that has been manually extended past midnight. Persisted so a
        // restart before 3:00 stays attached to that day; cleared once the
        // hour reaches 3:00 and the day rolls over.
        public string? ExtendedPrevDateKey { get; set; }
        // Timestamp of the most recent manual New Day click. The "new" status
        // label is shown for one hour from this moment.
        public DateTime? NewDayStartedUtc { get; set; }

        // The local time when the currently active smoke day began.
        public DateTime? DayStartedLocal { get; set; }
    }

    // Frozen brushes reused for state backgrounds and foregrounds.
    private static SolidColorBrush FreezeBrush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        // Freezing makes the brush immutable, so each static instance can be shared by any number
        // of controls.
        brush.Freeze();
        return brush;
    }

    private static readonly SolidColorBrush StayUpActiveBg = FreezeBrush(255, 0xF5, 0x9E, 0x0B);
    private static readonly SolidColorBrush StayUpIdleBg = FreezeBrush(56, 0xF5, 0x9E, 0x0B);
    private static readonly SolidColorBrush StayUpActiveFg = FreezeBrush(255, 0x09, 0x0A, 0x0E);
    private static readonly SolidColorBrush StayUpIdleFg = FreezeBrush(255, 0xFD, 0xE0, 0x47);
    private static readonly SolidColorBrush NewDayIdleBg = FreezeBrush(34, 226, 232, 240);
    private static readonly SolidColorBrush NewDayConfirmBg = FreezeBrush(85, 2, 132, 199);
    private static readonly SolidColorBrush GoalFillBg = FreezeBrush(112, 16, 185, 129);
    private static readonly SolidColorBrush ProgressFillBg = FreezeBrush(96, 56, 189, 248);
    private static readonly SolidColorBrush GoalTextFg = FreezeBrush(255, 0x10, 0xB9, 0x81);

    /// <summary>
    /// The state file lives in the per-user local application data folder, under the app's data
    /// folder name.
    /// </summary>
    private static readonly string StateFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppIdentity.DataFolderName, AppIdentity.Smoke.TrackerStateFile);

    /// <summary>
    /// Resolved on every read, so it follows the current language.
    /// </summary>
    public string Name => LocalizationService.T("mod.smoke.name");

    public UIElement CompactView { get; }

    public UIElement ExpandedView { get; }

    public SmokeTrackerModule(OverlayWindow overlay)
    {
        _overlay = overlay;
        // State is loaded first. A missing day start is then filled from the loaded values before
        // EvaluateDayBoundary may roll the day forward and set its own start.
        LoadState();
        EnsureDayStartedTimestamp(DateTime.Now);
        EvaluateDayBoundary(DateTime.Now);

        // Relay router hook - inbound envelopes of these kinds are parsed in
        // OnRelaySmokeEnvelope. The publisher hook lets the router answer
        // state-request (cold-join) envelopes with a snapshot when this
        // device is the smoke authority.
        RelayCommandRouter.SmokeEnvelopeHandler = OnRelaySmokeEnvelope;
        // Both router hooks are assigned, not added, so the most recently constructed module is
        // the one the router calls.
        RelayCommandRouter.SmokeSnapshotPublisher = PublishSmokeStateToRelay;

        // Compact view.
        _compactText = new TextBlock
        {
            Text = LocalizationService.T("smoke.compact.tmoke"),
            Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The compact view is this single text block. UpdateUiTick rewrites it with the count and
        // the remaining time.
        CompactView = _compactText;

        // Row 0 is a star row holding either the timer view or the stats view; row 1 is an auto
        // row for the bottom buttons.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _mainTimerView = new Grid();
        _mainTimerView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _mainTimerView.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var progressRow = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 8)
        };

        var elapsedBox = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 5, 10, 5),
            VerticalAlignment = VerticalAlignment.Center
        };
        var elapsedPanel = new StackPanel();
        elapsedPanel.Children.Add(new TextBlock
        {
            Text = LocalizationService.T("smoke.elapsed"),
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            FontSize = 9,
            FontWeight = FontWeights.Bold
        });
        // Stays at "--" until a smoke is registered; after that UpdateUiTick writes hh:mm:ss into
        // it.
        _elapsedText = new TextBlock
        {
            Text = "--",
            Foreground = Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.Bold
        };
        elapsedPanel.Children.Add(_elapsedText);
        elapsedBox.Child = elapsedPanel;
        DockPanel.SetDock(elapsedBox, Dock.Left);

        var goalPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        _remainingText = new TextBlock
        {
            Text = LocalizationService.T("smoke.next"),
            Foreground = Brushes.White,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        _countInfoText = new TextBlock
        {
            Text = LocalizationService.T("smoke.count.none"),
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            FontSize = 10.5,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Empty until the first UpdateUiTick, which fills in the localized day-start line.
        _dayStartInfoText = new TextBlock
        {
            Text = string.Empty,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            FontSize = 9.5,
            Margin = new Thickness(0, 1, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        goalPanel.Children.Add(_remainingText);
        goalPanel.Children.Add(_countInfoText);
        goalPanel.Children.Add(_dayStartInfoText);

        progressRow.Children.Add(elapsedBox);
        progressRow.Children.Add(goalPanel);
        Grid.SetRow(progressRow, 0);

        // The register button carries its own template so it never falls back
        // to the global Button style; the fill behind the label shows progress.
        _smokeProgressFill = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(85, 56, 189, 248)),
            CornerRadius = new CornerRadius(11),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            RenderTransformOrigin = new Point(0, 0.5),
            RenderTransform = (_smokeProgressScale = new ScaleTransform(0, 1)),
            IsHitTestVisible = false
        };

        _smokeBtnLabel = new TextBlock
        {
            Text = LocalizationService.T("smoke.register"),
            Foreground = Brushes.White,
            FontSize = 12.5,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The fill is added first, so the label border draws on top of it, and ClipToBounds keeps
        // the scaled fill inside this grid. The fill grows from its left edge because its
        // RenderTransformOrigin is (0, 0.5). It ignores hit testing, so clicks pass through to the
        // button.
        var btnContent = new Grid { ClipToBounds = true };
        btnContent.Children.Add(_smokeProgressFill);
        var btnLabelBorder = new Border { Padding = new Thickness(12, 8, 12, 8) };
        btnLabelBorder.Child = _smokeBtnLabel;
        btnContent.Children.Add(btnLabelBorder);

        var btnOuter = new Button
        {
            Content = btnContent,
            Background = new SolidColorBrush(Color.FromArgb(40, 248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(56, 226, 232, 240)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // A minimal template: one rounded Border bound to the button's Background, BorderBrush and
        // BorderThickness, wrapping a stretched ContentPresenter so the progress fill can span the
        // whole button. The template has no triggers, so the button has no hover or pressed look.
        var btnTemplate = new ControlTemplate(typeof(Button));
        var btnBorderFactory = new FrameworkElementFactory(typeof(Border));
        btnBorderFactory.Name = "RootBorder";
        btnBorderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        btnBorderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
        btnBorderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
        btnBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        var btnContentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        btnContentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        btnContentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        btnBorderFactory.AppendChild(btnContentPresenter);
        btnTemplate.VisualTree = btnBorderFactory;
        btnOuter.Template = btnTemplate;
        // Each click counts one smoke; RegisterSmoke saves and redraws immediately.
        btnOuter.Click += (_, _) => RegisterSmoke();
        Grid.SetRow(btnOuter, 1);

        _mainTimerView.Children.Add(progressRow);
        _mainTimerView.Children.Add(btnOuter);
        Grid.SetRow(_mainTimerView, 0);

        // Starts collapsed, and only ToggleStatsView makes it visible.
        var statRow = new Border
        {
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 4)
        };
        var statGrid = new Grid();
        statGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // CreateStatColumn returns each column's value block, which RefreshStatsText fills later.
        _statAvgDayText = CreateStatColumn(statGrid, 0, LocalizationService.T("smoke.stat.avg"));
        _statWeekText = CreateStatColumn(statGrid, 1, LocalizationService.T("smoke.stat.week"));
        _statMonthText = CreateStatColumn(statGrid, 2, LocalizationService.T("smoke.stat.month"));
        statRow.Child = statGrid;
        _statsView = statRow;
        Grid.SetRow(_statsView, 0);
        // The info button and then New Day dock left (New Day through DockPanel's default dock).
        // The sleep buttons are added last, so they fill the remaining space and sit centered in
        // it.
        var bottomRow = new DockPanel
        {
            Margin = new Thickness(0, 6, 44, 0)
        };

        _infoToggleBtn = new Button
        {
            Content = "i",
            ToolTip = LocalizationService.T("smoke.stats.toggle"),
            Width = 24,
            Height = 24,
            Background = new SolidColorBrush(Color.FromArgb(34, 226, 232, 240)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 0, 8, 0)
        };
        _infoToggleBtn.Click += (_, _) => ToggleStatsView();
        DockPanel.SetDock(_infoToggleBtn, Dock.Left);

        var sleepActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Both sleep buttons start collapsed, and UpdateSleepButtonsVisibility shows them
        // according to the hour on every tick.
        _sleepEarlyBtn = new Button
        {
            Content = LocalizationService.T("smoke.sleep.early"),
            ToolTip = LocalizationService.T("smoke.sleep.early.tip"),
            Background = new SolidColorBrush(Color.FromArgb(38, 56, 189, 248)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Visibility = Visibility.Collapsed
        };
        _sleepEarlyBtn.Click += (_, _) => OnSleepEarlyClicked();
        _stayUpLateBtn = new Button
        {
            Content = LocalizationService.T("smoke.sleep.late"),
            ToolTip = LocalizationService.T("smoke.sleep.late.tip"),
            Background = new SolidColorBrush(Color.FromArgb(56, 245, 158, 11)),
            Foreground = new SolidColorBrush(Color.FromRgb(253, 224, 71)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand,
            Visibility = Visibility.Collapsed
        };
        _stayUpLateBtn.Click += (_, _) => OnStayUpLateClicked();
        sleepActions.Children.Add(_sleepEarlyBtn);
        sleepActions.Children.Add(_stayUpLateBtn);

        bottomRow.Children.Add(_infoToggleBtn);

        // Two-step button: HandleNewDayClick arms a confirmation on the first click and acts only
        // on a second click within 2.5 seconds.
        _newDayBtn = new Button
        {
            Content = LocalizationService.T("smoke.new.day"),
            ToolTip = LocalizationService.T("smoke.new.day.tip"),
            Height = 24,
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(Color.FromArgb(34, 226, 232, 240)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        _newDayBtn.Click += (_, _) => HandleNewDayClick();
        bottomRow.Children.Add(_newDayBtn);

        bottomRow.Children.Add(sleepActions);
        Grid.SetRow(bottomRow, 1);

        root.Children.Add(_mainTimerView);
        root.Children.Add(_statsView);
        root.Children.Add(bottomRow);
        ExpandedView = root;

        // Background priority keeps the one-second refresh behind input and rendering. The timer
        // does not run until OnActivate or the fullscreen handler starts it.
        _tickTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _tickTimer.Tick += (_, _) => UpdateUiTick();

        // Stop the UI-only refresh timer while any app window is fullscreen to
        // avoid wasting CPU on updates nobody can see.
        _fullscreenHandler = hidden =>
        {
            if (hidden)
            {
                _tickTimer.Stop();
            }
            else if (CompactView?.IsVisible == true || ExpandedView?.IsVisible == true)
            {
                // Redraws immediately so the display is current as soon as fullscreen ends. The
                // timer restarts only if one of the two views is actually visible.
                UpdateUiTick();
                _tickTimer.Start();
            }
        };
        OverlayWindow.FullscreenStateChanged += _fullscreenHandler;

        _languageHandler = () =>
        {
            // Tooltips and the Sleep Early content are set only at construction, so they are reset
            // here. UpdateUiTick then rewrites everything else, including the Stay Up Late content
            // and the register label. Any exception raised while refreshing is caught and ignored
            // here.
            try
            {
                _newDayBtn.ToolTip = LocalizationService.T("smoke.new.day.tip");
                _stayUpLateBtn.ToolTip = LocalizationService.T("smoke.sleep.late.tip");
                _sleepEarlyBtn.Content = LocalizationService.T("smoke.sleep.early");
                _sleepEarlyBtn.ToolTip = LocalizationService.T("smoke.sleep.early.tip");
                RefreshStatsText();
                UpdateUiTick();
            }
            catch { }
        };
        LocalizationService.LanguageChanged += _languageHandler;

        // First draw, so the views show real values before the timer starts.
        UpdateUiTick();
    }

    /// <summary>
    /// Fills DayStartedLocal only when it is missing, trying three sources in turn: the manual New
    /// Day time converted to local time, midnight of ActiveDateKey, then midnight of now. Once a
    /// value is set, this method leaves it alone.
    /// </summary>
    private void EnsureDayStartedTimestamp(DateTime now)
    {
        if (_state.DayStartedLocal.HasValue)
            return;

        if (_state.NewDayStartedUtc.HasValue)
        {
            _state.DayStartedLocal = _state.NewDayStartedUtc.Value.ToLocalTime();
            return;
        }

        // Parses with the invariant culture, matching how keys are written. A malformed key falls
        // through to midnight of the current date.
        if (DateTime.TryParseExact(
            _state.ActiveDateKey,
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var day))
        {
            _state.DayStartedLocal = day.Date;
            return;
        }

        _state.DayStartedLocal = now.Date;
    }

    /// <summary>
    /// Adds a centered title-and-value column to the given grid column and returns the value block.
    /// The title text is set once here and is not updated on later language changes.
    /// </summary>
    private static TextBlock CreateStatColumn(Grid parent, int col, string title)
    {
        var top = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        top.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            FontSize = 8.5,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        });
        var valueText = new TextBlock
        {
            Text = "--",
            Foreground = Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        top.Children.Add(valueText);
        Grid.SetColumn(top, col);
        parent.Children.Add(top);
        return valueText;
    }

    /// <summary>
    /// Switches between the timer panel and the stats panel in the same row. Stats are refreshed
    /// before they become visible, and UpdateUiTick keeps refreshing them while _showingStats is
    /// true.
    /// </summary>
    private void ToggleStatsView()
    {
        _showingStats = !_showingStats;
        if (_showingStats)
        {
            RefreshStatsText();
            _mainTimerView.Visibility = Visibility.Collapsed;
            _statsView.Visibility = Visibility.Visible;
            _infoToggleBtn.Background = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            _infoToggleBtn.Foreground = new SolidColorBrush(Color.FromRgb(9, 10, 14));
        }
        else
        {
            _statsView.Visibility = Visibility.Collapsed;
            _mainTimerView.Visibility = Visibility.Visible;
            _infoToggleBtn.Background = new SolidColorBrush(Color.FromArgb(34, 226, 232, 240));
            _infoToggleBtn.Foreground = Brushes.White;
        }
    }

    private void RefreshStatsText()
    {
        var today = DateTime.Now.Date;
        // Week and month are sums over the last 7 and 30 calendar days ending on the clock's date,
        // not on ActiveDateKey. Counts under a day pushed ahead by New Day are left out until that
        // date arrives.
        int weeklyTotal = 0;
        for (int i = 0; i < 7; i++)
        {
            var key = today.AddDays(-i).ToString("yyyy-MM-dd");
            if (_state.DailyCounts.TryGetValue(key, out int c)) weeklyTotal += c;
        }

        int monthlyTotal = 0;
        for (int i = 0; i < 30; i++)
        {
            var key = today.AddDays(-i).ToString("yyyy-MM-dd");
            if (_state.DailyCounts.TryGetValue(key, out int c)) monthlyTotal += c;
        }

        // The average divides the total of every stored day by the number of stored keys, with a
        // minimum divisor of 1. For example, counts 10, 14 and 0 give 24 / 3 = 8, and an empty
        // dictionary gives 0. Zero entries created by New Day add to the divisor.
        int daysCount = Math.Max(1, _state.DailyCounts.Count);
        double avgPerDay = (double)_state.DailyCounts.Values.Sum() / daysCount;

        _statAvgDayText.Text = string.Format(LocalizationService.T("smoke.stat.avg.value"), avgPerDay);
        _statWeekText.Text = string.Format(LocalizationService.T("smoke.stat.window.value"), weeklyTotal);
        _statMonthText.Text = string.Format(LocalizationService.T("smoke.stat.window.value"), monthlyTotal);
    }

    /// <summary>
    /// Decides which date key is active for the given local time, and the first matching rule wins.
    /// Before 03:00 with yesterday extended, yesterday stays active. From 03:00 the extension ends
    /// and today starts at the moment of the check. A key later than today, set by New Day, is left
    /// alone. Any earlier key rolls to today at midnight, with LastSmokeUtc cleared so the
    /// countdown restarts.
    /// </summary>
    private void EvaluateDayBoundary(DateTime now)
    {
        var todayKey = now.ToString("yyyy-MM-dd");
        var yesterdayKey = now.AddDays(-1).ToString("yyyy-MM-dd");

        if (now.Hour < 3 && _state.ExtendedPrevDateKey == yesterdayKey)
        {
            if (_state.ActiveDateKey != yesterdayKey)
            {
                _state.ActiveDateKey = yesterdayKey;
                // Saves only when the key actually changes, because this method runs on every
                // tick.
                SaveState();
            }
            return;
        }

        if (now.Hour >= 3 && _state.ExtendedPrevDateKey == yesterdayKey)
        {
            _state.ExtendedPrevDateKey = null;
            _state.ActiveDateKey = todayKey;
            _state.LastSmokeUtc = null;
            // The day start is the moment of the check rather than midnight. A check at 03:00:01
            // after an extension records 03:00:01 as the start.
            _state.DayStartedLocal = now;
            SaveState();
            return;
        }

        // Ordinal comparison orders yyyy-MM-dd keys chronologically, so a positive result means
        // the active key is ahead of today, for example after New Day.
        if (string.CompareOrdinal(_state.ActiveDateKey, todayKey) > 0)
        {
            return;
        }

        // Covers both the normal midnight rollover and a restart after several days away. In both
        // cases the key jumps straight to today, and skipped days simply have no entry.
        if (_state.ActiveDateKey != todayKey)
        {
            _state.ActiveDateKey = todayKey;
            _state.LastSmokeUtc = null;
            _state.DayStartedLocal = now.Date;
            SaveState();
        }
    }

    /// <summary>
    /// Sleep Early shows from 21:00 until midnight unless today was already closed. Stay Up Late
    /// shows from midnight until 02:59 unless the previous day was closed early, and its text and
    /// brushes switch to the active style once that day is extended. Both rules use the clock's
    /// date, not ActiveDateKey.
    /// </summary>
    private void UpdateSleepButtonsVisibility(DateTime now)
    {
        var todayKey = now.ToString("yyyy-MM-dd");
        var yesterdayKey = now.AddDays(-1).ToString("yyyy-MM-dd");

        bool showEarlyButton = now.Hour >= 21 && _state.EarlySleepClosedDateKey != todayKey;
        _sleepEarlyBtn.Visibility = showEarlyButton ? Visibility.Visible : Visibility.Collapsed;

        bool inPrevDayWindow = now.Hour < 3 && _state.EarlySleepClosedDateKey != yesterdayKey;
        if (inPrevDayWindow)
        {
            _stayUpLateBtn.Visibility = Visibility.Visible;
            var alreadyExtended = _state.ExtendedPrevDateKey == yesterdayKey;
            _stayUpLateBtn.Content = alreadyExtended
                ? LocalizationService.T("smoke.sleep.late.active")
                : LocalizationService.T("smoke.sleep.late");
            _stayUpLateBtn.Background = alreadyExtended ? StayUpActiveBg : StayUpIdleBg;
            _stayUpLateBtn.Foreground = alreadyExtended ? StayUpActiveFg : StayUpIdleFg;
        }
        else
        {
            _stayUpLateBtn.Visibility = Visibility.Collapsed;
        }
    }

    // Closes today early: remembers today's key so the button hides on the
    // next refresh, and clears LastSmokeUtc.
    private void OnSleepEarlyClicked()
    {
        var now = DateTime.Now;
        var todayKey = now.ToString("yyyy-MM-dd");
        // When ActiveDateKey is today, the next UpdateUiTick sees the match and shows the sleeping
        // state. The stored count is left as it is.
        _state.EarlySleepClosedDateKey = todayKey;
        _state.LastSmokeUtc = null;
        SaveState();
        UpdateUiTick();
    }

    private void OnStayUpLateClicked()
    {
        var now = DateTime.Now;
        // The hour is rechecked because visibility only updates once per tick. A click landing
        // just after 03:00 therefore does nothing.
        if (now.Hour >= 3) return;
        var yesterdayKey = now.AddDays(-1).ToString("yyyy-MM-dd");
        // Both keys move back to yesterday, so further smokes count toward it until
        // EvaluateDayBoundary ends the extension at 03:00. LastSmokeUtc is kept, so a running
        // countdown carries on.
        _state.ExtendedPrevDateKey = yesterdayKey;
        _state.ActiveDateKey = yesterdayKey;
        SaveState();
        UpdateUiTick();
    }

    /// <summary>
    /// The first click arms a 2.5-second confirmation, and a second click within that time advances
    /// the active day. The new key is the later of the day after ActiveDateKey and tomorrow. With
    /// today active it becomes tomorrow; with tomorrow already active it becomes the day after;
    /// with yesterday held by an extension it still becomes tomorrow.
    /// </summary>
    private void HandleNewDayClick()
    {
        var nowUtc = DateTime.UtcNow;
        if (nowUtc > _newDayConfirmUntilUtc)
        {
            _newDayConfirmUntilUtc = nowUtc.AddSeconds(2.5);
            _newDayBtn.Content = LocalizationService.T("smoke.new.day.confirm");
            _newDayBtn.Background = NewDayConfirmBg;
        }
        else
        {
            _newDayConfirmUntilUtc = DateTime.MinValue;
            _newDayBtn.Content = LocalizationService.T("smoke.new.day");
            // Returns to the idle look, with the same color values as the shared NewDayIdleBg used
            // by the timeout path in UpdateUiTick.
            _newDayBtn.Background = new SolidColorBrush(Color.FromArgb(34, 226, 232, 240));

            // Move the date one day forward
            DateTime currentDate;
            if (!DateTime.TryParseExact(_state.ActiveDateKey, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out currentDate))
            {
                currentDate = DateTime.Now.Date;
            }

            var nextDate = currentDate.AddDays(1);
            if (nextDate < DateTime.Now.Date.AddDays(1))
                nextDate = DateTime.Now.Date.AddDays(1);

            var nextKey = nextDate.ToString("yyyy-MM-dd");
            _state.ActiveDateKey = nextKey;
            // A stay-up-late extension ends with the New Day, or the next boundary check would
            // put the active key back on yesterday.
            _state.ExtendedPrevDateKey = null;
            // The new day starts at zero, replacing any count already stored under that key.
            // LastSmokeUtc is untouched, so the countdown continues across the switch.
            _state.DailyCounts[nextKey] = 0;
            // Starts the one-hour window in which UpdateUiTick labels a day ahead of the clock as
            // new.
            _state.NewDayStartedUtc = DateTime.UtcNow;
            _state.DayStartedLocal = DateTime.Now;
            SaveState();
            UpdateUiTick();
        }
    }
    /// <summary>
    /// Settles the day first, so the smoke counts toward the right key even if the timer has not
    /// ticked since midnight or 03:00. A smoke on a day closed with Sleep Early reopens that day.
    /// The new LastSmokeUtc restarts the countdown, and because it is a new value it also re-arms
    /// the goal sound.
    /// </summary>
    private void RegisterSmoke()
    {
        var now = DateTime.Now;
        EvaluateDayBoundary(now);
        if (_state.EarlySleepClosedDateKey == _state.ActiveDateKey)
            _state.EarlySleepClosedDateKey = null;

        _state.DailyCounts.TryGetValue(_state.ActiveDateKey, out var current);
        _state.DailyCounts[_state.ActiveDateKey] = current + 1;
        _state.LastSmokeUtc = DateTime.UtcNow;
        SaveState();
        UpdateUiTick();
    }

    /// <summary>
    /// The interval and today's count as the smoke settings page steps and resets them; a change
    /// is saved, published to the relay and shown like one made in the tab.
    /// </summary>
    internal int TargetMinutes
    {
        get => _state.TargetMinutes;
        set { _state.TargetMinutes = value; SaveState(); UpdateUiTick(); }
    }

    /// <summary>
    /// Reads 0 when the active key has no entry yet. The setter settles the day boundary first, so
    /// a value set just after midnight lands on the new day rather than the stale key.
    /// </summary>
    internal int TodayCount
    {
        get => _state.DailyCounts.TryGetValue(_state.ActiveDateKey, out var count) ? count : 0;
        set { EvaluateDayBoundary(DateTime.Now); _state.DailyCounts[_state.ActiveDateKey] = value; SaveState(); UpdateUiTick(); }
    }

    private void UpdateButtonProgress(double ratio, bool goalReached)
    {
        // Elapsed/target progress of the current window: the inner fill grows
        // as the target window passes, and flips to green once the window
        // closes.
        _smokeProgressScale.ScaleX = Math.Clamp(ratio, 0, 1);
        _smokeProgressFill.Background = goalReached ? GoalFillBg : ProgressFillBg;
        // Rewriting the label on every tick keeps it in the current language after a language
        // change.
        _smokeBtnLabel.Text = LocalizationService.T("smoke.register");
    }

    /// <summary>
    /// Runs every second and after every change. It settles the day and the sleep buttons, expires
    /// a stale New Day confirmation, then draws one of three states: sleeping (day closed early),
    /// no smoke yet, or a running countdown that turns into goal reached. The status line and the
    /// stats follow.
    /// </summary>
    private void UpdateUiTick()
    {
        var now = DateTime.Now;
        EvaluateDayBoundary(now);
        UpdateSleepButtonsVisibility(now);

        // NEW DAY confirm state times out after 2.5s so a stray click that
        // never got confirmed doesn't leave the button confirm-styled forever.
        if (_newDayConfirmUntilUtc != DateTime.MinValue && DateTime.UtcNow > _newDayConfirmUntilUtc)
        {
            _newDayConfirmUntilUtc = DateTime.MinValue;
            _newDayBtn.Content = LocalizationService.T("smoke.new.day");
            _newDayBtn.Background = NewDayIdleBg;
        }

        // Called after the boundary check, so a missing start is derived from the settled key.
        EnsureDayStartedTimestamp(now);

        var startedLocal = _state.DayStartedLocal ?? now.Date;
        // The date is formatted with the current culture, so the month abbreviation follows the
        // system locale.
        _dayStartInfoText.Text = string.Format(LocalizationService.T("smoke.day.started"), startedLocal.ToString("dd MMM yyyy"));

        // The sleeping state returns early and skips the status label below, so the count line
        // keeps the plain count and interval.
        bool sleepingEarly = _state.EarlySleepClosedDateKey == _state.ActiveDateKey;
        _state.DailyCounts.TryGetValue(_state.ActiveDateKey, out var todayCount);
        if (sleepingEarly)
        {
            _elapsedText.Text = LocalizationService.T("smoke.sleeping");
            _remainingText.Text = LocalizationService.T("smoke.goal.reached");
            _countInfoText.Text = string.Format(LocalizationService.T("smoke.count.info"), todayCount, _state.TargetMinutes);
            UpdateButtonProgress(0, goalReached: false);
            _compactText.Text = string.Format(LocalizationService.T("smoke.compact.sleep"), todayCount);
            return;
        }

        if (_state.LastSmokeUtc is null)
        {
            _elapsedText.Text = "--";
            // With no smoke yet, the wait shows the full interval. Formatted as a plain TimeSpan,
            // 60 minutes reads 01:00:00.
            _remainingText.Text = string.Format(LocalizationService.T("smoke.next.wait"), TimeSpan.FromMinutes(_state.TargetMinutes));
            UpdateButtonProgress(0, goalReached: false);
            _compactText.Text = string.Format(LocalizationService.T("smoke.compact.count"), todayCount);
        }
        else
        {
            var nowUtc = DateTime.UtcNow;
            var elapsed = nowUtc - _state.LastSmokeUtc.Value;
            // A LastSmokeUtc ahead of this clock, such as one taken from another device's snapshot
            // or left after the clock moved back, is held at zero elapsed time.
            if (elapsed < TimeSpan.Zero)
                elapsed = TimeSpan.Zero;

            var target = TimeSpan.FromMinutes(_state.TargetMinutes);
            var remaining = target - elapsed;

            // Uses total hours, so an elapsed time of 25 h 3 min 9 s shows as 25:03:09 instead of
            // wrapping past a day.
            _elapsedText.Text = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
            if (remaining > TimeSpan.Zero)
            {
                _remainingText.Text = string.Format(
                    LocalizationService.T("smoke.next.wait"),
                    $"{(int)remaining.TotalHours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}");
                _remainingText.Foreground = Brushes.White;
                // For a 60-minute target with 15 minutes elapsed, the ratio is 900 / 3600 = 0.25,
                // so a quarter of the button is filled.
                UpdateButtonProgress(target.TotalSeconds > 0 ? elapsed.TotalSeconds / target.TotalSeconds : 0, false);

                // The compact form drops the hour field under one hour: 45 min 12 s gives 45:12,
                // while 1 h 2 min 3 s gives 1:02:03.
                var remainingCompact = (int)remaining.TotalHours <= 0
                    ? $"{remaining.Minutes:00}:{remaining.Seconds:00}"
                    : $"{(int)remaining.TotalHours}:{remaining.Minutes:00}:{remaining.Seconds:00}";
                _compactText.Text = string.Format(LocalizationService.T("smoke.compact.elapsed"), todayCount, remainingCompact);
            }
            else
            {
                // Plays the click once per LastSmokeUtc value: on the first tick at or past the
                // goal, and not on every later tick.
                if (_goalSoundPlayedForLastSmoke != _state.LastSmokeUtc)
                {
                    _goalSoundPlayedForLastSmoke = _state.LastSmokeUtc;
                    SoundEffects.PlayClick();
                }

                _remainingText.Text = LocalizationService.T("smoke.goal.reached");
                _remainingText.Foreground = GoalTextFg;
                UpdateButtonProgress(1, goalReached: true);
                _compactText.Text = string.Format(LocalizationService.T("smoke.compact.count"), todayCount);
            }
        }

        var todayKey = now.ToString("yyyy-MM-dd");
        // A key behind the clock's date reads as the previous day, for example while staying up
        // late. A key ahead reads as new only within one hour of the New Day click and otherwise
        // falls back to today, as an equal key does.
        var dayBoundarySign = string.CompareOrdinal(_state.ActiveDateKey, todayKey);
        var manualNewDay = _state.NewDayStartedUtc.HasValue
            && (DateTime.UtcNow - _state.NewDayStartedUtc.Value).TotalHours < 1.0;
        var infoLabel = dayBoundarySign < 0
            ? LocalizationService.T("smoke.status.prev")
            : (dayBoundarySign > 0 && manualNewDay
                ? LocalizationService.T("smoke.status.new")
                : LocalizationService.T("smoke.status.today"));
        _countInfoText.Text = string.Format(LocalizationService.T("smoke.count.summary"), infoLabel, todayCount, _state.TargetMinutes);

        // Keeps the open stats panel in step with new smokes and day changes.
        if (_showingStats)
        {
            RefreshStatsText();
        }
    }

    /// <summary>
    /// A missing file, a null result or any read failure leaves the default state from the field
    /// initializer. A loaded file whose DailyCounts is null gets an empty dictionary, so later
    /// lookups and writes work.
    /// </summary>
    private void LoadState()
    {
        try
        {
            if (File.Exists(StateFilePath))
            {
                var loaded = JsonFileStore.Load<SmokeState>(StateFilePath, null);
                if (loaded is not null)
                {
                    _state = loaded;
                    _state.DailyCounts ??= new();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates the folder if needed, writes the whole state, then publishes a snapshot unless an
    /// inbound envelope is being applied. Any failure is caught and ignored, so a write error also
    /// skips the publish, and callers continue to redraw. It runs on every state change, including
    /// during construction and Dispose.
    /// </summary>
    private void SaveState()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StateFilePath)!);
            JsonFileStore.Save<SmokeState>(StateFilePath, _state, null);
            if (!_suppressRelayPublish)
            {
                PublishSmokeStateToRelay();
            }
        }
        catch
        {
        }
    }

    // Broadcasts the current smoke state to paired devices through the
    // relay queue so they stay in step with local changes.
    private void PublishSmokeStateToRelay()
    {
        // The snapshot carries only the active day's count. lastSmokeUtc uses the round-trip "O"
        // format, or an empty string when there is no last smoke.
        var todayCount = _state.DailyCounts.TryGetValue(_state.ActiveDateKey, out var c) ? c : 0;
        RelaySyncService.Instance.Enqueue(
            AppIdentity.Smoke.SnapshotKind,
            AppIdentity.Smoke.Topic,
            payload: new
            {
                dayKey = _state.ActiveDateKey,
                count = todayCount,
                targetMinutes = _state.TargetMinutes,
                lastSmokeUtc = _state.LastSmokeUtc?.ToString("O") ?? string.Empty
            });
    }

    // Applies a smoke envelope from a paired device. A delta adjusts today's
    // count, a smoke kind registers one smoke, and otherwise the snapshot
    // fields (count, target, last smoke timestamp) overwrite the local state.
    // Only delta events are republished to the relay after saving.
    private void OnRelaySmokeEnvelope(RelayEnvelope env)
    {
        // Payloads that are not JSON objects are dropped before anything is queued on the UI
        // thread.
        if (env.Payload.ValueKind != JsonValueKind.Object)
            return;

        // The envelope kind is checked on the calling thread and captured for the dispatched work.
        var isDeltaEvent = string.Equals(
            env.Kind,
            AppIdentity.Smoke.DeltaKind,
            StringComparison.OrdinalIgnoreCase);

        // State and controls belong to the UI thread, so the update is queued on the overlay's
        // dispatcher and runs asynchronously.
        _overlay.Dispatcher.BeginInvoke(() =>
        {
            // Suppression is on for every non-delta envelope, so a received snapshot or smoke
            // event is not published straight back. The finally block turns it off even if parsing
            // throws.
            _suppressRelayPublish = !isDeltaEvent;
            try
            {
                var kindStr = env.Payload.TryGetProperty("kind", out var kindProp)
                    ? kindProp.GetString()?.Trim().ToLowerInvariant() ?? string.Empty
                    : string.Empty;

                // A non-zero integer delta takes precedence over the kind and the snapshot fields.
                // The count never drops below zero: a count of 2 with delta -5 becomes 0. Only an
                // increase restarts the countdown, stamped with this device's clock.
                if (env.Payload.TryGetProperty("delta", out var deltaProp) && deltaProp.TryGetInt32(out var delta) && delta != 0)
                {
                    var current = _state.DailyCounts.TryGetValue(_state.ActiveDateKey, out var cur) ? cur : 0;
                    _state.DailyCounts[_state.ActiveDateKey] = Math.Max(0, current + delta);
                    if (delta > 0) _state.LastSmokeUtc = DateTime.UtcNow;
                }
                else if (kindStr == AppIdentity.Smoke.Topic || kindStr == AppIdentity.SmokeRelayAlias.PayloadKind)
                {
                    // A smoke event counts one, like a local click, using the local time.
                    var current = _state.DailyCounts.TryGetValue(_state.ActiveDateKey, out var cur) ? cur : 0;
                    _state.DailyCounts[_state.ActiveDateKey] = current + 1;
                    _state.LastSmokeUtc = DateTime.UtcNow;
                }
                else
                {
                    // Each snapshot field is applied on its own, so an absent or non-integer field
                    // leaves that part of local state unchanged. The count is written under the
                    // local active key.
                    if (env.Payload.TryGetProperty("count", out var countProp) && countProp.TryGetInt32(out var count))
                        _state.DailyCounts[_state.ActiveDateKey] = Math.Max(0, count);

                    if (env.Payload.TryGetProperty("targetMinutes", out var targetProp) && targetProp.TryGetInt32(out var target))
                        _state.TargetMinutes = Math.Clamp(target, 10, 480);

                    if (env.Payload.TryGetProperty("lastSmokeUtc", out var lastProp))
                    {
                        var raw = lastProp.GetString();
                        // An empty string, as published when there is no last smoke, leaves the
                        // local value unchanged. A time without an offset is read as UTC, and a
                        // time with one is converted to UTC.
                        if (!string.IsNullOrWhiteSpace(raw)
                            && DateTime.TryParse(
                                raw,
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                                out var parsed))
                        {
                            _state.LastSmokeUtc = parsed;
                        }
                    }
                }
                // Saves, publishing only for deltas per the flag above, and redraws within the
                // same dispatched call.
                SaveState();
                UpdateUiTick();
            }
            finally
            {
                _suppressRelayPublish = false;
            }
        });
    }

    /// <summary>
    /// Draws immediately, then starts the one-second refresh.
    /// </summary>
    public void OnActivate()
    {
        UpdateUiTick();
        _tickTimer.Start();
    }

    /// <summary>
    /// Stops only the display timer. Relay envelopes and settings changes still update and save
    /// state while the module is inactive.
    /// </summary>
    public void OnDeactivate() => _tickTimer.Stop();

    /// <summary>
    /// Stops the timer, detaches the two stored event handlers, and writes the state one last time,
    /// which also publishes a snapshot.
    /// </summary>
    public void Dispose()
    {
        _tickTimer.Stop();
        OverlayWindow.FullscreenStateChanged -= _fullscreenHandler;
        LocalizationService.LanguageChanged -= _languageHandler;
        SaveState();
    }
}
