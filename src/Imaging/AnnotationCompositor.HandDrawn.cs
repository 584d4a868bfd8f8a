/*
 * Draws annotations in a sketchy, hand-drawn style onto a Direct2D render target, using
 * coordinates relative to the crop's top-left corner. Each shape drawer builds a polyline (an
 * ellipse ring, a Bézier arrow shaft, a smoothed freehand path or a highlight centerline) and
 * perturbs it with an InkNoise seeded from the annotation Id, so a given annotation wobbles the
 * same way on every render. DrawInk turns a path into a filled, tapered pen outline, MarkerRibbon
 * builds a flat band with slanted ends, and FillPolygon fills closed outlines. Translucent ink
 * goes through WithInk or WithOpacityLayer, which draw opaque inside a layer and apply alpha once.
 * CumulativeLengths supplies the arc lengths that most of the sampling helpers rely on.
 */
using System.Drawing;
using System.Numerics;
using GaldaVio.Core;
using InkNoise = GaldaVio.Core.SketchGeometry.InkNoise;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    /// <summary>
    /// Builds an evenly sampled ellipse ring and draws it as an optional wobbled fill plus an
    /// overshooting sketch outline.
    /// </summary>
    private static void DrawHandDrawnEllipse(ID2D1RenderTarget renderTarget, ImagePixelRect crop, EllipseAnnotation annotation)
    {
        var rect = annotation.Rect.Normalize();
        // The center is shifted by the crop origin so the ring is in cropped-canvas coordinates.
        var center = new Vector2(
            (float)(rect.Left - crop.Left + rect.Width / 2d),
            (float)(rect.Top - crop.Top + rect.Height / 2d));
        // Radii are floored at 0.5 so a zero-width or zero-height rectangle still gives a ring
        // with distinct points.
        var radiusX = (float)Math.Max(0.5, rect.Width / 2d);
        var radiusY = (float)Math.Max(0.5, rect.Height / 2d);
        var width = HandStrokeWidth(annotation.StrokeWidth);
        var noise = new InkNoise(annotation.Id);
        var amplitude = WobbleAmplitude(radiusX * 2f, radiusY * 2f, width);
        // About one vertex per 3 px of approximate perimeter π(rx+ry), clamped to 48..720; for rx
        // = ry = 50 that is π·100/3 ≈ 104 vertices.
        var segments = Math.Clamp((int)(MathF.PI * (radiusX + radiusY) / 3f), 48, 720);
        var ring = new Vector2[segments];
        // The start angle is -0.62π shifted by 0.18π·noise.Unit(3), so the point where the sketch
        // loop starts and overlaps itself varies per annotation.
        var phase = -MathF.PI * (0.62f + 0.18f * noise.Unit(3));
        for (var i = 0; i < segments; i++)
        {
            var angle = phase + MathF.PI * 2f * i / segments;
            ring[i] = center + new Vector2(MathF.Cos(angle) * radiusX, MathF.Sin(angle) * radiusY);
        }
        // The fill uses WobbledLoop at half the stroke amplitude, with no overshoot, and is drawn
        // before the outline so the ink sits on top.
        if (annotation.Filled)
        {
            using var fill = renderTarget.CreateSolidColorBrush(ToColor4(annotation.FillBgra, annotation.EffectiveOpacityAlpha));
            FillPolygon(renderTarget, fill, WobbledLoop(ring, noise, amplitude * 0.5f));
        }
        // The outline tapers in over 1.5 pen widths and out over 3, so the overlapping tail thins
        // like a lifted pen.
        var loop = SketchLoop(ring, noise, amplitude, width);
        WithInk(renderTarget, annotation.StrokeBgra, annotation.EffectiveOpacityAlpha, ink => DrawInk(renderTarget, ink, loop, width, noise, 1.5f, 3f));
    }

    /// <summary>
    /// Redraws an arrow as a wobbling hand stroke along its cubic Bézier, with the
    /// head apex at the endpoint (and at the start for double-headed styles).
    /// </summary>
    private static void DrawHandDrawnArrow(ID2D1RenderTarget renderTarget, ImagePixelRect crop, ArrowAnnotation annotation)
    {
        var start = ToCanvasPoint(annotation.Start, crop);
        var control1 = ToCanvasPoint(annotation.ResolveControl1(), crop);
        var control2 = ToCanvasPoint(annotation.ResolveControl2(), crop);
        var end = ToCanvasPoint(annotation.End, crop);
        var width = HandStrokeWidth(annotation.StrokeWidth);
        var noise = new InkNoise(annotation.Id);
        var length = Vector2.Distance(start, end);
        // Arrows under 2 px between start and end are not drawn.
        if (length < 2f) return;
        // The wobble is capped at 1.2% of the length plus 0.5 so short arrows stay straight;
        // length 100 and pen 4 give WobbleAmplitude = 0.35 + 0.2 = 0.55, under the cap of 1.7.
        var amplitude = MathF.Min(WobbleAmplitude(length, length * 0.3f, width), length * 0.012f + 0.5f);

        // The shaft follows the cubic Bézier through its Bernstein weights;
        // sin(pi t) keeps the wobble zero at both ends.
        var segments = Math.Clamp((int)(length / 3f), 16, 400);
        // segments + 1 samples include both t = 0 and t = 1, so the shaft ends exactly at start
        // and end.
        var shaft = new Vector2[segments + 1];
        for (var index = 0; index <= segments; index++)
        {
            var t = (float)index / segments;
            var u = 1 - t;
            var point = u * u * u * start
                + 3 * u * u * t * control1 + 3 * u * t * t * control2 + t * t * t * end;
            // The derivative of the cubic gives the curve direction; its perpendicular is the
            // direction the sway pushes each sample.
            var tangent = Perpendicular(3 * u * u * (control1 - start)
                + 6 * u * t * (control2 - control1) + 3 * t * t * (end - control2));
            var sway = noise.Smooth(t * 2.2f, 0) * amplitude * MathF.Sin(MathF.PI * t);
            shaft[index] = point + tangent * sway;
        }

        // Double and DoubleHollow get a head at both ends; Sharp and Double get solid heads, and
        // every other style gets hollow ones.
        var doubleHeaded = annotation.PresentationStyle is ArrowPresentationStyle.Double
            or ArrowPresentationStyle.DoubleHollow;
        var filled = annotation.PresentationStyle is ArrowPresentationStyle.Sharp
            or ArrowPresentationStyle.Double;
        // The head is 5 pen widths long but at least 16 px, capped at half the length (0.38 with
        // two heads so they cannot meet); pen 4 on a 100 px arrow gives min(20, 50) = 20.
        var headLength = MathF.Min(
            MathF.Max(width * 5f, 16f),
            length * (doubleHeaded ? 0.38f : 0.5f));

        WithInk(renderTarget, annotation.StrokeBgra, annotation.EffectiveOpacityAlpha, ink =>
        {
            // Tapers are dropped where a head covers the shaft end; the single-headed start keeps
            // a 1.5-width taper in.
            DrawInk(renderTarget, ink, shaft, width, noise, doubleHeaded ? 0f : 1.5f, 0f);
            // The head direction comes from a shaft point behind the tip rather than from the
            // chord, so heads line up with a curved shaft's end; salts 0 and 1 give the two heads
            // different jitter.
            DrawHandArrowHead(renderTarget, ink, end, end - SampleBack(shaft, headLength, fromEnd: true),
                width, headLength, filled, noise, 0);
            if (doubleHeaded)
                DrawHandArrowHead(renderTarget, ink, start, start - SampleBack(shaft, headLength, fromEnd: false),
                    width, headLength, filled, noise, 1);
        });
    }

    /// <summary>An arrow head: two jittered sides, filled with a notched base or drawn as two bowed strokes.</summary>
    private static void DrawHandArrowHead(
        ID2D1RenderTarget renderTarget, ID2D1SolidColorBrush stroke,
        Vector2 tip, Vector2 direction, float width, float headLength,
        bool filled, InkNoise noise, int salt)
    {
        // A near-zero direction would make Normalize produce NaN, so no head is drawn.
        if (direction.LengthSquared() < 0.01f) return;
        direction = Vector2.Normalize(direction);
        // The barb half-angle is 0.47 rad plus 0.04 times noise; each barb is the reversed
        // direction rotated by that angle with its own small jitter, scaled to 0.96..1.04 of
        // headLength when Unit lies in 0..1.
        var offset = 0.47f + 0.04f * noise.Unit(40 + salt);
        var left = Rotate(-direction, offset + 0.025f * noise.Signed(41 + salt)) * headLength * (0.96f + 0.08f * noise.Unit(42 + salt));
        var right = Rotate(-direction, -offset + 0.025f * noise.Signed(43 + salt)) * headLength * (0.96f + 0.08f * noise.Unit(44 + salt));
        if (filled)
        {
            // Jitter well under half the pen so the solid base can never invert.
            var quiver = width * 0.1f;
            // Four points: an apex pushed 0.4 pen widths past the tip, the two barbs, and a notch
            // 0.62 headLength back along the shaft that gives the base its inward dent.
            FillPolygon(renderTarget, stroke, [
                tip + direction * width * 0.4f,
                tip + left + noise.Jitter(45 + salt, quiver),
                tip - direction * headLength * 0.62f,
                tip + right + noise.Jitter(46 + salt, quiver)]);
        }
        else
        {
            // Hollow heads are two tapered strokes from each barb to the tip; salts 47 and 49 keep
            // their bows independent.
            DrawInk(renderTarget, stroke, BowedLine(tip + left, tip, noise, 47 + salt, width * 0.12f), width, noise, 1f, 0f);
            DrawInk(renderTarget, stroke, BowedLine(tip + right, tip, noise, 49 + salt, width * 0.12f), width, noise, 1f, 0f);
        }
    }

    /// <summary>
    /// Smooths the freehand points, moves them to canvas space, then draws either tapered pen ink
    /// or a translucent marker ribbon.
    /// </summary>
    private static void DrawHandDrawnFreehand(ID2D1RenderTarget renderTarget, ImagePixelRect crop, FreehandAnnotation annotation)
    {
        var smoothed = BuildCatmullRomPolyline(annotation.Points);
        var points = new Vector2[smoothed.Count];
        for (var index = 0; index < points.Length; index++)
            points[index] = ToCanvasPoint(smoothed[index], crop);
        // The marker uses the raw stroke width clamped to 0.5..256, not the widened, capped
        // hand-pen width.
        var width = (float)Math.Clamp(annotation.StrokeWidth, 0.5, 256);
        var noise = new InkNoise(annotation.Id);
        // A two-point stroke has no interior samples, so it is densified (resampled for the
        // marker, bowed for the pen); strokes under 1 px are left as they are.
        if (points.Length == 2)
        {
            var distance = Vector2.Distance(points[0], points[1]);
            if (distance >= 1f)
                points = annotation.Highlighter
                    ? Resample(points, 6f)
                    : BowedLine(points[0], points[1], noise, 0, WobbleAmplitude(distance, distance * 0.3f, HandStrokeWidth(annotation.StrokeWidth)));
        }
        if (!annotation.Highlighter)
        {
            var penWidth = HandStrokeWidth(annotation.StrokeWidth);
            WithInk(renderTarget, annotation.StrokeBgra, annotation.EffectiveOpacityAlpha,
                ink => DrawInk(renderTarget, ink, points, penWidth, noise, 1.5f, 2.5f));
            return;
        }
        // The marker's alpha comes from the color's top byte, the brush is forced opaque, and the
        // layer applies alpha × opacity once; 0x80 at full opacity gives 128/255 ≈ 0.5.
        var alpha = (byte)((annotation.StrokeBgra >> 24) & 0xff);
        using var marker = renderTarget.CreateSolidColorBrush(ToColor4(annotation.StrokeBgra | 0xff000000, 255));
        var ribbon = MarkerRibbon(points, width, noise);
        WithOpacityLayer(renderTarget, alpha / 255f * annotation.EffectiveOpacityAlpha / 255f, ribbon, () => FillPolygon(renderTarget, marker, ribbon));
    }

    /// <summary>
    /// A highlight is one marker ribbon as tall as the rectangle, laid along a horizontal
    /// centerline.
    /// </summary>
    private static void DrawHandDrawnHighlight(ID2D1RenderTarget renderTarget, ImagePixelRect crop, HighlightAnnotation annotation)
    {
        var rect = annotation.Rect.Normalize();
        var left = (float)(rect.Left - crop.Left);
        var top = (float)(rect.Top - crop.Top);
        var height = (float)rect.Height;
        var noise = new InkNoise(annotation.Id);
        var center = top + height / 2f;
        // The right end drifts vertically by 4% of the height times noise.Signed(5), so the band
        // tilts slightly.
        var centerline = new[] { new Vector2(left, center), new Vector2(left + (float)rect.Width, center + height * 0.04f * noise.Signed(5)) };
        using var fill = renderTarget.CreateSolidColorBrush(ToColor4(annotation.FillBgra, annotation.EffectiveOpacityAlpha));
        // Resampling every 6 px gives MarkerRibbon enough vertices for its edge wobble.
        FillPolygon(renderTarget, fill, MarkerRibbon(Resample(centerline, 6f), height, noise));
    }

    /// <summary>
    /// Widens the pen by 8% and clamps it to 1..147; a width of 10 becomes 10.8.
    /// </summary>
    private static float HandStrokeWidth(double strokeWidth)
    {
        // Pen widths are editable up to 256 px; hand-drawn ink keeps its own
        // (already widened) cap so the wobble stays legible.
        return (float)Math.Clamp(strokeWidth * 1.08, 1.0, 147.0);
    }

    /// <summary>
    /// The base wobble is 0.6% of the smaller dimension clamped to 0.35..2.2, plus 5% of the pen;
    /// 200×100 with pen 4 gives 0.6 + 0.2 = 0.8.
    /// </summary>
    private static float WobbleAmplitude(float width, float height, float strokeWidth)
        => Math.Clamp(Math.Min(width, height) * 0.006f, 0.35f, 2.2f) + strokeWidth * 0.05f;

    /// <summary>
    /// Composites ink authored in logical alpha at the annotation's opacity. Self-overlapping
    /// ribbon geometry would otherwise shade its own seams, so each ink first shades into an
    /// opaque layer and gets one uniform alpha pass.
    /// </summary>
    private static void WithInk(ID2D1RenderTarget renderTarget, uint bgra, byte opacityAlpha, Action<ID2D1SolidColorBrush> draw)
    {
        var target = ToColor4(bgra, opacityAlpha);
        // Fully transparent ink is skipped; fully opaque ink draws straight with no layer.
        if (target.A <= 0.001f) return;
        if (target.A >= 0.999f)
        {
            using var brush = renderTarget.CreateSolidColorBrush(target);
            draw(brush);
            return;
        }
        // Inside the layer the brush is opaque, so overlapping ink does not double up; the layer's
        // Opacity applies the real alpha once when it is popped.
        using var brush2 = renderTarget.CreateSolidColorBrush(new Color4(target.R, target.G, target.B, 1f));
        using var inkLayer = renderTarget.CreateLayer(null);
        // The very large content bounds mean the layer never clips the ink.
        renderTarget.PushLayer(new LayerParameters
        {
            ContentBounds = new Rect(-4194304f, -4194304f, 8388608f, 8388608f),
            MaskAntialiasMode = AntialiasMode.PerPrimitive,
            MaskTransform = Matrix3x2.Identity,
            Opacity = target.A,
            LayerOptions = LayerOptions.None
        }, inkLayer);
        // PopLayer in finally keeps pushes and pops balanced even if drawing throws.
        try { draw(brush2); }
        finally { renderTarget.PopLayer(); }
    }

    /// <summary>
    /// Turns a centerline into one closed, filled outline: a left edge, a round cap, the right edge
    /// in reverse and a round cap, with width shaped by the taper and noise swell.
    /// </summary>
    private static void DrawInk(ID2D1RenderTarget renderTarget, ID2D1Brush brush, IReadOnlyList<Vector2> path,
        float width, InkNoise noise, float taperIn, float taperOut)
    {
        if (path.Count < 2) return;
        var lengths = CumulativeLengths(path);
        var total = lengths[^1];
        // Paths shorter than half a pixel are not drawn.
        if (total < 0.5f) return;
        // Each taper is limited to 30% of the path, so short strokes keep a full-width middle.
        var taperInLength = Math.Min(width * taperIn, total * 0.30f);
        var taperOutLength = Math.Min(width * taperOut, total * 0.30f);
        var left = new Vector2[path.Count];
        var right = new Vector2[path.Count];
        for (var index = 0; index < path.Count; index++)
        {
            var distance = lengths[index];
            var leadTaper = taperInLength <= 0 ? 1f : SmoothStep(Math.Min(1f, distance / taperInLength));
            var trailTaper = taperOutLength <= 0 ? 1f : SmoothStep(Math.Min(1f, (total - distance) / taperOutLength));
            var taper = Math.Min(leadTaper, trailTaper);
            var swell = 1f + 0.05f * noise.Smooth(distance / total * 1.6f, 7);
            // At the very end (taper 0) the radius is a quarter of the pen, times swell, so ends
            // narrow to half width rather than to a point; the 0.35 floor keeps thin pens visible.
            var radius = Math.Max(0.35f, width * 0.5f * swell * (0.5f + 0.5f * taper));
            // The normal spans two samples on each side, which smooths the edges against
            // per-vertex jitter; the indexes clamp at the path ends.
            var before = path[Math.Max(0, index - 2)];
            var after = path[Math.Min(path.Count - 1, index + 2)];
            var normal = Perpendicular(after - before);
            left[index] = path[index] + normal * radius;
            right[index] = path[index] - normal * radius;
        }
        // Reversing the right edge lets the outline run up one side and back down the other as one
        // figure.
        Array.Reverse(right);
        using var geometry = renderTarget.Factory.CreatePathGeometry();
        using (var sink = geometry.Open())
        {
            // Winding fill keeps tight bends filled where the outline crosses itself.
            sink.SetFillMode(Vortice.Direct2D1.FillMode.Winding);
            sink.BeginFigure(left[0], FigureBegin.Filled);
            AddSmoothRun(sink, left);
            AddCap(sink, left[^1], right[0]);
            AddSmoothRun(sink, right);
            AddCap(sink, right[^1], left[0]);
            sink.EndFigure(FigureEnd.Closed);
            sink.Close();
        }
        renderTarget.FillGeometry(geometry, brush);
    }

    /// <summary>
    /// Adds a curve through every point, starting from the sink's current point, which must be
    /// points[0]; each span uses Catmull-Rom tangents converted to cubic Bézier control points at
    /// one sixth of the neighbor difference, with end neighbors repeated.
    /// </summary>
    private static void AddSmoothRun(ID2D1GeometrySink sink, Vector2[] points)
    {
        for (var index = 0; index < points.Length - 1; index++)
        {
            var p0 = points[Math.Max(0, index - 1)];
            var p1 = points[index];
            var p2 = points[index + 1];
            var p3 = points[Math.Min(points.Length - 1, index + 2)];
            sink.AddBezier(new BezierSegment
            {
                Point1 = p1 + (p2 - p0) / 6,
                Point2 = p2 - (p3 - p1) / 6,
                Point3 = p2
            });
        }
    }

    /// <summary>A round pen end: no polygon corners showing on the outline.</summary>
    private static void AddCap(ID2D1GeometrySink sink, Vector2 from, Vector2 to)
    {
        // The arc's radius is half the gap, so it spans a half circle between the two edges; gaps
        // under 0.4 px just get a straight line.
        var radius = Vector2.Distance(from, to) / 2;
        if (radius < 0.4f) { sink.AddLine(to); return; }
        sink.AddArc(new ArcSegment
        {
            Point = to,
            Size = new Vortice.Mathematics.Size(radius, radius),
            RotationAngle = 0,
            SweepDirection = SweepDirection.CounterClockwise,
            ArcSize = ArcSize.Small
        });
    }

    /// <summary>
    /// Loose rendition of a closed shape: the stroke runs a short gap past its start
    /// and drifts outward along the way, so both ends overlap like a hand-drawn loop.
    /// </summary>
    private static Vector2[] SketchLoop(IReadOnlyList<Vector2> perimeter, InkNoise noise, float amplitude, float strokeWidth)
    {
        // closed: true adds the closing edge, so the last entry is the whole perimeter.
        var lengths = CumulativeLengths(perimeter, closed: true);
        var shape = lengths[^1];
        // The overshoot is 5–9% of the perimeter when Unit lies in 0..1, capped at 8 pen widths +
        // 28; a 314 px circle with Unit 0.5 and pen 4 gives min(22, 60) ≈ 22 px.
        var gap = Math.Min(shape * (0.05f + 0.04f * noise.Unit(21)), strokeWidth * 8 + 28);
        var center = Centroid(perimeter);
        // The outward drift goes linearly from -surplus/2 at the start to +surplus/2 at the end,
        // so the overlapping tail runs outside the head instead of on top of it.
        var surplus = Math.Clamp(strokeWidth * 1.1f, 1.5f, 9f);
        const float pathSpacing = 3;
        // One sample per 3 px over perimeter plus gap, at least 16; the modulo below wraps the
        // overshoot back onto the start of the shape.
        var segments = Math.Max(16, (int)((shape + gap) / pathSpacing));
        var points = new Vector2[segments + 1];
        for (var index = 0; index <= segments; index++)
        {
            var traveled = (shape + gap) * index / segments;
            var (point, tangent) = SampleClosed(perimeter, lengths, traveled % shape);
            var normal = OutwardNormal(tangent, point, center);
            var u = traveled / (shape + gap);
            var local = surplus * (u - 0.5f);
            points[index] = point + normal * (local + noise.Smooth(traveled / Math.Max(1, shape) * 2.7f, 13) * amplitude);
        }
        return points;
    }

    /// <summary>
    /// Gives the fill a wobbly outline with no overshoot or drift; its last sample stops short of
    /// the start because FillPolygon closes the figure.
    /// </summary>
    private static Vector2[] WobbledLoop(IReadOnlyList<Vector2> perimeter, InkNoise noise, float amplitude)
    {
        var lengths = CumulativeLengths(perimeter, closed: true);
        var shape = lengths[^1];
        var center = Centroid(perimeter);
        const float pathSpacing = 4;
        var segments = Math.Max(16, (int)(shape / pathSpacing));
        var points = new Vector2[segments];
        for (var index = 0; index < segments; index++)
        {
            var traveled = shape * index / segments;
            var (point, tangent) = SampleClosed(perimeter, lengths, traveled);
            var normal = OutwardNormal(tangent, point, center);
            // Noise channel 13 at the same frequency as SketchLoop, so the fill edge follows the
            // outline's wobble at the amplitude the caller passes.
            points[index] = point + normal * (noise.Smooth(traveled / shape * 2.7f, 13) * amplitude);
        }
        return points;
    }

    /// <summary>A gently bowed stroke of its own between two points (arrow head sides, two-point strokes).</summary>
    private static Vector2[] BowedLine(Vector2 from, Vector2 to, InkNoise noise, int salt, float amplitude)
    {
        // About one vertex per 3 px, clamped to 4..400.
        var segments = Math.Clamp((int)(Vector2.Distance(from, to) / 3f), 4, 400);
        var normal = Perpendicular(to - from);
        // The bow is a single signed offset, shaped by sin(πt) below so both endpoints stay exact,
        // with a smaller smooth noise layered on top.
        var bow = amplitude * 0.6f * noise.Signed(60 + salt);
        var line = new Vector2[segments + 1];
        for (var index = 0; index <= segments; index++)
        {
            var t = (float)index / segments;
            var envelope = MathF.Sin(MathF.PI * t);
            line[index] = Vector2.Lerp(from, to, t)
                + normal * (bow * envelope + noise.Smooth(t * 1.5f, 70 + salt) * amplitude * 0.25f * envelope);
        }
        return line;
    }

    /// <summary>
    /// Flat-topped translucent ribbon: left and right edges wobble independently
    /// by sub pixels, and both ends are cut at a slant like a chisel tip.
    /// </summary>
    private static Vector2[] MarkerRibbon(IReadOnlyList<Vector2> path, float width, InkNoise noise)
    {
        // point holds the vertex count, not a position.
        var point = path.Count;
        var leftEdge = new Vector2[point];
        var rightEdge = new Vector2[point];
        var lengths = CumulativeLengths(path);
        var total = Math.Max(1f, lengths[^1]);
        for (var index = 0; index < point; index++)
        {
            var previous = path[Math.Max(0, index - 1)];
            var next = path[Math.Min(point - 1, index + 1)];
            var normal = Perpendicular(next - previous);
            var half = lengths[index] / total;
            var radius = width * 0.5f;
            // The two edges use separate noise channels (80 and 81), so the band's width varies by
            // up to ±2.5% of its half width.
            leftEdge[index] = path[index] + normal * radius * (1 + 0.025f * noise.Smooth(half * 5, 80));
            rightEdge[index] = path[index] - normal * radius * (1 + 0.025f * noise.Smooth(half * 5, 81));
        }
        // A tiny x nudge keeps Normalize away from a zero vector when the last two points
        // coincide; a single point uses UnitX.
        var endDirection = point > 1 ? Vector2.Normalize(path[^1] - path[^2] + new Vector2(0.0001f, 0)) : Vector2.UnitX;
        var startDirection = point > 1 ? Vector2.Normalize(path[1] - path[0] + new Vector2(0.0001f, 0)) : Vector2.UnitX;
        // Each end moves the left corner outward along the path and the right corner inward by
        // 0.22 widths, which slants both end cuts.
        var squareness = width * 0.22f;
        leftEdge[0] -= startDirection * squareness;
        rightEdge[0] += startDirection * squareness;
        leftEdge[^1] += endDirection * squareness;
        rightEdge[^1] -= endDirection * squareness;
        // Left edge forward, then right edge backward, makes one closed outline for FillPolygon.
        var ribbon = new Vector2[point * 2];
        for (var index = 0; index < point; index++)
        {
            ribbon[index] = leftEdge[index];
            ribbon[point * 2 - 1 - index] = rightEdge[index];
        }
        return ribbon;
    }

    private static void FillPolygon(ID2D1RenderTarget renderTarget, ID2D1Brush brush, IReadOnlyList<Vector2> points)
    {
        // Fewer than three points enclose no area.
        if (points.Count < 3) return;
        using var geometry = renderTarget.Factory.CreatePathGeometry();
        using (var sink = geometry.Open())
        {
            sink.SetFillMode(Vortice.Direct2D1.FillMode.Winding);
            sink.BeginFigure(points[0], FigureBegin.Filled);
            for (var index = 1; index < points.Count; index++) sink.AddLine(points[index]);
            sink.EndFigure(FigureEnd.Closed);
            sink.Close();
        }
        renderTarget.FillGeometry(geometry, brush);
    }

    /// <summary>
    /// Draws at a uniform opacity inside a layer bounded by the given points,
    /// padded by two pixels on every side.
    /// </summary>
    private static void WithOpacityLayer(ID2D1RenderTarget renderTarget, float opacity, IReadOnlyList<Vector2> extent, Action draw)
    {
        // The bounding box of the extent, padded by 2 px below, becomes the layer bounds so
        // antialiased edges are not clipped.
        var minimum = new Vector2(float.MaxValue);
        var maximum = new Vector2(float.MinValue);
        foreach (var point in extent)
        {
            minimum = Vector2.Min(minimum, point);
            maximum = Vector2.Max(maximum, point);
        }
        using var inkLayer = renderTarget.CreateLayer(null);
        renderTarget.PushLayer(new LayerParameters
        {
            ContentBounds = new Rect(minimum.X - 2, minimum.Y - 2, maximum.X - minimum.X + 4, maximum.Y - minimum.Y + 4),
            MaskAntialiasMode = AntialiasMode.PerPrimitive,
            MaskTransform = Matrix3x2.Identity,
            Opacity = opacity,
            LayerOptions = LayerOptions.None
        }, inkLayer);
        try { draw(); }
        finally { renderTarget.PopLayer(); }
    }

    /// <summary>
    /// Builds a clockwise outline (in y-down coordinates) with vertices about every 4 px on edges
    /// and about every 3 px on corner arcs.
    /// </summary>
    private static Vector2[] RoundedRectanglePerimeter(RectangleF rect, float radius)
    {
        // The radius is capped at half the shorter side so opposite corners cannot overlap.
        radius = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2f);
        var points = new List<Vector2>();

        void Edge(Vector2 from, Vector2 to)
        {
            var steps = Math.Max(1, (int)(Vector2.Distance(from, to) / 4));
            // The edge's end point is left out, so the corner that follows supplies it without a
            // duplicate vertex.
            for (var step = 0; step < steps; step++) points.Add(Vector2.Lerp(from, to, (float)step / steps));
        }
        void Corner(Vector2 center, float startAngle)
        {
            // Radii under half a pixel add no arc points, so corners come out square.
            if (radius < 0.5f) return;
            var steps = Math.Max(4, (int)(radius * MathF.PI / 2 / 3));
            for (var step = 0; step < steps; step++)
            {
                var angle = startAngle + MathF.PI / 2 * step / steps;
                points.Add(center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius);
            }
        }

        Edge(new Vector2(rect.Left + radius, rect.Top), new Vector2(rect.Right - radius, rect.Top));
        Corner(new Vector2(rect.Right - radius, rect.Top + radius), -MathF.PI / 2);
        Edge(new Vector2(rect.Right, rect.Top + radius), new Vector2(rect.Right, rect.Bottom - radius));
        Corner(new Vector2(rect.Right - radius, rect.Bottom - radius), 0);
        Edge(new Vector2(rect.Right - radius, rect.Bottom), new Vector2(rect.Left + radius, rect.Bottom));
        Corner(new Vector2(rect.Left + radius, rect.Bottom - radius), MathF.PI / 2);
        Edge(new Vector2(rect.Left, rect.Bottom - radius), new Vector2(rect.Left, rect.Top + radius));
        Corner(new Vector2(rect.Left + radius, rect.Top + radius), MathF.PI);
        return points.ToArray();
    }

    private static Vector2[] Resample(IReadOnlyList<Vector2> path, float spacing)
    {
        var lengths = CumulativeLengths(path);
        var total = lengths[^1];
        // The count rounds down, so the actual spacing is total/(count-1), slightly above the
        // target; 20 px at spacing 6 gives 4 points 6.67 px apart.
        var count = Math.Max(2, (int)(total / spacing) + 1);
        var result = new Vector2[count];
        var segment = 0;
        for (var index = 0; index < count; index++)
        {
            // segment only moves forward, so the whole resample is one pass along the path.
            var targetDistance = total * index / (count - 1);
            while (segment < path.Count - 2 && lengths[segment + 1] < targetDistance) segment++;
            // The span floor keeps zero-length segments from dividing by zero.
            var span = Math.Max(0.0001f, lengths[segment + 1] - lengths[segment]);
            result[index] = Vector2.Lerp(path[segment], path[segment + 1], Math.Clamp((targetDistance - lengths[segment]) / span, 0f, 1f));
        }
        return result;
    }

    /// <summary>
    /// Walks vertex by vertex from the chosen end and returns the first vertex at least
    /// 0.6·distance along the path; with headLength 20 it stops past 12 px. If the path is too
    /// short, it returns the opposite end.
    /// </summary>
    private static Vector2 SampleBack(IReadOnlyList<Vector2> path, float distance, bool fromEnd)
    {
        var traveled = 0f;
        var count = path.Count;
        for (var offset = 1; offset < count; offset++)
        {
            var from = fromEnd ? path[count - offset] : path[offset - 1];
            var to = fromEnd ? path[count - 1 - offset] : path[offset];
            traveled += Vector2.Distance(from, to);
            if (traveled >= distance * 0.6f) return to;
        }
        return fromEnd ? path[0] : path[path.Count - 1];
    }

    private static float[] CumulativeLengths(IReadOnlyList<Vector2> path, bool closed = false)
    {
        // lengths[0] is 0 and each entry adds one edge; closed adds the wrap edge back to path[0]
        // through the modulo, so the last entry is the perimeter.
        var count = path.Count + (closed ? 1 : 0);
        var lengths = new float[count];
        for (var index = 1; index < count; index++)
            lengths[index] = lengths[index - 1] + Vector2.Distance(path[(index - 1) % path.Count], path[index % path.Count]);
        return lengths;
    }
}
