/*
 * Writes a small WebM file with WebmMuxer into memory and parses it back with a minimal EBML
 * reader to check its layout. The checks cover the sizes and SeekHead offset patched at Finish,
 * the duration, clusters opened by keyframes, audio interleaved by time, alpha data beside frames,
 * and cues. Parse reads each element as an ID, a length-marked size and a payload, and descends
 * only into the IDs listed in Masters. Child, Payload and ReadUInt then pick out single values.
 * The second test checks the muxer's rules on call order.
 */
using System.Buffers.Binary;
using System.Text;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.CaptureMedia;

public sealed class WebmMuxerTests
{
    /// <summary>
    /// One parsed element. Start is where its ID begins, DataStart is where its payload begins, and
    /// Size is the payload length. Children is filled only for container IDs.
    /// </summary>
    private sealed record Element(uint Id, long Start, long DataStart, long Size, List<Element> Children);

    /// <summary>
    /// IDs that Parse treats as containers and parses recursively. Any other ID is kept as an
    /// opaque payload.
    /// </summary>
    private static readonly HashSet<uint> Masters =
    [
        0x1A45DFA3, 0x18538067, 0x114D9B74, 0x4DBB, 0x1549A966, 0x1654AE6B, 0xAE, 0xE0, 0x55B0, 0xE1,
        0x1F43B675, 0xA0, 0x75A1, 0xA6, 0x1C53BB6B, 0xBB, 0xB7,
    ];

    [Fact]
    public void FinishedFileParsesBackWithPatchedSizesCuesAndInterleavedBlocks()
    {
        using var stream = new MemoryStream();
        var muxer = new WebmMuxer(stream, 64, 48, 30, alpha: true, new WebmAudioTrack(2, Encoding.ASCII.GetBytes("OpusHead"), 312));
        muxer.QueueAudio(0, [1, 2, 3]);
        muxer.QueueAudio(20, [4, 5]);
        muxer.WriteFrame(10, 33, keyframe: true, [0xC0, 0x01], [0xA1]);
        muxer.WriteFrame(43, 33, keyframe: false, [0xC0, 0x02], [0xA2]);
        // 6 s later a keyframe must open a new cluster with its own cue.
        muxer.WriteFrame(6000, 33, keyframe: true, [0xC0, 0x03], [0xA3]);
        muxer.QueueAudio(6010, [6]);
        muxer.Finish();
        var bytes = stream.ToArray();

        // Each level of Parse asserts that it ends exactly on its bound, so parsing the whole
        // array shows that every written size matches its content.
        var top = Parse(bytes, 0, bytes.Length);
        Assert.Equal([0x1A45DFA3u, 0x18538067u], top.Select(element => element.Id));
        Assert.Equal("webm", Encoding.ASCII.GetString(Payload(bytes, Child(top[0], 0x4282))));
        var segment = top[1];
        // The segment's size reaches exactly the end of the file, a value known only after the
        // last write.
        Assert.Equal(bytes.Length - segment.DataStart, segment.Size);

        // The SeekHead's Cues entry points at the Cues element, relative to the segment data.
        var seeks = Child(segment, 0x114D9B74).Children;
        var cuesSeek = seeks.Single(seek => BinaryPrimitives.ReadUInt32BigEndian(Payload(bytes, Child(seek, 0x53AB))) == 0x1C53BB6Bu);
        var cuesOffset = (long)ReadUInt(Payload(bytes, Child(cuesSeek, 0x53AC)));
        var cues = Child(segment, 0x1C53BB6B);
        // Both sides are measured from the segment's DataStart, the origin that the seek and cue
        // positions use.
        Assert.Equal(cues.Start - segment.DataStart, cuesOffset);

        // Duration covers the last frame's end (6000 + 33) and the last audio packet (6010 + 20).
        var duration = BinaryPrimitives.ReadDoubleBigEndian(Payload(bytes, Child(Child(segment, 0x1549A966), 0x4489)));
        Assert.Equal(6033d, duration);

        // The first audio packet comes before any frame and opens a cue-less cluster of its own;
        // each keyframe opens a cluster.
        var clusters = segment.Children.Where(element => element.Id == 0x1F43B675).ToList();
        // Cluster times come from child 0xE7: 0 for the leading audio cluster, then 10 and 6000
        // for the two keyframes.
        Assert.Equal([0UL, 10UL, 6000UL], clusters.Select(cluster => ReadUInt(Payload(bytes, Child(cluster, 0xE7)))));
        var leading = Payload(bytes, Child(clusters[0], 0xA3));
        // Bytes 1–2 hold the time relative to the cluster, 0 here, and the packet 1, 2, 3 follows
        // four header bytes.
        Assert.Equal(new byte[] { 0x82, 0, 0, 0x80, 1, 2, 3 }, leading);

        // The 20 ms packet waits for the first frame after it and sits between the two frames.
        var first = clusters[1].Children.Where(element => element.Id is 0xA3 or 0xA0).ToList();
        // Frames appear as 0xA0 groups and audio as 0xA3 blocks. The packet at 20 sits between the
        // frames at 10 and 43.
        Assert.Equal([0xA0u, 0xA3u, 0xA0u], first.Select(element => element.Id));
        // The packet's relative time is 20 − 10 = 10 from the cluster time.
        Assert.Equal(10, BinaryPrimitives.ReadInt16BigEndian(Payload(bytes, first[1]).AsSpan(1)));
        var secondFrame = first[2];
        var block = Payload(bytes, Child(secondFrame, 0xA1));
        Assert.Equal(0x81, block[0]);
        // The second frame's relative time is 43 − 10 = 33, and its data follows the four header
        // bytes.
        Assert.Equal(33, BinaryPrimitives.ReadInt16BigEndian(block.AsSpan(1)));
        Assert.Equal(new byte[] { 0xC0, 0x02 }, block[4..]);
        // The delta frame carries −33 as one byte in 0xFB, pointing back from 43 to the keyframe
        // at 10. The keyframe group carries no such value.
        Assert.Equal(unchecked((byte)-33), Payload(bytes, Child(secondFrame, 0xFB)).Single());
        // The alpha bytes given to WriteFrame sit three levels down in the frame group, under
        // 0x75A1, 0xA6 and 0xA5.
        var alpha = Child(Child(Child(secondFrame, 0x75A1), 0xA6), 0xA5);
        Assert.Equal(new byte[] { 0xA2 }, Payload(bytes, alpha));
        Assert.DoesNotContain(first[0].Children, element => element.Id == 0xFB);

        // The packet still queued at Finish is written into the open cluster.
        Assert.Equal([0xA0u, 0xA3u], clusters[2].Children.Where(element => element.Id is 0xA3 or 0xA0).Select(element => element.Id));

        // One cue per keyframe cluster, pointing at that cluster.
        var points = cues.Children;
        // The leading audio cluster has no cue, so the two cue points match clusters 1 and 2.
        Assert.Equal(2, points.Count);
        for (var index = 0; index < 2; index++)
        {
            var positions = Child(points[index], 0xB7);
            // Each cue's 0xF1 position is its cluster's start, relative to the segment's data.
            Assert.Equal(clusters[index + 1].Start - segment.DataStart, (long)ReadUInt(Payload(bytes, Child(positions, 0xF1))));
        }

        Assert.Equal(6000UL, ReadUInt(Payload(bytes, Child(points[1], 0xB3))));
    }

    [Fact]
    public void FirstFrameMustBeAKeyframeAndAudioNeedsAnAudioTrack()
    {
        using var muxer = new WebmMuxer(new MemoryStream(), 16, 16, 30, alpha: false);
        // No keyframe has been written yet, so a delta frame is refused.
        Assert.Throws<InvalidOperationException>(() => muxer.WriteFrame(0, 33, keyframe: false, [1], []));
        // This muxer was built without an audio track.
        Assert.Throws<InvalidOperationException>(() => muxer.QueueAudio(0, [1]));
    }

    private static List<Element> Parse(byte[] bytes, long start, long end)
    {
        var result = new List<Element>();
        var position = start;
        while (position < end)
        {
            var elementStart = position;
            var id = ReadId(bytes, ref position);
            var size = ReadSize(bytes, ref position);
            // Recurses within the payload bounds for container IDs. Every other ID gets an empty
            // child list.
            var children = Masters.Contains(id) ? Parse(bytes, position, position + size) : [];
            result.Add(new Element(id, elementStart, position, size, children));
            position += size;
        }

        Assert.Equal(end, position);
        return result;
    }

    private static uint ReadId(byte[] bytes, ref long position)
    {
        var first = bytes[position];
        var length = 1;
        while (length <= 4 && (first & (0x80 >> (length - 1))) == 0) length++;
        uint id = 0;
        for (var index = 0; index < length; index++) id = (id << 8) | bytes[position++];
        return id;
    }

    private static long ReadSize(byte[] bytes, ref long position)
    {
        var first = bytes[position];
        var length = 1;
        while (length <= 8 && (first & (0x80 >> (length - 1))) == 0) length++;
        // Unlike an ID, a size drops its marker bit: for a first byte of 0x82 the length is 1 and
        // the value is 2.
        long value = first & ((0x80 >> (length - 1)) - 1);
        position++;
        for (var index = 1; index < length; index++) value = (value << 8) | bytes[position++];
        return value;
    }

    private static Element Child(Element parent, uint id) => parent.Children.First(child => child.Id == id);

    /// <summary>
    /// Copies the payload bytes. The offsets are narrowed to int.
    /// </summary>
    private static byte[] Payload(byte[] bytes, Element element) => bytes[(int)element.DataStart..(int)(element.DataStart + element.Size)];

    /// <summary>
    /// Reads the payload as one big-endian unsigned number, whatever its byte count.
    /// </summary>
    private static ulong ReadUInt(byte[] payload)
    {
        ulong value = 0;
        foreach (var b in payload) value = (value << 8) | b;
        return value;
    }
}
