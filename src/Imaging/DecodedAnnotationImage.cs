namespace GaldaVio.Imaging;

/// <summary>An image layer's PNG decoded to straight-alpha BGRA rows of <see cref="Width"/> pixels.</summary>
internal sealed record DecodedAnnotationImage(byte[] BgraPixels, int Width, int Height, bool IsOpaque);
