/*
 * Pixel frame holding BGRA bytes with their width and height.
 */
namespace GaldaVio.Core;

internal sealed record BgraFrame(ReadOnlyMemory<byte> BgraPixels, int Width, int Height) : IPixelFrame;
