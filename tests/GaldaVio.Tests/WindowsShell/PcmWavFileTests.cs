/*
 * Writes small hand-built WAV files into a temporary folder and opens them with `PcmWavFile`. The
 * checks cover skipping unrelated chunks, handling an unpatched data size, reading frames with
 * zero fill at the end, and the two exception types for unsupported or malformed files.
 */
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.WindowsShell;

public sealed class PcmWavFileTests
{
    [Fact]
    public void OpenWalksChunksToTheSamplesAndRejectsWhatIsNotSixteenBitPcm()
    {
        string folder = Path.Combine(Path.GetTempPath(), "galdavio-wav-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // An odd-sized LIST chunk (padded to even) sits before "data", whose size was never
            // patched (0): the samples run to the end of the file.
            string path = Path.Combine(folder, "voice.wav");
            File.WriteAllBytes(path, Wav(bits: 16, extra: [1, 2, 3], dataSize: 0, samples: [100, -100, 200, -200, 300, -300]));
            using (var wav = PcmWavFile.Open(path))
            {
                // Six interleaved samples over two channels make three frames.
                Assert.Equal((22050, 2, 3L), (wav.SampleRate, wav.Channels, wav.FrameCount));
                // Reading three frames from frame 1 finds only two left, so the last frame comes
                // back as zeros.
                Assert.Equal(new short[] { 200, -200, 300, -300, 0, 0 }, wav.ReadFrames(1, 3));
            }

            File.WriteAllBytes(path, Wav(bits: 8, extra: [], dataSize: 4, samples: [1, 2]));
            Assert.Throws<NotSupportedException>(() => PcmWavFile.Open(path).Dispose());
            // A RIFX tag in place of RIFF is malformed data rather than an unsupported format.
            File.WriteAllBytes(path, "RIFX0000WAVE"u8.ToArray());
            Assert.Throws<InvalidDataException>(() => PcmWavFile.Open(path).Dispose());
        }
        finally
        {
            // Runs even when an assertion fails, so no temporary files stay behind.
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Always writes a 16-byte PCM fmt chunk for stereo at 22050 Hz with a block align of 4. Only
    /// the bits field varies. The RIFF size is left at 0.
    /// </summary>
    private static byte[] Wav(short bits, byte[] extra, uint dataSize, short[] samples)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(0u);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16u);
        writer.Write((short)1);
        writer.Write((short)2);
        writer.Write(22050);
        writer.Write(22050 * 4);
        writer.Write((short)4);
        writer.Write(bits);
        if (extra.Length > 0)
        {
            writer.Write("LIST"u8);
            writer.Write((uint)extra.Length);
            writer.Write(extra);
            // A RIFF chunk with an odd size takes one pad byte, so the next chunk header starts on
            // an even offset.
            if ((extra.Length & 1) == 1) writer.Write((byte)0);
        }

        writer.Write("data"u8);
        // Written as given, so 0 stands for a header whose size was never filled in.
        writer.Write(dataSize);
        foreach (short sample in samples) writer.Write(sample);
        writer.Flush();
        return stream.ToArray();
    }
}
