/*
 * Drives the VPN panel of the overlay, plus a mouse-wheel volume step. OverlayElements holds the
 * panel's controls, brushes and a VpnManager. RefreshState reads the manager's Snapshot (stored
 * settings and nodes) and LiveStatus (connection state) and redraws the status title, meta line,
 * expiry badge, node rows, routing buttons, settings fields and core status from them. Button
 * handlers call into the manager and report results through ShowFeedback, and the import and
 * refresh paths call RefreshState when they finish. While RefreshState writes the stored values
 * into the checkboxes, it sets suppressToggleEvents, so the toggle handlers do not write those
 * values back.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Services;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Core
{
    public partial class OverlayWindow : Window
    {
        private sealed partial class MouseWheelHandler
        {
            internal void OnOverlayMouseWheel(object sender, MouseWheelEventArgs e)
            {
                // Scrolling up increases by 0.02 and scrolling down decreases; only the sign of
                // Delta is used, so any wheel step moves the same amount.
                AdjustVolume(e.Delta > 0 ? 0.02f : -0.02f);
                // Marking the wheel event handled stops it bubbling further, so a parent scroll
                // viewer does not also scroll on the same step.
                e.Handled = true;
            }
        }

        private sealed partial class OverlayElements
        {
            public OverlayWindow Owner;
            public SolidColorBrush inputBorder;
            public System.Windows.Controls.TextBlock feedbackText;
            public SolidColorBrush roseFg;
            public SolidColorBrush emeraldFg;
            public VpnManager Vpn;
            public System.Windows.Controls.TextBlock statusTitle;
            public System.Windows.Controls.Button connectBtn;
            public SolidColorBrush roseBg;
            public SolidColorBrush amberFg;
            public SolidColorBrush glassBtnBg;
            public SolidColorBrush textPrimary;
            public SolidColorBrush whiteBg;
            public SolidColorBrush darkFg;
            public SolidColorBrush textMuted;
            public System.Windows.Controls.TextBlock statusSub;
            public System.Windows.Controls.Button copyHttpBtn;
            public System.Windows.Controls.Button copySocksBtn;
            public System.Windows.Controls.Button pingBtn;
            public System.Windows.Controls.Button clearBtn;
            public System.Windows.Controls.Button refreshBtn;
            public System.Windows.Controls.TextBox keyInput;
            public System.Windows.Controls.Border remainingBadge;
            public System.Windows.Controls.TextBlock remainingBadgeText;
            public SolidColorBrush emeraldBg;
            public System.Windows.Controls.TextBlock subMetaText;
            public System.Windows.Controls.StackPanel nodesList;
            public System.Windows.Controls.Border nodesCard;
            public SolidColorBrush accentCyan;
            public System.Windows.Controls.Button routeSmartBtn;
            public System.Windows.Controls.Button routeAllBtn;
            /// <summary>
            /// True only while RefreshState writes stored values into the checkboxes and text
            /// boxes; the toggle handlers skip UpdateState while it is set, so mirroring state into
            /// the controls does not send it back to the manager.
            /// </summary>
            public bool suppressToggleEvents;
            public System.Windows.Controls.CheckBox sysProxyCheck;
            public System.Windows.Controls.CheckBox autoConnectCheck;
            public System.Windows.Controls.CheckBox allowLanCheck;
            public System.Windows.Controls.CheckBox bypassBtCheck;
            public System.Windows.Controls.TextBox httpPortBox;
            public System.Windows.Controls.TextBox socksPortBox;
            public System.Windows.Controls.TextBox directDomainsBox;
            public System.Windows.Controls.TextBox proxyDomainsBox;
            public System.Windows.Controls.TextBox blockDomainsBox;
            public System.Windows.Controls.TextBlock coreStatusText;
            public System.Windows.Controls.Button installCoreBtn;
            public System.Windows.Controls.Button ipCheckBtn;
            public System.Windows.Controls.Button importBtn;
            public System.Windows.Controls.Button pasteBtn;
            public Action onStateChanged;

            /// <summary>
            /// Each text box gets its own InputFocusGuard, which holds this element set as
            /// ProxySettings and the box itself, and receives its mouse-down and keyboard-focus
            /// events.
            /// </summary>
            internal void AttachTextBoxHandlers(System.Windows.Controls.TextBox tb)
            {
                var guard = new InputFocusGuard();
                guard.ProxySettings = this;
                guard.InputBox = tb;
                guard.InputBox.PreviewMouseLeftButtonDown += guard.OnInputMouseDown;
                guard.InputBox.GotKeyboardFocus += guard.OnInputGotKeyboardFocus;
                guard.InputBox.LostKeyboardFocus += guard.OnInputLostKeyboardFocus;
            }

            internal System.Windows.Controls.TextBox CreateInputBox(string tipKey)
            {
                // A multi-line wrapping box that grows from 24 to 52 pixels and then shows a
                // scroll bar; the tooltip is the localized text for tipKey.
                var box = new System.Windows.Controls.TextBox
                {
                    MinHeight = 24,
                    MaxHeight = 52,
                    FontSize = 10,
                    Padding = new Thickness(5, 2, 5, 2),
                    Foreground = Brushes.White,
                    BorderBrush = inputBorder,
                    BorderThickness = new Thickness(1),
                    TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = true,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    ToolTip = LocalizationService.T(tipKey)
                };
                // The focus guard is attached before the box is returned, so every box built here
                // is covered.
                AttachTextBoxHandlers(box);
                return box;
            }

            /// <summary>
            /// A blank or whitespace message collapses the line, so ShowFeedback(string.Empty)
            /// clears earlier feedback; isError picks rose text over emerald.
            /// </summary>
            internal void ShowFeedback(string msg, bool isError = false)
            {
                feedbackText.Text = msg;
                feedbackText.Foreground = isError ? roseFg : emeraldFg;
                feedbackText.Visibility = string.IsNullOrWhiteSpace(msg) ? Visibility.Collapsed : Visibility.Visible;
            }

            /// <summary>
            /// Rebuilds the whole panel from the manager's current Snapshot and LiveStatus; it only
            /// assigns control properties and never changes VPN state, except through the row click
            /// handlers it creates.
            /// </summary>
            internal void RefreshState()
            {
                var state = Vpn.Snapshot;
                var live = Vpn.LiveStatus;

                // hasNodes gates the connect button in the Error and default states, the ping
                // button and the visibility of the node card.
                bool hasNodes = state.Nodes.Count > 0;
                bool isConnected = live.Status == VpnConnectionStatus.Connected;
                // Downloading the core counts as busy, the same as connecting; both disable ping
                // and core install.
                bool isBusy = live.Status == VpnConnectionStatus.Connecting ||
                              live.Status == VpnConnectionStatus.DownloadingCore;

                // Заголовок / статус
                switch (live.Status)
                {
                    // Only the connected state shows ping in the title and turns the button into a
                    // rose disconnect button.
                    case VpnConnectionStatus.Connected:
                        statusTitle.Text = FormatLiveConnectedTitle(
                            LocalizationService.T("status.connected"),
                            live.PingMs);
                        statusTitle.Foreground = emeraldFg;
                        connectBtn.Content = LocalizationService.T("action.disconnect");
                        connectBtn.Background = roseBg;
                        connectBtn.Foreground = roseFg;
                        connectBtn.IsEnabled = true;
                        break;

                    // While connecting or downloading the core, the button stays enabled with the
                    // pause label; a non-blank StatusMessage replaces the generic connecting text.
                    case VpnConnectionStatus.DownloadingCore:
                    case VpnConnectionStatus.Connecting:
                        statusTitle.Text = LocalizationService.T("vpn.live.statusPrefix") + (string.IsNullOrWhiteSpace(live.StatusMessage)
                            ? LocalizationService.T("status.connecting")
                            : live.StatusMessage);
                        statusTitle.Foreground = amberFg;
                        connectBtn.Content = LocalizationService.T("action.pause");
                        connectBtn.Background = glassBtnBg;
                        connectBtn.Foreground = textPrimary;
                        connectBtn.IsEnabled = true;
                        break;

                    // In Error the title uses only fixed localized text; the actual error text
                    // goes to the meta line below.
                    case VpnConnectionStatus.Error:
                        statusTitle.Text = LocalizationService.T("vpn.live.errorPrefix") + LocalizationService.T("vpn.live.errorTail");
                        statusTitle.Foreground = roseFg;
                        connectBtn.Content = LocalizationService.T("action.connect");
                        connectBtn.Background = whiteBg;
                        connectBtn.Foreground = darkFg;
                        connectBtn.IsEnabled = hasNodes;
                        break;

                    // Covers every status not handled above; without nodes, the title reports the
                    // missing subscription and the button is dimmed and disabled.
                    default:
                        statusTitle.Text = hasNodes
                            ? LocalizationService.T("vpn.live.statusPrefix") + LocalizationService.T("status.disconnected")
                            : LocalizationService.T("vpn.live.statusPrefix") + LocalizationService.T("vpn.live.subMissing");
                        statusTitle.Foreground = textPrimary;
                        connectBtn.Content = LocalizationService.T("action.connect");
                        connectBtn.Background = hasNodes ? whiteBg : glassBtnBg;
                        connectBtn.Foreground = hasNodes ? darkFg : textMuted;
                        connectBtn.IsEnabled = hasNodes;
                        break;
                }

                // Мета-строка состояния
                if (live.Status == VpnConnectionStatus.Error && !string.IsNullOrWhiteSpace(live.LastError))
                {
                    // The error text wins only in Error with a non-blank LastError; an Error with
                    // no text falls through to the active-node or idle branches.
                    statusSub.Text = live.LastError;
                    statusSub.Foreground = roseFg;
                }
                else if (live.ActiveNode != null)
                {
                    // Built whenever a node is active, which can also be during connecting, not
                    // only when connected.
                    string openText = state.AllowLan
                        ? LocalizationService.T("vpn.live.gateway.listen")
                        : LocalizationService.T("vpn.live.gateway.local");
                    string routeText = state.EnableSystemProxy
                        ? LocalizationService.T("vpn.live.gateway.system")
                        : LocalizationService.T("vpn.live.gateway.manual");
                    // Empty when no external IP is known; the country is added inside its
                    // localized brackets only when present.
                    string extPart = string.IsNullOrWhiteSpace(live.ExternalIp)
                        ? string.Empty
                        : LocalizationService.T("vpn.live.gateway.inetLead") + live.ExternalIp +
                          (string.IsNullOrWhiteSpace(live.ExternalCountry)
                              ? string.Empty
                              : LocalizationService.T("vpn.live.gateway.inetCountryOpen") + live.ExternalCountry + LocalizationService.T("vpn.live.gateway.inetCountryClose"));
                    // Uptime needs both the Connected status and a start time, so a node that is
                    // still connecting shows no uptime part.
                    string uptimePart = live.ConnectedSinceUtc.HasValue && isConnected
                        ? LocalizationService.T("vpn.live.uptimeSep") + FormatVpnUptime(DateTime.UtcNow - live.ConnectedSinceUtc.Value)
                        : string.Empty;
                    // Format arguments, in order 0 to 6: node name, listen scope, system or manual
                    // route, HTTP port, SOCKS port, internet part, uptime part.
                    statusSub.Text = string.Format(
                        LocalizationService.T("vpn.live.meta.bitstream"),
                        live.ActiveNode.Name,
                        openText,
                        routeText,
                        state.HttpPort,
                        state.SocksPort,
                        extPart,
                        uptimePart);
                    statusSub.Foreground = textMuted;
                }
                else
                {
                    statusSub.Text = LocalizationService.T("vpn.live.meta.idle");
                    statusSub.Foreground = textMuted;
                }

                // Копия HTTP/SOCKS с текущими портами.
                copyHttpBtn.Content = string.Format(LocalizationService.T("vpn.live.meta.http"), state.HttpPort);
                // Both copy labels are rebuilt on every refresh, so they follow port changes.
                copySocksBtn.Content = string.Format(LocalizationService.T("vpn.live.meta.socks"), state.SocksPort);

                pingBtn.IsEnabled = hasNodes && !isBusy;

                // Any stored trace of a subscription counts: nodes, an order id or a saved URL or
                // key. OnKeyInputChanged repeats this same test.
                bool isAuthed = hasNodes || !string.IsNullOrWhiteSpace(state.OrderId) || !string.IsNullOrWhiteSpace(state.SubscriptionUrlOrKey);
                clearBtn.Visibility = isAuthed ? Visibility.Visible : Visibility.Collapsed;
                // Refresh is also allowed with nothing stored, as long as the key box has text,
                // because OnRefreshClick then imports that text.
                refreshBtn.IsEnabled = isAuthed || !string.IsNullOrWhiteSpace(keyInput.Text);

                // Плашка остатка дней.
                var rem = Vpn.GetRemainingInfo();
                // The badge needs a stored subscription plus either an expiry date or the
                // package-ended flag.
                if (isAuthed && (rem.HasExpiry || state.IsPackageEnded))
                {
                    remainingBadge.Visibility = Visibility.Visible;
                    string daysPart = VpnManager.FormatRemaining(rem);
                    string dateText = FormatVpnExpiry(state.ExpiresIso);
                    // With both parts present, mid is lead, days, separator, date; with only days,
                    // it is lead and days; otherwise it is lead and the date text, which may be
                    // blank.
                    string mid = !string.IsNullOrWhiteSpace(daysPart) && !string.IsNullOrWhiteSpace(dateText)
                        ? LocalizationService.T("vpn.live.remainLead") + daysPart + LocalizationService.T("vpn.live.meta.uptimeSep.inner") + dateText
                        : (!string.IsNullOrWhiteSpace(daysPart) ? LocalizationService.T("vpn.live.remainLead") + daysPart : LocalizationService.T("vpn.live.remainLead") + dateText);

                    // Colour priority: ended with no nodes, then expired, then 3 or fewer days (3
                    // is amber, 4 is emerald), then emerald. Because expiry is checked first, an
                    // expired entry shows rose even though its DaysLeft also passes the 3-day
                    // test.
                    if (state.IsPackageEnded && state.Nodes.Count == 0)
                    {
                        remainingBadge.Background = roseBg;
                        remainingBadge.BorderBrush = ThemeBrushes.Rose500;
                        remainingBadgeText.Foreground = roseFg;
                        remainingBadgeText.Text = string.IsNullOrWhiteSpace(mid) ? LocalizationService.T("vpn.live.remain.ended") : mid + LocalizationService.T("vpn.live.remain.endedTail");
                    }
                    else if (rem.IsExpired)
                    {
                        remainingBadge.Background = roseBg;
                        remainingBadge.BorderBrush = ThemeBrushes.Rose500;
                        remainingBadgeText.Foreground = roseFg;
                        remainingBadgeText.Text = mid;
                    }
                    else if (rem.DaysLeft <= 3)
                    {
                        remainingBadge.Background = ThemeBrushes.Amber50;
                        remainingBadge.BorderBrush = ThemeBrushes.Amber500;
                        remainingBadgeText.Foreground = amberFg;
                        remainingBadgeText.Text = mid;
                    }
                    else
                    {
                        remainingBadge.Background = emeraldBg;
                        remainingBadge.BorderBrush = ThemeBrushes.EmeraldBorder;
                        remainingBadgeText.Foreground = emeraldFg;
                        remainingBadgeText.Text = mid;
                    }
                }
                else
                {
                    remainingBadge.Visibility = Visibility.Collapsed;
                }

                // Подпись под списком серверов: id подписки + число узлов.
                if (isAuthed)
                {
                    // Without an order id, a localized lead replaces it; the node count is always
                    // formatted into the servers text, even when it is 0.
                    string orderText = !string.IsNullOrWhiteSpace(state.OrderId) ? state.OrderId + LocalizationService.T("vpn.metaListAfterOrder") : LocalizationService.T("vpn.metaAuthMidPrefix");
                    string serversFormat = LocalizationService.T("vpn.metaHasServersFormat");
                    string serversWord = string.Format(serversFormat, state.Nodes.Count);
                    subMetaText.Text = orderText + serversWord;
                }
                else
                {
                    subMetaText.Text = LocalizationService.T("vpn.live.meta.noAuth");
                }

                // ---- Список узлов ----
                nodesList.Children.Clear();
                // nodesList was emptied on the line above, so rows and their click handlers are
                // rebuilt from scratch each refresh; the card hides when there are no nodes.
                nodesCard.Visibility = hasNodes ? Visibility.Visible : Visibility.Collapsed;

                var activeNode = Vpn.GetActiveNode();
                foreach (var n in state.Nodes)
                {
                    // The current row is matched by node Id, ignoring case, against the manager's
                    // active node.
                    bool isCurrent = activeNode != null && string.Equals(activeNode.Id, n.Id, StringComparison.OrdinalIgnoreCase);
                    // Copied into a per-iteration local so that each row's click lambda keeps its
                    // own node id.
                    string targetId = n.Id;

                    // The current row gets a stronger tint and a visible border; the other rows
                    // have a faint background and a transparent border.
                    var row = new System.Windows.Controls.Border
                    {
                        Background = isCurrent
                            ? new SolidColorBrush(Color.FromArgb(0x28, 0x38, 0xbd, 0xf8))
                            : new SolidColorBrush(Color.FromArgb(0x0E, 0xe2, 0xe8, 0xf0)),
                        BorderBrush = isCurrent
                            ? new SolidColorBrush(Color.FromArgb(0x70, 0x38, 0xbd, 0xf8))
                            : Brushes.Transparent,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(7),
                        Padding = new Thickness(8, 4.5, 8, 4.5),
                        Margin = new Thickness(0, 0, 0, 4),
                        Cursor = Cursors.Hand
                    };

                    var dock = new System.Windows.Controls.DockPanel();

                    // The protocol tag shows the node's Security in upper case, or the localized
                    // default when it is null.
                    var proto = new System.Windows.Controls.Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(0x28, 0x38, 0xbd, 0xf8)),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(5, 1, 5, 1),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new System.Windows.Controls.TextBlock
                        {
                            Text = (n.Security ?? LocalizationService.T("vpn.protoDefaultTls")).ToUpperInvariant(),
                            FontSize = 8.5,
                            FontWeight = FontWeights.Bold,
                            Foreground = accentCyan
                        }
                    };
                    // The tag is docked right and added before the name, so the name, as the
                    // DockPanel's last child, fills the remaining width and trims with an
                    // ellipsis.
                    System.Windows.Controls.DockPanel.SetDock(proto, System.Windows.Controls.Dock.Right);

                    var name = new System.Windows.Controls.TextBlock
                    {
                        Text = isCurrent ? LocalizationService.T("vpn.nodeActiveBullet") + n.Name : n.Name,
                        FontSize = 10.5,
                        FontWeight = isCurrent ? FontWeights.Bold : FontWeights.SemiBold,
                        Foreground = isCurrent ? textPrimary : new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0, 0, 6, 0)
                    };

                    dock.Children.Add(proto);
                    dock.Children.Add(name);
                    row.Child = dock;

                    // Releasing the left button on a row asks the manager to make that node
                    // active; this method does not redraw by itself.
                    row.MouseLeftButtonUp += (_, _) => Vpn.SetActiveNode(targetId);

                    nodesList.Children.Add(row);
                }

                // Exactly one routing button looks selected: smart when the mode is SmartRuDirect,
                // the full-tunnel one in every other case.
                bool isSmartCur = Vpn.GetRoutingMode() == VpnRoutingMode.SmartRuDirect;

                routeSmartBtn.Background = isSmartCur ? whiteBg : glassBtnBg;
                routeSmartBtn.Foreground = isSmartCur ? darkFg : textMuted;
                routeSmartBtn.FontWeight = isSmartCur ? FontWeights.Bold : FontWeights.SemiBold;
                routeAllBtn.Background = !isSmartCur ? whiteBg : glassBtnBg;
                routeAllBtn.Foreground = !isSmartCur ? darkFg : textMuted;
                routeAllBtn.FontWeight = !isSmartCur ? FontWeights.Bold : FontWeights.SemiBold;

                // ---- Настройки (без событий) ----
                suppressToggleEvents = true;
                // Setting IsChecked raises Checked and Unchecked, which return early while the
                // flag set above is true.
                sysProxyCheck.IsChecked = state.EnableSystemProxy;
                autoConnectCheck.IsChecked = state.AutoConnectOnStartup;
                allowLanCheck.IsChecked = state.AllowLan;
                bypassBtCheck.IsChecked = state.BypassBitTorrent;
                // A text box with keyboard focus is skipped, so a refresh does not overwrite what
                // the user is typing.
                if (!httpPortBox.IsKeyboardFocused) httpPortBox.Text = state.HttpPort.ToString();
                if (!socksPortBox.IsKeyboardFocused) socksPortBox.Text = state.SocksPort.ToString();
                if (!directDomainsBox.IsKeyboardFocused) directDomainsBox.Text = state.CustomDirectDomains ?? string.Empty;
                if (!proxyDomainsBox.IsKeyboardFocused) proxyDomainsBox.Text = state.CustomProxyDomains ?? string.Empty;
                if (!blockDomainsBox.IsKeyboardFocused) blockDomainsBox.Text = state.CustomBlockDomains ?? string.Empty;
                suppressToggleEvents = false;

                // The version text is shown only when the core is installed; a blank version falls
                // back to the localized unknown label.
                coreStatusText.Text = live.IsCoreInstalled
                    ? string.Format(LocalizationService.T("vpn.coreLiveInstalled"), string.IsNullOrWhiteSpace(live.XrayVersion) ? LocalizationService.T("vpn.coreVersionUnknown") : LocalizationService.T("vpn.coreVersionPrefix") + live.XrayVersion)
                    : LocalizationService.T("vpn.coreLiveMissing");

                installCoreBtn.Content = live.IsCoreInstalled ? LocalizationService.T("vpn.coreReinstall") : LocalizationService.T("action.coreInstall");
                // Install or reinstall is blocked while connecting or downloading the core.
                installCoreBtn.IsEnabled = !isBusy;
            }

            /// <summary>
            /// Clears old feedback first; the manager decides whether to connect or disconnect from
            /// its own state.
            /// </summary>
            internal async void OnConnectClick(object sender, RoutedEventArgs e)
            {
                ShowFeedback(string.Empty);
                await Vpn.ToggleAsync();
            }

            internal async void OnPingClick(object sender, RoutedEventArgs e)
            {
                // The button is disabled during the measurement; a null latency is reported as a
                // failure in rose.
                pingBtn.IsEnabled = false;
                int? ms = await Vpn.MeasureLatencyAsync();
                ShowFeedback(ms.HasValue ? string.Format(LocalizationService.T("vpn.pingOkFormat"), ms.Value) : LocalizationService.T("vpn.pingFail"), !ms.HasValue);
                pingBtn.IsEnabled = true;
            }

            internal async void OnIpCheckClick(object sender, RoutedEventArgs e)
            {
                ipCheckBtn.IsEnabled = false;
                // Item1 is the success flag and Item2 leads the message; Item3 and Item4 are
                // joined with blank parts skipped. For example, if only Item3 is set, the text is
                // Item2 followed by Item3 in the wrapper; if both are blank, the text is just
                // Item2.
                var result = await Vpn.FetchExternalIpAsync();
                if (result.Item1)
                {
                    string where = string.Join(LocalizationService.T("vpn.geo.join"), new[] { result.Item3, result.Item4 }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    string suffix = string.IsNullOrWhiteSpace(where) ? result.Item2 : result.Item2 + LocalizationService.T("vpn.geo.wrapPrefix") + where + LocalizationService.T("vpn.geo.wrapSuffix");
                    ShowFeedback(string.Format(LocalizationService.T("vpn.geo.templateOnline"), suffix), false);
                }
                else
                {
                    ShowFeedback(LocalizationService.T("vpn.geo.offline"), true);
                }
                ipCheckBtn.IsEnabled = true;
            }

            internal void OnCopyHttpClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    // Passing false gives the HTTP endpoint and true gives SOCKS; a clipboard
                    // failure is swallowed, so no feedback is shown in that case.
                    string url = Vpn.GetProxyEndpoint(false);
                    Clipboard.SetText($"http://{url}");
                    ShowFeedback(string.Format(LocalizationService.T("vpn.copied"), "http://" + url), false);
                }
                catch { /* буфер занят — не критично */ }
            }

            internal void OnCopySocksClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    string url = Vpn.GetProxyEndpoint(true);
                    Clipboard.SetText($"socks5://{url}");
                    ShowFeedback(string.Format(LocalizationService.T("vpn.copied"), "socks5://" + url), false);
                }
                catch { /* буфер занят — не критично */ }
            }

            /// <summary>
            /// Blank input falls back to trimmed clipboard text, which is also placed in the key
            /// box; if both are blank, the empty key is still passed on to ImportSubscriptionAsync.
            /// </summary>
            internal async Task ImportKeyAsync(string? raw)
            {
                string key = (raw ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(key))
                {
                    try { if (Clipboard.ContainsText()) key = Clipboard.GetText().Trim(); } catch { }
                    if (!string.IsNullOrWhiteSpace(key)) keyInput.Text = key;
                }

                // All three entry points and the key box (Enter, and typing that re-enables
                // Refresh) are locked for the duration of the import so the same key cannot be
                // submitted twice.
                keyInput.IsEnabled = false;
                importBtn.IsEnabled = false;
                pasteBtn.IsEnabled = false;
                refreshBtn.IsEnabled = false;
                ShowFeedback(LocalizationService.T("vpn.importing"), false);
                try
                {
                    // The manager supplies the user-facing message for both success and failure;
                    // the key box is cleared only on success.
                    var (ok, message, count) = await Vpn.ImportSubscriptionAsync(key);
                    ShowFeedback(message, !ok);
                    if (ok) keyInput.Text = string.Empty;
                }
                catch (Exception ex)
                {
                    ShowFeedback(ex.Message, true);
                }
                finally
                {
                    // Refresh is not re-enabled here directly: RefreshState recomputes its state
                    // from the new Snapshot and the key box.
                    keyInput.IsEnabled = true;
                    importBtn.IsEnabled = true;
                    pasteBtn.IsEnabled = true;
                    RefreshState();
                }
            }

            /// <summary>
            /// Updates only the refresh button on each keystroke, using the same authorisation test
            /// as RefreshState, without a full redraw.
            /// </summary>
            internal void OnKeyInputChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                var state = Vpn.Snapshot;
                bool isAuthed = state.Nodes.Count > 0 || !string.IsNullOrWhiteSpace(state.OrderId) || !string.IsNullOrWhiteSpace(state.SubscriptionUrlOrKey);
                refreshBtn.IsEnabled = isAuthed || !string.IsNullOrWhiteSpace(keyInput.Text);
            }

            internal async void OnImportClick(object sender, RoutedEventArgs e)
            {
                await ImportKeyAsync(keyInput.Text);
            }

            /// <summary>
            /// The Enter key is marked handled before the await, so it goes no further, and the box
            /// text is imported.
            /// </summary>
            internal async void OnKeyInputKeyDown(object sender, KeyEventArgs ke)
            {
                if (ke.Key == Key.Enter)
                {
                    ke.Handled = true;
                    await ImportKeyAsync(keyInput.Text);
                }
            }

            /// <summary>
            /// The clipboard text is trimmed; blank or unreadable clipboard content is reported as
            /// an error and nothing is imported.
            /// </summary>
            internal async void OnPasteClick(object sender, RoutedEventArgs e)
            {
                string text = string.Empty;
                try { if (Clipboard.ContainsText()) text = Clipboard.GetText()?.Trim() ?? string.Empty; } catch { }
                if (string.IsNullOrWhiteSpace(text))
                {
                    ShowFeedback(LocalizationService.T("vpn.clipboardEmpty"), true);
                    return;
                }

                keyInput.Text = text;
                await ImportKeyAsync(text);
            }

            /// <summary>
            /// Text in the key box takes priority: it is imported as a new key rather than
            /// refreshing the stored subscription.
            /// </summary>
            internal async void OnRefreshClick(object sender, RoutedEventArgs e)
            {
                if (!string.IsNullOrWhiteSpace(keyInput.Text))
                {
                    await ImportKeyAsync(keyInput.Text);
                    return;
                }

                refreshBtn.IsEnabled = false;
                ShowFeedback(LocalizationService.T("vpn.feedback.refreshing"), false);
                try
                {
                    // The refresh button stays disabled until RefreshState in the finally block
                    // recomputes it.
                    var (ok, message) = await Vpn.RefreshSubscriptionAsync();
                    ShowFeedback(message, !ok);
                }
                catch (Exception ex)
                {
                    ShowFeedback(ex.Message, true);
                }
                finally
                {
                    RefreshState();
                }
            }

            /// <summary>
            /// Does not call RefreshState itself; the feedback line is the only update made here.
            /// </summary>
            internal void OnClearClick(object sender, RoutedEventArgs e)
            {
                Vpn.ClearSubscription();
                ShowFeedback(LocalizationService.T("vpn.feedback.cleared"), false);
            }

            /// <summary>
            /// The second UpdateState argument is true for routing, system-proxy and LAN changes
            /// and false for the auto-connect setting.
            /// </summary>
            internal void OnRouteSmartClick(object sender, RoutedEventArgs e)
            {
                Vpn.UpdateState(s => s.RoutingMode = VpnManager.ModeSmartRuDirect, true);
            }

            internal void OnRouteAllClick(object sender, RoutedEventArgs e)
            {
                Vpn.UpdateState(s => s.RoutingMode = VpnManager.ModeFullTunnelGlobal, true);
            }

            /// <summary>
            /// Each setting has a Checked and an Unchecked handler that write fixed true or false
            /// values; each is skipped while RefreshState is mirroring the stored values.
            /// </summary>
            internal void OnSysProxyChecked(object sender, RoutedEventArgs e)
            {
                if (!suppressToggleEvents) Vpn.UpdateState(s => s.EnableSystemProxy = true, true);
            }

            internal void OnSysProxyUnchecked(object sender, RoutedEventArgs e)
            {
                if (!suppressToggleEvents) Vpn.UpdateState(s => s.EnableSystemProxy = false, true);
            }

            internal void OnAutoConnectChecked(object sender, RoutedEventArgs e)
            {
                if (!suppressToggleEvents) Vpn.UpdateState(s => s.AutoConnectOnStartup = true, false);
            }

            internal void OnAutoConnectUnchecked(object sender, RoutedEventArgs e)
            {
                if (!suppressToggleEvents) Vpn.UpdateState(s => s.AutoConnectOnStartup = false, false);
            }

            internal void OnAllowLanChecked(object sender, RoutedEventArgs e)
            {
                if (!suppressToggleEvents) Vpn.UpdateState(s => s.AllowLan = true, true);
            }
        }
    }
}
