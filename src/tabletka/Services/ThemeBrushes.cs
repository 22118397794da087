/*
 * Holds one palette of frozen brushes for text, accent, surfaces and states, plus factories that
 * build new cards and buttons from that palette. Each brush is made once by Frozen in a static
 * initializer. The expression-bodied aliases return those same instances, so callers that use
 * different names still get one object. CreateCard is the base for MakeCard and CreatePill, and
 * Btn is the base for MakeSecondaryButton and MakeIconButton, so a change to a base factory
 * reaches every element built through its wrappers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace tabletka.Services;

/// <summary>
/// The shared dark palette of the overlay and its modules, and small factories for the cards
/// and buttons built from it. The colours are those of the tray settings window (slate text,
/// sky accent, emerald/amber/rose states). Every brush is frozen, so it can be shared between
/// views and threads. Several names stand for one brush; they are kept as the callers name them.
/// </summary>
public static class ThemeBrushes
{
    // Text
    public static SolidColorBrush TextPrimary { get; } = Frozen(255, 241, 245, 249);
    /// <summary>
    /// The opaque text brushes run from lightest to darkest in this order: TextPrimary,
    /// SecondaryText, TextTertiary, then TextMuted.
    /// </summary>
    public static SolidColorBrush TextMuted { get; } = Frozen(255, 100, 116, 139);
    public static SolidColorBrush SecondaryText { get; } = Frozen(255, 203, 213, 225);
    public static SolidColorBrush TextTertiary { get; } = Frozen(255, 148, 163, 184);
    /// <summary>
    /// Near-black text, used as AccentButtonForeground on the opaque AccentCyan background.
    /// </summary>
    public static SolidColorBrush DarkText { get; } = Frozen(255, 9, 10, 14);
    public static SolidColorBrush PlainWhite { get; } = Frozen(255, 255, 255, 255);

    /// <summary>
    /// The aliases are computed on each get and return the existing instance, so
    /// ReferenceEquals(PrimaryText, TextPrimary) holds. They also don't depend on the order of the
    /// static initializers.
    /// </summary>
    public static SolidColorBrush PrimaryText => TextPrimary;
    public static SolidColorBrush PrimaryForeground => TextPrimary;
    public static SolidColorBrush TitleForeground => TextPrimary;
    public static SolidColorBrush ButtonForeground => TextPrimary;
    public static SolidColorBrush SecondaryForeground => SecondaryText;
    public static SolidColorBrush BodyForeground => SecondaryText;
    public static SolidColorBrush ChipForeground => SecondaryText;
    public static SolidColorBrush InactiveForeground => TextTertiary;
    public static SolidColorBrush MutedText => TextMuted;
    public static SolidColorBrush Dim => TextMuted;

    // Accent
    public static SolidColorBrush AccentCyan { get; } = Frozen(255, 56, 189, 248);
    public static SolidColorBrush AccentButtonBackground => AccentCyan;
    public static SolidColorBrush AccentButtonForeground => DarkText;
    /// <summary>
    /// These reuse AccentCyan's RGB at alpha 36 and 72 out of 255, about 14% and 28% opaque. Being
    /// private, they are reached only through CreateCard's accent branch.
    /// </summary>
    private static readonly SolidColorBrush AccentTint = Frozen(36, 56, 189, 248);
    private static readonly SolidColorBrush AccentBorder = Frozen(72, 56, 189, 248);

    // Surfaces
    public static SolidColorBrush CardBackground { get; } = Frozen(255, 20, 27, 40);
    /// <summary>
    /// This is TextTertiary's RGB at alpha 40, about 16% opaque. InputBorder and InactiveCardBorder
    /// return this same instance.
    /// </summary>
    public static SolidColorBrush CardBorder { get; } = Frozen(40, 148, 163, 184);
    public static SolidColorBrush InputBorder => CardBorder;
    public static SolidColorBrush InactiveCardBackground => CardBackground;
    public static SolidColorBrush InactiveCardBorder => CardBorder;
    /// <summary>
    /// Same RGB as CardBorder at the slightly lower alpha 34.
    /// </summary>
    public static SolidColorBrush ChipBackground { get; } = Frozen(34, 148, 163, 184);
    public static SolidColorBrush SubtleBackground => ChipBackground;
    /// <summary>
    /// GlassOverlay, TopBarBrush and HoverTint share one light RGB and differ only in alpha: 22, 24
    /// and 20.
    /// </summary>
    public static SolidColorBrush GlassOverlay { get; } = Frozen(22, 226, 232, 240);
    public static SolidColorBrush ButtonBackground => GlassOverlay;
    public static SolidColorBrush SubtleButtonBackground => GlassOverlay;
    public static SolidColorBrush TopBarBrush { get; } = Frozen(24, 226, 232, 240);
    public static SolidColorBrush HoverTint { get; } = Frozen(20, 226, 232, 240);

    // States
    public static SolidColorBrush Emerald { get; } = Frozen(255, 52, 211, 153);
    /// <summary>
    /// Emerald's RGB at alpha 32 and 72. The active-card pair built from these follows the same
    /// tint-plus-border pattern as CreateCard's accent card.
    /// </summary>
    public static SolidColorBrush EmeraldTint { get; } = Frozen(32, 52, 211, 153);
    public static SolidColorBrush EmeraldBorder { get; } = Frozen(72, 52, 211, 153);
    public static SolidColorBrush Success => Emerald;
    public static SolidColorBrush SuccessForeground => Emerald;
    public static SolidColorBrush ActiveCardBackground => EmeraldTint;
    public static SolidColorBrush ActiveCardBorder => EmeraldBorder;

    public static SolidColorBrush Amber { get; } = Frozen(255, 251, 191, 36);
    /// <summary>
    /// Amber50 and Amber500 share an RGB that is not Amber's, at alpha 38 and 85.
    /// </summary>
    public static SolidColorBrush Amber50 { get; } = Frozen(38, 245, 158, 11);
    public static SolidColorBrush Amber500 { get; } = Frozen(85, 245, 158, 11);
    public static SolidColorBrush WarningForeground => Amber;
    public static SolidColorBrush WarningBackground => Amber50;

    public static SolidColorBrush Rose { get; } = Frozen(255, 251, 113, 133);
    /// <summary>
    /// Like the amber pair, RoseTint and Rose500 use an RGB other than Rose's, at alpha 38 and 85.
    /// </summary>
    public static SolidColorBrush RoseTint { get; } = Frozen(38, 244, 63, 94);
    public static SolidColorBrush Rose500 { get; } = Frozen(85, 244, 63, 94);

    public static SolidColorBrush Danger { get; } = Frozen(255, 248, 113, 113);
    public static SolidColorBrush DangerSoft { get; } = Frozen(255, 252, 165, 165);
    /// <summary>
    /// The only translucent danger brush (alpha 38). Danger and DangerSoft are opaque.
    /// </summary>
    public static SolidColorBrush DangerBackground { get; } = Frozen(38, 239, 68, 68);
    public static SolidColorBrush ErrorForeground => Danger;

    /// <summary>
    /// A rounded card. An accent card is tinted with the accent colour; a plain one takes the
    /// card surface.
    /// </summary>
    public static Border CreateCard(Thickness padding, Thickness margin, int cornerRadius, bool accent)
    {
        // A new Border is built on each call, because a WPF element can have only one parent. The
        // accent flag switches background and border together, and the border thickness is always
        // 1.
        return new Border
        {
            Background = accent ? AccentTint : CardBackground,
            BorderBrush = accent ? AccentBorder : CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(cornerRadius),
            Padding = padding,
            Margin = margin
        };
    }

    /// <summary>
    /// Gives exactly what CreateCard gives for the same arguments.
    /// </summary>
    public static Border MakeCard(Thickness padding, Thickness margin, int cornerRadius, bool accent)
        => CreateCard(padding, margin, cornerRadius, accent);

    /// <summary>
    /// A pill gets no rounding of its own; its shape comes only from the cornerRadius the caller
    /// passes.
    /// </summary>
    public static Border CreatePill(Thickness padding, Thickness margin, int cornerRadius, bool accent)
        => CreateCard(padding, margin, cornerRadius, accent);

    /// <summary>A flat glass button with primary text.</summary>
    public static Button Btn(string text, Thickness padding, double fontSize)
    {
        // A new Button on each call, while the brushes it uses are shared instances.
        return new Button
        {
            Content = text,
            Padding = padding,
            FontSize = fontSize,
            Background = GlassOverlay,
            Foreground = TextPrimary,
            BorderBrush = CardBorder,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand
        };
    }

    public static Button MakeSecondaryButton(string text, Thickness padding, double fontSize)
        => Btn(text, padding, fontSize);

    /// <summary>
    /// The int fontSize widens to double, and the glyph becomes plain text Content, as in Btn.
    /// </summary>
    public static Button MakeIconButton(string glyph, Thickness padding, int fontSize)
        => Btn(glyph, padding, fontSize);

    /// <summary>
    /// The arguments are alpha first, then red, green and blue, the order Color.FromArgb takes. The
    /// 255 at the front of most calls means fully opaque.
    /// </summary>
    private static SolidColorBrush Frozen(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        // Once frozen, the brush is read-only and may be used from any thread. Setting its Color
        // afterwards throws InvalidOperationException.
        brush.Freeze();
        return brush;
    }
}
