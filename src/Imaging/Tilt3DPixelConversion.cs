using System;

namespace GaldaVio.Imaging;

/// <summary>
/// Converts sprite pixels between straight alpha and premultiplied alpha around bitmap sampling.
/// Premultiply darkens partial edges before filtering so taps never pick up foreign colour;
/// unpremultiply resolves that premultiplied result, bilinear-filtered edges included, back
/// to straight colour.
///
/// Pure byte converters over a 4-byte-per-pixel buffer.
/// </summary>
internal static class Tilt3DPixelConversion
{
    /// <summary>Premultiplies straight-alpha <paramref name="straight"/> into a fresh array.</summary>
    public static byte[] Premultiply(ReadOnlySpan<byte> straight)
    {
        // The copy only sizes the result; the overload copies the source again before converting.
        var pixels = straight.ToArray();
        Premultiply(straight, pixels);
        return pixels;
    }

    /// <summary>
    /// Premultiplies <paramref name="straight"/> (4 bytes per pixel) into
    /// <paramref name="pixels"/>, which must be the same length. Alpha 255 copies verbatim
    /// and alpha 0 zeroes the colour channels; partial alphas round half-up.
    /// </summary>
    public static void Premultiply(ReadOnlySpan<byte> straight, byte[] pixels)
    {
        // Alpha and fully opaque pixels are carried over by this copy; the loop only rewrites
        // colour channels.
        straight.CopyTo(pixels);
        for (var p = 0; p < straight.Length; p += 4)
        {
            var alpha = pixels[p + 3];
            if (alpha == 255)
            {
                continue;
            }

            if (alpha == 0)
            {
                pixels[p + 0] = 0;
                pixels[p + 1] = 0;
                pixels[p + 2] = 0;
                continue;
            }

            for (var c = 0; c < 3; c++)
            {
                var value = pixels[p + c];
                // Rounds to nearest: 200 at alpha 128 gives (25600 + 127) / 255 = 100.
                pixels[p + c] = (byte)((value * alpha + 127) / 255);
            }
        }
    }

    /// <summary>
    /// Unpremultiplies composited premultiplied pixels in place: colour channels scale by
    /// 255/alpha, clamped to 255, and alpha-0 pixels zero out. The overshoot clamp absorbs
    /// the premultiply rounding.
    /// </summary>
    public static void Unpremultiply(Span<byte> pixels)
    {
        // Assumes a length that is a multiple of 4; a trailing partial pixel would index past the
        // end.
        for (var p = 0; p < pixels.Length; p += 4)
        {
            var alpha = pixels[p + 3];
            for (var c = 0; c < 3; c++)
            {
                // Rounding can leave a colour channel above alpha, which would scale past 255
                // without the clamp; e.g. 101 at alpha 100 gives (25755 + 50) / 100 = 258, clamped
                // to 255.
                pixels[p + c] = alpha == 0
                    ? (byte)0
                    : (byte)Math.Min(255, (pixels[p + c] * 255 + alpha / 2) / alpha);
            }
        }
    }
}
