// Stand-in: completed by the issue for this tab.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.Torrents;

public sealed class TorrentsModule : IIslandModule
{
    private readonly OverlayWindow _overlay;

    public string Name => LocalizationService.T(OverlayTabNames.Torrents);
    public UIElement CompactView { get; }
    public UIElement ExpandedView { get; }

    public TorrentsModule(OverlayWindow overlay)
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

    /// <summary>The "torr" page of the settings tabs.</summary>
    public static UIElement BuildTorrentSettingsPanel() => new StackPanel();

    public void OnActivate() { }
    public void OnDeactivate() { }
}
