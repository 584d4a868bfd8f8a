/*
 * Turns a sketch style, box size, stroke width and seed into hand-drawn strokes, reveals them by
 * an ink fraction and traces each one into a filled polygon. Build clamps the size, creates one
 * seeded InkNoise and passes it to the generator chosen by the shape. Generators emit SketchStroke
 * polylines whose Length is measured when each record is constructed. Truncate reads those lengths
 * to keep an in-order prefix, cutting the last kept stroke partway. Outline then offsets each kept
 * centerline sideways and closes it with caps. Noise is hashed from the seed and fixed salts, so
 * equal inputs give equal geometry.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace GaldaVio.Core;

/// <summary>
/// A centerline polyline with its taper factors; Outline multiplies TaperIn and TaperOut by the pen
/// width to get how far each end ramps.
/// </summary>
internal sealed record SketchStroke(Vector2[] Points, float TaperIn, float TaperOut)
{
    /// <summary>
    /// Measured once at construction and read by Truncate; a with-expression copy keeps this stored
    /// value rather than remeasuring its new Points.
    /// </summary>
    public float Length { get; } = SketchGeometry.PathLength(Points);
}

/// <summary>
/// Builds a hand-drawn sketch's polylines from a style's parameters, reveals a prefix of them
/// by ink fraction, and traces their filled outlines.
/// </summary>
internal static class SketchGeometry
{
    /// <summary>
    /// Points per Loop pass: the circle stroke has LoopSamples + 1 points.
    /// </summary>
    private const int LoopSamples = 160;
    /// <summary>
    /// Segments per straight-ish stroke, giving LineSamples + 1 points from BowedLine, Check and
    /// the arrow shaft.
    /// </summary>
    private const int LineSamples = 48;

    public static SketchStroke[] Build(SketchStyle style, float width, float height, float strokeWidth, int seed)
    {
        // Floors at 1 keep every size-derived ratio positive, so a zero-sized box still yields
        // geometry rather than nothing.
        width = MathF.Max(1f, width);
        height = MathF.Max(1f, height);
        // All generators share this one noise source and draw from it by fixed salts, so a seed
        // always reproduces the same shape.
        var ink = new InkNoise(seed);
        // Roughness scales wobble amplitudes, overshoots and drift; at 0 those terms vanish and
        // only the unscaled offsets remain.
        var rough = (float)style.Roughness;

        // Any shape value not listed, including Circle itself, falls to the default arm and draws
        // an ellipse.
        return style.Shape switch
        {
            SketchShape.Arrow => Arrow(style, width, height, strokeWidth, ink, rough),
            SketchShape.Underline => Underline(style, width, height, strokeWidth, ink, rough),
            SketchShape.Box => Box(width, height, strokeWidth, ink, rough),
            SketchShape.Check => Check(width, height, strokeWidth, ink, rough),
            SketchShape.Cross => Cross(width, height, strokeWidth, ink, rough),
            SketchShape.Highlight => Highlight(width, height, ink, rough),
            SketchShape.Freehand => Freehand(style, width, height),
            _ => Circle(width, height, strokeWidth, ink, rough)
        };
    }

    // ------------------------------------------------------------------ generators

    /// <summary>✓: one stroke from the short foot down to the turn and up the long landing line.</summary>
    private static SketchStroke[] Check(float width, float height, float strokeWidth, InkNoise noise, float rough)
    {
        // Half the stroke width keeps the ink, not only its centerline, inside the box.
        var pad = strokeWidth * 0.5f;
        // The foot sits near the left edge around mid height, varied by up to ±6% of height; the
        // turn sits on the bottom inset, 31–41% of the way across.
        var foot = new Vector2(pad + width * 0.04f, height * (0.52f + 0.06f * noise.Signed(3)));
        var turn = new Vector2(width * (0.36f + 0.05f * noise.Signed(4)), height - pad);
        var landing = new Vector2(width - pad, pad + height * 0.04f);
        // WobbleAmplitude takes 0.6% of the shorter side clamped to 0.35–2.2, scales it up for
        // strokes over 4 units and adds 5% of the stroke; e.g. side 100 gives 0.6, a stroke of 8
        // doubles that to 1.2, plus 0.4 gives 1.6.
        var amplitude = WobbleAmplitude(width, height, strokeWidth) * rough;

        var points = new List<Vector2>(LineSamples + 1);
        for (var i = 0; i <= LineSamples; i++)
        {
            var t = i / (float)LineSamples;
            // Samples 0–14 of 48 run foot to turn and the rest run turn to landing, so spacing is
            // set by parameter, not by distance.
            var point = t < 0.3f
                ? Vector2.Lerp(foot, turn, t / 0.3f)
                : Vector2.Lerp(turn, landing, (t - 0.3f) / 0.7f);
            // Tent weight that is 1 at t = 0.3 and falls to 0 at 0.22 and 0.38; squared, it nudges
            // the samples around the turn right and up to round the corner.
            var corner = MathF.Max(0f, 1f - MathF.Abs(t - 0.3f) / 0.08f);
            var push = new Vector2(width * 0.02f, -height * 0.05f) * corner * corner;
            // Zero at both ends, so the vertical noise leaves the foot and landing exactly where
            // they were placed.
            var arc = MathF.Sin(MathF.PI * t);
            points.Add(point + push + new Vector2(0, noise.Smooth(t * 1.6f, 71) * amplitude * 0.4f * arc));
        }

        // Starts with a short taper and ends with a long one, about 1.2 and 2.5 pen widths.
        return [new(points.ToArray(), 1.2f, 2.5f)];
    }

    /// <summary>×: two independent diagonals, each overshooting past its far end.</summary>
    private static SketchStroke[] Cross(float width, float height, float strokeWidth, InkNoise noise, float rough)
    {
        var pad = strokeWidth * 0.5f;
        var amplitude = WobbleAmplitude(width, height, strokeWidth) * rough;
        // Example: a 100-unit short side gives 3, inside the 1–8 clamp, plus 0.2 × a 4-unit stroke
        // = 3.8, then times roughness.
        var overshoot = (Math.Clamp(MathF.Min(width, height) * 0.03f, 1f, 8f) + strokeWidth * 0.2f) * rough;
        var tl = new Vector2(pad, pad) + noise.Jitter(1, amplitude * 0.5f);
        var br = new Vector2(width - pad, height - pad) + noise.Jitter(2, amplitude * 0.5f);
        // The top-right and bottom-left ends are inset by 4%, so the second diagonal does not
        // mirror the first.
        var tr = new Vector2(width - pad, pad + height * 0.04f) + noise.Jitter(3, amplitude * 0.5f);
        var bl = new Vector2(pad + width * 0.04f, height - pad) + noise.Jitter(4, amplitude * 0.5f);
        // Unit directions along each diagonal, used to extend its ends past the jittered corners.
        var forward = Vector2.Normalize(br - tl);
        var backward = Vector2.Normalize(bl - tr);
        return
        [
            new(BowedLine(tl - forward * overshoot * 0.3f, br + forward * overshoot, noise, 5, amplitude, LineSamples), 1.2f, 1.6f),
            new(BowedLine(tr - backward * overshoot * 0.3f, bl + backward * overshoot * 0.8f, noise, 6, amplitude, LineSamples), 1.2f, 1.6f)
        ];
    }

    private static SketchStroke[] Highlight(float width, float height, InkNoise noise, float rough)
    {
        // A single tilted bar through the vertical middle, its ends inset by 10% of the height.
        var center = height / 2f;
        // Lowers one end and raises the other by up to 4% of height with opposite signs, times
        // roughness.
        var slope = height * 0.04f * noise.Signed(5) * rough;
        var amplitude = height * 0.03f * rough;
        var from = new Vector2(height * 0.1f, center - slope);
        var to = new Vector2(width - height * 0.1f, center + slope);
        // Zero tapers make Outline treat both ramps as off, so the bar keeps full width along its
        // whole length.
        return [new(BowedLine(from, to, noise, 9, amplitude, LineSamples), TaperIn: 0, TaperOut: 0)];
    }

    private static SketchStroke[] Freehand(SketchStyle style, float width, float height)
    {
        // Path holds normalized x, y pairs in the box's 0–1 space and must have at least 2 × count
        // values; fewer than two points draw nothing.
        var count = style.PathPointCount;
        if (count < 2 || style.Path is not { } normalized)
        {
            return [];
        }
        var points = new Vector2[count];
        for (var i = 0; i < count; i++)
        {
            // Scales each pair to the box, so a stored path follows the annotation's size.
            points[i] = new Vector2((float)(normalized[i * 2] * width), (float)(normalized[i * 2 + 1] * height));
        }
        // Catmull-Rom spline: the first point, then 4 samples per segment, so n points give 1 +
        // 4(n − 1) samples; e.g. 3 points give 9.
        var sampled = new List<Vector2>(count * 4) { points[0] };
        for (var i = 0; i < count - 1; i++)
        {
            // At the first and last segments, the missing neighbour is replaced by the end point
            // itself.
            var p0 = points[Math.Max(0, i - 1)];
            var p1 = points[i];
            var p2 = points[i + 1];
            var p3 = points[Math.Min(count - 1, i + 2)];
            for (var step = 1; step <= 4; step++)
            {
                var t = step / 4f;
                var t2 = t * t;
                var t3 = t2 * t;
                // At t = 1 the terms reduce to p2, so the curve passes through every input point.
                sampled.Add(0.5f * (2f * p1
                    + (p2 - p0) * t
                    + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                    + (3f * p1 - p0 - 3f * p2 + p3) * t3));
            }
        }
        // Unlike the other shapes, this path gets no noise; it is only smoothed.
        return [new(sampled.ToArray(), TaperIn: 1.5f, TaperOut: 2.5f)];
    }

    // ------------------------------------------------------------------- truncation

    /// <summary>
    /// The drawn prefix at <paramref name="ink"/> ∈ [0, 1] of the strokes' total length, strokes
    /// in order (so an arrow draws its shaft, then both heads). Each entry carries whether the
    /// stroke was drawn whole; a cut stroke ends at the cut point.
    /// </summary>
    public static List<(SketchStroke Stroke, bool Complete)> Truncate(SketchStroke[] strokes, double ink)
    {
        var result = new List<(SketchStroke, bool)>(strokes.Length);
        // Zero or negative ink shows nothing; the empty list is returned before any measuring.
        if (ink <= 0d)
        {
            return result;
        }

        // Total length of all strokes, which is the amount that ink 1 represents.
        var budget = 0f;
        foreach (var stroke in strokes)
        {
            budget += stroke.Length;
        }

        // Ink above 1 is clamped. Example: strokes of 100, 30 and 30 with ink 0.75 give 120, so
        // the shaft is complete, 20 remains, and the first head is cut at 20.
        var remaining = (float)(Math.Min(1d, ink) * budget);
        foreach (var stroke in strokes)
        {
            // The 0.01 tolerance keeps float rounding from marking a fully reached stroke as cut;
            // ink of 1 or more marks every stroke whole.
            if (remaining >= stroke.Length - 0.01f || ink >= 1d)
            {
                result.Add((stroke, Complete: true));
                remaining -= stroke.Length;
            }
            else if (remaining > 0.01f)
            {
                // At most one stroke is cut, and it is the last entry; later strokes are not drawn
                // at all.
                result.Add((Cut(stroke, remaining), Complete: false));
                break;
            }
            else
            {
                // A leftover of 0.01 or less ends the list without adding a sliver stroke.
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Walks segments from the start, keeping whole points until the segment that reaches the
    /// length, then adds an interpolated end point; a length at or past the total keeps every
    /// point.
    /// </summary>
    private static SketchStroke Cut(SketchStroke stroke, float length)
    {
        var points = stroke.Points;
        var cut = new List<Vector2>(points.Length) { points[0] };
        var walked = 0f;
        for (var i = 1; i < points.Length; i++)
        {
            var segment = Vector2.Distance(points[i - 1], points[i]);
            if (walked + segment >= length)
            {
                // A zero-length segment takes its end point instead of dividing by zero.
                var fraction = segment <= 0f ? 1f : (length - walked) / segment;
                cut.Add(Vector2.Lerp(points[i - 1], points[i], Math.Clamp(fraction, 0f, 1f)));
                break;
            }
            walked += segment;
            cut.Add(points[i]);
        }
        // Only Points changes; the tapers carry over from the original stroke.
        return stroke with { Points = cut.ToArray() };
    }

    // --------------------------------------------------------------------- outlines

    /// <summary>
    /// The visual outline: the centerline traced with a perpendicular half-width of
    /// <paramref name="width"/>/2 scaled by the taper and a slight wobble; a cut stroke gets no
    /// out-taper. <paramref name="chisel"/> draws a constant-width body with square ends;
    /// otherwise both ends get round caps.
    /// </summary>
    public static Vector2[] Outline(SketchStroke stroke, bool complete, float width, int seed, bool chisel)
    {
        var points = stroke.Points;
        // Fewer than two points, or under 0.05 units of length, gives no outline.
        if (points.Length < 2)
        {
            return [];
        }
        var ink = new InkNoise(seed);
        // Distance from the start to each point; the last entry is the total.
        var lengths = CumulativeLengths(points);
        var total = lengths[^1];
        if (total < 0.05f)
        {
            return [];
        }

        // Each ramp is capped at 30% of the stroke. Example: width 4, TaperIn 1.5 and total 15
        // give min(6, 4.5) = 4.5.
        var inLength = MathF.Min(width * stroke.TaperIn, total * 0.3f);
        // A cut stroke ends at full width, so the pen tip looks mid-stroke.
        var outLength = complete ? MathF.Min(width * stroke.TaperOut, total * 0.3f) : 0f;
        var leftSide = new Vector2[points.Length];
        var rightSide = new Vector2[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            var along = lengths[i];
            // Takes the narrower of the in- and out-ramps; each is SmoothStep of the distance from
            // its end and reaches 1 once past its ramp.
            var taper = MathF.Min(inLength <= 0 ? 1f : SmoothStep(MathF.Min(1f, along / inLength)),
                outLength <= 0 ? 1f : SmoothStep(MathF.Min(1f, (total - along) / outLength)));
            // Round pens get ±5% of smooth width noise; chisel pens stay exact.
            var jitter = chisel ? 1f : 1f + 0.05f * ink.Smooth(along / total * 1.6f, 7);
            // Round pens narrow to half width at a tapered tip rather than to zero, while chisel
            // pens ignore taper. Example: width 4 gives about 1 at the very start and 2
            // mid-stroke. The 0.3 floor keeps the sides apart.
            var half = MathF.Max(0.3f, width * 0.5f * jitter * (chisel ? 1f : 0.5f + 0.5f * taper));
            // The normal spans two points on each side to steady it against noisy samples, clamped
            // at the ends.
            var before = points[Math.Max(0, i - 2)];
            var after = points[Math.Min(points.Length - 1, i + 2)];
            var normal = Perpendicular(after - before);
            leftSide[i] = points[i] + normal * half;
            rightSide[i] = points[i] - normal * half;
        }

        // Room for both sides plus two caps of 5 points each.
        var outline = new List<Vector2>(points.Length * 2 + 16);
        // The polygon runs forward along the left side, around the end cap, back along the right
        // side and around the start cap, closing on the first left point.
        outline.AddRange(leftSide);
        AddCap(outline, leftSide[^1], rightSide[^1], points[^1], chisel);
        for (var i = rightSide.Length - 1; i >= 0; i--)
        {
            outline.Add(rightSide[i]);
        }
        AddCap(outline, rightSide[0], leftSide[0], points[0], chisel);
        return outline.ToArray();
    }

    /// <summary>A semicircular cap between the outline's shoulders; none for a <paramref name="chisel"/> pen.</summary>
    private static void AddCap(List<Vector2> outline, Vector2 from, Vector2 to, Vector2 centre, bool chisel)
    {
        if (chisel)
        {
            return;
        }
        // The radius is half the shoulder gap, so the arc reaches both shoulders; caps under 0.3
        // are skipped.
        var radius = Vector2.Distance(from, to) / 2f;
        if (radius < 0.3f)
        {
            return;
        }
        var startAngle = MathF.Atan2(from.Y - centre.Y, from.X - centre.X);
        // Five interior points at 30° steps; the shoulders are already in the outline, so 0° and
        // 180° are not repeated.
        for (var step = 1; step < 6; step++)
        {
            // The angle decreases from the from-shoulder, sweeping half a turn to the to-shoulder.
            var angle = startAngle - MathF.PI * step / 6f;
            outline.Add(centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius);
        }
    }

    // --------------------------------------------------------------------- shapes

    private static SketchStroke[] Circle(float width, float height, float strokeWidth, InkNoise noise, float rough)
    {
        // Radii are inset by half the stroke so the ink stays inside, and never drop below 0.5.
        var radiusX = MathF.Max(0.5f, width / 2f - strokeWidth * 0.5f);
        var radiusY = MathF.Max(0.5f, height / 2f - strokeWidth * 0.5f);
        var center = new Vector2(width / 2f, height / 2f);
        // Wobble is sized from the ellipse's own diameters.
        var amplitude = WobbleAmplitude(radiusX * 2f, radiusY * 2f, strokeWidth) * rough;
        // An ellipse started a little before the top; Loop runs past the start so the ends overlap.
        const int perimeterSamples = 96;
        var perimeter = new Vector2[perimeterSamples];
        // The start angle falls between −0.80π and −0.62π, varied by seed.
        var angle = -MathF.PI * (0.62f + 0.18f * noise.Unit(3));
        for (var i = 0; i < perimeter.Length; i++)
        {
            // 96 equal angle steps make a full turn, so samples are spread evenly by angle rather
            // than by arc length.
            var t = angle + MathF.PI * 2f * i / perimeter.Length;
            perimeter[i] = center + new Vector2(MathF.Cos(t) * radiusX, MathF.Sin(t) * radiusY);
        }
        // A short in-taper and a long out-taper, so the overlapping tail thins out.
        return [new(Loop(perimeter, noise, amplitude, strokeWidth, rough), TaperIn: 1.5f, TaperOut: 3f)];
    }

    /// <summary>
    /// Four separate side strokes follow the corners in order: top, right, bottom, left.
    /// </summary>
    private static SketchStroke[] Box(float width, float height, float strokeWidth, InkNoise noise, float rough)
    {
        var pad = strokeWidth * 0.5f;
        var corners = new[]
        {
            new Vector2(pad, pad),
            new Vector2(width - pad, pad),
            new Vector2(width - pad, height - pad),
            new Vector2(pad, height - pad)
        };
        var amplitude = WobbleAmplitude(width, height, strokeWidth) * rough;
        var result = new List<SketchStroke>(4);
        for (var i = 0; i < 4; i++)
        {
            // Each side jitters its own copies of its two corners, so adjacent sides need not meet
            // exactly.
            var from = corners[i] + noise.Jitter(i * 2, amplitude * 0.4f);
            var to = corners[(i + 1) % 4] + noise.Jitter(i * 2 + 1, amplitude * 0.4f);
            var length = Vector2.Distance(from, to);
            // Sides shorter than one unit after jitter are dropped.
            if (length < 1)
            {
                continue;
            }
            var direction = (to - from) / length;
            // Example: a 200-unit side gives 4 (clamped to 1–7) plus 0.35 × a 4-unit stroke = 5.4,
            // times roughness; the start then pulls back 15–40% of it and the end runs on 45–90%.
            var overshoot = (Math.Clamp(length * 0.02f, 1f, 7f) + strokeWidth * 0.35f) * rough;
            from -= direction * overshoot * (0.15f + 0.25f * noise.Unit(i + 11));
            to += direction * overshoot * (0.45f + 0.45f * noise.Unit(i + 17));
            // Salt i gives each side its own bow and noise.
            result.Add(new(BowedLine(from, to, noise, i, amplitude, LineSamples), 1f, 1.6f));
        }
        return result.ToArray();
    }

    /// <summary>
    /// A diagonal arrow, drawn as a shaft plus two barbs, from one corner to the opposite corner.
    /// </summary>
    private static SketchStroke[] Arrow(SketchStyle style, float width, float height, float strokeWidth,
        InkNoise noise, float rough)
    {
        // The anchor names the start corner and the tip is the opposite corner; the default starts
        // at the top left.
        var (from, to) = style.Anchor switch
        {
            SketchAnchor.TopRight => (new Vector2(width, 0), new Vector2(0, height)),
            SketchAnchor.BottomLeft => (new Vector2(0, height), new Vector2(width, 0)),
            SketchAnchor.BottomRight => (new Vector2(width, height), new Vector2(0, 0)),
            _ => (Vector2.Zero, new Vector2(width, height))
        };
        var chord = Vector2.Distance(from, to);
        // Too short to draw, so nothing is returned.
        if (chord < 2)
        {
            return [];
        }
        var direction = (to - from) / chord;
        // Head length grows with the stroke width but never exceeds half the diagonal.
        var headLength = MathF.Min(MathF.Max(strokeWidth * 5f, 16f * strokeWidth / 7f), chord * 0.5f);
        var pad = strokeWidth * 0.5f;
        // Both ends are pulled in by half a stroke so the ink stays inside.
        from += direction * pad;
        to -= direction * pad;

        // Wobble is also capped at 1.2% of the diagonal plus 0.5, so long arrows stay nearly
        // straight.
        var amplitude = MathF.Min(WobbleAmplitude(chord, chord * 0.3f, strokeWidth), chord * 0.012f + 0.5f) * rough;
        var normal = Perpendicular(to - from);
        // Bows the whole shaft by up to 5% of the diagonal to either side.
        var bowed = chord * 0.05f * noise.Signed(30) * rough;
        var shaft = new Vector2[LineSamples + 1];
        for (var i = 0; i <= LineSamples; i++)
        {
            var t = i / (float)LineSamples;
            var arc = MathF.Sin(MathF.PI * t);
            // The sine arc pins both ends, so the shaft ends exactly at the tip where the heads
            // meet.
            shaft[i] = Vector2.Lerp(from, to, t) + normal * (bowed * arc + noise.Smooth(t * 2.2f, 0) * amplitude * arc);
        }

        // Direction over the last three segments, smoother than the final segment alone; this
        // needs at least 4 shaft points, which LineSamples provides.
        var shaftDirection = Vector2.Normalize(shaft[^1] - shaft[^4]);
        // Each head segment gets its own angle, length and a slight curve, so the two sides are unequal.
        var spread = 0.47f + 0.04f * noise.Unit(40);
        // Rotates the backward shaft direction by about ±0.47–0.51 radians plus small rough
        // tweaks, and scales each barb to 96–104% of headLength.
        var side1 = Rotate(-shaftDirection, spread + 0.025f * noise.Signed(41) * rough) * headLength * (0.96f + 0.08f * noise.Unit(42));
        var side2 = Rotate(-shaftDirection, -spread + 0.025f * noise.Signed(43) * rough) * headLength * (0.96f + 0.08f * noise.Unit(44));
        // The shaft has no out-taper, so its tip stays full width; each barb runs from its free
        // end into the tip over 12 segments.
        return
        [
            new(shaft, 1.5f, TaperOut: 0),
            new(BowedLine(to + side1, to, noise, 47, strokeWidth * 0.12f * rough, 12), 1f, 0),
            new(BowedLine(to + side2, to, noise, 49, strokeWidth * 0.12f * rough, 12), 1f, 0)
        ];
    }

    private static SketchStroke[] Underline(SketchStyle style, float width, float height, float strokeWidth,
        InkNoise noise, float rough)
    {
        // Drawn along the vertical middle of the box, inset by half a stroke at each side.
        var center = height / 2f;
        var pad = strokeWidth * 0.5f;
        var left = new Vector2(pad, center);
        var right = new Vector2(width - pad, center);
        // A very short box still wobbles as if it were at least a quarter of its width tall.
        var amplitude = WobbleAmplitude(width, MathF.Max(height, width * 0.25f), strokeWidth) * rough;
        var result = new List<SketchStroke>(2);

        if (style.Wavy)
        {
            // Wave height fills the box minus the stroke, but is at least half a stroke width.
            var amplitudeInk = MathF.Max(strokeWidth, height - strokeWidth) / 2f;
            // Each wave is at least four amplitudes long and at least a seventh of the width. The
            // count is rounded to a whole number so the wave ends on the centre line. Example:
            // width 140, height 12 and stroke 4 give amplitude 4, length 20, 7 waves and 112
            // samples.
            var waveLength = MathF.Max(amplitudeInk * 4f, width / 7f);
            // A box under half a wavelength wide rounds to 0 waves and draws a flat line.
            var waves = MathF.Round(width / waveLength);
            var samples = Math.Max(LineSamples, (int)(waves * 16));
            var wave = new Vector2[samples + 1];
            for (var i = 0; i <= samples; i++)
            {
                var u = i / (float)samples;
                var x = left.X + (right.X - left.X) * u;
                // Wave height varies along the line by up to 8% times roughness.
                var amplitudeHere = amplitudeInk * (1f + 0.08f * rough * noise.Smooth(u * 2f, 5));
                var y = center + MathF.Sin(u * waves * MathF.Tau) * amplitudeHere;
                wave[i] = new Vector2(x, y) + new Vector2(0, noise.Smooth(u * 3f, 6) * amplitude * 0.3f);
            }
            result.Add(new(wave, 1.5f, TaperOut: 2.5f));
        }
        else
        {
            result.Add(new(BowedLine(left, right, noise, 0, amplitude, LineSamples), 1.5f, TaperOut: 2.5f));
        }

        if (style.DoublePass)
        {
            // The second pass sits below the first by 1.1 strokes plus half the wobble and runs
            // right to left, its ends pulled in by up to 0.3 and 0.6 stroke widths.
            var offset = new Vector2(0, strokeWidth * 1.1f + amplitude * 0.5f);
            var return1 = BowedLine(right + offset + new Vector2(-strokeWidth * 0.3f * noise.Unit(8), 0),
                left + offset + new Vector2(strokeWidth * 0.6f * noise.Unit(9), 0), noise, 3, amplitude, LineSamples);
            result.Add(new(return1, 1.5f, TaperOut: 2.5f));
        }

        return result.ToArray();
    }

    // --------------------------------------------------------------- geometry core

    private static float WobbleAmplitude(float width, float height, float strokeWidth)
        => Math.Clamp(MathF.Min(width, height) * 0.006f, 0.35f, 2.2f) * MathF.Max(1f, strokeWidth / 4f)
           + strokeWidth * 0.05f;

    /// <summary>
    /// A wobbly loop around a closed perimeter that runs past its start by an overlap, pushed
    /// along the outward normal by a linear drift and smooth noise.
    /// </summary>
    private static Vector2[] Loop(Vector2[] perimeter, InkNoise noise, float amplitude, float strokeWidth, float rough)
    {
        // Closed lengths have one extra entry, so the last is the full perimeter, including the
        // segment back to the first point.
        var lengths = CumulativeLengths(perimeter, closed: true);
        var total = lengths[^1];
        // Overlap is 5–9% of the perimeter, capped at 8 strokes plus 28, and scaled from 30% to
        // 100% by roughness.
        var overlap = MathF.Min(total * (0.05f + 0.04f * noise.Unit(21)), strokeWidth * 8f + 28f) * (0.3f + 0.7f * rough);
        var center = Centroid(perimeter);
        // The drift envelope is 1.1 strokes clamped to 1.5–9, times roughness.
        var envelope = Math.Clamp(strokeWidth * 1.1f, 1.5f, 9f) * rough;

        var sampleCount = LoopSamples + 1;
        var points = new Vector2[sampleCount];
        for (var i = 0; i <= LoopSamples; i++)
        {
            // Travel runs from 0 to total plus overlap; the modulo wraps the overlap back onto the
            // start of the perimeter.
            var traveled = (total + overlap) * i / LoopSamples;
            var (position, tangent) = SampleClosed(perimeter, lengths, traveled % total);
            var outward = OutwardNormal(tangent, position, center);
            var progress = traveled / (total + overlap);
            // Drifts inward over the first half and outward over the second.
            var bob = envelope * (progress - 0.5f);
            // The noise phase advances 2.7 units per lap and keeps rising past the wrap, so the
            // overlapping tail wobbles differently from the start.
            var phase = traveled / MathF.Max(1f, total) * 2.7f;
            // Bob ranges from −envelope/2 to +envelope/2, so where the tail overlaps the start it
            // sits nearly one envelope further out and both ends stay visible.
            points[i] = position + outward * (bob + noise.Smooth(phase, 13) * amplitude);
        }
        return points;
    }

    /// <summary>
    /// A straight line bowed by a signed sine arch and light smooth noise; both vanish at the ends,
    /// so the line starts and ends exactly at from and to.
    /// </summary>
    private static Vector2[] BowedLine(Vector2 from, Vector2 to, InkNoise noise, int salt,
        float amplitude, int samples)
    {
        var normal = Perpendicular(to - from);
        // Signed(60 + salt) picks the bow's side and depth, up to 60% of the amplitude.
        var envelope = amplitude * 0.6f * noise.Signed(60 + salt);
        var points = new Vector2[samples + 1];
        for (var i = 0; i <= samples; i++)
        {
            var t = i / (float)samples;
            var arc = MathF.Sin(MathF.PI * t);
            points[i] = Vector2.Lerp(from, to, t)
                      + normal * (envelope * arc + noise.Smooth(t * 1.5f, 70 + salt) * amplitude * 0.25f * arc);
        }
        return points;
    }

    /// <summary>
    /// Sum of segment lengths; 0 for fewer than two points.
    /// </summary>
    internal static float PathLength(Vector2[] points)
    {
        var length = 0f;
        for (var i = 1; i < points.Length; i++)
        {
            length += Vector2.Distance(points[i - 1], points[i]);
        }
        return length;
    }

    /// <summary>
    /// Running distance to each point; closed adds the closing segment back to point 0.
    /// </summary>
    private static float[] CumulativeLengths(Vector2[] path, bool closed = false)
    {
        var count = path.Length + (closed ? 1 : 0);
        var lengths = new float[count];
        for (var i = 1; i < count; i++)
        {
            lengths[i] = lengths[i - 1] + Vector2.Distance(path[(i - 1) % path.Length], path[i % path.Length]);
        }
        return lengths;
    }

    private static (Vector2 Position, Vector2 Tangent) SampleClosed(Vector2[] perimeter, float[] lengths, float distance)
    {
        // Binary search for the segment whose start length is at or below the distance; indices
        // wrap, so the last segment ends at point 0.
        int lower = 0, upper = lengths.Length - 1;
        while (upper - lower > 1)
        {
            var middle = (lower + upper) / 2;
            if (lengths[middle] <= distance) lower = middle; else upper = middle;
        }
        var from = perimeter[lower % perimeter.Length];
        var to = perimeter[upper % perimeter.Length];
        // The floor avoids dividing by zero on duplicate points.
        var span = MathF.Max(0.0001f, lengths[upper] - lengths[lower]);
        // The tangent is the raw segment vector; OutwardNormal normalizes it.
        return (Vector2.Lerp(from, to, Math.Clamp((distance - lengths[lower]) / span, 0f, 1f)), to - from);
    }

    private static Vector2 Centroid(Vector2[] points)
    {
        var sum = Vector2.Zero;
        foreach (var point in points) sum += point;
        // The floor of 1 makes an empty array return zero.
        return sum / Math.Max(1, points.Length);
    }

    private static Vector2 OutwardNormal(Vector2 tangent, Vector2 point, Vector2 centroid)
    {
        var normal = Perpendicular(tangent);
        // Flips the perpendicular when it points toward the centroid.
        return Vector2.Dot(normal, point - centroid) < 0 ? -normal : normal;
    }

    private static Vector2 Perpendicular(Vector2 direction)
    {
        var length = direction.Length();
        // A near-zero direction falls back to UnitY instead of dividing by zero; otherwise returns
        // the vector turned a quarter turn at unit length.
        return length < 0.0001f ? Vector2.UnitY : new Vector2(-direction.Y, direction.X) / length;
    }

    private static Vector2 Rotate(Vector2 vector, float radians)
    {
        var (sine, cosine) = MathF.SinCos(radians);
        // Standard rotation by the given angle in radians.
        return new(vector.X * cosine - vector.Y * sine, vector.X * sine + vector.Y * cosine);
    }

    /// <summary>
    /// Computes 3t² − 2t³, which is 0 at 0, 0.5 at 0.5 and 1 at 1, and flat at both ends.
    /// </summary>
    private static float SmoothStep(float t) => t * t * (3f - 2f * t);

    /// <summary>
    /// Deterministic hash noise: <c>Unit</c> gives a 24-bit fraction in [0, 1]; <c>Smooth</c> sums
    /// three sine octaves with hashed frequencies and phases.
    /// </summary>
    internal readonly struct InkNoise(int seed)
    {
        /// <summary>Noise seeded by an annotation id, the same on every render of it.</summary>
        public InkNoise(Guid id) : this(id.GetHashCode()) { }

        /// <summary>
        /// Hashes the seed and salt into a value; the products are expected to wrap past the int
        /// range, and the low 24 bits over 16777215 give 0 to 1 inclusive.
        /// </summary>
        public float Unit(int salt)
        {
            var state = seed * 374761393 + salt * 668265263;
            var mixed = (state ^ (int)((uint)state >> 13)) * 1274126177;
            return (uint)((mixed ^ (int)((uint)mixed >> 16)) & 0xFFFFFF) / 16777215f;
        }

        /// <summary>
        /// Maps Unit to the range −1 to 1.
        /// </summary>
        public float Signed(int salt) => Unit(salt) * 2f - 1f;

        /// <summary>
        /// Two salts per call, 2·salt + 101 and 2·salt + 102, give independent x and y offsets
        /// within ±amplitude.
        /// </summary>
        public Vector2 Jitter(int salt, float amplitude)
            => new Vector2(Signed(salt * 2 + 101), Signed(salt * 2 + 102)) * amplitude;

        /// <summary>
        /// Weights 0.55, 0.30 and 0.15 sum to 1, so the output stays within ±1. It uses salts salt
        /// to salt + 5, with frequencies of 0.8–1.2, 1.9–2.5 and 4.1–5.1 cycles per unit of x.
        /// </summary>
        public float Smooth(float x, int salt)
        {
            var primary = 0.8f + 0.4f * Unit(salt);
            var secondary = 1.9f + 0.6f * Unit(salt + 2);
            var tertiary = 4.1f + 1.0f * Unit(salt + 4);
            return
                MathF.Sin(x * MathF.Tau * primary + Unit(salt + 1) * MathF.Tau) * 0.55f +
                MathF.Sin(x * MathF.Tau * secondary + Unit(salt + 3) * MathF.Tau) * 0.30f +
                MathF.Sin(x * MathF.Tau * tertiary + Unit(salt + 5) * MathF.Tau) * 0.15f;
        }
    }
}
