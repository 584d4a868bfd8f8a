/*
 * Produces straight-alpha BGRA pixel buffers for a recording background and keeps a small
 * most-recently-used cache of them. GetStage looks for an entry with the same size whose
 * background passes RendersSameAs, and moves a hit to the front. On a miss it calls Render,
 * inserts the result at the front and trims the list by entry count and byte total. A timer
 * started on the first miss clears the cache once no lookup has happened for a minute. CopyStage
 * and FillBackdropFrame copy a cached stage into a caller's strided frame, while RenderSwatch
 * skips the cache.
 */
using System.Buffers;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// Rasterizes the authored recording background as straight BGRA. The result is cached per
/// stage dimensions and equivalent background.
/// </summary>
internal static class RecordingBackgroundRenderer
{
    /// <summary>
    /// Keeps the background itself so later lookups can compare it with RendersSameAs instead of by
    /// reference.
    /// </summary>
    private sealed record CacheEntry(
        RecordingBackground Background,
        int Width,
        int Height,
        byte[] Pixels);

    /// <summary>
    /// Guards Cache, s_lastAccess and s_idleTrim, which both callers and the timer callback on a
    /// thread-pool thread read and write.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// Ordered most recently used first, so eviction trims from the tail.
    /// </summary>
    private static readonly List<CacheEntry> Cache = [];
    // Retain a few recent stages and drop them after a minute without access.
    private const int MaximumCachedEntries = 3;
    /// <summary>
    /// 201,326,592 bytes, counted over the pixel arrays only.
    /// </summary>
    private const long MaximumCachedBytes = 192L * 1024 * 1024;
    private const long IdleTrimMilliseconds = 60_000;
    private static long s_lastAccess;
    private static System.Threading.Timer? s_idleTrim;

    /// <summary>
    /// Returns the shared cached array itself, so a write into it would change what later lookups
    /// of the same stage receive.
    /// </summary>
    public static byte[] GetStage(RecordingBackground background, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(background);
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        lock (CacheGate)
        {
            // Stamped on hits and misses alike, so the idle timer measures time since any use.
            s_lastAccess = Environment.TickCount64;
            for (var index = 0; index < Cache.Count; index++)
            {
                var cached = Cache[index];
                if (cached.Width != width || cached.Height != height || !cached.Background.RendersSameAs(background))
                {
                    continue;
                }
                // Move-to-front keeps the list in recency order, which the eviction loop relies
                // on.
                if (index > 0)
                {
                    Cache.RemoveAt(index);
                    Cache.Insert(0, cached);
                }
                return cached.Pixels;
            }

            var pixels = Render(background, width, height);
            Cache.Insert(0, new CacheEntry(background, width, height, pixels));
            // Sums sizes from newest to oldest and cuts off the first index past three entries or
            // past the byte bound, along with everything older. Example: two 7680x4320 stages are
            // 132,710,400 bytes each, so the second brings the total to 265,420,800 and is
            // dropped.
            long resident = 0;
            for (var index = 0; index < Cache.Count; index++)
            {
                resident += Cache[index].Pixels.Length;
                if (index >= MaximumCachedEntries || (resident > MaximumCachedBytes && index > 0))
                {
                    // Preserve the hottest entry even if it alone exceeds the byte bound.
                    Cache.RemoveRange(index, Cache.Count - index);
                    break;
                }
            }

            // Ticks every 30 seconds; it is created lazily and created again after TrimIfIdle
            // disposes it.
            s_idleTrim ??= new System.Threading.Timer(_ => TrimIfIdle(), null, 30_000, 30_000);
            return pixels;
        }
    }

    private static void TrimIfIdle()
    {
        lock (CacheGate)
        {
            // With 30-second ticks and a 60-second threshold, the clear lands between 60 and 90
            // seconds after the last lookup.
            if (Environment.TickCount64 - s_lastAccess < IdleTrimMilliseconds)
            {
                return;
            }

            Cache.Clear();
            s_idleTrim?.Dispose();
            s_idleTrim = null;
        }
    }

    public static void CopyStage(RecordingBackground background, byte[] destination, int width, int height, int stride)
    {
        var staged = GetStage(background, width, height);
        // Stage rows are packed at width*4 bytes, while destination rows may carry padding.
        var rowBytes = checked(width * 4);
        if (stride == rowBytes)
        {
            Buffer.BlockCopy(staged, 0, destination, 0, rowBytes * height);
            return;
        }
        // Copies row by row, leaving destination padding bytes untouched.
        for (var row = 0; row < height; row++)
        {
            Buffer.BlockCopy(staged, row * rowBytes, destination, row * stride, rowBytes);
        }
    }

    public static void FillBackdropFrame(
        byte[] destination,
        int width,
        int height,
        int stride,
        RecordingEditState state)
    {
        // Tilted frames and transparent backgrounds get an all-zero backdrop, bounded by the array
        // length.
        if (state.Tilt3D.Enabled || state.Background.Kind == RecordingBackgroundKind.Transparent)
        {
            Array.Clear(destination, 0, Math.Min(destination.Length, checked(stride * height)));
            return;
        }

        CopyStage(state.Background, destination, width, height, stride);
    }

    public static byte[] RenderSwatch(RecordingBackground background, int width, int height)
        => Render(background, width, height);

    private static byte[] Render(RecordingBackground background, int width, int height)
    {
        // The zero-filled array is already fully transparent, so the transparent case returns it
        // unpainted.
        var pixels = new byte[checked(width * 4 * height)];
        if (background.Kind == RecordingBackgroundKind.Transparent)
        {
            return pixels;
        }

        unsafe
        {
            // Pinning lets Skia draw straight into the managed array, with rows packed at width*4
            // bytes.
            fixed (byte* start = pixels)
            {
                var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using var bitmap = new SKBitmap();
                if (!bitmap.InstallPixels(info, (nint)start, width * 4))
                {
                    throw new InvalidOperationException("Could not map the recording background surface.");
                }
                using var canvas = new SKCanvas(bitmap);
                // Every case paints over this transparent base; an image that fails to decode
                // leaves it as it is.
                canvas.Clear(SKColors.Transparent);
                switch (background.Kind)
                {
                    case RecordingBackgroundKind.Solid:
                        canvas.Clear(FromBgra(background.SolidBgra));
                        break;
                    case RecordingBackgroundKind.Gradient:
                        // A device gradient takes priority over the preset found by GradientId.
                        var deviceGradient = background.DeviceGradient;
                        if (deviceGradient is not null)
                        {
                            AnnotationCompositor.PaintDeviceBackdrop(canvas, width, height, deviceGradient);
                        }
                        else
                        {
                            DrawGradient(canvas, BackgroundGradientPresets.Find(background.GradientId), width, height);
                        }

                        break;
                    case RecordingBackgroundKind.Image:
                        DrawImage(canvas, background, width, height);
                        break;
                }
                canvas.Flush();
            }
        }

        // Full-alpha pixels come out unchanged when unpremultiplied, so opaque results skip the
        // pass.
        if (!background.IsOpaque)
        {
            // Skia renders premultiplied alpha; the returned BGRA is straight.
            Tilt3DPixelConversion.Unpremultiply(pixels);
        }
        return pixels;
    }

    private static void DrawGradient(SKCanvas canvas, BackgroundGradientPreset preset, int width, int height)
    {
        // The angle runs clockwise from up: 0 degrees gives the direction (0, -1), so the gradient
        // goes from the bottom edge to the top, and 90 degrees goes left to right.
        var angle = preset.AngleDegrees * Math.PI / 180.0;
        var directionX = (float)Math.Sin(angle);
        var directionY = (float)-Math.Cos(angle);
        // Enough travel to cover every corner at an arbitrary angle.
        var extent = Math.Abs(width * directionX) + Math.Abs(height * directionY);
        // Example: at 90 degrees on 1920x1080, extent is 1920 and the endpoints are (0, 540) and
        // (1920, 540); Clamp holds the end colors beyond them.
        var centerX = width / 2f;
        var centerY = height / 2f;
        var dx = directionX * extent / 2f;
        var dy = directionY * extent / 2f;
        var colors = preset.Stops.Select(stop => FromRgb(stop.Rgb)).ToArray();
        var positions = preset.Stops.Select(stop => stop.Position).ToArray();
        using var shader = SKShader.CreateLinearGradient(
            new SKPoint(centerX - dx, centerY - dy),
            new SKPoint(centerX + dx, centerY + dy),
            colors,
            positions,
            SKShaderTileMode.Clamp);
        using var paint = new SKPaint { Shader = shader, IsDither = true, IsAntialias = false };
        canvas.DrawRect(0, 0, width, height, paint);

        var glow = preset.Glow;
        // The glow fades radially from the preset color at its alpha down to zero alpha. Its
        // radius is a fraction of the longer side and at least one pixel.
        if (glow is { } activeGlow)
        {
            var glowColor = FromRgb(activeGlow.Rgb).WithAlpha(activeGlow.Alpha);
            using var glowShader = SKShader.CreateRadialGradient(
                new SKPoint(activeGlow.CenterX * width, activeGlow.CenterY * height),
                Math.Max(1, activeGlow.Radius * Math.Max(width, height)),
                [glowColor, glowColor.WithAlpha(0)],
                [0f, 1f],
                SKShaderTileMode.Clamp);
            using var glowPaint = new SKPaint { Shader = glowShader, IsDither = true };
            canvas.DrawRect(0, 0, width, height, glowPaint);
        }
    }

    private static void DrawImage(SKCanvas canvas, RecordingBackground background, int width, int height)
    {
        using var decoded = SKBitmap.Decode(background.ImagePng);
        if (decoded is null || decoded.Width <= 0 || decoded.Height <= 0)
        {
            return;
        }

        using var paint = new SKPaint { IsAntialias = true };
        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
        // Repeat tiles the image at its own size from the top-left, and the canvas clips the last
        // row and column.
        if (background.ImageScale == CanvasBackgroundImageScaleMode.Repeat)
        {
            for (var y = 0; y < height; y += decoded.Height)
            {
                for (var x = 0; x < width; x += decoded.Width)
                {
                    canvas.DrawBitmap(decoded, x, y, sampling, paint);
                }
            }
            return;
        }

        // Other modes draw the image once into a rectangle worked out from both sizes, the mode
        // and the alignment.
        var destination = AnnotationCompositor.ResolveCanvasBackgroundImageRect(
            decoded.Width,
            decoded.Height,
            width,
            height,
            background.ImageScale,
            background.ImageAlignment);
        canvas.DrawBitmap(decoded, destination, sampling, paint);
    }

    /// <summary>
    /// The top byte is alpha, followed by red, green and blue in descending order.
    /// </summary>
    private static SKColor FromBgra(uint bgra)
        => new((byte)(bgra >> 16), (byte)(bgra >> 8), (byte)bgra, (byte)(bgra >> 24));

    private static SKColor FromRgb(uint rgb)
        => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
