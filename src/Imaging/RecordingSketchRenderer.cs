/*
 * Draws one timed sketch frame onto a SkiaSharp canvas, in coordinates local to the rect. Draw
 * evaluates the timing phase, builds the strokes, cuts them to the current ink progress and turns
 * each stroke into an outline polygon. FillOutlines fills those outlines through SmoothPath. An
 * optional drop shadow is painted first in its own layer. A chisel style is either multiplied onto
 * the canvas or, when an underlay is given, composited through DrawChiselOverUnderlay. Each path
 * that reaches canvas.Save ends with a matching Restore.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using SkiaSharp;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>Paints one sketch frame over the annotation canvas, positioned by its rect.</summary>
internal static class RecordingSketchRenderer
{
    public static void Draw(SKCanvas canvas, SKRect rect, SketchStyle style,
        long elapsed100Nanoseconds, long duration100Nanoseconds, float pixelScale,
        SketchShadow? shadow = null, Action<SKCanvas>? underlay = null)
    {
        var phase = SketchTiming.Evaluate(style, elapsed100Nanoseconds, duration100Nanoseconds);
        if (!phase.Visible) return;

        bool chisel = style.IsChisel;
        // Divider shapes take their stroke width from the rect height, at least 1 px. Other shapes
        // scale the style width by pixelScale.
        float width = style.Shape == SketchShape.Divider ? MathF.Max(1f, rect.Height) : style.StrokeWidth(pixelScale);
        int seed = style.SeedAt(elapsed100Nanoseconds);
        var strokes = SketchGeometry.Truncate(
            SketchGeometry.Build(style, rect.Width, rect.Height, width, seed), phase.Ink);
        if (strokes.Count == 0) return;

        // Chisel ink is drawn at reduced strength.
        double alpha = (((style.ColorBgra >> 24) & 0xFF) / 255.0) * phase.Opacity * (chisel ? 0.6 : 1.0);
        // Nearly invisible frames are skipped. For example, colour alpha 255, phase opacity 0.5
        // and chisel give 1.0 × 0.5 × 0.6 = 0.3, which is still drawn.
        if (alpha <= 0.002) return;

        // The ink is opaque and built from bits 16–23, 8–15 and 0–7. The alpha computed above is
        // applied later through a layer paint.
        var ink = new SKColor((byte)(style.ColorBgra >> 16), (byte)(style.ColorBgra >> 8), (byte)style.ColorBgra);
        var outlines = new List<(Vector2[] Points, Vector2 Origin)>(strokes.Count);
        foreach (var (stroke, stamped) in strokes)
        {
            Vector2[] outline = SketchGeometry.Outline(stroke, stamped, width, seed, chisel);
            // The origin is kept for outlines too short to fill as a path, which FillOutlines
            // draws as a dot instead.
            outlines.Add((outline, stroke.Points.Length > 0 ? stroke.Points[0] : Vector2.Zero));
        }

        canvas.Save();
        canvas.Translate(rect.Left, rect.Top);
        // Layer bounds reach past the rect far enough to hold the full stroke width.
        float lift = width * 2f + 8f;
        // For example, width 4 gives lift 16, so the layer spans from -16 to rect.Width + 16.
        var liftBounds = new SKRect(-lift, -lift, rect.Width + lift, rect.Height + lift);
        // Chisel strokes never get a shadow.
        if (shadow is { Opacity: > 0.002f } dropShadow && !chisel)
        {
            // The layer alpha is the shadow opacity times the phase opacity, capped at 1. For
            // example, 0.5 × 0.8 gives 0.4, which becomes 102.
            using var layerPaint = new SKPaint { Color = new SKColor(255, 255, 255,
                (byte)Math.Round(Math.Min(1.0, dropShadow.Opacity * phase.Opacity) * 255)) };
            // The layer also has to cover about three sigma of blur spread plus the larger of the
            // two offsets.
            float shadowReach = lift + dropShadow.Sigma * 3f +
                                MathF.Max(MathF.Abs(dropShadow.OffsetX), MathF.Abs(dropShadow.OffsetY));
            canvas.SaveLayer(new SKRect(-shadowReach, -shadowReach,
                    rect.Width + shadowReach, rect.Height + shadowReach), layerPaint);
            // The offset is applied inside the layer, so the Restore below undoes both the
            // translation and the layer. The ink that follows is drawn unshifted.
            canvas.Translate(dropShadow.OffsetX, dropShadow.OffsetY);
            // Sigma at or below 0.3 uses no mask filter, so the shadow is drawn sharp.
            using var blurFilter = dropShadow.Sigma > 0.3f ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, dropShadow.Sigma) : null;
            using var shadowPaint = new SKPaint { IsAntialias = true, Color = SKColors.Black,
                Style = SKPaintStyle.Fill, MaskFilter = blurFilter };
            FillOutlines(canvas, outlines, width, shadowPaint);
            canvas.Restore();
        }

        if (chisel && underlay != null)
        {
            // Over a capture the chisel mark shows the captured pixels, tinted by the ink.
            DrawChiselOverUnderlay(canvas, rect, liftBounds, outlines, width, ink, alpha, underlay);
            canvas.Restore();
            return;
        }
        // A group layer is needed when alpha is not effectively opaque, or when a chisel stroke
        // needs its multiply blend.
        bool needsGroup = alpha < 0.998 || chisel;
        if (needsGroup)
        {
            using var paint = new SKPaint { Color = new SKColor(255, 255, 255, (byte)Math.Round(alpha * 255)) };
            // A chisel stroke's group is multiplied onto what lies beneath it.
            paint.BlendMode = chisel ? SKBlendMode.Multiply : SKBlendMode.SrcOver;
            canvas.SaveLayer(liftBounds, paint);
        }

        var inkPaint = new SKPaint { IsAntialias = true, Color = ink, Style = SKPaintStyle.Fill };
        try
        {
            FillOutlines(canvas, outlines, width, inkPaint);
            // The first Restore composites the group layer and the second one undoes the Save and
            // Translate at the top. Their order matters.
            if (needsGroup) canvas.Restore();
            canvas.Restore();
        }
        finally
        {
            inkPaint.Dispose();
        }
    }

    /// <summary>
    /// Fills the mark white, keeps the capture only inside the mark, then multiplies the ink over it.
    /// </summary>
    private static void DrawChiselOverUnderlay(SKCanvas canvas, SKRect rect, SKRect bounds,
        List<(Vector2[] Points, Vector2 Origin)> outlines, float width, SKColor ink,
        double alpha, Action<SKCanvas> underlay)
    {
        // The outer layer applies the combined alpha once to the whole three-step result.
        using var group = new SKPaint { Color = new SKColor(255, 255, 255, (byte)Math.Round(alpha * 255)) };
        canvas.SaveLayer(bounds, group);

        // 1. The mark's silhouette in white.
        using (var erase = new SKPaint { IsAntialias = true, Color = SKColors.White, Style = SKPaintStyle.Fill })
            FillOutlines(canvas, outlines, width, erase);

        // 2. The capture, clipped to that silhouette.
        using (var onInk = new SKPaint { BlendMode = SKBlendMode.SrcIn })
        {
            canvas.SaveLayer(bounds, onInk);
            // This undoes the rect translation so the underlay paints in the canvas's coordinates
            // from before Draw moved the origin.
            canvas.Translate(-rect.Left, -rect.Top);
            underlay(canvas);
            canvas.Restore();
        }

        // 3. The ink multiplied over the clipped capture.
        using (var inkOnly = new SKPaint { IsAntialias = true, Color = ink, Style = SKPaintStyle.Fill, BlendMode = SKBlendMode.Multiply })
        {
            FillOutlines(canvas, outlines, width, inkOnly);
        }

        canvas.Restore();
    }

    private static void FillOutlines(SKCanvas canvas, List<(Vector2[] Points, Vector2 Origin)> outlines,
        float width, SKPaint paint)
    {
        foreach (var (points, origin) in outlines)
        {
            // An outline with fewer than three points becomes a dot whose diameter is the stroke
            // width.
            if (points.Length < 3) { canvas.DrawCircle(origin.X, origin.Y, width * 0.5f, paint); continue; }
            using var path = SmoothPath(points);
            canvas.DrawPath(path, paint);
        }
    }

    // Closed Catmull-Rom through the outline points.
    private static SKPath SmoothPath(Vector2[] points)
    {
        using var builder = new SKPathBuilder { FillType = SKPathFillType.Winding };
        int n = points.Length;
        builder.MoveTo(points[0].X, points[0].Y);
        for (int i = 0; i < n; i++)
        {
            // Indices wrap modulo n, so the last segments run back to the first point and close
            // the curve.
            Vector2 p0 = points[(i - 1 + n) % n], p1 = points[i], p2 = points[(i + 1) % n], p3 = points[(i + 2) % n];
            // These are Catmull-Rom tangents, (p2 − p0)/2, divided by 3 to give cubic Bézier
            // control points.
            Vector2 c1 = p1 + (p2 - p0) / 6f, c2 = p2 - (p3 - p1) / 6f;
            builder.CubicTo(c1.X, c1.Y, c2.X, c2.Y, p2.X, p2.Y);
        }
        builder.Close();
        // Detach hands the finished path to the caller, who disposes it. The builder itself is
        // disposed by its using declaration.
        return builder.Detach();
    }
}
