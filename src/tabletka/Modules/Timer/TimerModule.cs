/*
 * Runs one countdown timer for the overlay island, shown as a compact line with a pause button and
 * as an expanded panel with a clickable time display, start/pause and reset buttons and five
 * minute presets. While it runs, the countdown is held as a UTC end time, and a 200 ms
 * DispatcherTimer works out the remaining time from that end time instead of counting down. Local
 * changes end in SaveTimerState, which writes a JSON file and, unless a relay change is being
 * applied, also queues a relay snapshot. Relay envelopes are applied on the overlay's dispatcher.
 * The saved file is read once, at construction.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using tabletka.Models;
using tabletka.Services;
using App.Services;

namespace tabletka.Modules.Timer
{
    public class TimerModule : IIslandModule, IDisposable
    {
        private readonly Core.OverlayWindow _overlay;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Full length of one countdown, restored by reset and by starting from zero; presets, the
        /// mouse wheel, relay messages and the saved file replace it.
        /// </summary>
        private TimeSpan _totalDuration = TimeSpan.FromMinutes(25);
        /// <summary>
        /// Time left. While running it is refreshed from _targetEndUtc on each tick, so between
        /// ticks it can be up to one interval (200 ms) out of date.
        /// </summary>
        private TimeSpan _remaining = TimeSpan.FromMinutes(25);
        /// <summary>
        /// Wall-clock end of the current run. It is only set when a run starts and only read while
        /// _isRunning is true, so MinValue just means no run yet.
        /// </summary>
        private DateTime _targetEndUtc = DateTime.MinValue;
        private bool _isRunning = false;
        /// <summary>
        /// While true, the wheel over the time display changes the minutes. Entering this mode
        /// stops the countdown.
        /// </summary>
        private bool _isEditingMinutes = false;
        /// <summary>
        /// Set only while a relay envelope is being applied, so that SaveTimerState writes the file
        /// without queuing a snapshot back to the relay.
        /// </summary>
        private bool _suppressRelayPublish;

        /// <summary>
        /// One per-user state file under the local application data folder, shared by
        /// SaveTimerState and LoadTimerState.
        /// </summary>
        private static readonly string _timerStatePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "tabletka", "timer_state.json");

        /// <summary>
        /// Shape of the persisted record. It is written as a one-element array, and LoadTimerState
        /// reads only the first element.
        /// </summary>
        private sealed class SavedTimerItem
        {
            public string Label { get; set; } = "Pomodoro";
            /// <summary>
            /// When running this is the real end time; when stopped it is a projected end (now plus
            /// remaining), which LoadTimerState ignores in favour of RemainingSeconds.
            /// </summary>
            public DateTime EndUtc { get; set; }
            public double TotalSeconds { get; set; }
            public double RemainingSeconds { get; set; }
            public bool IsRunning { get; set; }
        }
        
        private readonly TextBlock _compactText;
        private readonly Button _compactPauseBtn;
        private readonly Border _timeDisplayPill;
        private readonly TextBlock _bigTimeText;
        private readonly TextBlock _editHintText;
        private readonly Button _startPauseBtn;

        public string Name => LocalizationService.T("timer_module_name");
        public UIElement CompactView { get; }
        public UIElement ExpandedView { get; }

        public TimerModule(Core.OverlayWindow overlay)
        {
            _overlay = overlay;

            // --- Compact View ---
            _compactText = new TextBlock
            {
                Text = "25:00",
                Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = LocalizationService.T("timer_this_island")
            };
            var compactPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Hidden until UpdateUi sees a running timer with time left.
            _compactPauseBtn = new Button
            {
                Content = "⏸",
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(6, 0, 0, 0),
                FontSize = 10.5,
                Cursor = System.Windows.Input.Cursors.Hand,
                Visibility = Visibility.Collapsed
            };
            _compactPauseBtn.Click += (_, e) =>
            {
                // Marked handled so the click on this button stays here and does not reach
                // elements above it in the compact view.
                e.Handled = true;
                ToggleStartPause();
            };
            compactPanel.Children.Add(_compactText);
            compactPanel.Children.Add(_compactPauseBtn);
            CompactView = compactPanel;

            // Plain assignment, so the router keeps only the most recently constructed module's
            // handlers.
            RelayCommandRouter.TimerEnvelopeHandler = OnRelayTimerEnvelope;
            RelayCommandRouter.TimerSnapshotPublisher = PublishTimerStateToRelay;

            // --- Expanded View ---
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Timer display & controls
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Presets grid

            var topControls = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            
            // Big Timer Display (Click to edit)
            _timeDisplayPill = ThemeBrushes.CreatePill(new Thickness(10, 2, 10, 2), new Thickness(0), 10, true);
            _timeDisplayPill.Cursor = System.Windows.Input.Cursors.Hand;
            _timeDisplayPill.ToolTip = LocalizationService.T("timer_click_to_edit");
            var timeDisplayStack = new StackPanel { Orientation = Orientation.Vertical };
            
            _bigTimeText = new TextBlock
            {
                Text = "25:00",
                Foreground = Brushes.White,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            _editHintText = new TextBlock
            {
                Text = LocalizationService.T("timer_click_to_edit"),
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 9,
                FontWeight = FontWeights.SemiBold
            };

            timeDisplayStack.Children.Add(_bigTimeText);
            timeDisplayStack.Children.Add(_editHintText);
            _timeDisplayPill.Child = timeDisplayStack;

            // Each click flips edit mode. Marked handled so the click stops at the pill instead of
            // bubbling up.
            _timeDisplayPill.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                ToggleMinuteEditMode(!_isEditingMinutes);
            };
            _timeDisplayPill.PreviewMouseWheel += TimeDisplay_PreviewMouseWheel;
            DockPanel.SetDock(_timeDisplayPill, Dock.Left);

            // Controls panel
            var timerActionsPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            
            _startPauseBtn = new Button
            {
                Content = LocalizationService.T("timer_start"),
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                Foreground = new SolidColorBrush(Color.FromRgb(9, 10, 14)),
                Padding = new Thickness(11, 5, 11, 5),
                Margin = new Thickness(0, 0, 6, 0),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = LocalizationService.T("timer_start_tooltip")
            };
            _startPauseBtn.Click += (_, _) => ToggleStartPause();

            var resetBtn = new Button
            {
                Content = "↺",
                Background = new SolidColorBrush(Color.FromArgb(26, 226, 232, 240)),
                Foreground = Brushes.White,
                Padding = new Thickness(9, 5, 9, 5),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = LocalizationService.T("timer_reset_tooltip")
            };
            resetBtn.Click += (_, _) => ResetTimer();

            timerActionsPanel.Children.Add(_startPauseBtn);
            timerActionsPanel.Children.Add(resetBtn);
            
            topControls.Children.Add(_timeDisplayPill);
            topControls.Children.Add(timerActionsPanel);
            Grid.SetRow(topControls, 0);

            // Presets grid
            var presetGrid = new UniformGrid { Columns = 5 };
            int[] presets = { 5, 15, 25, 45, 60 };
            // Each lambda captures its own loop variable, so the 5, 15, 25, 45 and 60 buttons each
            // set their own minute count.
            foreach (var targetMins in presets)
            {
                var presetBtn = new Button
                {
                    Content = string.Format(LocalizationService.T("timer_preset_format"), targetMins),
                    Background = new SolidColorBrush(Color.FromArgb(22, 226, 232, 240)),
                    Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    Margin = new Thickness(2),
                    Padding = new Thickness(4, 5, 4, 5),
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = string.Format(LocalizationService.T("timer_preset_tooltip_format"), targetMins)
                };
                presetBtn.Click += (_, _) => SetMinutes(targetMins);
                presetGrid.Children.Add(presetBtn);
            }
            Grid.SetRow(presetGrid, 1);

            grid.Children.Add(topControls);
            grid.Children.Add(presetGrid);
            ExpandedView = grid;

            // 200 ms keeps the shown seconds close to real time; the value itself comes from
            // _targetEndUtc, so a missed or late tick loses no time.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _timer.Tick += OnTick;

            // Runs after _timer and _startPauseBtn exist, because restoring a running timer starts
            // the timer and changes the button text. UpdateUi then draws whatever state was
            // restored.
            LoadTimerState();
            UpdateUi();
        }

        /// <summary>
        /// Persists the current state and, outside relay handling, publishes it. All exceptions are
        /// swallowed, so a failed write never interrupts the UI action that called this.
        /// </summary>
        private void SaveTimerState()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_timerStatePath)!);
                var item = new SavedTimerItem
                {
                    Label = LocalizationService.T("timer_module_name"),
                    EndUtc = _isRunning ? _targetEndUtc : DateTime.UtcNow.Add(_remaining),
                    TotalSeconds = _totalDuration.TotalSeconds,
                    RemainingSeconds = _remaining.TotalSeconds,
                    IsRunning = _isRunning
                };
                JsonFileStore.Save(_timerStatePath, new[] { item }, null);
                if (!_suppressRelayPublish)
                {
                    PublishTimerStateToRelay();
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the relay snapshot from the current fields. While running, the time left is
        /// measured against the end time rather than taken from _remaining, which can lag by one
        /// tick.
        /// </summary>
        private void PublishTimerStateToRelay()
        {
            var remainingSec = _isRunning
                ? Math.Max(0, (_targetEndUtc - DateTime.UtcNow).TotalSeconds)
                : Math.Max(0, _remaining.TotalSeconds);
            // Status has three values. For a 1500 s duration: any running state is "running"; 600
            // s left when stopped is "paused"; 1499.7 s left (within 0.5 s of full) or 0.2 s left
            // is "idle".
            var status = _isRunning
                ? "running"
                : remainingSec > 0.5 && remainingSec < _totalDuration.TotalSeconds - 0.5
                    ? "paused"
                    : "idle";
            // SpecifyKind makes sure the end time is taken as UTC even when its Kind is not Utc
            // (for example after loading from JSON), so no local offset slips into the Unix
            // milliseconds. The value is 0 when not running.
            long endMs = _isRunning
                ? new DateTimeOffset(DateTime.SpecifyKind(_targetEndUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds()
                : 0;

            RelaySyncService.Instance.Enqueue("snapshot", "timer_state", new
            {
                timer = LocalizationService.T("timer_module_name"),
                status,
                running = _isRunning,
                durationMs = (long)Math.Round(_totalDuration.TotalMilliseconds),
                remainingMs = (long)Math.Round(remainingSec * 1000),
                targetEndUtcMs = endMs,
                totalSeconds = Math.Round(_totalDuration.TotalSeconds, 1),
                remainingSeconds = Math.Round(remainingSec, 1),
                targetEndUtcIso = _isRunning ? _targetEndUtc.ToString("o") : string.Empty
            });
        }

        /// <summary>
        /// Applies a relay envelope whose payload is a JSON object. It reads "action" first, then
        /// "status", then falls back to raw totalSecs/remainingSecs/isRunning fields. Non-object
        /// payloads are dropped before any UI work is queued.
        /// </summary>
        private void OnRelayTimerEnvelope(RelayEnvelope env)
        {
            if (env.Payload.ValueKind != System.Text.Json.JsonValueKind.Object)
                return;

            // BeginInvoke queues the work on the overlay's dispatcher, where the DispatcherTimer
            // and the controls live, and returns without waiting for it.
            _overlay.Dispatcher.BeginInvoke(new Action(() =>
            {
                _suppressRelayPublish = true;
                try
                {
                    // A missing property and a JSON null both become an empty string. Trimming and
                    // lowercasing make " Timer_Start " match "timer_start".
                    var action = env.Payload.TryGetProperty("action", out var actionEl)
                        ? (actionEl.GetString() ?? "").Trim().ToLowerInvariant()
                        : "";
                    var status = env.Payload.TryGetProperty("status", out var statusEl)
                        ? (statusEl.GetString() ?? "").Trim().ToLowerInvariant()
                        : "";

                    if (action == "timer_start")
                    {
                        // A totalSecs of at least 10 starts a fresh run of that length. Otherwise
                        // the run resumes from the time left, refilled to the full duration if it
                        // had reached zero.
                        if (env.Payload.TryGetProperty("totalSecs", out var tsEl) && tsEl.TryGetDouble(out var ts) && ts >= 10)
                        {
                            _totalDuration = TimeSpan.FromSeconds(ts);
                            _remaining = _totalDuration;
                        }
                        else if (_remaining <= TimeSpan.Zero)
                            _remaining = _totalDuration;

                        _targetEndUtc = DateTime.UtcNow.Add(_remaining);
                        _isRunning = true;
                        _timer.Start();
                        _startPauseBtn.Content = LocalizationService.T("timer_pause");
                    }
                    else if (action == "timer_pause")
                    {
                        // Pausing a timer that is already stopped changes nothing, but the state
                        // is still saved and redrawn below.
                        if (_isRunning)
                        {
                            _remaining = TimeSpan.FromSeconds(Math.Max(0, (_targetEndUtc - DateTime.UtcNow).TotalSeconds));
                            _isRunning = false;
                            _timer.Stop();
                            _startPauseBtn.Content = LocalizationService.T("timer_start");
                        }
                    }
                    else if (action == "timer_reset")
                    {
                        _isRunning = false;
                        _timer.Stop();
                        _remaining = _totalDuration;
                        _startPauseBtn.Content = LocalizationService.T("timer_start");
                    }
                    else if (!string.IsNullOrEmpty(status))
                    {
                        // durationMs is used before totalSecs, and the thresholds are 5000 ms and
                        // 5 s. So {"durationMs":3000,"totalSecs":90} sets 90 seconds, while a
                        // payload with neither field keeps the current duration.
                        if (env.Payload.TryGetProperty("durationMs", out var dmsEl)
                            && dmsEl.TryGetInt64(out var dms)
                            && dms >= 5000)
                        {
                            _totalDuration = TimeSpan.FromMilliseconds(dms);
                        }
                        else if (env.Payload.TryGetProperty("totalSecs", out var tsEl)
                                 && tsEl.TryGetDouble(out var ts)
                                 && ts >= 5)
                        {
                            _totalDuration = TimeSpan.FromSeconds(ts);
                        }

                        if (status == "running")
                        {
                            // An absolute end time is used before a relative remainingMs. For
                            // example, targetEndMs 30 s in the future leaves about 30 s, and the
                            // local end is the sender's end time, not one recomputed from now.
                            if (env.Payload.TryGetProperty("targetEndMs", out var teEl)
                                && teEl.TryGetInt64(out var endMs)
                                && endMs > 0)
                            {
                                var endUtc = DateTimeOffset.FromUnixTimeMilliseconds(endMs).UtcDateTime;
                                var rem = endUtc - DateTime.UtcNow;
                                _remaining = rem > TimeSpan.Zero ? rem : TimeSpan.Zero;
                                _targetEndUtc = endUtc;
                            }
                            else if (env.Payload.TryGetProperty("remainingMs", out var remMsEl)
                                     && remMsEl.TryGetInt64(out var remMs)
                                     && remMs > 0)
                            {
                                _remaining = TimeSpan.FromMilliseconds(remMs);
                                _targetEndUtc = DateTime.UtcNow.Add(_remaining);
                            }
                            else
                                _remaining = TimeSpan.Zero;
                            // A "running" snapshot whose end has already passed, or that gives no
                            // time left, resets the timer to full, stopped, instead of starting
                            // against an old end time and firing the alarm locally.
                            if (_remaining > TimeSpan.Zero)
                            {
                                _isRunning = true;
                                _timer.Start();
                                _startPauseBtn.Content = LocalizationService.T("timer_pause");
                            }
                            else
                            {
                                _isRunning = false;
                                _timer.Stop();
                                _remaining = _totalDuration;
                                _startPauseBtn.Content = LocalizationService.T("timer_start");
                            }
                        }
                        else if (status == "paused")
                        {
                            if (env.Payload.TryGetProperty("remainingMs", out var remMsEl)
                                && remMsEl.TryGetInt64(out var remMs))
                            {
                                // Clamped into [0, duration], so for a 25-minute duration
                                // remainingMs 2,000,000 becomes 1,500,000. If remainingMs is
                                // absent, the local time left is kept as it is.
                                _remaining = TimeSpan.FromMilliseconds(Math.Clamp(remMs, 0L, (long)_totalDuration.TotalMilliseconds));
                            }
                            _isRunning = false;
                            _timer.Stop();
                            _startPauseBtn.Content = LocalizationService.T("timer_start");
                        }
                        else
                        {
                            // Any other status, such as "idle", resets to a full, stopped timer.
                            _isRunning = false;
                            _timer.Stop();
                            _remaining = _totalDuration;
                            _startPauseBtn.Content = LocalizationService.T("timer_start");
                        }
                    }
                    else
                    {
                        // timer_set, or a payload without "action" (only totalSecs + remainingSecs + isRunning)
                        if (env.Payload.TryGetProperty("totalSecs", out var tsEl) && tsEl.TryGetDouble(out var ts) && ts >= 10)
                            _totalDuration = TimeSpan.FromSeconds(ts);
                        // remainingSecs is clamped against the duration that may have just been
                        // set above, so it is read after totalSecs.
                        if (env.Payload.TryGetProperty("remainingSecs", out var remEl) && remEl.TryGetDouble(out var rem))
                            _remaining = TimeSpan.FromSeconds(Math.Clamp(rem, 0d, _totalDuration.TotalSeconds));
                        // The value kind is checked first because GetBoolean throws on anything
                        // other than a JSON true or false.
                        if (env.Payload.TryGetProperty("isRunning", out var runEl)
                            && (runEl.ValueKind == System.Text.Json.JsonValueKind.True || runEl.ValueKind == System.Text.Json.JsonValueKind.False))
                        {
                            // A run is only started when time is left; isRunning true with zero
                            // remaining leaves the timer stopped.
                            if (runEl.GetBoolean() && _remaining > TimeSpan.Zero)
                            {
                                _targetEndUtc = DateTime.UtcNow.Add(_remaining);
                                _isRunning = true;
                                _timer.Start();
                                _startPauseBtn.Content = LocalizationService.T("timer_pause");
                            }
                            else
                            {
                                _isRunning = false;
                                _timer.Stop();
                                _startPauseBtn.Content = LocalizationService.T("timer_start");
                            }
                        }
                    }

                    UpdateUi();
                    // Saved while _suppressRelayPublish is still true, so the file is written and
                    // no snapshot is echoed back.
                    SaveTimerState();
                }
                finally
                {
                    // Cleared in finally, so an exception while reading the payload cannot leave
                    // local changes permanently unpublished.
                    _suppressRelayPublish = false;
                }
            }));
        }

        /// <summary>
        /// Restores the saved state at construction. A missing file, an empty array, a non-positive
        /// total or any read error leaves the 25-minute defaults in place.
        /// </summary>
        private void LoadTimerState()
        {
            try
            {
                if (!File.Exists(_timerStatePath)) return;

                var items = JsonFileStore.Load<SavedTimerItem[]>(_timerStatePath, null);
                var item = items != null && items.Length > 0 ? items[0] : null;
                if (item == null || item.TotalSeconds <= 0) return;

                // The duration is clamped to 60 to 10800 seconds (1 to 180 minutes). A saved
                // 30-second duration comes back as 60 seconds, and 4 hours comes back as 3 hours.
                _totalDuration = TimeSpan.FromSeconds(Math.Clamp(item.TotalSeconds, 60, 10800));

                if (item.IsRunning && item.EndUtc > DateTime.MinValue)
                {
                    var remaining = item.EndUtc - DateTime.UtcNow;
                    // Only more than one second left counts as still running. An end time 0.8 s
                    // away is treated as already expired.
                    if (remaining.TotalSeconds > 1)
                    {
                        _remaining = remaining;
                        _targetEndUtc = item.EndUtc;
                        _isRunning = true;
                        _startPauseBtn.Content = LocalizationService.T("timer_pause");
                        _timer.Start();
                    }
                    else
                    {
                        // timer expired while app was closed
                        _remaining = TimeSpan.Zero;
                        _isRunning = false;
                        _startPauseBtn.Content = LocalizationService.T("timer_start");
                        // Saved immediately so the file no longer says running. Since this is
                        // outside relay handling, it also publishes a snapshot.
                        SaveTimerState();
                    }
                }
                else
                {
                    // A stopped timer resumes from its saved remaining seconds, clamped into the
                    // restored duration. Zero remaining is shown as a full timer.
                    _remaining = TimeSpan.FromSeconds(Math.Clamp(item.RemainingSeconds, 0, _totalDuration.TotalSeconds));
                    if (_remaining <= TimeSpan.Zero) _remaining = _totalDuration;
                    _isRunning = false;
                    _startPauseBtn.Content = LocalizationService.T("timer_start");
                }
            }
            catch { }
        }

        /// <summary>
        /// Switching edit mode on stops any run without recomputing _remaining, so the last tick's
        /// value is kept. Either direction restyles the time display, saves and redraws.
        /// </summary>
        private void ToggleMinuteEditMode(bool enable)
        {
            _isEditingMinutes = enable;
            if (_isEditingMinutes)
            {
                _isRunning = false;
                _timer.Stop();
                _startPauseBtn.Content = LocalizationService.T("timer_start");
                
                _timeDisplayPill.Tag = "EditActive";
                _timeDisplayPill.Background = new SolidColorBrush(Color.FromArgb(40, 56, 189, 248));
                _timeDisplayPill.BorderBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                _bigTimeText.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                _editHintText.Text = LocalizationService.T("timer_edit_active");
                _editHintText.Foreground = new SolidColorBrush(Color.FromRgb(125, 211, 252));
            }
            else
            {
                _timeDisplayPill.Tag = null;
                _timeDisplayPill.Background = new SolidColorBrush(Color.FromArgb(20, 226, 232, 240));
                _timeDisplayPill.BorderBrush = new SolidColorBrush(Color.FromArgb(40, 226, 232, 240));
                _bigTimeText.Foreground = Brushes.White;
                _editHintText.Text = LocalizationService.T("timer_click_to_edit");
                _editHintText.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            }
            SaveTimerState();
            UpdateUi();
        }

        private void TimeDisplay_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!_isEditingMinutes) return;

            // Shift makes each wheel notch 5 minutes instead of 1.
            var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 5 : 1;
            var delta = e.Delta > 0 ? step : -step;
            // Minutes are based on the time left, not the duration, with a floor of 1. For
            // example, 24:40 left rounds to 25, and one Shift notch up sets 30. With 0:20 left it
            // starts from 1, so one notch up sets 2.
            var currentMins = Math.Max(1, (int)Math.Round(_remaining.TotalMinutes));
            // The 1 to 180 minute range matches the 10800-second ceiling that LoadTimerState
            // applies.
            var newMins = Math.Clamp(currentMins + delta, 1, 180);

            _totalDuration = TimeSpan.FromMinutes(newMins);
            // Every wheel step turns the timer back into a full, fresh countdown of the new
            // length.
            _remaining = _totalDuration;
            _overlay.ResetAccent();
            SaveTimerState();
            UpdateUi();
            // Marked handled so the wheel does not also scroll whatever contains the display.
            e.Handled = true;
        }

        private void SetMinutes(int minutes)
        {
            // Leaving edit mode saves once; the save below records the new preset, so the state is
            // written twice.
            ToggleMinuteEditMode(false);
            _isRunning = false;
            _timer.Stop();
            _totalDuration = TimeSpan.FromMinutes(minutes);
            _remaining = _totalDuration;
            _startPauseBtn.Content = LocalizationService.T("timer_start");
            _overlay.ResetAccent();
            SaveTimerState();
            UpdateUi();
        }

        private void ToggleStartPause()
        {
            if (_isEditingMinutes) ToggleMinuteEditMode(false);

            // Refilled before the flip, so pressing start after a finished countdown starts a full
            // new run.
            if (_remaining <= TimeSpan.Zero) _remaining = _totalDuration;

            _isRunning = !_isRunning;
            if (_isRunning)
            {
                // A new end time is computed on every start, so paused time is never counted.
                _targetEndUtc = DateTime.UtcNow.Add(_remaining);
                _timer.Start();
                _startPauseBtn.Content = LocalizationService.T("timer_pause");
                _overlay.ResetAccent();
            }
            else
            {
                // Pausing keeps the value from the last tick and does not measure it again against
                // _targetEndUtc.
                _timer.Stop();
                _startPauseBtn.Content = LocalizationService.T("timer_start");
            }
            SaveTimerState();
            UpdateUi();
        }

        private void ResetTimer()
        {
            ToggleMinuteEditMode(false);
            _isRunning = false;
            _timer.Stop();
            _remaining = _totalDuration;
            _startPauseBtn.Content = LocalizationService.T("timer_start");
            _overlay.ResetAccent();
            SaveTimerState();
            UpdateUi();
        }

        private void OnTick(object? sender, EventArgs e)
        {
            // Time left is always worked out from the end time. For example, an end 61.3 s away
            // makes _remaining 61.3 s, displayed as 01:02.
            var delta = _targetEndUtc - DateTime.UtcNow;
            if (delta.TotalSeconds > 0)
            {
                _remaining = delta;
                UpdateUi();
            }
            else
            {
                // At or past the end, the state is zeroed and saved before the bell and flashes,
                // so the file and relay already show a finished timer when the alert fires.
                _remaining = TimeSpan.Zero;
                _isRunning = false;
                _timer.Stop();
                _startPauseBtn.Content = LocalizationService.T("timer_start");
                SaveTimerState();
                UpdateUi();
                
                SoundEffects.PlayBell();
                _overlay.RequestAttention(this, Color.FromRgb(251, 113, 133), true);
                _overlay.TriggerMultipleFlash(Color.FromRgb(251, 113, 133), Color.FromRgb(225, 29, 72), false);
            }
        }

        private void UpdateUi()
        {
            // Seconds are rounded up, so 0.2 s left shows 00:01 and 00:00 appears only once the
            // countdown is really over.
            var displayRemaining = TimeSpan.FromSeconds(Math.Max(0, (int)Math.Ceiling(_remaining.TotalSeconds)));

            string timeText;
            // Hours are shown from one hour upward. For example, 5400 s becomes "01:30:00", while
            // 1500 s stays "25:00", because Minutes and Seconds are the components left after
            // whole hours.
            if (displayRemaining.TotalHours >= 1)
                timeText = $"{(int)displayRemaining.TotalHours:D2}:{displayRemaining.Minutes:D2}:{displayRemaining.Seconds:D2}";
            else
                timeText = $"{displayRemaining.Minutes:D2}:{displayRemaining.Seconds:D2}";

            _bigTimeText.Text = timeText;

            if (_isEditingMinutes)
                _compactText.Text = string.Format(LocalizationService.T("timer_compact_edit"), timeText);
            else
                _compactText.Text = _isRunning
                    ? LocalizationService.T("timer_compact_running_prefix") + timeText
                    : LocalizationService.T("timer_compact_paused_prefix") + timeText;

            // The compact pause button shows only during a run with time left. A stopped timer is
            // resumed from the expanded panel.
            _compactPauseBtn.Visibility = _isRunning && _remaining.TotalSeconds > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            _compactPauseBtn.Content = _isRunning ? "⏸" : "▶";
        }

        public void OnActivate() => UpdateUi();
        /// <summary>
        /// Leaving the island ends minute editing, which saves and restyles the display. A running
        /// countdown keeps going because it was not in edit mode.
        /// </summary>
        public void OnDeactivate()
        {
            if (_isEditingMinutes) ToggleMinuteEditMode(false);
        }
        /// <summary>
        /// Saving before stopping stores a running timer with its end time, so the next start
        /// resumes it, or treats it as expired if that end time has passed.
        /// </summary>
        public void Dispose()
        {
            SaveTimerState();
            _timer.Stop();
        }
    }
}
