namespace tabletka.Modules.Backdrop;

/// <summary>
/// Names of the overlay form's mouse zones. The form moves a side for each of the letters L, R,
/// T and B that a zone name holds, so only those letters are upper case; pad handles share
/// PadHandlePrefix.
/// </summary>
public static class BackdropHotZone
{
    public const string None = "none";
    public const string MoveWindow = "move";
    public const string PadHandlePrefix = "pad-";
    public const string PadHandleN = PadHandlePrefix + "T";
    public const string PadHandleNE = PadHandlePrefix + "TR";
    public const string PadHandleE = PadHandlePrefix + "R";
    public const string PadHandleSE = PadHandlePrefix + "BR";
    public const string PadHandleS = PadHandlePrefix + "B";
    public const string PadHandleSW = PadHandlePrefix + "BL";
    public const string PadHandleW = PadHandlePrefix + "L";
    public const string PadHandleNW = PadHandlePrefix + "TL";
    public const string ResizeN = "resize-T";
    public const string ResizeNE = "resize-TR";
    public const string ResizeE = "resize-R";
    public const string ResizeSE = "resize-BR";
    public const string ResizeS = "resize-B";
    public const string ResizeSW = "resize-BL";
    public const string ResizeW = "resize-L";
    public const string ResizeNW = "resize-TL";
}
