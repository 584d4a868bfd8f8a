/*
 * Renders the animated text effects and the video frame for an intro style onto a Skia canvas.
 * DrawUnit draws one text unit. It reads animated values, moves the canvas around the unit's
 * centre, optionally clips for a reveal and opens a group for opacity and blur. It then stacks
 * echo copies, shadow and glow, the fill (plain, gradient or RGB split) and an outline, and can
 * mask the result with a pen stroke for the write effect. The glyph-drawing helpers all go through
 * DrawGlyphs, which shares one paint across glyphs. DrawUnderline strokes a wavy line under the
 * first keyword, and DrawVideoFrame places a handoff bitmap or a placeholder in a rounded rect;
 * each Save or SaveLayer is matched by a Restore on every exit path.
 */
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class IntroStyleRenderer
{
    /// <summary>
    /// inShift and outShift are passed unchanged to every context.Value lookup, so all animated
    /// properties of this unit are read with the same offsets.
    /// </summary>
    private static void DrawUnit(
        RenderContext context,
        TextBlock block,
        TextUnit unit,
        double inShift,
        double outShift)
    {
        var canvas = context.Canvas;
        var layer = context.Layer;
        double V(string name, double fallback) => context.Value(name, fallback, inShift, outShift);

        // Opacity is the animated value times the context's Exit factor; nothing has been saved
        // yet, so an invisible unit can return directly.
        var opacity = V("opacity", 1) * context.Exit;
        if (opacity <= 0.002) return;
        // Without a reveal track the value is 1, which skips the clip below entirely.
        var reveal = layer.HasTrack("reveal")
            ? Math.Clamp(V("reveal", 1), 0, 1)
            : 1;
        if (reveal <= 0.0005) return;

        var height = context.Height;
        var pivot = new SKPoint(unit.Bounds.MidX, unit.Bounds.MidY);
        // Each axis takes the larger of the shared blur and its own value; for example blur 2 and
        // blurX 5 give 5 horizontally and 2 vertically, both scaled by Px.
        var blurX = (float)(Math.Max(V("blur", 0), V("blurX", 0)) * context.Px);
        var blurY = (float)(Math.Max(V("blur", 0), V("blurY", 0)) * context.Px);

        canvas.Save();
        // dx and dy are fractions of the output height (dy 0.1 at height 1080 moves 108 px).
        // Because this translate comes first, the offset is not rotated or scaled by the
        // transforms after it.
        canvas.Translate((float)(V("dx", 0) * height), (float)(V("dy", 0) * height));
        // Rotation, skew and scale happen about the unit's centre: translate to the pivot here and
        // back again after scaling.
        canvas.Translate(pivot.X, pivot.Y);
        canvas.RotateDegrees((float)V("rotate", 0));
        if (Math.Abs(V("skewX", 0)) > 0.0001)
            canvas.Skew((float)V("skewX", 0), 0);
        var scale = V("scale", 1);
        canvas.Scale((float)(scale * V("scaleX", 1)), (float)(scale * V("scaleY", 1)));
        canvas.Translate(-pivot.X, -pivot.Y);
        // The clip is set after the transforms, so the reveal rectangle moves, rotates and scales
        // with the glyphs.
        if (reveal < 0.9995)
            canvas.ClipRect(
                RevealClip(layer.Text("revealFrom"), unit.Bounds, reveal, block.Font.Size),
                SKClipOperation.Intersect,
                false);

        // The returned flag records whether BeginGroup left an extra save that RestoreUnit must
        // pop.
        var grouped = BeginGroup(canvas, opacity, blurX, blurY, SKBlendMode.SrcOver);
        var write = Math.Clamp(V("write", 1), 0, 1);
        var willWrite = write < 0.9995;
        if (willWrite)
        {
            // With almost nothing written there is nothing to show, so the unit is unwound and
            // skipped.
            if (write <= 0.0005)
            {
                RestoreUnit(canvas, grouped);
                return;
            }

            // Text fill and effects must enter the offscreen `write` group as
            // already-opaque content. Otherwise each clipped glyph can show
            // its own alpha boundary while partially drawn.
            canvas.SaveLayer();
        }

        // The fill colour comes from the layer's "color" text, or else from the "text" name.
        var fill = context.Color(layer.Text("color") ?? "text");
        // Painter's order: echoes lie furthest back, then shadow and glow, then the fill, and the
        // outline on top.
        DrawEcho(context, block, unit, V("echo", 0));
        DrawShadowAndGlow(context, block, unit, fill, V("glow", 0));

        // RGB split is an additive fringe around the complete glyph.
        var split = (float)(V("rgbSplit", 0) * context.Px);
        var fillOpacity = Math.Clamp(V("fillOpacity", 1), 0, 1);
        if (split > 0.15f && fillOpacity > 0.002)
            DrawRgbSplit(context, block, unit, fill, split, fillOpacity);
        else if (fillOpacity > 0.002)
        {
            using var fillPaint = CreateFillPaint(
                context,
                block,
                fill,
                fillOpacity,
                V("gradientShift", 0));
            DrawGlyphs(canvas, block, unit, fillPaint, context, true);
        }

        // Outline width is a fraction of the font size (0.05 at size 80 gives a 4 px stroke).
        // Keyword colouring is turned off for the stroke.
        var outline = V("outline", 0);
        if (outline > 0.0005)
        {
            using var stroke = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)(outline * block.Font.Size),
                StrokeJoin = SKStrokeJoin.Round,
                Color = context.Color(layer.Text("outlineColor") ?? layer.Text("color") ?? "text")
            };
            DrawGlyphs(canvas, block, unit, stroke, context, false);
        }
        if (willWrite)
        {
            // The pen lead and advancing tail live only inside this glyph's
            // own mask, while the following glyph remains hidden.
            MaskWithPen(
                canvas,
                block,
                unit,
                write,
                (float)(layer.Number("writeWidth", 0.14) * block.Font.Size));
            canvas.Restore();
        }
        RestoreUnit(canvas, grouped);
    }

    /// <summary>
    /// Restores run in the reverse order of the saves: first the group from BeginGroup if there is
    /// one, then the transform and clip save made at the start of DrawUnit.
    /// </summary>
    private static void RestoreUnit(SKCanvas canvas, bool grouped)
    {
        if (grouped) canvas.Restore();
        canvas.Restore();
    }

    /// <summary>
    /// Draws only when the layer has an underline track or a positive static value, and only under
    /// the first keyword glyph whose word has an entry in Words. That entry is used as a start x
    /// and a width.
    /// </summary>
    private static void DrawUnderline(
        RenderContext context,
        TextBlock block,
        double inShift,
        double outShift)
    {
        var layer = context.Layer;
        if (!layer.HasTrack("underline") && layer.Number("underline", 0) <= 0) return;
        var keyword = block.Glyphs.FirstOrDefault(glyph => glyph.IsKeyword);
        if (keyword is null || !block.Words.TryGetValue(keyword.Word, out var span)) return;
        var reveal = Math.Clamp(context.Value("underline", 0, inShift, outShift), 0, 1);
        var opacity = context.Value("opacity", 1, inShift, outShift) * context.Exit;
        if (reveal <= 0.0005 || opacity <= 0.002) return;
        var scale = block.Faces[0].Size / (56f * context.Px);
        var left = span.Item1 - 6 * scale * context.Px;
        var right = span.Item1 + span.Item2 + 8 * scale * context.Px;
        var y = block.Baselines[keyword.Line] + 22 * scale * context.Px;
        var length = right - left;
        var bend = scale * context.Px;
        using var builder = new SKPathBuilder();
        builder.MoveTo(left, y + 3 * bend);
        // The control points at 30% and 66% of the length, with opposite vertical offsets, bend
        // the line into a slight wave that ends higher than it starts.
        builder.CubicTo(
            left + length * 0.3f, y - 3 * bend,
            left + length * 0.66f, y + 6 * bend,
            right, y - 4 * bend);
        using var path = builder.Detach();
        // The trim keeps the path from 0 to reveal of its length, so the line draws from left to
        // right; when it is fully revealed, no effect is attached.
        using var trim = reveal < 0.9995
            ? SKPathEffect.CreateTrim(0, (float)reveal) : null;
        using var stroke = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeWidth = (float)(layer.Number("underlineWidth", 6) * bend),
            Color = context.Color(layer.Text("underlineColor") ?? "accent", SKColors.White, opacity),
            PathEffect = trim
        };
        context.Canvas.DrawPath(path, stroke);
    }

    /// <summary>
    /// Merges the unit's glyph outlines into one path and strokes the first write fraction of its
    /// length with a round pen at least 1 px wide. The trim follows contour order, so the pen
    /// traces outline by outline.
    /// </summary>
    private static void MaskWithPen(
        SKCanvas canvas,
        TextBlock block,
        TextUnit unit,
        double write,
        float penWidth)
    {
        using var glyphs = new SKPathBuilder();
        foreach (var glyph in unit.Glyphs)
        {
            using var path = block.FontOf(glyph).GetTextPath(
                glyph.Text,
                new SKPoint(glyph.X, block.Baselines[glyph.Line]));
            // Glyphs with no outline, such as spaces, add nothing to the path.
            if (path is not null && !path.IsEmpty)
                glyphs.AddPath(path);
        }

        using var source = glyphs.Detach();
        using var trim = SKPathEffect.CreateTrim(0, (float)write);
        using var pen = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1f, penWidth),
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            PathEffect = trim
        };
        // With DstIn, the content already in the enclosing write layer survives only where the pen
        // stroke has coverage.
        using var clip = new SKPaint { BlendMode = SKBlendMode.DstIn };
        canvas.SaveLayer(clip);
        canvas.DrawPath(source, pen);
        canvas.Restore();
    }

    private static SKRect RevealClip(
        string? from,
        SKRect bounds,
        double reveal,
        float fontSize)
    {
        // The rect is enlarged by a quarter of the font size horizontally and 0.3 of it vertically
        // (10 px and 12 px at size 40). The reveal then grows from the chosen edge.
        var rect = SKRect.Inflate(bounds, fontSize * 0.25f, fontSize * 0.3f);
        var progress = (float)reveal;
        // Matching is case-insensitive, and null or unknown values fall back to "left". For
        // "center" at progress 0.5 with width 200, the rect covers MidX ±50.
        return (from?.ToLowerInvariant() ?? "left") switch
        {
            "right" => new SKRect(
                rect.Right - rect.Width * progress, rect.Top,
                rect.Right, rect.Bottom),
            "bottom" => new SKRect(
                rect.Left, rect.Bottom - rect.Height * progress,
                rect.Right, rect.Bottom),
            "top" => new SKRect(
                rect.Left, rect.Top,
                rect.Right, rect.Top + rect.Height * progress),
            "center" => new SKRect(
                rect.MidX - rect.Width * progress / 2,
                rect.Top,
                rect.MidX + rect.Width * progress / 2,
                rect.Bottom),
            _ => new SKRect(
                rect.Left, rect.Top,
                rect.Left + rect.Width * progress, rect.Bottom)
        };
    }

    private static SKPaint CreateFillPaint(
        RenderContext context,
        TextBlock block,
        SKColor fill,
        double fillOpacity,
        double gradientShift)
    {
        // For a solid fill, the colour's own alpha is scaled, so alpha 255 with fillOpacity 0.5
        // rounds to 128.
        var paint = new SKPaint
        {
            IsAntialias = true,
            Color = fill.WithAlpha((byte)Math.Round(fill.Alpha * fillOpacity))
        };
        if (!string.Equals(
                context.Layer.Text("fill"),
                "gradient",
                StringComparison.OrdinalIgnoreCase))
            return paint;

        var colors = context.Colors("text");
        // A single palette colour is doubled, because the stop positions below divide by
        // colors.Length - 1.
        if (colors.Length == 1) colors = [colors[0], colors[0]];
        var angle = context.Layer.Number("gradientAngle", 0) * Math.PI / 180;
        var direction = new SKPoint((float)Math.Cos(angle), (float)Math.Sin(angle));
        var bounds = block.Bounds;
        // Radius is half the length of the block's bounds measured along the gradient direction;
        // at angle 0 with width 300 it is 150. Using block bounds rather than unit bounds makes
        // every unit sample one continuous gradient.
        var radius = (Math.Abs(direction.X) * bounds.Width +
                      Math.Abs(direction.Y) * bounds.Height) / 2;
        // The gradient shift moves the centre by whole span lengths along the direction. Mirror
        // tiling reflects the colours past either end.
        var shift = (float)gradientShift * radius * 2;
        var center = new SKPoint(
            bounds.MidX + direction.X * shift,
            bounds.MidY + direction.Y * shift);
        // The shader supplies the colours, and the paint's alpha carries fillOpacity.
        paint.Color = SKColors.White.WithAlpha((byte)Math.Round(255 * fillOpacity));
        paint.Shader = SKShader.CreateLinearGradient(
            new SKPoint(center.X - direction.X * radius,
                center.Y - direction.Y * radius),
            new SKPoint(center.X + direction.X * radius,
                center.Y + direction.Y * radius),
            colors,
            Enumerable.Range(0, colors.Length)
                .Select(index => (float)index / (colors.Length - 1)).ToArray(),
            SKShaderTileMode.Mirror);
        return paint;
    }

    private static void DrawGlyphs(
        SKCanvas canvas,
        TextBlock block,
        TextUnit unit,
        SKPaint paint,
        RenderContext context,
        bool keywordColor)
    {
        // The keyword colour is resolved once and only for fill passes (keywordColor true) when
        // the layer names one; otherwise it stays null.
        var keywordFill = keywordColor
            ? context.Layer.Text("keywordColor") is { } name
                ? context.Color(name, paint.Color)
                : (SKColor?)null
            : null;
        var color = paint.Color;
        var shader = paint.Shader;
        foreach (var glyph in unit.Glyphs)
        {
            var faceOpacity = block.Faces[glyph.Face].Opacity;
            // Keyword color and per-face opacity both mutate the shared paint,
            // so the original state is restored after every glyph that needs it.
            var restore = (keywordFill.HasValue && glyph.IsKeyword) ||
                          faceOpacity < 0.999;
            // A keyword glyph drops the shader and uses the keyword colour, scaled by the paint's
            // alpha; paint alpha 128 with an opaque keyword colour gives 128.
            if (keywordFill.HasValue && glyph.IsKeyword)
            {
                var fill = keywordFill.Value;
                paint.Shader = null;
                paint.Color = fill.WithAlpha((byte)Math.Round(fill.Alpha * (color.Alpha / 255.0)));
            }
            if (faceOpacity < 0.999)
                paint.Color = paint.Color.WithAlpha((byte)Math.Round(paint.Color.Alpha * faceOpacity));
            // Each glyph is drawn at its own x on its line's baseline, using its own face's font.
            canvas.DrawText(
                glyph.Text,
                glyph.X,
                block.Baselines[glyph.Line],
                SKTextAlign.Left,
                block.FontOf(glyph),
                paint);
            if (restore)
            {
                paint.Color = color;
                paint.Shader = shader;
            }
        }
    }

    private static void DrawEcho(
        RenderContext context,
        TextBlock block,
        TextUnit unit,
        double echo)
    {
        // The echo count is clamped to 0..24. A negative echo value reverses the offset direction
        // instead of turning echoes off.
        var count = Math.Clamp((int)context.Layer.Number("echoCount", 0), 0, 24);
        if (count == 0 || Math.Abs(echo) < 0.0005) return;
        var colors = context.Colors("accent");
        var dx = (float)(context.Layer.Number("echoDx", 0) * block.Font.Size * echo);
        var dy = (float)(context.Layer.Number("echoDy", 0.12) * block.Font.Size * echo);
        using var paint = new SKPaint { IsAntialias = true };
        // Copy k is offset k times (dx, dy), and the farthest copy is drawn first so nearer copies
        // cover it. With echoDy 0.12, size 50 and echo 1 the step is 6 px, so copy 3 sits 18 px
        // down. Colours cycle through the accent palette.
        for (var layer = count; layer >= 1; layer--)
        {
            paint.Color = colors[(layer - 1) % colors.Length];
            context.Canvas.Save();
            context.Canvas.Translate(dx * layer, dy * layer);
            DrawGlyphs(context.Canvas, block, unit, paint, context, false);
            context.Canvas.Restore();
        }
    }

    private static void DrawShadowAndGlow(
        RenderContext context,
        TextBlock block,
        TextUnit unit,
        SKColor fill,
        double glow)
    {
        var layer = context.Layer;
        var canvas = context.Canvas;
        // The shadow is a blurred copy moved down by shadowDy times the font size, with sigma
        // equal to shadow times Px and a default colour of 45% black.
        var shadow = layer.Number("shadow", 0);
        if (shadow > 0)
        {
            canvas.Save();
            canvas.Translate(0, (float)(layer.Number("shadowDy", 0.08) * block.Font.Size));
            DrawBlurredGlyphs(
                context,
                block,
                unit,
                context.Color(layer.Text("shadowColor") ?? "#000000@0.45", SKColors.Black),
                (float)(shadow * context.Px));
            canvas.Restore();
        }
        // The glow has two passes: a tight one at glowRadius and a wider one at 2.6 times that
        // with 60% alpha. The glow colour falls back to the fill, and each sigma is at least 0.5.
        if (glow <= 0.005) return;
        var radius = (float)(layer.Number("glowRadius", 18) * context.Px);
        var color = context.Color(
            layer.Text("glowColor"),
            fill,
            Math.Clamp(layer.Number("glowOpacity", 0.85) * glow, 0, 1));
        DrawBlurredGlyphs(context, block, unit, color, Math.Max(0.5f, radius));
        DrawBlurredGlyphs(
            context,
            block,
            unit,
            color.WithAlpha((byte)(color.Alpha * 0.6f)),
            Math.Max(0.5f, radius * 2.6f));
    }

    private static void DrawBlurredGlyphs(
        RenderContext context,
        TextBlock block,
        TextUnit unit,
        SKColor color,
        float sigma)
    {
        var canvas = context.Canvas;
        // Glyphs are drawn solid into a layer whose blur filter is applied at Restore, so the unit
        // blurs as one image.
        using var filter = SKImageFilter.CreateBlur(sigma, sigma);
        using var filterPaint = new SKPaint { ImageFilter = filter };
        canvas.SaveLayer(filterPaint);
        using var paint = new SKPaint { IsAntialias = true, Color = color };
        DrawGlyphs(canvas, block, unit, paint, context, false);
        canvas.Restore();
    }

    private static void DrawRgbSplit(
        RenderContext context,
        TextBlock block,
        TextUnit unit,
        SKColor fill,
        float split,
        double fillOpacity)
    {
        var canvas = context.Canvas;
        var angle = context.Layer.Number("rgbAngle", 0) * Math.PI / 180;
        var offset = new SKPoint(
            (float)Math.Cos(angle) * split,
            (float)Math.Sin(angle) * split);
        // The layer alpha applies fill alpha times fillOpacity once to the combined channels. The
        // channels themselves are drawn fully opaque.
        var alpha = (byte)Math.Round(fill.Alpha * fillOpacity);
        using var layerPaint = new SKPaint { Color = SKColors.White.WithAlpha(alpha) };
        canvas.SaveLayer(layerPaint);
        using var paint = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.Plus };
        // Red is shifted back along the angle, green stays in place and blue moves forward. With
        // Plus blending, overlapping areas add up to the fill colour and the edges show
        // single-channel fringes.
        foreach (var (color, sign) in new[]
        {
            (new SKColor(fill.Red, 0, 0, 255), -1f),
            (new SKColor(0, fill.Green, 0, 255), 0f),
            (new SKColor(0, 0, fill.Blue, 255), 1f)
        })
        {
            paint.Color = color;
            canvas.Save();
            canvas.Translate(offset.X * sign, offset.Y * sign);
            DrawGlyphs(canvas, block, unit, paint, context, false);
            canvas.Restore();
        }
        canvas.Restore();
    }

    private static void DrawVideoFrame(RenderContext context)
    {
        var layer = context.Layer;
        var canvas = context.Canvas;
        // The video frame reads all its values with zero shifts.
        var opacity = context.Value("opacity", 1, 0, 0) * context.Exit;
        var scale = (float)context.Value("scale", 1, 0, 0);
        if (opacity <= 0.002 || Math.Abs(scale) < 0.0001f) return;
        // A handoff bitmap counts only when both its dimensions are positive.
        var frame = context.Inputs.Handoff is { Width: > 0, Height: > 0 } handoff
            ? handoff
            : null;
        // Without a usable frame the output aspect is used. w is expressed
        // across the output width.
        var aspect = frame is null
            ? (float)context.Height / context.Width
            : (float)frame.Height / frame.Width;
        // Width is w times the output width; with no frame at 1920x1080, w 0.5 gives 960x540. x is
        // a fraction of the width plus dx in heights, and y and dy are both fractions of the
        // height.
        var width = (float)(context.Value("w", 1, 0, 0) * context.Width);
        var height = width * aspect;
        var center = new SKPoint(
            (float)(context.Value("x", 0.5, 0, 0) * context.Width +
                    context.Value("dx", 0, 0, 0) * context.Height),
            (float)((context.Value("y", 0.5, 0, 0) +
                     context.Value("dy", 0, 0, 0)) * context.Height));
        var rect = new SKRect(
            center.X - width / 2, center.Y - height / 2,
            center.X + width / 2, center.Y + height / 2);
        var radius = (float)(context.Value("radius", 0, 0, 0) * context.Px);
        var blur = (float)(context.Value("blur", 0, 0, 0) * context.Px);
        // The blend mode is parsed from the layer's "blend" text, with SrcOver as the fallback,
        // and is applied through the group together with opacity and blur.
        var grouped = BeginGroup(
            canvas,
            opacity,
            blur,
            blur,
            ParseBlend(layer.Text("blend"), SKBlendMode.SrcOver));
        // Rotation and scale are about the frame's centre and cover the shadow, the image and the
        // border alike.
        canvas.Save();
        canvas.Translate(center.X, center.Y);
        canvas.RotateDegrees((float)context.Value("rotate", 0, 0, 0));
        canvas.Scale(scale);
        canvas.Translate(-center.X, -center.Y);
        using var round = new SKRoundRect(rect, radius, radius);
        var shadow = Math.Clamp(context.Value("shadow", 0, 0, 0), 0, 1);
        // The drop shadow is drawn before the clip, as a black rounded rect of alpha up to 150,
        // blurred by 28 Px and offset 18 Px downward.
        if (shadow > 0.002)
        {
            using var shadowPaint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColors.Black.WithAlpha((byte)Math.Round(150 * shadow)),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 28 * context.Px)
            };
            canvas.Save();
            canvas.Translate(0, 18 * context.Px);
            canvas.DrawRoundRect(round, shadowPaint);
            canvas.Restore();
        }
        canvas.Save();
        // The antialiased rounded clip gives the image rounded corners.
        canvas.ClipRoundRect(round, SKClipOperation.Intersect, true);
        // A supplied frame fills the complete image rect; otherwise a
        // placeholder is drawn.
        if (frame is not null)
        {
            using var image = SKImage.FromBitmap(frame);
            // The bitmap is stretched into rect, whose height already follows the frame's aspect,
            // using Mitchell cubic sampling.
            canvas.DrawImage(image, rect, new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        else
        {
            DrawVideoPlaceholder(canvas, rect);
        }
        canvas.Restore();
        // The border is stroked after the clip is removed so its outer half is not cut off, and it
        // is at least 1 px wide.
        var edge = layer.Text("edgeColor");
        if (edge is not null)
        {
            using var border = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = Math.Max(1f, 1.5f * context.Px),
                Color = context.Color(edge)
            };
            canvas.DrawRoundRect(round, border);
        }
        // This pops the transform save, then the group if BeginGroup left one.
        canvas.Restore();
        if (grouped) canvas.Restore();
    }

    /// <summary>
    /// The placeholder is a dark diagonal gradient with a translucent white play triangle. The
    /// triangle's height is 12% of the shorter side, with its tip 0.55 side right of centre and its
    /// base 0.4 side left.
    /// </summary>
    private static void DrawVideoPlaceholder(SKCanvas canvas, SKRect rect)
    {
        using var paint = new SKPaint { IsAntialias = true, IsDither = true };
        paint.Shader = SKShader.CreateLinearGradient(
            new SKPoint(rect.Left, rect.Top),
            new SKPoint(rect.Right, rect.Bottom),
            [new SKColor(58, 63, 75), new SKColor(30, 33, 41)],
            SKShaderTileMode.Clamp);
        canvas.DrawRect(rect, paint);
        paint.Shader = null;
        paint.Color = SKColors.White.WithAlpha(150);
        var side = Math.Min(rect.Width, rect.Height) * 0.12f;
        using var triangle = new SKPathBuilder();
        triangle.MoveTo(rect.MidX - side * 0.4f, rect.MidY - side / 2);
        triangle.LineTo(rect.MidX + side * 0.55f, rect.MidY);
        triangle.LineTo(rect.MidX - side * 0.4f, rect.MidY + side / 2);
        triangle.Close();
        using var path = triangle.Detach();
        canvas.DrawPath(path, paint);
    }
}
