using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using GaldaVio.Core;
using Vortice.MediaFoundation;

namespace GaldaVio.Windows;

/// <summary>Writes the video-only camera track. A camera start or encoder failure drops
/// only this track: the full-screen recording, audio and webcam placement metadata
/// continue, and <see cref="FailureDetailCode"/> records the cause.</summary>
internal sealed class RecordingWebcamRecorder : IDisposable
{
    /// <summary>
    /// At most six frames wait for the encoder; beyond that OnFrame drops frames instead of
    /// blocking the camera callback.
    /// </summary>
    private const int QueueDepth = 6;
    /// <summary>
    /// Latency readings outside 0 to 500 ms are treated as bogus and ignored, leaving the frame at
    /// plain active time.
    /// </summary>
    private const long MaximumLatency100Nanoseconds = 5_000_000; // 500 ms

    // 1080p/30 H.264 is used when the options leave the size or frame rate unset.
    private const int DefaultWidth = 1920, DefaultHeight = 1080, DefaultFrameRate = 30;

    private readonly RecordingWebcamOptions _options;
    private readonly string _partialPath;
    private readonly BlockingCollection<Frame> _queue = new(QueueDepth);
    /// <summary>
    /// Pool of frame buffers returned by the worker; a pooled buffer is reused only when its length
    /// matches the incoming frame exactly.
    /// </summary>
    private readonly ConcurrentBag<byte[]> _free = [];
    private readonly Thread _worker;
    private readonly int _frameRate;

    // Samples are stamped with active recording time, not camera time. Positions are
    // measured from the origin shared with the other tracks, making A/V sync a function
    // of record/pause durations instead of webcam hardware-clock offsets.
    private long _origin = -1;
    private RecordingControl? _control;
    private volatile bool _stopping;
    private int _framesWritten;
    private bool _stopped, _completed, _disposed;

    private RecordingWebcamRecorder(RecordingWebcamOptions options, string partialPath)
    {
        _options = options;
        _partialPath = partialPath;
        // Unset frame rate falls back to 30, then is clamped to 10..120, so frameDuration below
        // never divides by zero.
        _frameRate = Math.Clamp(options.FrameRate > 0 ? options.FrameRate : DefaultFrameRate, 10, 120);
        _worker = new Thread(Run) { IsBackground = true, Name = "GaldaVio camera track" };
    }

    public string? FailureDetailCode { get; private set; }

    public static RecordingWebcamRecorder? Start(RecordingWebcamOptions options, string partialPath)
    {
        if (options is null || !options.Enabled) return null;
        // Clears a leftover partial file so an earlier run's track cannot be promoted by Complete.
        TryDelete(partialPath);
        var recorder = new RecordingWebcamRecorder(options.Normalize(), partialPath);
        recorder._worker.Start();
        return recorder;
    }

    /// <summary>Connects the camera to the active recording timeline.</summary>
    public void Arm(RecordingControl control)
    {
        ArgumentNullException.ThrowIfNull(control);
        // Published with a volatile write because OnFrame reads it on the camera callback thread.
        Volatile.Write(ref _control, control);
    }

    /// <summary>The camera's post-countdown time, established by one readiness barrier shared
    /// with the desktop and audio tracks. Samples earlier than that time are discarded.</summary>
    public void SetTimelineOrigin(long activeElapsed100Nanoseconds) =>
        Interlocked.CompareExchange(ref _origin, Math.Max(0L, activeElapsed100Nanoseconds), -1L);

    private void OnFrame(ReadOnlySpan<byte> pixels, RecordingCameraFrameInfo info, long systemTime100Nanoseconds)
    {
        RecordingControl? control = Volatile.Read(in _control);
        // Frames during pause, before Arm, or after Stop are discarded, so paused time never
        // appears in the track.
        if (_stopping || control is null || control.IsPaused) return;

        // Active time minus the measured capture latency, so a sample lands on the frame
        // covering its capture instant, never the next one.
        long activeTime = control.ActiveElapsed.Ticks;
        if (systemTime100Nanoseconds > 0)
        {
            // Converts the Stopwatch timestamp to 100 ns units to compare with the camera's system
            // time. Example: 40 ms latency moves a sample at 10.000 s active time to 9.960 s.
            long latency = (long)(Stopwatch.GetTimestamp() * (1e7 / Stopwatch.Frequency)) -
                systemTime100Nanoseconds;
            if (latency > 0 && latency < MaximumLatency100Nanoseconds)
                activeTime = Math.Max(0, activeTime - latency);
        }

        // The copy is required because the span is only valid during this callback.
        if (!_free.TryTake(out byte[]? buffer) || buffer.Length != pixels.Length)
            buffer = new byte[pixels.Length];
        pixels.CopyTo(buffer);

        try
        {
            // TryAdd throws InvalidOperationException once CompleteAdding has run, so a frame
            // racing Stop is silently dropped.
            if (!_queue.TryAdd(new Frame(buffer, info.Width, info.Height, activeTime)))
                _free.Add(buffer); // full: drop a camera frame, never stall the desktop writer
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void Run()
    {
        using RoApartmentScope apartment = new();

        RecordingCameraSession? session = null;
        MediaFoundationMp4Writer? writer = null;
        try
        {
            int width = _options.Width > 0 ? _options.Width : DefaultWidth;
            int height = _options.Height > 0 ? _options.Height : DefaultHeight;

            RecordingCameraOptions cameraOptions =
                RecordingCameraOptions.Disabled with { Enabled = true, DeviceId = _options.DeviceId };
            try
            {
                session = RecordingCameraSession.CreateAndStart(
                    cameraOptions,
                    width,
                    height,
                    _frameRate,
                    OnFrame);
            }
            catch (RecordingCameraStartupException ex)
            {
                FailureDetailCode = ex.DetailCode;
                // Empties the queue so any frames already queued return to the pool and the loop
                // never runs.
                Drain();
                return;
            }

            long lastPosition = -1;
            // Example: at 30 fps this is 333,333 units of 100 ns per frame.
            long frameDuration = TimeSpan.TicksPerSecond / _frameRate;
            byte[]? scaled = null;
            (int Width, int Height) size = (0, 0);

            foreach (Frame frame in _queue.GetConsumingEnumerable())
            {
                try
                {
                    // Both writers anchor at the same active time a readiness barrier
                    // fixed after their slowest arm; earlier camera samples are dropped.
                    long origin = Volatile.Read(in _origin);
                    // Frames arriving before the shared origin is set cannot be placed on the
                    // timeline and are dropped.
                    if (origin < 0) continue;

                    long position = frame.ActiveTime100Nanoseconds - origin;

                    // Up to four camera cadences of jitter before the anchor is the first
                    // frame's nominal position; anything earlier is genuinely stale.
                    if (position < 0 && lastPosition < 0 && position > -frameDuration * 4)
                        position = 0;

                    // Positions must strictly increase for the MP4 writer; duplicates and
                    // reordered frames are skipped.
                    if (position < 0 || position <= lastPosition) continue;

                    // Clearing the low bit rounds each dimension down to even, as 4:2:0 encoding
                    // requires. Example: 1281x721 becomes 1280x720.
                    int evenWidth = frame.Width & ~1;
                    int evenHeight = frame.Height & ~1;
                    if (evenWidth < 64 || evenHeight < 64) continue;

                    if (writer == null)
                    {
                        // The writer is created lazily from the first usable frame, so its size
                        // follows the camera's actual resolution rather than the requested one.
                        writer = MediaFoundationRecordingEncoderBackend.CreateMediaFoundationSession(
                            _partialPath,
                            evenWidth,
                            evenHeight,
                            EncoderSettings(evenWidth, evenHeight),
                            null);
                        size = (evenWidth, evenHeight);
                    }
                    if ((evenWidth, evenHeight) != size) continue; // resolution change unsupported

                    byte[] pixels = frame.Pixels;
                    if (evenWidth != frame.Width || evenHeight != frame.Height)
                    {
                        // Crops by copying the first evenWidth pixels of each row at 4 bytes per
                        // pixel; the buffer is reused because size never changes once the writer
                        // exists.
                        scaled ??= new byte[evenWidth * evenHeight * 4];
                        for (int row = 0; row < evenHeight; row++)
                        {
                            Span<byte> source = frame.Pixels.AsSpan(row * frame.Width * 4, evenWidth * 4);
                            source.CopyTo(scaled.AsSpan(row * evenWidth * 4));
                        }
                        pixels = scaled;
                    }

                    writer.WriteFrame(pixels, position, frameDuration);
                    lastPosition = position;
                    _framesWritten++;
                }
                finally
                {
                    // Every dequeued buffer returns to the pool, including frames skipped by
                    // continue or a write that throws.
                    _free.Add(frame.Pixels);
                }
            }

            if (session.TryGetFailure(out RecordingCameraFailure failure))
                FailureDetailCode = failure.DetailCode;

            // An empty MP4 is never finalized; with zero frames Complete returns null anyway.
            if (writer != null && _framesWritten > 0)
                writer.FinalizeFile();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            FailureDetailCode ??=
                $"recording-camera-track-failed:{ex.GetType().Name}:{ex.HResult:X8}";
            // A failed track reports zero frames so Complete never promotes a half-written file.
            _framesWritten = 0;
            Drain();
        }
        finally
        {
            writer?.Dispose();
            session?.Dispose();
        }
    }

    private RecordingEncoderSettings EncoderSettings(int width, int height)
    {
        // 16 Mbit/s at 1080p30, scaled by the pixel rate.
        long bitrate = (long)(16_000_000UL * (ulong)width * (ulong)height *
            (ulong)_frameRate / (1920 * 1080 * DefaultFrameRate));

        return new RecordingEncoderSettings(
            RecordingVideoCodec.H264,
            RecordingVideoBitDepth.EightBit,
            RecordingChromaSubsampling.Yuv420,
            _frameRate,
            (int)Math.Clamp(bitrate, 4_000_000, 40_000_000),
            RecordingQualityPreset.High,
            RecordingHardwareAccelerationPreference.PreferHardwareWithSoftwareFallback);
    }

    private void Drain()
    {
        try
        {
            // Blocks until CompleteAdding, taking frames off the queue so OnFrame's TryAdd keeps
            // succeeding without growing memory.
            foreach (Frame frame in _queue.GetConsumingEnumerable())
                _free.Add(frame.Pixels);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        _stopping = true;
        // Ends GetConsumingEnumerable in the worker after it empties the queue.
        _queue.CompleteAdding();

        // A worker that has not finished within 15 s fails the track; its file is never promoted.
        if (_worker.IsAlive && !_worker.Join(TimeSpan.FromSeconds(15)))
        {
            FailureDetailCode ??= "recording-camera-track-stop-timeout";
            _framesWritten = 0;
        }
    }

    /// <summary>Stops the worker and promotes the track when it has complete frames.
    /// Returns null when no durable camera track exists; the recording then continues as
    /// a full-resolution desktop recording without camera metadata.</summary>
    public string? Complete(string recordingPath)
    {
        Stop();
        // Also null when the worker failed, timed out, or the partial file was never created.
        if (_framesWritten == 0 || !File.Exists(_partialPath)) return null;

        string finalPath = RecordingWebcamTrack.PathFor(recordingPath);
        try
        {
            // Overwrites any camera track already at the destination path.
            File.Move(_partialPath, finalPath, overwrite: true);
            _completed = true;
            return finalPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();

        // An unpromoted partial file is removed so it never lingers next to the recording.
        if (!_completed) TryDelete(_partialPath);

        // The queue is disposed only when the worker has exited; a stuck worker may still be
        // enumerating it.
        if (!_worker.IsAlive)
            _queue.Dispose();
    }

    private readonly record struct Frame(byte[] Pixels, int Width, int Height, long ActiveTime100Nanoseconds);
}
