/*
 * Round-trips frames through QuickTimeAnimationWriter.Encode and a 32-bit run-length decoder
 * written in the test. The decoder also asserts the sample's length field, each row's pixel count,
 * and that every byte is consumed. A key frame, a delta against it, and a delta of an unchanged
 * frame are each decoded onto the same buffer and compared with the source.
 */
using System.Buffers.Binary;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.CaptureMedia;

public sealed class QuickTimeAnimationTests
{
    /// <summary>A QuickTime Animation (32-bit) decoder, as players read the samples.</summary>
    private static void Decode(byte[] sample, byte[] picture, int width, int height)
    {
        // The first four big-endian bytes hold the length of the whole sample.
        Assert.Equal(sample.Length, (int)BinaryPrimitives.ReadUInt32BigEndian(sample));
        var position = 4;
        var header = BinaryPrimitives.ReadUInt16BigEndian(sample.AsSpan(position));
        position += 2;
        int first = 0, lines = height;
        // With header bit 0x0008 set, a starting row and a row count follow in 8 bytes. Otherwise
        // every row is coded, starting from row 0.
        if ((header & 0x0008) != 0)
        {
            // The first row sits at bytes 6..7 and the row count at bytes 10..11; the two bytes
            // after each are skipped.
            first = BinaryPrimitives.ReadUInt16BigEndian(sample.AsSpan(position));
            lines = BinaryPrimitives.ReadUInt16BigEndian(sample.AsSpan(position + 4));
            position += 8;
        }

        for (var row = first; row < first + lines; row++)
        {
            // Each row opens with a skip byte, and the column starts at that value minus one, so a
            // skip of 1 begins at column 0.
            var pixel = sample[position++] - 1;
            while (true)
            {
                // Codes are read as signed bytes. -1 ends the row, 0 reads another skip byte, a
                // negative code repeats one 4-byte pixel -code times, and a positive code copies
                // that many literal 4-byte pixels.
                var code = (sbyte)sample[position++];
                if (code == -1) break;
                if (code == 0)
                {
                    // Skipped pixels keep their values from the previous picture, which is how a
                    // delta lands on it.
                    pixel += sample[position++] - 1;
                }
                else if (code < 0)
                {
                    for (var repeat = 0; repeat < -code; repeat++) Put(picture, sample, position, row * width + pixel++);
                    position += 4;
                }
                else
                {
                    for (var literal = 0; literal < code; literal++, position += 4) Put(picture, sample, position, row * width + pixel++);
                }
            }

            // Each row must end exactly at the picture width.
            Assert.Equal(width, pixel);
        }

        Assert.Equal(sample.Length, position);
    }

    private static void Put(byte[] picture, byte[] sample, int position, int pixel)
    {
        // ARGB in the stream, BGRA in memory.
        picture[pixel * 4 + 3] = sample[position];
        picture[pixel * 4 + 2] = sample[position + 1];
        picture[pixel * 4 + 1] = sample[position + 2];
        picture[pixel * 4] = sample[position + 3];
    }

    [Fact]
    public void KeyAndDeltaSamplesDecodeBackToTheFrames()
    {
        const int width = 300, height = 6;
        var directory = Directory.CreateTempSubdirectory("galdavio-mov-");
        try
        {
            using var writer = QuickTimeAnimationWriter.Create(Path.Combine(directory.FullName, "a.mov"), width, height, 30, null);
            // The fixed seed keeps the noise, and so the encoded bytes, the same on every run.
            var random = new Random(7);
            var first = new byte[width * height * 4];
            // Long flat runs (over 128 pixels) and noisy stretches (over 127 pixels) exercise both
            // run kinds and their length limits.
            for (var row = 0; row < height; row++)
            {
                for (var x = 0; x < width; x++)
                {
                    var offset = (row * width + x) * 4;
                    // Columns 0..149 and every even row are one flat colour; the odd rows from
                    // column 150 on are 150 pixels of random noise.
                    if (x < 150 || row % 2 == 0)
                    {
                        first[offset] = 10; first[offset + 1] = 20; first[offset + 2] = 30; first[offset + 3] = 128;
                    }
                    else
                    {
                        random.NextBytes(first.AsSpan(offset, 4));
                    }
                }
            }

            var decoded = new byte[first.Length];
            // Passing no previous frame produces a key sample.
            Decode(writer.Encode(first, null), decoded, width, height);
            Assert.Equal(first, decoded);

            // Rows 2 and 4 change: the delta carries rows 2..4 only and lands on the previous picture.
            var second = (byte[])first.Clone();
            second[(2 * width + 5) * 4] = 99;
            second[(4 * width + 299) * 4 + 3] = 1;
            var delta = writer.Encode(second, first);
            // The delta sets the partial flag, starts at row 2 and covers 3 rows.
            Assert.Equal(0x0008, BinaryPrimitives.ReadUInt16BigEndian(delta.AsSpan(4)));
            Assert.Equal(2, BinaryPrimitives.ReadUInt16BigEndian(delta.AsSpan(6)));
            Assert.Equal(3, BinaryPrimitives.ReadUInt16BigEndian(delta.AsSpan(10)));
            Decode(delta, decoded, width, height);
            Assert.Equal(second, decoded);

            // An unchanged frame costs one row and leaves the picture as it is.
            var same = writer.Encode(second, second);
            // An unchanged frame still codes a row count of 1.
            Assert.Equal(1, BinaryPrimitives.ReadUInt16BigEndian(same.AsSpan(10)));
            Decode(same, decoded, width, height);
            Assert.Equal(second, decoded);
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }
}
