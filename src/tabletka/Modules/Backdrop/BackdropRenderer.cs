/*
 * Renders a backdrop scene with GDI+ onto a caller's Graphics. The layers are a cached background
 * (solid or diagonal gradient, with a layered drop shadow around the frame), the content clipped
 * to a rounded frame, an optional watermark and a frame border. When UI is requested it also draws
 * guides, corner markers and a status caption with a level meter. RenderScene takes a lock and
 * hands off to RenderSceneCore, so the two bitmap caches (background, and watermark image by path
 * and write time) are replaced by one call at a time. Pens, brushes, fonts and the string format
 * live for the whole instance and are released in Dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using tabletka.Services;

namespace tabletka.Modules.Backdrop;

// GDI+ рендеринг пьедестала: фон, тень, скругление, клип контента, подписи и сервисные UI-элементы.
public sealed class BackdropRenderer : IDisposable
{
    /// <summary>
    /// Guards both bitmap caches: RenderScene holds it for the whole render, and Dispose holds it
    /// while freeing the caches.
    /// </summary>
    private readonly object _renderLock = new();

    /// <summary>
    /// Owned by this instance. It is disposed when the key changes or in Dispose, so callers only
    /// use it right away.
    /// </summary>
    private Bitmap? _cachedBg;
    /// <summary>
    /// Joins every input that changes the layer: canvas size, frame rectangle, radius, shadow and
    /// the fill colours.
    /// </summary>
    private string _cacheKey = string.Empty;
    /// <summary>
    /// Watermark image copy, reused while both the path (case-insensitive) and the file's last
    /// write time match.
    /// </summary>
    private Bitmap? _cachedWmImage;
    private string _cachedWmImagePath = string.Empty;
    private DateTime _cachedWmImageWriteUtc = DateTime.MinValue;

    private readonly Font _fontBold = new(LocalizationService.Font, 9f, FontStyle.Bold);
    private readonly Font _fontRegular = new(LocalizationService.Font, 13f);
    private readonly SolidBrush _capBg = new(Color.FromArgb(220, 15, 23, 42));
    private readonly Pen _capBorder = new(Color.FromArgb(200, 56, 189, 248), 1.2f);
    private readonly Pen _capClickThroughBorder = new(Color.FromArgb(230, 56, 189, 248), 1.5f);
    private readonly Pen _previewFlashPen = new(Color.FromArgb(235, 52, 211, 153), 2.5f);
    private readonly SolidBrush _capText = new(Color.FromArgb(241, 245, 249));
    private readonly SolidBrush _recBrush = new(Color.FromArgb(251, 113, 133));
    /// <summary>
    /// Level-meter brushes: dim for unlit bars, green for bars 0–3, amber for 4–5 and red for 6–7.
    /// </summary>
    private readonly SolidBrush _vuDimBrush = new(Color.FromArgb(65, 148, 163, 184));
    private readonly SolidBrush _vuGreenBrush = new(Color.FromArgb(34, 197, 94));
    private readonly SolidBrush _vuAmberBrush = new(Color.FromArgb(245, 158, 11));
    private readonly SolidBrush _vuRedBrush = new(Color.FromArgb(239, 68, 68));
    private readonly SolidBrush _handleBrush = new(Color.FromArgb(230, 248, 250, 252));
    private readonly Pen _handleCornerPen = new(Color.FromArgb(235, 56, 189, 248), 2.2f)
    {
        StartCap = LineCap.Round,
        EndCap = LineCap.Round
    };
    private readonly Pen _outerEdgePen = new(Color.FromArgb(140, 226, 232, 240), 1.2f);
    private readonly Pen _framePen = new(Color.FromArgb(215, 255, 255, 255), 1.5f) { DashStyle = DashStyle.Dash };
    private readonly Pen _gridPen = new(Color.FromArgb(120, 255, 255, 255), 1f) { DashStyle = DashStyle.Dash };
    private readonly Pen _safePen = new(Color.FromArgb(140, 56, 189, 248), 1.2f) { DashStyle = DashStyle.Dot };
    private readonly Pen _axisPen = new(Color.FromArgb(155, 251, 191, 36), 1f) { DashStyle = DashStyle.DashDot };
    /// <summary>
    /// Cuts caption text with an ellipsis on one line, so long text stays inside the badge width.
    /// </summary>
    private readonly StringFormat _trimFmt = new() { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

    /// <summary>
    /// Builds the rounded-rectangle outline clockwise from the top-left arc; the caller owns and
    /// disposes the path.
    /// </summary>
    public static GraphicsPath CreateRoundPath(float x, float y, float w, float h, float r)
    {
        var path = new GraphicsPath();
        // Radius is capped at half the smaller side. For example, w=100, h=40, r=30 gives rr=20,
        // which is a full pill shape.
        float rr = Math.Min(r, Math.Min(w, h) * 0.5f);
        // Radii of half a pixel or less would give degenerate arcs, so a plain rectangle is used
        // instead.
        if (rr <= 0.5f) { path.AddRectangle(new RectangleF(x, y, w, h)); return path; }
        float d = rr * 2f;
        path.AddArc(x, y, d, d, 180f, 90f);
        path.AddArc(x + w - d, y, d, d, 270f, 90f);
        path.AddArc(x + w - d, y + h - d, d, d, 0f, 90f);
        path.AddArc(x, y + h - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Returns a canvas-sized layer that the caller must not dispose, because it stays in the
    /// cache.
    /// </summary>
    private Bitmap GetOrBuildBackgroundLayer(BackdropConfig cfg, int cw, int ch, Rectangle frame)
    {
        var key = $"{cw}×{ch}|{frame.X},{frame.Y},{frame.Width},{frame.Height}|{cfg.Radius}|{cfg.Shadow}|{cfg.UseSolid}|{cfg.SolidColorHex}|{cfg.GradStartHex}|{cfg.GradEndHex}";
        if (_cachedBg != null && _cacheKey == key) return _cachedBg;

        // The old layer is freed before the new one is built, so a bitmap returned earlier cannot
        // be used after a key change.
        _cachedBg?.Dispose();
        var bmp = new Bitmap(cw, ch, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        if (cfg.UseSolid)
        {
            using var brush = new SolidBrush(cfg.SolidColor);
            g.FillRectangle(brush, 0, 0, cw, ch);
        }
        else
        {
            var rect = new RectangleF(0, 0, cw, ch);
            using var brush = new LinearGradientBrush(rect, cfg.GradStart, cfg.GradEnd, LinearGradientMode.ForwardDiagonal);
            g.FillRectangle(brush, rect);
        }

        // If the frame fills the whole canvas, content would cover any shadow, so the shadow is
        // skipped.
        bool hasSafeMargin = frame.X > 0 || frame.Y > 0 || frame.Right < cw || frame.Bottom < ch;
        if (cfg.Shadow > 0 && hasSafeMargin)
        {
            // Draws four translucent rounded layers, from largest to smallest, and they add up.
            // For Shadow=40: baseBlur=13.6, spread=8.8, baseAlpha=58. At i=4 the blur is 13.6 with
            // alpha 10, and at i=1 the blur is 3.4 with alpha 16. The darkest part therefore hugs
            // the frame.
            int steps = 4;
            float baseBlur = Math.Max(4f, cfg.Shadow * 0.34f);
            float spread = Math.Max(2f, cfg.Shadow * 0.22f);
            int baseAlpha = Math.Min(150, (int)Math.Round(cfg.Shadow * 1.45));
            for (int i = steps; i >= 1; i--)
            {
                float t = i / (float)steps;
                float blur = baseBlur * t;
                int alpha = Math.Max(8, (int)Math.Round((baseAlpha / (float)steps) * (1.25f - t * 0.55f)));
                // Each layer is widened by blur and moved left by half of it, so it stays centred
                // sideways. It is moved down by spread·t, so the shadow falls below the frame.
                using var path = CreateRoundPath(frame.X - blur * 0.5f, frame.Y + spread * t - blur * 0.25f,
                                                  frame.Width + blur, frame.Height + blur, cfg.Radius + blur * 0.35f);
                using var brush = new SolidBrush(Color.FromArgb(alpha, 0, 0, 0));
                g.FillPath(brush, path);
            }
        }

        _cachedBg = bmp;
        _cacheKey = key;
        return bmp;
    }

    /// <summary>
    /// A blank or missing path clears the cache and returns null, so removing the file also removes
    /// the watermark image.
    /// </summary>
    private Bitmap? GetCachedWatermarkImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            _cachedWmImage?.Dispose();
            _cachedWmImage = null;
            _cachedWmImagePath = string.Empty;
            return null;
        }

        try
        {
            DateTime writeUtc = File.GetLastWriteTimeUtc(path);
            if (_cachedWmImage != null
                && string.Equals(_cachedWmImagePath, path, StringComparison.OrdinalIgnoreCase)
                && _cachedWmImageWriteUtc == writeUtc)
            {
                return _cachedWmImage;
            }

            _cachedWmImage?.Dispose();
            _cachedWmImage = null;
            // FileShare.ReadWrite lets the file open while another process holds it for writing.
            // The stream closes after the copy.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var original = Image.FromStream(fs);
            // Copies into a new Bitmap, because an Image from FromStream needs its stream kept
            // open for as long as the image lives.
            _cachedWmImage = new Bitmap(original);
            _cachedWmImagePath = path;
            _cachedWmImageWriteUtc = writeUtc;
            return _cachedWmImage;
        }
        catch
        {
            // On any load failure the cache is already empty, so the next call tries the file
            // again.
            return null;
        }
    }

    /// <summary>
    /// Public, locked entry point. Later code has other names for the parameters: drawHud is
    /// withUi, previewCropFrame is customFrame, audioPeakLevel is audioLevel, systemAudioChecked is
    /// hasAudio, interactionBadge is interactBadgeText.
    /// </summary>
    public void RenderScene(Graphics g, BackdropConfig cfg, int cw, int ch, Image? content,
                            bool drawHud,
                            Rectangle? previewCropFrame = null,
                            bool isRecording = false,
                            TimeSpan recordingElapsed = default,
                            float audioPeakLevel = 0f,
                            bool systemAudioChecked = false,
                            bool clickThrough = false,
                            string? interactionBadge = null)
    {
        lock (_renderLock)
        {
            RenderSceneCore(g, cfg, cw, ch, content, drawHud, previewCropFrame, isRecording, recordingElapsed,
                            audioPeakLevel, systemAudioChecked, clickThrough, interactionBadge);
        }
    }

    private void RenderSceneCore(Graphics g, BackdropConfig cfg, int cw, int ch, Image? content,
                                 bool withUi,
                                 Rectangle? customFrame,
                                 bool isRecording,
                                 TimeSpan recordingElapsed,
                                 float audioLevel,
                                 bool hasAudio,
                                 bool clickThrough,
                                 string? interactBadgeText)
    {
        // A zero or negative canvas draws nothing; a zero-sized Bitmap for the background could
        // not be created anyway.
        if (cw <= 0 || ch <= 0) return;

        // These quality settings stay on the caller's Graphics after the call.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // Фрейм внутри канвы: заданный явно или вычисленный из конфига.
        var frame = customFrame ?? cfg.GetFrameRect(cw, ch);
        bool hasSafeMargin = frame.X > 0 || frame.Y > 0 || frame.Right < cw || frame.Bottom < ch;

        // Only square-cornered content of the frame's exact size with no margin covers the whole
        // background, so only then it is not drawn.
        if (hasSafeMargin || content is null || cfg.Radius > 0 || content.Size != frame.Size)
        {
            // Фон пьедестала (кэшируем, если конфиг не менялся).
            var bgLayer = GetOrBuildBackgroundLayer(cfg, cw, ch, frame);
            // The layer is canvas-sized and drawn at the origin, so no scaling is needed.
            g.DrawImageUnscaled(bgLayer, 0, 0);
        }

        // ─── Содержимое: скруглённый «холст» внутри safety-маржи ───
        using var contentClip = CreateRoundPath(frame.X, frame.Y, frame.Width, frame.Height, cfg.Radius);
        // Saving before the clip lets Restore remove the clip and the interpolation change, so the
        // border and UI can draw outside the frame.
        var state = g.Save();
        g.SetClip(contentClip);

        if (content != null)
        {
            // 1:1 — без ресемплинга; иначе вписываем с сохранением пропорций.
            if (content.Width == frame.Width && content.Height == frame.Height)
            {
                // At exact size no resampling takes place, so nearest-neighbour keeps pixels
                // unchanged.
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.DrawImageUnscaled(content, frame.X, frame.Y);
            }
            else
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Fits content inside the frame and centres it. For a frame of 800×600 with
                // content of 1920×1080, scale is 0.4167, giving 800×450 at a y offset of 75. The
                // background shows in the bands.
                double fScale = Math.Min((double)frame.Width / content.Width, (double)frame.Height / content.Height);
                int fw = Math.Max(1, (int)Math.Round(content.Width * fScale));
                int fh = Math.Max(1, (int)Math.Round(content.Height * fScale));
                int fx = frame.X + (frame.Width - fw) / 2;
                int fy = frame.Y + (frame.Height - fh) / 2;
                g.DrawImage(content, new Rectangle(fx, fy, fw, fh));
            }
        }
        else
        {
            // SourceCopy replaces the pixels inside the clip with alpha-1 black instead of
            // blending. This leaves the frame nearly transparent where there is no content.
            var prevComposite = g.CompositingMode;
            g.CompositingMode = CompositingMode.SourceCopy;
            using var clear = new SolidBrush(Color.FromArgb(1, 0, 0, 0));
            g.FillPath(clear, contentClip);
            // Blending is restored so the watermark and later layers mix normally.
            g.CompositingMode = prevComposite;
        }

        // The watermark is drawn while the rounded clip is still active, so it cannot spill past
        // the frame.
        if (cfg.WatermarkEnabled) DrawWatermark(g, cfg, frame);

        g.Restore(state);

        // The pen strokes centred on the path, so the path is inset by half the width to keep the
        // stroke inside the frame. Width 4 with radius 12 gives a path inset by 2 px with radius
        // 10.
        if (cfg.FrameBorderWidth > 0 && frame.Width > 8 && frame.Height > 8)
        {
            float fInset = cfg.FrameBorderWidth * 0.5f;
            using var fPath = CreateRoundPath(
                frame.X + fInset, frame.Y + fInset,
                Math.Max(1, frame.Width - cfg.FrameBorderWidth),
                Math.Max(1, frame.Height - cfg.FrameBorderWidth),
                Math.Max(0f, cfg.Radius - fInset));
            using var fPen = new Pen(cfg.FrameBorderColor, cfg.FrameBorderWidth);
            g.DrawPath(fPen, fPath);
        }

        // Everything below is overlay only and is skipped when withUi is false.
        if (!withUi) return;

        // ─── Границы холста ───
        if (cw > 4 && ch > 4)
            g.DrawRectangle(_outerEdgePen, 0.5f, 0.5f, cw - 1.5f, ch - 1.5f);

        // ─── Фрейм окна ───
        if (cfg.ShowGuides)
        {
            // With no margin the frame outline would lie on the canvas edge, so it is drawn 1.5 px
            // inside instead. The green pen marks present content, and the dashed white pen marks
            // an empty frame.
            if (!hasSafeMargin && cw > 4 && ch > 4)
            {
                using var frameInner = CreateRoundPath(1.5f, 1.5f, cw - 3f, ch - 3f, cfg.Radius);
                g.DrawPath(content != null ? _previewFlashPen : _framePen, frameInner);
            }
            else
            {
                g.DrawPath(content != null ? _previewFlashPen : _framePen, contentClip);
            }

            if (cfg.ShowSafeArea && frame.Width > 48 && frame.Height > 48)
            {
                // Safe area is inset by 5% of the frame width and height on each side. A 1000×500
                // frame gives a 900×450 rectangle.
                float m = frame.Width * 0.05f;
                float mY = frame.Height * 0.05f;
                g.DrawRectangle(_safePen, frame.X + m, frame.Y + mY, frame.Width - m * 2f, frame.Height - mY * 2f);
            }
            if (cfg.ShowGrid && frame.Width > 40 && frame.Height > 40)
            {
                // Rule-of-thirds lines at 1/3 and 2/3 of the frame.
                for (int i = 1; i <= 2; i++)
                {
                    float gx = frame.Left + frame.Width * (i / 3f);
                    float gy = frame.Top + frame.Height * (i / 3f);
                    g.DrawLine(_gridPen, gx, frame.Y, gx, frame.Bottom);
                    g.DrawLine(_gridPen, frame.X, gy, frame.Right, gy);
                }
            }
            if (cfg.ShowCenter)
            {
                // These axes cross the canvas centre, not the frame centre.
                g.DrawLine(_axisPen, cw * 0.5f, 0, cw * 0.5f, ch);
                g.DrawLine(_axisPen, 0, ch * 0.5f, cw, ch * 0.5f);
            }
            // Handles are hidden while recording.
            if (!isRecording && frame.Width >= 44 && frame.Height >= 44)
                DrawCornerHandles(g, frame);
        }
        else if (content != null)
        {
            // Without guides, present content still gets the green outline.
            g.DrawPath(_previewFlashPen, contentClip);
        }

        // ─── Углы Canvas — маркеры окна ───
        if (!isRecording && cw >= 64 && ch >= 64)
        {
            // Four 5 px squares placed 1 px inside each canvas corner; cw−6 makes the right
            // squares end 1 px before the edge.
            g.FillRectangle(_handleBrush, 1f, 1f, 5f, 5f);
            g.FillRectangle(_handleBrush, cw - 5f - 1f, 1f, 5f, 5f);
            g.FillRectangle(_handleBrush, 1f, ch - 5f - 1f, 5f, 5f);
            g.FillRectangle(_handleBrush, cw - 5f - 1f, ch - 5f - 1f, 5f, 5f);
        }

        // ─── Служебная подпись: запись, отступы, сквозной клик ───
        bool hasInteract = !string.IsNullOrWhiteSpace(interactBadgeText);
        // Shown for any of four reasons, but only on a canvas of at least 96×50.
        if ((cfg.ShowHotkeyCaption || isRecording || clickThrough || hasInteract) && cw >= 96 && ch >= 50)
        {
            // Priority: interaction badge text first, then the recording timer with frame size,
            // then the four padding values.
            string capText = hasInteract ? interactBadgeText!
                : isRecording ? string.Format(LocalizationService.T("REC %0 • %1×%2"), recordingElapsed.ToString(@"mm\:ss"), frame.Width, frame.Height)
                : string.Format(LocalizationService.T("⤢ %0/%1/%2/%3"), cfg.PadLeft, cfg.PadTop, cfg.PadRight, cfg.PadBottom);
            // The click-through note is added to the recording or padding text, never to a badge.
            if (clickThrough && !hasInteract) capText += "  •  Click-through";
            var cs = g.MeasureString(capText, _fontBold);
            bool showLevelMeter = isRecording && hasAudio && cw >= 200 && !hasInteract;
            float vuExtra = showLevelMeter ? 62f : 0f;
            // Margin is 5% of the canvas side, kept between 4 and 12 px; cw=150 gives 7.5.
            float capX = Math.Min(12f, Math.Max(4f, cw * 0.05f));
            float capY = Math.Min(12f, Math.Max(4f, ch * 0.05f));
            // Width is the measured text plus 18 px padding plus 62 px for the meter. It is capped
            // at the canvas width minus both margins, but never below 48. Text that no longer fits
            // is cut with an ellipsis.
            float capW = Math.Min(Math.Max(48f, cw - capX * 2f), cs.Width + 18f + vuExtra);
            float textW = Math.Max(20f, capW - 18f - vuExtra);
            using var capPath = CreateRoundPath(capX, capY, capW, cs.Height + 9f, 7f);
            g.FillPath(_capBg, capPath);
            // Click-through gets a brighter, thicker border.
            g.DrawPath(clickThrough ? _capClickThroughBorder : _capBorder, capPath);
            // Recording text is red unless a badge is shown.
            g.DrawString(capText, _fontBold, isRecording && !hasInteract ? _recBrush : _capText,
                         new RectangleF(capX + 9f, capY + 4.5f, textW, cs.Height + 2f), _trimFmt);

            if (showLevelMeter)
            {
                // Eight 4 px bars, one every 6 px, start 4 px into the 62 px reserve.
                const int VuBars = 8;
                float vuStartX = capX + capW - vuExtra + 4;
                float vuBottom = capY + 5f;
                float vuHeight = Math.Max(10f, cs.Height - 2f);
                // Level is clamped to 0..1 and scaled to bars. 0.55 lights 4 green bars; 0.8
                // lights 6 bars, the last two amber.
                int litBars = (int)Math.Round(Math.Clamp(audioLevel, 0f, 1f) * VuBars);
                for (int bar = 0; bar < VuBars; bar++)
                {
                    Brush barBrush = bar >= litBars
                        ? _vuDimBrush
                        : bar >= 6 ? _vuRedBrush
                        : bar >= 4 ? _vuAmberBrush
                        : _vuGreenBrush;
                    g.FillRectangle(barBrush, vuStartX + bar * 6f, vuBottom, 4f, vuHeight);
                }
            }
        }
    }

    // Угловые уголки выделенной области. Мелкую область не трогаем: внутренние маркеры не должны
    // перекрывать содержимое.
    private void DrawCornerHandles(Graphics g, Rectangle f)
    {
        // Arm length is a quarter of the smaller side, capped at 14. Under 6 means a side under 24
        // px, where nothing is drawn; the caller's 44 px minimum gives 11.
        int len = Math.Min(14, Math.Min(f.Width, f.Height) / 4);
        if (len < 6) return;
        // Each corner gets two arms meeting 2 px inside the frame edge.
        int inset = 2;
        int l = f.Left + inset;
        int t = f.Top + inset;
        int r = f.Right - inset;
        int b = f.Bottom - inset;
        // ┌ ┐ └ ┘
        g.DrawLine(_handleCornerPen, l, t + len, l, t);
        g.DrawLine(_handleCornerPen, l, t, l + len, t);
        g.DrawLine(_handleCornerPen, r - len, t, r, t);
        g.DrawLine(_handleCornerPen, r, t, r, t + len);
        g.DrawLine(_handleCornerPen, l, b - len, l, b);
        g.DrawLine(_handleCornerPen, l, b, l + len, b);
        g.DrawLine(_handleCornerPen, r - len, b, r, b);
        g.DrawLine(_handleCornerPen, r, b, r, b - len);
    }

    // Водяной знак: текст и/или картинка из файла, диагональный тайлинг или «бейдж» у края фрейма.
    private void DrawWatermark(Graphics g, BackdropConfig cfg, Rectangle frame)
    {
        // Frames smaller than 32×24 get no watermark.
        if (frame.Width < 32 || frame.Height < 24) return;

        string text = cfg.WatermarkText?.Trim() ?? string.Empty;
        var logo = GetCachedWatermarkImage(cfg.WatermarkImagePath);
        if (string.IsNullOrEmpty(text) && logo is null) return;

        // Opacity 0..1 becomes alpha clamped to 20..255; 0.5 gives 128. The shadow alpha is capped
        // at 180.
        int alpha = Math.Clamp((int)Math.Round(cfg.WatermarkOpacity * 255), 20, 255);
        var color = cfg.WatermarkColor;
        var fgColor = Color.FromArgb(alpha, color.R, color.G, color.B);
        var shadowColor = Color.FromArgb(Math.Min(180, alpha), 0, 0, 0);
        // Size is clamped to 10..48 and given in pixels, so it does not depend on the device DPI.
        float fontSize = Math.Clamp(cfg.WatermarkFontSize, 10, 48);
        using var font = new Font(LocalizationService.Font, fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var fg = new SolidBrush(fgColor);
        using var shadowBrush = new SolidBrush(shadowColor);

        SizeF textSize = string.IsNullOrEmpty(text) ? SizeF.Empty : g.MeasureString(text, font);
        float imgW = 0, imgH = 0;
        if (logo is not null)
        {
            // Logo height is (fontSize+8)·scale, kept between 16 and the larger of 20 and a
            // quarter of the frame height. fontSize 20 at scale 1 gives 28; a 2:1 logo is then 56
            // wide, capped at 45% of the frame width.
            float logoH = Math.Clamp((fontSize + 8f) * (float)cfg.WatermarkImageScale,
                                      16f, Math.Max(20f, frame.Height * 0.25f));
            float aspect = logo.Width / (float)Math.Max(1, logo.Height);
            imgH = logoH;
            imgW = Math.Min(frame.Width * 0.45f, logoH * aspect);
        }
        // The gap is only used when both logo and text are present.
        float gap = (logo is not null && !string.IsNullOrEmpty(text)) ? 6f : 0f;
        float unitW = imgW + gap + textSize.Width;
        float unitH = Math.Max(imgH, textSize.Height);

        // Tiles the watermark across the frame on a grid turned −24° about the frame centre.
        if (string.Equals(cfg.WatermarkPosition, "stretch", StringComparison.OrdinalIgnoreCase))
        {
            var previous = g.Save();
            g.TranslateTransform(frame.X + frame.Width * 0.5f, frame.Y + frame.Height * 0.5f);
            g.RotateTransform(-24f);
            // The grid spans ±0.6 of the diagonal, more than the half-diagonal, so the rotated
            // tiles cover every corner.
            float diag = (float)Math.Sqrt(frame.Width * frame.Width + frame.Height * frame.Height);
            float stepX = Math.Max(unitW + 72f, 150f);
            float stepY = Math.Max(unitH + 64f, 110f);
            for (float iy = -diag * 0.6f; iy <= diag * 0.6f; iy += stepY)
            {
                // Alternate rows shift by half a step to stagger the tiles. The steps are at least
                // 150×110 px.
                float rowOffset = (((int)Math.Round(iy / stepY)) & 1) != 0 ? stepX * 0.5f : 0f;
                for (float ix = -diag * 0.6f; ix <= diag * 0.6f; ix += stepX)
                    DrawWatermarkUnit(g, logo, text, font, fg, shadowBrush, cfg.WatermarkOpacity,
                                      ix + rowOffset, iy, imgW, imgH, gap, textSize);
            }
            // Undoes the rotation and translation before returning.
            g.Restore(previous);
            return;
        }

        // ─── Бейдж у края фрейма (плашка опциональна) ───
        float padX = cfg.WatermarkShowBadge ? 10f : 4f;
        float padY = cfg.WatermarkShowBadge ? 5f : 2f;
        float badgeW = unitW + padX * 2f;
        float badgeH = unitH + padY * 2f;
        // Margin is 3% of the smaller frame side, clamped to 8..20 px.
        float margin = Math.Clamp(Math.Min(frame.Width, frame.Height) * 0.03f, 8f, 20f);
        // Matching here is exact and case-sensitive; unknown values fall to the bottom-right
        // corner. An 800×600 frame at the origin, with a 120×30 badge and margin 18, gives bx=662
        // and by=552.
        float bx = cfg.WatermarkPosition switch
        {
            "topleft" or "bottomleft" => frame.X + margin,
            "center" => frame.X + (frame.Width - badgeW) * 0.5f,
            _ => frame.Right - badgeW - margin
        };
        float by = cfg.WatermarkPosition switch
        {
            "topleft" or "topright" => frame.Y + margin,
            "center" => frame.Y + (frame.Height - badgeH) * 0.5f,
            _ => frame.Bottom - badgeH - margin
        };
        // Фиксируем бейдж полностью внутри фрейма.
        bx = Math.Clamp(bx, frame.X + 2f, Math.Max(frame.X + 2f, frame.Right - badgeW - 2f));
        by = Math.Clamp(by, frame.Y + 2f, Math.Max(frame.Y + 2f, frame.Bottom - badgeH - 2f));

        if (cfg.WatermarkShowBadge)
        {
            // Plate alpha is opacity·175 clamped to 25..200. The corner radius is 40% of the
            // height, at most 10.
            int badgeAlpha = Math.Clamp((int)Math.Round(cfg.WatermarkOpacity * 175), 25, 200);
            using var path = CreateRoundPath(bx, by, badgeW, badgeH, Math.Min(10f, badgeH * 0.4f));
            using var badgeBrush = new SolidBrush(Color.FromArgb(badgeAlpha, 10, 15, 28));
            using var badgePen = new Pen(Color.FromArgb(Math.Min(140, badgeAlpha), 255, 255, 255), 1f);
            g.FillPath(badgeBrush, path);
            g.DrawPath(badgePen, path);
        }
        DrawWatermarkUnit(g, logo, text, font, fg, shadowBrush, cfg.WatermarkOpacity,
                          bx + padX, by + padY, imgW, imgH, gap, textSize);
    }

    /// <summary>
    /// Draws one logo-then-text unit at (x, y), centring both on the taller of the two.
    /// </summary>
    private static void DrawWatermarkUnit(Graphics g, Bitmap? logo, string text, Font font,
                                          SolidBrush fgBrush, SolidBrush shadowBrush, double opacity,
                                          float x, float y, float imgW, float imgH, float gap, SizeF textSz)
    {
        float baseH = Math.Max(imgH, textSz.Height);
        if (logo is not null && imgW > 1f && imgH > 1f)
        {
            float imgY = y + (baseH - imgH) * 0.5f;
            using var attr = new ImageAttributes();
            // Matrix33 scales the image alpha, so the logo follows the watermark opacity, with 0.1
            // as the floor.
            var mat = new ColorMatrix { Matrix33 = (float)Math.Clamp(opacity, 0.10, 1.0) };
            attr.SetColorMatrix(mat, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
            var destRect = new Rectangle((int)Math.Round(x), (int)Math.Round(imgY),
                                         Math.Max(1, (int)Math.Round(imgW)),
                                         Math.Max(1, (int)Math.Round(imgH)));
            g.DrawImage(logo, destRect, 0, 0, logo.Width, logo.Height,
                        GraphicsUnit.Pixel, attr);
        }
        if (!string.IsNullOrEmpty(text))
        {
            // Text sits after the logo and gap. A black copy 1 px down-right gives the drop shadow
            // under the coloured text.
            float textX = x + imgW + gap;
            float textY = y + (baseH - textSz.Height) * 0.5f;
            g.DrawString(text, font, shadowBrush, textX + 1, textY + 1);
            g.DrawString(text, font, fgBrush, textX, textY);
        }
    }

    /// <summary>
    /// Caches are freed under the lock so a render in progress never loses its bitmaps. The fixed
    /// drawing objects are disposed after that.
    /// </summary>
    public void Dispose()
    {
        lock (_renderLock)
        {
            _cachedBg?.Dispose();
            _cachedBg = null;
            _cachedWmImage?.Dispose();
            _cachedWmImage = null;
        }
        _fontBold.Dispose();
        _fontRegular.Dispose();
        _capBg.Dispose();
        _capBorder.Dispose();
        _capClickThroughBorder.Dispose();
        _previewFlashPen.Dispose();
        _capText.Dispose();
        _recBrush.Dispose();
        _vuDimBrush.Dispose();
        _vuGreenBrush.Dispose();
        _vuAmberBrush.Dispose();
        _vuRedBrush.Dispose();
        _handleBrush.Dispose();
        _handleCornerPen.Dispose();
        _outerEdgePen.Dispose();
        _framePen.Dispose();
        _gridPen.Dispose();
        _safePen.Dispose();
        _axisPen.Dispose();
        _trimFmt.Dispose();
    }
}
