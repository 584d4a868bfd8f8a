using System.Buffers.Binary;
using System.Text;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.RecordingEditor;

public class QuickTimeMovieTests
{
    private static readonly RecordingAudioOutputFormat Mono48k = new(48_000, 1);

    private static byte[] Pcm(int frames, short value)
    {
        byte[] bytes = new byte[frames * 2];
        for (int i = 0; i < frames; i++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), value);
        return bytes;
    }

    [Fact]
    public void PcmQueuePadsGapsSkipsOverlapAndHoldsBackSmallAmounts()
    {
        QuickTimePcmQueue queue = new(Mono48k);
        queue.Add(new RecordingAudioChunk(Pcm(480, 100), 0, 100_000));
        // 20 ms is frame 960: the 480 frames between the two chunks become silence.
        queue.Add(new RecordingAudioChunk(Pcm(480, 200), 200_000, 100_000));
        Assert.Equal(1440, queue.PendingFrames);
        // This chunk starts at frame 1200, which is already queued: its first 240 frames are dropped.
        queue.Add(new RecordingAudioChunk(Pcm(480, 300), 250_000, 100_000));
        Assert.Equal(1680, queue.PendingFrames);

        // 10 ms covers the first chunk; below the minimum nothing is due.
        Assert.Equal(480, queue.FramesDueBy(100_000, 100));
        Assert.Equal(0, queue.FramesDueBy(100_000, 481));
        byte[] first = queue.Take(480);
        Assert.All(Enumerable.Range(0, 480), i => Assert.Equal(100, BinaryPrimitives.ReadInt16LittleEndian(first.AsSpan(i * 2))));
        Assert.Equal(0, queue.FramesDueBy(100_000, 1));

        // A take across blocks: the silence, the second chunk, then the kept tail of the third.
        byte[] rest = queue.Take(1200);
        short At(int frame) => BinaryPrimitives.ReadInt16LittleEndian(rest.AsSpan(frame * 2));
        Assert.Equal(0, At(0));
        Assert.Equal(0, At(479));
        Assert.Equal(200, At(480));
        Assert.Equal(200, At(959));
        Assert.Equal(300, At(960));
        Assert.Equal(300, At(1199));
        Assert.Equal(0, queue.PendingFrames);
    }

    [Fact]
    public void MovieFileWritesMediaThenHeaderTablesThatPointBackAtIt()
    {
        string path = Path.Combine(Path.GetTempPath(), $"galdavio-mov-{Guid.NewGuid():N}.mov");
        try
        {
            using (QuickTimeMovieFile movie = new(path, 64, 32, 30, Mono48k))
            {
                movie.WriteVideoSample(new byte[] { 1, 2, 3 }, keyFrame: true, 1_000_000, 333_333);
                // A timestamp that goes backwards still gets a one-unit duration.
                movie.WriteVideoSample(new byte[] { 4, 5 }, keyFrame: false, 1_000_000, 333_333);
                movie.WriteVideoSample(new byte[] { 6 }, keyFrame: true, 1_666_667, 333_333);
                movie.WriteAudioChunk(Pcm(1600, 7), 1600);
                movie.WriteAudioChunk(Pcm(0, 0), 0);
                movie.Finish();
            }

            byte[] file = File.ReadAllBytes(path);
            Assert.Equal("ftyp", Encoding.ASCII.GetString(file, 4, 4));
            int mdat = (int)BinaryPrimitives.ReadUInt32BigEndian(file);
            Assert.Equal(1u, BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(mdat)));
            Assert.Equal("mdat", Encoding.ASCII.GetString(file, mdat + 4, 4));
            long mediaEnd = mdat + (long)BinaryPrimitives.ReadUInt64BigEndian(file.AsSpan(mdat + 8));
            // Media is 3 + 2 + 1 video bytes and 3200 audio bytes after the 16-byte header.
            Assert.Equal(mdat + 16 + 6 + 3200, mediaEnd);
            Assert.Equal("moov", Encoding.ASCII.GetString(file, (int)mediaEnd + 4, 4));

            // Timescale 3000: starts at 0, 1 (pushed forward) and 200 give deltas 1 and 199, and
            // the last sample keeps its own 100.
            uint[] stts = Table(file, "stts", 2);
            Assert.Equal(new uint[] { 1, 1, 1, 199, 1, 100 }, stts);
            Assert.Equal(new uint[] { 1, 3 }, Table(file, "stss", 1));
            // The first video sample sits right after the mdat header.
            int co64 = Find(file, "co64");
            Assert.Equal(mdat + 16, BinaryPrimitives.ReadInt64BigEndian(file.AsSpan(co64 + 16)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static int Find(byte[] file, string atom)
    {
        byte[] name = Encoding.ASCII.GetBytes(atom);
        int index = file.AsSpan().IndexOf(name);
        Assert.True(index >= 4, atom + " not found");
        return index - 4;
    }

    private static uint[] Table(byte[] file, string atom, int fieldsPerEntry)
    {
        int start = Find(file, atom);
        int count = (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(start + 12));
        return Enumerable.Range(0, count * fieldsPerEntry)
            .Select(i => BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(start + 16 + i * 4)))
            .ToArray();
    }
}
