namespace tabletka.Core;

/// <summary>
/// How the island picks its monitor: FollowCursorDisplay moves it to the display under the
/// cursor, SelectedDisplay keeps it on AppConfig.TargetMonitorDeviceName.
/// </summary>
public enum MonitorMode
{
    FollowCursorDisplay,
    Manual,
    SelectedDisplay
}
