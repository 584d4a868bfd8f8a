/*
 * Builds a whole PNG in memory: the signature, IHDR and sRGB, pHYs, tEXt metadata, one IDAT and
 * IEND, each framed by WriteChunk with a CRC-32. Rows are swizzled from BGRA to RGBA, filtered per
 * row and deflated slice by slice. The raw deflate pieces are joined behind a zlib header and
 * closed with an Adler-32 rebuilt from the per-slice sums.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// PNG encoder for BGRA frames.  Row slices are filtered and deflated in parallel, and their Adler-32
/// checksums are combined afterward.
/// </summary>
internal static class PngEncoder
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Each slice covers whole rows totalling at least this many source bytes. Width 1920 gives
    /// 7680-byte rows, 69 rows per slice, and 16 slices for 1080 rows.
    /// </summary>
    private const int MinimumSliceBytes = 512 * 1024;
    /// <summary>
    /// The Adler-32 modulus.
    /// </summary>
    private const uint AdlerBase = 65_521;

    /// <summary>
    /// Copies the frame's pixels and wraps them with an original-only render graph and the default
    /// recipe.
    /// </summary>
    public static byte[] Encode(AcquiredFrame frame) =>
        Encode(new RenderedFrame(frame.BgraPixels.ToArray(), frame.Width, frame.Height, EnhancedRenderGraph.CreateOriginalOnly(frame), ExportRecipe.Default, "sRGB", "sRGB"));

    public static byte[] Encode(RenderedFrame frame)
    {
        var width = frame.Width;
        var height = frame.Height;
        var pixels = frame.BgraPixels;
        var rowBytes = checked(width * 4);
        var byteCount = checked(rowBytes * height);
        // Row slicing later relies on this exact length.
        if (pixels.Length != byteCount)
            throw new InvalidDataException("The acquired frame byte count does not match its physical dimensions.");

        // The capacity is only a guess at half the raw size.
        using var output = new MemoryStream(byteCount / 2);
        // Chunk order matters: IHDR must come first and IEND last, and sRGB and pHYs must precede
        // IDAT.
        output.Write(Signature);
        WriteHeader(output, width, height);
        WritePhysicalPixelDensity(output, frame);
        WriteText(output, "Software", "GaldaVio Pro 0.5");
        WriteText(output, "GaldaVioPro-CaptureScale", frame.Source.CaptureScaleMetadata);
        WriteText(output, "GaldaVioPro-PhysicalSize", $"{width}x{height}");
        WriteText(output, "GaldaVioPro-SourcePhysicalSize", $"{frame.Source.Width}x{frame.Source.Height}");
        WriteText(output, "GaldaVioPro-ColorSpace", "sRGB");
        WriteText(output, "GaldaVioPro-ExportScale", frame.Recipe.Scale is ExportScale.TwoX ? "2x-upscale" : "1x");
        WriteText(output, "GaldaVioPro-RenderVariant", frame.Recipe.RenderVariant.ToString());
        WriteText(output, "GaldaVioPro-TextFringeCleanup", frame.FringeCleanupApplied ? "applied" : "off");
        WriteText(output, "GaldaVioPro-Transform", frame.TransformLabel);
        WriteText(output, "GaldaVioPro-CaptureAdapter", frame.Source.CaptureAdapter);
        WriteText(output, "GaldaVioPro-CaptureSource", frame.Source.SourceKind.ToString());
        // The window process and bounds mode are written only for window captures, and a missing
        // presentation is recorded as unknown.
        if (frame.Source.Window is { } window)
        {
            WriteText(output, "GaldaVioPro-WindowProcess", window.ProcessName);
            WriteText(output, "GaldaVioPro-WindowBoundsMode", frame.Source.Presentation?.BoundsMode.ToString() ?? "unknown");
        }
        // The recipe's JpegQuality also picks the deflate level.
        WritePixels(output, pixels, width, height, rowBytes, CompressionLevelForQuality(frame.Recipe.JpegQuality));
        WriteChunk(output, "IEND", ReadOnlySpan<byte>.Empty);
        return output.ToArray();
    }

    private static void WriteHeader(Stream output, int width, int height)
    {
        Span<byte> ihdr = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr[..4], width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr[4..8], height);
        ihdr[8] = 8; // bits per channel
        ihdr[9] = 6; // RGBA
        // Compression method, filter method and interlace are all 0, meaning deflate, adaptive
        // per-row filters and no interlacing.
        ihdr[10] = 0;
        ihdr[11] = 0;
        ihdr[12] = 0;
        WriteChunk(output, "IHDR", ihdr);
        // sRGB rendering intent 0 is perceptual.
        WriteChunk(output, "sRGB", [0]);
    }

    private static void WritePhysicalPixelDensity(Stream output, RenderedFrame frame)
    {
        var scaleFactor = frame.Recipe.ScaleFactor;
        // DPI is multiplied by the export scale and floored at 1 before inches are converted to
        // metres. At 96 DPI and 1×, 96 / 0.0254 ≈ 3779.5, which rounds to 3780.
        var dotsPerMeterX = Math.Max(1d, frame.Source.Source.DpiX * scaleFactor) / 0.0254d;
        var dotsPerMeterY = Math.Max(1d, frame.Source.Source.DpiY * scaleFactor) / 0.0254d;
        var x = checked((uint)Math.Clamp(Math.Round(dotsPerMeterX, MidpointRounding.AwayFromZero), 1, uint.MaxValue));
        var y = checked((uint)Math.Clamp(Math.Round(dotsPerMeterY, MidpointRounding.AwayFromZero), 1, uint.MaxValue));
        Span<byte> payload = stackalloc byte[9];
        BinaryPrimitives.WriteUInt32BigEndian(payload[..4], x);
        BinaryPrimitives.WriteUInt32BigEndian(payload[4..8], y);
        payload[8] = 1; // metre
        WriteChunk(output, "pHYs", payload);
    }

    private static void WritePixels(Stream output, ReadOnlyMemory<byte> pixels, int width, int height, int rowBytes, CompressionLevel compressionLevel)
    {
        var rowsPerSlice = Math.Max(1, (MinimumSliceBytes + rowBytes - 1) / rowBytes);
        // sliceCount is at least 1, so a height of 0 still yields one empty slice.
        var sliceCount = Math.Max(1, (height + rowsPerSlice - 1) / rowsPerSlice);
        var compressed = new byte[sliceCount][];
        var checksums = new uint[sliceCount];
        var lengths = new long[sliceCount];

        Parallel.For(0, sliceCount, slice =>
        {
            var firstRow = slice * rowsPerSlice;
            var sliceRows = Math.Max(0, Math.Min(rowsPerSlice, height - firstRow));
            var filtered = FilterRows(pixels.Span, rowBytes, firstRow, sliceRows);
            checksums[slice] = Adler32(filtered);
            lengths[slice] = filtered.LongLength;
            // Only the last slice is closed with a final deflate block. Earlier slices are flushed
            // instead, so all the pieces concatenate into a single deflate stream.
            compressed[slice] = Deflate(filtered, compressionLevel, final: slice == sliceCount - 1);
        });

        // The Adler-32 of all the filtered bytes is rebuilt by merging the slice checksums in
        // order, each with its own length, without a second pass over the data.
        var checksum = checksums[0];
        for (var slice = 1; slice < sliceCount; slice++)
            checksum = Adler32Combine(checksum, checksums[slice], lengths[slice]);

        // Two header bytes plus four trailer bytes for the big-endian Adler-32. The whole IDAT
        // must fit in an int-sized array.
        var zlibLength = 6L;
        foreach (var chunk in compressed) zlibLength += chunk.LongLength;
        var idat = GC.AllocateUninitializedArray<byte>(checked((int)zlibLength), pinned: false);
        idat[0] = 0x78; idat[1] = 0x9C; // zlib header, 32K window
        var position = 2;
        foreach (var chunk in compressed)
        {
            chunk.CopyTo(idat.AsSpan(position));
            position += chunk.Length;
        }
        BinaryPrimitives.WriteUInt32BigEndian(idat.AsSpan(position), checksum);
        WriteChunk(output, "IDAT", idat);
    }

    private static byte[] FilterRows(ReadOnlySpan<byte> pixels, int rowBytes, int firstRow, int rowCount)
    {
        // Each output row is a filter-type byte followed by the filtered RGBA bytes.
        var rowLength = rowBytes + 1;
        var filtered = GC.AllocateUninitializedArray<byte>(checked(rowLength * rowCount), pinned: false);
        var previous = new byte[rowBytes];
        var current = new byte[rowBytes];
        // The row above the slice is loaded into previous so that Up, Average and Paeth give the
        // same result as one sequential pass. The image's first row sees an all-zero row above.
        if (firstRow > 0) Swizzle(pixels.Slice((firstRow - 1) * rowBytes, rowBytes), previous);
        for (var localRow = 0; localRow < rowCount; localRow++)
        {
            Swizzle(pixels.Slice((firstRow + localRow) * rowBytes, rowBytes), current);
            FilterRow(current, previous, filtered.AsSpan(localRow * rowLength, rowLength));
            (previous, current) = (current, previous);
        }
        return filtered;
    }

    private static void Swizzle(ReadOnlySpan<byte> bgra, Span<byte> rgba)
    {
        // Swaps blue and red into PNG's RGBA order and keeps alpha.
        for (var x = 0; x < bgra.Length; x += 4)
        {
            rgba[x] = bgra[x + 2];
            rgba[x + 1] = bgra[x + 1];
            rgba[x + 2] = bgra[x];
            rgba[x + 3] = bgra[x + 3];
        }
    }

    private static void FilterRow(ReadOnlySpan<byte> raw, ReadOnlySpan<byte> above, Span<byte> target)
    {
        // Minimum Sum of Absolute Differences selects the filter most likely to compress well.
        long sub = 0, up = 0, average = 0, paeth = 0, none = 0;
        // Residuals are read as signed bytes, so 250 counts as 6. Left and upper-left are 4 bytes
        // back, one pixel, and are 0 for the first pixel.
        for (var index = 0; index < raw.Length; index++)
        {
            var value = raw[index];
            var left = index < 4 ? 0 : raw[index - 4];
            var top = above[index];
            var upperLeft = index < 4 ? 0 : above[index - 4];
            none += Math.Abs((int)(sbyte)value);
            sub += Math.Abs((int)(sbyte)(value - left));
            up += Math.Abs((int)(sbyte)(value - top));
            average += Math.Abs((int)(sbyte)(value - ((left + top) >> 1)));
            paeth += Math.Abs((int)(sbyte)(value - Paeth(left, top, upperLeft)));
        }
        var filter = 0;
        var best = none;
        // Strict comparisons keep the lower filter number on ties, starting from None.
        if (sub < best) { filter = 1; best = sub; }
        if (up < best) { filter = 2; best = up; }
        if (average < best) { filter = 3; best = average; }
        if (paeth < best) filter = 4;
        target[0] = (byte)filter;
        var output = target[1..];
        for (var index = 0; index < raw.Length; index++)
        {
            var value = raw[index];
            var left = index < 4 ? 0 : raw[index - 4];
            var top = above[index];
            var upperLeft = index < 4 ? 0 : above[index - 4];
            // Writes the same residuals the scoring used, wrapped modulo 256. (left + top >> 1)
            // parses as (left + top) >> 1.
            output[index] = filter switch
            {
                0 => value,
                1 => (byte)(value - left),
                2 => (byte)(value - top),
                3 => (byte)(value - (left + top >> 1)),
                _ => (byte)(value - Paeth(left, top, upperLeft)),
            };
        }
    }

    private static int Paeth(int left, int top, int topLeft)
    {
        // This is PNG's Paeth predictor; ties go to left, then top, then upper-left.
        var estimate = left + top - topLeft;
        var distanceLeft = Math.Abs(estimate - left);
        var distanceTop = Math.Abs(estimate - top);
        var distanceTopLeft = Math.Abs(estimate - topLeft);
        if (distanceLeft <= distanceTop && distanceLeft <= distanceTopLeft) return left;
        return distanceTop <= distanceTopLeft ? top : topLeft;
    }

    private static byte[] Deflate(byte[] data, CompressionLevel compressionLevel, bool final)
    {
        using var memory = new MemoryStream(data.Length / 4 + 64);
        var deflate = new DeflateStream(memory, compressionLevel, leaveOpen: true);
        try
        {
            deflate.Write(data);
            // Disposing before ToArray emits the final block. For other slices, ToArray runs
            // before the finally's Dispose, so the closing bytes that Dispose writes are left out.
            // A second Dispose has no further effect.
            if (final) { deflate.Dispose(); return memory.ToArray(); }
            deflate.Flush();
            return memory.ToArray();
        }
        finally { deflate.Dispose(); }
    }

    private static uint Adler32(ReadOnlySpan<byte> data)
    {
        // The sums are reduced every 5552 bytes, the longest run for which high cannot overflow 32
        // bits.
        const int MaximumDeferredLanes = 5_552;
        uint low = 1, high = 0;
        while (data.Length > 0)
        {
            var length = Math.Min(MaximumDeferredLanes, data.Length);
            var block = data[..length];
            foreach (var value in block)
            {
                low += value;
                high += low;
            }
            low %= AdlerBase;
            high %= AdlerBase;
            data = data[length..];
        }
        return high << 16 | low;
    }

    /// <summary>zlib's Adler32_Combine for the known byte length of the second complete slice.</summary>
    private static uint Adler32Combine(uint first, uint second, long secondLength)
    {
        // The combined low is low1 + low2 − 1 and the combined high is high1 + high2 + len2·low1 −
        // len2, all modulo 65521. The added AdlerBase terms keep the unsigned sums from going
        // negative, and the conditional subtractions bring them back into range.
        var bytes = (uint)(secondLength % AdlerBase);
        var low1 = first & 0xFFFF;
        var high1 = (uint)((ulong)bytes * low1 % AdlerBase);
        low1 += (second & 0xFFFF) + AdlerBase - 1;
        high1 += ((first >> 16) & 0xFFFF) + ((second >> 16) & 0xFFFF) + AdlerBase - bytes;
        if (low1 >= AdlerBase) low1 -= AdlerBase;
        if (low1 >= AdlerBase) low1 -= AdlerBase;
        if (high1 >= AdlerBase << 1) high1 -= AdlerBase << 1;
        if (high1 >= AdlerBase) high1 -= AdlerBase;
        return low1 | high1 << 16;
    }

    /// <summary>
    /// Quality is clamped to 85–100 first. 98 and above picks SmallestSize, 92–97 picks Optimal,
    /// and anything lower picks Fastest; for example, 50 is clamped to 85.
    /// </summary>
    private static CompressionLevel CompressionLevelForQuality(int quality) => Math.Clamp(quality, 85, 100) switch
    {
        >= 98 => CompressionLevel.SmallestSize,
        >= 92 => CompressionLevel.Optimal,
        _ => CompressionLevel.Fastest
    };

    private static void WriteText(Stream output, string key, string value)
    {
        var keyBytes = Encoding.ASCII.GetBytes(key);
        var valueBytes = Encoding.UTF8.GetBytes(value);
        // The byte between key and value stays 0 from the fresh array and serves as the tEXt
        // separator.
        var payload = new byte[keyBytes.Length + 1 + valueBytes.Length];
        keyBytes.CopyTo(payload, 0);
        valueBytes.CopyTo(payload, keyBytes.Length + 1);
        WriteChunk(output, "tEXt", payload);
    }

    private static void WriteChunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        // The length counts only the data. The CRC covers the type and data but not the length.
        BinaryPrimitives.WriteUInt32BigEndian(length, checked((uint)data.Length));
        output.Write(length);
        Span<byte> typeBytes = stackalloc byte[4];
        Encoding.ASCII.GetBytes(type, typeBytes);
        output.Write(typeBytes);
        output.Write(data);
        var crc = Crc32.Begin;
        crc = Crc32.Append(crc, typeBytes);
        crc = Crc32.Append(crc, data);
        Span<byte> checksum = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(checksum, Crc32.Finish(crc));
        output.Write(checksum);
    }

    private static class Crc32
    {
        public const uint Begin = 0xFFFF_FFFF;

        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            // Eight 256-entry lanes. Lane 0 is the byte table for the reflected CRC-32 polynomial,
            // and lane k gives the effect of a byte followed by k zero bytes, which lets Append
            // consume eight bytes per step.
            var table = new uint[8 * 256];
            for (var value = 0u; value < 256; value++)
            {
                var checksum = value;
                for (var bit = 0; bit < 8; bit++)
                    checksum = (checksum & 1) != 0 ? 0xEDB8_8320u ^ checksum >> 1 : checksum >> 1;
                table[value] = checksum;
            }
            for (var value = 0; value < 256; value++)
                for (var lane = 1; lane < 8; lane++)
                {
                    var previous = table[(lane - 1) * 256 + value];
                    table[lane * 256 + value] = (previous >> 8) ^ table[(int)previous & 0xFF];
                }
            return table;
        }

        public static uint Append(uint checksum, ReadOnlySpan<byte> data)
        {
            var table = Table;
            while (data.Length >= 8)
            {
                // The first four bytes are folded with the running CRC. Each byte then indexes the
                // lane equal to the number of bytes that follow it in the group, and any leftover
                // bytes go one at a time.
                var low = BinaryPrimitives.ReadUInt32LittleEndian(data) ^ checksum;
                var high = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
                checksum = table[7 * 256 + (int)(low & 0xFF)] ^ table[6 * 256 + (int)(low >>> 8 & 0xFF)] ^
                    table[5 * 256 + (int)(low >>> 16 & 0xFF)] ^ table[4 * 256 + (int)(low >>> 24)] ^
                    table[3 * 256 + (int)(high & 0xFF)] ^ table[2 * 256 + (int)(high >>> 8 & 0xFF)] ^
                    table[256 + (int)(high >>> 16 & 0xFF)] ^ table[(int)(high >>> 24)];
                data = data[8..];
            }
            foreach (var value in data)
                checksum = (checksum >> 8) ^ table[(int)(checksum ^ value) & 0xFF];
            return checksum;
        }

        /// <summary>
        /// Together with Begin's all-ones start, this inversion gives the standard CRC-32 value.
        /// </summary>
        public static uint Finish(uint checksum) => ~checksum;
    }
}
