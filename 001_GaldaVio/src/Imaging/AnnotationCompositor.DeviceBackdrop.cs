using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    /// <summary>
    /// What stands behind the device in its scene: the settings' backdrop, a solid colour, a
    /// diagonal linear gradient or a radial one from the centre. The canvas backdrop (the image's
    /// own background) and the transparent one leave the scene clear.
    /// </summary>
    private static void RenderBackPasses(SKCanvas canvas, int width, int height, DeviceFrameSettings settings)
    {
        var backdrop = DeviceBackdrops.Resolve(settings.Backdrop);
        static SKColor Colour(uint bgra) => new((byte)(bgra >> 16), (byte)(bgra >> 8), (byte)bgra, (byte)(bgra >> 24));
        using var paint = new SKPaint { IsAntialias = true, IsDither = true };
        switch (backdrop.Kind)
        {
            case DeviceBackdropKind.Solid:
                paint.Color = Colour(backdrop.From);
                break;
            case DeviceBackdropKind.Custom:
                paint.Color = Colour(settings.BackdropBgra | 0xFF000000u);
                break;
            case DeviceBackdropKind.Linear:
                paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(width, height),
                    [Colour(backdrop.From), Colour(backdrop.To)], SKShaderTileMode.Clamp);
                break;
            case DeviceBackdropKind.Radial:
                paint.Shader = SKShader.CreateRadialGradient(new SKPoint(width / 2f, height / 2f),
                    MathF.Max(1, MathF.Sqrt(width * width + height * height) / 2f),
                    [Colour(backdrop.From), Colour(backdrop.To)], SKShaderTileMode.Clamp);
                break;
            default:
                return;
        }

        canvas.DrawRect(SKRect.Create(width, height), paint);
    }
}
