/*
 * Runs camera capture on its own background thread and keeps the newest BGRA frame in one of two
 * alternating buffers for callers to copy or inspect. CreateAndStart starts the thread, waits for
 * it to signal startup and then for a first frame or a failure, and disposes the session if any
 * step fails or times out. The thread opens either a DirectShow device or a MediaCapture frame
 * reader, then blocks on the stop token until Disable or Dispose cancels it. Frame callbacks,
 * readers and failure handling share _frameSync, which guards the published buffer index, frame
 * info and failure record. _acceptFrames and _status are read without the lock as quick gates, and
 * once _acceptFrames drops to zero nothing raises it again.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;

namespace GaldaVio.Windows;

internal sealed class RecordingCameraSession : IDisposable
{
    /// <summary>
    /// CreateAndStart waits up to this long for startup and then up to
    /// FirstFrameTimeoutMilliseconds more for a frame, so a caller can block about ten seconds in
    /// the worst case.
    /// </summary>
    private const int StartupTimeoutMilliseconds = 5000;
    private const int FirstFrameTimeoutMilliseconds = 5000;
    /// <summary>
    /// These bound the preferred size clamp and the MediaCapture frame check; a 3840x2160 BGRA
    /// frame is 33,177,600 bytes.
    /// </summary>
    private const int MaximumFrameWidth = 3840;
    private const int MaximumFrameHeight = 2160;

    private readonly CancellationTokenSource _stop = new();
    private readonly ManualResetEventSlim _started = new(false);
    private readonly ManualResetEventSlim _firstFrame = new(false);
    private readonly object _frameSync = new();
    /// <summary>
    /// Two frame slots: the writer fills the slot that is not published and flips _publishedBuffer
    /// only after the copy completes. Each slot is reallocated to the exact byte count whenever the
    /// frame size changes.
    /// </summary>
    private readonly byte[][] _buffers = [[], []];
    private readonly GaldaVio.Core.RecordingCameraOptions _options;
    private readonly int _preferredWidth;
    private readonly int _preferredHeight;
    private readonly int _preferredFrameRate;
    private readonly RecordingCameraFrameSink? _sink;
    private readonly Thread _thread;
    private Exception? _startupException;
    private GaldaVio.Core.RecordingCameraFailure? _failure;
    private GaldaVio.Core.RecordingCameraFrameInfo _frameInfo;
    /// <summary>
    /// Scratch space for MediaCapture frames whose rows carry padding; it only grows and is reused
    /// under _frameSync.
    /// </summary>
    private byte[] _unpacked = Array.Empty<byte>();
    /// <summary>
    /// -1 means no frame is available; failure, Disable and Dispose all set it back to -1.
    /// </summary>
    private int _publishedBuffer = -1;
    /// <summary>
    /// RecordingCameraStatus stored as an int so it can be read and written with Volatile outside
    /// the lock.
    /// </summary>
    private int _status;
    /// <summary>
    /// 1 while frames may be published; MarkUnavailable, Disable and Dispose set it to 0, which
    /// makes every frame callback return early.
    /// </summary>
    private int _acceptFrames = 1;
    private bool _disposed;

    private RecordingCameraSession(GaldaVio.Core.RecordingCameraOptions options, int preferredWidth, int preferredHeight, int preferredFrameRate, RecordingCameraFrameSink? sink)
    {
        _options = options.Normalize();
        // A preferred 5000x30 becomes 3840x64 after clamping.
        _preferredWidth = Math.Clamp(preferredWidth, 64, MaximumFrameWidth);
        _preferredHeight = Math.Clamp(preferredHeight, 64, MaximumFrameHeight);
        // Zero, as passed by the short overload, means no frame rate preference, so OpenCapture
        // stays in shared read-only mode and no format is picked.
        _preferredFrameRate = Math.Max(0, preferredFrameRate);
        _sink = sink;
        _thread = new Thread(CaptureThread) { IsBackground = true, Name = "GaldaVio recording camera" };
        // The apartment state has to be set before Start, which only CreateAndStart calls.
        _thread.SetApartmentState(ApartmentState.MTA);
    }

    public GaldaVio.Core.RecordingCameraStatus Status => (GaldaVio.Core.RecordingCameraStatus)Volatile.Read(ref _status);

    public static RecordingCameraSession CreateAndStart(GaldaVio.Core.RecordingCameraOptions options, int preferredWidth, int preferredHeight)
        => CreateAndStart(options, preferredWidth, preferredHeight, preferredFrameRate: 0, sink: null);

    public static RecordingCameraSession CreateAndStart(GaldaVio.Core.RecordingCameraOptions options, int preferredWidth, int preferredHeight, int preferredFrameRate, RecordingCameraFrameSink? sink)
    {
        ArgumentNullException.ThrowIfNull(options);
        options = options.Normalize();
        // A disabled configuration throws here, before any session or thread exists.
        if (!options.Enabled) throw new ArgumentException("Recording camera capture is disabled.", nameof(options));

        var session = new RecordingCameraSession(options, preferredWidth, preferredHeight, preferredFrameRate, sink);
        try
        {
            session._thread.Start();
            // The thread sets _started once the reader is running, or in its finally block when
            // opening failed, so a set event with _startupException non-null means opening failed.
            if (!session._started.Wait(TimeSpan.FromMilliseconds(StartupTimeoutMilliseconds)))
                throw new RecordingCameraStartupException(
                    "The camera did not initialize within the bounded startup interval.",
                    "recording-camera-startup-timeout",
                    0,
                    null);
            if (session._startupException is not null) throw session.CreateStartupException(session._startupException);
            // MarkUnavailable also sets _firstFrame, so this wait returning does not prove a frame
            // arrived; the Status check below tells the two cases apart.
            if (!session._firstFrame.Wait(TimeSpan.FromMilliseconds(FirstFrameTimeoutMilliseconds)))
                throw new RecordingCameraStartupException(
                    "The selected camera did not deliver a frame before recording started.",
                    "recording-camera-first-frame-timeout",
                    0,
                    null);
            if (session.Status != GaldaVio.Core.RecordingCameraStatus.Running)
            {
                throw new RecordingCameraStartupException(
                    session._failure?.Message ?? "The selected camera became unavailable while recording was starting.",
                    session._failure?.DetailCode ?? "recording-camera-startup-unavailable",
                    session._failure?.HResult ?? 0,
                    null);
            }
            return session;
        }
        catch
        {
            // Every failure path, timeouts included, disposes the session, which cancels the stop
            // token and joins the thread for up to three seconds before the exception is rethrown.
            session.Dispose();
            throw;
        }
    }

    public bool TryCopyLatestFrame(Span<byte> destination, out GaldaVio.Core.RecordingCameraFrameInfo info)
    {
        lock (_frameSync)
        {
            var publishedBuffer = _publishedBuffer;
            info = _frameInfo;
            // No copy happens unless a frame is published and the camera is Running.
            if (publishedBuffer < 0 || info.Width <= 0 || info.Height <= 0 || Status != GaldaVio.Core.RecordingCameraStatus.Running)
                return false;

            // The destination must hold Stride*Height bytes; a 1280x720 frame with stride 5120
            // needs 3,686,400.
            var requiredBytes = checked(info.Stride * info.Height);
            if (destination.Length < requiredBytes)
                throw new ArgumentException("The destination is too small for the latest camera frame.", nameof(destination));
            _buffers[publishedBuffer].AsSpan(0, requiredBytes).CopyTo(destination);
            return true;
        }
    }

    public bool TryGetLatestFrameInfo(out GaldaVio.Core.RecordingCameraFrameInfo info)
    {
        lock (_frameSync)
        {
            info = _frameInfo;
            return _publishedBuffer >= 0
                && info.Width > 0
                && info.Height > 0
                && Status == GaldaVio.Core.RecordingCameraStatus.Running;
        }
    }

    public bool TryGetFailure(out GaldaVio.Core.RecordingCameraFailure failure)
    {
        lock (_frameSync)
        {
            if (_failure is { } value) { failure = value; return true; }
            failure = default;
            return false;
        }
    }

    public void Disable()
    {
        // Frames are gated off before the clear, and callbacks recheck the gate under the lock, so
        // no frame can be republished after the clear.
        Interlocked.Exchange(ref _acceptFrames, 0);
        ClearLatestFrame();
        // An Unavailable status is kept so the recorded failure stays visible instead of being
        // replaced by Disabled.
        if (Status != GaldaVio.Core.RecordingCameraStatus.Unavailable) Volatile.Write(ref _status, (int)GaldaVio.Core.RecordingCameraStatus.Disabled);
        // If Dispose already released the token source, Cancel throws ObjectDisposedException,
        // which is ignored here.
        try { _stop.Cancel(); } catch (ObjectDisposedException) { }
    }

    private void CaptureThread()
    {
        using var apartment = new RoApartmentScope();
        // DirectShow device ids take a separate capture path that also ends when the stop token is
        // cancelled.
        if (RecordingDirectShowCameras.IsDirectShowId(_options.DeviceId))
        {
            CaptureDirectShow(_options.DeviceId!);
            return;
        }

        global::Windows.Media.Capture.MediaCapture? capture = null;
        global::Windows.Media.Capture.Frames.MediaFrameReader? reader = null;
        var eventsAttached = false;
        try
        {
            capture = OpenCapture(out var exclusive);
            capture.Failed += CaptureFailed;
            // The flag lets the finally block detach Failed only when it was attached.
            eventsAttached = true;
            var source = RecordingCameraDeviceCatalog.SelectColorSource(capture)
                ?? throw new NotSupportedException("The selected camera did not expose a color video source.");
            // A format is chosen only when exclusive control was obtained; in shared read-only
            // mode the source keeps its current format.
            if (exclusive)
            {
                if (PickFormat(source) is { } format) source.SetFormatAsync(format).AsTask().GetAwaiter().GetResult();
            }
            // The reader is asked for BGRA8 at the clamped preferred size.
            reader = capture.CreateFrameReaderAsync(
                source,
                global::Windows.Media.MediaProperties.MediaEncodingSubtypes.Bgra8,
                new global::Windows.Graphics.Imaging.BitmapSize
                {
                    Width = checked((uint)_preferredWidth),
                    Height = checked((uint)_preferredHeight),
                }).AsTask().GetAwaiter().GetResult();
            reader.AcquisitionMode = global::Windows.Media.Capture.Frames.MediaFrameReaderAcquisitionMode.Realtime;
            reader.FrameArrived += FrameArrived;
            var status = reader.StartAsync().AsTask().GetAwaiter().GetResult();
            if (status != global::Windows.Media.Capture.Frames.MediaFrameReaderStartStatus.Success)
                throw new InvalidOperationException($"Camera frame reader start failed with status {status}.");
            _started.Set();
            // The capture thread parks here until Disable or Dispose cancels _stop; frames arrive
            // through FrameArrived meanwhile.
            _stop.Token.WaitHandle.WaitOne();
        }
        catch (Exception ex)
        {
            // ??= keeps the first error. If startup was already signalled, the error happened
            // during capture, so it is recorded as Unavailable instead of reaching CreateAndStart.
            _startupException ??= ex;
            if (_started.IsSet) MarkUnavailable("The selected camera became unavailable. The screen recording can continue without the camera layer.", "recording-camera-capture-failed", ex.HResult);
        }
        finally
        {
            // Setting _started here releases CreateAndStart when an exception skipped the earlier
            // Set.
            _started.Set();
            if (reader is not null)
            {
                reader.FrameArrived -= FrameArrived;
                // Errors from stopping the reader are swallowed so that disposal of the reader and
                // capture still runs.
                try { reader.StopAsync().AsTask().GetAwaiter().GetResult(); } catch { }
                reader.Dispose();
            }
            if (eventsAttached) capture!.Failed -= CaptureFailed;
            capture?.Dispose();
        }
    }

    private void CaptureDirectShow(string deviceId)
    {
        RecordingDirectShowCapture? capture = null;
        try
        {
            // The DirectShow capture hands each frame to PublishDirectShowFrame until it is
            // disposed in the finally block.
            capture = RecordingDirectShowCapture.Start(deviceId, PublishDirectShowFrame);
            _started.Set();
            _stop.Token.WaitHandle.WaitOne();
        }
        catch (Exception ex)
        {
            _startupException ??= ex;
            if (_started.IsSet) MarkUnavailable("The selected camera became unavailable. The screen recording can continue without the camera layer.", "recording-camera-capture-failed", ex.HResult);
        }
        finally
        {
            _started.Set();
            capture?.Dispose();
        }
    }

    private void PublishDirectShowFrame(ReadOnlySpan<byte> bgra, int width, int height, long systemTime100Nanoseconds)
    {
        // Cheap check outside the lock; it is repeated inside because Disable or MarkUnavailable
        // can clear the gate in between.
        if (Volatile.Read(ref _acceptFrames) == 0) return;
        var stride = checked(width * 4);
        var requiredBytes = checked(stride * height);
        lock (_frameSync)
        {
            if (Volatile.Read(ref _acceptFrames) == 0) return;
            // Writes the slot that is not published: slot 0 when -1 or 1 is published, slot 1 when
            // 0 is.
            var writeIndex = _publishedBuffer == 0 ? 1 : 0;
            if (_buffers[writeIndex].Length != requiredBytes) _buffers[writeIndex] = new byte[requiredBytes];
            bgra[..requiredBytes].CopyTo(_buffers[writeIndex]);
            _frameInfo = new GaldaVio.Core.RecordingCameraFrameInfo(
                width,
                height,
                stride,
                _frameInfo.Generation + 1);
            _publishedBuffer = writeIndex;
            Volatile.Write(ref _status, (int)GaldaVio.Core.RecordingCameraStatus.Running);
            // The sink runs while _frameSync is held, so readers wait until it returns. The slot
            // it receives is rewritten by the frame after next.
            _sink?.Invoke(_buffers[writeIndex].AsSpan(0, requiredBytes), _frameInfo, systemTime100Nanoseconds);
        }
        // Set outside the lock to release CreateAndStart's first-frame wait.
        _firstFrame.Set();
    }

    private global::Windows.Media.Capture.MediaCapture OpenCapture(out bool exclusive)
    {
        // Exclusive control is tried only when a frame rate was requested; COM or access errors
        // fall back to shared read-only mode.
        exclusive = _preferredFrameRate > 0;
        if (exclusive)
        {
            var exclusiveCapture = new global::Windows.Media.Capture.MediaCapture();
            try
            {
                exclusiveCapture.InitializeAsync(CaptureSettings(
                        global::Windows.Media.Capture.MediaCaptureSharingMode.ExclusiveControl))
                    .AsTask()
                    .GetAwaiter()
                    .GetResult();
                return exclusiveCapture;
            }
            catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
            {
                exclusiveCapture.Dispose();
                exclusive = false;
            }
        }
        var sharedCapture = new global::Windows.Media.Capture.MediaCapture();
        try
        {
            sharedCapture.InitializeAsync(CaptureSettings(
                    global::Windows.Media.Capture.MediaCaptureSharingMode.SharedReadOnly))
                .AsTask()
                .GetAwaiter()
                .GetResult();
            return sharedCapture;
        }
        catch
        {
            sharedCapture.Dispose();
            throw;
        }
    }

    private global::Windows.Media.Capture.MediaCaptureInitializationSettings CaptureSettings(
        global::Windows.Media.Capture.MediaCaptureSharingMode sharing)
    {
        var settings = new global::Windows.Media.Capture.MediaCaptureInitializationSettings
        {
            StreamingCaptureMode = global::Windows.Media.Capture.StreamingCaptureMode.Video,
            MemoryPreference = global::Windows.Media.Capture.MediaCaptureMemoryPreference.Cpu,
            SharingMode = sharing,
        };
        // A null DeviceId leaves the platform's default video device selected.
        if (_options.DeviceId is not null) settings.VideoDeviceId = _options.DeviceId;
        return settings;
    }

    /// <summary>
    /// Ranks formats by pixel count distance, then frame rate distance, then non-MJPG first. For a
    /// 1280x720 at 30 request, 1280x720 at 15 beats 1920x1080 at 30, whose distance is 1,152,000
    /// pixels. Returns null when no format has positive size and rate, leaving the format
    /// unchanged.
    /// </summary>
    private global::Windows.Media.Capture.Frames.MediaFrameFormat? PickFormat(
        global::Windows.Media.Capture.Frames.MediaFrameSource source)
        => source.SupportedFormats
            .Select(format => (Format: format, Descriptor: RecordingCameraDeviceCatalog.ToFormat(format)))
            .Where(entry => entry.Descriptor.Width > 0 && entry.Descriptor.Height > 0 && entry.Descriptor.FrameRate > 0)
            .OrderBy(entry => Math.Abs((long)entry.Descriptor.Width * entry.Descriptor.Height - (long)_preferredWidth * _preferredHeight))
            .ThenBy(entry => Math.Abs(entry.Descriptor.FrameRate - _preferredFrameRate))
            .ThenBy(entry => string.Equals(entry.Format.Subtype, "MJPG", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .Select(entry => entry.Format)
            .FirstOrDefault();

    private void FrameArrived(
        global::Windows.Media.Capture.Frames.MediaFrameReader sender,
        global::Windows.Media.Capture.Frames.MediaFrameArrivedEventArgs args)
    {
        if (Volatile.Read(ref _acceptFrames) == 0) return;
        try
        {
            // TryAcquireLatestFrame may return null, and frames that are not BGRA8 are skipped
            // without any failure.
            using var frame = sender.TryAcquireLatestFrame();
            var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null || bitmap.BitmapPixelFormat != global::Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8) return;

            // TimeSpan ticks are 100 ns units; 0 is passed when the frame has no system-relative
            // time.
            CopySoftwareBitmap(bitmap, frame!.SystemRelativeTime?.Ticks ?? 0L);
        }
        catch (Exception ex)
        {
            // Any exception while copying a frame ends capture for the session by marking it
            // unavailable.
            MarkUnavailable("The selected camera became unavailable. The screen recording can continue without the camera layer.", "recording-camera-frame-failed", ex.HResult);
        }
    }

    private void CopySoftwareBitmap(global::Windows.Graphics.Imaging.SoftwareBitmap bitmap, long systemTime100Nanoseconds)
    {
        global::Windows.Graphics.Imaging.BitmapPlaneDescription planeDescription;
        // The buffer is locked only to read plane 0's start and stride, then released before
        // copying.
        using (var source = bitmap.LockBuffer(global::Windows.Graphics.Imaging.BitmapBufferAccessMode.Read))
        {
            planeDescription = source.GetPlaneDescription(0);
        }

        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        if (width <= 0 || height <= 0 || width > MaximumFrameWidth || height > MaximumFrameHeight)
            throw new InvalidOperationException("The camera returned a frame outside the bounded supported dimensions.");
        var targetRowBytes = checked(width * 4);
        var requiredBytes = checked(targetRowBytes * height);
        // Rows must be at least width*4 bytes apart; a shorter stride would overlap rows.
        if (planeDescription.Stride < targetRowBytes || planeDescription.StartIndex < 0 || requiredBytes <= 0)
            throw new InvalidOperationException("The camera returned an invalid BGRA frame layout.");
        // Size of the source copy: start offset, plus all rows but the last at full stride, plus
        // one unpadded row. For 1280x720 with stride 5184 and start 0 that is 719*5184 + 5120 =
        // 3,732,416 bytes.
        var requiredUnpackedBytes = checked((int)(planeDescription.StartIndex + ((long)(height - 1) * planeDescription.Stride) + targetRowBytes));
        // With no offset and no row padding, the bitmap copies straight into the frame slot
        // without the scratch buffer.
        var tightlyPacked = planeDescription.StartIndex == 0 && planeDescription.Stride == targetRowBytes;

        lock (_frameSync)
        {
            if (Volatile.Read(ref _acceptFrames) == 0) return;
            var writeIndex = _publishedBuffer == 0 ? 1 : 0;
            if (_buffers[writeIndex].Length != requiredBytes) _buffers[writeIndex] = new byte[requiredBytes];

            if (tightlyPacked)
            {
                bitmap.CopyToBuffer(_buffers[writeIndex].AsBuffer());
            }
            else
            {
                if (_unpacked.Length < requiredUnpackedBytes) _unpacked = new byte[requiredUnpackedBytes];
                bitmap.CopyToBuffer(_unpacked.AsBuffer());
                // Each row is copied without its padding, so the published frame always has stride
                // width*4.
                for (var row = 0; row < height; row++)
                    _unpacked.AsSpan(planeDescription.StartIndex + (row * planeDescription.Stride), targetRowBytes)
                        .CopyTo(_buffers[writeIndex].AsSpan(row * targetRowBytes, targetRowBytes));
            }

            var generation = _frameInfo.Generation + 1;
            _frameInfo = new GaldaVio.Core.RecordingCameraFrameInfo(width, height, targetRowBytes, generation);
            _publishedBuffer = writeIndex;
            // Running is written under the lock, after the frame info and buffer index are
            // updated.
            Volatile.Write(ref _status, (int)GaldaVio.Core.RecordingCameraStatus.Running);
            _sink?.Invoke(_buffers[writeIndex].AsSpan(0, requiredBytes), _frameInfo, systemTime100Nanoseconds);
        }
        _firstFrame.Set();
    }

    private void CaptureFailed(
        global::Windows.Media.Capture.MediaCapture sender,
        global::Windows.Media.Capture.MediaCaptureFailedEventArgs errorEventArgs)
    {
        // The failure event's code is recorded as the HResult.
        MarkUnavailable(
            "The selected camera became unavailable. The screen recording can continue without the camera layer.",
            "recording-camera-device-failed",
            (int)errorEventArgs.Code);
    }

    private void MarkUnavailable(string message, string detailCode, int hResult)
    {
        // The exchange lets only the first failure be recorded; later calls, and calls after
        // Disable or Dispose, change nothing, so a disabled session stays Disabled.
        if (Interlocked.Exchange(ref _acceptFrames, 0) == 0) return;
        lock (_frameSync)
        {
            _failure = new GaldaVio.Core.RecordingCameraFailure(message, detailCode, hResult);
            _publishedBuffer = -1;
            _frameInfo = default;
        }
        Volatile.Write(ref _status, (int)GaldaVio.Core.RecordingCameraStatus.Unavailable);
        // Releases a CreateAndStart still waiting for the first frame, which then sees Unavailable
        // and throws.
        _firstFrame.Set();
    }

    private void ClearLatestFrame()
    {
        lock (_frameSync)
        {
            _publishedBuffer = -1;
            _frameInfo = default;
        }
    }

    private RecordingCameraStartupException CreateStartupException(Exception exception)
    {
        // Only this one HRESULT is reported as permission denied; any other error is classed by
        // whether a specific device was requested.
        var hResult = exception.HResult;
        var selectedDevice = _options.DeviceId is not null;
        var detailCode = hResult == unchecked((int)0x80070005)
            ? "recording-camera-permission-denied"
            : selectedDevice ? "recording-camera-selected-device-unavailable" : "recording-camera-default-device-unavailable";
        var message = hResult == unchecked((int)0x80070005)
            ? "Windows denied access to the selected camera."
            : selectedDevice
                ? "The selected camera could not be opened. GaldaVio Pro will not silently switch to another camera."
                : "No available default camera could be opened.";
        return new RecordingCameraStartupException(message, detailCode, hResult, exception);
    }

    public void Dispose()
    {
        // Repeated calls return at once.
        if (_disposed) return;
        _disposed = true;
        Interlocked.Exchange(ref _acceptFrames, 0);
        ClearLatestFrame();
        _stop.Cancel();
        // Joining is skipped from the capture thread itself, since waiting on itself would never
        // finish, and is bounded to three seconds.
        if (_thread.IsAlive && !ReferenceEquals(Thread.CurrentThread, _thread)) _thread.Join(TimeSpan.FromSeconds(3));
        // The events and token source are released only after the capture thread has been given
        // time to exit.
        _firstFrame.Dispose();
        _started.Dispose();
        _stop.Dispose();
    }
}
