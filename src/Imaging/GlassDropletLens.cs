/*
 * Renders a refracting glass-drop magnifier over a GDI+ scene bitmap. It also renders a Skia-based
 * loupe into a raw premultiplied BGRA buffer and builds precomputed outlines for the loupe shapes.
 * Draw sizes the drop from cursor speed and time, paints a soft shadow, has Render fill a reusable
 * scratch bitmap pixel by pixel using bilinear Sample reads, then blits that bitmap. The static
 * shape table is built once by tracing each LoupeLensShape outline, binning its radii by angle and
 * smoothing them; ShapeAspect, ShapeRadii and AddShapeOutline read that table.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// A small water-drop lens that magnifies the scene behind the cursor. The drop
/// stretches along the direction of motion, splits the colour channels slightly
/// toward its rim and adds highlights so it reads as glass.
/// </summary>
internal sealed class GlassDropletLens : IDisposable
{
    /// <summary>Surface ripples laid over the refraction; 0 disables them.</summary>
    public float Wobble { get; set; } = 1f;

    /// <summary>Sampling scale at the centre of the drop; smaller values magnify more.</summary>
    public float CenterBend { get; set; } = 0.55f;

    /// <summary>Spectral offset of the rim, as a fraction of the sample offset.</summary>
    public float Fringe { get; set; } = 0.06f;

    /// <summary>
    /// Scratch target that Render writes and Draw blits; it is replaced only when too small, so a
    /// shrinking drop keeps the larger bitmap and uses its top-left corner.
    /// </summary>
    private Bitmap? _lens;
    /// <summary>
    /// Heading of the stretch in radians, kept between calls so it survives frames where the cursor
    /// moves slowly.
    /// </summary>
    private float _angle;

    public void Draw(Graphics graphics, Bitmap scene, PointF center, float radius, PointF velocity,
        float timeSeconds, float scale)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ArgumentNullException.ThrowIfNull(scene);

        float speed = MathF.Sqrt(velocity.X * velocity.X + velocity.Y * velocity.Y);
        // Stretch grows linearly with speed and caps at 0.32, which is reached at speed 768; speed
        // 1200 gives 0.5, clamped to 0.32.
        float stretch = Math.Clamp(speed / 2400f, 0f, 0.32f);
        // Below speed 30 the previous heading is kept; otherwise a zero velocity would make Atan2
        // reset it to 0.
        if (speed > 30f) _angle = MathF.Atan2(velocity.Y, velocity.X);
        float angle = _angle;
        // Breathing factor between 1 − 0.022·Wobble and 1 + 0.022·Wobble; it lengthens one axis
        // and shortens the other, and Wobble 0 holds it at 1.
        float wobbleAmount = 1f + 0.022f * Wobble * MathF.Sin(timeSeconds * 1.7f);

        // Example: radius 40, stretch 0.32 and breathing 1 give lengthX 52.8 along the motion and
        // lengthY 32.96 across it.
        float lengthX = radius * (1f + stretch) * wobbleAmount;
        float lengthY = radius * (1f - stretch * 0.55f) / wobbleAmount;
        // The 12% margin covers Render's ripple, which can push the rim out by up to 9.3% at
        // Wobble 1; lengthX 52.8 gives ceil(59.14) + 2 = 62.
        int reach = (int)Math.Ceiling(Math.Max(lengthX, lengthY) * 1.12f) + 2;
        // Near a scene edge the clipped bounds covers only part of the drop, and its corner is no
        // longer centre minus reach.
        Rectangle bounds = Rectangle.Intersect(
            new Rectangle((int)(center.X - reach), (int)(center.Y - reach), reach * 2, reach * 2),
            new Rectangle(0, 0, scene.Width, scene.Height));
        // A drop entirely off the scene draws nothing, not even its shadow.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // A soft contact shadow so the drop never reads as a flat disc.
        using (var shadow = new GraphicsPath())
        {
            // The shadow ellipse is slightly narrower than the drop, and its bottom lies 6·scale
            // below the drop's bottom.
            shadow.AddEllipse(center.X - lengthX * 0.92f, center.Y - lengthY * 0.7f + 6f * scale,
                lengthX * 1.84f, lengthY * 1.7f);
            // Alpha falls from 70 at the path centre to 0 at its outline, so the shadow has no
            // hard border.
            using var brush = new PathGradientBrush(shadow)
            {
                CenterColor = Color.FromArgb(70, 20, 30, 40),
                SurroundColors = new[] { Color.FromArgb(0, 20, 30, 40) },
            };
            graphics.FillPath(brush, shadow);
        }

        // The new bitmap is reach·2 + 4 square, which always fits bounds because clipping only
        // shrinks the 2·reach square.
        if (_lens is null || _lens.Width < bounds.Width || _lens.Height < bounds.Height)
        {
            _lens?.Dispose();
            _lens = new Bitmap(reach * 2 + 4, reach * 2 + 4, PixelFormat.Format32bppPArgb);
        }

        // The shadow is painted first so the lens covers it; DrawImage maps the bounds-sized
        // top-left area of _lens one-to-one onto bounds.
        Render(scene, bounds, center, lengthX, lengthY, angle, timeSeconds);
        graphics.DrawImage(_lens, bounds, new Rectangle(0, 0, bounds.Width, bounds.Height), GraphicsUnit.Pixel);
    }

    /// <summary>The region the drop and its shadow touch, for a minimal repaint.</summary>
    public static Rectangle CoverBounds(PointF center, float radius, float scale)
    {
        int reach = (int)Math.Ceiling(radius * 1.45f + 10f * scale);
        return new Rectangle((int)center.X - reach, (int)center.Y - reach, reach * 2, reach * 2 + (int)(10f * scale));
    }

    /// <summary>
    /// Maps each pixel into the drop's rotated, normalised ellipse and leaves it transparent
    /// outside. Inside, it takes one bilinear scene sample per channel at an offset scaled by a
    /// bend factor, then lights the result and premultiplies it.
    /// </summary>
    private unsafe void Render(Bitmap scene, Rectangle bounds, PointF center, float rx, float ry,
        float angle, float time)
    {
        // The whole scene is locked because samples lie relative to the centre and can fall
        // outside bounds; Sample clamps every coordinate.
        BitmapData source = scene.LockBits(new Rectangle(0, 0, scene.Width, scene.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        // Only the written region is locked, from the bitmap origin, and every pixel in it gets
        // written.
        BitmapData lens = _lens!.LockBits(new Rectangle(0, 0, bounds.Width, bounds.Height),
            ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            float cosine = MathF.Cos(angle), sine = MathF.Sin(angle);
            byte* sourceBase = (byte*)source.Scan0;
            float wobble = Wobble;
            for (int row = 0; row < bounds.Height; row++)
            {
                uint* destination = (uint*)((byte*)lens.Scan0 + row * lens.Stride);
                for (int column = 0; column < bounds.Width; column++)
                {
                    // Offsets are measured from the pixel centre, in scene coordinates.
                    float relX = bounds.X + column + 0.5f - center.X;
                    float relY = bounds.Y + row + 0.5f - center.Y;
                    // Motion-aligned ellipse coordinates, each axis normalised by its own radius.
                    float localX = (relX * cosine + relY * sine) / rx;
                    float localY = (-relX * sine + relY * cosine) / ry;

                    float ripple = 1f;
                    if (wobble > 0f)
                    {
                        // The ripple has 2, 3 and 5 lobes drifting over time; their amplitudes sum
                        // to 0.093, so the edge moves at most ±9.3% at Wobble 1.
                        float angleAround = MathF.Atan2(localY, localX);
                        ripple += wobble * (0.045f * MathF.Sin(2f * angleAround + time * 1.3f)
                            + 0.03f * MathF.Sin(3f * angleAround - time * 1.9f)
                            + 0.018f * MathF.Sin(5f * angleAround + time * 2.7f));
                    }
                    float radius2xDenominator = localX * localX + localY * localY;
                    // The edge lies where radial reaches 1; for localX 0.5, localY 0 and no
                    // ripple, radial is 0.25.
                    float radial = radius2xDenominator / (ripple * ripple);
                    if (radial >= 1f)
                    {
                        destination[column] = 0;
                        continue;
                    }

                    // bend is the fraction of the offset that is sampled. It equals CenterBend at
                    // the centre, about 1.8× magnification by default, and rises to 1 at the rim
                    // so the edge meets the unmagnified scene. At radial 0.25 it is 0.55 +
                    // 0.45·0.0625 ≈ 0.578.
                    float bend = CenterBend + (1f - CenterBend) * radial * radial;
                    // The channel split grows with radial squared, from 0 at the centre to Fringe
                    // at the rim; at radial 0.25 it is 0.00375.
                    float fringe = Fringe * radial * radial;
                    // Byte offsets 2, 1 and 0 are red, green and blue in BGRA; red is read
                    // slightly nearer the centre and blue slightly farther out.
                    float red = Sample(sourceBase, source.Stride, scene.Width, scene.Height,
                        center.X + relX * (bend - fringe), center.Y + relY * (bend - fringe), 2);
                    float green = Sample(sourceBase, source.Stride, scene.Width, scene.Height,
                        center.X + relX * bend, center.Y + relY * bend, 1);
                    float blue = Sample(sourceBase, source.Stride, scene.Width, scene.Height,
                        center.X + relX * (bend + fringe), center.Y + relY * (bend + fringe), 0);

                    // Lighting: a rim highlight, a key light, a faint sky reflection and
                    // slight darkening toward the rim.
                    float normalizer = 1f / (ripple * (rx + ry) * 0.5f);
                    // Dividing by the rippled mean radius yields a rough normal whose components
                    // stay near −1..1 inside the drop.
                    float normalX = relX * normalizer, normalY = relY * normalizer;
                    float rim = MathF.Sqrt(radial);
                    // facing is larger where normalX + normalY is negative, the upper-left side in
                    // screen coordinates.
                    float facing = Math.Clamp(0.55f - (normalX + normalY) * 0.45f, 0f, 1f);
                    // The second SmoothStep has reversed edges, so it is 1 up to rim 0.94 and then
                    // falls; the product is a thin band just inside the edge.
                    float rimHighlight = SmoothStep(0.82f, 1f, rim) * SmoothStep(1.02f, 0.94f, rim) * facing;
                    // A tight Gaussian spot centred at normal (−0.34, −0.42).
                    float keyLight = MathF.Exp(-((normalX + 0.34f) * (normalX + 0.34f)
                        + (normalY + 0.42f) * (normalY + 0.42f)) / 0.03f);
                    // A broad spot toward the lower right, capped at 0.1.
                    float skyPatch = MathF.Exp(-((normalX - 0.26f) * (normalX - 0.26f)
                        + (normalY - 0.5f) * (normalY - 0.5f)) / 0.04f) * 0.1f;
                    float lowerRim = SmoothStep(0.78f, 1f, rim);
                    // Darkens up to 20% near the rim, plus up to 8% more on the lower half.
                    float thickness = 1f - lowerRim * 0.2f - MathF.Max(0f, normalY) * radial * 0.08f;
                    float specular = rimHighlight * 0.5f + keyLight * 0.75f + skyPatch;

                    red = Shine(red * thickness * 0.985f, specular);
                    green = Shine(green * thickness * 0.995f, specular);
                    blue = Shine(blue * thickness + 4f, specular); // a cool base tint

                    // Alpha is 255 up to radial 0.94 and ramps linearly to 0 at radial 1; at
                    // radial 0.97 it is truncated from 127.5 to 127.
                    byte alpha = (byte)(Math.Clamp((1f - radial) / 0.06f, 0f, 1f) * 255f);
                    // Colours are scaled by alpha for the premultiplied format and packed with
                    // alpha in the top byte and blue in the lowest.
                    destination[column] = ((uint)alpha << 24) | ((uint)(byte)(red * alpha / 255f) << 16)
                        | ((uint)(byte)(green * alpha / 255f) << 8) | (byte)(blue * alpha / 255f);
                }
            }
        }
        finally
        {
            // Unlocking in finally means an exception inside the loop leaves neither bitmap
            // locked.
            scene.UnlockBits(source);
            _lens.UnlockBits(lens);
        }
    }

    /// <summary>
    /// Hermite smoothstep from 0 at edge0 to 1 at edge1; swapping the edges gives a falling ramp.
    /// </summary>
    private static float SmoothStep(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Lifts a magnified sample toward white by a screen-style blend.
    /// </summary>
    private static float Shine(float channel, float light) =>
        Math.Clamp(channel + (255f - channel) * light, 0f, 255f);

    /// <summary>Bilinear read from a premultiplied BGRA scene.</summary>
    private static unsafe float Sample(byte* data, int stride, int width, int height,
        float x, float y, int channel)
    {
        // Subtracting 0.5 turns pixel-centre coordinates into indices, so x 10.5 reads pixel 10
        // exactly. The upper clamp keeps x0 + 1 and y0 + 1 inside the image.
        x = Math.Clamp(x - 0.5f, 0f, width - 1.001f);
        y = Math.Clamp(y - 0.5f, 0f, height - 1.001f);
        int x0 = (int)x, y0 = (int)y;
        float fx = x - x0, fy = y - y0;
        // +4 bytes reaches the next pixel's same channel, and +stride the next row.
        byte* top = data + y0 * stride + x0 * 4 + channel;
        byte* bottom = top + stride;
        float upper = top[0] * (1f - fx) + top[4] * fx;
        float lower = bottom[0] * (1f - fx) + bottom[4] * fx;
        return upper * (1f - fy) + lower * fy;
    }

    /// <summary>
    /// Draw may still be called afterwards and will allocate a fresh bitmap.
    /// </summary>
    public void Dispose()
    {
        _lens?.Dispose();
        _lens = null;
    }

    /// <summary>
    /// Height-to-width ratio of a lens shape's footprint.
    /// </summary>
    public static float ShapeAspect(LoupeLensShape shape)
    {
        var outline = GetShape(shape);
        return outline.Aspect;
    }

    /// <summary>Radius of each shape at successive equal angles, in units of its footprint's half-extents.</summary>
    internal static float[] ShapeRadii(LoupeLensShape shape)
    {
        var outline = GetShape(shape);
        return outline.Radii;
    }

    /// <summary>
    /// Traces the lens outline as a closed curve within the given bounds.
    /// </summary>
    public static void AddShapeOutline(GraphicsPath path, LoupeLensShape shape, RectangleF bounds)
    {
        ArgumentNullException.ThrowIfNull(path);
        float[] radii = GetShape(shape).Radii;
        var points = new PointF[OutlinePoints];
        for (int i = 0; i < OutlinePoints; i++)
        {
            // Point i falls in bin 7.5·i truncated: i 1 lands in bin 7, and i 48 (angle 0, the
            // right edge) in bin 360.
            float angle = i * (2 * MathF.PI) / OutlinePoints - MathF.PI;
            int bin = (int)((angle + MathF.PI) * ShapeBins / (2 * MathF.PI)) % ShapeBins;
            float radius = radii[bin];
            // A radius of 1 reaches the edge of bounds in that direction.
            points[i] = new PointF(
                bounds.X + bounds.Width * 0.5f * (1f + radius * MathF.Cos(angle)),
                bounds.Y + bounds.Height * 0.5f * (1f + radius * MathF.Sin(angle)));
        }
        // A tension-0.5 cardinal spline rounds the 96-point polygon into a smooth closed curve.
        path.AddClosedCurve(points, 0.5f);
    }

    /// <summary>
    /// Renders the loupe into a premultiplied BGRA buffer with the aero bubble lens,
    /// magnifying the neighbourhood of the source point at the given centre.
    /// </summary>
    public static unsafe void RenderLoupe(byte[] pixels, int width, int height, float centerX, float centerY,
        float radiusX, float radiusY, float sourceX, float sourceY, float zoom, LoupeLensShape shape,
        float chromatic, uint tintBgra, float opacity, float featherPixels, float borderPixels = 0f)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        // Tiny radii, zero opacity or an empty buffer draw nothing.
        if (radiusX < 2f || radiusY < 2f || opacity <= 0f || width <= 0 || height <= 0)
            return;

        AeroBubbleLens.Look look = AeroBubbleLens.Look.Create(radiusX, radiusY, chromatic, tintBgra,
            borderPixels, tintBgra, 1, featherPixels);
        var samples = new[] { new AeroBubbleLens.Sample(new SKPoint(centerX, centerY),
            new SKPoint(sourceX, sourceY), default) };
        SKRectI drawBounds = AeroBubbleLens.DrawBounds(samples, radiusX, radiusY, look);
        // Nothing is drawn when the lens footprint misses the buffer.
        if (!drawBounds.IntersectsWith(new SKRectI(0, 0, width, height))) return;

        // Copy only the source neighbourhood rather than the whole surface.
        float reach = AeroBubbleLens.SourceReach(radiusX, radiusY);
        // The neighbourhood may extend past the canvas; for sourceX 5 and reach 20 its left edge
        // is −15.
        var sample = new SKRectI(
            (int)MathF.Floor(sourceX - reach), (int)MathF.Floor(sourceY - reach),
            (int)MathF.Ceiling(sourceX + reach), (int)MathF.Ceiling(sourceY + reach));
        // copy is the part of the neighbourhood inside the canvas; without it there is nothing to
        // magnify.
        SKRectI copy = SKRectI.Intersect(sample, new SKRectI(0, 0, width, height));
        if (copy.Width < 1 || copy.Height < 1) return;

        // Rows are packed at the full neighbourhood width, so canvas column copy.Left lands at
        // column copy.Left − sample.Left, which is 15 in the example above.
        int stride = sample.Width * 4;
        // The rented array may be longer than requested, so only its first stride·height bytes are
        // used.
        byte[] pool = ArrayPool<byte>.Shared.Rent(stride * sample.Height);
        SKImage? source;
        try
        {
            // Clip to the canvas, then extend the surviving pixels over the rest of the
            // premultiplied BGRA neighbourhood.
            for (int y = copy.Top; y < copy.Bottom; y++)
                Buffer.BlockCopy(pixels, (y * width + copy.Left) * 4,
                    pool, (y - sample.Top) * stride + (copy.Left - sample.Left) * 4, copy.Width * 4);
            // The copied rectangle is given in neighbourhood coordinates. Bytes outside it keep
            // whatever the rented array held until this call.
            AeroBubbleLens.ExtendEdges(pool.AsSpan(0, stride * sample.Height), sample.Width, sample.Height,
                stride, new SKRectI(copy.Left - sample.Left, copy.Top - sample.Top,
                    copy.Right - sample.Left, copy.Bottom - sample.Top));
            // The array is pinned only for the FromPixelCopy call, and the finally block returns
            // it to the pool right after.
            fixed (byte* copyPointer = pool)
            source = SKImage.FromPixelCopy(new SKImageInfo(sample.Width, sample.Height,
                    SKColorType.Bgra8888, SKAlphaType.Premul), (nint)copyPointer, stride);
        }
        finally { ArrayPool<byte>.Shared.Return(pool); }
        if (source is null) return;
        using (source)
        {
            // The offset is the negated neighbourhood origin, relating the cropped image back to
            // canvas coordinates.
            var magnifier = new AeroBubbleLens.Detail(source, 1f,
                new SKPoint(-sample.Left, -sample.Top));
            AeroBubbleLens.DrawInRegion(pixels, width, height, width * 4, SKAlphaType.Premul, drawBounds,
                canvas => AeroBubbleLens.Draw(canvas, magnifier, samples, radiusX, radiusY,
                    zoom, shape, look, opacity));
        }
    }

    private static ShapeOutline GetShape(LoupeLensShape shape)
    {
        // Out-of-range values fall back to the first shape.
        int index = Enum.IsDefined(shape) ? (int)shape : 0;
        // Shapes holds one outline per value in the order Enum.GetValues returns, ascending by
        // value, and is indexed by numeric value.
        return Shapes[index];
    }

    /// <summary>
    /// Radii holds ShapeBins radii by angle in half-extent units; Aspect is footprint height over
    /// width.
    /// </summary>
    private sealed record ShapeOutline(float[] Radii, float Aspect);

    private static readonly ShapeOutline[] Shapes = ((LoupeLensShape[])Enum.GetValues(typeof(LoupeLensShape))).Select(BuildShape).ToArray();

    /// <summary>
    /// A point on the outline of a shape at parameter <paramref name="t"/>. The outline
    /// is traced once per shape so reading it is cheap.
    /// </summary>
    private static (float X, float Y) ShapePoint(LoupeLensShape shape, float t)
    {
        float c = MathF.Cos(t), s = MathF.Sin(t);
        switch (shape)
        {
            case LoupeLensShape.Computer:
                // A circle with a few low-order ripples in its radius.
                float radius = 1 + 0.09f * MathF.Sin(2 * t + 0.5f) + 0.055f * MathF.Sin(3 * t + 2.1f)
                    + 0.03f * MathF.Cos(5 * t + 0.3f);
                // The radius stays within 1 ± 0.175.
                return (radius * c, radius * s);
            // BuildShape passes t in 0..2π, where sin(t/2) is never negative, so Pow gets a valid
            // base; the width factor is 0 at t 0, where y is −1.
            case LoupeLensShape.Dimple:
                // Narrows toward one end of the vertical axis.
                return (s * MathF.Pow(MathF.Sin(t / 2), 1.3f), -c);
            case LoupeLensShape.Droplet:
                // A rounded superellipse with a slight three-lobed pull, tilted a little.
                float pull = 1f + 0.035f * MathF.Sin(3 * t + 1.2f);
                // Exponent 0.8 with the sign restored squares the circle slightly; y is scaled to
                // 0.76 and the result rotated by −0.17 radians.
                return Rotate(MathF.Sign(c) * MathF.Pow(MathF.Abs(c), 0.8f) * pull,
                    0.76f * MathF.Sign(s) * MathF.Pow(MathF.Abs(s), 0.8f) * pull, -0.17f);
            case LoupeLensShape.TearDrop:
                // A flattened ellipse whose lower half bulges out, tilted a little.
                float y = 0.86f * s;
                // For negative s the eighth-power term moves y toward zero, most at s −1, where y
                // goes from −0.86 to −0.41.
                if (s < 0f)
                {
                    float fourth = s * s * s * s;
                    y += 0.45f * fourth * fourth;
                }
                return Rotate(c, y, 0.2f);
            default:
                return (c, s);
        }
    }

    /// <summary>
    /// Rotation by angle radians, counter-clockwise in a y-up frame.
    /// </summary>
    private static (float X, float Y) Rotate(float x, float y, float angle)
    {
        float cos = MathF.Cos(angle), sin = MathF.Sin(angle);
        return (x * cos - y * sin, x * sin + y * cos);
    }

    /// <summary>
    /// 720 angular bins, half a degree each.
    /// </summary>
    private const int ShapeBins = 720;

    private const int OutlinePoints = 96;

    /// <summary>
    /// Samples the outline, normalises its bounding box to −1..1 on both axes, keeps the largest
    /// radius per bin, fills empty bins from their neighbours and blurs the ring twice.
    /// </summary>
    private static ShapeOutline BuildShape(LoupeLensShape shape)
    {
        var xs = new float[AngleSamples];
        var ys = new float[AngleSamples];
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < AngleSamples; i++)
        {
            (xs[i], ys[i]) = ShapePoint(shape, 2 * MathF.PI * i / AngleSamples);
            minX = Math.Min(minX, xs[i]);
            maxX = Math.Max(maxX, xs[i]);
            minY = Math.Min(minY, ys[i]);
            maxY = Math.Max(maxY, ys[i]);
        }
        float half = (maxX - minX) / 2, extent = (maxY - minY) / 2;
        var curve = new float[ShapeBins];
        for (int i = 0; i < AngleSamples; i++)
        {
            float normalisedX = (xs[i] - minX) / half - 1, normalisedY = (ys[i] - minY) / extent - 1;
            // Atan2's −π..π range maps to bins 0..720; angle 0 goes to bin 360, and the modulo
            // folds 720 back to 0.
            int bin = (int)(((MathF.Atan2(normalisedY, normalisedX) + MathF.PI) * ShapeBins / (2 * MathF.PI)) % ShapeBins);
            // When several samples hit one bin, the farthest point wins.
            curve[bin] = Math.Max(curve[bin], MathF.Sqrt(normalisedX * normalisedX + normalisedY * normalisedY));
        }
        for (int i = 0; i < ShapeBins; i++)
            if (curve[i] <= 0) curve[i] = (curve[(i + ShapeBins - 1) % ShapeBins] + curve[(i + 1) % ShapeBins]) / 2;
        var smoothed = new float[ShapeBins];
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < ShapeBins; i++)
            {
                float sum = 0;
                // A seven-bin average that wraps around the ring; the buffers swap after each
                // pass, so curve ends up holding the twice-blurred ring.
                for (int k = -3; k <= 3; k++) sum += curve[(i + k + ShapeBins) % ShapeBins];
                smoothed[i] = sum / 7;
            }
            (curve, smoothed) = (smoothed, curve);
        }
        // For the plain circle the aspect is 1.
        return new ShapeOutline(curve, extent / half);
    }

    /// <summary>
    /// About 11 samples per bin on average.
    /// </summary>
    private const int AngleSamples = 8192;
}
