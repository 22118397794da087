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
    BottomLeftPart1,
    BottomLeftPart2,
    BottomCenterPart1,
    BottomCenterPart2,
    BottomRightPart1,
    BottomRightPart2
}
