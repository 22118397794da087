/*
 * Declares Win32 interop layouts for monitor and notification-state queries, and nested helpers
 * that tie overlay controls to the VPN and Bluetooth services. The OverlayElements handlers read
 * text boxes and check boxes and write them into the VPN state through Vpn.UpdateState, then
 * report through ShowFeedback. InputFocusGuard turns the owner window's keyboard input on while
 * its text box is being used and off when focus leaves. BluetoothPanel rebuilds its device list
 * from a DeviceCatalog snapshot each time, and every button action ends by rendering the service's
 * current state again. Status-change callbacks and task continuations go through a dispatcher, so
 * the UI is only touched on its own thread.
 */
using System;
using System.Collections.Generic;
using System.Media;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Media.Effects;
using App.Services;
using Resources;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Core
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Sequential layout keeps the field order identical to the native POINT, so the struct can
        /// be passed to Win32 calls without conversion.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT_WIN32 { public int X, Y; }
        /// <summary>
        /// Field order must stay Left, Top, Right, Bottom to match the native RECT that the monitor
        /// structs embed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MONITORINFOEX
        {
            /// <summary>
            /// Win32 expects cbSize to hold the size of the struct before a monitor-info call, so
            /// the caller can tell the extended form from the plain one.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            /// <summary>
            /// A fixed 32-character inline buffer, matching the native device-name field, so the
            /// struct has a constant size for marshalling.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }
        /// <summary>
        /// Same layout as MONITORINFOEX minus the device name, so its cbSize value is smaller.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }
        /// <summary>
        /// Signature of the callback for monitor enumeration; returning false stops the enumeration
        /// early.
        /// </summary>
        private delegate bool MonitorEnumDelegate(nint hMonitor, nint hdcMonitor, ref RECT lprcMonitor, nint dwData);

        /// <summary>
        /// Values start at 1 to match the numbers Windows returns for the user's notification
        /// state, so a returned int can be cast straight to this enum.
        /// </summary>
        private enum QUERY_USER_NOTIFICATION_STATE
        {
            QUNS_NOT_PRESENT = 1,
            QUNS_BUSY = 2,
            QUNS_RUNNING_D3D_FULL_SCREEN = 3,
            QUNS_PRESENTATION_MODE = 4,
            QUNS_ACCEPTS_NOTIFICATIONS = 5,
            QUNS_QUIET_TIME = 6,
            QUNS_APP = 7
        }

        private sealed partial class OverlayElements
        {
            internal void OnAllowLanUnchecked(object sender, RoutedEventArgs e)
            {
                // While suppressToggleEvents is set, a change to the check box is not written back
                // to the VPN state.
                if (!suppressToggleEvents)
                {
                    Vpn.UpdateState(s => s.AllowLan = false, true);
                }
            }

            internal void OnBypassBitTorrentChecked(object sender, RoutedEventArgs e)
            {
                if (!suppressToggleEvents)
                {
                    Vpn.UpdateState(s => s.BypassBitTorrent = true, true);
                }
            }

            internal void OnBypassBitTorrentUnchecked(object sender, RoutedEventArgs e)
            {
                if (!suppressToggleEvents)
                {
                    Vpn.UpdateState(s => s.BypassBitTorrent = false, true);
                }
            }

            internal void OnApplyPortsClick(object sender, RoutedEventArgs e)
            {
                // Both boxes must parse, or nothing is saved and no message appears. Trimming lets
                // " 8080 " save as 8080. There is no range check, so "70000" or "-1" parses and is
                // stored as typed.
                if (int.TryParse(httpPortBox.Text.Trim(), out int httpPort) && int.TryParse(socksPortBox.Text.Trim(), out int socksPort))
                {
                    Vpn.UpdateState(s =>
                    {
                        s.HttpPort = httpPort;
                        s.SocksPort = socksPort;
                    }, true);
                    ShowFeedback(LocalizationService.T(UiStrings.CODE_FW_PCVPN_SETTINGS_SAVED), false);
                }
            }

            /// <summary>
            /// Runs when any of the three apply buttons is clicked, so the same text can be
            /// saved several times in a row. Values are trimmed before saving, and a blank box is
            /// stored as an empty list.
            /// </summary>
            internal void SaveCustomDomains()
            {
                // The three texts are read into locals before the lambda runs, so the values saved
                // are the ones in the boxes at the time of the call. All three lists are saved
                // together, whichever button started it.
                string directVal = directDomainsBox.Text.Trim();
                string proxyVal = proxyDomainsBox.Text.Trim();
                string blockVal = blockDomainsBox.Text.Trim();
                Vpn.UpdateState(s =>
                {
                    s.CustomDirectDomains = directVal;
                    s.CustomProxyDomains = proxyVal;
                    s.CustomBlockDomains = blockVal;
                }, true);
                ShowFeedback(LocalizationService.T(UiStrings.CODE_FW_PCVPN_SETTINGS_SAVED), false);
            }

            internal void OnDirectDomainsSaveClick(object sender, RoutedEventArgs e)
            {
                SaveCustomDomains();
            }

            internal void OnProxyDomainsSaveClick(object sender, RoutedEventArgs e)
            {
                SaveCustomDomains();
            }

            internal void OnBlockDomainsSaveClick(object sender, RoutedEventArgs e)
            {
                SaveCustomDomains();
            }

            /// <summary>
            /// Writing the defaults into the boxes and then saving means the reset is stored at
            /// once, and any unsaved edits in the boxes are lost.
            /// </summary>
            internal void ResetDomainsToDefaults(object sender, RoutedEventArgs e)
            {
                directDomainsBox.Text = PcVpnState.DefaultDirectDomains;
                proxyDomainsBox.Text = PcVpnState.DefaultProxyDomains;
                blockDomainsBox.Text = PcVpnState.DefaultBlockDomains;
                SaveCustomDomains();
            }

            internal async void OnInstallCoreClick(object sender, RoutedEventArgs e)
            {
                // The button stays disabled while the download runs, so a second click cannot
                // start a parallel download.
                installCoreBtn.IsEnabled = false;
                var result = await Vpn.DownloadCoreAsync(Vpn.IsCoreInstalled(), default);
                // Item1 is the success flag and Item2 the message; the message is shown as an
                // error only when Item1 is false.
                ShowFeedback(result.Item2, !result.Item1);
                installCoreBtn.IsEnabled = true;
            }

            internal void QueueWindowRefresh()
            {
                // BeginInvoke queues RefreshState on the owner's UI thread and returns at once, so
                // a status callback from another thread can use this without blocking.
                Owner.Dispatcher.BeginInvoke(new Action(RefreshState));
            }

            internal void ReloadVpnState(object sender, RoutedEventArgs e)
            {
                // Removing the handler before adding it keeps repeated calls from leaving it
                // subscribed twice, which would refresh the window twice for each change.
                Vpn.RemoveStatusChangedHandler(onStateChanged);
                Vpn.AddStatusChangedHandler(onStateChanged);
                // Refreshing right away makes the controls show the current state without waiting
                // for the next status change.
                RefreshState();
            }

            internal void StopStateListening(object sender, RoutedEventArgs e)
            {
                // Unsubscribing stops status changes from queueing refreshes for this window until
                // ReloadVpnState subscribes again.
                Vpn.RemoveStatusChangedHandler(onStateChanged);
            }
        }

        /// <summary>
        /// Each instance pairs one text box with the OverlayElements whose Owner window should
        /// accept typing while that box is in use.
        /// </summary>
        private sealed class InputFocusGuard
        {
            public TextBox InputBox;
            public OverlayElements ProxySettings;

            internal void OnInputMouseDown(object sender, MouseButtonEventArgs e)
            {
                // GetWindow returns null for a box that is not in a window, so the comparison
                // fails and keyboard input is left as it is. Enabling on mouse down, before focus
                // arrives, lets the click itself place the caret.
                if (System.Windows.Window.GetWindow(InputBox) == ProxySettings.Owner)
                {
                    ProxySettings.Owner.EnableKeyboardInput(true);
                }
            }

            internal void OnInputGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                if (System.Windows.Window.GetWindow(InputBox) == ProxySettings.Owner)
                {
                    ProxySettings.Owner.EnableKeyboardInput(true);
                }
            }

            internal void OnInputLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                // Keyboard input is turned off again as soon as the box loses focus, so the
                // overlay takes keys only while the user is typing.
                if (System.Windows.Window.GetWindow(InputBox) == ProxySettings.Owner)
                {
                    ProxySettings.Owner.EnableKeyboardInput(false);
                }
            }
        }

        #region BluetoothPanel
        /// <summary>
        /// Shows the Bluetooth radio state and the device list, and routes power, refresh and
        /// per-device connect/disconnect clicks to BluetoothDeviceCache. Every action ends by
        /// rendering the cache's current state again.
        /// </summary>
        private sealed class BluetoothPanel
        {
            public TextBlock feedbackTxt;
            public StackPanel devicesHost;
            public Border headerCard;
            public Border iconBox;
            public TextBlock statusTxt;
            public Button powerBtn;
            public BluetoothDeviceCache Bluetooth;
            public Button refreshBtn;
            public OverlayWindow Window;

            internal void ShowFeedback(string? msg, bool isError)
            {
                // A null or blank message hides the line, which is how actions clear an old
                // message before starting.
                if (string.IsNullOrWhiteSpace(msg))
                {
                    feedbackTxt.Visibility = Visibility.Collapsed;
                    return;
                }

                feedbackTxt.Foreground = isError ? ThemeBrushes.ErrorForeground : ThemeBrushes.SuccessForeground;
                feedbackTxt.Text = msg;
                feedbackTxt.Visibility = Visibility.Visible;
            }

            /// <summary>
            /// The list is cleared first, so every call rebuilds it from the snapshot. The panel
            /// has three states. With no radio, it shows "no adapter" and disables the
            /// power button. If IsRadioOn is false, it shows the radio as off with a hint.
            /// Otherwise it shows the radio as on and lists the devices.
            /// </summary>
            internal void RenderSnapshot(DeviceCatalog snap)
            {
                // Clearing first also drops the buttons of earlier rows, so old click handlers
                // stop being reachable from the panel.
                devicesHost.Children.Clear();

                if (!snap.HasRadio)
                {
                    headerCard.Background = ThemeBrushes.CardBackground;
                    headerCard.BorderBrush = ThemeBrushes.CardBorder;
                    iconBox.Background = ThemeBrushes.SubtleBackground;
                    iconBox.Child = CreateBluetoothVectorGlyph(ThemeBrushes.SecondaryForeground, 15);
                    statusTxt.Text = LocalizationService.T(UiStrings.CODE_FW_BT_SYSTEM_NO_ADAPTER);
                    statusTxt.Foreground = ThemeBrushes.ErrorForeground;
                    powerBtn.IsEnabled = false;
                    powerBtn.Opacity = 0.45;
                    powerBtn.Content = LocalizationService.T(UiStrings.CODE_FW_BT_OFF);
                    return;
                }

                // Enabling here undoes the disabled look the no-adapter branch sets, because the
                // same button is reused across renders.
                powerBtn.IsEnabled = true;
                powerBtn.Opacity = 1.0;

                if (!snap.IsRadioOn)
                {
                    headerCard.Background = ThemeBrushes.CardBackground;
                    headerCard.BorderBrush = ThemeBrushes.CardBorder;
                    iconBox.Background = ThemeBrushes.SubtleBackground;
                    iconBox.Child = CreateBluetoothVectorGlyph(ThemeBrushes.SecondaryForeground, 15);
                    statusTxt.Text = LocalizationService.T(UiStrings.CODE_FW_BT_OFF);
                    statusTxt.Foreground = ThemeBrushes.SecondaryForeground;
                    powerBtn.Content = LocalizationService.T(UiStrings.CODE_FW_BT_TURN_ON);
                    powerBtn.Background = ThemeBrushes.ButtonBackground;
                    powerBtn.Foreground = ThemeBrushes.ButtonForeground;

                    Border btnOffHint = new Border
                    {
                        Background = ThemeBrushes.CardBackground,
                        CornerRadius = new CornerRadius(9),
                        Padding = new Thickness(12, 10, 12, 10)
                    };
                    btnOffHint.Child = new TextBlock
                    {
                        Text = LocalizationService.T(UiStrings.CODE_FW_BT_ENABLE_RADIO_HINT),
                        Foreground = ThemeBrushes.SecondaryForeground,
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap
                    };
                    devicesHost.Children.Add(btnOffHint);
                    return;
                }

                // Any connected device switches the header to its active colors. With 2 connected,
                // the status text is the connected format filled with 2; with 0 it is the "none
                // known" text.
                headerCard.Background = snap.CountConnected() > 0 ? ThemeBrushes.ActiveCardBackground : ThemeBrushes.InactiveCardBackground;
                headerCard.BorderBrush = snap.CountConnected() > 0 ? ThemeBrushes.ActiveCardBorder : ThemeBrushes.InactiveCardBorder;
                iconBox.Background = snap.CountConnected() > 0 ? ThemeBrushes.ActiveCardBackground : ThemeBrushes.InactiveCardBackground;
                iconBox.Child = CreateBluetoothVectorGlyph(snap.CountConnected() > 0 ? ThemeBrushes.SuccessForeground : ThemeBrushes.InactiveForeground, 15);
                statusTxt.Foreground = snap.CountConnected() > 0 ? ThemeBrushes.SuccessForeground : ThemeBrushes.InactiveForeground;
                statusTxt.Text = snap.CountConnected() > 0
                    ? string.Format(LocalizationService.T(UiStrings.CODE_FW_BT_SYSTEM_CONNECTED_FMT), snap.CountConnected())
                    : LocalizationService.T(UiStrings.CODE_FW_BT_NONE_KNOWN);
                // While the radio is on, the button shows the on label in danger colors;
                // OnPowerClick turns it off.
                powerBtn.Content = LocalizationService.T(UiStrings.CODE_FW_BT_ON);
                powerBtn.Background = ThemeBrushes.DangerBackground;
                powerBtn.Foreground = ThemeBrushes.ErrorForeground;

                if (snap.Devices.Count == 0)
                {
                    Border emptyHint = new Border
                    {
                        Background = ThemeBrushes.CardBackground,
                        CornerRadius = new CornerRadius(9),
                        Padding = new Thickness(12, 10, 12, 10)
                    };
                    emptyHint.Child = new TextBlock
                    {
                        Text = LocalizationService.T(UiStrings.CODE_FW_BT_NO_DEVICES_HINT),
                        Foreground = ThemeBrushes.SecondaryForeground,
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap
                    };
                    devicesHost.Children.Add(emptyHint);
                    return;
                }

                // Where keeps the catalog's order, so within each section the devices appear as
                // the snapshot lists them, with the connected section placed first.
                var connected = snap.Devices.Where(d => d.IsConnected).ToList();

                var nearby = snap.Devices.Where(d => !d.IsConnected).ToList();

                AddDeviceSection(LocalizationService.T(UiStrings.CODE_FW_BT_SYSTEM_SECTION_CONNECTED), connected);
                AddDeviceSection(LocalizationService.T(UiStrings.CODE_FW_BT_SECTION_PAIRED), nearby);
            }

            internal void AddDeviceSection(string title, List<BluetoothDeviceEntry> list)
            {
                // An empty list adds neither a header nor rows, so a section with no devices takes
                // no space.
                if (list.Count == 0)
                {
                    return;
                }

                devicesHost.Children.Add(new TextBlock
                {
                    Text = title,
                    Foreground = ThemeBrushes.SecondaryForeground,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(4, 4, 4, 4)
                });

                foreach (var d in list)
                {
                    Border row = new Border
                    {
                        Background = d.IsConnected ? ThemeBrushes.ActiveCardBackground : ThemeBrushes.CardBackground,
                        BorderBrush = d.IsConnected ? ThemeBrushes.ActiveCardBorder : ThemeBrushes.CardBorder,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(9),
                        Padding = new Thickness(9, 6, 7, 6),
                        Margin = new Thickness(0, 0, 0, 5)
                    };

                    // With LastChildFill, the last child added takes the remaining width, so the
                    // right-docked button and badge must be added before the info stack.
                    DockPanel dock = new DockPanel { LastChildFill = true };

                    Button actionBtn = new Button
                    {
                        Content = d.IsConnected ? LocalizationService.T(UiStrings.CODE_FW_BT_DISCONNECT) : LocalizationService.T(UiStrings.CODE_FW_BT_CONNECT),
                        Background = d.IsConnected ? ThemeBrushes.DangerBackground : ThemeBrushes.SubtleBackground,
                        Foreground = d.IsConnected ? ThemeBrushes.ErrorForeground : ThemeBrushes.PrimaryForeground,
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(9, 4, 9, 4),
                        Margin = new Thickness(6, 0, 0, 0),
                        FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Cursor = Cursors.Hand
                    };

                    // Act captures this row's device and button. Whether it disconnects or
                    // connects depends on d.IsConnected, read when the click is handled.
                    async Task Act()
                    {
                        actionBtn.IsEnabled = false;
                        // This label is not passed through LocalizationService.T, unlike the
                        // connect and disconnect labels.
                        actionBtn.Content = UiStrings.CODE_FW_BT_WAIT_ELLIPSIS;
                        ShowFeedback(null, false);

                        var res = d.IsConnected
                            ? await Bluetooth.DisconnectAsync(d)
                            : await Bluetooth.ConnectAsync(d);

                        // A failure with no message shows nothing; a success never shows a message
                        // here.
                        if (!res.Item1 && !string.IsNullOrWhiteSpace(res.Item2))
                        {
                            ShowFeedback(res.Item2, true);
                        }

                        // Rendering again rebuilds the whole list, so this button is replaced
                        // rather than re-enabled. An error message set above stays visible,
                        // because RenderSnapshot does not touch feedbackTxt.
                        RenderSnapshot(Bluetooth.CurrentState);
                    }
                    actionBtn.Click += async (_, _) => await Act();
                    DockPanel.SetDock(actionBtn, Dock.Right);

                    // Battery badge, if available
                    if (d.BatteryPercent.HasValue)
                    {
                        int pct = d.BatteryPercent.Value;
                        // Thresholds run from high to low: 75 gives the success color, 35 the
                        // warning color, 19 the error color. At exactly 50 or 20 the higher band
                        // is used.
                        var badgeColor = pct >= 50 ? ThemeBrushes.SuccessForeground : pct >= 20 ? ThemeBrushes.WarningForeground : ThemeBrushes.ErrorForeground;
                        var badgeBg = pct >= 50 ? ThemeBrushes.ActiveCardBackground : pct >= 20 ? ThemeBrushes.WarningBackground : ThemeBrushes.DangerBackground;

                        Border badge = new Border
                        {
                            Background = badgeBg,
                            CornerRadius = new CornerRadius(6),
                            Padding = new Thickness(6, 2, 6, 2),
                            Margin = new Thickness(6, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            ToolTip = string.Format(LocalizationService.T(UiStrings.CODE_FW_BT_BATTERY_LEVEL), pct)
                        };
                        badge.Child = new TextBlock
                        {
                            Text = UiStrings.CODE_FW_BT_BATTERY_PREFIX + pct + "%",
                            Foreground = badgeColor,
                            FontSize = 10,
                            FontWeight = FontWeights.Bold
                        };
                        DockPanel.SetDock(badge, Dock.Right);
                        // The button, added first, sits rightmost; the badge, also docked right,
                        // lands just to its left.
                        dock.Children.Add(actionBtn);
                        dock.Children.Add(badge);
                    }
                    else
                    {
                        dock.Children.Add(actionBtn);
                    }

                    // Kinds not listed here, including any added later, fall back to the other
                    // label.
                    string typeStr = d.Kind switch
                    {
                        BluetoothDeviceKind.Mouse => UiStrings.CODE_FW_BT_KIND_MOUSE,
                        BluetoothDeviceKind.Keyboard => UiStrings.CODE_FW_BT_KIND_KEYBOARD,
                        BluetoothDeviceKind.Audio => UiStrings.CODE_FW_BT_KIND_AUDIO,
                        BluetoothDeviceKind.Phone => UiStrings.CODE_FW_BT_KIND_PHONE,
                        BluetoothDeviceKind.Computer => UiStrings.CODE_FW_BT_KIND_COMPUTER,
                        _ => UiStrings.CODE_FW_BT_KIND_OTHER
                    };

                    StackPanel infoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

                    infoStack.Children.Add(new TextBlock
                    {
                        Text = typeStr + UiStrings.CODE_FW_BT_KIND_SEPARATOR + d.Name,
                        Foreground = ThemeBrushes.PrimaryForeground,
                        FontSize = 11.5,
                        FontWeight = FontWeights.SemiBold,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                    string stateStr = d.IsConnected ? LocalizationService.T(UiStrings.CODE_FW_BT_STATE_CONNECTED_SINGULAR) : LocalizationService.T(UiStrings.CODE_FW_BT_STATE_KNOWN_PAIRED);

                    // The LE badge is appended to the state text, so it shows for connected and
                    // paired devices alike.
                    if (d.IsLowEnergy)
                    {
                        stateStr += UiStrings.CODE_FW_BT_LE_BADGE;
                    }

                    infoStack.Children.Add(new TextBlock
                    {
                        Text = stateStr,
                        Foreground = d.IsConnected ? ThemeBrushes.SuccessForeground : ThemeBrushes.SecondaryForeground,
                        FontSize = 9.5,
                        Margin = new Thickness(0, 1, 0, 0)
                    });

                    // Added last, the info stack fills the width left over and trims long names
                    // with an ellipsis.
                    dock.Children.Add(infoStack);
                    row.Child = dock;
                    devicesHost.Children.Add(row);
                }
            }

            internal async void OnPowerClick(object sender, RoutedEventArgs e)
            {
                // The state is read before the await, so the request is the opposite of what the
                // panel last showed: radio on leads to a request to turn it off.
                DeviceCatalog snap = Bluetooth.CurrentState;
                // The button is not re-enabled explicitly; RenderSnapshot enables it again when a
                // radio exists and replaces the wait label.
                powerBtn.IsEnabled = false;
                powerBtn.Content = UiStrings.CODE_FW_BT_WAIT_ELLIPSIS;
                ShowFeedback(null, false);
                var res = await Bluetooth.SetRadioEnabledAsync(!snap.IsRadioOn);
                if (!res.Item1 && !string.IsNullOrWhiteSpace(res.Item2))
                {
                    ShowFeedback(res.Item2, true);
                }

                RenderSnapshot(Bluetooth.CurrentState);
            }

            internal async void OnRefreshClick(object sender, RoutedEventArgs e)
            {
                refreshBtn.IsEnabled = false;
                // This text stays only while the refresh runs; RenderSnapshot overwrites statusTxt
                // in every branch.
                statusTxt.Text = LocalizationService.T(UiStrings.CODE_FW_BT_DEVICE_LIST_REFRESH_HARD);
                ShowFeedback(null, false);

                // Passing default means the refresh cannot be cancelled from here.
                DeviceCatalog snap = await Bluetooth.RefreshAsync(true, default);
                RenderSnapshot(snap);

                // Re-enabling after rendering keeps a second refresh from starting while the first
                // is still running.
                refreshBtn.IsEnabled = true;
            }

            internal void OnSnapshotTaskCompleted(Task<DeviceCatalog> t)
            {
                // Faulted or cancelled tasks are ignored and the panel keeps what it showed
                // before. Reading Result is only done once the task has completed successfully, so
                // it does not block or throw.
                if (t.IsCompletedSuccessfully)
                {
                    // The continuation may run off the UI thread, so rendering is queued on the
                    // window's dispatcher.
                    Window.Dispatcher.BeginInvoke(new Action(() => RenderSnapshot(t.Result)));
                }
            }
        }
        #endregion
    }
}
