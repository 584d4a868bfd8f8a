/*
 * Stores recording timeline events in one binary file: a 40-byte file header followed by records,
 * each a 32-byte little-endian header (total length, kind byte, sequence, active time, duration)
 * and a kind-specific payload. A spool made by Create is in writing mode, where Append validates
 * each event, checks the event and byte budgets, and writes the record with the next sequence
 * number. BeginRead switches to reading for good, patching the event count into the file header,
 * and rewinds. TryReadNext then decodes records one at a time, checking lengths, kinds, strictly
 * rising sequences and the same rules Append enforces. OpenRead starts directly in reading mode on
 * an existing file, and one lock serializes all stream access.
 */
using System.Buffers.Binary;
using System.Text;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// Append-only, single-file transient spool for recording timeline events.
/// </summary>
internal sealed partial class RecordingTimelineSpool : IDisposable
{
    /// <summary>
    /// Eight bytes written at offset 0 of every file and compared byte for byte by ReadFileHeader;
    /// a mismatch rejects the file as an unsupported format.
    /// </summary>
    private static readonly byte[] Magic = "SATLSP01"u8.ToArray();

    /// <summary>
    /// Upper limit on caption text accepted by DecodeCaptionCue, counted in UTF-8 bytes rather than
    /// characters.
    /// </summary>
    private const int MaximumCaptionBytes = 16 * 1024;
    /// <summary>
    /// No byte-order mark, and invalid byte sequences throw instead of becoming replacement
    /// characters, so a damaged caption fails decoding rather than yielding altered text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Version written by WriteFileHeader; ReadFileHeader accepts any version from
    /// MinimumSupportedSchemaVersion up to this one.
    /// </summary>
    private const int SchemaVersion = 6;
    private const int MinimumSupportedSchemaVersion = 1;
    /// <summary>
    /// Size of the file header, also stored in the header at offset 12 and required to match on
    /// read; records start at this offset.
    /// </summary>
    private const int FileHeaderBytes = 40;
    /// <summary>
    /// Fixed size of each record header; a record's length field counts this plus the payload, so
    /// it is never below 32.
    /// </summary>
    private const int RecordHeaderBytes = 32;
    /// <summary>
    /// 64 MiB, compared against the stream position, so the file header counts toward it.
    /// </summary>
    private const long DefaultMaximumBytes = 64L * 1024 * 1024;
    private const int DefaultMaximumEvents = 500_000;
    /// <summary>
    /// Owned by this instance; opened with FileShare.None when writing and FileShare.Read when
    /// reading, and closed in Dispose.
    /// </summary>
    private readonly FileStream _stream;
    private readonly long _maximumBytes;
    private readonly int _maximumEvents;
    private readonly bool _deleteOnDispose;
    /// <summary>
    /// False while appending; becomes true on BeginRead, or from the start with OpenRead, and never
    /// goes back, so Append is refused afterwards.
    /// </summary>
    private bool _reading;
    private bool _disposed;
    /// <summary>
    /// Guards the stream position and the mutable fields; every stream access below happens inside
    /// it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Sequence for the next appended record, starting at 0 and incremented only after both header
    /// and payload are written.
    /// </summary>
    private long _nextSequence;
    /// <summary>
    /// Last sequence returned by TryReadNext; -1 lets a first record with sequence 0 pass the
    /// strictly-rising check.
    /// </summary>
    private long _lastReadSequence = -1;

    private RecordingTimelineSpool(string path, FileStream stream, RecordingTimelineDescriptor descriptor, long maximumBytes, int maximumEvents, bool reading, bool deleteOnDispose, int eventCount = 0)
    {
        Path = path;
        _stream = stream;
        Descriptor = descriptor.Normalize();
        _maximumBytes = maximumBytes;
        _maximumEvents = maximumEvents;
        _reading = reading;
        _deleteOnDispose = deleteOnDispose;
        EventCount = eventCount;
    }

    public string Path { get; }
    public RecordingTimelineDescriptor Descriptor { get; }
    /// <summary>
    /// In writing mode this counts appended records; for OpenRead it is the count stored in the
    /// file header, not a count of records read.
    /// </summary>
    public int EventCount { get; private set; }
    /// <summary>
    /// Length of the whole file, header included, so right after Create it is 40.
    /// </summary>
    public long BytesWritten { get { lock (_sync) { ThrowIfDisposed(); return _stream.Length; } } }

    /// <summary>
    /// Creates a uniquely named file (CreateNew, so an existing name throws instead of being
    /// overwritten) and writes the file header before returning, leaving the stream at the first
    /// record position.
    /// </summary>
    public static RecordingTimelineSpool Create(
        string directory,
        RecordingTimelineDescriptor descriptor,
        long maximumBytes = DefaultMaximumBytes,
        int maximumEvents = DefaultMaximumEvents,
        bool deleteOnDispose = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(descriptor);
        descriptor = descriptor.Normalize();
        // The budget includes the 40-byte file header, so 80 leaves at least 40 bytes for records.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumBytes, 80);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumEvents);
        // Succeeds without change when the directory already exists.
        Directory.CreateDirectory(directory);
        // The 32-hex-digit GUID in N format keeps spools sharing one directory from colliding.
        var path = System.IO.Path.Combine(directory, $"recording-timeline.partial-{Guid.NewGuid():N}");
        var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.SequentialScan);
        var spool = new RecordingTimelineSpool(path, stream, descriptor, maximumBytes, maximumEvents, false, deleteOnDispose);
        spool.WriteFileHeader();
        return spool;
    }

    /// <summary>
    /// Opens an existing spool already in reading mode; the byte budget becomes the current length
    /// and the event limit int.MaxValue, but Append is refused anyway because the spool is reading.
    /// </summary>
    public static RecordingTimelineSpool OpenRead(string path, bool deleteOnDispose = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        // If the header is rejected the stream is closed before rethrowing, since no spool has
        // taken ownership of it.
        try
        {
            var descriptor = ReadFileHeader(stream, out var eventCount);
            return new RecordingTimelineSpool(path, stream, descriptor, stream.Length, int.MaxValue, true, deleteOnDispose, eventCount);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Every check, EnsureBudget included, runs before any byte is written, so a rejected event
    /// leaves the file and counters unchanged. For example, a 12-byte payload makes a 44-byte
    /// record, which fits only while the position is at most the maximum minus 44.
    /// </summary>
    public void Append(RecordingTimelineEvent timelineEvent)
    {
        ArgumentNullException.ThrowIfNull(timelineEvent);
        lock (_sync)
        {
            ThrowIfDisposed();
            if (_reading) throw new InvalidOperationException("Recording timeline spool writing is already complete.");
            // Checked before validation, so a full spool rejects even a valid event with the limit
            // exception.
            if (EventCount >= _maximumEvents) throw new RecordingTimelineSpoolLimitException("The recording timeline event-count budget was reached.");
            ValidateEvent(timelineEvent);
            var payload = GetPayloadBytes(timelineEvent);
            // checked turns an oversized payload into an OverflowException instead of a wrapped
            // negative length.
            var record = checked(RecordHeaderBytes + payload.Length);
            EnsureBudget(record);
            Span<byte> header = stackalloc byte[RecordHeaderBytes];
            // The length includes the header itself; TryReadNext subtracts 32 to get the payload
            // size.
            BinaryPrimitives.WriteInt32LittleEndian(header[..4], record);
            header[4] = (byte)timelineEvent.Kind;
            // Bytes 5 to 7 are written as zero and are not checked by TryReadNext.
            header[5] = 0;
            BinaryPrimitives.WriteUInt16LittleEndian(header[6..8], 0);
            BinaryPrimitives.WriteInt64LittleEndian(header[8..16], _nextSequence);
            BinaryPrimitives.WriteInt64LittleEndian(header[16..24], timelineEvent.ActiveTime100Nanoseconds);
            BinaryPrimitives.WriteInt64LittleEndian(header[24..32], timelineEvent.Duration100Nanoseconds);
            _stream.Write(header);
            _stream.Write(payload);
            // Counters advance only after both writes return; if a write throws they keep their
            // old values.
            _nextSequence++;
            EventCount++;
        }
    }

    /// <summary>
    /// The first call in writing mode writes EventCount into the last four header bytes at offset
    /// 36, restores the append position, flushes and switches to reading. Every call then rewinds
    /// to the first record and resets sequence tracking, so the records can be read again from the
    /// start.
    /// </summary>
    public void BeginRead()
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            if (!_reading)
            {
                var writePosition = _stream.Position;
                _stream.Position = 36;
                Span<byte> count = stackalloc byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(count, EventCount);
                _stream.Write(count);
                _stream.Position = writePosition;
                // Pushes buffered records and the patched count to the file before reading begins.
                _stream.Flush();
                _reading = true;
            }
            _stream.Position = FileHeaderBytes;
            _lastReadSequence = -1;
        }
    }

    /// <summary>
    /// Returns false only when the position is exactly at the end; a partial header or payload at
    /// the end throws InvalidDataException rather than being skipped.
    /// </summary>
    public bool TryReadNext(out RecordingTimelineEvent? timelineEvent)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            if (!_reading) throw new InvalidOperationException("Call BeginRead before reading recording timeline events.");
            if (_stream.Position >= _stream.Length)
            {
                timelineEvent = null;
                return false;
            }
            if (_stream.Length - _stream.Position < RecordHeaderBytes) throw new InvalidDataException("The recording timeline spool contains a truncated event header.");
            Span<byte> header = stackalloc byte[RecordHeaderBytes];
            _stream.ReadExactly(header);
            var record = BinaryPrimitives.ReadInt32LittleEndian(header[..4]);
            var kind = header[4];
            var sequence = BinaryPrimitives.ReadInt64LittleEndian(header[8..16]);
            var activeTime = BinaryPrimitives.ReadInt64LittleEndian(header[16..24]);
            var duration = BinaryPrimitives.ReadInt64LittleEndian(header[24..32]);
            // Sequences must rise strictly but may skip values. After reading sequence 5, a record
            // with sequence 5 or 3 throws, while 7 is accepted.
            if (record < RecordHeaderBytes || !Enum.IsDefined(typeof(RecordingTimelineEventKind), kind) || sequence < 0 || sequence <= _lastReadSequence || activeTime < 0 || duration < 0)
                throw new InvalidDataException("The recording timeline spool contains an invalid event header.");
            // record is at least 32 after the check above, so this is never negative.
            var payloadBytes = checked(record - RecordHeaderBytes);
            // checked guards the addition against overflow before the comparison with the length.
            if (checked(_stream.Position + payloadBytes) > _stream.Length) throw new InvalidDataException("The recording timeline spool contains a truncated event payload.");
            var payload = new byte[payloadBytes];
            _stream.ReadExactly(payload);
            timelineEvent = DecodeEvent((RecordingTimelineEventKind)kind, sequence, activeTime, duration, payload);
            // Set only after decoding succeeds, so a failed decode leaves the last good sequence
            // in place.
            _lastReadSequence = sequence;
            return true;
        }
    }

    /// <summary>
    /// Dispatches on the kind byte to a fixed-layout decoder, runs ValidateEvent so decoded events
    /// meet the rules Append enforces, then stamps the sequence from the record header onto the
    /// event with a with-expression.
    /// </summary>
    private static RecordingTimelineEvent DecodeEvent(RecordingTimelineEventKind kind, long sequence, long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RecordingTimelineEvent decoded = kind switch
        {
            RecordingTimelineEventKind.MediaClockAnchor => DecodeMediaClockAnchor(activeTime, duration, payload),
            RecordingTimelineEventKind.CursorSample => DecodeCursorSample(activeTime, duration, payload),
            RecordingTimelineEventKind.MouseButton => DecodeMouseButton(activeTime, duration, payload),
            RecordingTimelineEventKind.Keystroke => DecodeKeystroke(activeTime, duration, payload),
            RecordingTimelineEventKind.AudioClockAnchor => DecodeAudioClockAnchor(activeTime, duration, payload),
            RecordingTimelineEventKind.ZoomKeyframe => DecodeZoomKeyframe(activeTime, duration, payload),
            RecordingTimelineEventKind.CaptionCue => DecodeCaptionCue(activeTime, duration, payload),
            RecordingTimelineEventKind.SegmentBoundary => DecodeSegmentBoundary(activeTime, duration, payload),
            RecordingTimelineEventKind.MasterPresentationState => DecodeMasterPresentationState(activeTime, duration, payload),
            RecordingTimelineEventKind.PresentationIntent => DecodePresentationIntent(activeTime, duration, payload),
            RecordingTimelineEventKind.Scroll => DecodeScroll(activeTime, duration, payload),
            RecordingTimelineEventKind.ForegroundWindow => DecodeForegroundWindow(activeTime, duration, payload),
            _ => throw new InvalidDataException("The recording timeline spool contains an unsupported event kind."),
        };
        ValidateEvent(decoded);
        // The sequence is in no payload; it comes only from the record header.
        var sequenced = decoded with { Sequence = sequence };
        return sequenced;
    }

    /// <summary>
    /// Payload is exactly one little-endian Int64, and the duration must be 0.
    /// </summary>
    private static RecordingTimelineMediaClockAnchor DecodeMediaClockAnchor(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RequirePayload(payload, 8, duration, requireZeroDuration: true);
        return new RecordingTimelineMediaClockAnchor(activeTime, BinaryPrimitives.ReadInt64LittleEndian(payload));
    }

    /// <summary>
    /// 12-byte payload: X and Y as Int32 at 0 and 4, shape byte at 8, visibility byte at 9 (only 0
    /// or 1); bytes 10 and 11 are not read. ValidateEvent range-checks the shape afterwards.
    /// </summary>
    private static RecordingTimelineCursorSample DecodeCursorSample(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RequirePayload(payload, 12, duration, requireZeroDuration: true);
        if (payload[9] > 1)
        {
            throw new InvalidDataException("The recording timeline cursor visibility flag is invalid.");
        }
        return new RecordingTimelineCursorSample(
            activeTime,
            BinaryPrimitives.ReadInt32LittleEndian(payload[..4]),
            BinaryPrimitives.ReadInt32LittleEndian(payload[4..8]),
            (RecordingTimelineCursorShape)payload[8],
            payload[9] != 0);
    }

    /// <summary>
    /// Same 12-byte layout as the cursor sample, with button at byte 8 and state at byte 9;
    /// ValidateEvent later rejects a None or undefined button and an undefined state.
    /// </summary>
    private static RecordingTimelineMouseButtonEvent DecodeMouseButton(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RequirePayload(payload, 12, duration, requireZeroDuration: true);
        return new RecordingTimelineMouseButtonEvent(
            activeTime,
            BinaryPrimitives.ReadInt32LittleEndian(payload[..4]),
            BinaryPrimitives.ReadInt32LittleEndian(payload[4..8]),
            (RecordingOverlayMouseButton)payload[8],
            (RecordingTimelineButtonState)payload[9]);
    }

    /// <summary>
    /// 12 bytes: virtual key Int32 at 0, modifiers Int32 at 4, state byte at 8; bytes 9 to 11 are
    /// not read.
    /// </summary>
    private static RecordingTimelineKeystrokeEvent DecodeKeystroke(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RequirePayload(payload, 12, duration, requireZeroDuration: true);
        return new RecordingTimelineKeystrokeEvent(
            activeTime,
            BinaryPrimitives.ReadInt32LittleEndian(payload[..4]),
            (RecordingOverlayKeyModifiers)BinaryPrimitives.ReadInt32LittleEndian(payload[4..8]),
            (RecordingTimelineKeyState)payload[8]);
    }

    /// <summary>
    /// 40 bytes: source byte at 0, two UInt64 values at 4 and 12, an Int32 at 20 and an Int64 at
    /// 24, passed in that order; bytes 1 to 3 and 32 to 39 are not read. ValidateEvent later bounds
    /// the sample rate to 8,000 to 384,000.
    /// </summary>
    private static RecordingTimelineAudioClockAnchor DecodeAudioClockAnchor(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RequirePayload(payload, 40, duration, requireZeroDuration: true);
        return new RecordingTimelineAudioClockAnchor(
            activeTime,
            (RecordingTimelineAudioSource)payload[0],
            BinaryPrimitives.ReadUInt64LittleEndian(payload[4..12]),
            BinaryPrimitives.ReadUInt64LittleEndian(payload[12..20]),
            BinaryPrimitives.ReadInt32LittleEndian(payload[20..24]),
            BinaryPrimitives.ReadInt64LittleEndian(payload[24..32]));
    }

    /// <summary>
    /// The only fixed-size kind that keeps its duration, which ValidateEvent requires to be
    /// positive. 32 bytes: two Int32 at 0 and 4, a double stored as its Int64 bit pattern at 8,
    /// reason byte at 16 and easing byte at 17; the rest is not read.
    /// </summary>
    private static RecordingTimelineZoomKeyframe DecodeZoomKeyframe(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RequirePayload(payload, 32, duration, requireZeroDuration: false);
        return new RecordingTimelineZoomKeyframe(
            activeTime,
            duration,
            BinaryPrimitives.ReadInt32LittleEndian(payload[..4]),
            BinaryPrimitives.ReadInt32LittleEndian(payload[4..8]),
            BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(payload[8..16])),
            (RecordingTimelineZoomReason)payload[16],
            (RecordingTimelineEasing)payload[17]);
    }

    /// <summary>
    /// Variable layout: confidence as double bits at 0, text byte count at 8, then exactly that
    /// many UTF-8 bytes. A 2-byte text needs a 14-byte payload with 2 stored at offset 8, and a
    /// 15-byte payload with that count is rejected. Invalid UTF-8 makes StrictUtf8 throw.
    /// </summary>
    private static RecordingTimelineCaptionCue DecodeCaptionCue(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 12 || duration <= 0) throw new InvalidDataException("The recording timeline caption payload is invalid.");
        var confidence = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(payload[..8]));
        var textLength = BinaryPrimitives.ReadInt32LittleEndian(payload[8..12]);
        if (textLength <= 0 || textLength > MaximumCaptionBytes || payload.Length != 12 + textLength) throw new InvalidDataException("The recording timeline caption text length is invalid.");
        var text = StrictUtf8.GetString(payload[12..]);
        return new RecordingTimelineCaptionCue(activeTime, duration, text, confidence);
    }

    /// <summary>
    /// 8 bytes: index Int32 at 0 and reason byte at 4; bytes 5 to 7 are not read.
    /// </summary>
    private static RecordingTimelineSegmentBoundary DecodeSegmentBoundary(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RequirePayload(payload, 8, duration, requireZeroDuration: true);
        return new RecordingTimelineSegmentBoundary(
            activeTime,
            BinaryPrimitives.ReadInt32LittleEndian(payload[..4]),
            (RecordingTimelineSegmentReason)payload[4]);
    }

    /// <summary>
    /// 4 bytes: flags in byte 0, and the other three bytes must be zero.
    /// </summary>
    private static RecordingTimelineMasterPresentationState DecodeMasterPresentationState(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RequirePayload(payload, 4, duration, requireZeroDuration: true);
        if (payload[1] != 0 || payload[2] != 0 || payload[3] != 0)
        {
            throw new InvalidDataException("The recording timeline master-presentation payload contains unsupported data.");
        }
        return new RecordingTimelineMasterPresentationState(activeTime, (RecordingTimelineBakedPresentation)payload[0]);
    }

    /// <summary>
    /// Same 4-byte layout as the master presentation state, with intent flags in byte 0.
    /// </summary>
    private static RecordingTimelinePresentationIntent DecodePresentationIntent(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RequirePayload(payload, 4, duration, requireZeroDuration: true);
        if (payload[1] != 0 || payload[2] != 0 || payload[3] != 0)
        {
            throw new InvalidDataException("The recording timeline presentation-intent payload contains unsupported data.");
        }
        return new RecordingTimelinePresentationIntent(activeTime, (RecordingTimelinePresentationIntentFlags)payload[0]);
    }

    /// <summary>
    /// 32 bytes: three Int32 values at 0, 4 and 8, then a flags byte at 12 where bit 0 is a boolean
    /// and bit 1 marks bounds stored at 16 to 31. Any other bit throws, and with bit 1 clear the
    /// bounds bytes are ignored. Flags 3 sets the boolean and reads bounds, while flags 4 is
    /// rejected.
    /// </summary>
    private static RecordingTimelineScrollEvent DecodeScroll(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RequirePayload(payload, 32, duration, requireZeroDuration: true);
        if ((payload[12] & ~3) != 0)
        {
            throw new InvalidDataException("The recording timeline scroll flags are invalid.");
        }
        return new RecordingTimelineScrollEvent(
            activeTime,
            BinaryPrimitives.ReadInt32LittleEndian(payload[..4]),
            BinaryPrimitives.ReadInt32LittleEndian(payload[4..8]),
            BinaryPrimitives.ReadInt32LittleEndian(payload[8..12]),
            (payload[12] & 1) != 0,
            (payload[12] & 2) != 0 ? ReadBounds(payload[16..32]) : null);
    }

    /// <summary>
    /// 24 bytes: byte 0 is 1 when bounds are stored at 8 to 23 and 0 when absent; the Int32 at 4 is
    /// passed as the last constructor argument.
    /// </summary>
    private static RecordingTimelineForegroundWindowEvent DecodeForegroundWindow(long activeTime, long duration, ReadOnlySpan<byte> payload)
    {
        RequirePayload(payload, 24, duration, requireZeroDuration: true);
        if (payload[0] > 1)
        {
            throw new InvalidDataException("The recording timeline foreground-window flags are invalid.");
        }
        return new RecordingTimelineForegroundWindowEvent(
            activeTime,
            payload[0] == 1 ? ReadBounds(payload[8..24]) : null,
            BinaryPrimitives.ReadInt32LittleEndian(payload[4..8]));
    }

    /// <summary>
    /// Writes Left, Top, Right, Bottom as Int32 in the order ReadBounds expects. For null it writes
    /// nothing and leaves the destination as it was, so absence has to be marked elsewhere, as the
    /// scroll flag bit and the foreground-window flag byte are read.
    /// </summary>
    private static void WriteBounds(Span<byte> destination, RecordingTimelineBounds? bounds)
    {
        if (bounds is not { } value)
        {
            return;
        }
        BinaryPrimitives.WriteInt32LittleEndian(destination[..4], value.Left);
        BinaryPrimitives.WriteInt32LittleEndian(destination[4..8], value.Top);
        BinaryPrimitives.WriteInt32LittleEndian(destination[8..12], value.Right);
        BinaryPrimitives.WriteInt32LittleEndian(destination[12..16], value.Bottom);
    }

    /// <summary>
    /// Reads 16 bytes as Left, Top, Right, Bottom with no range check; ValidateEvent applies
    /// IsValidOrAbsent afterwards.
    /// </summary>
    private static RecordingTimelineBounds ReadBounds(ReadOnlySpan<byte> source) =>
        new(
            BinaryPrimitives.ReadInt32LittleEndian(source[..4]),
            BinaryPrimitives.ReadInt32LittleEndian(source[4..8]),
            BinaryPrimitives.ReadInt32LittleEndian(source[8..12]),
            BinaryPrimitives.ReadInt32LittleEndian(source[12..16]));

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this throws on a length mismatch, or on a nonzero
    /// duration when zero is required; both cases share one message.
    /// </summary>
    private static void RequirePayload(ReadOnlySpan<byte> payload, int expectedBytes, long duration, bool requireZeroDuration)
    {
        if (payload.Length != expectedBytes || requireZeroDuration && duration != 0)
        {
            throw new InvalidDataException("The recording timeline event payload length is invalid.");
        }
    }

    /// <summary>
    /// Shared by Append and DecodeEvent, so writer and reader accept the same events. Kinds with no
    /// case below pass once the time checks and ValidateActivitySignal succeed.
    /// </summary>
    private static void ValidateEvent(RecordingTimelineEvent timelineEvent)
    {
        if (timelineEvent.ActiveTime100Nanoseconds < 0 || timelineEvent.Duration100Nanoseconds < 0)
        {
            throw new InvalidDataException("Recording timeline event times cannot be negative.");
        }
        // Scroll and foreground-window events are checked here rather than in the switch below.
        ValidateActivitySignal(timelineEvent);
        switch (timelineEvent)
        {
            case RecordingTimelineMediaClockAnchor anchor when anchor.MediaTime100Nanoseconds < 0:
                throw new InvalidDataException("Recording timeline media time cannot be negative.");
            case RecordingTimelineCursorSample sample when !Enum.IsDefined(sample.Shape):
                throw new InvalidDataException("Recording timeline cursor shape is invalid.");
            case RecordingTimelineMouseButtonEvent mouse when mouse.Button == RecordingOverlayMouseButton.None || !Enum.IsDefined(mouse.Button) || !Enum.IsDefined(mouse.State):
                throw new InvalidDataException("Recording timeline mouse-button event is invalid.");
            case RecordingTimelineKeystrokeEvent key:
                ValidateKeystrokeEvent(key);
                break;
            // Sample rate must lie between 8,000 and 384,000 inclusive.
            case RecordingTimelineAudioClockAnchor audio when !Enum.IsDefined(audio.Source) || audio.SampleRate < 8_000 || audio.SampleRate > 384_000 || audio.MediaTime100Nanoseconds < 0:
                throw new InvalidDataException("Recording timeline audio clock anchor is invalid.");
            // Scale must be finite and within 1 to 16; IsFinite rejects NaN and infinity before
            // the range test.
            case RecordingTimelineZoomKeyframe zoom when zoom.Duration100Nanoseconds <= 0 || !double.IsFinite(zoom.Scale) || zoom.Scale < 1 || zoom.Scale > 16 || !Enum.IsDefined(zoom.Reason) || !Enum.IsDefined(zoom.Easing):
                throw new InvalidDataException("Recording timeline zoom keyframe is invalid.");
            // NaN confidence is accepted, and any other value must be finite and between 0 and 1.
            // The text must contain a non-whitespace character.
            case RecordingTimelineCaptionCue caption when caption.Duration100Nanoseconds <= 0 || string.IsNullOrWhiteSpace(caption.Text) || !double.IsNaN(caption.Confidence) && (!double.IsFinite(caption.Confidence) || caption.Confidence < 0 || caption.Confidence > 1):
                throw new InvalidDataException("Recording timeline caption cue is invalid.");
            case RecordingTimelineSegmentBoundary segment:
                ValidateSegmentBoundary(segment);
                break;
            case RecordingTimelineMasterPresentationState presentation:
                ValidateMasterPresentationState(presentation);
                break;
            case RecordingTimelinePresentationIntent intent:
                ValidatePresentationIntent(intent);
                break;
        }
    }

    /// <summary>
    /// Delta must fit the 16-bit signed range even though it is stored as Int32, and App must be
    /// non-negative.
    /// </summary>
    private static void ValidateActivitySignal(RecordingTimelineEvent signal)
    {
        var valid = signal switch
        {
            RecordingTimelineScrollEvent scroll => scroll.Delta is >= short.MinValue and <= short.MaxValue && IsValidOrAbsent(scroll.Pane),
            RecordingTimelineForegroundWindowEvent window => window.App >= 0 && IsValidOrAbsent(window.Bounds),
            _ => true,
        };
        if (!valid)
        {
            throw new InvalidDataException("Recording timeline scroll or foreground-window event is invalid.");
        }
    }

    /// <summary>
    /// Null passes. Width and height are computed in long so extreme coordinates cannot overflow,
    /// and each must be positive and at most int.MaxValue. Left 10 with Right 10 gives width 0 and
    /// fails; Left int.MinValue with Right int.MaxValue gives 4,294,967,295 and fails.
    /// </summary>
    private static bool IsValidOrAbsent(RecordingTimelineBounds? bounds) =>
        bounds is not { } value || value.Right - (long)value.Left is > 0 and <= int.MaxValue &&
        value.Bottom - (long)value.Top is > 0 and <= int.MaxValue;

    /// <summary>
    /// Rejects any bit outside All.
    /// </summary>
    private static void ValidateMasterPresentationState(RecordingTimelineMasterPresentationState presentation)
    {
        if ((presentation.BakedPresentation & ~RecordingTimelineBakedPresentation.All) != 0)
        {
            throw new InvalidDataException("Recording timeline master-presentation state is invalid.");
        }
    }

    /// <summary>
    /// Rejects any bit outside KnownFlags.
    /// </summary>
    private static void ValidatePresentationIntent(RecordingTimelinePresentationIntent intent)
    {
        if ((intent.Presentation & ~RecordingTimelinePresentationIntentFlags.KnownFlags) != 0)
        {
            throw new InvalidDataException("Recording timeline presentation intent is invalid.");
        }
    }

    /// <summary>
    /// Virtual key must be 1 to 65,535, the state a defined value, and modifiers limited to
    /// Control, Alt, Shift and Windows.
    /// </summary>
    private static void ValidateKeystrokeEvent(RecordingTimelineKeystrokeEvent key)
    {
        if (key.VirtualKey is <= 0 or > ushort.MaxValue ||
            !Enum.IsDefined(key.State) ||
            (key.Modifiers & ~(RecordingOverlayKeyModifiers.Control | RecordingOverlayKeyModifiers.Alt | RecordingOverlayKeyModifiers.Shift | RecordingOverlayKeyModifiers.Windows)) != 0)
        {
            throw new InvalidDataException("Recording timeline keystroke event is invalid.");
        }
    }

    /// <summary>
    /// Index must be non-negative and the reason a defined value.
    /// </summary>
    private static void ValidateSegmentBoundary(RecordingTimelineSegmentBoundary segment)
    {
        if (segment.SegmentIndex < 0 || !Enum.IsDefined(segment.Reason))
        {
            throw new InvalidDataException("Recording timeline segment boundary is invalid.");
        }
    }

    /// <summary>
    /// Layout: magic at 0 to 7, schema version at 8, header size at 12, source bounds at 16 to 31,
    /// time units per second at 32, event count at 36. The count starts as 0 and is patched by
    /// BeginRead.
    /// </summary>
    private void WriteFileHeader()
    {
        Span<byte> header = stackalloc byte[FileHeaderBytes];
        Magic.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..12], SchemaVersion);
        BinaryPrimitives.WriteInt32LittleEndian(header[12..16], FileHeaderBytes);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..20], Descriptor.SourceBounds.Left);
        BinaryPrimitives.WriteInt32LittleEndian(header[20..24], Descriptor.SourceBounds.Top);
        BinaryPrimitives.WriteInt32LittleEndian(header[24..28], Descriptor.SourceBounds.Right);
        BinaryPrimitives.WriteInt32LittleEndian(header[28..32], Descriptor.SourceBounds.Bottom);
        BinaryPrimitives.WriteInt32LittleEndian(header[32..36], Descriptor.TimeUnitsPerSecond);
        BinaryPrimitives.WriteInt32LittleEndian(header[36..40], 0);
        _stream.Write(header);
    }

    /// <summary>
    /// Checks magic, schema range and header size before using anything else, rejects a negative
    /// count, and leaves the stream at the first record so TryReadNext can start without BeginRead.
    /// </summary>
    private static RecordingTimelineDescriptor ReadFileHeader(FileStream stream, out int eventCount)
    {
        if (stream.Length < FileHeaderBytes)
        {
            throw new InvalidDataException("The recording timeline spool is truncated before its file header.");
        }
        Span<byte> header = stackalloc byte[FileHeaderBytes];
        stream.Position = 0;
        stream.ReadExactly(header);
        var schemaVersion = BinaryPrimitives.ReadInt32LittleEndian(header[8..12]);
        if (!header[..8].SequenceEqual(Magic) ||
            schemaVersion is < MinimumSupportedSchemaVersion or > SchemaVersion ||
            BinaryPrimitives.ReadInt32LittleEndian(header[12..16]) != FileHeaderBytes)
        {
            throw new InvalidDataException("The recording timeline spool uses an unsupported file format.");
        }
        eventCount = BinaryPrimitives.ReadInt32LittleEndian(header[36..40]);
        if (eventCount < 0)
        {
            throw new InvalidDataException("The recording timeline spool contains an invalid event count.");
        }
        var descriptor = new RecordingTimelineDescriptor(
            new RecordingTimelineBounds(
                BinaryPrimitives.ReadInt32LittleEndian(header[16..20]),
                BinaryPrimitives.ReadInt32LittleEndian(header[20..24]),
                BinaryPrimitives.ReadInt32LittleEndian(header[24..28]),
                BinaryPrimitives.ReadInt32LittleEndian(header[28..32])),
            BinaryPrimitives.ReadInt32LittleEndian(header[32..36])).Normalize();
        stream.Position = FileHeaderBytes;
        return descriptor;
    }

    /// <summary>
    /// Compares by subtraction, Position greater than maximum minus additional, so no sum is formed
    /// and nothing can overflow. With a 100-byte budget and a 32-byte record, position 68 passes
    /// and ends exactly at 100, while position 69 throws.
    /// </summary>
    private void EnsureBudget(int additionalBytes)
    {
        if (additionalBytes < 0 || _stream.Position > _maximumBytes - additionalBytes)
        {
            throw new RecordingTimelineSpoolLimitException("The bounded recording timeline byte budget was reached.");
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Only the first call closes the stream. Deletion runs outside the lock after the stream is
    /// closed, so the handle is released first; IO and access errors during deletion are swallowed
    /// and leave the file in place.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _stream.Dispose();
        }
        if (!_deleteOnDispose) return;
        try { File.Delete(Path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
