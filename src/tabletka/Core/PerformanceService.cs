// Stand-in: see WaterMonitorService.
namespace tabletka.Core;

/// <summary>
/// Holder of the background monitors. No water monitor is created yet: until one is, the water
/// settings page reads the configured reminder interval.
/// </summary>
public sealed class PerformanceService
{
    public static PerformanceService Instance { get; } = new();

    public WaterMonitorService? WaterMonitorService { get; }
}
