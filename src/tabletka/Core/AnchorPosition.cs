namespace tabletka.Core;

/// <summary>Where on its monitor the island is anchored.</summary>
public enum AnchorPosition
{
    TopCenter,
    TopLeft,
    TopRight,
    Left,
    Right,
    Bottom,
    BottomCenter,
    BottomLeft,
    BottomRight,
    BottomFarLeft,
    BottomFarRight,

    // The anchor grid names the six buttons of its bottom row by cell and part, left to right;
    // they are the six bottom anchors above.
    BottomLeftPart1 = BottomFarLeft,
    BottomLeftPart2 = BottomLeft,
    BottomCenterPart1 = Bottom,
    BottomCenterPart2 = BottomCenter,
    BottomRightPart1 = BottomRight,
    BottomRightPart2 = BottomFarRight
}
