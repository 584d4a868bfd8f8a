/*
 * Writes a WebM file with a VP9 video track and an optional Opus audio track straight to a
 * seekable stream. The constructor writes the EBML header, a Segment with a placeholder size, a
 * fixed-size SeekHead, the Info and the Tracks. WriteFrame buffers video blocks in an in-memory
 * cluster, writing queued audio ahead of them, and the cluster is written out whenever a new one
 * starts. Finish drains the remaining audio, writes the last cluster and the Cues, then seeks back
 * to patch the Cues seek position, the Duration and the Segment size that the header reserved.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GaldaVio.Windows;

internal sealed class WebmMuxer : IDisposable
{
    private const uint IdEbml = 0x1A45DFA3, IdSegment = 0x18538067, IdSeekHead = 0x114D9B74, IdSeek = 0x4DBB;
    private const uint IdSeekId = 0x53AB, IdSeekPosition = 0x53AC, IdInfo = 0x1549A966, IdTimecodeScale = 0x2AD7B1;
    private const uint IdDuration = 0x4489, IdMuxingApp = 0x4D80, IdWritingApp = 0x5741, IdTracks = 0x1654AE6B;
    private const uint IdTrackEntry = 0xAE, IdTrackNumber = 0xD7, IdTrackUid = 0x73C5, IdTrackType = 0x83;
    private const uint IdFlagLacing = 0x9C, IdCodecId = 0x86, IdDefaultDuration = 0x23E383, IdVideo = 0xE0;
    private const uint IdPixelWidth = 0xB0, IdPixelHeight = 0xBA, IdAlphaMode = 0x53C0, IdColour = 0x55B0;
    private const uint IdMatrix = 0x55B1, IdRange = 0x55B9, IdTransfer = 0x55BA, IdPrimaries = 0x55BB;
    private const uint IdCluster = 0x1F43B675, IdTimecode = 0xE7, IdBlockGroup = 0xA0, IdBlock = 0xA1;
    private const uint IdBlockAdditions = 0x75A1, IdBlockMore = 0xA6, IdBlockAddId = 0xEE, IdBlockAdditional = 0xA5;
    private const uint IdBlockDuration = 0x9B, IdReferenceBlock = 0xFB, IdCues = 0x1C53BB6B, IdCuePoint = 0xBB;
    private const uint IdCueTime = 0xB3, IdCueTrackPositions = 0xB7, IdCueTrack = 0xF7, IdCueClusterPosition = 0xF1;
    private const uint IdVoid = 0xEC;
    private const uint IdSimpleBlock = 0xA3;
    private const uint IdCodecPrivate = 0x63A2, IdCodecDelay = 0x56AA, IdSeekPreRoll = 0x56BB, IdAudio = 0xE1;
    private const uint IdSamplingFrequency = 0xB5, IdChannels = 0x9F;
    /// <summary>
    /// A new cluster starts once a block would sit this many milliseconds or more after the cluster
    /// start, which keeps each block's 16-bit relative timecode small.
    /// </summary>
    private const long MaximumClusterMilliseconds = 5000;
    private readonly Stream _output;
    /// <summary>
    /// Holds the encoded blocks of the open cluster; FlushCluster wraps them in a Cluster element
    /// and empties it.
    /// </summary>
    private readonly MemoryStream _cluster = new();
    /// <summary>
    /// Time and Segment-relative byte position of each written cluster that began at a keyframe;
    /// Finish turns each one into a CuePoint.
    /// </summary>
    private readonly List<(long Time, long Position)> _cues = [];
    private readonly int _width;
    private readonly int _height;
    private readonly long _frameDurationMs;
    private readonly bool _alpha;
    private readonly WebmAudioTrack? _audio;
    /// <summary>
    /// Audio packets in the order they were queued; they are written once a frame with a later time
    /// arrives, or at Finish.
    /// </summary>
    private readonly Queue<(long TimeMs, byte[] Data)> _pendingAudio = [];
    /// <summary>
    /// These four are absolute stream offsets recorded by WriteHeader; Finish uses them to patch
    /// reserved bytes in place.
    /// </summary>
    private long _segmentSizePosition;
    private long _segmentDataStart;
    private long _durationPosition;
    private long _seekCuesPosition;
    /// <summary>
    /// Absolute millisecond time of the open cluster, or -1 before any cluster exists; block
    /// timecodes are stored relative to it.
    /// </summary>
    private long _clusterStartMs = -1;
    /// <summary>
    /// Time to record as a cue when the open cluster is flushed, or -1 when the cluster was opened
    /// by audio or by a non-keyframe.
    /// </summary>
    private long _clusterCueTime = -1;
    /// <summary>
    /// Largest end time seen so far, in milliseconds; Finish writes it as the Duration.
    /// </summary>
    private long _lastFrameEndMs;
    /// <summary>
    /// Time of the last written video frame, or -1 before the first one; non-keyframes reference
    /// it.
    /// </summary>
    private long _previousFrameMs = -1;
    private bool _finished;

    public WebmMuxer(Stream output, int width, int height, int frameRate, bool alpha = true, WebmAudioTrack? audio = null)
    {
        _output = output ?? throw new ArgumentNullException(nameof(output));
        _alpha = alpha;
        _audio = audio;
        // Finish seeks back to overwrite reserved bytes, so a stream that cannot seek is refused.
        if (!output.CanSeek) throw new ArgumentException("The WebM output must be seekable.", nameof(output));
        _width = width;
        _height = height;
        // Integer division with a floor of one: 30 fps gives 33 ms, 60 fps gives 16 ms, and a rate
        // of zero or less is treated as 1 fps.
        _frameDurationMs = Math.Max(1, 1000 / Math.Max(1, frameRate));
        WriteHeader(frameRate);
    }

    /// <summary>
    /// Requires an audio track and an unfinished file; only the array reference is stored, so the
    /// packet bytes must stay unchanged until they are written.
    /// </summary>
    public void QueueAudio(long timeMs, byte[] packet)
    {
        if (_audio is null) throw new InvalidOperationException("This WebM file has no audio track.");
        if (_finished) throw new InvalidOperationException("The WebM file has already been finalized.");
        _pendingAudio.Enqueue((timeMs, packet));
    }

    /// <summary>
    /// Writes one video frame as a BlockGroup into the open cluster, holding the color data in the
    /// Block and, when alpha is enabled, the alpha data as a BlockAdditional with BlockAddID 1.
    /// </summary>
    public void WriteFrame(long timeMs, long durationMs, bool keyframe, ReadOnlySpan<byte> color, ReadOnlySpan<byte> alpha)
    {
        if (_finished) throw new InvalidOperationException("The WebM file has already been finalized.");
        // Queued audio earlier than this frame is written first so the cluster's blocks stay in
        // time order; this step can itself flush a cluster and open a new one.
        WritePendingAudio(timeMs);
        // A cluster starts when none is open, on every keyframe, or when the frame is 5000 ms or
        // more past the cluster start; for example, with a cluster at 10000 ms, a non-keyframe at
        // 15000 ms opens a cluster that gets no cue.
        if (_clusterStartMs < 0 || keyframe ||
            timeMs - _clusterStartMs >= MaximumClusterMilliseconds || timeMs - _clusterStartMs > short.MaxValue)
        {
            // Only a non-keyframe that arrives while no cluster has been opened yet, by video or
            // by audio, is rejected here.
            if (!keyframe && _clusterStartMs < 0) throw new InvalidOperationException("The first WebM frame must be a keyframe.");
            FlushCluster();
            _clusterStartMs = timeMs;
            _clusterCueTime = keyframe ? timeMs : -1;
        }

        using var block = new MemoryStream(color.Length + alpha.Length + 64);
        using var payload = new MemoryStream(color.Length + 8);
        // 0x81 is track number 1, written as a one-byte EBML variable-length integer.
        payload.WriteByte(0x81);
        Span<byte> time = stackalloc byte[2];
        // The timecode is stored relative to the cluster start: a frame at 12040 ms in a cluster
        // that started at 10000 ms is stored as 2040.
        BinaryPrimitives.WriteInt16BigEndian(time, (short)(timeMs - _clusterStartMs));
        payload.Write(time);
        payload.WriteByte(0);
        payload.Write(color);
        WriteElement(block, IdBlock, payload.GetBuffer().AsSpan(0, (int)payload.Length));

        if (_alpha)
        {
            // BlockAdditions contains BlockMore, which contains BlockAddID and BlockAdditional;
            // each level is built in its own buffer because an element's size has to be known
            // before the element is written.
            using var additional = new MemoryStream(alpha.Length + 16);
            WriteUInt(additional, IdBlockAddId, 1);
            WriteElement(additional, IdBlockAdditional, alpha);
            using var moreList = new MemoryStream(additional.Capacity + 8);
            WriteElement(moreList, IdBlockMore, additional.GetBuffer().AsSpan(0, (int)additional.Length));
            WriteElement(block, IdBlockAdditions, moreList.GetBuffer().AsSpan(0, (int)moreList.Length));
        }
        // BlockDuration is at least 1 ms, even when the caller passes zero or a negative duration.
        WriteUInt(block, IdBlockDuration, (ulong)Math.Max(1, durationMs));
        // ReferenceBlock holds the previous frame's time minus this frame's time: with the
        // previous frame at 1000 ms and this one at 1033 ms it is -33. Keyframes and the first
        // frame get no ReferenceBlock.
        if (!keyframe && _previousFrameMs >= 0) WriteSigned(block, IdReferenceBlock, _previousFrameMs - timeMs);
        WriteElement(_cluster, IdBlockGroup, block.GetBuffer().AsSpan(0, (int)block.Length));
        _previousFrameMs = timeMs;
        _lastFrameEndMs = Math.Max(_lastFrameEndMs, timeMs + Math.Max(1, durationMs));
    }

    /// <summary>
    /// Writes queued packets from the front of the queue as SimpleBlocks on track 2 while their
    /// time is before beforeMs, stopping at the first packet that is not, even if packets behind it
    /// are earlier.
    /// </summary>
    private void WritePendingAudio(long beforeMs)
    {
        Span<byte> header = stackalloc byte[4];
        while (_pendingAudio.TryPeek(out var packet) && packet.TimeMs < beforeMs)
        {
            _pendingAudio.Dequeue();
            var relative = packet.TimeMs - _clusterStartMs;
            // Audio opens its own cluster, with no cue, when no cluster exists or when its time
            // falls before the open cluster start or 5000 ms or more past it.
            if (_clusterStartMs < 0 || relative < 0 || relative >= MaximumClusterMilliseconds)
            {
                FlushCluster();
                _clusterStartMs = packet.TimeMs;
                _clusterCueTime = -1;
                relative = 0;
            }
            // SimpleBlock header: 0x82 is track number 2, followed by the 16-bit relative timecode
            // and a flags byte of 0x80, which sets the keyframe bit.
            header[0] = 0x82;
            BinaryPrimitives.WriteInt16BigEndian(header[1..], (short)relative);
            header[3] = 0x80;
            WriteId(_cluster, IdSimpleBlock);
            WriteSize(_cluster, header.Length + packet.Data.Length);
            _cluster.Write(header);
            _cluster.Write(packet.Data);
            // Each audio packet is counted as ending 20 ms after its time when the Duration is
            // extended.
            _lastFrameEndMs = Math.Max(_lastFrameEndMs, packet.TimeMs + 20);
        }
    }

    /// <summary>
    /// Writes the buffered blocks as a Cluster whose Timecode is the absolute cluster start,
    /// records a cue if the cluster began at a keyframe, and empties the buffer; an empty buffer
    /// writes nothing and records no cue.
    /// </summary>
    private void FlushCluster()
    {
        if (_cluster.Length == 0) return;
        // Cue positions are offsets from the start of the Segment payload, taken before the
        // Cluster ID is written.
        var position = _output.Position - _segmentDataStart;
        if (_clusterCueTime >= 0) _cues.Add((_clusterCueTime, position));
        using var cluster = new MemoryStream((int)_cluster.Length + 16);
        WriteUInt(cluster, IdTimecode, (ulong)_clusterStartMs);
        cluster.Write(_cluster.GetBuffer(), 0, (int)_cluster.Length);
        WriteElement(_output, IdCluster, cluster.GetBuffer().AsSpan(0, (int)cluster.Length));
        _cluster.SetLength(0);
    }

    /// <summary>
    /// The offsets used here assume a 68-byte SeekHead: three Seek entries of 21 bytes each (a
    /// 7-byte SeekID element, an 11-byte SeekPosition element, and 3 bytes of Seek ID and size)
    /// plus 5 bytes of SeekHead ID and size.
    /// </summary>
    private void WriteHeader(int frameRate)
    {
        static void Str(MemoryStream s, uint id, string value)
        {
            var bytes = Encoding.ASCII.GetBytes(value);
            WriteElement(s, id, bytes);
        }

        using (var header = new MemoryStream())
        {
            WriteUInt(header, 0x4286, 1); // EBMLVersion
            WriteUInt(header, 0x42F7, 1); // EBMLReadVersion
            WriteUInt(header, 0x42F2, 4); // Maximum ID length
            WriteUInt(header, 0x42F3, 8); // Maximum size length
            Str(header, 0x4282, "webm"); // DocType
            WriteUInt(header, 0x4287, 4); // DocTypeVersion
            WriteUInt(header, 0x4285, 2); // DocTypeReadVersion
            WriteElement(_output, IdEbml, header.ToArray());
        }

        // The Segment size is reserved as 8 bytes holding 0, so Finish can overwrite it with the
        // real size without moving any data.
        WriteId(_output, IdSegment);
        _segmentSizePosition = _output.Position;
        WriteFixedSize(_output, 0);
        _segmentDataStart = _output.Position;

        var info = BuildInfo();
        var tracks = BuildTracks(frameRate);
        using var seekHead = new MemoryStream();
        // Info follows the SeekHead directly at offset 68, and Tracks follows Info; the Cues
        // position is written as 0 here and patched by Finish.
        WriteSeekEntry(seekHead, IdInfo, 68);
        WriteSeekEntry(seekHead, IdTracks, 68 + info.Length);
        WriteSeekEntry(seekHead, IdCues, 0);
        WriteElement(_output, IdSeekHead, seekHead.GetBuffer().AsSpan(0, (int)seekHead.Length));
        if (_output.Position - _segmentDataStart != 68)
            throw new InvalidOperationException("Unexpected WebM SeekHead size.");
        // The Cues entry is the last one written, so its 8-byte position value fills the last 8
        // bytes before this point.
        _seekCuesPosition = _output.Position - 8;
        // Duration is the last child of Info, so its 8-byte value ends where the Info bytes end.
        _durationPosition = _output.Position + info.Length - 8;
        _output.Write(info);
        _output.Write(tracks);
    }

    /// <summary>
    /// SeekPosition is written with 8 bytes even for 0, so every Seek entry has the same size and
    /// its value can be patched in place.
    /// </summary>
    private static void WriteSeekEntry(Stream stream, uint id, long position)
    {
        using var seek = new MemoryStream();
        Span<byte> value = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(value, id);
        WriteElement(seek, IdSeekId, value);
        WriteId(seek, IdSeekPosition);
        seek.WriteByte(0x88);
        Span<byte> position8 = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(position8, (ulong)position);
        seek.Write(position8);
        WriteElement(stream, IdSeek, seek.GetBuffer().AsSpan(0, (int)seek.Length));
    }

    /// <summary>
    /// A TimecodeScale of 1,000,000 ns makes every timecode in the file a millisecond count.
    /// Duration is written last, as an 8-byte float of zero, for Finish to fill in.
    /// </summary>
    private static byte[] BuildInfo()
    {
        using var values = new MemoryStream();
        WriteUInt(values, IdTimecodeScale, 1_000_000);
        WriteString(values, IdMuxingApp, "GaldaVio Pro WebM writer");
        WriteString(values, IdWritingApp, "GaldaVio Pro");
        WriteId(values, IdDuration);
        values.WriteByte(0x88);
        values.Write(new byte[8]);
        var payload = values.ToArray();
        using var result = new MemoryStream();
        WriteElement(result, IdInfo, payload);
        return result.ToArray();
    }

    /// <summary>
    /// Track 1 is VP9 video with AlphaMode 1 when alpha is enabled; track 2 is added only when an
    /// audio track was given, and it is Opus with the OpusHead as CodecPrivate. Each track's UID
    /// equals its number.
    /// </summary>
    private byte[] BuildTracks(int frameRate)
    {
        using var colour = new MemoryStream();
        WriteUInt(colour, IdMatrix, 1);
        WriteUInt(colour, IdRange, 1);
        WriteUInt(colour, IdTransfer, 1);
        WriteUInt(colour, IdPrimaries, 1);
        using var video = new MemoryStream();
        WriteUInt(video, IdPixelWidth, (ulong)_width);
        WriteUInt(video, IdPixelHeight, (ulong)_height);
        if (_alpha) WriteUInt(video, IdAlphaMode, 1);
        WriteElement(video, IdColour, colour.GetBuffer().AsSpan(0, (int)colour.Length));

        using var values = new MemoryStream();
        WriteUInt(values, IdTrackNumber, 1);
        WriteUInt(values, IdTrackUid, 1);
        WriteUInt(values, IdTrackType, 1);
        WriteUInt(values, IdFlagLacing, 0);
        WriteString(values, IdCodecId, "V_VP9");
        // DefaultDuration is in nanoseconds: 30 fps gives 1,000,000,000 / 30 = 33,333,333.
        WriteUInt(values, IdDefaultDuration, (ulong)(1_000_000_000L / Math.Max(1, frameRate)));
        WriteElement(values, IdVideo, video.GetBuffer().AsSpan(0, (int)video.Length));
        using var tracks = new MemoryStream();
        WriteElement(tracks, IdTrackEntry, values.GetBuffer().AsSpan(0, (int)values.Length));

        if (_audio is { } audio)
        {
            using var source = new MemoryStream();
            // The sampling frequency is written as 48000 whatever the audio record holds; the
            // record supplies only the channel count.
            WriteFloat(source, IdSamplingFrequency, 48000);
            WriteUInt(source, IdChannels, (ulong)audio.Channels);
            using var values2 = new MemoryStream();
            WriteUInt(values2, IdTrackNumber, 2);
            WriteUInt(values2, IdTrackUid, 2);
            WriteUInt(values2, IdTrackType, 2);
            WriteUInt(values2, IdFlagLacing, 0);
            WriteString(values2, IdCodecId, "A_OPUS");
            WriteElement(values2, IdCodecPrivate, audio.OpusHead);
            // CodecDelay converts pre-skip samples at 48 kHz to nanoseconds: a PreSkip of 312
            // gives 312 × 1,000,000,000 / 48,000 = 6,500,000.
            WriteUInt(values2, IdCodecDelay, (ulong)audio.PreSkip * 1_000_000_000UL / 48_000UL);
            WriteUInt(values2, IdSeekPreRoll, 80_000_000UL);
            WriteElement(values2, IdAudio, source.GetBuffer().AsSpan(0, (int)source.Length));
            var bytes = new ReadOnlySpan<byte>(values2.GetBuffer(), 0, (int)values2.Length);
            WriteElement(tracks, IdTrackEntry, bytes);
        }

        using var container = new MemoryStream();
        WriteElement(container, IdTracks, tracks.GetBuffer().AsSpan(0, (int)tracks.Length));
        return container.ToArray();
    }

    /// <summary>
    /// The ID constants already include their length-marker bits, so each ID is written in as many
    /// bytes as its value needs: 0xA3 as one byte, 0x1A45DFA3 as four.
    /// </summary>
    private static void WriteId(Stream stream, uint id)
    {
        if (id > 0xFFFFFF) stream.WriteByte((byte)(id >> 24));
        if (id > 0xFFFF) stream.WriteByte((byte)(id >> 16));
        if (id > 0xFF) stream.WriteByte((byte)(id >> 8));
        stream.WriteByte((byte)id);
    }

    /// <summary>
    /// Writes an EBML size in the fewest bytes, skipping the all-ones value of each length: 126
    /// becomes 0xFE, while 127 needs two bytes, 0x40 0x7F.
    /// </summary>
    private static void WriteSize(Stream stream, long size)
    {
        var length = 1;
        while (length < 8 && size >= (1L << (7 * length)) - 1) length++;
        var value = (ulong)size | (1UL << (7 * length));
        for (var shift = (length - 1) * 8; shift >= 0; shift -= 8) stream.WriteByte((byte)(value >> shift));
    }

    /// <summary>
    /// Always 8 bytes, a marker byte of 0x01 followed by the size in the remaining seven, so the
    /// value can later be rewritten at the same width.
    /// </summary>
    private static void WriteFixedSize(Stream stream, long size)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, (ulong)size | (1UL << 56));
        stream.Write(bytes);
    }

    private static void WriteElement(Stream stream, uint id, ReadOnlySpan<byte> payload)
    {
        WriteId(stream, id);
        WriteSize(stream, payload.Length);
        stream.Write(payload);
    }

    /// <summary>
    /// Writes an unsigned integer element in the fewest big-endian bytes, at least one: 0 takes one
    /// byte, and 1,000,000 (0x0F4240) takes three.
    /// </summary>
    private static void WriteUInt(Stream stream, uint id, ulong value)
    {
        var length = 1;
        while (length < 8 && ((value >> (8 * length)) != 0)) length++;
        WriteId(stream, id);
        WriteSize(stream, length);
        for (var shift = (length - 1) * 8; shift >= 0; shift -= 8) stream.WriteByte((byte)(value >> shift));
    }

    /// <summary>
    /// Writes a signed integer element in the fewest two's-complement bytes: -33 fits in one byte
    /// as 0xDF, while -200 needs two, 0xFF 0x38.
    /// </summary>
    private static void WriteSigned(Stream stream, uint id, long value)
    {
        var length = 1;
        while (length < 8 && (value < -(1L << (8 * length - 1)) || value >= (1L << (8 * length - 1)))) length++;
        WriteId(stream, id);
        WriteSize(stream, length);
        for (var shift = (length - 1) * 8; shift >= 0; shift -= 8) stream.WriteByte((byte)(value >> shift));
    }

    private static void WriteFloat(Stream stream, uint id, double value)
    {
        WriteId(stream, id);
        WriteSize(stream, 8);
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteDoubleBigEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void WriteString(Stream stream, uint id, string value)
        => WriteElement(stream, id, Encoding.ASCII.GetBytes(value));

    /// <summary>
    /// Completes the file: the audio still queued and the open cluster are written, then the Cues,
    /// and the reserved Cues seek position, Duration and Segment size are patched in place.
    /// </summary>
    public void Finish()
    {
        if (_finished) return;
        // Passing long.MaxValue drains every queued audio packet.
        WritePendingAudio(long.MaxValue);
        FlushCluster();
        var cuesPosition = _output.Position - _segmentDataStart;
        using (var cues = new MemoryStream())
        {
            foreach (var (time, position) in _cues)
            {
                using var positions = new MemoryStream();
                WriteUInt(positions, IdCueTrack, 1);
                WriteUInt(positions, IdCueClusterPosition, (ulong)position);
                using var point = new MemoryStream();
                WriteUInt(point, IdCueTime, (ulong)time);
                WriteElement(point, IdCueTrackPositions, positions.GetBuffer().AsSpan(0, (int)positions.Length));
                WriteElement(cues, IdCuePoint, point.GetBuffer().AsSpan(0, (int)point.Length));
            }

            // A file without keyframe clusters keeps a Cues position of 0, which readers skip.
            if (cues.Length > 0) WriteElement(_output, IdCues, cues.GetBuffer().AsSpan(0, (int)cues.Length));
            else cuesPosition = 0;
        }

        // Three in-place patches follow, each over bytes that WriteHeader reserved; afterwards the
        // stream is returned to the end.
        var end = _output.Position;
        Span<byte> value = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(value, (ulong)cuesPosition);
        _output.Position = _seekCuesPosition;
        _output.Write(value);
        // Duration is in TimecodeScale units, milliseconds here.
        BinaryPrimitives.WriteDoubleBigEndian(value, _lastFrameEndMs);
        _output.Position = _durationPosition;
        _output.Write(value);
        _output.Position = _segmentSizePosition;
        WriteFixedSize(_output, end - _segmentDataStart);
        _output.Position = end;
        _output.Flush();
        _finished = true;
    }

    /// <summary>
    /// Disposes the output stream without finishing the file, so Finish has to be called first for
    /// the reserved fields to hold real values.
    /// </summary>
    public void Dispose() => _output.Dispose();
}

internal sealed record WebmAudioTrack(int Channels, byte[] OpusHead, int PreSkip);
