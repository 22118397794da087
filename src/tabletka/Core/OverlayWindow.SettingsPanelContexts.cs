/*
 * Backs the overlay's settings panel and metric cards with small context objects that hold the
 * controls, settings values and owner window that their event handlers need. Clicking a metric
 * card swaps the card's content for a process inspector that is shared across cards; the card's
 * previous content is kept so that RestoreHostCard can put it back. The relay handlers read and
 * write RelayAuthStore, drive RelaySyncService, run pairing through an HTTP POST followed by a QR
 * dialog, and show each connection state in its own text and color. The sensor-interval,
 * module-search, hydration and display handlers change ConfigService.Current or module state, then
 * repaint their own buttons or refresh the settings views.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using App.Services;
using Resources;
using tabletka.Models;
using tabletka.Modules.Hydration;
using tabletka.Services;

#nullable disable
namespace tabletka.Core;

public partial class OverlayWindow : Window
{
    private sealed partial class CardProcessContext
    {
        /// <summary>
        /// Uses targetCard when it is set; otherwise it searches the window content for the active
        /// card. When no card is found, it falls back to the collapsed pill and stops.
        /// </summary>
        internal void ApplyInspectorToCard()
        {
            // The inspector is created lazily, and one instance is reused for whichever card
            // currently hosts it.
            if (HostWindow._cardProcessInspector == null)
            {
                HostWindow._cardProcessInspector = new ProcessInspectorOverlay();
            }

            Border card = targetCard ?? FindActiveCardBorder(HostWindow.Content as DependencyObject);
            if (card == null)
            {
                // The fallback call's result is not awaited, so this method returns straight away.
                HostWindow.ShowCollapsedPillProcessFallbackAsync(kind);
                return;
            }

            // Only one card may host the inspector at a time. The previous host is restored first,
            // because the lines below overwrite _suspendedCardContent and would otherwise lose
            // that card's original child.
            if (HostWindow._activeHostCard != null && HostWindow._activeHostCard != card)
            {
                HostWindow.RestoreHostCard();
            }

            // This guard stops a second call on the same card from saving the inspector itself as
            // the suspended content.
            if (card.Child != HostWindow._cardProcessInspector)
            {
                HostWindow._activeHostCard = card;
                HostWindow._suspendedCardContent = card.Child;
                card.Child = HostWindow._cardProcessInspector;
            }

            // RestoreHostCard is passed as a delegate, so the inspector is given the means to hand
            // the card back to its saved content.
            HostWindow._cardProcessInspector.ShowProcesses(kind, HostWindow.RestoreHostCard);
        }
    }

    /// <summary>
    /// Holds the state for one metric tile's click handler: the clicked element, the metric it
    /// shows and the window that owns it.
    /// </summary>
    private sealed class MetricClickContext
    {
        public FrameworkElement clickTarget;
        public MetricKind metricKind;
        public OverlayWindow TileOwner;

        internal void OnCardClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the mouse event from bubbling on to handlers on the
            // card's ancestors.
            e.Handled = true;
            // Walks up from the clicked element to its enclosing card border, and hands that
            // border to ShowTopProcessesInCard as the target card.
            Border card = FindParentCardBorder(clickTarget);
            TileOwner.ShowTopProcessesInCard(metricKind, card);
        }
    }

    /// <summary>
    /// Holds the relay panel's controls for its handlers. Each handler reloads RelayAuthStore
    /// instead of caching it, so the handlers see each other's saved changes.
    /// </summary>
    private sealed class RelayPanelHandlers
    {
        public TextBlock statusValue;
        public SolidColorBrush textMuted;
        public TextBox httpBox;
        public TextBox wsBox;
        public OverlayWindow PanelOwner;
        public Button pairBtn;
        public StackPanel panel;

        /// <summary>
        /// Checks in order: override text, then not paired, then Android online, then connected,
        /// then paired but disconnected. For example, when the device is paired and connected but
        /// Android is offline, the text is kpf formatted with RoomId.
        /// </summary>
        internal void UpdateStatus(string overrideText = null, Color? overrideColor = null)
        {
            RelayAuthState auth = RelayAuthStore.Load();
            if (!string.IsNullOrEmpty(overrideText))
            {
                statusValue.Text = string.Format(LocalizationService.T(UiStrings.kpc()), overrideText);
                // When overrideColor is null, the override text uses the same color as the
                // Android-online state.
                statusValue.Foreground = new SolidColorBrush(overrideColor ?? Color.FromRgb(52, 211, 153));
                return;
            }

            if (!auth.IsPaired)
            {
                statusValue.Text = LocalizationService.T(UiStrings.kpd());
                // The unpaired state uses the panel's muted text brush instead of a state color.
                statusValue.Foreground = textMuted;
                return;
            }

            if (RelaySyncService.Instance.IsAndroidOnline)
            {
                statusValue.Text = string.Format(LocalizationService.T(UiStrings.kpe()), auth.RoomId);
                statusValue.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
                return;
            }

            if (RelaySyncService.Instance.IsConnected)
            {
                statusValue.Text = string.Format(LocalizationService.T(UiStrings.kpf()), auth.RoomId);
                statusValue.Foreground = new SolidColorBrush(Color.FromRgb(96, 165, 250));
                return;
            }

            // Reached only when the device is paired but RelaySyncService is not connected.
            statusValue.Text = string.Format(LocalizationService.T(UiStrings.kpg()), auth.RoomId);
            statusValue.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
        }

        /// <summary>
        /// A blank box leaves the stored URL unchanged. The HTTP URL loses its surrounding
        /// whitespace and all trailing slashes, so "x//" becomes "x" before a path is appended to
        /// it during pairing.
        /// </summary>
        internal void SaveRelaySettings()
        {
            RelayAuthState auth = RelayAuthStore.Load();
            string httpUrl = httpBox.Text.Trim().TrimEnd('/');
            string wsUrl = wsBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(httpUrl))
            {
                auth.RelayHttpUrl = httpUrl;
            }
            if (!string.IsNullOrWhiteSpace(wsUrl))
            {
                auth.RelayWsUrl = wsUrl;
            }
            RelayAuthStore.Save(auth);
        }

        /// <summary>
        /// Publishing needs a live connection; otherwise it shows a status message and stops.
        /// </summary>
        internal void OnPublishStateClick(object sender, RoutedEventArgs e)
        {
            if (!RelaySyncService.Instance.IsConnected)
            {
                UpdateStatus(LocalizationService.T(UiStrings.kph()), Color.FromRgb(251, 191, 36));
                return;
            }

            // The full state is published only when Enqueue returns true, and the publish call is
            // not awaited.
            if (RelaySyncService.Instance.Enqueue(UiStrings.gbv(), UiStrings.kpi(), new KeyValueEntry<string, string>(Environment.MachineName, UiStrings.gco()), null))
            {
                RelayCommandRouter.PublishPcFullStateAsync();
                UpdateStatus(LocalizationService.T(UiStrings.kpj()), Color.FromRgb(52, 211, 153));
            }
        }

        /// <summary>
        /// Settings are saved before the restart, so the restart uses the new URLs. The restart
        /// runs only when the device is paired, but the status is refreshed in both cases.
        /// </summary>
        internal async void OnApplyRelaySettingsClick(object sender, RoutedEventArgs e)
        {
            SaveRelaySettings();
            if (RelayAuthStore.Load().IsPaired)
            {
                PanelOwner.EnsureRelayModulesInitialized();
                await RelaySyncService.Instance.RestartAsync();
            }
            UpdateStatus();
        }

        internal async void OnUnpairClick(object sender, RoutedEventArgs e)
        {
            // Pairing is cleared before the stop, so the UpdateStatus call that follows reads the
            // unpaired state.
            RelayAuthStore.ClearPairing();
            await RelaySyncService.Instance.StopAsync();
            UpdateStatus();
        }

        /// <summary>
        /// Pairing flow: save the URLs, request a pair code and device token over HTTP, store them,
        /// restart the relay, then show the QR dialog.
        /// </summary>
        internal async void OnPairClick(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole flow to block a second request, and the
            // finally block enables it again on every path.
            pairBtn.IsEnabled = false;
            try
            {
                SaveRelaySettings();
                RelayAuthState auth = RelayAuthStore.Load();
                UpdateStatus(LocalizationService.T(UiStrings.ldw()), Color.FromRgb(96, 165, 250));
                // A null RoomId is sent as an empty string, so the JSON field is never null.
                string json = JsonSerializer.Serialize(new PairInitRequest
                {
                    DeviceId = auth.DeviceId,
                    DeviceName = Environment.MachineName,
                    RoomId = auth.RoomId ?? string.Empty
                });

                // The endpoint path is appended directly to RelayHttpUrl, which relies on the
                // trailing slashes that SaveRelaySettings removed.
                using var content = new StringContent(json, Encoding.UTF8, UiStrings.iid());
                using HttpResponseMessage response = await HttpCache.ApiClient().PostAsync(auth.RelayHttpUrl + UiStrings.ldx(), content);
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // On failure, the numeric HTTP status code, such as 404, is shown in the error
                    // text.
                    UpdateStatus(string.Format(LocalizationService.T(UiStrings.ldy()), (int)response.StatusCode), Color.FromRgb(248, 113, 113));
                    return;
                }

                // Property names are matched case-insensitively, so the server's casing does not
                // have to match PairInitResponse.
                PairInitResponse pair = JsonSerializer.Deserialize<PairInitResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // The response must contain both a pair code and a device token. RoomId is not
                // checked here and is stored as it arrives.
                if (pair == null || string.IsNullOrWhiteSpace(pair.PairCode) || string.IsNullOrWhiteSpace(pair.DeviceToken))
                {
                    UpdateStatus(LocalizationService.T(UiStrings.ldz()), Color.FromRgb(248, 113, 113));
                    return;
                }

                auth.DeviceToken = pair.DeviceToken;
                auth.RoomId = pair.RoomId;
                RelayAuthStore.Save(auth);
                // The relay modules are set up, and the relay restarts, before the dialog opens,
                // so the connection already uses the new token while the code is being scanned.
                PanelOwner.EnsureRelayModulesInitialized();
                await RelaySyncService.Instance.RestartAsync();

                var qrWindow = new PairingQrWindow(auth.RelayWsUrl, pair.PairCode, pair.ExpiresIn);
                Window owner = Window.GetWindow(panel);
                if (owner != null)
                {
                    qrWindow.Owner = owner;
                }

                // ShowDialog is modal and blocks this handler until the QR window closes.
                bool? result = qrWindow.ShowDialog();
                // Pairing counts as successful when the dialog returns true, when the window
                // reports success, or when the Android device is already present.
                if (result == true || qrWindow.PairedSuccessfully || RelaySyncService.Instance.IsAndroidOnline)
                {
                    UpdateStatus(LocalizationService.T(UiStrings.lea()), Color.FromRgb(52, 211, 153));
                }
                else
                {
                    UpdateStatus();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including network or JSON errors, is shown as a status message
                // with its text and is not rethrown.
                UpdateStatus(string.Format(LocalizationService.T(UiStrings.leb()), ex.Message), Color.FromRgb(248, 113, 113));
            }
            finally
            {
                pairBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// The bool argument is ignored. The refresh is queued on the panel's dispatcher because
        /// the relay events may be raised off the UI thread.
        /// </summary>
        internal void OnRelayStateChanged(bool state)
        {
            panel.Dispatcher.BeginInvoke(new Action(() => UpdateStatus()));
        }

        /// <summary>
        /// Removes both subscriptions so that, once unloaded, the panel's controls no longer
        /// receive relay events and are no longer referenced by them.
        /// </summary>
        internal void OnUnloaded(object sender, RoutedEventArgs e)
        {
            RelaySyncService.Instance.ConnectionStatusChanged -= OnRelayStateChanged;
            RelaySyncService.Instance.PresenceChanged -= OnRelayStateChanged;
        }
    }

    private sealed class SensorIntervalContext
    {
        /// <summary>
        /// Each entry holds a button's interval in seconds, its border and its label.
        /// </summary>
        public List<(int, Border, TextBlock)> buttons;

        internal void RefreshSensorButtons()
        {
            // The current interval is read once. Every button whose seconds value equals it is
            // highlighted, so no button is highlighted when the current value is not in the list.
            int current = GetSensorIntervalSeconds();
            foreach (var (seconds, border, label) in buttons)
            {
                bool selected = seconds == current;
                // New brushes are created on each refresh instead of being shared between buttons.
                border.Background = new SolidColorBrush(selected ? Color.FromArgb(69, 56, 189, 248) : Color.FromArgb(24, 148, 163, 184));
                border.BorderBrush = new SolidColorBrush(selected ? Color.FromRgb(56, 189, 248) : Color.FromArgb(51, 148, 163, 184));
                label.Foreground = new SolidColorBrush(selected ? Color.FromRgb(248, 250, 252) : Color.FromRgb(148, 163, 184));
            }
        }
    }

    /// <summary>
    /// Per-button click state: this button's interval, plus the shared context used to repaint all
    /// of the buttons.
    /// </summary>
    private sealed class IntervalButtonContext
    {
        public int seconds;
        public SensorIntervalContext SensorButtons;

        internal void OnSensorButtonClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The new interval is stored first, so the repaint reads the value that was just
            // selected.
            SetSensorIntervalSeconds(seconds);
            SensorButtons.RefreshSensorButtons();
        }
    }

    private sealed class ModuleSearchContext
    {
        public OverlayWindow ModuleOwner;
        public TextBlock placeholder;
        public UniformGrid grid;
        public List<(string, Button)> tileEntries;
        public TextBox searchInput;
        public Button diagBtn;

        /// <summary>
        /// ToggleModuleEnabled flips the state, so only disabled modules are toggled, and the views
        /// are refreshed once after the loop.
        /// </summary>
        internal void OnEnableAllModulesClick(object sender, RoutedEventArgs e)
        {
            foreach (ModuleRegistration registration in ModuleOwner._allModules)
            {
                if (!ModuleOwner.IsModuleEnabled(registration))
                {
                    ModuleOwner.ToggleModuleEnabled(registration);
                }
            }
            ModuleOwner.RefreshAllSettingsViews();
        }

        /// <summary>
        /// Rebuilds the grid from tileEntries in their original order, treating a null query as
        /// empty. For example, " cpu " becomes "cpu", which matches a title containing "CPU"
        /// regardless of case. The placeholder shows only when the query is empty.
        /// </summary>
        internal void FilterTiles(string query)
        {
            string trimmed = (query ?? string.Empty).Trim();
            placeholder.Visibility = string.IsNullOrEmpty(trimmed) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            grid.Children.Clear();
            foreach (var (title, tile) in tileEntries)
            {
                if (string.IsNullOrEmpty(trimmed) || title.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    grid.Children.Add(tile);
                }
            }
        }

        internal void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // The untrimmed text is stored on the owner; FilterTiles does its own trimming.
            ModuleOwner._desktopModuleSearchQuery = searchInput.Text;
            FilterTiles(ModuleOwner._desktopModuleSearchQuery);
        }

        internal async void OnDiagnosticsClick(object sender, RoutedEventArgs e)
        {
            // The button is disabled during the check, and the finally block re-enables it even
            // when the check throws.
            diagBtn.IsEnabled = false;
            try
            {
                await UpdateHelper.CheckForUpdateAsync(null);
            }
            finally
            {
                diagBtn.IsEnabled = true;
            }
        }
    }

    private sealed class ModuleToggleContext
    {
        public ModuleRegistration targetReg;
        public ModuleSearchContext SearchContext;

        /// <summary>
        /// Flips one module's state, then refreshes every settings view so that all tiles show the
        /// change.
        /// </summary>
        internal void OnToggleModuleClick(object sender, RoutedEventArgs e)
        {
            SearchContext.ModuleOwner.ToggleModuleEnabled(targetReg);
            SearchContext.ModuleOwner.RefreshAllSettingsViews();
        }
    }

    private sealed class HydrationSettingsContext
    {
        public Button autoBtn;
        public SolidColorBrush activeBg;
        public SolidColorBrush inactiveBg;
        public SolidColorBrush activeFg;
        public SolidColorBrush inactiveFg;
        public Button manualBtn;
        public UIElement activeHrsRow;
        public UIElement manualIntervalRow;
        public TextBlock summaryText;
        public OverlayWindow HydrationOwner;

        /// <summary>
        /// The two mode buttons swap their active and inactive brushes. The row for the inactive
        /// mode is disabled and dimmed to 0.42 opacity, and either row may be null and is then
        /// skipped.
        /// </summary>
        internal void RefreshWaterModeButtons()
        {
            bool auto = ConfigService.Current.WaterAutoSchedule;
            autoBtn.Background = auto ? activeBg : inactiveBg;
            autoBtn.Foreground = auto ? activeFg : inactiveFg;
            manualBtn.Background = !auto ? activeBg : inactiveBg;
            manualBtn.Foreground = !auto ? activeFg : inactiveFg;
            if (activeHrsRow != null)
            {
                activeHrsRow.IsEnabled = auto;
                activeHrsRow.Opacity = auto ? 1d : 0.42;
            }
            if (manualIntervalRow != null)
            {
                manualIntervalRow.IsEnabled = !auto;
                manualIntervalRow.Opacity = !auto ? 1d : 0.42;
            }
            // The summary is rebuilt from the current config after every change.
            summaryText.Text = HydrationModule.BuildSettingsSummaryFromConfig();
        }

        internal void ReloadHydrationModule()
        {
            // When no HydrationModule is registered, the null-conditional skips the reload, but
            // the buttons are still refreshed.
            HydrationOwner.GetRegisteredModuleInstance<HydrationModule>()?.ReloadFromConfig(true);
            RefreshWaterModeButtons();
        }

        internal void OnEnableAutoScheduleClick(object sender, RoutedEventArgs e)
        {
            // Returning early when the mode is already set avoids a redundant save and reload.
            if (ConfigService.Current.WaterAutoSchedule)
            {
                return;
            }
            ConfigService.Current.WaterAutoSchedule = true;
            ConfigService.Save();
            ReloadHydrationModule();
        }

        internal void OnDisableAutoScheduleClick(object sender, RoutedEventArgs e)
        {
            if (!ConfigService.Current.WaterAutoSchedule)
            {
                return;
            }
            ConfigService.Current.WaterAutoSchedule = false;
            ConfigService.Save();
            ReloadHydrationModule();
        }

        /// <summary>
        /// Clamped to 500–6000 ml; for example, 5800 with a delta of +500 stays at 6000.
        /// </summary>
        internal void AdjustDailyGoal(int delta)
        {
            ConfigService.Current.DailyWaterGoalMl = Math.Clamp(ConfigService.Current.DailyWaterGoalMl + delta, 500, 6000);
            ReloadHydrationModule();
        }

        internal void AdjustSipSize(int delta)
        {
            // Clamped to 50–1000 ml; for example, 80 with a delta of −50 becomes 50.
            ConfigService.Current.WaterSipMl = Math.Clamp(ConfigService.Current.WaterSipMl + delta, 50, 1000);
            ReloadHydrationModule();
        }

        internal void AdjustActiveHours(int delta)
        {
            // Clamped to 6–24 hours; for example, 23 with a delta of +2 becomes 24.
            ConfigService.Current.ActiveHoursPerDay = Math.Clamp(ConfigService.Current.ActiveHoursPerDay + delta, 6, 24);
            ReloadHydrationModule();
        }

        internal void AdjustReminderInterval(int delta)
        {
            // Clamped to 10–240 minutes; for example, 15 with a delta of −15 becomes 10.
            ConfigService.Current.WaterReminderMinutes = Math.Clamp(ConfigService.Current.WaterReminderMinutes + delta, 10, 240);
            ReloadHydrationModule();
        }
    }

    private sealed partial class DisplaySettingsBuilder
    {
        public OverlayWindow Owner;
        public Grid mapGrid;
        public List<(string, Border)> presetBorders;
        public WrapPanel customGamesChips;
        public TextBox customGameInput;
        public List<(string, Button)> glowModeButtons;
        public TextBlock consumeVal;

        /// <summary>
        /// The onClick action is wrapped in a ClickActionHandler tied to this builder. A selected
        /// button gets the accent gradient, dark text and bold weight.
        /// </summary>
        internal Button CreatePresetButton(string text, string tip, bool selected, Action onClick)
        {
            var handler = new ClickActionHandler();
            handler.Panel = this;
            handler.onClick = onClick;
            var button = new Button
            {
                Content = text,
                ToolTip = tip,
                FontSize = 9d,
                Padding = new Thickness(7d, 2.5, 7d, 2.5),
                Margin = new Thickness(0d, 0d, 4d, 4d),
                Cursor = Cursors.Hand,
                Background = selected ? CreateWindowsAccentGradient(255) : new SolidColorBrush(Color.FromArgb(34, 226, 232, 240)),
                Foreground = new SolidColorBrush(selected ? Color.FromRgb(9, 10, 14) : Color.FromRgb(203, 213, 225)),
                FontWeight = selected ? FontWeights.Bold : FontWeights.Normal
            };
            button.Click += handler.HandleClick;
            return button;
        }

        /// <summary>
        /// Clears the target device name and resets the owner's monitor handle to zero, so no
        /// previously chosen monitor is kept.
        /// </summary>
        internal void SelectAutomaticMonitor()
        {
            ConfigService.Current.MonitorMode = MonitorMode.FollowCursorDisplay;
            ConfigService.Current.TargetMonitorDeviceName = string.Empty;
            Owner._activeMonitorHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Manual mode also clears the device name and the handle, so a monitor still has to be
        /// chosen after switching.
        /// </summary>
        internal void SelectManualMonitor()
        {
            ConfigService.Current.MonitorMode = MonitorMode.Manual;
            ConfigService.Current.TargetMonitorDeviceName = string.Empty;
            Owner._activeMonitorHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Each anchor button has its own context holding its AnchorPosition. The button is
        /// highlighted when that position equals the configured anchor, and it is placed at the
        /// given row and column of mapGrid.
        /// </summary>
        internal void CreateAnchorButton(AnchorPosition pt, int row, int col, string label, string tip)
        {
            var context = new AnchorButtonContext();
            context.Panel = this;
            context.Anchor = pt;
            bool selected = ConfigService.Current.AnchorPoint == context.Anchor;
            var button = new Button
            {
                Content = label,
                ToolTip = tip,
                FontSize = 8.5,
                Padding = new Thickness(4d, 1d, 4d, 1d),
                Margin = new Thickness(2d),
                Cursor = Cursors.Hand,
                Background = selected ? CreateWindowsAccentGradient(255) : new SolidColorBrush(Color.FromArgb(34, 226, 232, 240)),
                Foreground = new SolidColorBrush(selected ? Color.FromRgb(9, 10, 14) : Color.FromRgb(203, 213, 225)),
                FontWeight = selected ? FontWeights.Bold : FontWeights.Normal
            };
            button.Click += context.HandleAnchorReset;
            Grid.SetRow(button, row);
            Grid.SetColumn(button, col);
            mapGrid.Children.Add(button);
        }
    }
}
