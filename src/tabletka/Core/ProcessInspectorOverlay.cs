using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Services;
using tabletka.Services;

namespace tabletka.Core;

/// <summary>
/// Shown inside a clicked HUD card in place of its content: the processes that load one metric,
/// with a way back to the card.
/// </summary>
public sealed class ProcessInspectorOverlay : UserControl
{
    private readonly TextBlock _header;
    private readonly StackPanel _rows;
    private Action? _onClose;
    private int _request;

    public ProcessInspectorOverlay()
    {
        var backButton = ThemeBrushes.MakeIconButton("←", new Thickness(8, 1, 8, 1), 12);
        backButton.ToolTip = LocalizationService.T("inspector.back");
        backButton.Margin = new Thickness(0, 0, 8, 0);
        backButton.Click += (_, e) =>
        {
            // Handled, so the click does not reach the card or a window drag below it.
            e.Handled = true;
            _onClose?.Invoke();
        };

        _header = new TextBlock
        {
            Foreground = ThemeBrushes.TextPrimary,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(backButton, Dock.Left);
        headerRow.Children.Add(backButton);
        headerRow.Children.Add(_header);

        _rows = new StackPanel();
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _rows
        };

        var root = new DockPanel();
        DockPanel.SetDock(headerRow, Dock.Top);
        root.Children.Add(headerRow);
        root.Children.Add(scroll);
        Content = root;
    }

    public void ShowProcesses(MetricKind kind, Action onClose)
    {
        _onClose = onClose;
        _header.Text = ProcessResourceReport.MetricHeader(kind);
        _ = LoadAsync(kind, ++_request);
    }

    private async Task LoadAsync(MetricKind kind, int request)
    {
        _rows.Children.Clear();
        _rows.Children.Add(MakeNote(LocalizationService.T("inspector.loading")));

        List<ProcessEntry> top = await ProcessResourceReport.GetTopProcessesAsync(kind);
        // A later click on another metric started its own load; this older result is dropped.
        if (request != _request) return;

        _rows.Children.Clear();
        if (top.Count == 0)
        {
            _rows.Children.Add(MakeNote(LocalizationService.T("inspector.empty")));
            return;
        }

        foreach (ProcessEntry entry in top)
        {
            var row = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 3),
                ToolTip = string.Format(LocalizationService.T("inspector.pid"), entry.Pid)
            };
            var caption = new TextBlock
            {
                Text = entry.Caption,
                Foreground = ThemeBrushes.AccentCyan,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 0, 0, 0)
            };
            DockPanel.SetDock(caption, Dock.Right);
            row.Children.Add(caption);
            row.Children.Add(new TextBlock
            {
                Text = entry.Name,
                Foreground = ThemeBrushes.SecondaryText,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            _rows.Children.Add(row);
        }
    }

    private static TextBlock MakeNote(string text) => new()
    {
        Text = text,
        Foreground = ThemeBrushes.TextTertiary,
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap
    };
}
