using System;
using System.Windows;
using tabletka.Services;

namespace tabletka.Core;

/// <summary>
/// Where the island sits on its monitor for each anchor, and the anchor's name in the anchor
/// grid of the settings.
/// </summary>
public static class AnchorLayout
{
    /// <summary>
    /// The top-left corner of a width x height box placed at the anchor, margin DIPs in from
    /// the edges of the work area. Both rectangles are in the same DIP space. The two left and
    /// the two right bottom anchors are the far corner and a quarter of the way in; the two
    /// centre bottom ones are the monitor's bottom edge (over the taskbar) and the work area's.
    /// </summary>
    public static Point ComputeMonitorAnchorPosition(AnchorPosition anchor, double width, double height, Rect monitorRect, Rect workRect, int margin)
    {
        double left = workRect.Left + margin;
        double right = workRect.Right - width - margin;
        double centre = workRect.Left + (workRect.Width - width) / 2.0;
        double top = workRect.Top + margin;
        double bottom = workRect.Bottom - height - margin;
        double middle = workRect.Top + (workRect.Height - height) / 2.0;

        Point point = anchor switch
        {
            AnchorPosition.TopLeft => new Point(left, top),
            AnchorPosition.TopRight => new Point(right, top),
            AnchorPosition.Left => new Point(left, middle),
            AnchorPosition.Right => new Point(right, middle),
            AnchorPosition.BottomFarLeft => new Point(left, bottom),
            AnchorPosition.BottomLeft => new Point(workRect.Left + workRect.Width / 4.0 - width / 2.0, bottom),
            AnchorPosition.Bottom => new Point(centre, monitorRect.Bottom - height - margin),
            AnchorPosition.BottomCenter => new Point(centre, bottom),
            AnchorPosition.BottomRight => new Point(workRect.Left + workRect.Width * 3.0 / 4.0 - width / 2.0, bottom),
            AnchorPosition.BottomFarRight => new Point(right, bottom),
            _ => new Point(centre, top)
        };

        // A box wider than the quarter offsets allow is kept inside the work area.
        return new Point(Math.Max(left, Math.Min(point.X, Math.Max(left, right))), point.Y);
    }

    /// <summary>
    /// The title of the anchor's button in the anchor grid; Left and Right, which the grid does
    /// not offer, go by their own names.
    /// </summary>
    public static string GetAnchorGridName(AnchorPosition anchor)
    {
        string? key = anchor switch
        {
            AnchorPosition.TopLeft => "system.grid.top_left_title",
            AnchorPosition.TopRight => "system.grid.top_right_title",
            AnchorPosition.TopCenter => "system.grid.top_center_title",
            AnchorPosition.BottomLeftPart1 => "system.grid.bottom1_title",
            AnchorPosition.BottomLeftPart2 => "system.grid.bottom2_title",
            AnchorPosition.BottomCenterPart1 => "system.grid.bottom4_title",
            AnchorPosition.BottomCenterPart2 => "system.grid.bottom5_title",
            AnchorPosition.BottomRightPart1 => "system.grid.bottom6_title",
            AnchorPosition.BottomRightPart2 => "system.grid.bottom7_title",
            _ => null
        };
        return key != null ? LocalizationService.T(key) : anchor.ToString();
    }
}
