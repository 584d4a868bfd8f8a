using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static class RecordingTemporalSupersamplingProcessor
{
    private const int WeightScale = 65536;
    private const int BandRows = 32;
    private static readonly ushort[] SrgbToLinear16 = CreateSrgbToLinear16();
    private static readonly byte[] Linear16ToSrgb = CreateLinear16ToSrgb();
    private static readonly ConcurrentDictionary<int, byte[]> BlendTables = new();

    public static void ApplyInPlace(
        byte[] current, byte[] previous, byte[] reference, int width, int height, int stride,
        RecordingTemporalMotionBlurSettings settings, System.Threading.CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(reference);
        settings = settings.Normalize();
        if (!settings.Enabled) return;
        if (width <= 0 || height <= 0 || stride < checked(width * 4)) throw new ArgumentOutOfRangeException(nameof(width));
        var byteCount = checked(stride * height);
        if (current.Length < byteCount || previous.Length < byteCount || reference.Length < byteCount)
            throw new ArgumentException("Temporal supersampling buffers are smaller than the declared BGRA frame.");

        var blendTable = BlendTables.GetOrAdd(ResolvePreviousWeight(settings), CreateBlendTable);
        // The still-row shortcut is used only when the table maps every equal pair (v, v) back to
        // v, which is what makes skipping a row equivalent to blending it.
        var skipStillRows = KeepsEqualPixels(blendTable);
        var bandCount = (height + BandRows - 1) / BandRows;
        // Bands of 32 rows each get their own scratch buffer, so parallel bodies never share
        // scratch. Each band writes only its own rows of current and reads neighbours only from
        // reference.
        Parallel.For(0, bandCount, new ParallelOptions { CancellationToken = cancellation },
            () => new byte[checked(width * 8)],
            (band, _, scratch) =>
            {
                var rowEnd = Math.Min(height, (band + 1) * BandRows);
                for (var y = band * BandRows; y < rowEnd; y++)
                {
                    var offset = y * stride;
                    // A row is skipped only if previous, current and reference are all byte-equal;
                    // current alone matching previous is not enough, because the clamp limits come
                    // from reference.
                    if (skipStillRows && IsStillRow(current, previous, reference, offset, width * 4))
                        // The full filter is an identity here; preserve valid alpha without touching every pixel.
                        ForceOpaqueRow(current, offset, width);
                    else BlendRow(current, previous, reference, width, height, stride, y, blendTable, scratch);
                }
                return scratch;
            },
            static _ => { });
    }

    private static bool IsStillRow(byte[] current, byte[] previous, byte[] reference, int offset, int length)
    {
        var currentRow = current.AsSpan(offset, length);
        var referenceRow = reference.AsSpan(offset, length);
        return previous.AsSpan(offset, length).SequenceEqual(referenceRow) &&
            currentRow.SequenceEqual(referenceRow);
    }

    private static void ForceOpaqueRow(byte[] pixels, int offset, int width)
    {
        for (var x = 0; x < width; x++)
            pixels[offset + (x * 4) + 3] = byte.MaxValue;
    }

    /// <summary>
    /// The linear-light blend can be bit-exact for some sample counts. Checking the finished table,
    /// rather than counting samples, keeps this optimisation current.
    /// </summary>
    private static bool KeepsEqualPixels(byte[] blendTable)
    {
        for (var sample = 0; sample <= 255; sample++)
            if (blendTable[(sample << 8) | sample] != sample) return false;
        return true;
    }

    /// <summary>
    /// Applies the physical accumulation to already-composed row-pipeline frames. Vertical neighbours are read
    /// from the complete frame snapshot, while outputs are restricted to the current band.
    /// </summary>
    internal static void ApplyRowsInPlace(byte[] current, byte[] previous, byte[] reference,
        int width, int height, int stride, int firstRow, int endRow,
        RecordingTemporalMotionBlurSettings settings)
    {
        settings = settings.Normalize();
        if (!settings.Enabled) return;
        var blendTable = BlendTables.GetOrAdd(ResolvePreviousWeight(settings), CreateBlendTable);
        var scratch = new byte[checked(width * 8)];
        for (var y = firstRow; y < endRow; y++)
            BlendRow(current, previous, reference, width, height, stride, y, blendTable, scratch);
    }

    private static void BlendRow(
        byte[] current, byte[] previous, byte[] reference, int width, int height, int stride, int y,
        byte[] blendTable, byte[] scratch)
    {
        // Each accumulated sample must stay within the reference frame's local limits. Keep the vertical
        // minimum and maximum in the packed scratch row, then resolve the horizontal limits from
        // adjacent cached samples instead of making nine separate image reads per byte.
        var rowLength = width * 4;
        var rowStart = y * stride;
        // Edge rows repeat themselves as their missing neighbour, so row 0 reads rows 0, 0 and 1.
        var topStart = Math.Max(0, y - 1) * stride;
        var bottomStart = Math.Min(height - 1, y + 1) * stride;
        for (var offset = 0; offset < rowLength; offset++)
        {
            var top = reference[topStart + offset];
            var middle = reference[rowStart + offset];
            var bottom = reference[bottomStart + offset];
            // The first rowLength bytes hold the column minimums and the next rowLength bytes hold
            // the maximums, which is why scratch is width * 8 bytes.
            scratch[offset] = Math.Min(top, Math.Min(middle, bottom));
            scratch[rowLength + offset] = Math.Max(top, Math.Max(middle, bottom));
        }

        for (var x = 0; x < width; x++)
        {
            // Edge columns clamp the same way; left and right are pixel offsets within the scratch
            // row, not offsets into the image.
            var left = Math.Max(0, x - 1) * 4;
            var centre = x * 4;
            var right = Math.Min(width - 1, x + 1) * 4;
            var target = rowStart + centre;
            for (var channel = 0; channel < 3; channel++)
            {
                var minimum = Math.Min(scratch[left + channel], Math.Min(scratch[centre + channel], scratch[right + channel]));
                var maximum = Math.Max(scratch[rowLength + left + channel], Math.Max(scratch[rowLength + centre + channel], scratch[rowLength + right + channel]));
                // Clamping the previous sample to the 3x3 reference range stops stale content
                // outside that range from ghosting into the output; unchanged pixels pass through
                // unaltered.
                var bounded = Math.Clamp(previous[target + channel], minimum, maximum);
                current[target + channel] = blendTable[(bounded << 8) | current[target + channel]];
            }
            // The finished off-screen frame must not inherit the previous frame's transparent alpha.
            current[target + 3] = byte.MaxValue;
        }
    }

    internal static int ResolvePreviousWeight(RecordingTemporalMotionBlurSettings settings)
    {
        settings = settings.Normalize();
        if (!settings.Enabled) return 0;
        var exposure = settings.ShutterAngleDegrees / 360.0;
        var weightedPrevious = 0L;
        for (var index = 0; index < settings.SampleCount; index++)
        {
            var centre = (index + 0.5) / settings.SampleCount;
            // The subframes fill the last exposure fraction of the frame interval. At 180 degrees
            // with 2 samples the centres are 0.25 and 0.75, the offsets are 0.625 and 0.875, and
            // the previous weights are 0.375 and 0.125.
            var shutterOffset = 1.0 - exposure + (exposure * centre);
            var previousWeight = Math.Clamp(1.0 - shutterOffset, 0.0, 1.0);
            weightedPrevious += (long)Math.Round(previousWeight * WeightScale, MidpointRounding.AwayFromZero);
        }

        // Average the exact subframe weights, not the angle, rounding to the nearest integer.
        return (int)Math.Clamp((weightedPrevious + (settings.SampleCount / 2)) / settings.SampleCount, 0L, WeightScale);
    }

    private static byte BlendLinear(byte previous, byte current, int previousWeight, int currentWeight)
    {
        // Blending screen pixels in sRGB (nonlinear) space darkens a one-pixel line with a moving
        // background behind it to about half. Blend the light itself, then return to the display.
        var blended = (((long)SrgbToLinear16[previous] * previousWeight) +
            ((long)SrgbToLinear16[current] * currentWeight) + (WeightScale / 2)) / WeightScale;
        return Linear16ToSrgb[(int)Math.Clamp(blended, 0L, ushort.MaxValue)];
    }

    private static byte[] CreateBlendTable(int previousWeight)
    {
        var currentWeight = WeightScale - previousWeight;
        // The 256 x 256 index space has exactly 65536 entries, which is why the table length
        // reuses WeightScale. One table is cached per distinct weight.
        var table = new byte[WeightScale];
        // Stored as previous-sample * 256 + current-sample.
        for (var previous = 0; previous <= byte.MaxValue; previous++)
            for (var current = 0; current <= byte.MaxValue; current++)
                table[(previous << 8) | current] = BlendLinear((byte)previous, (byte)current, previousWeight, currentWeight);
        return table;
    }

    /// <summary>Converts an sRGB channel value to linear light, scaled to 16 bits.</summary>
    internal static ushort ToLinear16(byte value) => SrgbToLinear16[value];

    /// <summary>Converts a 16-bit linear-light value back to an sRGB channel value.</summary>
    internal static byte FromLinear16(double value)
        => Linear16ToSrgb[(int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0, ushort.MaxValue)];

    private static ushort[] CreateSrgbToLinear16()
    {
        var table = new ushort[256];
        for (var index = 0; index < table.Length; index++)
        {
            var srgb = index / 255.0;
            var linear = srgb <= 0.04045 ? srgb / 12.92 : Math.Pow((srgb + 0.055) / 1.055, 2.4);
            // This is the piecewise sRGB decode curve, so 0 maps to 0 and 255 maps to 65535.
            table[index] = (ushort)Math.Clamp((int)Math.Round(linear * ushort.MaxValue, MidpointRounding.AwayFromZero), 0, ushort.MaxValue);
        }
        return table;
    }

    private static byte[] CreateLinear16ToSrgb()
    {
        // There is one entry for every ushort linear value from 0 to 65535, and each is encoded
        // with the sRGB curve and rounded to a byte.
        var toSrgb = new byte[WeightScale];
        for (var index = 0; index < toSrgb.Length; index++)
        {
            var linear = index / (double)ushort.MaxValue;
            var srgb = linear <= 0.0031308 ? linear * 12.92 : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
            toSrgb[index] = (byte)Math.Clamp((int)Math.Round(srgb * byte.MaxValue, MidpointRounding.AwayFromZero), 0, byte.MaxValue);
        }
        return toSrgb;
    }
}
