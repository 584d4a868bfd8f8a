/*
 * Colour helpers for redaction fills, working on BGRA values packed into a uint with blue in the
 * low byte and alpha in the top byte. They measure squared colour distance, interpolate gradient
 * colours per channel, and check that a BGRA32 buffer is long enough.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction;

/// <summary>
/// Describes the fill used for privacy redaction.
/// </summary>
internal readonly record struct RedactionFill(PrivacyMode Mode, uint StartBgra, uint EndBgra, bool Vertical);

internal static class RedactionFillColor
{
    public const uint OpaqueBlack = 0xFF00_0000;

    public static int DistanceSquared(uint first, uint second)
    {
        // Alpha is ignored, and the largest result, 3 × 255², is 195075, which fits in an int.
        int b = (int)(first & 0xFF) - (int)(second & 0xFF);
        int g = (int)((first >> 8) & 0xFF) - (int)((second >> 8) & 0xFF);
        int r = (int)((first >> 16) & 0xFF) - (int)((second >> 16) & 0xFF);
        return (b * b) + (g * g) + (r * r);
    }

    public static uint Lerp(uint start, uint end, double amount)
    {
        // The result is always fully opaque, whatever alpha the inputs carry.
        return
            OpaqueBlack |
            LerpChannel(start, end, 0, amount) |
            (LerpChannel(start, end, 8, amount) << 8) |
            (LerpChannel(start, end, 16, amount) << 16);
    }

    private static uint LerpChannel(uint start, uint end, int shift, double amount)
    {
        int from = (int)((start >> shift) & 0xFF);
        int to = (int)((end >> shift) & 0xFF);
        // Amounts outside 0–1 extrapolate and are then clamped; 10 to 250 at 0.5 gives 130.
        return (uint)Math.Clamp((int)Math.Round(from + ((to - from) * amount)), 0, 255);
    }

    public static void ValidateBuffer(int length, int width, int height, int stride)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Multiplying as long keeps large widths from overflowing int.
        ArgumentOutOfRangeException.ThrowIfLessThan(stride, width * 4L);
        // The last row needs only width × 4 bytes, not a full stride: width 10, height 3, stride
        // 48 needs 2 × 48 + 40 = 136 bytes.
        if (((height - 1L) * stride) + (width * 4L) > length)
        {
            throw new ArgumentException("The BGRA32 buffer is shorter than its dimensions and stride.", nameof(length));
        }
    }
}
