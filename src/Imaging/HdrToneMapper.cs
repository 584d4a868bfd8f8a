/*
 * Converts frames between linear half-float RGBA and 8-bit sRGB BGRA. ToSdrBgra reads four
 * little-endian halves per pixel and scales the colour by a luminance-based fitted ACES curve. It
 * then encodes each channel with the sRGB transfer curve in B, G, R, A order, while alpha is only
 * clamped and rounded. SdrBgraToLinearRgba16Float applies only the sRGB decode, so it does not
 * undo the tone curve. Both throw when the buffer length does not match the dimensions.
 */
using System.Buffers.Binary;
using System.IO;

namespace GaldaVio.Imaging;

internal static class HdrToneMapper
{
    /// <summary>
    /// Luminance is multiplied by this before the curve; luminance 1 maps to about 0.725.
    /// </summary>
    private const double AcesExposure = 0.72;

    public static byte[] ToSdrBgra(ReadOnlySpan<byte> linearRgba16FloatPixels, int width, int height)
    {
        // Eight bytes per pixel; checked arithmetic throws OverflowException for dimensions too
        // large for int.
        int expectedBytes = checked(width * height * 8);
        if (linearRgba16FloatPixels.Length != expectedBytes)
            throw new InvalidDataException("The high-precision frame byte count does not match its dimensions.");

        byte[] bgra = new byte[checked(width * height * 4)];
        for (int pixel = 0; pixel < width * height; pixel++)
        {
            int source = pixel * 8;
            int destination = pixel * 4;
            // Halves are laid out R, G, B, A at byte offsets 0, 2, 4 and 6.
            double red = ReadHalf(linearRgba16FloatPixels, source);
            double green = ReadHalf(linearRgba16FloatPixels, source + 2);
            double blue = ReadHalf(linearRgba16FloatPixels, source + 4);
            double alpha = ReadHalf(linearRgba16FloatPixels, source + 6);

            ToneMapPixel(ref red, ref green, ref blue);
            // The output byte order is B, G, R, A.
            bgra[destination] = ToSrgbByte(blue);
            bgra[destination + 1] = ToSrgbByte(green);
            bgra[destination + 2] = ToSrgbByte(red);
            // Alpha is neither tone-mapped nor sRGB-encoded.
            bgra[destination + 3] = ToByte(alpha);
        }

        return bgra;
    }

    public static byte[] SdrBgraToLinearRgba16Float(ReadOnlySpan<byte> bgraPixels, int width, int height)
    {
        int expectedBytes = checked(width * height * 4);
        if (bgraPixels.Length != expectedBytes)
            throw new InvalidDataException("The SDR frame byte count does not match its dimensions.");

        byte[] rgba = new byte[checked(width * height * 8)];
        for (int pixel = 0; pixel < width * height; pixel++)
        {
            int source = pixel * 4;
            int destination = pixel * 8;
            // Input bytes B, G, R, A become halves R, G, B, A; alpha is written as a plain
            // fraction.
            WriteHalf(rgba, destination, SrgbToLinear(bgraPixels[source + 2] / 255d));
            WriteHalf(rgba, destination + 2, SrgbToLinear(bgraPixels[source + 1] / 255d));
            WriteHalf(rgba, destination + 4, SrgbToLinear(bgraPixels[source] / 255d));
            WriteHalf(rgba, destination + 6, bgraPixels[source + 3] / 255d);
        }

        return rgba;
    }

    private static void ToneMapPixel(ref double red, ref double green, ref double blue)
    {
        red = SanitizeLinear(red);
        green = SanitizeLinear(green);
        blue = SanitizeLinear(blue);

        double luminance = 0.2126d * red + 0.7152d * green + 0.0722d * blue;
        // An all-zero pixel, including one whose channels were all NaN, infinite or negative
        // before sanitising, becomes black without dividing by zero.
        if (luminance <= 0d)
        {
            red = 0d;
            green = 0d;
            blue = 0d;
            return;
        }

        // One ratio scales all three channels, keeping their proportions until the per-channel
        // clamp clips any channel above 1.
        double mapped = AcesFitted(luminance * AcesExposure) / luminance;
        red = Math.Clamp(red * mapped, 0d, 1d);
        green = Math.Clamp(green * mapped, 0d, 1d);
        blue = Math.Clamp(blue * mapped, 0d, 1d);
    }

    // The standard fitted filmic ACES approximation; it preserves highlight color
    // gradients better than linear clipping.
    private static double AcesFitted(double value)
    {
        // At 0.72 this gives 1.3228 / 1.8245 ≈ 0.725.
        double numerator = value * (2.51d * value + 0.03d);
        double denominator = value * (2.43d * value + 0.59d) + 0.14d;
        return denominator <= 0d ? 0d : Math.Clamp(numerator / denominator, 0d, 1d);
    }

    private static double SanitizeLinear(double value)
    {
        if (!double.IsFinite(value))
            return 0d;
        return Math.Max(0d, value);
    }

    private static byte ToSrgbByte(double linear)
    {
        linear = Math.Clamp(linear, 0d, 1d);
        // Linear 0.5 encodes to 0.7354, which ToByte turns into 188.
        double srgb = linear <= 0.0031308d
            ? 12.92d * linear
            : 1.055d * Math.Pow(linear, 1d / 2.4d) - 0.055d;
        return ToByte(srgb);
    }

    private static double SrgbToLinear(double srgb)
    {
        srgb = Math.Clamp(srgb, 0d, 1d);
        return srgb <= 0.04045d
            ? srgb / 12.92d
            : Math.Pow((srgb + 0.055d) / 1.055d, 2.4d);
    }

    private static byte ToByte(double value)
    {
        // Halves round away from zero, so 127.5 becomes 128.
        int rounded = (int)Math.Round(Math.Clamp(value, 0d, 1d) * 255d, MidpointRounding.AwayFromZero);
        return (byte)Math.Clamp(rounded, 0, 255);
    }

    private static double ReadHalf(ReadOnlySpan<byte> pixels, int offset)
    {
        ushort bits = BinaryPrimitives.ReadUInt16LittleEndian(pixels.Slice(offset, 2));
        // NaN and infinities pass through to SanitizeLinear.
        return (double)BitConverter.UInt16BitsToHalf(bits);
    }

    private static void WriteHalf(Span<byte> pixels, int offset, double value)
    {
        // The value narrows through float to Half.
        Half half = (Half)(float)value;
        ushort bits = BitConverter.HalfToUInt16Bits(half);
        BinaryPrimitives.WriteUInt16LittleEndian(pixels.Slice(offset, 2), bits);
    }
}
