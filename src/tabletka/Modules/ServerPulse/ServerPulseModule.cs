/*
 * Monitors a configured list of server nodes and shows their reachability in the overlay: a
 * compact pill previews the first node, and the expanded view lists one row per node. A
 * DispatcherTimer, the refresh button, pill expansion and the add/remove actions all lead into
 * PollAllNodesAsync, which checks each node in turn and then rebuilds both views. Nodes live in
 * ConfigService.Current.ServerNodes, which the add and remove handlers edit and save before
 * polling again. The timer runs every 15 seconds while the pill is expanded and every 45 while
 * collapsed, and two static OverlayWindow events adjust it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Services;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.ServerPulse;

public class ServerPulseModule : IIslandModule, IDisposable
{
    private readonly OverlayWindow _overlay;
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Kept in fields so Dispose can unsubscribe these same delegate instances from the static
    /// OverlayWindow events, which would otherwise keep this module reachable and its timer logic
    /// firing.
    /// </summary>
    private readonly Action<bool> _pillExpandedHandler;
    private readonly Action<bool> _fullscreenHandler;

    private readonly TextBlock _compactText;
    private readonly TextBlock _footerStatus;
    private readonly StackPanel _nodesPanel;

    /// <summary>
    /// Guards against overlapping polls. A call made while a pass is still awaiting returns at
    /// once, so that request is dropped rather than queued.
    /// </summary>
    private bool _isChecking;

    public string Name => LocalizationService.T("serverpulse.name");
    public UIElement CompactView { get; }
    public UIElement ExpandedView { get; }

    public ServerPulseModule(OverlayWindow overlay)
    {
        _overlay = overlay;

        // Initialize defaults if config is empty
        if (ConfigService.Current.ServerNodes.Count == 0)
        {
            ConfigService.Current.ServerNodes.AddRange(new[]
            {
                new ServerNodeEntry { Name = "US", Host = "203.0.113.10", Port = 443, SshTarget = string.Empty },
                new ServerNodeEntry { Name = "DE", Host = "203.0.113.20", Port = 443, SshTarget = string.Empty }
            });
            ConfigService.Save();
        }

        // --- Compact Pill View (Collapsed) ---
        _compactText = new TextBlock
        {
            Text = LocalizationService.T("serverpulse.compact_loading"),
            Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        CompactView = _compactText;

        // --- Expanded View ---
        var masterGrid = new Grid();
        // The list row takes the remaining height and scrolls, while the auto-sized footer row
        // keeps its natural height below it.
        masterGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        masterGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // List of nodes
        var listScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 5)
        };
        _nodesPanel = new StackPanel();
        listScroll.Content = _nodesPanel;
        Grid.SetRow(listScroll, 0);

        // Footer row with monitoring status and Add button
        var footerRow = new DockPanel();
        _footerStatus = new TextBlock
        {
            Text = LocalizationService.T("serverpulse.checking"),
            Foreground = ThemeBrushes.TextTertiary,
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The button stack is added last and fills the rest of the DockPanel, so with right
        // alignment the buttons sit at the far right while the status text stays left.
        DockPanel.SetDock(_footerStatus, Dock.Left);

        var footerBtns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var pollBtn = ThemeBrushes.MakeIconButton("↻", new Thickness(8, 3, 8, 3), 11);
        pollBtn.Margin = new Thickness(0, 0, 5, 0);
        pollBtn.FontWeight = FontWeights.Bold;
        pollBtn.Click += async (_, _) => await PollAllNodesAsync();

        var addBtn = ThemeBrushes.MakeSecondaryButton(LocalizationService.T("serverpulse.add_button"), new Thickness(9, 3, 9, 3), 10.5);
        addBtn.Click += (_, _) => OpenAddNodeSubPill();

        footerBtns.Children.Add(pollBtn);
        footerBtns.Children.Add(addBtn);

        footerRow.Children.Add(_footerStatus);
        footerRow.Children.Add(footerBtns);
        Grid.SetRow(footerRow, 1);

        masterGrid.Children.Add(listScroll);
        masterGrid.Children.Add(footerRow);

        ExpandedView = masterGrid;

        // Timer Setup
        _pollTimer = new DispatcherTimer
        {
            Interval = GetEffectivePulseInterval()
        };
        _pollTimer.Tick += async (_, _) => await PollAllNodesAsync();

        // Polls immediately only when the pill opens while the timer is running and the overlay is
        // not hidden by fullscreen; collapsing only lengthens the interval.
        _pillExpandedHandler = (expanded) =>
        {
            _pollTimer.Interval = GetEffectivePulseInterval();
            if (expanded && _pollTimer.IsEnabled && !OverlayWindow.IsHiddenByFullscreen)
            {
                _ = PollAllNodesAsync();
            }
        };
        OverlayWindow.PillExpandedChanged += _pillExpandedHandler;

        // When fullscreen ends, the timer restarts only if one of this module's views is on
        // screen, so a module that is not shown does not resume polling.
        _fullscreenHandler = (hidden) =>
        {
            if (hidden)
            {
                _pollTimer.Stop();
            }
            else if (ExpandedView?.IsVisible == true || CompactView?.IsVisible == true)
            {
                _pollTimer.Start();
            }
        };
        OverlayWindow.FullscreenStateChanged += _fullscreenHandler;
    }

    /// <summary>
    /// Checks every configured node, then rewrites the compact text, the row list and the footer
    /// timestamp. Nodes are checked one after another, so a pass over three unreachable nodes can
    /// take roughly three times the TCP and ping timeouts combined, plus any ssh time.
    /// </summary>
    private async Task PollAllNodesAsync()
    {
        if (_isChecking) return;
        _isChecking = true;

        try
        {
            // Snapshots the list because add and remove handlers can change it during the awaits
            // below, and iterating the live list would then throw.
            var nodes = ConfigService.Current.ServerNodes.ToList();
            if (nodes.Count == 0)
            {
                _compactText.Text = LocalizationService.T("serverpulse.node_no_nodes");
                _nodesPanel.Children.Clear();
                return;
            }

            var results = new List<(ServerNodeEntry config, bool isUp, long ms, string dockerInfo)>();

            foreach (var node in nodes)
            {
                var (isUp, ms) = await CheckTcpOrPingAsync(node.Host, node.Port);
                string dockerInfo = string.Empty;

                // Docker details are fetched only for reachable nodes that have an SSH target.
                if (isUp && !string.IsNullOrWhiteSpace(node.SshTarget))
                {
                    dockerInfo = await QueryDockerOverSshAsync(node.SshTarget);
                }

                results.Add((node, isUp, ms, dockerInfo));
            }

            // 1. Update compact pill summary (first node preview)
            var firstNode = results[0];
            string statusLine = firstNode.isUp ? "🟢" : "🔴";
            string mainTitle = firstNode.isUp ? (!string.IsNullOrEmpty(firstNode.dockerInfo) ? firstNode.dockerInfo : $"{firstNode.config.Name} Active") : $"{firstNode.config.Name} Down";
            string pingLabel = firstNode.isUp ? $"{firstNode.ms}ms" : "Timeout";

            _compactText.Text = $"{statusLine} {pingLabel} • {mainTitle}";

            // 2. Rebuild expanded nodes list
            _nodesPanel.Children.Clear();
            for (int i = 0; i < results.Count; i++)
            {
                // The remove button captures the row's own node, not its index, so it removes that
                // node even if the config list changed since this pass.
                var res = results[i];

                var row = ThemeBrushes.MakeCard(new Thickness(9, 5, 6, 5), new Thickness(0, 0, 0, 4), 9, false);

                var rowPanel = new DockPanel();

                // Remove trash button
                var removeBtn = new Button
                {
                    Content = "🗑",
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = ThemeBrushes.DangerSoft,
                    FontSize = 9.5,
                    Padding = new Thickness(4, 0, 4, 0),
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center
                };
                removeBtn.Click += async (_, _) =>
                {
                    // Remove returns false if the entry is already gone, for example on a second
                    // click before the rows are rebuilt, and then nothing is saved or polled.
                    if (ConfigService.Current.ServerNodes.Remove(res.config))
                    {
                        ConfigService.Save();
                        // Re-polling rebuilds every row from the new list.
                        await PollAllNodesAsync();
                    }
                };
                // Docking order sets the layout: the trash button is added first and docked right,
                // so it is rightmost, the status sits to its left, and the undocked name text
                // fills what remains and trims with an ellipsis.
                DockPanel.SetDock(removeBtn, Dock.Right);

                // Dot and Ping info
                var statusInfo = new TextBlock
                {
                    Text = res.isUp ? $"🟢 {res.ms}ms" : "🔴 Timeout",
                    Foreground = res.isUp ? ThemeBrushes.Success : ThemeBrushes.Danger,
                    FontSize = 10.5,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(6, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(statusInfo, Dock.Right);

                var subText = string.IsNullOrEmpty(res.dockerInfo) 
                    ? $"{res.config.Host}:{res.config.Port}" 
                    : $"{res.config.Host}:{res.config.Port} • {res.dockerInfo}";

                var textInfo = new TextBlock
                {
                    Text = $"{res.config.Name} (" + subText + ")",
                    Foreground = Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };

                rowPanel.Children.Add(removeBtn);
                rowPanel.Children.Add(statusInfo);
                rowPanel.Children.Add(textInfo);
                row.Child = rowPanel;

                _nodesPanel.Children.Add(row);
            }

            _footerStatus.Text = string.Format(LocalizationService.T("serverpulse.last_checked"), DateTime.Now.ToString("HH:mm:ss"));
        }
        finally
        {
            // Reset in finally so an exception during a pass does not block every later poll.
            _isChecking = false;
        }
    }

    /// <summary>
    /// Returns whether the host answered and the round-trip time in milliseconds. It tries a TCP
    /// connect first and falls back to ICMP ping; the down result is (false, 0).
    /// </summary>
    private static async Task<(bool, long)> CheckTcpOrPingAsync(string host, int port)
    {
        // A blank host is reported down without touching the network.
        if (string.IsNullOrWhiteSpace(host)) return (false, 0);

        // First attempt TCP handshake
        try
        {
            var sw = Stopwatch.StartNew();
            using var tcp = new TcpClient();
            // The connect is cancelled after 2.2 seconds, and the cancellation exception sends
            // control to the ping fallback.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(2200));
            await tcp.ConnectAsync(host.Trim(), port, cts.Token);
            sw.Stop();
            // Clamped so a sub-millisecond connect shows as 1ms instead of 0ms.
            return (true, Math.Max(1, sw.ElapsedMilliseconds));
        }
        catch
        {
            // Fallback: ICMP Ping test
            try
            {
                using var ping = new Ping();
                // Reached after any TCP failure (refused, timed out, unresolved, or a port outside
                // the valid range), so a host that answers ping but has the port closed still
                // counts as up, with the ping time.
                var reply = await ping.SendPingAsync(host.Trim(), 1800);
                if (reply.Status == IPStatus.Success)
                {
                    return (true, Math.Max(1, reply.RoundtripTime));
                }
            }
            catch { }
        }

        return (false, 0);
    }

    /// <summary>
    /// Runs "docker ps" on the remote host through the ssh client and returns a label built from
    /// its output, or an empty string when anything fails.
    /// </summary>
    private static async Task<string> QueryDockerOverSshAsync(string sshTarget)
    {
        try
        {
            // Only a plain user@host made of letters, digits, underscore, dot and hyphen is
            // accepted, which keeps the target a single token in the argument string. Anything
            // else, such as a port suffix or spaces, skips ssh.
            if (!Regex.IsMatch(sshTarget.Trim(), "^[a-zA-Z0-9_.\\-]+@[a-zA-Z0-9_.\\-]+$"))
            {
                return string.Empty;
            }

            // Execute docker ps via ssh silently
            var psi = new ProcessStartInfo
            {
                FileName = "ssh",
                Arguments = $"-o BatchMode=yes -o ConnectTimeout=3 -o StrictHostKeyChecking=accept-new {sshTarget.Trim()} \"docker ps --format '{{{{.Names}}}}|{{{{.Status}}}}' | head -n 2\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            if (proc == null) return string.Empty;

            var output = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();

            // A nonzero exit or blank output yields an empty string. Two containers give a
            // multi-line label, since Trim removes only the outer whitespace.
            if (proc.ExitCode == 0 && !string.IsNullOrWhiteSpace(output))
            {
                return "Docker: " + output.Trim() + " Active";
            }
        }
        catch { }

        return string.Empty;
    }

    /// <summary>
    /// Toggles a small input form in the overlay's sub-pill; if a sub-pill is already open, the
    /// call closes it instead.
    /// </summary>
    private void OpenAddNodeSubPill()
    {
        if (_overlay.IsSubPillOpen)
        {
            _overlay.HideSubPill();
            return;
        }

        var addPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        var nameBox = new TextBox
        {
            Width = 85, Height = 24, FontSize = 11,
            Padding = new Thickness(5, 2, 5, 2),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 226, 232, 240)),
            BorderThickness = new Thickness(1),
            ToolTip = LocalizationService.T("serverpulse.tooltip_name")
        };
        // Overlay keyboard input is on only while one of the boxes holds focus.
        nameBox.GotKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(true);
        nameBox.LostKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(false);

        var hostBox = new TextBox
        {
            Width = 125, Height = 24, FontSize = 11,
            Padding = new Thickness(5, 2, 5, 2),
            Margin = new Thickness(4, 0, 4, 0),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 226, 232, 240)),
            BorderThickness = new Thickness(1),
            ToolTip = LocalizationService.T("serverpulse.tooltip_host")
        };
        hostBox.GotKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(true);
        hostBox.LostKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(false);

        var sshBox = new TextBox
        {
            Width = 95, Height = 24, FontSize = 11,
            Padding = new Thickness(5, 2, 5, 2),
            Margin = new Thickness(0, 0, 4, 0),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 226, 232, 240)),
            BorderThickness = new Thickness(1),
            ToolTip = LocalizationService.T("serverpulse.tooltip_ssh")
        };
        sshBox.GotKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(true);
        sshBox.LostKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(false);

        var saveBtn = new Button
        {
            Content = "Save",
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            Foreground = new SolidColorBrush(Color.FromRgb(9, 10, 14)),
            Padding = new Thickness(8, 3, 8, 3),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand
        };
        saveBtn.Click += async (_, _) =>
        {
            var name = nameBox.Text.Trim();
            var host = hostBox.Text.Trim();

            // With a blank name or host nothing is saved, but the form still closes below.
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(host))
            {
                string resHost = host;
                int resPort = 443;

                if (host.Contains(':'))
                {
                    var parts = host.Split(':');
                    resHost = parts[0];
                    if (!int.TryParse(parts[1], out resPort)) resPort = 443;
                }

                // Inserted at index 0, so the new node becomes the one the compact pill previews.
                ConfigService.Current.ServerNodes.Insert(0, new ServerNodeEntry
                {
                    Name = name,
                    Host = resHost,
                    Port = resPort,
                    SshTarget = sshBox.Text.Trim()
                });
                ConfigService.Save();
                // If a poll is already running, this call returns at once and the new node appears
                // on the next pass.
                await PollAllNodesAsync();
            }

            // Turned off before hiding, whether or not anything was saved.
            _overlay.EnableKeyboardInput(false);
            _overlay.HideSubPill();
        };

        addPanel.Children.Add(nameBox);
        addPanel.Children.Add(hostBox);
        addPanel.Children.Add(sshBox);
        addPanel.Children.Add(saveBtn);

        _overlay.ShowSubPill(addPanel);
    }

    /// <summary>
    /// Read at construction and on every pill-expansion change.
    /// </summary>
    private static TimeSpan GetEffectivePulseInterval()
        => TimeSpan.FromSeconds(OverlayWindow.IsPillExpanded ? 15 : 45);

    /// <summary>
    /// Polls immediately instead of waiting a full interval for the first tick.
    /// </summary>
    public void OnActivate()
    {
        _pollTimer.Start();
        _ = PollAllNodesAsync();
    }

    public void OnDeactivate()
    {
        _pollTimer.Stop();
    }

    /// <summary>
    /// Stops the timer and detaches from the static events; the saved node list is left untouched.
    /// </summary>
    public void Dispose()
    {
        _pollTimer.Stop();
        OverlayWindow.PillExpandedChanged -= _pillExpandedHandler;
        OverlayWindow.FullscreenStateChanged -= _fullscreenHandler;
    }
}
