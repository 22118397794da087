// Stand-in: completed by the issue for this tab.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.ClipboardHistory;

public sealed class ClipboardModule : IIslandModule
{
    private readonly OverlayWindow _overlay;

    public string Name => LocalizationService.T(OverlayTabNames.Clipboard);
    public UIElement CompactView { get; }
    public UIElement ExpandedView { get; }

    public ClipboardModule(OverlayWindow overlay)
    {
        _overlay = overlay;
        CompactView = CreateLabel();
        ExpandedView = CreateLabel();
    }

    private TextBlock CreateLabel() => new()
    {
        Text = Name,
        Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public void OnActivate() { }
    public void OnDeactivate() { }
}
