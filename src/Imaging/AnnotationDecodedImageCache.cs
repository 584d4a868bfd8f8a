using System.Runtime.CompilerServices;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// Decoded image layers keyed by their encoded PNG array, so repeated renders of the same layer
/// decode it once. Entries live as long as the encoded arrays they were made from.
/// </summary>
internal sealed class AnnotationDecodedImageCache
{
    private readonly ConditionalWeakTable<byte[], Entry> _entries = new();

    /// <summary>The decoded image for the PNG, decoding it on first use; null when it does not decode.</summary>
    public DecodedAnnotationImage? GetOrDecode(byte[] encodedPng)
    {
        ArgumentNullException.ThrowIfNull(encodedPng);
        return _entries.GetValue(encodedPng, static png => new Entry(Decode(png))).Image;
    }

    /// <summary>Decodes a PNG (or any format Skia reads) to straight-alpha BGRA; null when it fails.</summary>
    public static DecodedAnnotationImage? Decode(byte[] encodedPng)
    {
        if (encodedPng is null || encodedPng.Length == 0) return null;
        using var decoded = SKBitmap.Decode(encodedPng);
        if (decoded is null || decoded.Width <= 0 || decoded.Height <= 0) return null;
        var info = new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var pixels = new byte[checked(info.Width * info.Height * 4)];
        using var source = decoded.PeekPixels();
        unsafe
        {
            fixed (byte* destination = pixels)
            {
                if (source is null || !source.ReadPixels(info, (nint)destination, info.RowBytes, 0, 0)) return null;
            }
        }

        var opaque = true;
        for (var index = 3; index < pixels.Length; index += 4)
        {
            if (pixels[index] != 255)
            {
                opaque = false;
                break;
            }
        }

        return new DecodedAnnotationImage(pixels, info.Width, info.Height, opaque);
    }

    private sealed record Entry(DecodedAnnotationImage? Image);
}
