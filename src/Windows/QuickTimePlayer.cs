/*
 * Buffers timestamped 16-bit PCM chunks and writes a QuickTime movie file with one video track and
 * an optional PCM audio track. QuickTimePcmQueue places each chunk at the frame index its
 * timestamp gives, padding gaps with silence and dropping overlap, so a caller can ask FramesDueBy
 * for a video time and Take that many frames for WriteAudioChunk. QuickTimeMovieFile writes the
 * type header and a reserved media-data header, then appends samples as they arrive while
 * recording their offsets, sizes and timing. Finish appends the movie atom built from those tables
 * and fills in the media-data header; after that, further writes throw.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed class QuickTimePcmQueue(RecordingAudioOutputFormat format)
{
    /// <summary>
    /// Blocks in arrival order; _headOffset is how many bytes of the front block Take has already
    /// consumed.
    /// </summary>
    private readonly Queue<byte[]> _blocks = new();
    private int _headOffset;
    /// <summary>
    /// Frame counters on the sample-rate timeline: _queuedFrames is the end of everything appended,
    /// including silence padding, and _takenFrames is how far Take has read.
    /// </summary>
    private long _queuedFrames, _takenFrames;
    public int PendingFrames => (int)Math.Min(int.MaxValue, _queuedFrames - _takenFrames);

    public void Add(RecordingAudioChunk chunk)
    {
        int blockAlign = format.BlockAlign;
        int frames = chunk.Pcm16.Length / blockAlign;
        // The start frame is the timestamp rounded up to a whole frame. At 48000 Hz, 10_000 (1 ms)
        // gives exactly 48, while 10_001 gives 49. Zero or negative times start at frame 0.
        long start = chunk.SampleTime100Nanoseconds <= 0 ? 0 : (chunk.SampleTime100Nanoseconds * format.SampleRate + 9_999_999) / 10_000_000;
        int skip = 0;
        // A later start pads the gap with zeroed, silent frames so each chunk lands at its own
        // time. An earlier start skips the frames that overlap what is already queued: with 100
        // queued, a 30-frame chunk starting at 90 skips 10 and appends 20.
        if (start > _queuedFrames) Append(new byte[checked((int)(start - _queuedFrames) * blockAlign)]);
        else if (start < _queuedFrames) skip = (int)Math.Min(frames, _queuedFrames - start);
        // A chunk wholly covered by queued audio adds nothing.
        if (skip >= frames) return;
        Append(chunk.Pcm16.AsSpan(skip * blockAlign, (frames - skip) * blockAlign).ToArray());
    }

    public int FramesDueBy(long time100Ns, int minimumFrames)
    {
        // Converts the time to a frame index, truncated and capped at what is queued, then
        // subtracts what was taken. At 48000 Hz, 5_000_000 (0.5 s) is frame 24000; with 20000
        // taken, 4000 are due, or 0 if minimumFrames is 4800, so small leftovers wait for a larger
        // batch.
        long due = (long)Math.Min(time100Ns / 10_000_000.0 * format.SampleRate, _queuedFrames) - _takenFrames;
        return due < minimumFrames ? 0 : (int)Math.Min(int.MaxValue, due);
    }

    public byte[] Take(int frames)
    {
        // Callers ask for at most PendingFrames; the loop keeps peeking blocks until the buffer is
        // full, so a shorter queue makes Peek throw. Zero frames return an empty array.
        byte[] pcm = new byte[checked(frames * format.BlockAlign)];
        for (int offset = 0; offset < pcm.Length;)
        {
            byte[] head = _blocks.Peek();
            int length = Math.Min(pcm.Length - offset, head.Length - _headOffset);
            head.AsSpan(_headOffset, length).CopyTo(pcm.AsSpan(offset));
            offset += length;
            _headOffset += length;
            // A fully consumed block is released and the next read starts at the beginning of the
            // following block.
            if (_headOffset == head.Length) { _blocks.Dequeue(); _headOffset = 0; }
        }
        _takenFrames += frames;
        return pcm;
    }

    private void Append(byte[] pcm)
    {
        // Empty arrays are never queued, so Take never meets a zero-length head block.
        if (pcm.Length == 0) return;
        _blocks.Enqueue(pcm);
        _queuedFrames += pcm.Length / format.BlockAlign;
    }
}

internal sealed class QuickTimeMovieFile : IDisposable
{
    /// <summary>
    /// QuickTime timestamps count seconds from this instant.
    /// </summary>
    private static readonly DateTime Epoch = new(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Room reserved right after the type header for a 64-bit media-data header: a size field of 1,
    /// the type, then the 8-byte real size that Finish writes once the length is known.
    /// </summary>
    private const int DataHeaderBytes = 16;
    private readonly FileStream _stream;
    private readonly int _width, _height;
    private readonly uint _timescale;
    private readonly RecordingAudioOutputFormat? _audio;
    private readonly long _dataStart;
    private readonly List<uint> _videoSizes = [], _keyFrames = [];
    private readonly List<long> _videoOffsets = [], _audioOffsets = [];
    private readonly List<(uint Count, uint Delta)> _videoDurations = [];
    private readonly List<uint> _audioChunkFrames = [];
    /// <summary>
    /// _firstVideoTime100Ns stays -1 until the first frame, whose timestamp becomes time zero;
    /// _lastVideoStart is in timescale units.
    /// </summary>
    private long _firstVideoTime100Ns = -1, _lastVideoStart, _lastVideoDuration100Ns, _audioFrames;
    private bool _finished, _disposed;

    public QuickTimeMovieFile(string path, int width, int height, int frameRate, RecordingAudioOutputFormat? audio)
    {
        // The timescale is 100 units per frame, e.g. 30 fps gives 3000, so timestamps between
        // frame boundaries keep their precision.
        _width = width; _height = height; _timescale = checked((uint)frameRate * 100u); _audio = audio;
        _stream = new(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1024 * 1024);
        try
        {
            _stream.Write(Atom("ftyp", new Fields().FourCc("qt  ").U32(0x200u).FourCc("qt  ").ToArray()));
            _dataStart = _stream.Position;
            // Placeholder filled by Finish; the sample offsets recorded below are absolute file
            // positions after it.
            _stream.Write(new byte[DataHeaderBytes]);
        }
        catch { _stream.Dispose(); throw; }
    }

    public void WriteVideoSample(ReadOnlySpan<byte> sample, bool keyFrame, long time100Ns, long duration100Ns)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished) throw new InvalidOperationException("The MOV file has already been finalized.");
        _firstVideoTime100Ns = _firstVideoTime100Ns < 0 ? time100Ns : _firstVideoTime100Ns;
        long start = ToTimescale(time100Ns - _firstVideoTime100Ns);
        if (_videoSizes.Count > 0)
        {
            // Starts are forced to increase strictly, so no frame gets a zero delta. The gap from
            // the previous start becomes that previous frame's duration. At 3000 units/s, frames
            // at 0, 333_333 and 666_667 map to 0, 100 and 200, which adds the deltas 100 and 100
            // as the run (2, 100).
            start = Math.Max(start, _lastVideoStart + 1);
            AddVideoDuration((uint)Math.Min(start - _lastVideoStart, uint.MaxValue));
        }
        _lastVideoStart = start;
        _lastVideoDuration100Ns = duration100Ns;
        _videoOffsets.Add(_stream.Position);
        _videoSizes.Add((uint)sample.Length);
        // Key frames are stored as 1-based sample numbers, counted after this sample is added.
        if (keyFrame) _keyFrames.Add((uint)_videoSizes.Count);
        _stream.Write(sample);
    }

    public void WriteAudioChunk(ReadOnlySpan<byte> pcm, int frames)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished) throw new InvalidOperationException("The MOV file has already been finalized.");
        if (_audio == null) throw new InvalidOperationException("This MOV file has no audio track.");
        // Zero frames record no chunk, which keeps the chunk tables free of empty entries.
        if (frames <= 0) return;
        _audioOffsets.Add(_stream.Position);
        _audioChunkFrames.Add((uint)frames);
        _audioFrames += frames;
        _stream.Write(pcm);
    }

    public void Finish()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished) return;
        if (_videoSizes.Count == 0) throw new InvalidOperationException("The MOV file has no video frames.");
        // The last frame has no successor, so its own reported duration closes the time table,
        // with a minimum of one unit.
        AddVideoDuration((uint)Math.Clamp(ToTimescale(_lastVideoDuration100Ns), 1L, uint.MaxValue));
        long end = _stream.Position;
        _stream.Write(Movie());
        // The data header is patched last. Its size runs from the header itself to the end of the
        // samples and excludes the movie atom just appended.
        _stream.Position = _dataStart;
        _stream.Write(new Fields().U32(1).FourCc("mdat").U64((ulong)(end - _dataStart)).ToArray());
        // Flushes through to disk before the file is marked finished.
        _stream.Flush(true);
        _finished = true;
    }

    /// <summary>
    /// Disposing without Finish leaves the reserved header zeroed and no movie atom in the file.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stream.Dispose();
    }

    /// <summary>
    /// Rounds half away from zero: at 3000 units/s, 333_333 gives 99.9999 and so 100.
    /// </summary>
    private long ToTimescale(long time100Ns) => (long)Math.Round(time100Ns * (double)_timescale / 10_000_000, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Consecutive equal deltas share one run, e.g. 100, 100, 101 become (2, 100) and (1, 101).
    /// </summary>
    private void AddVideoDuration(uint delta)
    {
        if (_videoDurations.Count > 0 && _videoDurations[^1].Delta == delta)
            _videoDurations[^1] = (_videoDurations[^1].Count + 1, delta);
        else _videoDurations.Add((1, delta));
    }

    /// <summary>
    /// Clamps durations into the unsigned 32-bit header fields.
    /// </summary>
    private static uint Duration(long value) => (uint)Math.Clamp(value, 0L, uint.MaxValue);

    private byte[] Movie()
    {
        // Creation and modification time, in seconds since the 1904 epoch.
        uint now = checked((uint)(DateTime.UtcNow - Epoch).TotalSeconds);
        long videoDuration = _videoDurations.Aggregate(0L, (total, run) => total + (long)run.Count * run.Delta);
        bool audio = _audio is { } format && _audioFrames > 0;
        // Audio length is converted from frames to the movie timescale, e.g. 48000 frames at 48000
        // Hz and 3000 units/s give 3000.
        long audioDuration = audio ? _audioFrames * _timescale / _audio!.Value.SampleRate : 0;
        // The movie duration is the longer of the two tracks. The last field is the next free
        // track ID, one past the highest ID in use.
        byte[] movieHeader = new Fields().U32(0).U32(now).U32(now).U32(_timescale).U32(Duration(Math.Max(videoDuration, audioDuration))).U32(0x10000).U16(0x100).Zero(10).Matrix().Zero(24).U32(audio ? 3u : 2u).ToArray();
        return audio
            ? Atom("moov", Atom("mvhd", movieHeader), VideoTrack(now, videoDuration), AudioTrack(now, audioDuration))
            : Atom("moov", Atom("mvhd", movieHeader), VideoTrack(now, videoDuration));
    }

    private byte[] VideoTrack(uint now, long duration)
    {
        byte[] visualEntry = new Fields().Zero(6).U16(1).U16(0).U16(0).FourCc("appl").U32(0).U32(0x400).U16((ushort)_width).U16((ushort)_height).U32(0x480000).U32(0x480000).U32(0).U16(1).PascalName("Animation", 32).U16(0x20).U16(0xffff).ToArray();
        // Every video frame is its own chunk, because the stsc entry holds one sample per chunk,
        // so co64 lists one absolute offset per frame. The stsz atom drops Table's zero prefix
        // because it writes its own version and a zero constant size, which makes the per-frame
        // sizes follow.
        byte[] video = Atom("stbl",
            Atom("stsd", new Fields().U32(0).U32(1).ToArray(), Atom("rle ", visualEntry)),
            Atom("stts", Runs(_videoDurations)),
            Atom("stss", Table(_keyFrames)),
            Atom("stsc", new Fields().U32(0).U32(1).U32(1).U32(1).U32(1).ToArray()),
            Atom("stsz", new Fields().U32(0).U32(0).ToArray(), Table(_videoSizes)[4..]),
            Atom("co64", Offsets(_videoOffsets)));
        byte[] videoHeader = Atom("vmhd", new Fields().U32(1).U16(0x100).Zero(6).ToArray());
        return Atom("trak",
            Atom("tkhd", TrackHeader(1, now, duration, 0, _width, _height)),
            Atom("mdia",
                Atom("mdhd", new Fields().U32(0).U32(now).U32(now).U32(_timescale).U32(Duration(duration)).U16(0).U16(0).ToArray()),
                Handler("mhlr", "vide", "Video"),
                Atom("minf", videoHeader, Handler("dhlr", "alis", "Data"), DataReference(), video)));
    }

    private byte[] AudioTrack(uint now, long duration)
    {
        RecordingAudioOutputFormat format = _audio!.Value;
        byte[] sound = new Fields().Zero(6).U16(1).U16(0).U16(0).U32(0).U16((ushort)format.Channels).U16(DataHeaderBytes).U16(0).U16(0).U32((uint)(format.SampleRate << DataHeaderBytes)).ToArray();
        Fields chunks = new Fields().U32(0);
        List<(uint First, uint Frames)> chunkRuns = [];
        // Consecutive chunks with equal frame counts collapse into one stsc entry keyed by its
        // 1-based first chunk, e.g. 1024, 1024, 512 give (1, 1024) and (3, 512).
        for (int i = 0; i < _audioChunkFrames.Count; i++)
            if (chunkRuns.Count == 0 || chunkRuns[^1].Frames != _audioChunkFrames[i]) chunkRuns.Add(((uint)i + 1, _audioChunkFrames[i]));
        chunks.U32((uint)chunkRuns.Count);
        foreach ((uint first, uint frames) in chunkRuns) chunks.U32(first).U32(frames).U32(1);
        // Each audio frame is one sample of BlockAlign bytes lasting one unit of a media timescale
        // equal to the sample rate, so the time and size tables each need only a single entry.
        byte[] stbl = Atom("stbl", Atom("stsd", new Fields().U32(0).U32(1).ToArray(), Atom("sowt", sound)),
            Atom("stts", new Fields().U32(0).U32(1).U32(Duration(_audioFrames)).U32(1).ToArray()),
            Atom("stsc", chunks.ToArray()),
            Atom("stsz", new Fields().U32(0).U32((uint)format.BlockAlign).U32(Duration(_audioFrames)).ToArray()),
            Atom("co64", Offsets(_audioOffsets)));
        return Atom("trak",
            Atom("tkhd", TrackHeader(2, now, duration, 0x100, 0, 0)),
            Atom("mdia",
                Atom("mdhd", new Fields().U32(0).U32(now).U32(now).U32((uint)format.SampleRate).U32(Duration(_audioFrames)).U16(0).U16(0).ToArray()),
                Handler("mhlr", "soun", "Sound"),
                Atom("minf", Atom("smhd", new Fields().U32(0).U16(0).U16(0).ToArray()), Handler("dhlr", "alis", "Data"), DataReference(), stbl)));
    }

    private static byte[] TrackHeader(uint id, uint now, long duration, ushort volume, int width, int height) => new Fields()
        .U32(15).U32(now).U32(now).U32(id).U32(0).U32(Duration(duration)).Zero(8)
        .U16(0).U16(0).U16(volume).U16(0).Matrix().U32((uint)(width << DataHeaderBytes)).U32((uint)(height << DataHeaderBytes)).ToArray();

    /// <summary>
    /// The name is a length-prefixed string sized exactly to fit. Video becomes VideoHandler: one
    /// length byte plus 12 characters in 13 bytes.
    /// </summary>
    private static byte[] Handler(string type, string subtype, string name) => Atom("hdlr",
        new Fields().U32(0).FourCc(type).FourCc(subtype).U32(0).U32(0).U32(0).PascalName(name + "Handler", name.Length + 8).ToArray());

    private static byte[] DataReference() => Atom("dinf", Atom("dref", new Fields().U32(0).U32(1).ToArray(), Atom("alis", new Fields().U32(1).ToArray())));

    private static byte[] Runs(List<(uint Count, uint Delta)> runs)
    {
        Fields table = new Fields().U32(0).U32((uint)runs.Count);
        foreach ((uint count, uint delta) in runs) table.U32(count).U32(delta);
        return table.ToArray();
    }

    /// <summary>
    /// Leaves the first four bytes zero for version and flags, then writes a count and big-endian
    /// 32-bit entries.
    /// </summary>
    private static byte[] Table(List<uint> values)
    {
        byte[] bytes = new byte[8 + values.Count * 4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), (uint)values.Count);
        for (int i = 0; i < values.Count; i++) BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8 + i * 4), values[i]);
        return bytes;
    }

    /// <summary>
    /// Same layout with 64-bit entries, so offsets beyond 4 GB still fit.
    /// </summary>
    private static byte[] Offsets(List<long> offsets)
    {
        byte[] bytes = new byte[8 + offsets.Count * 8];
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), (uint)offsets.Count);
        for (int i = 0; i < offsets.Count; i++) BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(8 + i * 8), offsets[i]);
        return bytes;
    }

    /// <summary>
    /// The 32-bit big-endian size counts the 8-byte header plus all parts, so atoms nest by passing
    /// child atoms as parts.
    /// </summary>
    private static byte[] Atom(string type, params byte[][] parts)
    {
        byte[] bytes = new byte[checked(8 + parts.Sum(part => part.Length))];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)bytes.Length);
        Encoding.ASCII.GetBytes(type, bytes.AsSpan(4, 4));
        int offset = 8;
        foreach (byte[] part in parts) { part.CopyTo(bytes, offset); offset += part.Length; }
        return bytes;
    }

    /// <summary>
    /// Appends big-endian fields to a growing buffer; each call returns this so fields chain in
    /// file order.
    /// </summary>
    private sealed class Fields
    {
        private readonly ArrayBufferWriter<byte> _bytes = new();

        public Fields U16(ushort value) { BinaryPrimitives.WriteUInt16BigEndian(_bytes.GetSpan(2), value); _bytes.Advance(2); return this; }
        public Fields U32(uint value) { BinaryPrimitives.WriteUInt32BigEndian(_bytes.GetSpan(4), value); _bytes.Advance(4); return this; }
        public Fields U64(ulong value) { BinaryPrimitives.WriteUInt64BigEndian(_bytes.GetSpan(8), value); _bytes.Advance(8); return this; }
        public Fields FourCc(string code) { Encoding.ASCII.GetBytes(code, _bytes.GetSpan(4)[..4]); _bytes.Advance(4); return this; }
        public Fields Zero(int count) { if (count <= 0) return this; Span<byte> bytes = _bytes.GetSpan(count); bytes[..count].Clear(); _bytes.Advance(count); return this; }
        public Fields Matrix() => U32(0x10000).U32(0).U32(0).U32(0).U32(0x10000).U32(0).U32(0).U32(0).U32(0x40000000);
        /// <summary>
        /// Writes a length byte followed by ASCII text, zero-padded to fieldBytes; the name must
        /// fit in fieldBytes - 1 bytes.
        /// </summary>
        public Fields PascalName(string name, int fieldBytes)
        {
            Span<byte> bytes = _bytes.GetSpan(fieldBytes)[..fieldBytes];
            bytes.Clear();
            bytes[0] = (byte)Encoding.ASCII.GetBytes(name, bytes[1..]);
            _bytes.Advance(fieldBytes);
            return this;
        }
        public byte[] ToArray() => _bytes.WrittenSpan.ToArray();
    }
}
