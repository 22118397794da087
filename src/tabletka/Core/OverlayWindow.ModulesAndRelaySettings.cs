/*
 * Builds the overlay's Settings page views: a row of module toggle buttons followed by website,
 * diagnostics and exit buttons, a 1/2/5-second sensor interval chip selector, and a relay
 * connection panel. The static members keep the polling interval in ConfigService and raise two
 * events, so code that owns the sensor source can react to interval changes and to whether the
 * hardware HUD is actually on screen. UpdateSystemMonitorVisibilityState works out that on-screen
 * flag from the fullscreen-hidden state, window visibility, Settings state and active module, and
 * the setter raises the event only when the flag flips. In the chip selector, each chip gets its
 * own context object holding its seconds, and all of them share one SensorIntervalContext that
 * repaints the highlights. The relay panel loads the stored auth state once, pre-fills its text
 * boxes from it, and hands every button click and relay service event to a single
 * RelayPanelHandlers object.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using App.Services;
using tabletka.Models;
using tabletka.Modules.HardwareHud;
using tabletka.Services;

namespace tabletka.Core
{
    /// <summary>
    /// Settings page views: module toggles, the sensor polling interval
    /// selector and the relay connection panel.
    /// </summary>
    public partial class OverlayWindow
    {
        // ------------------------------------------------------------------
        // Sensor polling interval (public static API).
        //
        // Any module that owns the sensor source can subscribe to these events:
        //   SensorIntervalChanged   — fired when the user picks a new interval
        //   SensorPollingStateChanged — fired every time HW HUD becomes visible/hidden
        // ------------------------------------------------------------------

        /// <summary>Fired after the user selects a new polling interval (1/2/5 s).</summary>
        public static event Action<int>? SensorIntervalChanged;

        /// <summary>
        /// Fires whenever <see cref="IsSystemMonitorActive"/> changes. <c>true</c> means the
        /// HardwareHud module is active while the overlay is visible, not hidden by a fullscreen
        /// app and the Settings page is closed; <c>false</c> otherwise.
        /// </summary>
        public static event Action<bool>? SensorPollingStateChanged;

        /// <summary>True while HardwareHud is the active module on a visible overlay with Settings closed.</summary>
        public static bool IsSystemMonitorActive
        {
            get => _isSystemMonitorActive;
            private set
            {
                // The equality guard means subscribers see only transitions. For example, calling
                // UpdateSystemMonitorVisibilityState twice while the HUD is shown fires true once,
                // not twice.
                if (_isSystemMonitorActive == value) return;
                _isSystemMonitorActive = value;
                // The field is written before the event is raised, so a handler that reads
                // IsSystemMonitorActive sees the new value.
                SensorPollingStateChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Read the current sensor polling interval in seconds; values other
        /// than 1, 2 or 5 read as 2 s.
        /// </summary>
        public static int GetSensorIntervalSeconds()
        {
            // Only the stored value is read here and nothing is written back. A stored 3 or 0
            // reads as 2, while the config still holds 3 or 0 until SetSensorIntervalSeconds runs.
            int current = ConfigService.Current.SensorUpdateIntervalSeconds;
            return current is 1 or 2 or 5 ? current : 2;
        }

        /// <summary>
        /// Set the sensor polling interval, persist it, and notify
        /// <see cref="SensorIntervalChanged"/> subscribers. Only the three
        /// canonical values {1, 2, 5} are accepted; anything else is
        /// clamped back to 2 s.
        /// </summary>
        public static void SetSensorIntervalSeconds(int seconds)
        {
            // Example: 5 stays 5; 10, 0 or -1 become 2. The clamped value is what gets stored and
            // what subscribers receive, not the requested one.
            int clamped = seconds is 1 or 2 or 5 ? seconds : 2;
            ConfigService.Current.SensorUpdateIntervalSeconds = clamped;
            // The value is persisted before the event fires, so a subscriber that calls
            // GetSensorIntervalSeconds already gets the new interval.
            ConfigService.Save();
            SensorIntervalChanged?.Invoke(clamped);
        }

        /// <summary>
        /// Re-evaluate whether HardwareHud counts as visible right now (overlay shown,
        /// not hidden by a fullscreen app, Settings closed).
        /// </summary>
        public void UpdateSystemMonitorVisibilityState()
        {
            // Any one of these three conditions forces the flag off, whichever module is active.
            if (_isHiddenByFullscreen || Visibility != Visibility.Visible || _isSettingsOpen)
            {
                IsSystemMonitorActive = false;
                return;
            }

            // Otherwise the flag follows the active module type, so switching modules changes it
            // only when this method is called again.
            IsSystemMonitorActive = IsActiveModuleType<HardwareHudModule>();
        }

        /// <summary>
        /// Small <c>1s · 2s · 5s</c> selector rendered below the module
        /// toggles — only those three values are exposed. The currently
        /// active one is highlighted; clicking a chip changes the interval.
        /// </summary>
        public FrameworkElement BuildSensorIntervalSelector()
        {
            // One selector object is shared by every chip; its buttons list is what
            // RefreshSensorButtons walks to set the highlight.
            SensorIntervalContext selector = new();
            StackPanel content = new()
            {
                Margin = new Thickness(0, 4, 0, 6)
            };
            content.Children.Add(new TextBlock
            {
                Text = LocalizationService.T(LocKey.HW_UPDATE),
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                Margin = new Thickness(0, 0, 0, 4)
            });

            UniformGrid row = new()
            {
                Columns = 3,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };

            // Hold the three accepted values for the highlight pass.
            int[] intervals = { 1, 2, 5 };
            // Tuples of (seconds, chip, badge) are added in the same order as intervals, so the
            // list lines up with the chips in the grid.
            selector.buttons = new System.Collections.Generic.List<(int, Border, TextBlock)>();

            foreach (int seconds in intervals)
            {
                // Each chip gets its own context for its value, but all contexts point at the same
                // selector, so a click can repaint the sibling chips too.
                IntervalButtonContext buttonContext = new() { SensorButtons = selector };
                // Seconds 1 and 2 map to their own keys; every other value, here only 5, falls to
                // the default arm.
                TextBlock badge = new()
                {
                    Text = seconds switch
                    {
                        1 => LocalizationService.T(LocKey.o_1_s),
                        2 => LocalizationService.T(LocKey.o_2_s),
                        _ => LocalizationService.T(LocKey._5_s)
                    },
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                Border chip = new()
                {
                    CornerRadius = new CornerRadius(7),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(4, 4, 4, 4),
                    Margin = new Thickness(2, 0, 2, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = badge
                };
                // The seconds are stored on the context rather than captured, and the handler
                // reads them from there at click time.
                buttonContext.seconds = seconds;
                // Border has no Click event, so the chip reacts to MouseLeftButtonUp instead.
                chip.MouseLeftButtonUp += buttonContext.OnSensorButtonClick;
                selector.buttons.Add((seconds, chip, badge));
                row.Children.Add(chip);
            }
            // The highlight pass runs once after all three chips are in the list, so the current
            // interval is marked on first render before any click.
            selector.RefreshSensorButtons();

            content.Children.Add(row);
            return content;
        }

        private UIElement BuildModulesSettingsView(bool desktopMode = false)
        {
            // Desktop mode returns a different view entirely, and none of the buttons below are
            // built for it.
            if (desktopMode)
            {
                return BuildDesktopModulesSettingsView();
            }
            WrapPanel moduleToggles = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            // One toggle button is built per registration, in _allModules order.
            foreach (ModuleRegistration reg in _allModules)
            {
                // The enabled state is read once at build time; the button's look only changes
                // when the views are rebuilt through the refresh in its click handler.
                bool enabled = IsModuleEnabled(reg);
                string label = reg.GetDisplayName();

                Button btn = new()
                {
                    // ✓ = module enabled, ○ = module disabled.
                    Content = enabled ? "✓  " + label : "○  " + label,
                    Background = enabled
                        ? CreateWindowsAccentGradient(56)
                        : new SolidColorBrush(Color.FromArgb(16, 148, 163, 184)),
                    BorderBrush = enabled
                        ? CreateWindowsAccentGradient(153)
                        : new SolidColorBrush(Color.FromArgb(32, 148, 163, 184)),
                    Foreground = enabled
                        ? System.Windows.Media.Brushes.White
                        : new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    Padding = new Thickness(7, 2.5, 7, 2.5),
                    Margin = new Thickness(2),
                    FontSize = 10,
                    FontWeight = enabled ? FontWeights.SemiBold : FontWeights.Normal,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = enabled
                        ? LocalizationService.T(LocKey.GLOBAL_ADD_LIST_REMOVE)
                        : LocalizationService.T(LocKey.GLOBAL_ADD_LIST_ADD)
                };

                // The lambda captures the loop's reg; foreach gives each iteration its own
                // variable, so each button toggles its own module.
                btn.Click += (_, _) =>
                {
                    ToggleModuleEnabled(reg);
                    // Refresh every settings view so the toggle state
                    // updates without reopening the page.
                    RefreshAllSettingsViews();
                };

                moduleToggles.Children.Add(btn);
            }

            // Button that opens the product web page in the default browser.
            Button websiteButton = new()
            {
                Content = LocalizationService.T(LocKey.GLOBAL_RESTART_SCENE),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 8, 0, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(Color.FromArgb(34, 168, 85, 247)),
                Foreground = new SolidColorBrush(Color.FromRgb(216, 180, 254)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(85, 168, 85, 247)),
                BorderThickness = new Thickness(1),
            };
            websiteButton.Click += (_, _) =>
            {
                try
                {
                    // UseShellExecute = true hands the target to the shell so it opens with the
                    // default handler; on .NET Core this flag is false by default and a plain URL
                    // would not start.
                    ProcessStartInfo psi = new() { FileName = TabletkaConstants.WebSite, UseShellExecute = true };
                    // Any exception from starting the process is caught and dropped, so a failed
                    // launch leaves the UI unchanged with no message.
                    Process.Start(psi);
                }
                catch { }
            };

            moduleToggles.Children.Add(websiteButton);

            // Runs the update check; the button stays disabled until it finishes.
            Button sendDiagBtn = new()
            {
                Content = LocalizationService.T(LocKey.GLOBAL_SEND_DIAG),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 8, 0, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = CreateWindowsAccentGradient(56),
                Foreground = new SolidColorBrush(Color.FromRgb(125, 211, 252)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(85, 56, 189, 248)),
                BorderThickness = new Thickness(1),
            };
            // The handler is an async lambda. Disabling first stops repeated clicks from starting
            // overlapping checks, and the finally block re-enables the button whether the awaited
            // call completes or throws.
            sendDiagBtn.Click += async (_, _) =>
            {
                sendDiagBtn.IsEnabled = false;
                try { await UpdateHelper.CheckForUpdateAsync(null); }
                finally { sendDiagBtn.IsEnabled = true; }
            };

            moduleToggles.Children.Add(sendDiagBtn);

            // Exit button.
            Button exitBtn = new()
            {
                Content = LocalizationService.T(LocKey.GLOBAL_EXIT),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 8, 0, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(Color.FromArgb(40, 244, 63, 94)),
                Foreground = new SolidColorBrush(Color.FromRgb(251, 113, 133)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(85, 244, 63, 94)),
                BorderThickness = new Thickness(1),
            };
            // Exit goes through RequestExplicitExit instead of closing the window directly.
            exitBtn.Click += (_, _) => RequestExplicitExit();
            moduleToggles.Children.Add(exitBtn);

            // Sensor-interval selector — sits at the end of the WrapPanel
            // so it renders below the module toggles.
            moduleToggles.Children.Add(BuildSensorIntervalSelector());

            // Every button, including the appended interval selector, lives in this one WrapPanel;
            // wrapping decides how they break into lines.
            return moduleToggles;
        }

        // Relay hub connect panel: pairing, relay URLs and a status line.
        private UIElement BuildRelaySettingsView()
        {
            // The handlers object holds the controls and brushes that the click and relay-event
            // handlers need later; PanelOwner gives it this window.
            RelayPanelHandlers handlers = new() { PanelOwner = this };
            // Stored auth state is loaded once when the view is built; the device ID line and both
            // URL boxes are filled from this snapshot.
            RelayAuthState stored = RelayAuthStore.Load();

            SolidColorBrush fgPrimary = new(Color.FromRgb(0xF1, 0xF5, 0xF9));
            // The muted brush is kept on handlers, unlike the other brushes, which stay local to
            // this method.
            handlers.textMuted = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
            SolidColorBrush bgBox = new(Color.FromRgb(0x12, 0x16, 0x1F));
            SolidColorBrush border = new(Color.FromArgb(0x38, 0x94, 0xA3, 0xB8));
            SolidColorBrush btnBg = new(Color.FromRgb(0x25, 0x63, 0xEB));

            // The panel's flow direction follows the localization right-to-left setting; the URL
            // boxes below override it back to left-to-right.
            handlers.panel = new StackPanel { Margin = new Thickness(4), FlowDirection = LocalizationService.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight };

            handlers.panel.Children.Add(new TextBlock
            {
                Text = LocalizationService.T(LocKey.RELAY_CONNECT),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = fgPrimary,
                Margin = new Thickness(0, 0, 0, 6)
            });
            handlers.panel.Children.Add(new TextBlock
            {
                Text = LocalizationService.T(LocKey.RELAY_PAIRING_HINT),
                FontSize = 12,
                Foreground = handlers.textMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });

            // The status TextBlock is created empty, and UpdateStatus(null, null) sets its first
            // content before it is added to the panel.
            handlers.statusValue = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            handlers.UpdateStatus(null, null);
            handlers.panel.Children.Add(handlers.statusValue);

            handlers.panel.Children.Add(new TextBlock
            {
                Text = string.Format(LocalizationService.T(LocKey.RELAY_DEVICE_ID), stored.DeviceId),
                FontSize = 11.5,
                Foreground = handlers.textMuted,
                Margin = new Thickness(0, 0, 0, 12)
            });

            handlers.panel.Children.Add(new TextBlock
            {
                Text = LocalizationService.T(LocKey.RELAY_URL),
                FontSize = 12,
                Foreground = handlers.textMuted,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // Forced left-to-right so URLs keep their character order even when the panel is
            // right-to-left.
            handlers.httpBox = new TextBox
            {
                Text = stored.RelayHttpUrl,
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                Background = bgBox,
                Foreground = fgPrimary,
                BorderBrush = border,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 10)
            };
            handlers.panel.Children.Add(handlers.httpBox);

            handlers.panel.Children.Add(new TextBlock
            {
                Text = LocalizationService.T(LocKey.RELAY_WS_URL),
                FontSize = 12,
                Foreground = handlers.textMuted,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // Same left-to-right override as the HTTP box, pre-filled with the stored WebSocket
            // URL.
            handlers.wsBox = new TextBox
            {
                Text = stored.RelayWsUrl,
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                Background = bgBox,
                Foreground = fgPrimary,
                BorderBrush = border,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 14)
            };
            handlers.panel.Children.Add(handlers.wsBox);

            WrapPanel actionRow = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10)
            };

            handlers.pairBtn = new Button
            {
                Content = LocalizationService.T(LocKey.RELAY_PAIR_INLINE),
                Padding = new Thickness(14, 8, 14, 8),
                Background = btnBg,
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 10, 6)
            };

            Button saveBtn = new()
            {
                Content = LocalizationService.T(LocKey.RELAY_SAVE_CONNECT),
                Padding = new Thickness(12, 8, 12, 8),
                Background = bgBox,
                Foreground = fgPrimary,
                BorderBrush = border,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 10, 6)
            };

            Button unpairBtn = new()
            {
                Content = LocalizationService.T(LocKey.RELAY_UNPAIR),
                Padding = new Thickness(12, 8, 12, 8),
                Background = bgBox,
                Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)),
                BorderBrush = border,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 10, 6)
            };

            Button publishStateBtn = new()
            {
                Content = LocalizationService.T(LocKey.RELAY_PUBLISH_STATE),
                Padding = new Thickness(12, 8, 12, 8),
                Background = bgBox,
                Foreground = new SolidColorBrush(Color.FromRgb(96, 165, 250)),
                BorderBrush = border,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 6)
            };

            // Every button routes to a method on the shared handlers object, which holds the
            // boxes, status text and pair button these actions work with.
            publishStateBtn.Click += handlers.OnPublishStateClick;
            saveBtn.Click += handlers.OnApplyRelaySettingsClick;
            unpairBtn.Click += handlers.OnUnpairClick;
            handlers.pairBtn.Click += handlers.OnPairClick;

            // Both relay service events go to the same handler. The singleton keeps handlers
            // referenced through these subscriptions, and the panel's Unloaded event is routed to
            // handlers.OnUnloaded.
            RelaySyncService.Instance.ConnectionStatusChanged += handlers.OnRelayStateChanged;
            RelaySyncService.Instance.PresenceChanged += handlers.OnRelayStateChanged;
            handlers.panel.Unloaded += handlers.OnUnloaded;

            // Buttons are added in the order pair, save, unpair, publish; the WrapPanel moves
            // later ones to a new line when the width runs out.
            actionRow.Children.Add(handlers.pairBtn);
            actionRow.Children.Add(saveBtn);
            actionRow.Children.Add(unpairBtn);
            actionRow.Children.Add(publishStateBtn);
            handlers.panel.Children.Add(actionRow);

            // Hint text under action row so the user knows what's coming next
            Border tipBorder = new()
            {
                Background = bgBox,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 4, 0, 4)
            };
            // The tip box stacks a title and a wrapped body text inside one rounded border.
            StackPanel tipPanel = new();
            tipPanel.Children.Add(new TextBlock
            {
                Text = LocalizationService.T(LocKey.RELAY_PCAPP_TITLE),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = fgPrimary,
                Margin = new Thickness(0, 0, 0, 4)
            });
            tipPanel.Children.Add(new TextBlock
            {
                Text = LocalizationService.T(LocKey.RELAY_PCAPP_TIP),
                FontSize = 10.5,
                LineHeight = 15.5,
                Foreground = handlers.textMuted,
                TextWrapping = TextWrapping.Wrap
            });
            tipBorder.Child = tipPanel;
            handlers.panel.Children.Add(tipBorder);
            // The returned panel is the same instance whose Unloaded event is wired to the
            // handlers.
            return handlers.panel;
        }
    }
}
