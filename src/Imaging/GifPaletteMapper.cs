/*
 * Maps BGRA pixels to indices into a fixed palette of 1 to 256 colors, either by direct lookup or
 * with error diffusion. The constructor precomputes the nearest palette entry for every
 * 5-bit-per-channel color, so Map never searches the palette per pixel. Map checks the buffer
 * sizes and then picks a path by dither mode. The diffusion path carries per-channel error in six
 * row buffers held in fields, which grow on demand and are reused by later calls.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal sealed class GifPaletteMapper
{
    /// <summary>
    /// One entry per 5-bit R, G, B combination, indexed the way ToFiveBitIndex builds it.
    /// </summary>
    private const int HistogramSize = 32 * 32 * 32;

    /// <summary>
    /// Colors are read as 0xAARRGGBB: red is in bits 16-23, green in bits 8-15 and blue in bits
    /// 0-7, and alpha is ignored.
    /// </summary>
    private readonly uint[] _palette;
    private readonly byte[] _nearestByFiveBitColor = new byte[HistogramSize];
    /// <summary>
    /// Error rows, one per channel, each width + 2 long so that column x sits at x + 1 and both
    /// neighbors stay inside the array; values are in sixteenths.
    /// </summary>
    private int[] _currentR = Array.Empty<int>();
    private int[] _currentG = Array.Empty<int>();
    private int[] _currentB = Array.Empty<int>();
    private int[] _nextR = Array.Empty<int>();
    private int[] _nextG = Array.Empty<int>();
    private int[] _nextB = Array.Empty<int>();

    public GifPaletteMapper(IReadOnlyList<uint> palette)
    {
        ArgumentNullException.ThrowIfNull(palette);
        var paletteCount = palette.Count;
        if (paletteCount <= 0 || paletteCount > 256)
        {
            throw new ArgumentOutOfRangeException(
                nameof(palette),
                "GIF palettes must contain between 1 and 256 colors.");
        }

        _palette = palette.ToArray();

        for (var index = 0; index < _nearestByFiveBitColor.Length; index++)
        {
            DecodeFiveBit(index, out var r, out var g, out var b);
            _nearestByFiveBitColor[index] = FindNearest(r, g, b);
        }
    }

    public void Map(
        ReadOnlySpan<byte> bgraPixels,
        int width,
        int height,
        int stride,
        Span<byte> destination,
        GifDitherMode ditherMode)
    {
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        // The last row needs only width × 4 bytes, not a full stride: width 10, height 3 and
        // stride 48 need 2 × 48 + 40 = 136 bytes. Destination rows are packed at width bytes each.
        var sourceLength = checked((long)(height - 1) * stride + (long)width * 4);
        if (sourceLength > bgraPixels.Length || destination.Length < checked(width * height))
        {
            throw new InvalidDataException(
                "The GIF palette mapper buffers do not match their declared dimensions.");
        }

        // Any other mode, Auto included, maps without dithering.
        if (ditherMode == GifDitherMode.ErrorDiffusion)
        {
            MapErrorDiffusion(bgraPixels, width, height, stride, destination);
            return;
        }

        MapWithoutDither(bgraPixels, width, height, stride, destination);
    }

    private void MapWithoutDither(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        Span<byte> destination)
    {
        for (var y = 0; y < height; y++)
        {
            var sourceRow = pixels.Slice(checked(y * stride), checked(width * 4));
            var destinationRow = destination.Slice(checked(y * width), width);

            for (var x = 0; x < width; x++)
            {
                var index = x * 4;
                // Source bytes are in BGRA order, so offset 2 is red; the low three bits of each
                // channel are dropped.
                var histogramIndex = ToFiveBitIndex(
                    sourceRow[index + 2],
                    sourceRow[index + 1],
                    sourceRow[index]);
                destinationRow[x] = _nearestByFiveBitColor[histogramIndex];
            }
        }
    }

    private void MapErrorDiffusion(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        Span<byte> destination)
    {
        EnsureDitherBuffers(width);

        // Clearing all six buffers keeps error left over from an earlier call out of this frame.
        Array.Clear(_currentR);
        Array.Clear(_currentG);
        Array.Clear(_currentB);
        Array.Clear(_nextR);
        Array.Clear(_nextG);
        Array.Clear(_nextB);

        for (var y = 0; y < height; y++)
        {
            var sourceRow = pixels.Slice(checked(y * stride), checked(width * 4));
            var destinationRow = destination.Slice(checked(y * width), width);

            for (var x = 0; x < width; x++)
            {
                var sourceIndex = x * 4;
                var bufferIndex = x + 1;
                // Error collected so far is divided by 16 only here, and the corrected value is
                // clamped to 0-255 before the lookup.
                var r = ClampByte(sourceRow[sourceIndex + 2] + Divide16(_currentR[bufferIndex]));
                var g = ClampByte(sourceRow[sourceIndex + 1] + Divide16(_currentG[bufferIndex]));
                var b = ClampByte(sourceRow[sourceIndex] + Divide16(_currentB[bufferIndex]));
                var paletteIndex = _nearestByFiveBitColor[ToFiveBitIndex((byte)r, (byte)g, (byte)b)];
                destinationRow[x] = paletteIndex;

                // Error is measured against the chosen palette color, not the 5-bit cell, so the
                // loss from dropping low bits is pushed onward too.
                var nearest = _palette[paletteIndex];
                var errorR = r - ((int)(nearest >> 16) & 0xFF);
                var errorG = g - ((int)(nearest >> 8) & 0xFF);
                var errorB = b - ((int)nearest & 0xFF);

                Diffuse(_currentR, _nextR, bufferIndex, errorR);
                Diffuse(_currentG, _nextG, bufferIndex, errorG);
                Diffuse(_currentB, _nextB, bufferIndex, errorB);
            }

            (_currentR, _nextR) = (_nextR, _currentR);
            (_currentG, _nextG) = (_nextG, _currentG);
            (_currentB, _nextB) = (_nextB, _currentB);
            // After the swap, current holds the error gathered for the new row, and the old row
            // becomes next and is zeroed.
            Array.Clear(_nextR);
            Array.Clear(_nextG);
            Array.Clear(_nextB);
        }
    }

    private void EnsureDitherBuffers(int width)
    {
        // Only red is checked because all six arrays are allocated together and swaps only
        // exchange arrays of equal length.
        var requiredLength = checked(width + 2);
        if (_currentR.Length >= requiredLength)
        {
            return;
        }

        _currentR = new int[requiredLength];
        _currentG = new int[requiredLength];
        _currentB = new int[requiredLength];
        _nextR = new int[requiredLength];
        _nextG = new int[requiredLength];
        _nextB = new int[requiredLength];
    }

    /// <summary>
    /// Spreads error to the unvisited neighbors with weights 7, 3, 5 and 1, which sum to 16 to
    /// match Divide16; an error of 16 adds 112 to the right pixel, which is read back as 7.
    /// </summary>
    private static void Diffuse(int[] current, int[] next, int x, int error)
    {
        current[x + 1] += error * 7;
        next[x - 1] += error * 3;
        next[x] += error * 5;
        next[x + 1] += error;
    }

    private byte FindNearest(byte r, byte g, byte b)
    {
        // Uses squared RGB distance, and strict less-than keeps the lowest index on ties; the
        // checked cast holds because the palette has at most 256 entries.
        var best = 0;
        var bestDistance = int.MaxValue;

        for (var index = 0; index < _palette.Length; index++)
        {
            var color = _palette[index];
            var deltaR = r - (int)((color >> 16) & 0xFF);
            var deltaG = g - (int)((color >> 8) & 0xFF);
            var deltaB = b - (int)(color & 0xFF);
            var distance = deltaR * deltaR + deltaG * deltaG + deltaB * deltaB;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = index;
            }
        }

        return checked((byte)best);
    }

    private static int ToFiveBitIndex(byte r, byte g, byte b)
    {
        // Example: r 200, g 100, b 8 gives 25 << 10 | 12 << 5 | 1 = 25985.
        return ((r >> 3) << 10) | ((g >> 3) << 5) | (b >> 3);
    }

    private static void DecodeFiveBit(int index, out byte r, out byte g, out byte b)
    {
        // Scales 0-31 to 0-255 with rounding: 31 gives 255, 16 gives 132 and 1 gives 8.
        r = (byte)((((index >> 10) & 31) * 255 + 15) / 31);
        g = (byte)((((index >> 5) & 31) * 255 + 15) / 31);
        b = (byte)(((index & 31) * 255 + 15) / 31);
    }

    private static int ClampByte(int value) => Math.Clamp(value, 0, 255);

    private static int Divide16(int value)
    {
        // Rounds half away from zero: 24 gives 2, -24 gives -2 and 7 gives 0.
        return value < 0 ? (value - 8) / 16 : (value + 8) / 16;
    }
}
