using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    /// <summary>
    /// What stands behind the device in its scene: the settings' backdrop, painted by
    /// <see cref="PaintDeviceBackdrop"/> (the custom kind in the settings' own colour). The canvas
    /// backdrop (the image's own background) and the transparent one leave the scene clear.
    /// </summary>
    private static void RenderBackPasses(SKCanvas canvas, int width, int height, DeviceFrameSettings settings)
    {
        var backdrop = DeviceBackdrops.Resolve(settings.Backdrop);
        if (backdrop.Kind is DeviceBackdropKind.Canvas or DeviceBackdropKind.Transparent) return;
        var custom = settings.BackdropBgra | 0xFF000000u;
        PaintDeviceBackdrop(canvas, width, height,
            backdrop.Kind == DeviceBackdropKind.Custom ? backdrop with { From = custom, To = custom } : backdrop, custom);
    }
}
