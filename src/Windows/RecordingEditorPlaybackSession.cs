/*
 * Plays audio from a file through a worker thread that owns the Media Foundation reader and the
 * wave-out device. Callers only change shared fields under `_gate` and then signal `_wake`. The
 * worker opens the reader and the device, creates four native buffers, reports the result through
 * `_opened`, and then loops in `Play`. `_wake` is also the device's callback event, so each
 * finished buffer wakes the worker to refill it. The clock is the device's played-byte count
 * converted to ticks and added to the seek origin. Expected order: construct, await
 * `WaitUntilOpenedAsync`, call `TryPlay`/`Pause` freely, then `Dispose`.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using Vortice.MediaFoundation;

namespace GaldaVio.Windows;

/// <summary>
/// Plays the editor's sound: the first audio stream of a file (the source recording, or the
/// edited-audio preview WAV) is decoded to 16-bit PCM through the Media Foundation source reader
/// and handed to the wave-out device from a worker thread. The position it reports is the source
/// time of the sample the device is playing, which the editor uses as its playback clock.
/// Mute, gain and mono downmix apply live; fades, cleanup and parts are already in the preview
/// file. A timeline gap mutes the device at once without stopping the clock.
/// </summary>
internal sealed class RecordingEditorPlaybackSession : IDisposable
{
    /// <summary>
    /// With four buffers of 100 ms each, at most about 400 ms of audio is queued. So live gain or
    /// downmix changes reach the ear after up to that much delay.
    /// </summary>
    private const int BufferCount = 4;
    private const int BufferMilliseconds = 100;
    /// <summary>
    /// Device id -1 as uint, passed to `waveOutOpen` so the wave mapper chooses the output device.
    /// </summary>
    private const uint WaveMapper = unchecked((uint)-1);
    private const int CallbackEvent = 0x00050000;
    /// <summary>
    /// The done flag in a header. `WaveBuffer` also sets it by hand on a new buffer or a failed
    /// submit, so that `Free` reports the buffer as usable.
    /// </summary>
    private const uint HeaderDone = 0x00000001;
    /// <summary>
    /// Asks `waveOutGetPosition` for a byte count. `TryGetPosition` rejects any answer in another
    /// unit.
    /// </summary>
    private const uint TimeBytes = 0x0004;

    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Auto-reset event signalled by callers after a state change, by `Dispose`, and by the device
    /// as buffers finish.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Continuations run asynchronously, so awaiting callers never resume on the worker thread
    /// inside `TrySetResult`.
    /// </summary>
    private readonly TaskCompletionSource<bool> _opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Thread _worker;
    private RecordingAudioEditSettings _audio = RecordingAudioEditSettings.Default;
    /// <summary>
    /// A pending seek: set by `TryPlay`, taken and cleared by the worker exactly once.
    /// </summary>
    private long? _requestedStart;
    private bool _playing;
    private bool _gapMuted;
    private bool _disposed;
    /// <summary>
    /// The source time of the last seek. The device's byte count is measured from this point.
    /// </summary>
    private long _positionOrigin;
    /// <summary>
    /// Stays false from `TryPlay` until the worker has actually seeked, so a stale device count is
    /// never reported as the new position.
    /// </summary>
    private bool _positionValid;
    /// <summary>
    /// Written only under `_gate`. It is zero before the device opens and after it closes, and
    /// every user checks for zero.
    /// </summary>
    private IntPtr _device;
    private int _blockAlign;
    private int _sampleRate;

    public RecordingEditorPlaybackSession(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The recording to play was not found.", path);
        }
        _path = path;
        // Background thread, so a session that is never disposed does not keep the process alive.
        _worker = new Thread(Run)
        {
            IsBackground = true,
            Name = "GaldaVio editor audio",
        };
        _worker.Start();
    }

    /// <summary>
    /// Waits until the file is open (or failed to open), for at most <paramref name="timeout"/>;
    /// returning early is not an error, TryPlay then simply reports false.
    /// </summary>
    public async Task WaitUntilOpenedAsync(TimeSpan timeout, CancellationToken cancellation)
    {
        Task delay = Task.Delay(timeout, cancellation);
        Task finished = await Task.WhenAny(_opened.Task, delay).ConfigureAwait(true);
        // Only when the delay wins is cancellation checked: a cancelled delay throws here, while a
        // plain timeout returns normally.
        if (finished == delay)
        {
            cancellation.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Starts playing at <paramref name="source100Nanoseconds"/> with these audio settings;
    /// false when the file has no playable audio or is not open yet.
    /// </summary>
    public bool TryPlay(long source100Nanoseconds, RecordingAudioEditSettings audio)
    {
        // `Result` is read only after the task has completed, so this never blocks.
        if (!_opened.Task.IsCompletedSuccessfully || !_opened.Task.Result)
        {
            return false;
        }
        lock (_gate)
        {
            if (_disposed) return false;
            _audio = audio.Normalize();
            // Negative start times are clamped to zero.
            _requestedStart = Math.Max(0, source100Nanoseconds);
            _playing = true;
            // Position reads return false until the worker performs this seek.
            _positionValid = false;
        }
        _wake.Set();
        return true;
    }

    public void Pause()
    {
        lock (_gate)
        {
            _playing = false;
            // The pending seek is dropped, so the next `TryPlay` must supply its own start time.
            _requestedStart = null;
            _positionValid = false;
        }
        _wake.Set();
    }

    public void ApplyAudio(RecordingAudioEditSettings audio)
    {
        lock (_gate)
        {
            _audio = audio.Normalize();
            // Mute takes effect on the device at once. Gain and downmix reach only buffers filled
            // after the worker's next snapshot of `_audio`.
            ApplyVolumeLocked();
        }
    }

    public void SetTimelineGapMuted(bool muted)
    {
        lock (_gate)
        {
            // A repeated value does nothing and does not touch the device.
            if (_gapMuted == muted) return;
            _gapMuted = muted;
            ApplyVolumeLocked();
        }
    }

    /// <summary>The source time being heard now; false while nothing is playing.</summary>
    public bool TryGetPosition(out long source100Nanoseconds)
    {
        lock (_gate)
        {
            source100Nanoseconds = 0;
            if (!_playing || !_positionValid || _device == IntPtr.Zero || _blockAlign <= 0 || _sampleRate <= 0)
            {
                return false;
            }
            MmTime time = new() { Type = TimeBytes };
            if (waveOutGetPosition(_device, ref time, Marshal.SizeOf<MmTime>()) != 0 || time.Type != TimeBytes)
            {
                return false;
            }
            // Example: 192,000 bytes at 48 kHz stereo (`BlockAlign` 4) is 48,000 frames. That adds
            // 10,000,000 ticks, which is one second, to the origin.
            long frames = time.Value / _blockAlign;
            // Multiplying before dividing keeps sub-second precision in whole ticks.
            source100Nanoseconds = _positionOrigin + frames * TimeSpan.TicksPerSecond / _sampleRate;
            return true;
        }
    }

    private void ApplyVolumeLocked()
    {
        if (_device == IntPtr.Zero) return;
        // The device volume carries mute at once; gain above zero is applied to the samples.
        uint level = _audio.Muted || _gapMuted ? 0u : 0xFFFFu;
        // The low word is the left-channel level and the high word the right, so both get the same
        // level.
        waveOutSetVolume(_device, level | (level << 16));
    }

    private void Run()
    {
        IMFSourceReader? reader = null;
        bool started = false;
        List<WaveBuffer> buffers = new();
        try
        {
            // Startup runs on this thread, and `started` makes sure shutdown runs only if startup
            // succeeded.
            MediaFactory.MFStartup(false).CheckError();
            started = true;
            reader = RecordingEditorAudioPreviewFile.TryCreateAudioReader(_path, out RecordingAudioOutputFormat? format);
            // A missing reader, missing format or failed device open all complete `_opened` with
            // false, so `TryPlay` refuses.
            if (reader is null || format is not { } output || !OpenDevice(output))
            {
                _opened.TrySetResult(false);
                return;
            }
            // Example: 192,000 bytes/s × 100 / 1000 = 19,200, rounded down to whole frames of 4
            // bytes = 19,200. `Max` guarantees at least one frame.
            int bufferBytes = Math.Max(output.BlockAlign, output.AverageBytesPerSecond * BufferMilliseconds / 1000 / output.BlockAlign * output.BlockAlign);
            for (int index = 0; index < BufferCount; index++)
            {
                buffers.Add(new WaveBuffer(_device, bufferBytes));
            }
            // Success is reported only once the buffers exist, so a play request always has a
            // device to fill.
            _opened.TrySetResult(true);
            Play(reader, output, buffers);
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("recording-audio-playback", exception);
            _opened.TrySetResult(false);
        }
        finally
        {
            // The reset returns every queued buffer before the buffers are unprepared and freed.
            // It runs under `_gate` because `TryGetPosition` and `ApplyVolumeLocked` use `_device`
            // under the same lock.
            lock (_gate)
            {
                if (_device != IntPtr.Zero)
                {
                    waveOutReset(_device);
                }
            }
            foreach (WaveBuffer buffer in buffers)
            {
                buffer.Dispose();
            }
            lock (_gate)
            {
                if (_device != IntPtr.Zero)
                {
                    waveOutClose(_device);
                    // With the handle zeroed, later position and volume calls skip the device.
                    _device = IntPtr.Zero;
                }
            }
            reader?.Dispose();
            if (started)
            {
                MediaFactory.MFShutdown();
            }
        }
    }

    private bool OpenDevice(RecordingAudioOutputFormat format)
    {
        // Format tag 1 is plain PCM. Bits per sample is fixed at 16 to match the reader's output.
        WaveFormatEx wave = new()
        {
            FormatTag = 1,
            Channels = (ushort)format.Channels,
            SamplesPerSecond = (uint)format.SampleRate,
            AverageBytesPerSecond = (uint)format.AverageBytesPerSecond,
            BlockAlign = (ushort)format.BlockAlign,
            BitsPerSample = 16,
            Size = 0,
        };
        // Passing `_wake`'s handle with the event-callback flag makes the device signal that event
        // itself.
        if (waveOutOpen(out IntPtr device, WaveMapper, ref wave, _wake.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CallbackEvent) != 0)
        {
            return false;
        }
        lock (_gate)
        {
            _device = device;
            _blockAlign = format.BlockAlign;
            _sampleRate = format.SampleRate;
            // Mute state set before the device existed is applied now.
            ApplyVolumeLocked();
        }
        return true;
    }

    /// <summary>
    /// The worker's loop: a play request resets the device, seeks the reader and fills the
    /// buffers; each finished buffer is refilled with the next decoded audio until a pause, the
    /// end of the file, or disposal.
    /// </summary>
    private void Play(IMFSourceReader reader, RecordingAudioOutputFormat format, List<WaveBuffer> buffers)
    {
        // Decoded bytes not yet copied to a device buffer. The bytes before `pendingOffset` have
        // already been used.
        byte[] pending = Array.Empty<byte>();
        int pendingOffset = 0;
        bool endOfStream = false;
        bool deviceRunning = false;
        while (true)
        {
            // Wakes on a request, a finished buffer or disposal. The 100 ms timeout keeps the loop
            // polling even without a signal.
            _wake.WaitOne(BufferMilliseconds);
            long? start;
            bool playing;
            RecordingAudioEditSettings audio;
            lock (_gate)
            {
                if (_disposed) return;
                start = _requestedStart;
                // Taking and clearing the request makes each `TryPlay` seek exactly once.
                _requestedStart = null;
                playing = _playing;
                audio = _audio;
            }

            if (start is { } seek)
            {
                // The reset returns all queued buffers and restarts the device's byte count at
                // zero. That is why the origin below can be the seek time itself.
                waveOutReset(_device);
                // Seek position in 100-ns units.
                reader.SetCurrentPosition(seek);
                pendingOffset = 0;
                endOfStream = false;
                // Decoded buffers can start before the requested time; the head is dropped so the
                // first byte played is the sample at the seek point.
                pending = ReadFrom(reader, format, seek, ref endOfStream);
                // Origin and validity are set together under the lock, so a reader never pairs a
                // new origin with an old count.
                lock (_gate)
                {
                    _positionOrigin = seek;
                    _positionValid = true;
                }
            }
            if (!playing)
            {
                // Paused: the queued buffers are dropped once, and the loop idles until a request.
                if (deviceRunning)
                {
                    waveOutReset(_device);
                    deviceRunning = false;
                }
                continue;
            }

            // Set before filling, so a later pause knows it must reset the device.
            deviceRunning = true;
            foreach (WaveBuffer buffer in buffers)
            {
                // Buffers the device still holds are skipped and picked up on a later wake.
                if (!buffer.Free) continue;
                int filled = 0;
                while (filled < buffer.Capacity)
                {
                    if (pendingOffset >= pending.Length)
                    {
                        // At end of stream the buffer is submitted partly filled, or not at all
                        // when empty.
                        if (endOfStream) break;
                        pending = ReadNext(reader, format, ref endOfStream);
                        pendingOffset = 0;
                        continue;
                    }
                    int count = Math.Min(buffer.Capacity - filled, pending.Length - pendingOffset);
                    // Copies whole frames only, so a channel pair is never split across buffers.
                    count -= count % format.BlockAlign;
                    if (count <= 0) break;
                    Span<byte> chunk = pending.AsSpan(pendingOffset, count);
                    // Gain is applied to the bytes in `pending` just before they are copied, using
                    // this iteration's snapshot of settings.
                    ApplyGain(chunk, format, audio);
                    buffer.Write(filled, chunk);
                    filled += count;
                    pendingOffset += count;
                }
                // No data means the stream is exhausted, so the remaining free buffers are not
                // tried.
                if (filled == 0) break;
                buffer.Submit(filled);
            }
        }
    }

    private static byte[] ReadFrom(IMFSourceReader reader, RecordingAudioOutputFormat format, long start, ref bool endOfStream)
    {
        while (!endOfStream)
        {
            byte[] data = ReadNext(reader, format, ref endOfStream, out long timestamp);
            // Empty reads are skipped. The loop stops only at end of stream.
            if (data.Length == 0) continue;
            long frames = data.Length / format.BlockAlign;
            long end = timestamp + frames * TimeSpan.TicksPerSecond / format.SampleRate;
            // A decoded block that ends at or before the seek point is dropped whole.
            if (end <= start) continue;
            // Example: block at 9,900,000 ticks, 9,600 frames at 48 kHz, seek to 10,000,000. Skip
            // = 100,000 × 48,000 / 10^7 = 480 frames, so 1,920 bytes are cut at `BlockAlign` 4.
            long skipFrames = Math.Clamp((start - timestamp) * format.SampleRate / TimeSpan.TicksPerSecond, 0, frames);
            return skipFrames == 0 ? data : data[(int)(skipFrames * format.BlockAlign)..];
        }
        // If nothing follows the seek point, the play loop has nothing to queue.
        return Array.Empty<byte>();
    }

    private static byte[] ReadNext(IMFSourceReader reader, RecordingAudioOutputFormat format, ref bool endOfStream) =>
        ReadNext(reader, format, ref endOfStream, out _);

    private static byte[] ReadNext(IMFSourceReader reader, RecordingAudioOutputFormat format, ref bool endOfStream, out long timestamp)
    {
        using IMFSample? sample = reader.ReadSample(
            SourceReaderIndex.FirstAudioStream,
            SourceReaderControlFlag.None,
            out _,
            out SourceReaderFlag flags,
            out timestamp);
        // A read error is treated like end of stream, so reading stops instead of retrying.
        if (((int)flags & ((int)SourceReaderFlag.EndOfStream | (int)SourceReaderFlag.Error)) != 0)
        {
            endOfStream = true;
        }
        if (sample is null)
        {
            return Array.Empty<byte>();
        }
        using IMFMediaBuffer buffer = sample.ConvertToContiguousBuffer();
        byte[] data = RecordingEditorAudioPreviewFile.CopyBuffer(buffer);
        // A trailing partial frame is dropped to keep every copy frame-aligned.
        return data.Length % format.BlockAlign == 0 ? data : data[..(data.Length - data.Length % format.BlockAlign)];
    }

    /// <summary>
    /// Applies gain (0–400 %, saturated) and, for stereo, the mono downmix in place.
    /// </summary>
    private static void ApplyGain(Span<byte> pcm, RecordingAudioOutputFormat format, RecordingAudioEditSettings audio)
    {
        float gain = audio.GainPercent / 100f;
        bool downmix = audio.DownmixStereoToMono && format.Channels == 2;
        // Unity gain without a downmix leaves the samples untouched.
        if (Math.Abs(gain - 1f) < 0.0001f && !downmix) return;
        for (int offset = 0; offset + format.BlockAlign <= pcm.Length; offset += format.BlockAlign)
        {
            if (downmix)
            {
                int left = BinaryPrimitives.ReadInt16LittleEndian(pcm[offset..]);
                int right = BinaryPrimitives.ReadInt16LittleEndian(pcm[(offset + 2)..]);
                // Example: left 20,000 and right 30,000 average to 25,000. At gain 2 that is
                // 50,000, which saturates to 32,767 in both channels.
                short mixed = Scale((left + right) / 2, gain);
                BinaryPrimitives.WriteInt16LittleEndian(pcm[offset..], mixed);
                BinaryPrimitives.WriteInt16LittleEndian(pcm[(offset + 2)..], mixed);
                continue;
            }
            for (int channel = 0; channel < format.Channels; channel++)
            {
                // Each channel sample is two bytes, following the 16-bit format.
                Span<byte> slot = pcm[(offset + channel * 2)..];
                BinaryPrimitives.WriteInt16LittleEndian(slot, Scale(BinaryPrimitives.ReadInt16LittleEndian(slot), gain));
            }
        }
    }

    private static short Scale(int sample, float gain) =>
        (short)Math.Clamp(Math.Round(sample * gain, MidpointRounding.AwayFromZero), short.MinValue, short.MaxValue);

    public void Dispose()
    {
        lock (_gate)
        {
            // A second call returns at once.
            if (_disposed) return;
            _disposed = true;
            _playing = false;
        }
        _wake.Set();
        // If the worker does not stop within two seconds, `_wake` is left undisposed because the
        // worker may still wait on it.
        if (_worker.IsAlive && !_worker.Join(TimeSpan.FromSeconds(2)))
        {
            UiWorkJournal.Report("recording-audio-playback", new TimeoutException("The audio worker did not stop in time."));
            return;
        }
        _wake.Dispose();
    }

    /// <summary>One wave-out buffer: its header and samples live in native memory for the device.</summary>
    private sealed class WaveBuffer : IDisposable
    {
        private readonly IntPtr _device;
        private readonly IntPtr _header;
        private readonly IntPtr _data;
        private bool _prepared;

        /// <summary>
        /// Created with the done flag set, so `Free` is true before the first submit.
        /// </summary>
        public WaveBuffer(IntPtr device, int capacity)
        {
            _device = device;
            Capacity = capacity;
            // Native memory keeps a fixed address while the device reads from it.
            _data = Marshal.AllocHGlobal(capacity);
            _header = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>());
            Marshal.StructureToPtr(new WaveHeader { Data = _data, BufferLength = (uint)capacity, Flags = HeaderDone }, _header, false);
        }

        public int Capacity { get; }

        /// <summary>Free once the device has played it (or it was never queued).</summary>
        public bool Free => (Marshal.PtrToStructure<WaveHeader>(_header).Flags & HeaderDone) != 0;

        public void Write(int offset, ReadOnlySpan<byte> bytes)
        {
            unsafe
            {
                bytes.CopyTo(new Span<byte>((byte*)_data + offset, bytes.Length));
            }
        }

        public void Submit(int length)
        {
            int size = Marshal.SizeOf<WaveHeader>();
            // A previously prepared header is unprepared before it is rewritten.
            if (_prepared) waveOutUnprepareHeader(_device, _header, size);
            // The fresh header has its flags cleared, so `Free` stays false until the device marks
            // it done.
            Marshal.StructureToPtr(new WaveHeader { Data = _data, BufferLength = (uint)length }, _header, false);
            _prepared = waveOutPrepareHeader(_device, _header, size) == 0;
            if (!_prepared || waveOutWrite(_device, _header, size) != 0)
            {
                // On a failed prepare or write, the done flag is restored so the buffer counts as
                // free again rather than stuck.
                Marshal.StructureToPtr(new WaveHeader { Data = _data, BufferLength = (uint)Capacity, Flags = HeaderDone }, _header, false);
            }
        }

        public void Dispose()
        {
            // Unprepared before freeing. `Run` resets the device first so that the device no
            // longer holds the buffer.
            if (_prepared) waveOutUnprepareHeader(_device, _header, Marshal.SizeOf<WaveHeader>());
            Marshal.FreeHGlobal(_header);
            Marshal.FreeHGlobal(_data);
        }
    }

    /// <summary>
    /// `Pack = 2` gives the 18-byte wave-format layout with no trailing padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormatEx
    {
        public ushort FormatTag;
        public ushort Channels;
        public uint SamplesPerSecond;
        public uint AverageBytesPerSecond;
        public ushort BlockAlign;
        public ushort BitsPerSample;
        public ushort Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public IntPtr Data;
        public uint BufferLength;
        public uint BytesRecorded;
        public IntPtr User;
        public uint Flags;
        public uint Loops;
        public IntPtr Next;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MmTime
    {
        public uint Type;
        public uint Value;
        public uint Padding;
    }

    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out IntPtr device, uint deviceId, ref WaveFormatEx format, IntPtr callback, IntPtr instance, int flags);

    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(IntPtr device, IntPtr header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(IntPtr device, IntPtr header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(IntPtr device, IntPtr header, int size);

    [DllImport("winmm.dll")]
    private static extern int waveOutReset(IntPtr device);

    [DllImport("winmm.dll")]
    private static extern int waveOutClose(IntPtr device);

    [DllImport("winmm.dll")]
    private static extern int waveOutGetPosition(IntPtr device, ref MmTime time, int size);

    [DllImport("winmm.dll")]
    private static extern int waveOutSetVolume(IntPtr device, uint volume);
}
