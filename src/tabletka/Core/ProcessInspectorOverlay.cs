// Stand-in: the list of top processes is completed by the issue for the hardware HUD tab.
using System;
using System.Windows;
using System.Windows.Controls;
using App.Services;

namespace tabletka.Core;

/// <summary>
/// Shown inside a clicked HUD card in place of its content: the processes that load one metric,
/// with a way back to the card.
/// </summary>
public sealed class ProcessInspectorOverlay : UserControl
{
    private Action? _onClose;

    public ProcessInspectorOverlay()
    {
        var backButton = new Button { Content = "←", HorizontalAlignment = HorizontalAlignment.Left };
        backButton.Click += (_, _) => _onClose?.Invoke();
        Content = backButton;
    }

    public void ShowProcesses(MetricKind kind, Action onClose)
    {
        _onClose = onClose;
    }
}
