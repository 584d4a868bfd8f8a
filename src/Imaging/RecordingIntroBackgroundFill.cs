using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// Puts the intro background into a BGRA destination and measures its average color.
/// </summary>
internal static class RecordingIntroBackgroundFill
{
    /// <summary>
    /// The sample lattice for the mean color has a 16:9 aspect.
    /// </summary>
    private const int MeanSamplesX = 32;
    private const int MeanSamplesY = 18;

    /// <summary>
    /// Opaque near-black fallback average used when the background shows no visible color.
    /// </summary>
    private const uint TransparentMeanBgra = 0xFF15171Cu;

    /// <summary>
    /// Writes the background into the framebuffer. Opaque stages are copied row by row;
    /// translucent ones are drawn over a cleared canvas.
    /// </summary>
    public static unsafe void Fill(SKCanvas canvas, byte[] destination, int width, int height, int stride, RecordingBackground background)
    {
        if (background.Kind == RecordingBackgroundKind.Transparent)
        {
            // Transparent leaves the framebuffer untouched and only clears the canvas. Callers
            // that need bytes in the destination must rely on the canvas being backed by it.
            canvas.Clear(SKColors.Transparent);
            return;
        }

        var pixels = RecordingBackgroundRenderer.GetStage(background, width, height);
        var rowBytes = width * 4;
        if (background.IsOpaque)
        {
            for (var y = 0; y < height; y++)
            {
                // Copies per row because the destination stride can be larger than width × 4.
                Buffer.BlockCopy(pixels, y * rowBytes, destination, y * stride, rowBytes);
            }
            return;
        }

        canvas.Clear(SKColors.Transparent);
        // The stage array stays pinned only inside this block, so the image must be drawn and
        // flushed before it ends.
        fixed (byte* source = pixels)
        using (var image = SKImage.FromPixels(new(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul), (nint)source, rowBytes))
        {
            if (image is not null)
            {
                // Flush while the stage buffer is still pinned.
                canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
                canvas.Flush();
            }
        }
    }

    /// <summary>
    /// Average color of the background: the solid value when it is opaque, otherwise an
    /// alpha-weighted mean over a 32×18 sample lattice. Falls back to a fixed near-black
    /// when the samples are almost transparent.
    /// </summary>
    public static uint MeanBgra(RecordingBackground background, int width, int height)
    {
        switch (background.Kind)
        {
            case RecordingBackgroundKind.Transparent:
                return TransparentMeanBgra;
            // A solid color counts as opaque only when its top byte, alpha, is 255; translucent
            // solids fall through to sampling.
            case RecordingBackgroundKind.Solid when background.SolidBgra >> 24 == 255:
                return background.SolidBgra;
        }

        var pixels = RecordingBackgroundRenderer.GetStage(background, width, height);
        ulong blue = 0, green = 0, red = 0, alphaSum = 0;
        for (var j = 0; j < MeanSamplesY; j++)
        {
            // Samples the center of each lattice cell, clamped in case rounding reaches the edge.
            var sampleY = Math.Min(height - 1, (int)((j + 0.5) * height / MeanSamplesY));
            for (var i = 0; i < MeanSamplesX; i++)
            {
                var sampleX = Math.Min(width - 1, (int)((i + 0.5) * width / MeanSamplesX));
                var offset = (sampleY * width + sampleX) * 4;
                var alpha = (ulong)pixels[offset + 3];
                red += pixels[offset + 2] * alpha;
                green += pixels[offset + 1] * alpha;
                blue += pixels[offset] * alpha;
                alphaSum += alpha;
            }
        }

        // Needs an average alpha of at least 85 out of 255, about one third; below that the fixed
        // fallback is used.
        if (alphaSum < MeanSamplesX * MeanSamplesY * 85UL)
        {
            return TransparentMeanBgra;
        }

        // Channels are weighted by alpha, so transparent samples add nothing; the result is always
        // opaque.
        return 0xFF000000u | ((uint)(red / alphaSum) << 16) | ((uint)(green / alphaSum) << 8) | (uint)(blue / alphaSum);
    }

    /// <summary>
    /// Converts each row of the destination from premultiplied to straight alpha.
    /// </summary>
    public static void Unpremultiply(byte[] destination, int width, int height, int stride)
    {
        var rowBytes = width * 4;
        for (var y = 0; y < height; y++)
        {
            // Only the width × 4 payload of each row is converted; padding bytes in the stride are
            // left unchanged.
            RecordingAlpha.UnpremultiplyRow(destination.AsSpan(y * stride, rowBytes));
        }
    }
}
