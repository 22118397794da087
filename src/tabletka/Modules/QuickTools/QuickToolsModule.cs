using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using UiStrings = global::Resources.UiStrings;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.QuickTools;

/// <summary>
/// Quick tools: "recognise text". The user picks a screen region with
/// <see cref="ScreenRegionSelectorWindow"/>, the region is captured and read by Windows' own OCR
/// in the user's profile languages, and the text is copied to the clipboard and shown in the tab.
/// </summary>
public sealed class QuickToolsModule : IIslandModule
{
    private readonly OverlayWindow _overlay;
    private readonly TextBlock _compactText;
    private readonly TextBlock _statusText;
    private readonly TextBox _resultBox;
    private readonly Button _btnRecognise;
    private bool _isRecognising;

    public string Name => LocalizationService.T(OverlayTabNames.QuickTools);
    public UIElement CompactView { get; }
    public UIElement ExpandedView { get; }

    public QuickToolsModule(OverlayWindow overlay)
    {
        _overlay = overlay;

        _compactText = new TextBlock
        {
            Text = LocalizationService.T("ocr.title"),
            Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        CompactView = _compactText;

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
        _btnRecognise = ThemeBrushes.Btn(LocalizationService.T("ocr.title"), new Thickness(9, 3, 9, 3), 10.5);
        _btnRecognise.Click += async (_, _) => await RecogniseRegionAsync();
        DockPanel.SetDock(_btnRecognise, Dock.Left);
        _statusText = new TextBlock
        {
            Text = LocalizationService.T("ocr.hint"),
            Foreground = ThemeBrushes.Dim,
            FontSize = 10.5,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        headerRow.Children.Add(_btnRecognise);
        headerRow.Children.Add(_statusText);
        Grid.SetRow(headerRow, 0);

        // Read-only but selectable, so a part of the text can be copied by hand.
        _resultBox = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = ThemeBrushes.GlassOverlay,
            Foreground = ThemeBrushes.TextPrimary,
            BorderBrush = ThemeBrushes.CardBorder,
            BorderThickness = new Thickness(1),
            FontSize = 11,
            Padding = new Thickness(6, 4, 6, 4)
        };
        Grid.SetRow(_resultBox, 1);

        grid.Children.Add(headerRow);
        grid.Children.Add(_resultBox);
        ExpandedView = grid;
    }

    /// <summary>
    /// Region → capture → OCR → clipboard and tab. A cancelled selection, a missing OCR language
    /// or an empty result only sets the status; the last recognised text stays.
    /// </summary>
    private async Task RecogniseRegionAsync()
    {
        if (_isRecognising) return;
        _isRecognising = true;
        _btnRecognise.IsEnabled = false;
        try
        {
            Int32Rect? region = await ScreenRegionSelectorWindow.SelectRegionAsync();
            if (region is not Int32Rect rect)
            {
                _statusText.Text = LocalizationService.T("ocr.hint");
                return;
            }

            OcrEngine? engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null)
            {
                _statusText.Text = LocalizationService.T("ocr.unavailable");
                return;
            }

            _statusText.Text = LocalizationService.T("ocr.working");
            // The selector's shaded mask must be off the screen before the region is captured.
            await Task.Delay(150);
            string text = await RecogniseAsync(engine, rect);
            if (string.IsNullOrWhiteSpace(text))
            {
                _statusText.Text = LocalizationService.T("ocr.no_text");
                return;
            }

            _resultBox.Text = text;
            _compactText.Text = text.Replace(Environment.NewLine, UiStrings.Space());
            // The clipboard can be held by another program; the copy is then dropped.
            try { Clipboard.SetText(text); } catch { }
            _statusText.Text = LocalizationService.T("ocr.copied");
        }
        catch (Exception ex)
        {
            UpdateHelper.LogMessage("ocr", ex.Message);
            _statusText.Text = LocalizationService.T("ocr.failed");
        }
        finally
        {
            _isRecognising = false;
            _btnRecognise.IsEnabled = true;
        }
    }

    /// <summary>
    /// Copies the screen region (physical pixels) into a BGRA buffer and reads it; the lines come
    /// back one per line.
    /// </summary>
    private static async Task<string> RecogniseAsync(OcrEngine engine, Int32Rect rect)
    {
        byte[] pixels;
        using (var bitmap = new System.Drawing.Bitmap(rect.Width, rect.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        {
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(rect.X, rect.Y, 0, 0, bitmap.Size);

            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, rect.Width, rect.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // 32 bits a pixel, so the stride is exactly Width * 4 and the rows are contiguous.
                pixels = new byte[data.Stride * rect.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        using var softwareBitmap = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, rect.Width, rect.Height);
        OcrResult result = await engine.RecognizeAsync(softwareBitmap);
        return string.Join(Environment.NewLine, result.Lines.Select(line => line.Text));
    }

    public void OnActivate() { }
    public void OnDeactivate() { }
}
