using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    /// <summary>Everything that determines a rendered device scene: the same picture (by reference),
    /// style and size, and the same objects behind the device.</summary>
    private sealed record DeviceFrameKey(RenderedFrame Picture, CanvasVisualStyle Style, int Width, int Height, ObjectsKey Behind);
}
