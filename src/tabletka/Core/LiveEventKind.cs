namespace tabletka.Core;

/// <summary>
/// Kind of a live event: Compact shows it in the pill's compact line, the others as a banner
/// coloured by kind.
/// </summary>
public enum LiveEventKind
{
    Info,
    Success,
    Warning,
    Critical,
    News,
    Tertiary,
    Compact
}
