/*
 * Carries a pixel buffer with its size, row stride, origin and scale.
 */
namespace GaldaVio.Imaging;

internal sealed record TextEffectImage(
    byte[] Pixels,
    int Width,
    int Height,
    int RowBytes,
    float OriginX,
    float OriginY,
    float Scale);
