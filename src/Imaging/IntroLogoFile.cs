using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// A logo styled to one of the authored scenes, exported as an ordinary image whose editable source
/// travels inside it. The raster is only the appearance an editor or phone will be shown; the embedded
/// source lets the same image become that scene again in the next recording.
/// </summary>
internal static class IntroLogoFile
{
    /// <summary>The reference raster's longest edge. The raster is only what recipients that read the
    /// PNG without the embedded source are shown.</summary>
    public const int RasterSize = 1024;

    /// <summary>The source's private chunk, in the ancillary lowercase region where viewers ignore
    /// chunks they do not know, so the picture stays a valid PNG.</summary>
    private static ReadOnlySpan<byte> ChunkType => "saVg"u8;

    /// <summary>
    /// Every file ExtractSvg accepts must begin with these eight bytes.
    /// </summary>
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>The effective logo styled by the scene, with the source stored out of band.</summary>
    public static byte[] FromSvg(string svg, IntroVectorLogo logo)
    {
        using SKBitmap bitmap = logo.Rasterize(RasterSize);
        using SKImage image = SKImage.FromBitmap(bitmap);
        using SKData encoded = image.Encode(SKEncodedImageFormat.Png, 100) ?? throw new InvalidOperationException("The logo could not be encoded.");
        // The source is stored as UTF-8, the same encoding Inflate decodes it with.
        return Embed(encoded.ToArray(), Encoding.UTF8.GetBytes(svg));
    }

    /// <summary>Inserts the compressed source as a private chunk right after the header chunk.</summary>
    private static byte[] Embed(byte[] png, byte[] svg)
    {
        // The zlib stream must be disposed before the buffer is read, because disposal writes the
        // final compressed block. leaveOpen keeps the MemoryStream usable after that.
        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(svg);
        }

        byte[] data = compressed.ToArray();
        // A chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, so 300 compressed
        // bytes make a 312-byte chunk.
        var chunk = new byte[12 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        ChunkType.CopyTo(chunk.AsSpan(4));
        data.CopyTo(chunk, 8);
        // Per PNG, the CRC covers type and data but not the length field.
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), Crc32(chunk.AsSpan(4, 4 + data.Length)));

        // Ancillary chunks belong after the header and before the first IDAT (PNG §11.3).
        int at = Signature.Length + 12 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(Signature.Length));
        // The header chunk's data is 13 bytes, so the insertion point is 8 + 12 + 13 = 33.
        var bytes = new byte[png.Length + chunk.Length];
        png.AsSpan(0, at).CopyTo(bytes);
        chunk.CopyTo(bytes, at);
        png.AsSpan(at).CopyTo(bytes.AsSpan(at + chunk.Length));
        return bytes;
    }

    /// <summary>The scene behind a file this application wrote, or null for anything else.</summary>
    public static string? ExtractSvg(byte[] png)
    {
        // Anything shorter than the signature plus one empty chunk, or not starting with the
        // signature, has no source.
        if (png.Length < Signature.Length + 12 || !png.AsSpan(0, Signature.Length).SequenceEqual(Signature))
        {
            return null;
        }

        for (int offset = Signature.Length; offset + 12 <= png.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset));
            // The length is read signed, and 12L keeps the sum in long, so a huge or negative
            // length cannot overflow. A truncated file yields null rather than throwing.
            if (length < 0 || offset + 12L + length > png.Length)
            {
                return null;
            }

            ReadOnlySpan<byte> type = png.AsSpan(offset + 4, 4);
            if (type.SequenceEqual(ChunkType))
            {
                // Only the first source chunk is used.
                return Inflate(png.AsSpan(offset + 8, length));
            }

            // The source chunk precedes the image data, so reaching it means there is none.
            if (type.SequenceEqual("IDAT"u8) || type.SequenceEqual("IEND"u8))
            {
                return null;
            }

            offset += 12 + length;
        }

        return null;
    }

    private static string? Inflate(ReadOnlySpan<byte> payload)
    {
        try
        {
            using var input = new MemoryStream(payload.ToArray());
            using var zlib = new ZLibStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int count;
            while ((count = zlib.Read(buffer)) > 0)
            {
                // The inflated source is capped at 4 MiB so a small chunk cannot expand without
                // bound. Exceeding it yields null.
                if (output.Length + count > 4 * 1024 * 1024)
                {
                    return null;
                }

                output.Write(buffer, 0, count);
            }

            // GetBuffer avoids a copy, and only its first Length bytes are valid.
            return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
        }
        catch (InvalidDataException)
        {
            // A corrupt zlib payload is reported as no source.
            return null;
        }
    }

    private static readonly uint[] CrcTable = CreateCrcTable();

    /// <summary>
    /// This is the reflected CRC-32 table that PNG chunk CRCs use.
    /// </summary>
    private static uint[] CreateCrcTable()
    {
        var table = new uint[256];
        for (uint index = 0; index < 256; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
            }

            table[index] = value;
        }

        return table;
    }

    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        // The all-ones start and the final inversion are part of the PNG CRC definition.
        uint value = 0xFFFFFFFF;
        foreach (byte item in bytes)
        {
            value = CrcTable[(value ^ item) & 0xFF] ^ (value >> 8);
        }

        return value ^ 0xFFFFFFFF;
    }
}
