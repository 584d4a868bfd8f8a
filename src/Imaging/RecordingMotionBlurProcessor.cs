/*
 * Blends each BGRA frame in place with one or two earlier source frames held in private buffers,
 * producing a motion-blur trail. ApplyInPlace is the only entry point. The first frame after
 * construction or Reset is stored and passes through unchanged. Later frames go to Blend180
 * (current and previous) or Blend270 (current, previous and older). History always receives the
 * unblended source pixels, so blur does not compound across frames. Only the width × 4 content
 * bytes of each stride-spaced row are read or written.
 */
using System.Buffers;
using System.Runtime.InteropServices;

namespace GaldaVio.Imaging;

/// <summary>
/// History lives in this instance and does not track frame size; only Reset makes the next frame
/// start a fresh history.
/// </summary>
internal sealed class RecordingMotionBlurProcessor
{
    private readonly GaldaVio.Core.RecordingMotionBlurPreset _preset;
    /// <summary>
    /// Both history arrays use the frame's stride layout, so bufferLength must be at least stride ×
    /// contentHeight or the span slices and block copies below throw.
    /// </summary>
    private readonly byte[] _previous;
    private readonly byte[] _older;
    /// <summary>
    /// The arrays are never cleared, so these flags alone decide whether their contents take part
    /// in a blend.
    /// </summary>
    private bool _hasPrevious;
    private bool _hasOlder;

    public RecordingMotionBlurProcessor(
        GaldaVio.Core.RecordingMotionBlurPreset preset,
        int bufferLength)
    {
        _preset = preset;
        // With Off, no buffers are allocated and bufferLength goes unchecked, because ApplyInPlace
        // returns before reading them. Only Cinematic270 gets the second buffer.
        if (preset == GaldaVio.Core.RecordingMotionBlurPreset.Off)
        {
            return;
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bufferLength);
        _previous = new byte[bufferLength];
        if (preset == GaldaVio.Core.RecordingMotionBlurPreset.Cinematic270)
        {
            _older = new byte[bufferLength];
        }
    }

    public bool IsEnabled => _preset != GaldaVio.Core.RecordingMotionBlurPreset.Off;

    public void Reset()
    {
        _hasPrevious = false;
        _hasOlder = false;
    }

    public void ApplyInPlace(byte[] frame, int contentWidth, int contentHeight, int stride)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (!IsEnabled)
        {
            return;
        }
        // The checked products make an overflowing width × 4 or stride × height throw
        // OverflowException, rather than wrap and slip past the size checks.
        if (contentWidth <= 0 || contentHeight <= 0 || stride < checked(contentWidth * 4))
        {
            throw new ArgumentOutOfRangeException(nameof(contentWidth));
        }
        if (frame.Length < checked(stride * contentHeight))
        {
            throw new ArgumentException("The motion-blur frame buffer is smaller than the declared dimensions.", nameof(frame));
        }
        // The first frame after construction or Reset only seeds history and leaves the frame
        // unchanged.
        if (!_hasPrevious)
        {
            CopyContent(frame, _previous, contentWidth, contentHeight, stride);
            _hasPrevious = true;
            return;
        }

        if (_preset == GaldaVio.Core.RecordingMotionBlurPreset.Cinematic180)
        {
            Blend180(frame, _previous, contentWidth, contentHeight, stride);
            return;
        }

        // On the first 270 blend, older is seeded from previous, so that frame mixes as 3/6
        // current plus 3/6 previous.
        if (!_hasOlder)
        {
            CopyContent(_previous, _older, contentWidth, contentHeight, stride);
            _hasOlder = true;
        }

        Blend270(frame, _previous, _older, contentWidth, contentHeight, stride);
    }

    private static void Blend180(
        byte[] frame,
        byte[] previous,
        int width,
        int height,
        int stride)
    {
        var rowBytes = checked(width * 4);
        for (var row = 0; row < height; row++)
        {
            var offset = checked(row * stride);
            var current = MemoryMarshal.Cast<byte, uint>(frame.AsSpan(offset, rowBytes));
            var previousRow = MemoryMarshal.Cast<byte, uint>(previous.AsSpan(offset, rowBytes));
            for (var index = 0; index < current.Length; index++)
            {
                var currentPixel = current[index];
                var previousPixel = previousRow[index];
                // History takes the source pixel before it is overwritten, so the next frame
                // blends against unblurred input.
                previousRow[index] = currentPixel;
                current[index] = Blend180Pixel(currentPixel, previousPixel);
            }
        }
    }

    private static void Blend270(
        byte[] frame,
        byte[] previous,
        byte[] older,
        int width,
        int height,
        int stride)
    {
        var rowBytes = checked(width * 4);
        for (var row = 0; row < height; row++)
        {
            var offset = checked(row * stride);
            var current = MemoryMarshal.Cast<byte, uint>(frame.AsSpan(offset, rowBytes));
            var previousRow = MemoryMarshal.Cast<byte, uint>(previous.AsSpan(offset, rowBytes));
            var olderRow = MemoryMarshal.Cast<byte, uint>(older.AsSpan(offset, rowBytes));
            for (var index = 0; index < current.Length; index++)
            {
                var currentPixel = current[index];
                var previousPixel = previousRow[index];
                var olderPixel = olderRow[index];

                // Slide the two retained frames before blending the next source frame.
                olderRow[index] = previousPixel;
                previousRow[index] = currentPixel;
                current[index] = Blend270Pixel(currentPixel, previousPixel, olderPixel);
            }
        }
    }

    private static uint Blend180Pixel(uint current, uint previous)
    {
        // Weights 3 and 1 over 4, plus 2 to round to nearest: current 200 and previous 100 give
        // (600 + 100 + 2) / 4 = 175. On little-endian hosts the low byte of each uint is the first
        // byte in memory, so shifts of 0, 8 and 16 read blue, green and red. Alpha is kept from
        // the current pixel.
        var blue = BlendChannel((byte)current, (byte)previous, 3, 1, 4);
        var green = BlendChannel((byte)(current >> 8), (byte)(previous >> 8), 3, 1, 4);
        var red = BlendChannel((byte)(current >> 16), (byte)(previous >> 16), 3, 1, 4);
        return (current & 0xFF00_0000u) | ((uint)red << 16) | ((uint)green << 8) | blue;
    }

    private static uint Blend270Pixel(uint current, uint previous, uint older)
    {
        var blue = BlendChannel((byte)current, (byte)previous, (byte)older);
        var green = BlendChannel((byte)(current >> 8), (byte)(previous >> 8), (byte)(older >> 8));
        var red = BlendChannel((byte)(current >> 16), (byte)(previous >> 16), (byte)(older >> 16));
        return (current & 0xFF00_0000u) | ((uint)red << 16) | ((uint)green << 8) | blue;
    }

    private static byte BlendChannel(
        byte current,
        byte previous,
        int currentWeight,
        int previousWeight,
        int divisor)
    {
        // Adding divisor / 2 rounds to nearest; when the weights sum to the divisor the result
        // stays within 0–255.
        return (byte)((current * currentWeight + previous * previousWeight + divisor / 2) / divisor);
    }

    /// <summary>
    /// Example: 240, 120 and 60 give (720 + 240 + 60 + 3) / 6 = 170. The largest sum, 255 × 6 + 3 =
    /// 1533, still divides to 255, so the cast never wraps.
    /// </summary>
    private static byte BlendChannel(byte current, byte previous, byte older)
    {
        // 3/6, 2/6, 1/6 with deterministic rounding.
        return (byte)((current * 3 + previous * 2 + older + 3) / 6);
    }

    private static void CopyContent(byte[] source, byte[] destination, int width, int height, int stride)
    {
        // Copies row by row, so bytes between width × 4 and stride are skipped; source and
        // destination share the same offsets.
        var rowBytes = checked(width * 4);
        for (var row = 0; row < height; row++)
        {
            var offset = checked(row * stride);
            Buffer.BlockCopy(source, offset, destination, offset, rowBytes);
        }
    }
}
