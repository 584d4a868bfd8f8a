/*
 * Renders ruler, arrow, text, freehand and highlight annotations onto a Direct2D render target.
 * Points become canvas coordinates through ToCanvasPoint, and rectangles through subtracting the
 * crop's left and top. Each Draw method creates its own brushes, geometries and DirectWrite
 * formats and disposes them before it returns. The highlighter pushes a layer and pops it again
 * within the same call. Text is drawn either as a DirectWrite layout with an optional background,
 * shadow or outline, or, when an effect preset resolves, as a bitmap from TextEffectRenderer.
 * Arrow heads take their direction from the Bézier control points and their size from the stroke
 * width, capped by the curve's length.
 */
using System.Globalization;
using System.Numerics;
using GaldaVio.Core;
using Vortice;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using D2D = Vortice.Direct2D1;
using DWrite = Vortice.DirectWrite;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    /// <summary>
    /// Draws a straight measuring line with perpendicular end caps and a dark rounded label beside
    /// its midpoint showing LengthPixels.
    /// </summary>
    private static void DrawRuler(ID2D1RenderTarget renderTarget, IDWriteFactory dwriteFactory, IDWriteFontCollection? fontCollection, ImagePixelRect crop, RulerAnnotation annotation)
    {
        Vector2 start = ToCanvasPoint(annotation.Start, crop);
        Vector2 end = ToCanvasPoint(annotation.End, crop);
        Vector2 direction = end - start;
        float length = direction.Length();
        // Segments shorter than one canvas unit are skipped, which also keeps the division below
        // away from a zero length.
        if (length < 1f) return;
        Vector2 unit = direction / length;
        // The unit vector is rotated a quarter turn, so unit (1,0) gives normal (0,1): the caps
        // stand across the line and the label sits on the +Y side of it.
        Vector2 normal = new(-unit.Y, unit.X);
        float width = (float)Math.Clamp(annotation.StrokeWidth, .5, 64);
        using var stroke = renderTarget.CreateSolidColorBrush(ToColor4(annotation.StrokeBgra, annotation.EffectiveOpacityAlpha));
        renderTarget.DrawLine(start, end, stroke, width);
        // Cap half-length follows the stroke within 7..18: width 2 gives 5.2, raised to 7; width
        // 10 gives 26, cut to 18.
        float cap = Math.Clamp(width * 2.6f, 7f, 18f);
        renderTarget.DrawLine(start - normal * cap, start + normal * cap, stroke, width);
        renderTarget.DrawLine(end - normal * cap, end + normal * cap, stroke, width);
        // Invariant culture keeps the decimal point fixed, so 123.456 is shown as "123.5 px" in
        // every locale.
        string label = annotation.LengthPixels.ToString("0.0", CultureInfo.InvariantCulture) + " px";
        // Width 2 gives 15.4; width 20 gives 28, which is capped at 26.
        float fontSize = Math.Clamp(14f + width * .7f, 14f, 26f);
        using var format = dwriteFactory.CreateTextFormat("Inter", fontCollection, FontWeight.SemiBold, DWrite.FontStyle.Normal, FontStretch.Normal, fontSize, "en-US");
        format.TextAlignment = TextAlignment.Center;
        format.ParagraphAlignment = ParagraphAlignment.Center;
        // Box width is estimated from character count rather than measured: "123.5 px" at size
        // 15.4 gives 8 × 15.4 × 0.62 + 18 ≈ 94.4, with 74 as the floor.
        float textWidth = Math.Max(74, label.Length * fontSize * .62f + 18);
        float textHeight = fontSize * 1.65f;
        // Offsetting by the cap length plus a bit more than half the box height keeps the label
        // clear of the end caps along the normal.
        Vector2 center = (start + end) * .5f + normal * (cap + textHeight * .58f);
        var rect = new Rect(center.X - textWidth / 2, center.Y - textHeight / 2, textWidth, textHeight);
        // The backing keeps a fixed 82% alpha, while the text brush alpha follows the annotation's
        // opacity.
        using var backing = renderTarget.CreateSolidColorBrush(new Color4(.05f, .05f, .06f, .82f));
        using var textBrush = renderTarget.CreateSolidColorBrush(new Color4(1f, 1f, 1f, annotation.EffectiveOpacityAlpha / 255f));
        float radius = Math.Min(8f, textHeight / 2);
        renderTarget.FillRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(rect.X, rect.Y, rect.Width, rect.Height), radius, radius), backing);
        using var textLayout = dwriteFactory.CreateTextLayout(label, format, textWidth, textHeight);
        renderTarget.DrawTextLayout(new Vector2(rect.X, rect.Y), textLayout, textBrush);
    }

    /// <summary>
    /// Strokes a cubic Bézier from Start to End through the resolved controls, then adds one or two
    /// heads sized against the curve length.
    /// </summary>
    private static void DrawArrow(ID2D1RenderTarget renderTarget, ImagePixelRect crop, ArrowAnnotation annotation)
    {
        AnnotationPoint start = annotation.Start;
        AnnotationPoint control1 = annotation.ResolveControl1();
        AnnotationPoint control2 = annotation.ResolveControl2();
        AnnotationPoint end = annotation.End;
        using ID2D1SolidColorBrush stroke = renderTarget.CreateSolidColorBrush(ToColor4(annotation.StrokeBgra, annotation.EffectiveOpacityAlpha));
        float documentStrokeWidth = (float)Math.Clamp(annotation.StrokeWidth, .5, 128);
        Vector2 canvasStart = ToCanvasPoint(start, crop);
        Vector2 canvasControl1 = ToCanvasPoint(control1, crop);
        Vector2 canvasControl2 = ToCanvasPoint(control2, crop);
        Vector2 canvasEnd = ToCanvasPoint(end, crop);
        float arcLength;
        using (ID2D1PathGeometry geometry = renderTarget.Factory.CreatePathGeometry())
        {
            using (ID2D1GeometrySink sink = geometry.Open())
            {
                sink.BeginFigure(canvasStart, FigureBegin.Hollow);
                sink.AddBezier(new BezierSegment { Point1 = canvasControl1, Point2 = canvasControl2, Point3 = canvasEnd });
                sink.EndFigure(FigureEnd.Open);
                sink.Close();
            }
            // The length is measured while the geometry is alive, because it caps the head size:
            // 58% of the arc for one head and 42% for each of two.
            arcLength = geometry.ComputeLength();
            renderTarget.DrawGeometry(geometry, stroke, documentStrokeWidth);
        }
        ArrowPresentationStyle style = annotation.PresentationStyle;
        // Binocular styles put heads at both ends, and Solid styles fill them instead of drawing
        // an open V.
        bool bidirectional = style is ArrowPresentationStyle.BinocularOutline or ArrowPresentationStyle.BinocularSolid;
        bool filledHeads = style is ArrowPresentationStyle.BinocularSolid or ArrowPresentationStyle.MonocularSolid;
        float maxHeadLength = arcLength * (bidirectional ? .42f : .58f);
        // The tangent is computed from the document-space points, with the end head using control2
        // first.
        Vector2 endAngle = ResolveHeadDirection(end, control2, control1, start);
        DrawArrowHead(renderTarget, stroke, canvasEnd, endAngle, documentStrokeWidth, maxHeadLength, filledHeads);
        if (bidirectional)
        {
            // The start head mirrors this, trying control1, then control2, then the far endpoint.
            Vector2 startAngle = ResolveHeadDirection(start, control1, control2, end);
            DrawArrowHead(renderTarget, stroke, canvasStart, startAngle, documentStrokeWidth, maxHeadLength, filledHeads);
        }
    }

    /// <summary>
    /// Direction from a Bézier control toward its endpoint — the arrowhead follows the arc's end tangent.
    /// </summary>
    private static Vector2 ResolveHeadDirection(
        AnnotationPoint tip,
        AnnotationPoint adjacentControl,
        AnnotationPoint fallbackControl,
        AnnotationPoint oppositeEndpoint)
    {
        Vector2 v = new((float)(tip.X - adjacentControl.X), (float)(tip.Y - adjacentControl.Y));
        // A control lying on the tip (squared distance under 0.001) leaves no tangent, so the
        // other control is tried next. If every point coincides, a near-zero vector comes back,
        // and DrawArrowHead then skips it.
        if (v.LengthSquared() < 0.001f)
        {
            v = new Vector2((float)(tip.X - fallbackControl.X), (float)(tip.Y - fallbackControl.Y));
        }
        if (v.LengthSquared() < 0.001f)
        {
            v = new Vector2((float)(tip.X - oppositeEndpoint.X), (float)(tip.Y - oppositeEndpoint.Y));
        }
        return v;
    }

    /// <summary>
    /// Builds a head whose tip is on the curve's endpoint and whose base is set back along the
    /// tangent.
    /// </summary>
    private static void DrawArrowHead(
        ID2D1RenderTarget renderTarget,
        ID2D1SolidColorBrush stroke,
        Vector2 tip,
        Vector2 tangentDirection,
        float strokeWidth,
        float maxHeadLength,
        bool filled)
    {
        float dirLength = tangentDirection.Length();
        // A degenerate direction, or a curve too short to allow a one-unit head, draws nothing.
        if (dirLength < 1f || maxHeadLength < 1f) return;
        Vector2 unit = tangentDirection / dirLength;
        Vector2 normal = new(-unit.Y, unit.X);
        // Head length is 4.5 × stroke with a floor of 9, capped by the arc budget: stroke 4 gives
        // 18, and on a 30-long single-headed curve the cap of 17.4 wins.
        float headLength = Math.Min(Math.Max(strokeWidth * 4.5f, 9f), maxHeadLength);
        // Continuing that example gives 17.4 × 0.55 ≈ 9.57 against 4 × 0.75 = 3, so the wings
        // spread 9.57 each side.
        float halfWidth = Math.Max(headLength * .55f, strokeWidth * .75f);
        Vector2 baseCenter = tip - unit * headLength;
        Vector2 left = baseCenter + normal * halfWidth;
        Vector2 right = baseCenter - normal * halfWidth;
        if (filled)
        {
            using ID2D1PathGeometry triangle = renderTarget.Factory.CreatePathGeometry();
            using (ID2D1GeometrySink sink = triangle.Open())
            {
                // A closed tip→left→right triangle is filled with the same brush as the shaft.
                sink.BeginFigure(tip, FigureBegin.Filled);
                sink.AddLine(left);
                sink.AddLine(right);
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }
            renderTarget.FillGeometry(triangle, stroke);
            return;
        }
        // For strokes up to 16 this equals the shaft stroke. For stroke 20 it becomes max(16,
        // halfWidth × 0.32), so a wide shaft gets a head outline of at least 16.
        float headStrokeWidth = Math.Min(strokeWidth, Math.Max(Math.Min(strokeWidth, 16f), halfWidth * .32f));
        // Open V (no closing edge across the base) — two strokes from the wings to the tip.
        ID2D1PathGeometry path = renderTarget.Factory.CreatePathGeometry();
        // try/finally disposes the path even if creating the stroke style or drawing throws.
        try
        {
            using (ID2D1GeometrySink sink = path.Open())
            {
                sink.BeginFigure(left, FigureBegin.Hollow);
                sink.AddLine(tip);
                sink.AddLine(right);
                sink.EndFigure(FigureEnd.Open);
                sink.Close();
            }
            using ID2D1StrokeStyle joinStyle = CreateRoundStrokeStyle(renderTarget.Factory);
            renderTarget.DrawGeometry(path, stroke, headStrokeWidth, joinStyle);
        }
        finally
        {
            path.Dispose();
        }
    }

    /// <summary>
    /// Draws a text box: an effect bitmap when a preset resolves, otherwise an optional background,
    /// then shadow or outline copies, then the text.
    /// </summary>
    private static void DrawText(ID2D1RenderTarget renderTarget, IDWriteFactory dwriteFactory, IDWriteFontCollection? fontCollection, ImagePixelRect crop, TextAnnotation annotation)
    {
        // Empty text draws nothing at all, background included.
        if (string.IsNullOrEmpty(annotation.Text)) return;
        // The effect path ignores padding, background and presentation style.
        if (TextEffectPresets.Resolve(annotation.EffectPresetId) is not null)
        {
            DrawEffectText(renderTarget, crop, annotation);
            return;
        }
        AnnotationRect rect = annotation.Rect.Normalize();
        Rect destination = new((float)(rect.Left - crop.Left), (float)(rect.Top - crop.Top), (float)rect.Width, (float)rect.Height);
        TextPresentationStyle style = annotation.PresentationStyle;
        uint? background = ResolveTextBackground(annotation);
        float padding = TextPadding(annotation);
        if (background is uint backgroundValue)
        {
            using var backing = renderTarget.CreateSolidColorBrush(ToColor4(backgroundValue, annotation.EffectiveOpacityAlpha));
            // Captions default to radius 8 and RoundedSticker to 12. A positive
            // EffectiveCornerRadius overrides these defaults, and the result is clamped to the box
            // size.
            double defaultRadius = style switch { TextPresentationStyle.Caption or TextPresentationStyle.RoundedCaption => 8, TextPresentationStyle.RoundedSticker => 12, _ => 0 };
            double radius = ClampCornerRadius(annotation.EffectiveCornerRadius > 0 ? annotation.EffectiveCornerRadius : defaultRadius, (double)rect.Width, (double)rect.Height);
            if (radius > 0) renderTarget.FillRoundedRectangle(CreateRoundedRectangle(destination, radius), backing);
            else renderTarget.FillRectangle(destination, backing);
        }
        // The text area is inset by the padding, and its size is floored at 1 so a box smaller
        // than twice the padding still yields a valid layout.
        Rect text = new(destination.X + padding, destination.Y + padding, Math.Max(1, destination.Width - padding * 2), Math.Max(1, destination.Height - padding * 2));
        uint foreground = ResolveTextForeground(annotation, background);
        using var brush = renderTarget.CreateSolidColorBrush(ToColor4(foreground, annotation.EffectiveOpacityAlpha));
        using var layout = CreateTextLayout(dwriteFactory, fontCollection, annotation, text.Width, text.Height);
        if (style == TextPresentationStyle.DropShadow)
        {
            // The shadow uses 58% of the annotation's opacity and is offset 3 units right and
            // down, drawn before the main text.
            using var shadow = renderTarget.CreateSolidColorBrush(new Color4(0, 0, 0, .58f * annotation.EffectiveOpacityAlpha / 255f));
            renderTarget.DrawTextLayout(new Vector2(text.X + 3, text.Y + 3), layout, shadow);
        }
        else if (style == TextPresentationStyle.OutlinedSticker)
        {
            using var outline = renderTarget.CreateSolidColorBrush(ToColor4(GetContrastingTextOutline(foreground), annotation.EffectiveOpacityAlpha));
            (float X, float Y)[] offsets = { (-1.5f, 0), (1.5f, 0), (0, -1.5f), (0, 1.5f), (-1.1f, -1.1f), (1.1f, -1.1f), (-1.1f, 1.1f), (1.1f, 1.1f) };
            foreach ((float X, float Y) in offsets) renderTarget.DrawTextLayout(new Vector2(text.X + X, text.Y + Y), layout, outline);
        }
        // The main text is drawn last so it sits above any shadow or outline.
        renderTarget.DrawTextLayout(new Vector2(text.X, text.Y), layout, brush);
    }

    /// <summary>
    /// Padding applies only when there is a background: 6 for Standard and 8 for the other styles,
    /// otherwise 0.
    /// </summary>
    internal static float TextPadding(TextAnnotation annotation) => ResolveTextBackground(annotation) is not null ? (annotation.PresentationStyle == TextPresentationStyle.Standard ? 6 : 8) : 0;

    /// <summary>
    /// Returns a layout that the caller must dispose; the format used to build it is disposed here
    /// once the layout exists.
    /// </summary>
    internal static DWrite.IDWriteTextLayout CreateTextLayout(IDWriteFactory dwriteFactory, IDWriteFontCollection? fontCollection, TextAnnotation annotation, float maxWidth, float maxHeight)
    {
        var style = annotation.PresentationStyle;
        // BoldCaption enlarges the font by 15% (20 becomes 23), and every size is clamped to
        // 5..512.
        float size = (float)Math.Clamp(annotation.FontSizePixels * (style == TextPresentationStyle.BoldCaption ? 1.15 : 1), 5, 512);
        // BoldCaption and RoundedSticker raise the weight to at least 700 and 600, but never lower
        // a heavier requested weight.
        int weight = style switch
        {
            TextPresentationStyle.BoldCaption => Math.Max(700, annotation.FontWeight),
            TextPresentationStyle.RoundedSticker => Math.Max(600, annotation.FontWeight),
            _ => annotation.FontWeight,
        };
        using DWrite.IDWriteTextFormat format = dwriteFactory.CreateTextFormat(
            string.IsNullOrWhiteSpace(annotation.FontFamily) ? "Inter" : annotation.FontFamily,
            fontCollection, ToFontWeight(weight),
            annotation.FontStyle == TextFontStyle.Italic ? DWrite.FontStyle.Italic : DWrite.FontStyle.Normal,
            DWrite.FontStretch.Normal, size, "en-US");
        format.TextAlignment = annotation.Alignment switch
        {
            TextHorizontalAlignment.Center => DWrite.TextAlignment.Center,
            TextHorizontalAlignment.Right => DWrite.TextAlignment.Trailing,
            _ => DWrite.TextAlignment.Leading,
        };
        // Near alignment places the text at the top of the box.
        format.ParagraphAlignment = DWrite.ParagraphAlignment.Near;
        return dwriteFactory.CreateTextLayout(annotation.Text, format, Math.Max(1, maxWidth), Math.Max(1, maxHeight));
    }

    /// <summary>
    /// Renders the text through a preset into a premultiplied BGRA bitmap and draws it scaled back
    /// to document size.
    /// </summary>
    private static unsafe void DrawEffectText(ID2D1RenderTarget renderTarget, ImagePixelRect crop, TextAnnotation annotation)
    {
        AnnotationRect rect = annotation.Rect.Normalize();
        renderTarget.GetDpi(out float dpiX, out _);
        float fontSize = (float)Math.Clamp(annotation.FontSizePixels, 5, 512);
        // maxScale keeps the rendered bitmap within 8192 pixels: font 40 in a 1000×200 box gives
        // 8192 / max(160, 1080) ≈ 7.58.
        float maxScale = 8192f / (float)Math.Max(fontSize * 4, Math.Max(rect.Width, rect.Height) + fontSize * 2);
        // Twice the DPI ratio is used, so 96 DPI gives scale 2 and 144 DPI gives 3, kept between 1
        // and maxScale.
        float scale = Math.Clamp(dpiX / 96f * 2f, 1f, Math.Max(1f, maxScale));
        TextEffectImage? image = TextEffectRenderer.Render(
            annotation.Text, annotation.EffectPresetId, fontSize, (float)rect.Width,
            annotation.Alignment, scale, annotation.EffectParameters,
            annotation.FontFamily, annotation.FontWeight,
            annotation.FontStyle == TextFontStyle.Italic);
        if (image is null) return;
        // The pixel array is pinned so its address stays valid while the bitmap is created from
        // it.
        fixed (byte* pixels = image.Pixels)
        {
            using ID2D1Bitmap bitmap = renderTarget.CreateBitmap(
                new SizeI(image.Width, image.Height), (nint)pixels, (uint)image.RowBytes,
                new BitmapProperties(new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied)));
            // Dividing by image.Scale turns bitmap pixels back into document units, and the image
            // origin shifts the result from the box's top-left.
            Rect destination = new(
                (float)(rect.Left - crop.Left) + image.OriginX,
                (float)(rect.Top - crop.Top) + image.OriginY,
                image.Width / image.Scale,
                image.Height / image.Scale);
            // Annotation opacity is applied as bitmap opacity over the whole source bitmap.
            renderTarget.DrawBitmap(bitmap, destination, annotation.EffectiveOpacityAlpha / 255f,
                BitmapInterpolationMode.Linear, new Rect(0, 0, image.Width, image.Height));
        }
    }

    /// <summary>
    /// An explicit BackgroundBgra wins. Otherwise Caption, RoundedCaption and RoundedSticker get
    /// built-in defaults, and other styles get no background.
    /// </summary>
    private static uint? ResolveTextBackground(TextAnnotation annotation) => annotation.BackgroundBgra ?? annotation.PresentationStyle switch { TextPresentationStyle.Caption => 0xE6FFFFFFu, TextPresentationStyle.RoundedCaption => 0xD9202730u, TextPresentationStyle.RoundedSticker => 0xFFFF5038u, _ => null };

    private static uint ResolveTextForeground(TextAnnotation annotation, uint? background)
    {
        // Only a RoundedSticker whose foreground matches the background in the low 24 bits, with
        // alpha ignored, gets a replacement colour; every other case keeps ForegroundBgra.
        if (annotation.PresentationStyle != TextPresentationStyle.RoundedSticker || background is not uint bg || (annotation.ForegroundBgra & 0x00FFFFFFu) != (bg & 0x00FFFFFFu)) return annotation.ForegroundBgra;
        uint red = (bg >> 16) & 255, green = (bg >> 8) & 255, blue = bg & 255;
        // Rec. 709 luma weights applied to the channel bytes: a 128,128,128 background scores 128,
        // below 145, so uint.MaxValue is chosen, while brighter backgrounds get the first
        // constant.
        double luminance = red * .2126 + green * .7152 + blue * .0722;
        return luminance >= 145 ? 0xFF101820u : uint.MaxValue;
    }

    private static uint GetContrastingTextOutline(uint foregroundBgra)
    {
        uint red = (foregroundBgra >> 16) & 255, green = (foregroundBgra >> 8) & 255, blue = foregroundBgra & 255;
        double luminance = red * .2126 + green * .7152 + blue * .0722;
        // The same 145 threshold picks between two outline constants that differ only in their low
        // 24 bits.
        return luminance >= 145 ? 0xE6000000u : 0xE6FFFFFFu;
    }

    private static void DrawFreehand(ID2D1RenderTarget renderTarget, ImagePixelRect crop, FreehandAnnotation annotation)
    {
        // A stroke needs at least two points; shorter ones draw nothing.
        if (annotation.Points.Count < 2) return;
        float width = (float)Math.Clamp(annotation.StrokeWidth, .5, 256);
        // The smoothed polyline from BuildCatmullRomPolyline replaces the raw points before the
        // path is built.
        IReadOnlyList<AnnotationPoint> points = BuildCatmullRomPolyline(annotation.Points);
        using ID2D1PathGeometry geometry = renderTarget.Factory.CreatePathGeometry();
        using (ID2D1GeometrySink sink = geometry.Open())
        {
            sink.BeginFigure(ToCanvasPoint(points[0], crop), FigureBegin.Hollow);
            for (int i = 1; i < points.Count; i++) sink.AddLine(ToCanvasPoint(points[i], crop));
            sink.EndFigure(FigureEnd.Open);
            sink.Close();
        }
        using ID2D1StrokeStyle style = CreateRoundStrokeStyle(renderTarget.Factory);
        // A normal stroke carries its opacity in the brush colour.
        if (!annotation.Highlighter) { using var stroke = renderTarget.CreateSolidColorBrush(ToColor4(annotation.StrokeBgra, annotation.EffectiveOpacityAlpha)); renderTarget.DrawGeometry(geometry, stroke, width, style); return; }
        // The highlighter brush is forced opaque, so the combined alpha is applied once through a
        // layer and overlapping parts of the stroke do not build up darker.
        using var highlighterStroke = renderTarget.CreateSolidColorBrush(ToColor4(annotation.StrokeBgra | 0xFF000000u, 255));
        // The stroke's own alpha byte times the annotation opacity: byte 128 at full opacity gives
        // about 0.502.
        float alpha = ((annotation.StrokeBgra >> 24) & 255) / 255f * annotation.EffectiveOpacityAlpha / 255f;
        RawRectF bounds = geometry.GetWidenedBounds(width, style);
        using ID2D1Layer layer = renderTarget.CreateLayer(null);
        // Content bounds are the widened stroke bounds plus a one-unit margin on each side,
        // limiting the area the layer covers.
        renderTarget.PushLayer(new LayerParameters { ContentBounds = new Rect(bounds.Left - 1, bounds.Top - 1, bounds.Right - bounds.Left + 2, bounds.Bottom - bounds.Top + 2), GeometricMask = null, MaskAntialiasMode = AntialiasMode.PerPrimitive, MaskTransform = Matrix3x2.Identity, Opacity = alpha, OpacityBrush = null, LayerOptions = LayerOptions.None }, layer);
        // PopLayer runs in finally so the push and pop stay paired even if drawing throws.
        try { renderTarget.DrawGeometry(geometry, highlighterStroke, width, style); } finally { renderTarget.PopLayer(); }
    }

    private static void DrawHighlight(ID2D1RenderTarget renderTarget, ImagePixelRect crop, HighlightAnnotation annotation)
    {
        AnnotationRect rect = annotation.Rect.Normalize();
        Rect destination = new((float)(rect.Left - crop.Left), (float)(rect.Top - crop.Top), (float)rect.Width, (float)rect.Height);
        using var fill = renderTarget.CreateSolidColorBrush(ToColor4(annotation.FillBgra, annotation.EffectiveOpacityAlpha));
        // The corner radius is clamped to the rectangle's size, and a result of 0 falls back to a
        // plain rectangle fill.
        double radius = ClampCornerRadius(annotation.EffectiveCornerRadius, rect.Width, rect.Height);
        if (radius > 0) renderTarget.FillRoundedRectangle(CreateRoundedRectangle(destination, radius), fill);
        else renderTarget.FillRectangle(destination, fill);
    }
}
