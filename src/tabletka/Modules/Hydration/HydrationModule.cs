/*
 * Tracks how much water the user drinks each day against a goal and schedules drink reminders for
 * an overlay island module, with a compact text view and an expanded view that switches between a
 * main panel and a settings panel. State lives in fields, is loaded from ConfigService.Current,
 * and is written back to it after changes. Goal, sip size and intake also go out to a relay and
 * come back in through RelayCommandRouter. A 30-second DispatcherTimer rolls the day over at local
 * midnight, holds the schedule while the user is idle, and marks a reminder pending once its time
 * passes. Drinking, undo, snooze and settings edits each recompute the next reminder through the
 * interval helpers and then call UpdateUi. In auto mode the interval is paced from the remaining
 * volume and the remaining active minutes; in manual mode it is a fixed number of minutes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Services;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.Hydration
{
    /// <summary>
    /// A 30-second timer and a handler on the static OverlayWindow.FullscreenStateChanged event
    /// stay live from construction until Dispose, so an instance keeps running and stays referenced
    /// until Dispose is called.
    /// </summary>
    public class HydrationModule : IIslandModule, IDisposable
    {
        /// <summary>
        /// Minutes a snooze adds, either from now or on top of a reminder that is still in the
        /// future.
        /// </summary>
        private const int SnoozeMinutes = 15;
        /// <summary>
        /// Lower bound for every auto-mode interval, including the min and max that
        /// ComputeAutoIntervalBounds returns.
        /// </summary>
        private const int MinAutoIntervalMinutes = 35;
        /// <summary>
        /// Upper bound for the auto interval of a normal single sip; only a drink larger than one
        /// sip can go past it, up to MaxScaledIntervalMinutes.
        /// </summary>
        private const int MaxSingleSipAutoMinutes = 180;
        private const int MaxScaledIntervalMinutes = 240;
        /// <summary>
        /// Range for the manual interval, applied when it is loaded, when it is stepped in
        /// settings, and when it is scaled after a drink.
        /// </summary>
        private const int MinManualIntervalMinutes = 10;
        private const int MaxManualIntervalMinutes = 240;

        /// <summary>
        /// Builds the same summary line as the settings footer straight from the saved config, so a
        /// caller can show it without a module instance; it reads only the config and writes
        /// nothing.
        /// </summary>
        public static string BuildSettingsSummaryFromConfig()
        {
            var cfg = ConfigService.Current;
            // Zero or negative saved values fall back to the defaults the instance uses: 2000 ml
            // goal, 250 ml sip and 16 active hours.
            var goal = cfg.DailyWaterGoalMl > 0 ? cfg.DailyWaterGoalMl : 2000;
            var sip = cfg.WaterSipMl > 0 ? cfg.WaterSipMl : 250;
            var activeHours = cfg.ActiveHoursPerDay > 0 ? cfg.ActiveHoursPerDay : 16;
            var auto = cfg.WaterAutoSchedule;
            var manualMins = Math.Clamp(cfg.WaterReminderMinutes > 0 ? cfg.WaterReminderMinutes : 60, MinManualIntervalMinutes, MaxManualIntervalMinutes);
            var drank = Math.Max(0, cfg.DrankWaterMl);

            // With the goal reached, the percentage can pass 100, e.g. 2500 ml drunk of a 2000 ml
            // goal gives 125.
            if (drank >= goal)
            {
                var donePct = (int)Math.Round(drank / (double)Math.Max(1, goal) * 100d);
                return string.Format(LocalizationService.T("hydration.summary.goal_done"), donePct);
            }

            if (!auto)
            {
                // The second number is the manual interval doubled, e.g. 60 gives 120; that equals
                // the manual-mode interval CalculateNextIntervalMinutesAfterDrink gives after a
                // double sip.
                var nextM = Math.Clamp(manualMins * 2, MinManualIntervalMinutes, MaxManualIntervalMinutes);
                return string.Format(LocalizationService.T("hydration.summary.manual"), manualMins, nextM);
            }

            // With no parsable saved day start, the day is taken to begin now, so no active time
            // counts as used yet.
            var dayStart = TryParseUtc(cfg.WaterDayStartUtcIso) ?? DateTime.UtcNow;
            var remMl = Math.Max(0, goal - drank);
            // Rounds up and never shows fewer than one sip, e.g. 700 ml left with 250 ml sips
            // gives 3.
            var sipsLeft = Math.Max(1, (int)Math.Ceiling(remMl / (double)Math.Max(1, sip)));
            var intervalMins = ComputeDynamicBaseIntervalMinutes(goal, drank, sip, activeHours, dayStart, DateTime.UtcNow);
            return string.Format(LocalizationService.T("hydration.summary.auto"), intervalMins, remMl, sipsLeft);
        }

        private readonly OverlayWindow _overlay;
        private readonly DispatcherTimer _checkTimer;
        /// <summary>
        /// Kept in a field so Dispose can remove the same delegate from the static event.
        /// </summary>
        private readonly Action<bool> _fullscreenHandler;

        /// <summary>
        /// Working copies of the settings, held within 500–6000 ml goal, 50–1000 ml sip, 6–24
        /// active hours and 10–240 manual minutes on load and in the settings steppers; relay input
        /// uses wider goal and sip ranges.
        /// </summary>
        private int _drankMl;
        private int _dailyGoalMl;
        private int _sipMl;
        private int _activeHoursPerDay;
        private bool _autoSchedule;
        private int _manualIntervalMinutes;

        /// <summary>
        /// Local date as yyyy-MM-dd; a mismatch with DateTime.Today is what triggers the daily
        /// reset in EnsureCurrentDay and OnCheckTick.
        /// </summary>
        private string _currentDayKey;
        /// <summary>
        /// Start of the pacing day; it is reset to the first drink when intake is zero, so auto
        /// pacing counts active minutes from that drink.
        /// </summary>
        private DateTime _dayStartUtc;
        /// <summary>
        /// Null until the first drink of the day; RescheduleAfterSettingsChange falls back to
        /// _dayStartUtc when it is null.
        /// </summary>
        private DateTime? _lastDrinkUtc;
        /// <summary>
        /// Null means no reminder is scheduled, which holds whenever the goal has been met;
        /// OnCheckTick schedules one again if intake drops below the goal.
        /// </summary>
        private DateTime? _nextReminderUtc;
        /// <summary>
        /// Time of the previous timer tick, used to measure how far to push the reminder while the
        /// user is idle.
        /// </summary>
        private DateTime _lastTickUtc;
        private readonly TimeSpan _afkThreshold = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Set when the reminder time has passed and not yet answered by a drink, snooze or reset;
        /// while set, settings changes and idle time leave _nextReminderUtc alone.
        /// </summary>
        private bool _reminderPending;
        private bool _isAfkPaused;
        private bool _isFullscreenHidden;
        /// <summary>
        /// Set when a reminder came due while fullscreen hid the overlay; the fullscreen handler
        /// fires the alert once the overlay shows again.
        /// </summary>
        private bool _pendingFullscreenAlert;
        private bool _inSettingsMode;
        /// <summary>
        /// True only while a non-delta relay envelope is being applied, so saving the received
        /// state does not publish it back to the relay.
        /// </summary>
        private bool _suppressRelayPublish;
        /// <summary>
        /// Deadline for the second click of the two-step reset; DateTime.MinValue means the reset
        /// is not armed.
        /// </summary>
        private DateTime _resetConfirmUntilUtc = DateTime.MinValue;

        private readonly Grid _mainViewGrid;
        private readonly Grid _settingsViewGrid;

        private readonly TextBlock _compactText;
        private readonly TextBlock _volumeText;
        private readonly TextBlock _nextReminderText;
        private readonly ProgressBar _goalBar;
        private readonly Button _undoSipBtn;
        private readonly Button _resetDrankBtn;
        private readonly Button _quickSipBtn;
        private readonly Button _doubleSipBtn;
        private readonly Button _snoozeBtn;
        private readonly TextBlock _goalSettingVal;
        private readonly TextBlock _sipSettingVal;
        private readonly Button _autoModeBtn;
        private readonly Button _manualModeBtn;
        private readonly TextBlock _paramLabel;
        private readonly TextBlock _paramSettingVal;
        private readonly TextBlock _calcSummaryText;

        /// <summary>
        /// Frozen and static, so every instance and control shares one immutable brush of each
        /// color.
        /// </summary>
        private static readonly Brush GoalDoneBarBrush = CreateFrozenBrush("#8BC34A");
        private static readonly Brush GoalDoneTextBrush = CreateFrozenBrush("#AED581");
        private static readonly Brush GoalActiveBrush = CreateFrozenBrush("#4FC3F7");
        private static readonly Brush GoalActiveTextBrush = CreateFrozenBrush("#E1F5FE");
        private static readonly Brush AfkTextBrush = CreateFrozenBrush("#FFB74D");
        private static readonly Brush CardSurfaceBrush = CreateFrozenBrush("#14000000");
        private static readonly Brush SubtleBtnBg = CreateFrozenBrush("#20FFFFFF");
        private static readonly Brush SubtleBtnFg = CreateFrozenBrush("#E0E0E0");
        private static readonly Brush ConfirmResetBg = CreateFrozenBrush("#7A2B2B");
        private static readonly Brush ConfirmResetFg = CreateFrozenBrush("#FFE5E5");
        private static readonly Brush ModeActiveBg = CreateFrozenBrush("#4FC3F7");
        private static readonly Brush ModeActiveFg = CreateFrozenBrush("#02171F");
        private static readonly Brush ModeInactiveBg = CreateFrozenBrush("#1BE0E0E0");
        private static readonly Brush ModeInactiveFg = CreateFrozenBrush("#B2DEE5D5");

        /// <summary>
        /// Looked up on every read, so the name follows the current localization.
        /// </summary>
        public string Name => LocalizationService.T("hydration.module.name");
        public UIElement CompactView { get; }
        public UIElement ExpandedView { get; }

        /// <summary>
        /// Loads day state first, then builds both views, then starts the timer and hooks
        /// fullscreen changes; the UI fields must exist before UpdateSipButtons and UpdateUi run.
        /// </summary>
        public HydrationModule(OverlayWindow overlay)
        {
            _overlay = overlay;
            _autoSchedule = true;
            _manualIntervalMinutes = 60;
            // Provisional key; LoadAndSyncDayState sets it again right away.
            _currentDayKey = DateTime.Today.ToString("yyyy-MM-dd");
            _lastTickUtc = DateTime.UtcNow;
            // Runs before any control is created, so neither it nor PersistWaterState may touch
            // the UI; the goal bar and sip buttons below read the values it loads.
            LoadAndSyncDayState(saveIfChanged: true);

            // Registers this instance as the router's target for incoming water envelopes and as
            // the source of state snapshots.
            RelayCommandRouter.WaterEnvelopeHandler = OnRelayWaterEnvelope;
            RelayCommandRouter.WaterSnapshotPublisher = PublishWaterStateToRelay;

            _compactText = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(224, 247, 250)),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The compact view is this single text block, filled by UpdateUi.
            CompactView = _compactText;

            var expanded = new Grid();

            _mainViewGrid = new Grid();
            _mainViewGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _mainViewGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _mainViewGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var goalCard = new Border
            {
                Margin = new Thickness(0, 0, 0, 7),
                Background = CardSurfaceBrush,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 7, 10, 8)
            };

            var goalStack = new StackPanel();
            var goalTop = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var goalLeft = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            _volumeText = new TextBlock
            {
                Foreground = CreateFrozenBrush("#4FC3F7"),
                FontSize = 16.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };

            _undoSipBtn = new Button
            {
                Content = "-",
                Background = SubtleBtnBg,
                Foreground = SubtleBtnFg,
                BorderThickness = new Thickness(0),
                Width = 21,
                Height = 21,
                Padding = new Thickness(0),
                Margin = new Thickness(7, 0, 0, 0),
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            // Removes one configured sip, whatever amount the last drink added.
            _undoSipBtn.Click += (_, _) => SubtractSip();

            _resetDrankBtn = new Button
            {
                Content = LocalizationService.T("common.reset"),
                Background = SubtleBtnBg,
                Foreground = SubtleBtnFg,
                BorderThickness = new Thickness(0),
                Width = 21,
                Height = 21,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = LocalizationService.T("hydration.reset.day")
            };
            // The first click only arms the reset; HandleResetClick performs it on a second click
            // within four seconds.
            _resetDrankBtn.Click += (_, _) => HandleResetClick();

            goalLeft.Children.Add(_volumeText);
            goalLeft.Children.Add(_undoSipBtn);
            goalLeft.Children.Add(_resetDrankBtn);
            DockPanel.SetDock(goalLeft, Dock.Left);

            _nextReminderText = new TextBlock
            {
                Foreground = GoalActiveTextBrush,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            goalTop.Children.Add(goalLeft);
            goalTop.Children.Add(_nextReminderText);

            // The range comes from the goal loaded above; UpdateUi keeps Maximum and Value in step
            // afterwards.
            _goalBar = new ProgressBar
            {
                Height = 5,
                Minimum = 0,
                Maximum = _dailyGoalMl,
                Value = _drankMl,
                Background = CreateFrozenBrush("#2A616161"),
                Foreground = GoalActiveBrush,
                BorderThickness = new Thickness(0)
            };

            goalStack.Children.Add(goalTop);
            goalStack.Children.Add(_goalBar);
            goalCard.Child = goalStack;
            Grid.SetRow(goalCard, 0);

            var mainActionsDock = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
            var mainActionsLeft = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Labels use the loaded sip size and are rewritten by UpdateSipButtons whenever the
            // sip changes.
            _quickSipBtn = CreateButton(string.Format(LocalizationService.T("hydration.sip.plus"), _sipMl), "#4FC3F7", "#02171F", OnQuickDrinkClick, isBold: true);
            _doubleSipBtn = CreateButton(string.Format(LocalizationService.T("hydration.sip.plus"), _sipMl * 2), "#26C6DA", "#E1F5FE", OnDoubleSipClick, isBold: true);
            _doubleSipBtn.ToolTip = LocalizationService.T("hydration.sip.double");
            // Snooze is wired straight to the Snooze method, which does nothing once the goal is
            // met.
            _snoozeBtn = CreateButton(LocalizationService.T("hydration.snooze.button"), "#20FFFFFF", "#E0E0E0", Snooze, isBold: false);
            _snoozeBtn.ToolTip = LocalizationService.T("hydration.snooze");

            mainActionsLeft.Children.Add(_quickSipBtn);
            mainActionsLeft.Children.Add(_doubleSipBtn);
            mainActionsLeft.Children.Add(_snoozeBtn);
            DockPanel.SetDock(mainActionsLeft, Dock.Left);

            // The settings panel replaces the main panel in the same cell; ToggleSettingsView
            // switches their visibility.
            var openSettingsBtn = CreateButton(LocalizationService.T("common.settings"), "#20FFFFFF", "#E1F5FE", () => ToggleSettingsView(true), isBold: false);
            openSettingsBtn.HorizontalAlignment = HorizontalAlignment.Right;
            openSettingsBtn.VerticalAlignment = VerticalAlignment.Center;
            openSettingsBtn.Margin = new Thickness(0);

            mainActionsDock.Children.Add(mainActionsLeft);
            mainActionsDock.Children.Add(openSettingsBtn);
            Grid.SetRow(mainActionsDock, 1);

            _mainViewGrid.Children.Add(goalCard);
            _mainViewGrid.Children.Add(mainActionsDock);

            // Starts hidden; both panels sit in one Grid cell and only one is visible at a time.
            _settingsViewGrid = new Grid { Visibility = Visibility.Collapsed };
            _settingsViewGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _settingsViewGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _settingsViewGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var settingsCard = new Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                Background = CardSurfaceBrush,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 6, 9, 6)
            };

            var settingsStack = new StackPanel();
            var settingsRow1 = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            settingsRow1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            settingsRow1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            settingsRow1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var goalSettingPanel = new DockPanel();
            goalSettingPanel.Children.Add(new TextBlock { Text = LocalizationService.T("hydration.goal.label"), Foreground = CreateFrozenBrush("#B2DEE5D5"), FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center });

            var goalStepStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // Goal steps by 250 ml within 500–6000 ml.
            goalStepStack.Children.Add(CreateMiniStepBtn("-", () => ChangeGoal(-250)));
            _goalSettingVal = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 11, Width = 56, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            goalStepStack.Children.Add(_goalSettingVal);
            goalStepStack.Children.Add(CreateMiniStepBtn("+", () => ChangeGoal(250)));
            goalSettingPanel.Children.Add(goalStepStack);
            Grid.SetColumn(goalSettingPanel, 0);

            var sipSettingPanel = new DockPanel();
            sipSettingPanel.Children.Add(new TextBlock { Text = LocalizationService.T("hydration.sip.label"), Foreground = CreateFrozenBrush("#B2DEE5D5"), FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center });

            var sipStepStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // Sip steps by 50 ml within 50–1000 ml.
            sipStepStack.Children.Add(CreateMiniStepBtn("-", () => ChangeSip(-50)));
            _sipSettingVal = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 11, Width = 52, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            sipStepStack.Children.Add(_sipSettingVal);
            sipStepStack.Children.Add(CreateMiniStepBtn("+", () => ChangeSip(50)));
            sipSettingPanel.Children.Add(sipStepStack);
            Grid.SetColumn(sipSettingPanel, 2);

            settingsRow1.Children.Add(goalSettingPanel);
            settingsRow1.Children.Add(sipSettingPanel);

            var settingsRow2 = new DockPanel();

            var modesStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The pill buttons only change the mode; UpdateUi colors the active one.
            _autoModeBtn = CreateModePillButton(LocalizationService.T("hydration.mode.auto"), () => SetAutoMode(true));
            _autoModeBtn.Margin = new Thickness(0, 0, 4, 0);
            _manualModeBtn = CreateModePillButton(LocalizationService.T("hydration.mode.manual"), () => SetAutoMode(false));
            modesStack.Children.Add(_autoModeBtn);
            modesStack.Children.Add(_manualModeBtn);
            DockPanel.SetDock(modesStack, Dock.Left);

            var modeParamStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            _paramLabel = new TextBlock { Foreground = CreateFrozenBrush("#B2DEE5D5"), FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            _paramSettingVal = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 11, Width = 52, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            modeParamStack.Children.Add(_paramLabel);
            // One stepper serves both modes: active hours in auto mode, manual minutes in manual
            // mode.
            modeParamStack.Children.Add(CreateMiniStepBtn("-", () => ChangeModeParam(-1)));
            modeParamStack.Children.Add(_paramSettingVal);
            modeParamStack.Children.Add(CreateMiniStepBtn("+", () => ChangeModeParam(1)));

            settingsRow2.Children.Add(modesStack);
            settingsRow2.Children.Add(modeParamStack);

            settingsStack.Children.Add(settingsRow1);
            settingsStack.Children.Add(settingsRow2);
            settingsCard.Child = settingsStack;
            Grid.SetRow(settingsCard, 0);

            var footerDock = new DockPanel { VerticalAlignment = VerticalAlignment.Center };

            _calcSummaryText = new TextBlock
            {
                Foreground = GoalDoneTextBrush,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 285
            };
            // Docked left so the close button takes the right edge and the summary wraps within
            // 285 units.
            DockPanel.SetDock(_calcSummaryText, Dock.Left);

            var closeSettingsBtn = CreateButton(LocalizationService.T("hydration.close_settings"), "#20FFFFFF", "#AED581", () => ToggleSettingsView(false), isBold: true);
            closeSettingsBtn.HorizontalAlignment = HorizontalAlignment.Right;
            closeSettingsBtn.VerticalAlignment = VerticalAlignment.Center;
            closeSettingsBtn.Margin = new Thickness(0);

            footerDock.Children.Add(_calcSummaryText);
            footerDock.Children.Add(closeSettingsBtn);
            Grid.SetRow(footerDock, 1);

            _settingsViewGrid.Children.Add(settingsCard);
            _settingsViewGrid.Children.Add(footerDock);

            // Both panels are added to the same single-cell Grid and overlap; visibility decides
            // which one shows.
            expanded.Children.Add(_mainViewGrid);
            expanded.Children.Add(_settingsViewGrid);

            ExpandedView = expanded;

            // Sets button labels and all texts once the controls exist.
            UpdateSipButtons();
            UpdateUi();

            // A 30-second tick drives day rollover, idle pausing and reminder firing; OnCheckTick
            // depends on this period for its 60-second gap limit.
            _checkTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(30) };
            _checkTimer.Tick += OnCheckTick;
            _checkTimer.Start();

            // A reminder is fired after fullscreen ends only if it is still pending, the goal is
            // still open and the module is enabled.
            _fullscreenHandler = hidden =>
            {
                _isFullscreenHidden = hidden;
                // Show the reminder after fullscreen exits if it was deferred
                if (!hidden && _pendingFullscreenAlert)
                {
                    _pendingFullscreenAlert = false;
                    if (_reminderPending && _drankMl < _dailyGoalMl && _overlay.IsModuleEnabled(this))
                        FireReminderAlert();
                }
            };
            // A static event holds this delegate, and through it the instance, until Dispose
            // removes it.
            OverlayWindow.FullscreenStateChanged += _fullscreenHandler;
        }

        /// <summary>
        /// Re-reads every setting from config with the same defaults and ranges as
        /// LoadAndSyncDayState, but keeps intake and times from memory; with reschedule it also
        /// recomputes the next reminder, saves and publishes.
        /// </summary>
        public void ReloadFromConfig(bool reschedule)
        {
            var now = DateTime.UtcNow;
            // Day rollover runs first so the reload applies to today's counters.
            EnsureCurrentDay(now);
            var cfg = ConfigService.Current;
            _dailyGoalMl = Math.Clamp(cfg.DailyWaterGoalMl > 0 ? cfg.DailyWaterGoalMl : 2000, 500, 6000);
            _sipMl = Math.Clamp(cfg.WaterSipMl > 0 ? cfg.WaterSipMl : 250, 50, 1000);
            _activeHoursPerDay = Math.Clamp(cfg.ActiveHoursPerDay > 0 ? cfg.ActiveHoursPerDay : 16, 6, 24);
            _autoSchedule = cfg.WaterAutoSchedule;
            _manualIntervalMinutes = Math.Clamp(cfg.WaterReminderMinutes > 0 ? cfg.WaterReminderMinutes : 60, MinManualIntervalMinutes, MaxManualIntervalMinutes);
            UpdateSipButtons();
            // Without reschedule the existing reminder time stays, even if the new settings would
            // give a different interval.
            if (reschedule)
            {
                RescheduleAfterSettingsChange(now);
                PersistWaterState(publishRelay: true);
            }

            UpdateUi();
        }

        /// <summary>
        /// Rebuilds runtime state from config at startup: a new local day clears everything, while
        /// the same day restores intake, times and the reminder with a few corrections. It saves
        /// only when something was corrected and saveIfChanged is true, and never publishes.
        /// </summary>
        private void LoadAndSyncDayState(bool saveIfChanged)
        {
            var cfg = ConfigService.Current;
            var now = DateTime.UtcNow;
            // The day key is the local calendar date, so the day rolls over at local midnight, not
            // UTC.
            var today = DateTime.Today.ToString("yyyy-MM-dd");

            _dailyGoalMl = Math.Clamp(cfg.DailyWaterGoalMl > 0 ? cfg.DailyWaterGoalMl : 2000, 500, 6000);
            _sipMl = Math.Clamp(cfg.WaterSipMl > 0 ? cfg.WaterSipMl : 250, 50, 1000);
            _activeHoursPerDay = Math.Clamp(cfg.ActiveHoursPerDay > 0 ? cfg.ActiveHoursPerDay : 16, 6, 24);
            _autoSchedule = cfg.WaterAutoSchedule;
            _manualIntervalMinutes = Math.Clamp(cfg.WaterReminderMinutes > 0 ? cfg.WaterReminderMinutes : 60, MinManualIntervalMinutes, MaxManualIntervalMinutes);

            bool changed = false;

            // A saved date other than today means a fresh day: zero intake, pacing from now and a
            // first reminder one base interval ahead.
            if (!string.Equals(cfg.WaterDate, today, StringComparison.Ordinal))
            {
                _currentDayKey = today;
                _drankMl = 0;
                _dayStartUtc = now;
                _lastDrinkUtc = null;
                _reminderPending = false;
                _pendingFullscreenAlert = false;
                _isAfkPaused = false;
                // _drankMl and _dayStartUtc must already be reset above, since the auto interval
                // reads both.
                _nextReminderUtc = now.AddMinutes(GetBaseIntervalMinutes(now));
                changed = true;
            }
            else
            {
                _currentDayKey = today;
                _drankMl = Math.Max(0, cfg.DrankWaterMl);
                var savedStart = TryParseUtc(cfg.WaterDayStartUtcIso);
                // A saved start is kept only if its local date is today; otherwise pacing restarts
                // from now and the fix is saved.
                if (savedStart is { } start && start.ToLocalTime().Date == DateTime.Today)
                {
                    _dayStartUtc = start;
                }
                else
                {
                    _dayStartUtc = now;
                    changed = true;
                }
                // A last drink from an earlier local day is dropped, so rescheduling falls back to
                // the day start.
                _lastDrinkUtc = TryParseUtc(cfg.LastWaterDrinkUtcIso) is { } last && last.ToLocalTime().Date == DateTime.Today ? last : null;

                // Once the goal is met no reminder is kept, and the saved one is cleared on the
                // next save.
                if (_drankMl >= _dailyGoalMl)
                {
                    _nextReminderUtc = null;
                    _reminderPending = false;
                    _pendingFullscreenAlert = false;
                    // Only a non-empty saved reminder needs rewriting; an empty one already
                    // matches null.
                    if (!string.IsNullOrEmpty(cfg.NextWaterReminderUtcIso))
                        changed = true;
                }
                else
                {
                    var savedNext = TryParseUtc(cfg.NextWaterReminderUtcIso);
                    // A saved reminder from today or later is kept; one from an earlier day is
                    // replaced by a fresh interval.
                    if (savedNext is { } next && next.ToLocalTime().Date >= DateTime.Today)
                    {
                        // In auto mode, a saved reminder less than 34 minutes after the last drink
                        // is recomputed from the last drink with the current base interval.
                        if (_autoSchedule && _lastDrinkUtc.HasValue && (next - _lastDrinkUtc.Value).TotalMinutes < 34)
                        {
                            var scaled = GetBaseIntervalMinutes(now);
                            var t = _lastDrinkUtc.Value.AddMinutes(scaled);
                            // If last drink plus interval has already passed, the interval is
                            // counted from now, so startup does not fire at once.
                            if (t <= now) t = now.AddMinutes(scaled);
                            _nextReminderUtc = t;
                            _reminderPending = false;
                            changed = true;
                        }
                        else
                        {
                            _nextReminderUtc = next;
                            // A kept reminder whose time has already passed is restored as
                            // pending; OnCheckTick does not fire an alert for a reminder that is
                            // already pending.
                            _reminderPending = now >= _nextReminderUtc.Value;
                        }
                    }
                    else
                    {
                        // No usable saved reminder: schedule one base interval from now.
                        _nextReminderUtc = now.AddMinutes(GetBaseIntervalMinutes(now));
                        _reminderPending = false;
                        changed = true;
                    }
                }
            }

            // Startup saves only corrections and never publishes to the relay.
            if (changed && saveIfChanged)
                PersistWaterState(publishRelay: false);
        }

        /// <summary>
        /// Applies the daily reset when the local date differs from _currentDayKey and does nothing
        /// otherwise; the user actions, the relay handler and ReloadFromConfig call it first so
        /// their changes count toward the new day.
        /// </summary>
        private void EnsureCurrentDay(DateTime nowUtc)
        {
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            if (string.Equals(_currentDayKey, today, StringComparison.Ordinal))
                return;

            _currentDayKey = today;
            _drankMl = 0;
            _dayStartUtc = nowUtc;
            _lastDrinkUtc = null;
            _reminderPending = false;
            _pendingFullscreenAlert = false;
            _isAfkPaused = false;
            _resetConfirmUntilUtc = DateTime.MinValue;
            _nextReminderUtc = nowUtc.AddMinutes(GetBaseIntervalMinutes(nowUtc));
            // Clears any reminder highlight left on the overlay from the previous day.
            _overlay.ResetAccent();
            // Saved locally without publishing, unlike ResetTodayWater.
            PersistWaterState(publishRelay: false);
        }

        /// <summary>
        /// Two-step reset: the first click arms a four-second window and restyles the button; a
        /// click inside the window resets the day.
        /// </summary>
        private void HandleResetClick()
        {
            // With nothing drunk the button is disabled and a click does nothing.
            if (_drankMl <= 0) return;
            var now = DateTime.UtcNow;
            // A click after the window has expired arms it again instead of resetting, even before
            // OnCheckTick has cleared the confirm styling.
            if (now > _resetConfirmUntilUtc)
            {
                _resetConfirmUntilUtc = now.AddSeconds(4);
                UpdateUi();
                return;
            }

            ResetTodayWater();
        }

        /// <summary>
        /// Starts the day over from now and publishes the zero intake to the relay; OnCheckTick
        /// also uses it at midnight, so a rollover found by the timer is published while one found
        /// by EnsureCurrentDay is not.
        /// </summary>
        private void ResetTodayWater()
        {
            var now = DateTime.UtcNow;
            _currentDayKey = DateTime.Today.ToString("yyyy-MM-dd");
            _drankMl = 0;
            _dayStartUtc = now;
            _lastDrinkUtc = null;
            _reminderPending = false;
            _pendingFullscreenAlert = false;
            _isAfkPaused = false;
            _resetConfirmUntilUtc = DateTime.MinValue;
            _nextReminderUtc = now.AddMinutes(GetBaseIntervalMinutes(now));
            _overlay.ResetAccent();
            // Publishing is needed so the relay peers see the intake drop to zero.
            PersistWaterState(publishRelay: true);
            _overlay.InvalidateWaterSettingsTabCache();
            UpdateUi();
        }

        /// <summary>
        /// Switching panels in either direction also cancels an armed reset.
        /// </summary>
        private void ToggleSettingsView(bool showSettings)
        {
            _inSettingsMode = showSettings;
            _resetConfirmUntilUtc = DateTime.MinValue;
            _mainViewGrid.Visibility = showSettings ? Visibility.Collapsed : Visibility.Visible;
            _settingsViewGrid.Visibility = showSettings ? Visibility.Visible : Visibility.Collapsed;
            UpdateUi();
        }

        /// <summary>
        /// Clamps to 500–6000 ml, reschedules against the new goal and publishes, since the goal is
        /// part of the relay snapshot.
        /// </summary>
        private void ChangeGoal(int delta)
        {
            _dailyGoalMl = Math.Clamp(_dailyGoalMl + delta, 500, 6000);
            _goalBar.Maximum = _dailyGoalMl;
            RescheduleAfterSettingsChange(DateTime.UtcNow);
            // Goal and sip are in the relay payload, so their changes are published; mode and
            // active hours are not, so SetAutoMode and ChangeModeParam only save.
            PersistWaterState(publishRelay: true);
            _overlay.InvalidateWaterSettingsTabCache();
            UpdateUi();
        }

        /// <summary>
        /// Clamps to 50–1000 ml; button labels change first so they match the new size.
        /// </summary>
        private void ChangeSip(int delta)
        {
            _sipMl = Math.Clamp(_sipMl + delta, 50, 1000);
            UpdateSipButtons();
            RescheduleAfterSettingsChange(DateTime.UtcNow);
            PersistWaterState(publishRelay: true);
            _overlay.InvalidateWaterSettingsTabCache();
            UpdateUi();
        }

        /// <summary>
        /// Selecting the mode that is already active is a no-op, so no reschedule or save happens.
        /// </summary>
        private void SetAutoMode(bool autoMode)
        {
            if (_autoSchedule == autoMode) return;
            _autoSchedule = autoMode;
            RescheduleAfterSettingsChange(DateTime.UtcNow);
            PersistWaterState(publishRelay: false);
            _overlay.InvalidateWaterSettingsTabCache();
            UpdateUi();
        }

        /// <summary>
        /// Direction is +1 or -1: one hour for active hours within 6–24, five minutes for the
        /// manual interval within 10–240.
        /// </summary>
        private void ChangeModeParam(int direction)
        {
            if (_autoSchedule)
                _activeHoursPerDay = Math.Clamp(_activeHoursPerDay + direction, 6, 24);
            else
                _manualIntervalMinutes = Math.Clamp(_manualIntervalMinutes + (direction * 5), MinManualIntervalMinutes, MaxManualIntervalMinutes);

            RescheduleAfterSettingsChange(DateTime.UtcNow);
            PersistWaterState(publishRelay: false);
            _overlay.InvalidateWaterSettingsTabCache();
            UpdateUi();
        }

        /// <summary>
        /// Shows a single and double sip on the drink buttons and one sip on the undo tooltip.
        /// </summary>
        private void UpdateSipButtons()
        {
            _quickSipBtn.Content = string.Format(LocalizationService.T("hydration.sip.plus"), _sipMl);
            _doubleSipBtn.Content = string.Format(LocalizationService.T("hydration.sip.plus"), _sipMl * 2);
            _undoSipBtn.ToolTip = string.Format(LocalizationService.T("hydration.sip.undo"), _sipMl);
        }

        /// <summary>
        /// Interval for a normal single sip: the clamped manual minutes in manual mode, otherwise
        /// the paced auto interval for the current intake and time of day.
        /// </summary>
        private int GetBaseIntervalMinutes(DateTime nowUtc)
        {
            if (!_autoSchedule) return Math.Clamp(_manualIntervalMinutes, MinManualIntervalMinutes, MaxManualIntervalMinutes);
            return ComputeDynamicBaseIntervalMinutes(_dailyGoalMl, _drankMl, _sipMl, _activeHoursPerDay, _dayStartUtc, nowUtc);
        }

        /// <summary>
        /// Spreads the goal evenly over the active day and derives a band around it. Example: 2000
        /// ml goal, 250 ml sip, 16 hours gives 8 sips, raw 960/8 = 120, min round(78) = 78, max
        /// round(180) = 180, all inside 35–180.
        /// </summary>
        private static (double raw, int min, int max) ComputeAutoIntervalBounds(int dailyGoalMl, int sipMl, int activeHoursPerDay)
        {
            // Goal and sip are floored at 1 so the division never uses zero, and at least one sip
            // is required.
            var requiredSips = Math.Max(1.0, Math.Max(1, dailyGoalMl) / Math.Max(1.0, sipMl));
            var raw = Math.Clamp(Math.Max(60.0, activeHoursPerDay * 60.0) / requiredSips, MinAutoIntervalMinutes, MaxSingleSipAutoMinutes);
            // min is 65% and max 150% of raw, both clamped to 35–180, and max is never below min.
            var min = Math.Clamp((int)Math.Round(raw * 0.65), MinAutoIntervalMinutes, MaxSingleSipAutoMinutes);
            var max = Math.Clamp((int)Math.Round(raw * 1.5), min, MaxSingleSipAutoMinutes);
            return (raw, min, max);
        }

        /// <summary>
        /// Divides the active minutes left by the sips left and clamps to the band. With 500 of
        /// 2000 ml drunk and 240 minutes used: 720 / 6 = 120. After 600 minutes used: 360 / 6 = 60,
        /// raised to min 78.
        /// </summary>
        private static int ComputeDynamicBaseIntervalMinutes(int dailyGoalMl, int drankMl, int sipMl, int activeHoursPerDay, DateTime dayStartUtc, DateTime nowUtc)
        {
            var (raw, min, max) = ComputeAutoIntervalBounds(dailyGoalMl, sipMl, activeHoursPerDay);
            var baseline = Math.Clamp((int)Math.Round(raw), MinAutoIntervalMinutes, MaxSingleSipAutoMinutes);

            var remainingMl = Math.Max(0, dailyGoalMl - drankMl);
            // Goal met: the even-spread baseline is returned, since nothing remains to pace.
            if (remainingMl <= 0) return baseline;

            var remainingSips = Math.Max(1.0, remainingMl / Math.Max(1.0, sipMl));
            var activeMinutesPerDay = Math.Max(60, activeHoursPerDay * 60);
            var usedMinutes = Math.Max(0, (nowUtc - dayStartUtc).TotalMinutes);
            var remainingMinutes = activeMinutesPerDay - usedMinutes;

            // With 75% of min or less left in the active day (58.5 minutes when min is 78), pacing
            // is dropped for the baseline so the interval does not shrink toward zero at the end
            // of the day.
            if (remainingMinutes <= min * 0.75) return baseline;
            return Math.Clamp((int)Math.Round(remainingMinutes / remainingSips), min, max);
        }

        /// <summary>
        /// Interval after a drink of drankNowMl, scaled by how big it was compared with one sip;
        /// callers have already added the drink to _drankMl. The 0 for a met goal is not reached
        /// from the callers shown, which check the goal first.
        /// </summary>
        private int CalculateNextIntervalMinutesAfterDrink(int drankNowMl, DateTime nowUtc)
        {
            // Drink size over sip size, limited to 0.5–3.0; a double sip gives 2.0.
            var sipRatio = Math.Clamp(drankNowMl / (double)Math.Max(1, _sipMl), 0.5, 3.0);
            if (!_autoSchedule)
            {
                var manual = Math.Clamp(_manualIntervalMinutes, MinManualIntervalMinutes, MaxManualIntervalMinutes);
                // Manual mode scales the fixed interval, e.g. 60 minutes times 2.0 gives 120,
                // within 10–240.
                return Math.Clamp((int)Math.Round(manual * sipRatio), MinManualIntervalMinutes, MaxManualIntervalMinutes);
            }

            var remainingMl = Math.Max(0, _dailyGoalMl - _drankMl);
            if (remainingMl <= 0) return 0;

            var (raw, min, max) = ComputeAutoIntervalBounds(_dailyGoalMl, _sipMl, _activeHoursPerDay);
            var remainingSips = Math.Max(1.0, remainingMl / Math.Max(1.0, _sipMl));
            var activeMinutesPerDay = Math.Max(60, _activeHoursPerDay * 60);
            var usedMinutes = Math.Max(0, (nowUtc - _dayStartUtc).TotalMinutes);
            var remainingMinutes = activeMinutesPerDay - usedMinutes;

            double baseInterval;
            if (remainingMinutes <= min * 0.75)
                baseInterval = raw;
            else
            {
                // The drink counts as sipRatio sips against the remaining ones. Example: 2000 ml
                // goal, a double sip bringing intake to 1000 ml, 240 minutes used: 720 / (4 + 2 -
                // 1) = 144, within 78–180.
                var pacedInterval = remainingMinutes / Math.Max(1.0, remainingSips + sipRatio - 1.0);
                baseInterval = Math.Clamp(pacedInterval, min, max);
            }

            // Continuing the example, 144 times 2.0 is 288, which the 240 upper clamp for ratios
            // above 1.05 brings down to 240.
            var scaledInterval = baseInterval * sipRatio;
            // A small drink may shorten the interval below min, to min times the ratio but never
            // under 35; e.g. ratio 0.5 with min 78 gives a floor of 39.
            var minClamp = sipRatio < 1.0 ? Math.Max(MinAutoIntervalMinutes, (int)Math.Round(min * sipRatio)) : min;
            var maxClamp = sipRatio > 1.05 ? MaxScaledIntervalMinutes : max;
            return Math.Clamp((int)Math.Round(scaledInterval), minClamp, maxClamp);
        }

        /// <summary>
        /// Recomputes the next reminder after a settings or intake change without firing anything;
        /// a met goal clears the schedule, and a pending reminder is left alone.
        /// </summary>
        private void RescheduleAfterSettingsChange(DateTime nowUtc)
        {
            // Goal met: no reminder, no pause and no highlight.
            if (_drankMl >= _dailyGoalMl)
            {
                _reminderPending = false;
                _pendingFullscreenAlert = false;
                _isAfkPaused = false;
                _nextReminderUtc = null;
                _overlay.ResetAccent();
                return;
            }

            var scaled = GetBaseIntervalMinutes(nowUtc);
            // A pending reminder keeps its state so the user still sees it until they drink or
            // snooze.
            if (_reminderPending) return;

            var fromLast = _lastDrinkUtc ?? _dayStartUtc;
            var expectedNext = fromLast.AddMinutes(scaled);
            // The new time is one interval after the last drink, limited to between 5 minutes and
            // one full interval from now; every base interval is at least 10 minutes, so the floor
            // is 5. Example with interval 120: last drink 30 minutes ago gives now+90, three hours
            // ago gives now+5.
            var minAllowedNext = nowUtc.AddMinutes(Math.Min(5, scaled));
            var maxAllowedNext = nowUtc.AddMinutes(scaled);
            if (expectedNext < minAllowedNext) expectedNext = minAllowedNext;
            if (expectedNext > maxAllowedNext) expectedNext = maxAllowedNext;
            _nextReminderUtc = expectedNext;
        }

        /// <summary>
        /// Runs every 30 seconds. Order matters: clear an expired reset confirm, roll the day over,
        /// skip while disabled, clear reminders once the goal is met, hold while idle, then
        /// schedule or fire.
        /// </summary>
        private void OnCheckTick(object sender, EventArgs e)
        {
            var now = DateTime.UtcNow;
            var delta = now - _lastTickUtc;
            // A negative gap or one longer than two ticks, such as after sleep or a clock change, is
            // treated as 10 s. This keeps the AFK shift below from jumping the reminder by hours,
            // while a tick that comes a little late still counts in full.
            if (delta < TimeSpan.Zero || delta > TimeSpan.FromSeconds(60)) delta = TimeSpan.FromSeconds(10);

            // Only clears the confirm styling; an expired window is already treated as unarmed by
            // HandleResetClick.
            if (_resetConfirmUntilUtc != DateTime.MinValue && now >= _resetConfirmUntilUtc)
            {
                _resetConfirmUntilUtc = DateTime.MinValue;
                UpdateUi();
            }

            var today = DateTime.Today.ToString("yyyy-MM-dd");
            // A date change found by the timer resets and publishes, and this tick does nothing
            // more.
            if (!string.Equals(_currentDayKey, today, StringComparison.Ordinal))
            {
                ResetTodayWater();
                _lastTickUtc = now;
                return;
            }

            // While disabled, nothing is scheduled or fired; only the tick time advances so the
            // next gap is measured from here.
            if (!_overlay.IsModuleEnabled(this))
            {
                _lastTickUtc = now;
                return;
            }

            // Once the goal is met, leftover reminder state is cleared and saved a single time;
            // later ticks only refresh the UI.
            if (_drankMl >= _dailyGoalMl)
            {
                if (_reminderPending || _pendingFullscreenAlert || _isAfkPaused || _nextReminderUtc != null)
                {
                    _reminderPending = false;
                    _pendingFullscreenAlert = false;
                    _isAfkPaused = false;
                    _nextReminderUtc = null;
                    _overlay.ResetAccent();
                    PersistWaterState(publishRelay: false);
                }
                _lastTickUtc = now;
                UpdateUi();
                return;
            }

            // Idle for 15 minutes or more pauses reminders: the schedule moves forward by the
            // elapsed tick gap, so idle time does not use up the interval.
            if (IdleDetector.GetIdleTime() >= _afkThreshold)
            {
                _isAfkPaused = true;
                if (!_reminderPending && _nextReminderUtc != null)
                    _nextReminderUtc = _nextReminderUtc.Value + delta;
                _lastTickUtc = now;
                UpdateUi();
                return;
            }

            // The first active tick after idling saves the reminder time that was pushed forward
            // while idle.
            if (_isAfkPaused)
            {
                _isAfkPaused = false;
                PersistWaterState(publishRelay: false);
            }

            // A null schedule below the goal, such as after an undo from a met goal or a relay
            // change, gets a fresh base interval.
            if (_nextReminderUtc == null)
            {
                _nextReminderUtc = now.AddMinutes(GetBaseIntervalMinutes(now));
                PersistWaterState(publishRelay: false);
            }

            // A reminder fires once when its time passes; _reminderPending blocks repeats until a
            // drink, snooze or reset clears it.
            if (!_reminderPending && now >= _nextReminderUtc.Value)
            {
                _reminderPending = true;
                UpdateUi();
                // While fullscreen hides the overlay, the alert is deferred to the fullscreen
                // handler instead of being lost.
                if (_isFullscreenHidden)
                    _pendingFullscreenAlert = true;
                else
                    FireReminderAlert();
            }
            else
            {
                UpdateUi();
            }

            _lastTickUtc = now;
        }

        /// <summary>
        /// Plays a sound and asks the overlay for attention with a fixed blue; drinks, snoozes and
        /// resets later clear it through ResetAccent.
        /// </summary>
        private void FireReminderAlert()
        {
            SoundEffects.PlaySweep();
            _overlay.RequestAttention(this, Color.FromRgb(0x29, 0xB6, 0xF6), true);
        }

        private void OnQuickDrinkClick() => DrinkWater(_sipMl);

        private void OnDoubleSipClick() => DrinkWater(_sipMl * 2);

        /// <summary>
        /// Records a drink of ml: adds it, answers any reminder, schedules the next one from the
        /// drink size, saves and publishes.
        /// </summary>
        private void DrinkWater(int ml)
        {
            // Zero or negative amounts are ignored; SubtractSip handles decreases.
            if (ml <= 0) return;
            var now = DateTime.UtcNow;
            // Rollover runs before adding, so a drink after midnight counts toward the new day.
            EnsureCurrentDay(now);
            _resetConfirmUntilUtc = DateTime.MinValue;
            OverlayWindow.OnWaterDrunkGlobal();
            // The first drink of the day restarts pacing from now, so time before it does not
            // shorten the auto intervals.
            if (_drankMl == 0) _dayStartUtc = now;
            _drankMl = Math.Max(0, _drankMl + ml);
            _lastDrinkUtc = now;
            _reminderPending = false;
            _pendingFullscreenAlert = false;
            _isAfkPaused = false;
            _overlay.ResetAccent();

            if (_drankMl >= _dailyGoalMl)
            {
                _nextReminderUtc = null;
            }
            else
            {
                // _drankMl already includes this drink here, so the pacing uses what remains after
                // it.
                int intervalMinutes = CalculateNextIntervalMinutesAfterDrink(ml, now);
                _nextReminderUtc = now.AddMinutes(intervalMinutes);
            }
            
            // Published so relay peers see the new total.
            PersistWaterState(publishRelay: true);
            _overlay.InvalidateWaterSettingsTabCache();
            UpdateUi();
        }

        /// <summary>
        /// Undo of one sip: removes the configured sip size, not less than zero, and adjusts the
        /// reminder without treating it as a drink.
        /// </summary>
        private void SubtractSip()
        {
            if (_drankMl <= 0) return;
            var now = DateTime.UtcNow;
            EnsureCurrentDay(now);
            _resetConfirmUntilUtc = DateTime.MinValue;

            var wasGoalMet = _drankMl >= _dailyGoalMl;
            // Example: 100 ml drunk with 250 ml sips drops to 0, not -150.
            _drankMl = Math.Max(0, _drankMl - _sipMl);

            if (_drankMl < _dailyGoalMl)
            {
                int intervalMinutes = GetBaseIntervalMinutes(now);
                // Falling back below the goal, or having no reminder at all, starts a fresh base
                // interval from now.
                if (wasGoalMet || !_nextReminderUtc.HasValue)
                {
                    _nextReminderUtc = now.AddMinutes(intervalMinutes);
                }
                else if (_autoSchedule && !_reminderPending)
                {
                    // In auto mode the base interval shrinks as intake falls, so a reminder later
                    // than one interval from now is pulled in; manual mode and a pending reminder
                    // are left as they are.
                    var maxAllowed = now.AddMinutes(intervalMinutes);
                    if (_nextReminderUtc.Value > maxAllowed)
                        _nextReminderUtc = maxAllowed;
                }
            }
            
            PersistWaterState(publishRelay: true);
            _overlay.InvalidateWaterSettingsTabCache();
            UpdateUi();
        }

        /// <summary>
        /// Delays the reminder by 15 minutes and clears any pending alert; it does nothing once the
        /// goal is met.
        /// </summary>
        private void Snooze()
        {
            if (_drankMl >= _dailyGoalMl) return;
            var now = DateTime.UtcNow;
            EnsureCurrentDay(now);

            // A pending, missing or past reminder is set to 15 minutes from now.
            if (_reminderPending || _nextReminderUtc == null || _nextReminderUtc.Value <= now)
                _nextReminderUtc = now.AddMinutes(SnoozeMinutes);
            else
            {
                // A reminder still ahead moves 15 minutes later.
                var newNext = _nextReminderUtc.Value.AddMinutes(SnoozeMinutes);
                // Repeated snoozes can push the reminder at most six hours past now.
                var cap = now.AddHours(6);
                _nextReminderUtc = newNext > cap ? cap : newNext;
            }

            _reminderPending = false;
            _pendingFullscreenAlert = false;
            _isAfkPaused = false;
            _overlay.ResetAccent();
            // Snooze time is not part of the relay snapshot, so it is only saved.
            PersistWaterState(publishRelay: false);
            UpdateUi();
        }

        /// <summary>
        /// Copies the whole state into the shared config and saves it. Timestamps use the
        /// round-trip "o" format that TryParseUtc reads back, and unset times are written as empty
        /// strings that load as null.
        /// </summary>
        private void PersistWaterState(bool publishRelay)
        {
            var cfg = ConfigService.Current;
            cfg.WaterDate = _currentDayKey;
            cfg.DrankWaterMl = _drankMl;
            cfg.DailyWaterGoalMl = _dailyGoalMl;
            cfg.WaterSipMl = _sipMl;
            cfg.ActiveHoursPerDay = _activeHoursPerDay;
            cfg.WaterAutoSchedule = _autoSchedule;
            cfg.WaterReminderMinutes = _manualIntervalMinutes;
            cfg.WaterDayStartUtcIso = _dayStartUtc.ToString("o", CultureInfo.InvariantCulture);
            cfg.LastWaterDrinkUtcIso = _lastDrinkUtc?.ToString("o", CultureInfo.InvariantCulture) ?? "";
            cfg.NextWaterReminderUtcIso = _nextReminderUtc?.ToString("o", CultureInfo.InvariantCulture) ?? "";
            ConfigService.Save();

            // The flag overrides publishRelay while a relay snapshot is being applied.
            if (publishRelay && !_suppressRelayPublish)
                PublishWaterStateToRelay();
        }

        /// <summary>
        /// Queues a snapshot of date, intake, goal and sip; the router also calls this through
        /// WaterSnapshotPublisher.
        /// </summary>
        private void PublishWaterStateToRelay()
        {
            RelaySyncService.Instance.Enqueue(RelayCommandRouter.ModuleWater, RelayCommandRouter.ActionState, new
            {
                dateKey = _currentDayKey,
                drankMl = _drankMl,
                dailyGoalMl = _dailyGoalMl,
                sipMl = _sipMl
            });
        }

        /// <summary>
        /// Applies a relay envelope: goal and sip updates, then a drink delta or an absolute total,
        /// then the same scheduling rules as a local drink, undo or settings change.
        /// </summary>
        private void OnRelayWaterEnvelope(RelayEnvelope env)
        {
            // Payloads that are not JSON objects are ignored.
            if (env.Payload.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            var isDeltaEvent = string.Equals(env.Kind, RelayCommandRouter.KindDelta, StringComparison.OrdinalIgnoreCase);
            // The state change is queued to the overlay's dispatcher so it runs on that thread,
            // like the timer and the buttons.
            _overlay.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Delta envelopes are republished as a full snapshot after they are applied; other
                // envelopes are saved without echoing.
                _suppressRelayPublish = !isDeltaEvent;
                try
                {
                    var now = DateTime.UtcNow;
                    EnsureCurrentDay(now);
                    var beforeDrank = _drankMl;
                    var settingsChanged = false;

                    if (env.Payload.TryGetProperty("dailyGoalMl", out var goalProp) && goalProp.TryGetInt32(out var newGoal))
                    {
                        // Relay values take a goal of 500–10000 ml and a sip of 50–1500 ml, and a
                        // setting only counts as changed if the clamped value differs.
                        var clampedGoal = Math.Clamp(newGoal, 500, 10000);
                        if (clampedGoal != _dailyGoalMl) { _dailyGoalMl = clampedGoal; settingsChanged = true; }
                    }
                    if (env.Payload.TryGetProperty("sipMl", out var sipProp) && sipProp.TryGetInt32(out var newSip))
                    {
                        var clampedSip = Math.Clamp(newSip, 50, 1500);
                        if (clampedSip != _sipMl) { _sipMl = clampedSip; settingsChanged = true; }
                    }

                    var appliedDrinkDelta = 0;
                    // A non-zero drinkDeltaMl wins, then a non-zero addMl; either is added and the
                    // total floored at zero. A zero delta falls through to the other keys.
                    if ((env.Payload.TryGetProperty("drinkDeltaMl", out var deltaProp) && deltaProp.TryGetInt32(out var deltaMl) && deltaMl != 0) ||
                        (env.Payload.TryGetProperty("addMl", out deltaProp) && deltaProp.TryGetInt32(out deltaMl) && deltaMl != 0))
                    {
                        _drankMl = Math.Max(0, _drankMl + deltaMl);
                        appliedDrinkDelta = deltaMl;
                    }
                    else if (env.Payload.TryGetProperty("drankMl", out var drankProp) && drankProp.TryGetInt32(out var drankMl))
                    {
                        // An absolute total becomes a delta against the previous intake, e.g. 1500
                        // received while 1000 is held gives +500 and is treated as a drink.
                        var newDrank = Math.Max(0, drankMl);
                        appliedDrinkDelta = newDrank - beforeDrank;
                        _drankMl = newDrank;
                    }

                    if (settingsChanged) UpdateSipButtons();

                    // An increase behaves like DrinkWater, with the delta used as the drink size
                    // for the next interval.
                    if (appliedDrinkDelta > 0)
                    {
                        OverlayWindow.OnWaterDrunkGlobal();
                        if (beforeDrank == 0) _dayStartUtc = now;
                        _lastDrinkUtc = now;
                        _reminderPending = false;
                        _pendingFullscreenAlert = false;
                        _isAfkPaused = false;
                        _overlay.ResetAccent();

                        if (_drankMl >= _dailyGoalMl)
                        {
                            _nextReminderUtc = null;
                        }
                        else
                        {
                            int intervalMinutes = CalculateNextIntervalMinutesAfterDrink(appliedDrinkDelta, now);
                            _nextReminderUtc = now.AddMinutes(intervalMinutes);
                        }
                    }
                    else if (_drankMl >= _dailyGoalMl)
                    {
                        // With no increase and the goal met, reminders are cleared as when the
                        // goal is reached locally.
                        _reminderPending = false;
                        _pendingFullscreenAlert = false;
                        _nextReminderUtc = null;
                        _overlay.ResetAccent();
                    }
                    else if (appliedDrinkDelta < 0 || settingsChanged)
                    {
                        // A decrease or a new goal or sip size reschedules like a local settings
                        // change.
                        RescheduleAfterSettingsChange(now);
                    }

                    // Saves locally in every case; only delta envelopes publish.
                    PersistWaterState(publishRelay: isDeltaEvent);
                    _overlay.InvalidateWaterSettingsTabCache();
                    UpdateUi();
                }
                finally { _suppressRelayPublish = false; }
            }));
        }

        /// <summary>
        /// Rewrites every text, color and enabled state from the fields; it holds no state of its
        /// own, so any change only needs to be followed by a call.
        /// </summary>
        private void UpdateUi()
        {
            var now = DateTime.UtcNow;
            var isGoalMet = _drankMl >= _dailyGoalMl;
            var drankL = _drankMl / 1000d;
            var goalL = _dailyGoalMl / 1000d;

            // The compact line shows a prompt with the sip size while a reminder is pending below
            // the goal, and liters drunk of the goal otherwise.
            _compactText.Text = !isGoalMet && _reminderPending 
                ? string.Format(LocalizationService.T("hydration.compact.thirsty"), _sipMl, drankL) 
                : string.Format(LocalizationService.T("hydration.compact.progress"), drankL, goalL);

            _volumeText.Text = string.Format(LocalizationService.T("hydration.volume"), _drankMl, _dailyGoalMl);
            _goalBar.Maximum = _dailyGoalMl;
            // Value is clamped so intake over the goal just shows a full bar.
            _goalBar.Value = Math.Clamp(_drankMl, 0, _dailyGoalMl);

            var hasWater = _drankMl > 0;
            _undoSipBtn.IsEnabled = hasWater;
            _undoSipBtn.Opacity = hasWater ? 1 : 0.35;
            _resetDrankBtn.IsEnabled = hasWater;
            _resetDrankBtn.Opacity = hasWater ? 1 : 0.35;
            
            // The confirm styling shows only while the window is still open and there is water to
            // reset.
            var confirmReset = hasWater && now < _resetConfirmUntilUtc;
            _resetDrankBtn.Content = LocalizationService.T(confirmReset ? "hydration.reset.confirm" : "common.reset");
            _resetDrankBtn.Background = confirmReset ? ConfirmResetBg : SubtleBtnBg;
            _resetDrankBtn.Foreground = confirmReset ? ConfirmResetFg : SubtleBtnFg;
            _resetDrankBtn.ToolTip = confirmReset ? LocalizationService.T("hydration.reset.day_confirm") : LocalizationService.T("hydration.reset.day");

            _snoozeBtn.IsEnabled = !isGoalMet;
            _snoozeBtn.Opacity = isGoalMet ? 0.42 : 1;

            var remMl = Math.Max(0, _dailyGoalMl - _drankMl);
            var sipsLeft = Math.Max(0, (int)Math.Ceiling(remMl / (double)Math.Max(1, _sipMl)));
            var donePct = (int)Math.Round(_drankMl / (double)Math.Max(1, _dailyGoalMl) * 100.0);

            // Status line precedence: goal met, then idle pause, then pending reminder, then the
            // countdown.
            if (isGoalMet)
            {
                _goalBar.Foreground = GoalDoneBarBrush;
                _nextReminderText.Foreground = GoalDoneTextBrush;
                _nextReminderText.Text = string.Format(LocalizationService.T("hydration.summary.goal_done"), donePct);
            }
            else if (_isAfkPaused)
            {
                _goalBar.Foreground = GoalActiveBrush;
                _nextReminderText.Foreground = AfkTextBrush;
                _nextReminderText.Text = LocalizationService.T("hydration.compact.paused");
            }
            else if (_reminderPending)
            {
                _goalBar.Foreground = GoalActiveBrush;
                _nextReminderText.Foreground = GoalActiveTextBrush;
                _nextReminderText.Text = LocalizationService.T("hydration.compact.soon");
            }
            else
            {
                _goalBar.Foreground = GoalActiveBrush;
                _nextReminderText.Foreground = GoalActiveTextBrush;
                // Minutes are rounded up and shown as at least 1, e.g. 30 seconds left shows 1;
                // with no schedule the base interval is shown instead.
                var nextMins = _nextReminderUtc.HasValue 
                    ? Math.Max(1, (int)Math.Ceiling((_nextReminderUtc.Value - now).TotalMinutes)) 
                    : GetBaseIntervalMinutes(now);
                _nextReminderText.Text = string.Format(LocalizationService.T("hydration.summary.next"), donePct, nextMins, remMl);
            }

            _goalSettingVal.Text = string.Format(LocalizationService.T("hydration.value_ml"), _dailyGoalMl);
            _sipSettingVal.Text = string.Format(LocalizationService.T("hydration.value_ml"), _sipMl);
            _autoModeBtn.Background = _autoSchedule ? ModeActiveBg : ModeInactiveBg;
            _autoModeBtn.Foreground = _autoSchedule ? ModeActiveFg : ModeInactiveFg;
            _manualModeBtn.Background = !_autoSchedule ? ModeActiveBg : ModeInactiveBg;
            _manualModeBtn.Foreground = !_autoSchedule ? ModeActiveFg : ModeInactiveFg;

            // The shared stepper's label and value follow the current mode.
            if (_autoSchedule)
            {
                _paramLabel.Text = LocalizationService.T("hydration.mode.active_hours");
                _paramSettingVal.Text = string.Format(LocalizationService.T("hydration.mode.h_d"), _activeHoursPerDay);
            }
            else
            {
                _paramLabel.Text = LocalizationService.T("hydration.mode.interval");
                _paramSettingVal.Text = string.Format(LocalizationService.T("hydration.mode.m"), _manualIntervalMinutes);
            }

            if (isGoalMet)
            {
                _calcSummaryText.Text = string.Format(LocalizationService.T("hydration.summary.goal_done"), donePct);
            }
            else if (_autoSchedule)
            {
                var baseInterval = GetBaseIntervalMinutes(now);
                _calcSummaryText.Text = string.Format(LocalizationService.T("hydration.summary.auto"), baseInterval, remMl, sipsLeft);
            }
            else
            {
                // Same doubled figure as BuildSettingsSummaryFromConfig, e.g. 60 shows as 120.
                var nextMins = Math.Clamp(_manualIntervalMinutes * 2, MinManualIntervalMinutes, MaxManualIntervalMinutes);
                _calcSummaryText.Text = string.Format(LocalizationService.T("hydration.summary.manual"), _manualIntervalMinutes, nextMins);
            }
        }

        /// <summary>
        /// Parses a stored timestamp to UTC, returning null for a blank or unparsable string.
        /// </summary>
        private static DateTime? TryParseUtc(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return null;
            // With RoundtripKind, a trailing Z parses as Utc and is returned as is; an offset
            // parses as Local and is converted; a value with neither is Unspecified, which
            // ToUniversalTime treats as local time.
            return DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)
                ? dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime() : null;
        }

        /// <summary>
        /// Main-panel button whose colors come from hex strings through CreateFrozenBrush; the
        /// action runs on every click.
        /// </summary>
        private static Button CreateButton(string text, string bgHex, string fgHex, Action onClick, bool isBold = false)
        {
            var btn = new Button
            {
                Content = text,
                Background = CreateFrozenBrush(bgHex),
                Foreground = CreateFrozenBrush(fgHex),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 5, 0),
                FontSize = 11,
                FontWeight = isBold ? FontWeights.Bold : FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            btn.Click += (_, _) => onClick();
            return btn;
        }

        /// <summary>
        /// Starts with the inactive colors; UpdateUi recolors the selected mode.
        /// </summary>
        private static Button CreateModePillButton(string text, Action onClick)
        {
            var btn = new Button
            {
                Content = text,
                Background = ModeInactiveBg,
                Foreground = ModeInactiveFg,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 2.5, 8, 2.5),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            btn.Click += (_, _) => onClick();
            return btn;
        }

        /// <summary>
        /// Small fixed-size button used for the plus and minus steppers.
        /// </summary>
        private static Button CreateMiniStepBtn(string text, Action onClick)
        {
            var btn = new Button
            {
                Content = text,
                Background = SubtleBtnBg,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Width = 21, Height = 19, Padding = new Thickness(0),
                FontSize = 11.5, FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };
            btn.Click += (_, _) => onClick();
            return btn;
        }

        /// <summary>
        /// Catches up on a date change and reloads settings from config, keeping the current
        /// reminder time.
        /// </summary>
        public void OnActivate()
        {
            var now = DateTime.UtcNow;
            EnsureCurrentDay(now);
            ReloadFromConfig(reschedule: false);
        }

        /// <summary>
        /// Leaving the module cancels an armed reset and returns to the main panel.
        /// </summary>
        public void OnDeactivate()
        {
            _resetConfirmUntilUtc = DateTime.MinValue;
            ToggleSettingsView(false);
        }

        /// <summary>
        /// Stops the timer and detaches the static fullscreen handler.
        /// </summary>
        public void Dispose()
        {
            _checkTimer.Stop();
            OverlayWindow.FullscreenStateChanged -= _fullscreenHandler;
        }

        /// <summary>
        /// Parses #RRGGBB or #AARRGGBB; the cast throws if the result is not a SolidColorBrush.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(string hex)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            // A frozen brush cannot be changed, which lets the static brushes be shared across
            // controls.
            if (brush.CanFreeze) brush.Freeze();
            return brush;
        }
    }
}
