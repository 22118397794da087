/*
 * Builds the overlay window's VPN panel as a tree of WPF elements created in code. The panel has a
 * status banner, a subscription-key card, a nodes card that starts collapsed, and a settings card
 * holding routing, proxy, port, domain-list and core controls. Every control that later code reads
 * or changes is stored on one OverlayElements instance, and that instance also supplies each event
 * handler, so layout built here and behaviour defined there share that state. Handlers are wired
 * only after all elements exist. The root's Loaded and Unloaded events are then hooked and
 * RefreshState is called once before the root panel is returned.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using App.Services;
using tabletka.Services;

namespace tabletka.Core;

public partial class OverlayWindow : Window
{
    // ── Vpn Settings View ────────────────────
    private UIElement BuildVpnSettingsView()
    {
        // Each call creates a new OverlayElements, so two built views never share control
        // references or handler state.
        var ui = new OverlayElements();
        // Owner gives the element holder a reference back to this window.
        ui.Owner = this;
        // Vpn is the shared VpnManager.Instance, so the handlers of every built view act on the
        // same manager.
        ui.Vpn = VpnManager.Instance;

        // cardBackground stays local because only the card borders below use it. The other brushes
        // go onto ui so the code on OverlayElements can reach the same palette this method styles
        // with.
        var cardBackground = ThemeBrushes.TopBarBrush;
        ui.textPrimary = ThemeBrushes.TextPrimary;
        ui.textMuted = ThemeBrushes.TextMuted;
        ui.accentCyan = ThemeBrushes.AccentCyan;
        ui.emeraldFg = ThemeBrushes.Emerald;
        ui.emeraldBg = ThemeBrushes.EmeraldTint;
        ui.amberFg = ThemeBrushes.Amber;
        ui.roseFg = ThemeBrushes.Rose;
        ui.roseBg = ThemeBrushes.RoseTint;
        ui.glassBtnBg = ThemeBrushes.GlassOverlay;
        ui.whiteBg = ThemeBrushes.PlainWhite;
        ui.darkFg = ThemeBrushes.DarkText;
        ui.inputBorder = ThemeBrushes.InputBorder;

        // FlowDirection is read from LocalizationService.IsRightToLeft once, at build time. A view
        // that is already built keeps its direction until BuildVpnSettingsView runs again.
        var vpnRoot = new StackPanel
        {
            Margin = new Thickness(2, 2, 2, 6),
            FlowDirection = LocalizationService.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };

        // ── Status banner ──
        var statusBarCard = new Border
        {
            Background = cardBackground,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 8)
        };

        // The banner stacks two rows: the title-and-connect dock, then the action buttons.
        var statusBarStack = new StackPanel();
        var statusBarDock = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

        // No Content or Background is set on the connect button here, so its label and colors come
        // from code outside this method.
        ui.connectBtn = new Button
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(11, 4.5, 11, 4.5),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand
        };
        // Docking right and adding it before the text stack lets the DockPanel reserve the right
        // edge first. The last child, the text stack, then fills what remains.
        DockPanel.SetDock(ui.connectBtn, Dock.Right);

        var statusTextStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The title is trimmed with an ellipsis to stay on one line, while statusSub wraps and can
        // grow the banner vertically.
        ui.statusTitle = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = ui.textPrimary,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        ui.statusSub = new TextBlock
        {
            FontSize = 10.5,
            Foreground = ui.textMuted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 8, 0)
        };
        // Title above subtitle, in insertion order.
        statusTextStack.Children.Add(ui.statusTitle);
        statusTextStack.Children.Add(ui.statusSub);

        // Order matters here: the docked button must come before the undocked filler for the fill
        // to apply to the text.
        statusBarDock.Children.Add(ui.connectBtn);
        statusBarDock.Children.Add(statusTextStack);

        // Action row (ping test, IP check, HTTP and SOCKS proxy)
        var actionsRow = new WrapPanel { Orientation = Orientation.Horizontal };
        // CreateVpnSmallBtn takes the label, then background, then foreground. Only the foreground
        // differs across this row.
        ui.pingBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_ping_test"), ui.glassBtnBg, ui.textPrimary);
        ui.ipCheckBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_ip_check"), ui.glassBtnBg, ui.emeraldFg);
        // These two labels are literal text, not localization keys, so they stay the same in every
        // language.
        ui.copyHttpBtn = CreateVpnSmallBtn("HTTP ⧉", ui.glassBtnBg, ui.accentCyan);
        ui.copySocksBtn = CreateVpnSmallBtn("SOCKS ⧉", ui.glassBtnBg, ui.accentCyan);
        actionsRow.Children.Add(ui.pingBtn);
        actionsRow.Children.Add(ui.ipCheckBtn);
        actionsRow.Children.Add(ui.copyHttpBtn);
        actionsRow.Children.Add(ui.copySocksBtn);

        // Dock row first, action row second, inside the banner card.
        statusBarStack.Children.Add(statusBarDock);
        statusBarStack.Children.Add(actionsRow);
        statusBarCard.Child = statusBarStack;
        vpnRoot.Children.Add(statusBarCard);

        // ── Subscription (config key) card ──
        var subCard = new Border
        {
            Background = cardBackground,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 8)
        };

        // Contents of the subscription card, in the order added further down: header, key box,
        // action row, badge, meta text, feedback text.
        var subStack = new StackPanel();
        subStack.Children.Add(new TextBlock
        {
            Text = LocalizationService.T("vpn_subscription"),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = ui.textPrimary,
            Margin = new Thickness(0, 0, 0, 5)
        });

        // The foreground is set explicitly to white, independent of the theme's TextPrimary brush
        // used elsewhere.
        ui.keyInput = new TextBox
        {
            Height = 24,
            FontSize = 10.5,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 0, 5),
            Foreground = Brushes.White,
            BorderBrush = ui.inputBorder,
            BorderThickness = new Thickness(1),
            ToolTip = LocalizationService.T("vpn_key_tooltip")
        };
        // The same AttachTextBoxHandlers call is applied to every free-text box built here: the
        // key box and both port boxes.
        ui.AttachTextBoxHandlers(ui.keyInput);

        // Subscription card action buttons
        var subActionsRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        // The import button is the only one in this row on the white background with dark bold
        // text, and it takes its label from the vpn_connect key.
        ui.importBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_connect"), ui.whiteBg, ui.darkFg, isBold: true);
        ui.pasteBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_paste"), ui.glassBtnBg, ui.textPrimary);
        ui.refreshBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_update"), ui.glassBtnBg, ui.accentCyan);
        // profileBtn is kept as a local rather than on ui, because its only behaviour is the
        // inline click lambda below.
        var profileBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_profile"), ui.emeraldBg, ui.emeraldFg, isBold: true);
        // This button shows just a glyph, so the tooltip set on the next line is its only
        // localized description.
        ui.clearBtn = CreateVpnSmallBtn("✕", ui.roseBg, ui.roseFg, isBold: true);
        ui.clearBtn.ToolTip = LocalizationService.T("vpn_clear_tooltip");
        subActionsRow.Children.Add(ui.importBtn);
        subActionsRow.Children.Add(ui.pasteBtn);
        subActionsRow.Children.Add(ui.refreshBtn);
        subActionsRow.Children.Add(profileBtn);
        subActionsRow.Children.Add(ui.clearBtn);

        // Remaining-days badge (hidden by default)
        ui.remainingBadge = new Border
        {
            Background = ui.emeraldBg,
            BorderBrush = ThemeBrushes.EmeraldBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 3, 7, 3),
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed
        };
        // The badge's text lives in a separate TextBlock stored on ui, so code elsewhere can
        // change the text without rebuilding the border.
        ui.remainingBadgeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = ui.emeraldFg
        };
        // The badge border starts collapsed and takes no space until something makes it visible.
        ui.remainingBadge.Child = ui.remainingBadgeText;

        // Sub-meta text
        ui.subMetaText = new TextBlock
        {
            FontSize = 10,
            Foreground = ui.textMuted,
            TextWrapping = TextWrapping.Wrap
        };

        // Feedback text (hidden by default)
        ui.feedbackText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = ui.emeraldFg,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
            Visibility = Visibility.Collapsed
        };

        // Insertion order sets the vertical order inside the subscription card.
        subStack.Children.Add(ui.keyInput);
        subStack.Children.Add(subActionsRow);
        subStack.Children.Add(ui.remainingBadge);
        subStack.Children.Add(ui.subMetaText);
        subStack.Children.Add(ui.feedbackText);
        subCard.Child = subStack;
        vpnRoot.Children.Add(subCard);

        // ── Nodes card (hidden by default) ──
        ui.nodesCard = new Border
        {
            Background = cardBackground,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 0, 0, 8),
            Visibility = Visibility.Collapsed
        };

        // Header text plus an empty list. The card border itself starts collapsed.
        var nodesStack = new StackPanel();
        nodesStack.Children.Add(new TextBlock
        {
            Text = LocalizationService.T("vpn_nodes"),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = ui.textPrimary,
            Margin = new Thickness(0, 0, 0, 5)
        });
        // nodesList is created empty and nothing in this method adds entries to it.
        ui.nodesList = new StackPanel();
        nodesStack.Children.Add(ui.nodesList);
        // The card is attached to the root even while collapsed, so showing it needs only a
        // visibility change.
        ui.nodesCard.Child = nodesStack;
        vpnRoot.Children.Add(ui.nodesCard);

        // ── Settings card ──
        var settingsCard = new Border
        {
            Background = cardBackground,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 8)
        };

        // Settings rows are stacked in the order given at the end of this section.
        var settingsStack = new StackPanel();

        // Routing toggle
        var routeRow = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
        // The label is added to routeRow without a dock setting, so it takes DockPanel's default
        // left dock.
        var routeLabel = new TextBlock
        {
            Text = LocalizationService.T("vpn_routing"),
            FontSize = 10.5,
            Foreground = ui.textPrimary,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The routing buttons, added last, fill the rest of the row and are pushed to the right by
        // HorizontalAlignment.
        var routeBtns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Both routing buttons start with the muted foreground, so which one appears selected is
        // not decided here.
        ui.routeSmartBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_route_smart"), ui.glassBtnBg, ui.textMuted);
        ui.routeAllBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_route_all"), ui.glassBtnBg, ui.textMuted);
        // Zero margin on the last button of the right-aligned pair keeps it flush with the card's
        // inner edge.
        ui.routeAllBtn.Margin = new Thickness(0);
        routeBtns.Children.Add(ui.routeSmartBtn);
        routeBtns.Children.Add(ui.routeAllBtn);
        // Label first and buttons second, so the button group is the filling last child.
        routeRow.Children.Add(routeLabel);
        routeRow.Children.Add(routeBtns);

        // IsChecked is not set on any of these checkboxes here, so their starting state comes from
        // code outside this method.
        ui.sysProxyCheck = new CheckBox
        {
            Content = LocalizationService.T("vpn_sys_proxy_cb"),
            Foreground = ui.textPrimary,
            FontSize = 10.5,
            Margin = new Thickness(0, 0, 0, 5),
            Cursor = Cursors.Hand
        };
        ui.autoConnectCheck = new CheckBox
        {
            Content = LocalizationService.T("vpn_autoconnect_cb"),
            Foreground = ui.textPrimary,
            FontSize = 10.5,
            Margin = new Thickness(0, 0, 0, 5),
            Cursor = Cursors.Hand
        };
        ui.allowLanCheck = new CheckBox
        {
            Content = LocalizationService.T("vpn_allow_lan_cb"),
            Foreground = ui.textPrimary,
            FontSize = 10.5,
            Margin = new Thickness(0, 0, 0, 5),
            Cursor = Cursors.Hand
        };
        // This checkbox alone carries a tooltip and a larger bottom margin, which separates the
        // checkbox group from the port row.
        ui.bypassBtCheck = new CheckBox
        {
            Content = LocalizationService.T("vpn_bypass_bt_cb"),
            ToolTip = LocalizationService.T("vpn_bypass_bt_tip"),
            Foreground = ui.textPrimary,
            FontSize = 10.5,
            Margin = new Thickness(0, 0, 0, 7),
            Cursor = Cursors.Hand
        };

        // Port row: HTTP port + SOCKS port + apply button
        var portRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
        // The port row wraps, so on a narrow overlay the apply button can drop to a second line.
        var httpLbl = new TextBlock
        {
            Text = LocalizationService.T("vpn_http_port"),
            FontSize = 10,
            Foreground = ui.textMuted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        // Both port boxes have a fixed width of 56 and are plain text boxes, so nothing in this
        // method limits input to digits.
        ui.httpPortBox = new TextBox
        {
            Width = 56,
            Height = 22,
            FontSize = 10,
            Padding = new Thickness(4, 1, 4, 1),
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = Brushes.White,
            BorderBrush = ui.inputBorder,
            BorderThickness = new Thickness(1)
        };
        ui.AttachTextBoxHandlers(ui.httpPortBox);
        // Same styling as the HTTP label, placed before the SOCKS box.
        var socksLbl = new TextBlock
        {
            Text = LocalizationService.T("vpn_socks_port"),
            FontSize = 10,
            Foreground = ui.textMuted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        ui.socksPortBox = new TextBox
        {
            Width = 56,
            Height = 22,
            FontSize = 10,
            Padding = new Thickness(4, 1, 4, 1),
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = Brushes.White,
            BorderBrush = ui.inputBorder,
            BorderThickness = new Thickness(1)
        };
        ui.AttachTextBoxHandlers(ui.socksPortBox);
        // A single button serves both port boxes. Its margin is zeroed because it ends the row.
        var portApplyBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_apply_ports"), ui.glassBtnBg, ui.textPrimary);
        portApplyBtn.Margin = new Thickness(0);
        portRow.Children.Add(httpLbl);
        portRow.Children.Add(ui.httpPortBox);
        portRow.Children.Add(socksLbl);
        portRow.Children.Add(ui.socksPortBox);
        portRow.Children.Add(portApplyBtn);

        // Header row for the domain lists, with its button docked on the right.
        var domainListsRow = new DockPanel { Margin = new Thickness(0, 2, 0, 5) };
        var domainListsLabel = new TextBlock
        {
            Text = LocalizationService.T("vpn_routing_day"),
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            Foreground = ui.textPrimary,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The label and tooltip come from the vpn_open_logs keys, and the Click is bound to
        // ui.ResetDomainsToDefaults further down.
        var resetDomainsBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_open_logs_btn"), ui.glassBtnBg, ui.accentCyan);
        resetDomainsBtn.Margin = new Thickness(4, 0, 0, 0);
        resetDomainsBtn.ToolTip = LocalizationService.T("vpn_open_logs_tip");
        DockPanel.SetDock(resetDomainsBtn, Dock.Right);
        domainListsRow.Children.Add(resetDomainsBtn);
        domainListsRow.Children.Add(domainListsLabel);

        // Direct + Proxy + Block domain lists
        var directLabel = new TextBlock
        {
            Text = LocalizationService.T("vpn_direct_label"),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = ui.emeraldFg,
            Margin = new Thickness(0, 0, 0, 2)
        };
        // Each domain list is a DockPanel holding an apply button docked right and an input box
        // that fills the rest.
        var directActions = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // All three domain apply buttons reuse the vpn_apply_ports label key used by the port
        // button.
        var directApplyBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_apply_ports"), ui.glassBtnBg, ui.textPrimary);
        directApplyBtn.Margin = new Thickness(5, 0, 0, 0);
        // Top alignment keeps the button at the top of the row if the input box beside it grows
        // taller.
        directApplyBtn.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(directApplyBtn, Dock.Right);
        // CreateInputBox receives a localization key for the placeholder, not display text.
        ui.directDomainsBox = ui.CreateInputBox("vpn_direct_placeholder");
        directActions.Children.Add(directApplyBtn);
        directActions.Children.Add(ui.directDomainsBox);

        // The proxy list repeats the direct-list layout, with a cyan label instead of green.
        var proxyLabel = new TextBlock
        {
            Text = LocalizationService.T("vpn_proxy_label"),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = ui.accentCyan,
            Margin = new Thickness(0, 0, 0, 2)
        };
        var proxyActions = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var proxyApplyBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_apply_ports"), ui.glassBtnBg, ui.textPrimary);
        proxyApplyBtn.Margin = new Thickness(5, 0, 0, 0);
        proxyApplyBtn.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(proxyApplyBtn, Dock.Right);
        ui.proxyDomainsBox = ui.CreateInputBox("vpn_proxy_placeholder");
        proxyActions.Children.Add(proxyApplyBtn);
        proxyActions.Children.Add(ui.proxyDomainsBox);

        // The block list repeats the same layout with the rose label color, and has a larger
        // bottom margin before the core row.
        var blockLabel = new TextBlock
        {
            Text = LocalizationService.T("vpn_block_label"),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = ui.roseFg,
            Margin = new Thickness(0, 0, 0, 2)
        };
        var blockActions = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var blockApplyBtn = CreateVpnSmallBtn(LocalizationService.T("vpn_apply_ports"), ui.glassBtnBg, ui.textPrimary);
        blockApplyBtn.Margin = new Thickness(5, 0, 0, 0);
        blockApplyBtn.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(blockApplyBtn, Dock.Right);
        ui.blockDomainsBox = ui.CreateInputBox("vpn_block_placeholder");
        blockActions.Children.Add(blockApplyBtn);
        blockActions.Children.Add(ui.blockDomainsBox);

        // Core status + install button
        var coreRow = new DockPanel();
        // The install button is docked right, and the status text beside it is trimmed rather than
        // wrapped so the row stays one line high.
        ui.installCoreBtn = CreateVpnSmallBtn(LocalizationService.T("banner_install_btn"), ui.glassBtnBg, ui.accentCyan);
        ui.installCoreBtn.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(ui.installCoreBtn, Dock.Right);
        ui.coreStatusText = new TextBlock
        {
            FontSize = 10,
            Foreground = ui.textMuted,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Button before text, so the text is the filling last child.
        coreRow.Children.Add(ui.installCoreBtn);
        coreRow.Children.Add(ui.coreStatusText);

        // Insertion order here is the on-screen order of the settings card.
        settingsStack.Children.Add(routeRow);
        settingsStack.Children.Add(ui.sysProxyCheck);
        settingsStack.Children.Add(ui.autoConnectCheck);
        settingsStack.Children.Add(ui.allowLanCheck);
        settingsStack.Children.Add(ui.bypassBtCheck);
        settingsStack.Children.Add(portRow);
        settingsStack.Children.Add(domainListsRow);
        settingsStack.Children.Add(directLabel);
        settingsStack.Children.Add(directActions);
        settingsStack.Children.Add(proxyLabel);
        settingsStack.Children.Add(proxyActions);
        settingsStack.Children.Add(blockLabel);
        settingsStack.Children.Add(blockActions);
        settingsStack.Children.Add(coreRow);
        settingsCard.Child = settingsStack;
        vpnRoot.Children.Add(settingsCard);

        // ── Event handlers ──
        ui.suppressToggleEvents = false;

        // Status banner
        ui.connectBtn.Click += ui.OnConnectClick;
        // Each banner button maps to one handler method on ui.
        ui.pingBtn.Click += ui.OnPingClick;
        ui.ipCheckBtn.Click += ui.OnIpCheckClick;
        ui.copyHttpBtn.Click += ui.OnCopyHttpClick;
        ui.copySocksBtn.Click += ui.OnCopySocksClick;

        // Subscription
        ui.keyInput.TextChanged += ui.OnKeyInputChanged;
        // The key box has both TextChanged and KeyDown handlers, while import also has its own
        // click handler.
        ui.importBtn.Click += ui.OnImportClick;
        ui.keyInput.KeyDown += ui.OnKeyInputKeyDown;
        ui.pasteBtn.Click += ui.OnPasteClick;
        ui.refreshBtn.Click += ui.OnRefreshClick;
        profileBtn.Click += (_, _) =>
        {
            // UseShellExecute true lets the system open the link with its default handler, since
            // .NET Core defaults it to false. Any exception from the launch is swallowed, so a
            // failed open leaves the overlay running with no message.
            try { Process.Start(new ProcessStartInfo(AppLinks.ProfileUrl) { UseShellExecute = true }); } catch { }
        };
        // Clearing is handled by ui like the other subscription actions.
        ui.clearBtn.Click += ui.OnClearClick;

        // Routing toggle
        ui.routeSmartBtn.Click += ui.OnRouteSmartClick;
        // Each routing mode button has its own handler.
        ui.routeAllBtn.Click += ui.OnRouteAllClick;

        // Settings checkboxes
        ui.sysProxyCheck.Checked += ui.OnSysProxyChecked;
        // WPF raises Checked and Unchecked when code sets IsChecked as well as on user clicks. So
        // each of these pairs also runs whenever the state is applied to the boxes
        // programmatically.
        ui.sysProxyCheck.Unchecked += ui.OnSysProxyUnchecked;
        ui.autoConnectCheck.Checked += ui.OnAutoConnectChecked;
        ui.autoConnectCheck.Unchecked += ui.OnAutoConnectUnchecked;
        ui.allowLanCheck.Checked += ui.OnAllowLanChecked;
        ui.allowLanCheck.Unchecked += ui.OnAllowLanUnchecked;
        ui.bypassBtCheck.Checked += ui.OnBypassBitTorrentChecked;
        ui.bypassBtCheck.Unchecked += ui.OnBypassBitTorrentUnchecked;

        // Ports
        portApplyBtn.Click += ui.OnApplyPortsClick;

        // Domain lists
        directApplyBtn.Click += ui.OnDirectDomainsSaveClick;
        // Each list has its own save handler, so applying one list does not submit the other two
        // boxes.
        proxyApplyBtn.Click += ui.OnProxyDomainsSaveClick;
        blockApplyBtn.Click += ui.OnBlockDomainsSaveClick;
        // ResetDomainsToDefaults is wired as a click handler, so it takes the standard sender and
        // RoutedEventArgs parameters.
        resetDomainsBtn.Click += ui.ResetDomainsToDefaults;

        // Core
        ui.installCoreBtn.Click += ui.OnInstallCoreClick;

        // State changes are routed to QueueWindowRefresh, a queued refresh, rather than straight
        // to RefreshState.
        ui.onStateChanged = ui.QueueWindowRefresh;
        // WPF raises Loaded each time the element enters a visual tree, so removing the panel and
        // showing it again runs ReloadVpnState again. Unloaded runs StopStateListening when the
        // panel leaves the tree.
        vpnRoot.Loaded += ui.ReloadVpnState;
        vpnRoot.Unloaded += ui.StopStateListening;

        // Called once here, before the panel is attached anywhere, separately from the reload done
        // on Loaded.
        ui.RefreshState();
        // The caller places the returned root. This method keeps only ui's references to its
        // parts.
        return vpnRoot;
    }
}
