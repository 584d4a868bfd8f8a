/*
 * Writes a PCM WAV file with PcmWavFile.WriteHeader followed by raw little-endian 16-bit samples.
 * It then reads the file back through PcmWavFile.Open to check the sample rate, channel count,
 * frame count, and frame reads at an offset.
 */
using System.Buffers.Binary;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.CaptureMedia;

public sealed class PcmWavFileTests
{
    /// <summary>
    /// headerDataBytes is the data size written into the header, given apart from the samples so
    /// the caller chooses it. Here 12 matches 6 samples of 2 bytes.
    /// </summary>
    private static string Write(short[] samples, int channels, uint headerDataBytes)
    {
        var path = Path.Combine(Path.GetTempPath(), "galdavio-wav-" + Guid.NewGuid().ToString("N") + ".wav");
        using var stream = new FileStream(path, FileMode.CreateNew);
        PcmWavFile.WriteHeader(stream, 44_100, channels, headerDataBytes);
        var data = new byte[samples.Length * 2];
        for (var index = 0; index < samples.Length; index++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(index * 2), samples[index]);
        }

        stream.Write(data);
        return path;
    }

    [Fact]
    public void WrittenHeaderReadsBackAndFramesArePositional()
    {
        short[] samples = [1, -1, 300, -300, 32767, -32768];
        var path = Write(samples, channels: 2, headerDataBytes: 12);
        try
        {
            // The file length minus the 12 data bytes must equal HeaderBytes, so the header
            // occupies exactly that size.
            Assert.Equal(PcmWavFile.HeaderBytes, new FileInfo(path).Length - 12);
            using (var file = PcmWavFile.Open(path))
            {
                // 12 data bytes in stereo at 2 bytes a sample give 3 frames.
                Assert.Equal((44_100, 2, 3L), (file.SampleRate, file.Channels, file.FrameCount));
                Assert.Equal(samples, file.ReadFrames(0, 3));
                // Frame 1 is the second pair of samples, 300 and -300, so ReadFrames counts in
                // frames of interleaved channels.
                Assert.Equal(new short[] { 300, -300 }, file.ReadFrames(1, 1));
            }
        }
        finally
        {
            File.Delete(path);
        }
    }
}
