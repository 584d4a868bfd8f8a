/*
 * Builds one composited bitmap of a recording preview frame on the CPU with SkiaSharp.
 * CreateFlatBitmap paints the optional under layer, then the video clipped to the card
 * (motion-blurred against the previous frame when SourceMotion is set), then the effects, card
 * light and semantic overlays, into a premultiplied GDI+ bitmap. When tilt, filters, a webcam or a
 * front overlay is set, ApplyPostStages copies that bitmap into a tightly packed byte array, runs
 * those stages in a fixed order, and writes the result to a straight-alpha bitmap. Static helpers
 * find the non-zero bounds of a BGRA buffer, premultiply inside those bounds, and clear them.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;

namespace GaldaVio.Windows;

internal sealed class RecordingGpuScene
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required BgraFrame Video { get; init; }
    public required RectangleF[] VideoSources { get; init; }
    public required RectangleF Card { get; init; }
    public required float CornerRadius { get; init; }
    public RecordingGpuLayer? Under { get; init; }
    public RecordingGpuOverlay? Effects { get; init; }
    public RecordingGpuLayer? CardLight { get; init; }
    public RecordingGpuOverlay? Semantic { get; init; }
    public RecordingGpuOverlay? Front { get; init; }
    public RecordingGpuSceneTilt? Tilt { get; init; }
    public RecordingGpuSceneFilters? Filters { get; init; }
    public RecordingGpuSceneSourceMotion? SourceMotion { get; init; }
    public RecordingWebcamSprite? Webcam { get; init; }

    /// <summary>
    /// Returns the flat bitmap as is when no post stage is set. Otherwise the flat bitmap is only
    /// an intermediate and is disposed once its pixels are copied out. In both cases the caller
    /// owns the returned bitmap.
    /// </summary>
    public Bitmap CreateBitmap()
    {
        var flat = CreateFlatBitmap();
        if (Tilt is null && Filters is null && Webcam is null && Front is null)
            return flat;
        try { return ApplyPostStages(flat); }
        finally { flat.Dispose(); }
    }

    private unsafe Bitmap ApplyPostStages(Bitmap flat)
    {
        // The working buffer packs rows at Width*4 bytes, while GDI+ rows may use a larger Stride,
        // so rows are copied one at a time. checked makes an oversized frame throw instead of
        // allocating a wrapped size.
        var rowBytes = Width * 4;
        var pixels = new byte[checked(rowBytes * Height)];
        var data = flat.LockBits(new Rectangle(0, 0, Width, Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (var row = 0; row < Height; row++)
                new ReadOnlySpan<byte>((void*)(data.Scan0 + row * data.Stride), rowBytes)
                    .CopyTo(pixels.AsSpan(row * rowBytes));
        }
        finally { flat.UnlockBits(data); }

        var drewDeviceTilt = false;
        if (Tilt is { } tilt)
        {
            using var stage = new RecordingTilt3DStage();
            var destination = new byte[pixels.Length];
            // Only the middle sample is passed on: five samples give index 2, one sample gives
            // index 0, and no samples give an empty span.
            var samples = tilt.Samples.Length == 0
                ? default
                : tilt.Samples.AsSpan(tilt.Samples.Length / 2, 1);
            // If TryRender succeeds, its output replaces the buffer and is not unpremultiplied
            // afterwards. If it returns false, the flat pixels are kept and go through the normal
            // path.
            if (stage.TryRender(pixels, Width, Height, rowBytes, tilt.Background,
                tilt.LegacyBackgroundBgra, samples, destination, rowBytes,
                tilt.Lighting, tilt.Device))
            {
                pixels = destination;
                drewDeviceTilt = true;
            }
        }
        // The flat pixels are premultiplied, while DrawFront, the webcam and the filters work on
        // this buffer as straight alpha, so each row is converted here first.
        if (!drewDeviceTilt)
        {
            for (var row = 0; row < Height; row++)
                RecordingAlpha.UnpremultiplyRow(pixels.AsSpan(row * rowBytes, rowBytes));
        }
        if (Front is { } front)
            DrawFront(pixels, front);
        if (Webcam is { TakesSceneLook: true })
            RecordingWebcamRenderer.Composite(pixels, Width, Height, rowBytes, Webcam);
        if (Filters is { } gpuFilters)
        {
            using var session = new RecordingPostProcessingSession();
            var destination = new byte[pixels.Length];
            session.Render(pixels, destination, Width, Height, rowBytes,
                gpuFilters.Timestamp100Nanoseconds, gpuFilters.Settings, CancellationToken.None);
            pixels = destination;
        }
        if (Webcam is { TakesSceneLook: false } cpuWebcam)
            RecordingWebcamRenderer.Composite(pixels, Width, Height, rowBytes, cpuWebcam);

        // The output bitmap uses straight-alpha ARGB to match the unpremultiplied buffer. It is
        // disposed only if copying fails; on success the caller owns it.
        var result = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        try
        {
            var target = result.LockBits(new Rectangle(0, 0, Width, Height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (var row = 0; row < Height; row++)
                    pixels.AsSpan(row * rowBytes, rowBytes)
                        .CopyTo(new Span<byte>((void*)(target.Scan0 + row * target.Stride), rowBytes));
            }
            finally { result.UnlockBits(target); }
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Draws the premultiplied front overlay over the straight-alpha buffer in place, using
    /// source-over at the origin with nearest sampling and no scaling. Both arrays stay pinned by
    /// fixed while Skia uses them, and front.Pixels must hold at least Width*Height*4 bytes.
    /// </summary>
    private unsafe void DrawFront(byte[] pixels, RecordingGpuOverlay front)
    {
        fixed (byte* destination = pixels)
        fixed (byte* source = front.Pixels)
        using (var surface = new SKBitmap())
        using (var overlay = new SKBitmap())
        {
            if (!surface.InstallPixels(new SKImageInfo(Width, Height, SKColorType.Bgra8888,
                SKAlphaType.Unpremul), (IntPtr)destination, Width * 4)
                || !overlay.InstallPixels(new SKImageInfo(Width, Height, SKColorType.Bgra8888,
                SKAlphaType.Premul), (IntPtr)source, Width * 4))
            {
                throw new InvalidOperationException("Could not map the preview's front layer.");
            }
            using var canvas = new SKCanvas(surface);
            canvas.DrawBitmap(overlay, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest));
            canvas.Flush();
        }
    }

    /// <summary>
    /// Without SourceMotion the video pixels are returned as they are. Otherwise the current and
    /// previous frames are copied into arrays and blurred into a new buffer. When Field is set, the
    /// motion field is then applied, with a shutter fraction taken from the timestamp gap between
    /// the two frames.
    /// </summary>
    private ReadOnlyMemory<byte> BlurredVideoOnCpu()
    {
        var scene = SourceMotion;
        if (scene is null)
            return Video.BgraPixels;
        var current = Video.BgraPixels.ToArray();
        var previous = scene.Previous.BgraPixels.ToArray();
        var blurred = new byte[current.Length];
        var rowBytes = Video.Width * 4;
        RecordingTemporalSampleRenderer.RenderRealtimePreviewSourceMotionBlurParallel(blurred,
            previous, current, Video.Width, Video.Height, rowBytes, scene.Settings,
            CancellationToken.None);
        if (scene.Field is not null)
            RecordingSourceMotionField.Apply(blurred, previous, current, Video.Width, Video.Height,
                rowBytes, scene.Settings.ShutterFraction(scene.CurrentTimestamp100Nanoseconds - scene.PreviousTimestamp100Nanoseconds),
                CancellationToken.None, scene.Settings.Film);
        return blurred;
    }

    private Bitmap CreateFlatBitmap()
    {
        // Skia draws straight into the locked GDI+ memory using its Stride, so no extra copy is
        // needed.
        var result = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        try
        {
            var data = result.LockBits(new Rectangle(0, 0, Width, Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
            try
            {
                using var surface = new SKBitmap();
                if (!surface.InstallPixels(new SKImageInfo(Width, Height, SKColorType.Bgra8888,
                    SKAlphaType.Premul), data.Scan0, data.Stride))
                    throw new InvalidOperationException("Could not map the preview snapshot.");
                using var canvas = new SKCanvas(surface);
                // Clearing first leaves any area that no layer covers fully transparent.
                canvas.Clear(SKColors.Transparent);
                if (Under is not null)
                    DrawLayer(canvas, Under.Pixels.BgraPixels, SKAlphaType.Premul, null);
                // Save and Restore keep the rounded clip to the video draws only; the overlays
                // drawn after Restore cover the whole frame.
                canvas.Save();
                var card = new SKRect(Card.Left, Card.Top, Card.Right, Card.Bottom);
                if (CornerRadius > 0)
                {
                    using var round = new SKRoundRect(card, CornerRadius, CornerRadius);
                    canvas.ClipRoundRect(round, antialias: true);
                }
                var videoPixels = BlurredVideoOnCpu();
                // Each source rectangle is scaled into the card with opacity 1/(index+1): the
                // first is opaque, the second is drawn at 0.5 (alpha 128), and the third at about
                // 0.33 (alpha 85), each over the earlier ones.
                for (var reality = 0; reality < VideoSources.Length; reality++)
                {
                    var source = VideoSources[reality];
                    DrawLayer(canvas, videoPixels, SKAlphaType.Opaque,
                        (new SKRect(source.Left, source.Top, source.Right, source.Bottom), card),
                        1f / (reality + 1));
                }
                canvas.Restore();
                if (Effects is not null)
                    DrawLayer(canvas, Effects.Pixels, SKAlphaType.Premul, null);
                if (CardLight is not null)
                    DrawLayer(canvas, CardLight.Pixels.BgraPixels, SKAlphaType.Premul, null);
                if (Semantic is not null)
                    DrawLayer(canvas, Semantic.Pixels, SKAlphaType.Premul, null);
                canvas.Flush();
            }
            finally { result.UnlockBits(data); }
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Every layer, the video included, is mapped as a Width by Height BGRA buffer with stride
    /// Width*4, pinned for the duration of the draw. Opacity becomes the paint's alpha. A mapping
    /// scales a source rectangle onto a destination with Catmull-Rom resampling; without one the
    /// layer is drawn 1:1 at the origin.
    /// </summary>
    private unsafe void DrawLayer(SKCanvas canvas, ReadOnlyMemory<byte> pixels,
        SKAlphaType alpha, (SKRect Source, SKRect Destination)? mapping, float opacity = 1f)
    {
        using var handle = pixels.Pin();
        using var bitmap = new SKBitmap();
        if (!bitmap.InstallPixels(new SKImageInfo(Width, Height, SKColorType.Bgra8888,
            alpha), (IntPtr)handle.Pointer, Width * 4))
            throw new InvalidOperationException("Could not map a preview layer.");
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White.WithAlpha((byte)Math.Round(opacity * 255)) };
        if (mapping.HasValue)
            canvas.DrawBitmap(bitmap, mapping.Value.Source, mapping.Value.Destination,
                new SKSamplingOptions(SKCubicResampler.CatmullRom), paint);
        else
            canvas.DrawBitmap(bitmap, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), paint);
    }

    /// <summary>
    /// Any 32-bit pixel that is not zero counts as content. The scan finds the first and last
    /// non-empty rows, returning null when every pixel is zero, then takes the smallest first
    /// column and largest last column over those rows. Right and bottom are exclusive: in a 4-wide
    /// buffer where only pixel (2,1) is set, the result is left 2, top 1, right 3, bottom 2.
    /// </summary>
    public static ImagePixelRect? FindContentBounds(byte[] pixels, int width, int height)
    {
        var px = MemoryMarshal.Cast<byte, uint>(pixels.AsSpan(0, checked(width * height * 4)));
        var top = 0; while (top < height && px.Slice(top * width, width).IndexOfAnyExcept(0u) < 0) top++;
        if (top == height) return null;
        var bottom = height;
        while (px.Slice((bottom - 1) * width, width).IndexOfAnyExcept(0u) < 0) bottom--;
        var left = width; var right = 0;
        for (var y = top; y < bottom; y++)
        {
            var row = px.Slice(y * width, width);
            var first = row.IndexOfAnyExcept(0u);
            if (first < 0) continue;
            if (first < left) left = first;
            var after = row.LastIndexOfAnyExcept(0u) + 1;
            if (after > right) right = after;
        }
        return new ImagePixelRect(left, top, right, bottom);
    }

    /// <summary>
    /// Works on whole pixels inside the bounds. Opaque pixels are skipped and alpha-0 pixels become
    /// 0. Every other channel is scaled by alpha with rounding, e.g. channel 200 with alpha 128
    /// gives (25600+127)/255 = 100.
    /// </summary>
    public static void PremultiplyInPlace(byte[] pixels, int width, ImagePixelRect bounds)
    {
        var p = MemoryMarshal.Cast<byte, uint>(pixels.AsSpan());
        for (var y = bounds.Top; y < bounds.Bottom; y++)
        {
            var row = p.Slice(y * width + bounds.Left, bounds.Width);
            for (var i = 0; i < row.Length; i++)
            {
                var c = row[i]; var a = c >> 24;
                if (a == 255) continue;
                row[i] = a == 0 ? 0u
                    : (a << 24) | (((c >> 16 & 255) * a + 127) / 255 << 16)
                    | (((c >> 8 & 255) * a + 127) / 255 << 8) | (((c & 255) * a + 127) / 255);
            }
        }
    }

    /// <summary>
    /// Zeroes only the bytes inside the bounds, row by row, starting at byte (y*width+Left)*4.
    /// </summary>
    public static void Clear(byte[] pixels, int width, ImagePixelRect bounds)
    {
        for (var y = bounds.Top; y < bounds.Bottom; y++)
            pixels.AsSpan((y * width + bounds.Left) * 4, bounds.Width * 4).Clear();
    }
}
