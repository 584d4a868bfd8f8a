using GaldaVio.Core;
using System.Buffers.Binary;
using System.Diagnostics;

namespace GaldaVio.Windows;

/// <summary>
/// Owns every recording audio device only after startup has completely succeeded.
/// Captured packets are converted and mixed on native recording threads, then the
/// video writer drains them into Media Foundation's audio-network order.
/// </summary>
internal sealed class RecordingAudioSession : IDisposable
{
    // Reaching this bound means the session stopped draining, so stopping
    // recording is safer than silently missing audio while continuing to
    // consume unbounded memory.
    private const int MaxQueuedPacketsPerSource = 1024;
    /// <summary>
    /// Live drains hold back 250 ms, so packets still queued for that span can be placed before
    /// their samples are mixed. Only the final drain writes up to the video boundary.
    /// </summary>
    private const long LiveHoldback100Nanoseconds = 2_500_000;

    // WASAPI batches commonly have one-unit timing and rounding error. Jitter
    // up to 25 ms can stay inside the measured QPC timeline. Larger changes,
    // pauses, device switches, and discontinuities use the device position so
    // the convergent Windows loopback/microphone clocks cannot drift apart if
    // packet arrival time is delayed by the recording encoder.
    private const long PacketClockReanchorTolerance100Nanoseconds = 250_000;

    private readonly RecordingAudioOptions _options;
    private readonly object _queueSync = new();
    private readonly Queue<TimedAudioPacket> _microphoneQueue = new();
    private readonly Queue<TimedAudioPacket> _systemQueue = new();
    private readonly List<AudioSegment> _microphonePending = [];
    private readonly List<AudioSegment> _systemPending = [];
    private AudioTimingAnchor? _microphoneTimingAnchor;
    private AudioTimingAnchor? _systemTimingAnchor;
    private WasapiAudioPacketSource? _microphoneSource;
    private WasapiAudioPacketSource? _systemSource;
    private RecordingControl? _control;
    private long _timelineOrigin100Nanoseconds = -1;
    private long _nextOutputFrame;

    // Voice-only stem sink (nullable). The microphone produces every frame the
    // mixer emits, even while gated, so appending on the main mixer path keeps
    // the file hole-free and time-aligned with the recording by construction.
    // The sink is owned and closed by the writer drain thread — never torn down
    // from the pipe thread while the drain may still write (see
    // CompleteStems).
    private FileStream? _stems;
    private string? _stemsPath;
    private long _stemsFrames;

    // Set only after the complete native session is ready. Packet callbacks
    // ignore earlier data, so preparation can be discarded without leaving an
    // opened device behind.
    private int _armed;
    private int _queueOverflowed;
    private bool _disposed;

    private RecordingAudioSession(RecordingAudioOptions options)
    {
        _options = options.Normalize();
    }

    public RecordingAudioOutputFormat OutputFormat { get; private set; }

    public static RecordingAudioSession CreateAndStart(RecordingAudioOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options = options.Normalize();
        if (!options.IsEnabled)
        {
            throw new ArgumentException("At least one recording audio source must be enabled.", nameof(options));
        }

        var session = new RecordingAudioSession(options);
        try
        {
            session.StartSources();
            return session;
        }
        catch
        {
            // Dispose stops and releases any source that did start, even when a later source or a
            // format check fails.
            session.Dispose();
            throw;
        }
    }

    public void Arm(RecordingControl control)
    {
        ArgumentNullException.ThrowIfNull(control);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _control = control;
        Volatile.Write(ref _armed, 1);
    }

    public void SetTimelineOrigin(long activeElapsed100Nanoseconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(activeElapsed100Nanoseconds);
        // Only the first call sets the origin, because -1 marks it as unset. Later calls are
        // ignored, so the timeline cannot shift once audio has been placed on it.
        Interlocked.CompareExchange(ref _timelineOrigin100Nanoseconds, activeElapsed100Nanoseconds, -1);
    }

    public bool TryGetFailure(out RecordingAudioFailure failure)
    {
        if (Volatile.Read(ref _queueOverflowed) != 0)
        {
            failure = new RecordingAudioFailure(
                CaptureResultKind.RecordingEncodingFailed,
                "Recording audio could not keep up safely, so the recording was stopped instead of dropping audio silently.",
                "recording-audio-queue-overflow");
            return true;
        }

        if (Volatile.Read(ref _armed) != 0)
        {
            // Losing an armed device ends the recording while keeping
            // everything captured so far.
            if (_microphoneSource is { IsRunning: false })
            {
                failure = new RecordingAudioFailure(
                    CaptureResultKind.RecordingConnectionFailed,
                    "The selected microphone became unavailable. Recording stopped safely.",
                    "recording-audio-microphone-stopped");
                return true;
            }

            if (_systemSource is { IsRunning: false })
            {
                failure = new RecordingAudioFailure(
                    CaptureResultKind.RecordingConnectionFailed,
                    "The selected system-audio device became unavailable. Recording stopped safely.",
                    "recording-audio-system-stopped");
                return true;
            }
        }

        failure = default!;
        return false;
    }

    public void StopCapture()
    {
        if (_disposed)
        {
            return;
        }

        // The armed flag is cleared before the sources stop, so callbacks still in flight drop
        // their packets.
        Volatile.Write(ref _armed, 0);
        _microphoneSource?.Stop();
        _systemSource?.Stop();
    }

    /// <summary>
    /// Mixes all packets that occurred before <paramref name="maximumEndTime100Nanoseconds"/>.
    /// The video drain passes the time already sent to the video writer. During normal
    /// capture it withholds a short trailing window until packets are carried to a later
    /// chunk: mixing each microphone and system packet independently would draw two
    /// overlapping WAV chunks. The final drain sets <paramref name="final"/>, since no newer
    /// video or audio can arrive before the withheld samples are written.
    /// </summary>
    public void DrainTo(long maximumEndTime100Nanoseconds, bool final, Action<RecordingAudioChunk> consumer)
    {
        ArgumentNullException.ThrowIfNull(consumer);
        ObjectDisposedException.ThrowIf(_disposed, this);

        var origin = Volatile.Read(ref _timelineOrigin100Nanoseconds);
        // Nothing is mixed until an origin exists. Queued packets stay bounded by the overflow
        // check until then.
        if (origin < 0 || maximumEndTime100Nanoseconds <= 0)
        {
            return;
        }

        TransferQueuedPackets(origin);
        var boundaryTime = final
            ? maximumEndTime100Nanoseconds
            : Math.Max(0, maximumEndTime100Nanoseconds - LiveHoldback100Nanoseconds);
        // Never mix or carry samples after the active-time boundary already written
        // to the video. A small live holdback is the only intentional extra delay.
        var availableEndFrame = TimeToFrames(boundaryTime, OutputFormat.SampleRate);
        // One chunk is a hundredth of a second: 480 frames at 48 kHz, 441 at 44.1 kHz. Values
        // below 100 Hz still give at least one frame.
        var chunkFrames = Math.Max(1, OutputFormat.SampleRate / 100);

        while (_nextOutputFrame < availableEndFrame)
        {
            var frameCount = (int)Math.Min(chunkFrames, availableEndFrame - _nextOutputFrame);
            // Sums are kept in int so overlapping microphone and system samples can exceed the
            // 16-bit range before one final clamp.
            var mixed = new int[checked(frameCount * OutputFormat.Channels)];
            if (_stems is null)
            {
                // Byte-identical to the pre-stems mix when nobody asked for
                // stems: keep this order and expression so the mix is additive.
                MixPending(_microphonePending, _nextOutputFrame, frameCount, mixed);
                MixPending(_systemPending, _nextOutputFrame, frameCount, mixed);
            }
            else
            {
                // The voice part is mixed into its own buffer first, so the stems file can hold it
                // apart from system audio. It is then added back, so the main mix still equals the
                // sum of both sources.
                var voice = new int[mixed.Length];
                MixPending(_microphonePending, _nextOutputFrame, frameCount, voice);
                MixPending(_systemPending, _nextOutputFrame, frameCount, mixed);
                WriteStems(voice, mixed, frameCount);
                for (var index = 0; index < mixed.Length; index++)
                {
                    mixed[index] += voice[index];
                }
            }

            var pcm16 = new byte[checked(mixed.Length * sizeof(short))];
            for (var index = 0; index < mixed.Length; index++)
            {
                var clipped = (short)Math.Clamp(mixed[index], short.MinValue, short.MaxValue);
                BinaryPrimitives.WriteInt16LittleEndian(pcm16.AsSpan(index * sizeof(short), sizeof(short)), clipped);
            }

            var chunkTime = FramesToTime(_nextOutputFrame, OutputFormat.SampleRate);
            var endTime = FramesToTime(_nextOutputFrame + frameCount, OutputFormat.SampleRate);
            // The duration is at least one tick, so a rounding collapse never hands the writer a
            // zero-length sample.
            consumer(new RecordingAudioChunk(pcm16, chunkTime, Math.Max(1, endTime - chunkTime)));
            // The cursor only moves forward. Frames already emitted are never mixed again, even if
            // a late packet lands before it.
            _nextOutputFrame += frameCount;
        }
    }

    /// <summary>
    /// Opens the optional voice-only stem sink. A failure here must never abort
    /// the main recording — the caller treats an unset sink as a skipped
    /// companion and still publishes the movie.
    /// </summary>
    public void BeginStems(string partialPath)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Stems are only opened when both sources are recorded, and only once per session.
        if (_microphoneSource is null || _systemSource is null || _stems is not null)
        {
            return;
        }

        try
        {
            var stream = new FileStream(partialPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 65536);
            // The stems channel count is 1 + OutputFormat.Channels: one mono voice channel
            // followed by the system channels. The data size starts at 0 and is patched in
            // CompleteStems.
            PcmWavFile.WriteHeader(stream, OutputFormat.SampleRate, 1 + OutputFormat.Channels, 0);
            _stems = stream;
            _stemsPath = partialPath;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            TryDeleteStems(partialPath);
        }
    }

    /// <summary>
    /// Patches the sink header and transfers ownership of the finished stems
    /// file to the caller. Called from the writer's drain thread *after*
    /// DrainTo(final) so no draining can still race the sink.
    /// </summary>
    public string? CompleteStems(string recordingPath)
    {
        var stream = _stems;
        var path = _stemsPath;
        if (stream is null || path is null)
        {
            return null;
        }

        _stems = null;
        _stemsPath = null;
        try
        {
            // 44-byte header + 2 bytes per sample; the WAV size fields are 32
            // bits, so a recording past ~4.3 GB of audio can no longer be
            // represented. Vanishingly long recordings skip the stems.
            var dataBytes = _stemsFrames * (1L + OutputFormat.Channels) * 2;
            using (stream)
            {
                // The 36 bytes of header after the RIFF size field must also fit in its 32 bits.
                // An empty file is discarded rather than published.
                if (_stemsFrames == 0 || dataBytes > uint.MaxValue - 36)
                {
                    // This is thrown inside the using block, so the stream is closed before the
                    // catch deletes the partial file.
                    throw new IOException("No stems to keep.");
                }

                stream.Position = 0;
                PcmWavFile.WriteHeader(stream, OutputFormat.SampleRate, 1 + OutputFormat.Channels, (uint)dataBytes);
            }

            var final = RecordingVoiceStems.PathFor(recordingPath);
            // The file is moved only after the stream is disposed, so the header patch has been
            // flushed and the handle is released.
            File.Move(path, final, overwrite: true);
            return final;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            TryDeleteStems(path);
            return null;
        }
    }

    private void WriteStems(int[] microphone, int[] system, int frameCount)
    {
        var channels = OutputFormat.Channels;
        var frameBytes = 1 + channels;
        var interleaved = new byte[checked(frameCount * frameBytes * sizeof(short))];
        for (var frame = 0; frame < frameCount; frame++)
        {
            var voice = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                voice += microphone[frame * channels + channel];
            }

            var offset = frame * frameBytes * sizeof(short);
            BinaryPrimitives.WriteInt16LittleEndian(
                interleaved.AsSpan(offset, sizeof(short)),
                (short)Math.Clamp(voice / channels, short.MinValue, short.MaxValue));
            for (var channel = 0; channel < channels; channel++)
            {
                BinaryPrimitives.WriteInt16LittleEndian(
                    interleaved.AsSpan(offset + (1 + channel) * sizeof(short), sizeof(short)),
                    (short)Math.Clamp(system[frame * channels + channel], short.MinValue, short.MaxValue));
            }
        }

        try
        {
            _stems!.Write(interleaved);
            // The frame count goes up only after a successful write, so the header size matches
            // the bytes actually on disk.
            _stemsFrames += frameCount;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Disk full or volume gone: lose the companion, never the movie.
            DropStems();
        }
    }

    /// <summary>
    /// Best-effort teardown that never records a failure: the sink is derived
    /// output, so the main recording must already have survived to this point.
    /// </summary>
    private void DropStems()
    {
        var stream = _stems;
        var path = _stemsPath;
        _stems = null;
        _stemsPath = null;
        try
        {
            // Only IOException is swallowed here. Disposing can flush buffered bytes to a full or
            // missing volume.
            stream?.Dispose();
        }
        catch (IOException)
        {
        }

        if (path is not null)
        {
            TryDeleteStems(path);
        }
    }

    private static void TryDeleteStems(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void StartSources()
    {
        WasapiAudioFormat? microphoneFormat = null;
        WasapiAudioFormat? systemFormat = null;
        if (_options.IncludeMicrophone)
        {
            _microphoneSource = StartSource(
                WasapiAudioSourceKind.Microphone,
                _options.MicrophoneDeviceId,
                OnMicrophonePacket,
                "microphone");
            microphoneFormat = _microphoneSource.Format;
        }

        if (_options.IncludeSystemAudio)
        {
            // One app's sound comes from its process-tree loopback instead of
            // the whole render endpoint. It is requested at the microphone's
            // sample rate, or 48 kHz when no microphone is recorded, so both
            // sources share one rate.
            _systemSource = _options.SystemAudioApp is { } app
                ? StartAppSource(app, microphoneFormat?.SampleRate ?? 48_000, OnSystemPacket)
                : StartSource(
                    WasapiAudioSourceKind.SystemLoopback,
                    _options.SystemAudioDeviceId,
                    OnSystemPacket,
                    "system audio");
            systemFormat = _systemSource.Format;
        }

        ValidateFormat(microphoneFormat, "microphone");
        ValidateFormat(systemFormat, "system audio");
        // Without a resampler, both sources must share one rate. Otherwise one timeline would
        // drift against the other.
        if (microphoneFormat is not null && systemFormat is not null &&
            microphoneFormat.SampleRate != systemFormat.SampleRate)
        {
            throw new RecordingAudioStartupException(
                CaptureResultKind.RecordingFormatUnsupported,
                $"The selected microphone and system-audio devices use different sample rates ({microphoneFormat.SampleRate} Hz and {systemFormat.SampleRate} Hz). This recording build does not resample audio yet.",
                "recording-audio-sample-rate-mismatch");
        }

        var sourceFormat = microphoneFormat ?? systemFormat ?? throw new RecordingAudioStartupException(
            CaptureResultKind.RecordingConnectionFailed,
            "No enabled recording audio source produced a usable format.",
            "recording-audio-format-missing");
        // The output takes the widest source's channel count. A mono source is then spread across
        // it by ConvertToOutputPcm16.
        OutputFormat = new RecordingAudioOutputFormat(
            sourceFormat.SampleRate,
            Math.Max(microphoneFormat?.Channels ?? 0, systemFormat?.Channels ?? 0));
    }

    private static WasapiAudioPacketSource StartSource(
        WasapiAudioSourceKind kind,
        string deviceId,
        EventHandler<WasapiAudioPacket> handler,
        string label)
    {
        var source = new WasapiAudioPacketSource(kind, deviceId);
        // The handler is attached before Start, so no early packet is missed. Packets that arrive
        // before Arm are still ignored by the armed check.
        source.PacketAvailable += handler;
        try
        {
            source.Start();
            return source;
        }
        catch (Exception error)
        {
            // On failure the handler is detached and the source disposed, so a failed start leaves
            // no open device behind.
            source.PacketAvailable -= handler;
            source.Dispose();
            throw new RecordingAudioStartupException(
                CaptureResultKind.RecordingConnectionFailed,
                $"The selected {label} device could not be opened for recording.",
                kind == WasapiAudioSourceKind.Microphone ? "recording-audio-microphone-start" : "recording-audio-system-start",
                error);
        }
    }

    private static WasapiAudioPacketSource StartAppSource(
        string app,
        int sampleRate,
        EventHandler<WasapiAudioPacket> handler)
    {
        var name = RecordingAppAudio.DisplayNameFor(app);
        if (!WasapiProcessLoopback.IsSupported)
        {
            throw new RecordingAudioStartupException(
                CaptureResultKind.RecordingFormatUnsupported,
                "Recording one app's sound needs Windows 11. Choose All system audio instead.",
                "recording-audio-app-unsupported");
        }

        if (!RecordingAppAudio.TryFindProcess(app, out var processId))
        {
            throw new RecordingAudioStartupException(
                CaptureResultKind.RecordingConnectionFailed,
                $"{name} isn't open, so its sound can't be recorded. Open it, or choose All system audio.",
                "recording-audio-app-not-running");
        }

        var source = WasapiAudioPacketSource.ForProcess(processId, sampleRate);
        source.PacketAvailable += handler;
        try
        {
            source.Start();
            return source;
        }
        catch (Exception error)
        {
            source.PacketAvailable -= handler;
            source.Dispose();
            throw new RecordingAudioStartupException(
                CaptureResultKind.RecordingConnectionFailed,
                $"{name}'s sound could not be opened for recording.",
                "recording-audio-app-start",
                error);
        }
    }

    private static void ValidateFormat(WasapiAudioFormat? format, string label)
    {
        if (format is null)
        {
            return;
        }

        var supportedEncoding =
            (format.Encoding == "pcm-ieee-float" && format.BitsPerSample == 32) ||
            (format.Encoding == "pcm-integer" && format.BitsPerSample == 16);
        var supportedRate = format.SampleRate is 44_100 or 48_000;
        var supportedChannels = format.Channels is 1 or 2;
        // A padded container, where BlockAlign exceeds the packed sample size, is rejected.
        // ReadSample assumes packed samples at fixed offsets.
        var expectedBlockAlign = format.Channels * (format.BitsPerSample / 8);
        if (!supportedEncoding || !supportedRate || !supportedChannels || format.BlockAlign != expectedBlockAlign)
        {
            throw new RecordingAudioStartupException(
                CaptureResultKind.RecordingFormatUnsupported,
                $"The selected {label} format is not supported yet ({format.SampleRate} Hz, {format.Channels} channel(s), {format.BitsPerSample}-bit {format.Encoding}). Use a 44.1/48 kHz mono or stereo PCM16/float32 device.",
                label == "microphone" ? "recording-audio-microphone-format-unsupported" : "recording-audio-system-format-unsupported");
        }
    }

    private void OnMicrophonePacket(object? sender, WasapiAudioPacket packet)
    {
        var control = _control;
        // Packets captured while paused or muted are never queued. The mixer emits silence for
        // that span, so the stems file stays aligned with the recording.
        if (Volatile.Read(ref _armed) == 0 || control is null || control.IsPaused || control.MicrophoneMuted)
        {
            return;
        }

        EnqueuePacket(_microphoneQueue, packet, control, microphone: true);
    }

    private void OnSystemPacket(object? sender, WasapiAudioPacket packet)
    {
        var control = _control;
        if (Volatile.Read(ref _armed) == 0 || control is null || control.IsPaused)
        {
            return;
        }

        EnqueuePacket(_systemQueue, packet, control, microphone: false);
    }

    private void EnqueuePacket(Queue<TimedAudioPacket> queue, WasapiAudioPacket packet, RecordingControl control, bool microphone)
    {
        long? measuredActiveStart = null;
        if (packet.QpcPosition100Nanoseconds is { } packetQpcPosition &&
            packetQpcPosition <= long.MaxValue)
        {
            // QPC measures packet capture; the recording control subtracts
            // suspension to give a newly converged finite timeline. The signed
            // difference preserves packets that arrive before the first video
            // frame instead of clamping their offset to zero.
            var nowActive = control.ActiveElapsed.Ticks;
            var nowQpc = GetQpcTime100Nanoseconds();
            // This is signed so that a packet captured before the active clock started still gets
            // a start time earlier than now. The result may then fall before the timeline origin.
            var signedAgeSinceCapture = nowQpc - (long)packetQpcPosition;
            // For example, with 5,000,000 active ticks and a packet captured 200,000 ticks ago,
            // the packet starts at 4,800,000.
            measuredActiveStart = nowActive - signedAgeSinceCapture;
        }

        lock (_queueSync)
        {
            // Anchor reads and writes happen under the same lock as the queues. The microphone and
            // system callbacks run on separate native threads.
            var anchor = microphone ? _microphoneTimingAnchor : _systemTimingAnchor;
            var resolvedActiveStart = ResolvePacketActiveStart(
                packet,
                measuredActiveStart,
                anchor,
                out var nextAnchor);
            if (resolvedActiveStart is not { } activeStart)
            {
                // Without either a valid device clock anchor or a QPC capture
                // time, a queue-drain-time label would place old packets after
                // newer work already submitted to Media Foundation.
                return;
            }

            if (microphone)
            {
                _microphoneTimingAnchor = nextAnchor;
            }
            else
            {
                _systemTimingAnchor = nextAnchor;
            }

            // When the queue is full, the oldest packet is discarded so memory stays bounded. The
            // overflow flag then makes TryGetFailure report a failure, so the recording ends
            // instead of going on with a gap.
            if (queue.Count >= MaxQueuedPacketsPerSource)
            {
                queue.Dequeue();
                Volatile.Write(ref _queueOverflowed, 1);
            }

            queue.Enqueue(new TimedAudioPacket(activeStart, packet));
        }
    }

    private static long? ResolvePacketActiveStart(
        WasapiAudioPacket packet,
        long? measuredActiveStart,
        AudioTimingAnchor? anchor,
        out AudioTimingAnchor? nextAnchor)
    {
        var sampleRate = packet.Format.SampleRate;
        if (sampleRate <= 0)
        {
            nextAnchor = anchor;
            return null;
        }

        if (anchor is not null &&
            anchor.SampleRate == sampleRate &&
            packet.DevicePositionFrames >= anchor.DevicePositionFrames)
        {
            // The >= test above means the subtraction cannot wrap. A device position that goes
            // backwards falls through and re-anchors on the measured time.
            var deviceFrameDelta = checked((long)(packet.DevicePositionFrames - anchor.DevicePositionFrames));
            var predictedActiveStart = checked(anchor.ActiveStart100Nanoseconds +
                FramesToTime(deviceFrameDelta, sampleRate));
            var clockDeviation = measuredActiveStart is { } measured
                ? Math.Abs(predictedActiveStart - measured)
                : 0;
            // The packet's device position is authoritative. Its QPC capture
            // time only anchors the first packet and corrects ordinary WASAPI
            // delivery jitter. A discontinuity or a larger deviation re-anchors
            // the device clock on the measured capture time.
            if (!packet.HasDiscontinuity &&
                (measuredActiveStart is null || clockDeviation <= PacketClockReanchorTolerance100Nanoseconds))
            {
                nextAnchor = anchor;
                return predictedActiveStart;
            }
        }

        // If there is no usable anchor and no QPC time, the packet cannot be placed and is
        // dropped. The old anchor is left unchanged for later packets.
        if (measuredActiveStart is not { } activeStart)
        {
            nextAnchor = anchor;
            return null;
        }

        nextAnchor = new AudioTimingAnchor(packet.DevicePositionFrames, activeStart, sampleRate);
        return activeStart;
    }

    private void TransferQueuedPackets(long timelineOrigin)
    {
        var microphonePackets = DrainQueue(_microphoneQueue);
        var systemPackets = DrainQueue(_systemQueue);
        AppendSegments(microphonePackets, _microphonePending, timelineOrigin);
        AppendSegments(systemPackets, _systemPending, timelineOrigin);
    }

    private List<TimedAudioPacket> DrainQueue(Queue<TimedAudioPacket> queue)
    {
        lock (_queueSync)
        {
            var result = new List<TimedAudioPacket>(queue.Count);
            while (queue.Count > 0)
            {
                result.Add(queue.Dequeue());
            }

            return result;
        }
    }

    private void AppendSegments(
        List<TimedAudioPacket> packets,
        List<AudioSegment> destination,
        long timelineOrigin)
    {
        foreach (var timedPacket in packets)
        {
            var packet = timedPacket.Packet;
            // WASAPI silent buffers are usually unwritten memory. They are not
            // silence samples in the data stream, so expanding them would turn
            // their dropped status flag into fabricated audio data.
            if (packet.IsSilent || packet.FrameCount <= 0)
            {
                continue;
            }

            var samples = ConvertToOutputPcm16(packet);
            if (samples.Length == 0)
            {
                continue;
            }

            // The frame is rounded rather than floored, so jitter below half a frame does not move
            // a segment. The start can be negative when a packet began before the origin.
            // MixPending still uses the part that overlaps later chunks.
            var startFrame = TimeToFramesRounded(timedPacket.ActiveStart100Nanoseconds - timelineOrigin, OutputFormat.SampleRate);
            destination.Add(new AudioSegment(startFrame, packet.FrameCount, samples));
        }

        // WASAPI packets complete in order, but a Bluetooth or loopback format
        // renegotiation can replace queue contents in a way that makes the
        // derived timeline non-monotonic. Sorting here is local, one small
        // backlog of segments, and keeps every future chunk ordered.
        destination.Sort(static (left, right) => left.StartFrame.CompareTo(right.StartFrame));
    }

    private short[] ConvertToOutputPcm16(WasapiAudioPacket packet)
    {
        var sourceFormat = packet.Format;
        var outputChannels = OutputFormat.Channels;
        var result = new short[checked(packet.FrameCount * outputChannels)];
        ReadOnlySpan<byte> data = packet.Data.Span;
        var sourceSampleSize = sourceFormat.BitsPerSample / 8;

        for (var frame = 0; frame < packet.FrameCount; frame++)
        {
            for (var channel = 0; channel < outputChannels; channel++)
            {
                // A mono source is duplicated into every output channel. A stereo source maps
                // channel for channel. The output never has more channels than the widest source.
                var sourceChannel = sourceFormat.Channels == 1 ? 0 : channel;
                var offset = checked((frame * sourceFormat.BlockAlign) + (sourceChannel * sourceSampleSize));
                result[frame * outputChannels + channel] = ReadSample(data, offset, sourceFormat);
            }
        }

        return result;
    }

    private static short ReadSample(ReadOnlySpan<byte> data, int offset, WasapiAudioFormat format)
    {
        if (format.Encoding == "pcm-integer")
        {
            return BinaryPrimitives.ReadInt16LittleEndian(data.Slice(offset, sizeof(short)));
        }

        var sample = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(float))));
        // NaN and infinity become silence rather than undefined casts.
        if (!float.IsFinite(sample))
        {
            return 0;
        }

        sample = Math.Clamp(sample, -1f, 1f);
        // Scaling by short.MaxValue keeps the result symmetric. Exactly -1 maps to short.MinValue
        // so full negative scale is kept; for example, 0.5 becomes 16384.
        return sample >= 1f ? short.MaxValue : sample <= -1f ? short.MinValue : (short)MathF.Round(sample * short.MaxValue);
    }

    private static void MixPending(List<AudioSegment> pending, long chunkStartFrame, int chunkFrameCount, int[] mixed)
    {
        var chunkEndFrame = chunkStartFrame + chunkFrameCount;
        // Segments that end before this chunk can never contribute again, so they are pruned here.
        // This keeps the pending list limited to the live window.
        pending.RemoveAll(segment => segment.EndFrame <= chunkStartFrame);

        foreach (var segment in pending)
        {
            // The list is sorted by StartFrame, so once a segment starts after this chunk, every
            // later one does too.
            if (segment.StartFrame >= chunkEndFrame)
            {
                break;
            }

            var overlapStart = Math.Max(chunkStartFrame, segment.StartFrame);
            var overlapEnd = Math.Min(chunkEndFrame, segment.EndFrame);
            if (overlapEnd <= overlapStart)
            {
                continue;
            }

            var sourceFrame = checked((int)(overlapStart - segment.StartFrame));
            var destinationFrame = checked((int)(overlapStart - chunkStartFrame));
            var frames = checked((int)(overlapEnd - overlapStart));
            // The stride is taken from the mix buffer, not the segment. This works because every
            // segment was already expanded to OutputFormat.Channels.
            var channelsPerFrame = mixed.Length / chunkFrameCount;
            for (var frame = 0; frame < frames; frame++)
            {
                var sourceOffset = checked((sourceFrame + frame) * channelsPerFrame);
                var destinationOffset = checked((destinationFrame + frame) * channelsPerFrame);
                for (var channel = 0; channel < channelsPerFrame; channel++)
                {
                    mixed[destinationOffset + channel] += segment.Samples[sourceOffset + channel];
                }
            }
        }
    }

    private static long GetQpcTime100Nanoseconds()
    {
        // System.Stopwatch exposes the system's performance counter, the
        // same clock WASAPI uses for packet QPC positions.
        return checked((long)Math.Round(Stopwatch.GetTimestamp() * (10_000_000.0 / Stopwatch.Frequency), MidpointRounding.AwayFromZero));
    }

    private static long TimeToFrames(long time100Nanoseconds, int sampleRate)
    {
        return time100Nanoseconds <= 0
            ? 0
            : checked((long)Math.Floor(time100Nanoseconds * (sampleRate / 10_000_000.0)));
    }

    private static long TimeToFramesRounded(long time100Nanoseconds, int sampleRate)
    {
        return checked((long)Math.Round(
            time100Nanoseconds * (sampleRate / 10_000_000.0),
            MidpointRounding.AwayFromZero));
    }

    private static long FramesToTime(long frames, int sampleRate)
    {
        return checked((long)Math.Round(frames * (10_000_000.0 / sampleRate), MidpointRounding.AwayFromZero));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        StopCapture();
        // The flag is set after StopCapture, because StopCapture returns early once the session is
        // marked disposed.
        _disposed = true;
        // Normally already dropped or taken by the encoder's completion path;
        // this covers a session torn down while still recording.
        DropStems();
        if (_microphoneSource is not null)
        {
            // Handlers are detached before disposal, so a late native callback cannot reach a
            // torn-down session.
            _microphoneSource.PacketAvailable -= OnMicrophonePacket;
            _microphoneSource.Dispose();
        }

        if (_systemSource is not null)
        {
            _systemSource.PacketAvailable -= OnSystemPacket;
            _systemSource.Dispose();
        }
    }

    private sealed record TimedAudioPacket(long ActiveStart100Nanoseconds, WasapiAudioPacket Packet);

    /// <summary>
    /// Two sources with the same sample rate can still differ by a small clock
    /// rate, so continuity is only meaningful within one device clock. The QPC
    /// anchor is refreshed when the device clock/format changes or when the
    /// first packet needs to be placed on the recording timeline.
    /// </summary>
    private sealed record AudioTimingAnchor(
        ulong DevicePositionFrames,
        long ActiveStart100Nanoseconds,
        int SampleRate);

    private sealed record AudioSegment(long StartFrame, int FrameCount, short[] Samples)
    {
        public long EndFrame => StartFrame + FrameCount;
    }
}
