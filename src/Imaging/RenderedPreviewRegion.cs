/*
 * BGRA pixels paired with their crop rectangle; width and height are read from the crop bounds,
 * not from the buffer.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal readonly record struct RenderedPreviewRegion(
    ReadOnlyMemory<byte> BgraPixels,
    ImagePixelRect CropBounds)
{
    public int Width => CropBounds.Width;
    public int Height => CropBounds.Height;
}
