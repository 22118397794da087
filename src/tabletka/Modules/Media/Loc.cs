using tabletka.Services;

namespace tabletka.Modules.Media;

/// <summary>Texts and glyphs of the Media tab's compact line, time labels and volume button.</summary>
internal static class Loc
{
    public static string Music => LocalizationService.T("media.music");
    /// <summary>Shown in the compact line while live lyrics are between lines.</summary>
    public static string LyricGap => "♪ ♪ ♪";
    public static string LyricPrefix => "♪ ";
    public static string ZeroTime => "00:00";
    public static string DurPlaceholder => "--:--";
    public static string PercSuffix => "%";
    public static string MediaVolMutedLabel => LocalizationService.T("media.volume_muted");
    public static object MediaVolMute => "🔇";
    public static object MediaVolLow => "🔉";
    public static object MediaVolHigh => "🔊";
}
