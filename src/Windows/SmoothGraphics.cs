/*
 * Paints antialiased content clipped to a rounded rectangle. ClipRounded paints the body through a
 * rectangular clip with the corner squares cut out. For each corner square, PaintThroughLayer
 * repeats the paint into an offscreen premultiplied bitmap, ApplyCoverage fades its pixels by the
 * distance SignedDistance reports, and the result is copied onto the target pixel for pixel. A
 * per-thread cached bitmap, guarded by an in-use flag, backs those layers. When the target has a
 * transform, scale or non-pixel unit, painting falls back to a path clip.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace GaldaVio.Windows;

internal static class SmoothGraphics
{
    /// <summary>
    /// Largest layer kept in the per-thread cache: 3,686,400 pixels, about 14 MB at four bytes
    /// each. Larger corners get a bitmap that is created and disposed per call.
    /// </summary>
    private const long MaxCachedLayerPixels = 2560L * 1440L;

    /// <summary>
    /// Thread-static, so each thread keeps its own cached layer.
    /// </summary>
    [ThreadStatic]
    private static Bitmap? s_layer;

    /// <summary>
    /// Set while the cached layer is drawing, so a paint callback that calls ClipRounded again on
    /// this thread gets a separate bitmap instead of overwriting this one.
    /// </summary>
    [ThreadStatic]
    private static bool s_layerInUse;

    public static void Prepare(Graphics graphics)
    {
        ArgumentNullException.ThrowIfNull(graphics);

        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    }

    /// <summary>
    /// Paints within a rounded rectangle. The body without its corner squares
    /// is clipped directly; each corner square is painted into an offscreen
    /// premultiplied layer whose pixels are scaled by their coverage of the
    /// rounded outline before the layer is composited onto the target.
    /// </summary>
    public static void ClipRounded(
        Graphics target,
        RectangleF bounds,
        float radius,
        Action<Graphics> paint,
        RectangleF? area = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(paint);
        if (bounds.Width <= 0f || bounds.Height <= 0f)
        {
            return;
        }

        // Limits the radius to half the shorter side, so opposite arcs at most meet; a 100 by 40
        // rectangle with radius 30 gets radius 20.
        radius = Math.Clamp(radius, 0f, Math.Min(bounds.Width, bounds.Height) / 2f);
        // The pixel math below treats page coordinates as device pixels, so any scale, unit or
        // transform uses the path clip instead.
        if (!IsUntransformed(target))
        {
            ClipToPath(target, bounds, radius, paint);
            return;
        }

        var region = RectangleF.Intersect(target.VisibleClipBounds, bounds);
        if (area is { } requested)
        {
            region = RectangleF.Intersect(region, requested);
        }

        if (region.Width <= 0f || region.Height <= 0f)
        {
            return;
        }

        // Radii under half a pixel get no corner squares, so the region is painted as a plain
        // rectangle.
        var corners = radius < 0.5f ? Array.Empty<Rectangle>() : CornerSquares(bounds, radius);
        var state = target.Save();
        try
        {
            // Cutting the corner squares out of the body keeps those pixels from being painted
            // twice, once hard-clipped and once through the layer.
            using var body = new Region(region);
            foreach (var corner in corners)
            {
                body.Exclude(corner);
            }

            target.SetClip(body, CombineMode.Intersect);
            // The callback runs here and again for each visible corner, so it must draw the same
            // content in target coordinates every time.
            paint(target);
        }
        finally
        {
            target.Restore(state);
        }

        // Rounds the painted region outward to whole pixels, so partly covered edge pixels still
        // get their corner pass.
        var invalidated = Rectangle.FromLTRB(
            (int)MathF.Floor(region.Left),
            (int)MathF.Floor(region.Top),
            (int)MathF.Ceiling(region.Right),
            (int)MathF.Ceiling(region.Bottom));
        foreach (var corner in corners)
        {
            var pixels = Rectangle.Intersect(corner, invalidated);
            if (pixels.Width > 0 && pixels.Height > 0)
            {
                PaintThroughLayer(target, pixels, bounds, radius, paint);
            }
        }
    }

    /// <summary>
    /// Builds whole-pixel squares from each outer corner to radius inward, rounded outward. The
    /// right and bottom insets are held at or past the left and top ones, so squares on a narrow
    /// shape abut rather than overlap. For example, left 0.2, width 15 and radius 7.5 give a left
    /// square ending at 8 and a floored right inset of 7, which is raised to 8.
    /// </summary>
    private static Rectangle[] CornerSquares(RectangleF bounds, float radius)
    {
        var originX = (int)MathF.Floor(bounds.Left);
        var originY = (int)MathF.Floor(bounds.Top);
        var limitX = (int)MathF.Ceiling(bounds.Right);
        var limitY = (int)MathF.Ceiling(bounds.Bottom);
        var insetX = (int)MathF.Ceiling(bounds.Left + radius);
        var insetY = (int)MathF.Ceiling(bounds.Top + radius);
        var rightInset = Math.Max(insetX, (int)MathF.Floor(bounds.Right - radius));
        var bottomInset = Math.Max(insetY, (int)MathF.Floor(bounds.Bottom - radius));

        return
        [
            Rectangle.FromLTRB(originX, originY, insetX, insetY),
            Rectangle.FromLTRB(rightInset, originY, limitX, insetY),
            Rectangle.FromLTRB(originX, bottomInset, insetX, limitY),
            Rectangle.FromLTRB(rightInset, bottomInset, limitX, limitY)
        ];
    }

    /// <summary>
    /// The Matrix copy read from Transform is disposed after the identity check.
    /// </summary>
    private static bool IsUntransformed(Graphics graphics)
    {
        if (graphics.PageUnit is not (GraphicsUnit.Display or GraphicsUnit.Pixel) ||
            Math.Abs(graphics.PageScale - 1f) > 0.0001f)
        {
            return false;
        }

        using var transform = graphics.Transform;
        return transform.IsIdentity;
    }

    private static void ClipToPath(
        Graphics target,
        RectangleF bounds,
        float radius,
        Action<Graphics> paint)
    {
        using var path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, radius);
        var state = target.Save();
        try
        {
            target.SetClip(path, CombineMode.Intersect);
            paint(target);
        }
        finally
        {
            target.Restore(state);
        }
    }

    /// <summary>
    /// Uses the cached layer unless it is already in use further up this thread's stack or the
    /// corner exceeds the cache cap; in those cases a one-off bitmap is created and the using
    /// disposes it.
    /// </summary>
    private static void PaintThroughLayer(
        Graphics target,
        Rectangle pixels,
        RectangleF bounds,
        float radius,
        Action<Graphics> paint)
    {
        var ownsReusableLayer = !s_layerInUse &&
            (long)pixels.Width * pixels.Height <= MaxCachedLayerPixels;
        using var oversizedLayer = ownsReusableLayer
            ? null
            : new Bitmap(pixels.Width, pixels.Height, PixelFormat.Format32bppPArgb);
        // A rented layer can be larger than the corner; only its top-left area of pixels.Size is
        // cleared, painted, masked and copied.
        var layer = oversizedLayer ?? RentLayer(pixels.Size);
        if (ownsReusableLayer)
        {
            s_layerInUse = true;
        }
        try
        {
            // Matching the target's DPI keeps DPI-dependent sizes, such as point-sized fonts, the
            // same in the layer as in the body.
            if (layer.HorizontalResolution != target.DpiX ||
                layer.VerticalResolution != target.DpiY)
            {
                layer.SetResolution(target.DpiX, target.DpiY);
            }

            using (var graphics = Graphics.FromImage(layer))
            {
                var localPixels = new Rectangle(Point.Empty, pixels.Size);
                graphics.SetClip(localPixels);
                // The clear needs SourceCopy, because filling with transparent under SourceOver
                // would leave the previous corner's pixels in place.
                graphics.CompositingMode = CompositingMode.SourceCopy;
                using (var clear = new SolidBrush(Color.Transparent))
                {
                    graphics.FillRectangle(clear, localPixels);
                }

                graphics.CompositingMode = CompositingMode.SourceOver;
                // Copying the target's rendering settings makes the corner's antialiasing and text
                // match the body that was painted directly.
                graphics.SmoothingMode = target.SmoothingMode;
                graphics.PixelOffsetMode = target.PixelOffsetMode;
                graphics.InterpolationMode = target.InterpolationMode;
                graphics.CompositingQuality = target.CompositingQuality;
                graphics.TextRenderingHint = target.TextRenderingHint;
                graphics.TextContrast = target.TextContrast;
                // Shifts the origin so the callback's target coordinates land on the layer's
                // top-left pixel.
                graphics.TranslateTransform(-pixels.X, -pixels.Y);
                paint(graphics);
            }

            ApplyCoverage(layer, pixels, bounds, radius);

            var state = target.Save();
            try
            {
                target.CompositingMode = CompositingMode.SourceOver;
                // Nearest-neighbour sampling with a half-pixel offset copies the layer one to one,
                // so the masked edge is not resampled.
                target.InterpolationMode = InterpolationMode.NearestNeighbor;
                target.PixelOffsetMode = PixelOffsetMode.Half;
                target.DrawImage(
                    layer,
                    pixels,
                    0,
                    0,
                    pixels.Width,
                    pixels.Height,
                    GraphicsUnit.Pixel);
            }
            finally
            {
                target.Restore(state);
            }
        }
        finally
        {
            if (ownsReusableLayer)
            {
                s_layerInUse = false;
            }
        }
    }

    /// <summary>
    /// Grows the cache to the larger width and height of the old and new requests, so alternating
    /// wide and tall corners settle on one bitmap. If that exceeds the cap, the exact size is used
    /// instead: a cached 3000 by 100 layer and a 100 by 2000 request would give 6,000,000 pixels,
    /// so the layer becomes 100 by 2000.
    /// </summary>
    private static Bitmap RentLayer(Size size)
    {
        var layer = s_layer;
        if (layer is not null && layer.Width >= size.Width && layer.Height >= size.Height)
        {
            return layer;
        }

        var width = Math.Max(size.Width, s_layer?.Width ?? 0);
        var height = Math.Max(size.Height, s_layer?.Height ?? 0);
        if ((long)width * height > MaxCachedLayerPixels)
        {
            width = size.Width;
            height = size.Height;
        }

        s_layer?.Dispose();
        s_layer = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        return s_layer;
    }

    /// <summary>
    /// Locks only the used top-left area in the premultiplied format that MaskSpan writes, and
    /// unlocks it even if masking throws.
    /// </summary>
    private static unsafe void ApplyCoverage(
        Bitmap layer,
        Rectangle pixels,
        RectangleF bounds,
        float radius)
    {
        var data = layer.LockBits(
            new Rectangle(Point.Empty, pixels.Size),
            ImageLockMode.ReadWrite,
            PixelFormat.Format32bppPArgb);
        try
        {
            // Only a radius-wide horizontal band is arc-shaped; the span between
            // the two bands is the fully convex interior.
            var radial = MathF.Ceiling(radius) + 1f;
            var flatStart = Math.Clamp(
                (int)MathF.Ceiling(bounds.Left + radial - pixels.X),
                0,
                pixels.Width);
            // Clamping to at least flatStart keeps the left and right bands from overlapping or
            // reversing when they are wider than the layer.
            var flatEnd = Math.Clamp(
                (int)MathF.Floor(bounds.Right - radial - pixels.X),
                flatStart,
                pixels.Width);

            for (var row = 0; row < pixels.Height; ++row)
            {
                var scan = (byte*)(data.Scan0 + row * data.Stride);
                var y = pixels.Y + row + 0.5f;
                if (y < bounds.Top + radial || y > bounds.Bottom - radial)
                {
                    MaskSpan(scan, 0, pixels.Width, pixels.X, y, bounds, radius);
                    continue;
                }

                MaskSpan(scan, 0, flatStart, pixels.X, y, bounds, radius);
                MaskSpan(scan, flatEnd, pixels.Width, pixels.X, y, bounds, radius);
            }
        }
        finally
        {
            layer.UnlockBits(data);
        }
    }

    /// <summary>
    /// Coverage is 0.5 minus the signed distance at each pixel centre. At -0.5 or less the pixel is
    /// left unchanged, at 0.5 or more all four bytes are zeroed, and in between every byte is
    /// scaled; for example, alpha 0.3 turns 200 into 60.
    /// </summary>
    private static unsafe void MaskSpan(
        byte* row,
        int start,
        int end,
        int originX,
        float centerY,
        RectangleF bounds,
        float radius)
    {
        for (var x = start; x < end; ++x)
        {
            var alpha = Math.Clamp(
                0.5f - SignedDistance(originX + x + 0.5f, centerY, bounds, radius),
                0f,
                1f);
            if (alpha >= 1f)
            {
                continue;
            }

            // Four bytes per pixel, stored in memory as blue, green, red, alpha.
            var pixel = row + x * 4;
            if (alpha <= 0f)
            {
                *(int*)pixel = 0;
                continue;
            }

            // Premultiply the coverage for every channel; copying RGB alone
            // leaves an opaque, unpremultiplied edge pixel.
            *pixel = (byte)(pixel[0] * alpha + 0.5f);
            pixel[1] = (byte)(pixel[1] * alpha + 0.5f);
            pixel[2] = (byte)(pixel[2] * alpha + 0.5f);
            pixel[3] = (byte)(pixel[3] * alpha + 0.5f);
        }
    }

    /// <summary>
    /// Returns the distance from a point to the rounded outline: negative inside, zero on it,
    /// positive outside. For bounds 0,0,100,50 and radius 10, the point 2.5,3.5 gives dx 7.5 and dy
    /// 6.5, a corner length of about 9.92 and a result of about -0.08, so about 58 percent coverage
    /// is kept.
    /// </summary>
    private static float SignedDistance(
        float x,
        float y,
        RectangleF bounds,
        float radius)
    {
        var halfWidth = bounds.Width / 2f;
        var halfHeight = bounds.Height / 2f;
        var dx = MathF.Abs(x - (bounds.Left + halfWidth)) - halfWidth + radius;
        var dy = MathF.Abs(y - (bounds.Top + halfHeight)) - halfHeight + radius;
        var outsideX = MathF.Max(dx, 0f);
        var outsideY = MathF.Max(dy, 0f);
        // The square root measures distance past the inner corner square; the Min term adds the
        // negative depth for points inside on both axes.
        return MathF.Sqrt(outsideX * outsideX + outsideY * outsideY) +
            MathF.Min(MathF.Max(dx, dy), 0f) -
            radius;
    }
}
