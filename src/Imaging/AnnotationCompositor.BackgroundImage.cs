using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    /// <summary>
    /// Lays the canvas's background picture over the straight-alpha BGRA backdrop: placed by the
    /// style's scale mode and alignment (see <see cref="ResolveCanvasBackgroundImageRect"/>), or
    /// tiled from the top-left corner when the mode is Repeat. A picture that does not decode
    /// leaves the backdrop as it is.
    /// </summary>
    private static void CompositeCanvasBackgroundImage(
        byte[] pixels,
        int width,
        int height,
        CanvasVisualStyle style,
        AnnotationDecodedImageCache? decodedImages)
    {
        if (width <= 0 || height <= 0) return;
        var decoded = decodedImages?.GetOrDecode(style.BackgroundImagePng)
            ?? AnnotationDecodedImageCache.Decode(style.BackgroundImagePng);
        if (decoded is null) return;

        using var image = SKImage.FromPixelCopy(
            new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul), decoded.BgraPixels);
        using var layer = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(layer))
        {
            canvas.Clear(SKColors.Transparent);
            var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
            if (style.BackgroundImageScaleMode == CanvasBackgroundImageScaleMode.Repeat)
            {
                using var shader = image.ToShader(SKShaderTileMode.Repeat, SKShaderTileMode.Repeat, sampling);
                using var paint = new SKPaint { Shader = shader };
                canvas.DrawRect(SKRect.Create(width, height), paint);
            }
            else
            {
                var rect = ResolveCanvasBackgroundImageRect(decoded.Width, decoded.Height, width, height,
                    style.BackgroundImageScaleMode, style.BackgroundImageAlignment);
                canvas.DrawImage(image, rect, sampling);
            }

            canvas.Flush();
        }

        var drawn = layer.GetPixelSpan();
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var source = y * layer.RowBytes + x * 4;
                var alpha = drawn[source + 3];
                if (alpha == 0) continue;
                // The layer is premultiplied and BlendPixel takes straight colour.
                BlendPixel(pixels, (y * width + x) * 4,
                    Unpremultiply(drawn[source], alpha), Unpremultiply(drawn[source + 1], alpha), Unpremultiply(drawn[source + 2], alpha),
                    alpha, 255);
            }
        }
    }
}
