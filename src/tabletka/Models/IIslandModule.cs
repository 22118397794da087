using System.Windows;

namespace tabletka.Models;

/// <summary>
/// One tab of the island: its name, the view shown in the collapsed pill and the one shown when
/// expanded. The overlay calls OnActivate when the module becomes the current one and OnDeactivate
/// when it leaves.
/// </summary>
public interface IIslandModule
{
    string Name { get; }
    UIElement CompactView { get; }
    UIElement ExpandedView { get; }
    void OnActivate();
    void OnDeactivate();
}
