namespace GaldaVio.Core;

/// <summary>
/// A tightly packed BGRA pixel buffer with its size in pixels: Width × 4 bytes per row, no padding.
/// </summary>
internal interface IPixelFrame
{
    ReadOnlyMemory<byte> BgraPixels { get; }

    int Width { get; }

    int Height { get; }
}
