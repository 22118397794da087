using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.Json.Serialization;
using App.Services;
using tabletka.Core;

namespace tabletka.Modules.Backdrop;

/// <summary>
/// Settings of the backdrop overlay: the window size, the paddings that place the capture frame
/// inside it, the look of the backdrop and watermark, and the recording options. Kept in its own
/// JSON file beside the app's config.
/// </summary>
public sealed class BackdropConfig
{
    private const int MinWindowSize = 64;
    private const int MaxWindowSize = 4000;
    private const int MinFrameSize = 32;

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "tabletka", "backdrop.json");

    public int WsWidth { get; set; } = 960;
    public int WsHeight { get; set; } = 600;
    public int? WindowLeft { get; set; }
    public int? WindowTop { get; set; }
    public int PadLeft { get; set; } = 64;
    public int PadTop { get; set; } = 64;
    public int PadRight { get; set; } = 64;
    public int PadBottom { get; set; } = 64;

    public double OverlayOpacity { get; set; } = 1.0;
    public bool OverlayTopMost { get; set; } = true;
    public bool SnapToScreenEdges { get; set; } = true;

    public int Radius { get; set; } = 16;
    public int Shadow { get; set; } = 40;
    public float FrameBorderWidth { get; set; }
    public bool UseSolid { get; set; }
    public string SolidColorHex { get; set; } = "#1E293B";
    public string GradStartHex { get; set; } = "#6366F1";
    public string GradEndHex { get; set; } = "#EC4899";
    [JsonIgnore] public Color SolidColor => ParseColor(SolidColorHex);
    [JsonIgnore] public Color GradStart => ParseColor(GradStartHex);
    [JsonIgnore] public Color GradEnd => ParseColor(GradEndHex);
    [JsonIgnore] public Color FrameBorderColor => Color.FromArgb(90, 255, 255, 255);

    public bool ShowGuides { get; set; } = true;
    public bool ShowGrid { get; set; }
    public bool ShowCenter { get; set; }
    public bool ShowSafeArea { get; set; }
    public bool ShowHotkeyCaption { get; set; } = true;

    public bool WatermarkEnabled { get; set; }
    public string WatermarkText { get; set; } = string.Empty;
    public string WatermarkImagePath { get; set; } = string.Empty;
    public double WatermarkImageScale { get; set; } = 1.0;
    public double WatermarkOpacity { get; set; } = 0.5;
    public int WatermarkFontSize { get; set; } = 18;
    public string WatermarkPosition { get; set; } = "bottomright";
    public bool WatermarkShowBadge { get; set; } = true;
    [JsonIgnore] public Color WatermarkColor => Color.White;

    public int VideoFps { get; set; } = 30;
    public bool RecordSystemAudio { get; set; }
    public string? SystemAudioDeviceId { get; set; }

    public static BackdropConfig Load() => JsonFileStore.Load<BackdropConfig>(FilePath) ?? new BackdropConfig();

    public void Save() => JsonFileStore.Save(FilePath, this);

    /// <summary>Screenshots go to the images folder of the download base directory.</summary>
    public string ResolveImageDirectory() => MediaStorageRouter.ImagesDirectory;

    /// <summary>
    /// A new file for a recording: in the download folder for its extension (a video in the video
    /// folder, a voice memo in the audio folder), named by the prefix and the local time, and never
    /// the name of a file already there.
    /// </summary>
    public static string NewCaptureFilePath(string prefix, string extension)
        => MediaStorageRouter.GetUniqueFilePath(Path.Combine(
            MediaStorageRouter.GetTargetDirectoryForExtension(extension),
            prefix + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + extension));

    /// <summary>
    /// Keeps the window between 64 and 4000 pixels a side and the paddings at zero or more,
    /// leaving a frame of at least 32 pixels between them.
    /// </summary>
    public void NormalizeDimensions()
    {
        WsWidth = Math.Clamp(WsWidth, MinWindowSize, MaxWindowSize);
        WsHeight = Math.Clamp(WsHeight, MinWindowSize, MaxWindowSize);
        PadLeft = Math.Clamp(PadLeft, 0, WsWidth - MinFrameSize);
        PadRight = Math.Clamp(PadRight, 0, WsWidth - MinFrameSize - PadLeft);
        PadTop = Math.Clamp(PadTop, 0, WsHeight - MinFrameSize);
        PadBottom = Math.Clamp(PadBottom, 0, WsHeight - MinFrameSize - PadTop);
    }

    /// <summary>The capture frame inside a canvas of the given size: the canvas less the paddings.</summary>
    public Rectangle GetFrameRect(int canvasWidth, int canvasHeight)
        => new(PadLeft, PadTop,
               Math.Max(1, canvasWidth - PadLeft - PadRight),
               Math.Max(1, canvasHeight - PadTop - PadBottom));

    private static Color ParseColor(string hex)
    {
        try
        {
            return ColorTranslator.FromHtml(hex);
        }
        catch
        {
            return Color.Black;
        }
    }
}
