// Stand-in: the water settings page is joined to the hydration settings by the issue for the
// present tabs and settings pages.
namespace tabletka.Core;

/// <summary>The water reminder's live monitor: its current interval, recomputed on Refresh.</summary>
public sealed class WaterMonitorService
{
    public sealed record MonitorState(int IntervalSeconds);

    public MonitorState? State { get; }

    public void Refresh() { }
}
