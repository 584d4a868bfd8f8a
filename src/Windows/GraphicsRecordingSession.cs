/*
 * Records a window, a display, an area on one display, or an area spanning several displays into
 * an MP4 file, using Windows Graphics Capture on a Direct3D 11 device. RecordAsync validates and
 * normalizes the request, then runs RecordOnWorker on a pool thread. RecordOnWorker builds the
 * capture, overlay, timeline, audio, webcam and encoder objects in a fixed order and waits for an
 * optional countdown gate. It then runs a paced loop that turns active recording time into sample
 * times, finalizes the encoder and moves the partial file onto the output path. Areas spanning
 * several displays take a parallel path that composites one capture stream per display and
 * revalidates the display layout while recording. One spare Direct3D device is kept in
 * lock-guarded static state and refilled in the background after each recording.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Imaging;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace GaldaVio.Windows;

internal static partial class GraphicsRecordingSession
{
    /// <summary>
    /// Number of buffers each capture frame pool holds. A frame keeps its buffer until it is
    /// disposed, which is why both loops keep only the newest frame and dispose older ones as soon
    /// as a newer one is pulled.
    /// </summary>
    private const int BufferCount = 4;
    /// <summary>
    /// How long a loop waits for its first captured frame before failing with a timeout result. It
    /// is converted to Stopwatch ticks when each loop starts.
    /// </summary>
    private const int FirstFrameWaitMilliseconds = 2000;
    /// <summary>
    /// Wait passed to the pacer while paused or while no frame is available, in the same 100 ns
    /// units as active time: 40000 units is 4 ms.
    /// </summary>
    private const long PollTicks = 40000L;
    /// <summary>
    /// Upper bound on one wait for the next frame deadline: 500000 units, or 50 ms. The loop
    /// therefore rechecks stop, pause, cancellation and audio failure at least this often, even at
    /// very low frame rates.
    /// </summary>
    private const long MaximumDeadlineWaitTicks = 500000L;
    /// <summary>
    /// Interval between the display topology and color revalidations that run while an area
    /// spanning several displays is being recorded.
    /// </summary>
    private const int CrossDisplayTopologyValidationMilliseconds = 500;
    /// <summary>
    /// Detail code that RecordAsync recognizes as the signal to run the recording once more,
    /// without a countdown.
    /// </summary>
    private const string WindowChangedBeforeStartCode = "recording-window-changed-before-start";

    /// <summary>
    /// Lock for s_spareDevice. Taking the spare and installing it both happen under this lock, so a
    /// spare device is handed to at most one caller.
    /// </summary>
    private static readonly object SpareDeviceGate = new();
    /// <summary>
    /// Interface identifier passed to the interop factory in CreateCaptureItem, so the returned
    /// pointer is the WinRT capture item interface that FromAbi wraps.
    /// </summary>
    private static readonly Guid GraphicsCaptureItemGuid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    /// <summary>
    /// Interface identifier that GetTexture requests from a capture surface to obtain its Direct3D
    /// 11 texture.
    /// </summary>
    private static readonly Guid ID3D11Texture2DGuid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
    /// <summary>
    /// Device prepared ahead of time, or null. TakeDevice empties the slot and the background task
    /// in FillSpareDevice fills it.
    /// </summary>
    private static DeviceResources? s_spareDevice;
    /// <summary>
    /// Set to 1 while a background fill is scheduled or running and to 0 otherwise, so at most one
    /// filler task exists at a time.
    /// </summary>
    private static int s_spareDeviceFilling;

    /// <summary>
    /// Native export that wraps a DXGI device as a WinRT Direct3D device, the form the capture
    /// frame pools require. It returns an HRESULT and a pointer that the caller must release.
    /// </summary>
    [DllImport("d3d11.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(
        IntPtr dxgiDevice,
        out IntPtr graphicsDevice);

    /// <summary>
    /// Schedules a spare device to be built after a five second delay, and also opens and closes an
    /// encoder on that device before storing it.
    /// </summary>
    public static void PrewarmWhenIdle() => FillSpareDevice(TimeSpan.FromSeconds(5), warmEncoder: true);

    /// <summary>
    /// Hands out the spare device when one exists and has not been removed; otherwise it creates a
    /// new device. The slot is cleared under the lock, so a spare can be given to only one caller.
    /// </summary>
    private static DeviceResources TakeDevice()
    {
        DeviceResources? spare;
        lock (SpareDeviceGate) { spare = s_spareDevice; s_spareDevice = null; }
        // A spare whose DeviceRemovedReason is not Success stopped working while idle, so it is
        // disposed rather than returned.
        if (spare is not null) { if (spare.Device.DeviceRemovedReason.Success) return spare; spare.Dispose(); }
        return CreateDevice();
    }

    /// <summary>
    /// Schedules a background task that waits for delay, creates a device and stores it as the
    /// spare if the slot is still empty. The exchange on s_spareDeviceFilling makes any second call
    /// return at once while a fill is pending.
    /// </summary>
    private static void FillSpareDevice(TimeSpan delay, bool warmEncoder = false)
    {
        if (Interlocked.Exchange(ref s_spareDeviceFilling, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            // Any failure during the delay, device creation or warm-up is reported to the UI work
            // journal and swallowed. The next recording then creates its own device in TakeDevice,
            // and the finally always clears the fill flag so a later call can schedule another
            // fill.
            try
            {
                await Task.Delay(delay).ConfigureAwait(false);
                // If a spare already exists once the delay ends, no device is created at all.
                lock (SpareDeviceGate) { if (s_spareDevice is not null) return; }
                DeviceResources? candidate = CreateDevice();
                // The slot is checked again under the lock before the device is stored. Setting
                // candidate to null hands ownership to s_spareDevice, so the finally disposes only
                // a device that was not kept, including one whose warm-up threw.
                try { if (warmEncoder) WarmEncoder(candidate); lock (SpareDeviceGate) { if (s_spareDevice is null) { s_spareDevice = candidate; candidate = null; } } }
                finally { candidate?.Dispose(); }
            }
            catch (Exception exception) { UiWorkJournal.Report("recording-prewarm", exception); }
            finally { Volatile.Write(ref s_spareDeviceFilling, 0); }
        });
    }

    /// <summary>
    /// Opens an encoder session for the primary display on the given device and disposes it at
    /// once. The session writes to a uniquely named temporary MP4 that is deleted afterwards.
    /// cpuNeeded is false, so CreateWriter first tries the texture-taking writer paths.
    /// </summary>
    private static void WarmEncoder(DeviceResources device)
    {
        using var apartment = new RoApartmentScope();
        var display = DisplayEnumerator.GetPrimaryDisplay();
        DesktopPhysicalRect bounds = display.PhysicalBounds;
        var source = new RecordingSource(
            RecordingSourceKind.Display, display, display.MonitorHandle, bounds, null, null);
        // Fixed preview settings at 60 frames per second, normalized the same way as real options,
        // so the geometry and encoder settings are derived exactly as they would be for a
        // recording.
        var preview = new RecordingOptions(
            60, 80_000_000, true,
            false,
            TimeSpan.FromSeconds(60)).Normalize();
        if (!TryCreateGeometry(source, new SizeInt32 { Width = bounds.Width, Height = bounds.Height },
                preview, out RecordingGeometry geometry, out _))
        {
            // When the display size cannot produce valid geometry, the warm-up is skipped without
            // reporting anything.
            return;
        }
        // A new GUID in the file name keeps repeated warm-ups from writing to the same temporary
        // file.
        string temporary = Path.Combine(
            Path.GetTempPath(), $"GaldaVio recording prewarm {Guid.NewGuid():N}.mp4");
        try
        {
            using IRecordingEncoderSession? ignored = CreateWriter(
                temporary, geometry, preview, audioFormat: null, device.Device,
                cpuNeeded: false);
        }
        finally { TryDelete(temporary); }
    }

    /// <summary>
    /// Validates the arguments, refuses HDR sources, then runs the recording on a pool thread. When
    /// the first attempt ends with WindowChangedBeforeStartCode, a second attempt re-resolves the
    /// window and starts immediately without the countdown gate. Each run of the task body
    /// schedules a spare device refill two seconds later.
    /// </summary>
    public static Task<RecordingResult> RecordAsync(
        RecordingSource source,
        RecordingOptions options,
        RecordingControl control,
        string outputPath,
        CancellationToken cancellation,
        DiagnosticsJournal? diagnostics = null,
        Task<bool>? startGate = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(control);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        // An active HDR state on the source display fails before any resources are created,
        // instead of producing SDR frames from an HDR source.
        if (source.Display.ColorInfo?.IsHdrActive == true)
        {
            return Task.FromResult(RecordingResult.Failure(
                CaptureResultKind.UnsupportedDisplayState,
                "HDR recording is not enabled yet. GaldaVio Pro will not silently convert an HDR source to SDR.",
                "recording-hdr-not-supported"));
        }

        // Normalized once here, so both attempts below use identical settings.
        RecordingOptions normalized = options.Normalize();
        return Task.Run(() =>
        {
            try
            {
                RecordingResult result = RecordOnWorker(
                    source,
                    normalized,
                    control,
                    outputPath,
                    diagnostics,
                    startGate,
                    cancellation);
                // At most one retry happens. The second call passes a null gate, so AwaitStart
                // returns null and the multi-display WaitForStart returns true, which means that
                // attempt cannot produce the window-changed code again.
                return result.DetailCode == WindowChangedBeforeStartCode
                    ? RecordOnWorker(
                        source,
                        normalized,
                        control,
                        outputPath,
                        diagnostics,
                        startGate: null,
                        cancellation)
                    : result;
            }
            finally { FillSpareDevice(TimeSpan.FromSeconds(2)); }
        }, cancellation);
    }

    /// <summary>
    /// True when a window source's item now reports a different size than the one the frame pool
    /// was built for, or when the window's current bounds no longer map to that size. Display and
    /// area sources always return false.
    /// </summary>
    private static bool WindowChangedDuringCountdown(
        RecordingSource source,
        GraphicsCaptureItem item,
        SizeInt32 captureSize)
    {
        if (!source.IsWindow) return false;
        SizeInt32 currentSize = item.Size;
        return currentSize.Width != captureSize.Width ||
            currentSize.Height != captureSize.Height ||
            !TryResolveEffectiveCaptureSource(
                source, captureSize, out _, out _);
    }

    /// <summary>
    /// Returns null when recording should continue. Otherwise it returns the result that ends the
    /// attempt: a countdown cancellation, or a window-changed failure carrying the code that
    /// triggers the retry in RecordAsync. With no gate there is nothing to wait for, and the window
    /// is not rechecked.
    /// </summary>
    private static RecordingResult? AwaitStart(
        Task<bool>? startGate,
        RecordingSource source,
        GraphicsCaptureItem item,
        SizeInt32 captureSize,
        CancellationToken cancellation)
    {
        if (startGate is null) return null;
        if (!WaitForStart(startGate, cancellation))
            return CountdownCancelled();
        return WindowChangedDuringCountdown(source, item, captureSize)
            ? RecordingResult.Failure(
                CaptureResultKind.CancelledByUser,
                "The window changed during the countdown.",
                WindowChangedBeforeStartCode)
            : null;
    }

    /// <summary>
    /// Blocks the worker until the gate completes. A cancelled token makes Wait throw
    /// OperationCanceledException, which RecordOnWorker turns into a cancelled result. A gate that
    /// completes with false means the countdown was cancelled.
    /// </summary>
    private static bool WaitForStart(Task<bool>? startGate, CancellationToken cancellation)
    {
        if (startGate is null) return true;
        startGate.Wait(cancellation);
        return startGate.Result;
    }

    /// <summary>
    /// Shared result for a countdown that ended without starting; both the single-source and the
    /// cross-display paths return it.
    /// </summary>
    private static RecordingResult CountdownCancelled() =>
        RecordingResult.Failure(CaptureResultKind.CancelledByUser, "Recording countdown cancelled.", "recording-countdown-cancelled");

    /// <summary>
    /// Runs one recording attempt on the calling pool thread. It records into a .partial.mp4 file
    /// beside the output and moves that file over the output only after the encoder finalizes and
    /// the control allows promotion. The stage variable is updated before each step, so a failure
    /// reports where the attempt stopped: an exception while building the frame pool yields a
    /// detail code that begins with frame-pool-create.
    /// </summary>
    private static RecordingResult RecordOnWorker(
        RecordingSource source,
        RecordingOptions options,
        RecordingControl control,
        string outputPath,
        DiagnosticsJournal? diagnostics,
        Task<bool>? startGate,
        CancellationToken cancellation)
    {
        var stage = "startup";
        string temporaryPath = CreateTemporaryPath(outputPath);
        int frameCount = 0;
        // Length of one frame in 100 ns units, truncated by integer division: 60 fps gives 166666
        // and 30 fps gives 333333. Every sample time below is a multiple of this value, or one
        // unit past the previous sample.
        long sampleDuration = 10_000_000L / options.FrameRate;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            stage = "com-apartment";
            // The apartment scope must enclose every WinRT capture call made on this thread.
            // Because it is the first using declaration, it is disposed after all the capture
            // objects declared below it.
            using var apartment = new RoApartmentScope();
            // Returns a failure before any device is taken when Windows Graphics Capture reports
            // that it is unsupported.
            if (!GraphicsCaptureSession.IsSupported())
            {
                return RecordingResult.Failure(
                    CaptureResultKind.UnsupportedDisplayState,
                    "Windows Graphics Capture is unavailable on this Windows build.",
                    "recording-wgc-not-supported");
            }

            stage = "d3d-device-create";
            using DeviceResources device = TakeDevice();
            using var dxgiDevice = device.Device.QueryInterface<IDXGIDevice>();
            using IDirect3DDevice winrtDevice = CreateWinRtDevice(dxgiDevice);
            // An area selection with more than one slice spans several displays. It is recorded by
            // the composition path, which builds its own capture stream for each display.
            if (source.Kind == RecordingSourceKind.Area &&
                source.AreaSelection is { Slices.Count: > 1 } selection)
            {
                stage = "cross-display-recording";
                return RecordMultiDisplayAreaOnWorker(
                    source,
                    selection,
                    options,
                    control,
                    outputPath,
                    temporaryPath,
                    sampleDuration,
                    device,
                    winrtDevice,
                    diagnostics,
                    startGate,
                    cancellation);
            }

            stage = "capture-item-factory";
            // For a window source the handle is a window handle; otherwise it is a monitor handle.
            // A null item means Windows would not create one for that handle.
            GraphicsCaptureItem? item = CreateCaptureItem(source.NativeHandle, source.IsWindow);
            if (item is null)
            {
                return RecordingResult.Failure(
                    CaptureResultKind.UnsupportedDisplayState,
                    source.IsWindow
                        ? "Windows did not expose the selected window as a recording source."
                        : "Windows did not expose this display as a recording source.",
                    "recording-capture-item-null");
            }

            // The item's size at this moment defines the frame pool size and all geometry. Any
            // later frame whose content size differs from it stops the recording.
            SizeInt32 captureSize = item.Size;
            if (!TryResolveEffectiveCaptureSource(
                    source,
                    captureSize,
                    out RecordingSource effectiveSource,
                    out RecordingResult? sourceFailure))
            {
                return sourceFailure!;
            }

            // From here on, the source carries the window's current display and bounds rather than
            // the ones stored when it was selected.
            source = effectiveSource;
            if (!TryCreateGeometry(source, captureSize, options, out RecordingGeometry geometry, out RecordingResult? geometryFailure))
            {
                return geometryFailure!;
            }
            // Overlay validation runs against the capture size before the timeline, audio, webcam
            // and encoder sessions are created, so a rejected source opens none of them.
            RecordingResult? overlaySourceFailure = RecordingOverlayRuntime.ValidateSource(
                source,
                captureSize.Width,
                captureSize.Height,
                options);
            if (overlaySourceFailure is not null) return overlaySourceFailure;

            using RecordingTimelineCaptureSession timeline = RecordingTimelineCaptureSession.Create(
                outputPath,
                source.PhysicalBounds,
                options.RetainMouseInteractionTimeline || options.OverlayOptions.RequiresInputHooks,
                ResolveBakedPresentation(options),
                ResolvePresentationIntent(options),
                diagnostics);
            // The editable mouse timeline stays on only if the timeline session is enabled. When
            // it is not, ShouldBakeCursor becomes true for the capture session configured below,
            // so the cursor is drawn into the frames instead of being lost.
            options = options with
            {
                RetainMouseInteractionTimeline =
                    options.RetainMouseInteractionTimeline && timeline.IsEnabled,
            };
            // Non-null only for window sources. Overlays use it to express input points relative
            // to where the window was when recording began.
            Func<DesktopPhysicalPoint, DesktopPhysicalPoint?>? semanticPointMapper =
                CreateSemanticPointMapper(source, captureSize);
            using RecordingOverlayRuntime overlays = RecordingOverlayRuntime.Create(
                source,
                options,
                timeline.AppendOverlayEvent,
                semanticPointMapper,
                options.OverlayOptions.ShowKeystrokes,
                (time, cursor) => timeline.AppendCursorSample(
                    time, cursor.DesktopX, cursor.DesktopY, cursor.Shape, cursor.IsVisible),
                diagnostics);
            // The audio session is created and started here, so a capture device failure surfaces
            // as RecordingAudioStartupException with the audio-startup stage.
            stage = "audio-startup";
            using RecordingAudioSession? audio = CreateAudioSession(options);
            // The output directory is created before any stem or partial file is written into it,
            // and a partial file left over from an earlier run is removed.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            TryDelete(temporaryPath);
            // Stem and camera files are named after the partial path, so they sit beside it while
            // recording. CompleteAudioStems and CompleteWebcam receive the final output path
            // later.
            BeginAudioStems(audio, temporaryPath);
            using RecordingWebcamRecorder? webcam = StartWebcam(options, temporaryPath, timeline);

            stage = "frame-pool-create";
            // Free-threaded pool: frames arrive on a system thread and are pulled by the loop on
            // this worker, using BufferCount buffers of exactly captureSize.
            using var framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                winrtDevice,
                DirectXPixelFormat.B8G8R8A8UIntNormalized,
                BufferCount,
                captureSize);
            using GraphicsCaptureSession captureSession = framePool.CreateCaptureSession(item);
            // Cursor capture is configured from the adjusted options, so the frames either contain
            // the system cursor or leave it to the editable timeline.
            CaptureSessionCompat.Configure(captureSession, ShouldBakeCursor(options));

            // Set by the item's Closed event on another thread and read with Volatile.Read by the
            // loop. The loop then ends normally and keeps the frames written so far.
            int sourceClosed = 0;
            item.Closed += (_, __) => Interlocked.Exchange(ref sourceClosed, 1);

            // A GPU scaler exists only when the content size differs from the crop. It crops and
            // scales on the device, so readback happens at the smaller content size.
            stage = "resolution-scaler-create";
            using RecordingFrameScaler? scaler = geometry.IsDownscaled
                ? new RecordingFrameScaler(
                    device.Device,
                    device.Context,
                    captureSize.Width,
                    captureSize.Height,
                    new RecordingFrameCrop(
                        geometry.Crop.Left,
                        geometry.Crop.Top,
                        geometry.Crop.Width,
                        geometry.Crop.Height),
                    geometry.ContentWidth,
                    geometry.ContentHeight,
                    options.FrameRate)
                : null;
            // The staging texture must match the resource copied into it: the full capture size
            // when there is no scaler, otherwise the scaler's output size.
            using var staging = scaler is null
                ? CreateStagingTexture(device.Device, captureSize.Width, captureSize.Height)
                : CreateStagingTexture(device.Device, geometry.ContentWidth, geometry.ContentHeight);
            // One BGRA buffer at encode size, with rows EncodeWidth*4 bytes apart; 1920x1080 needs
            // 8,294,400 bytes. The checked product throws instead of wrapping for sizes that
            // overflow int.
            var pixels = new byte[checked(geometry.EncodeWidth * geometry.EncodeHeight * 4)];

            // cpuNeeded is true when scaling or overlay compositing must work on the pixels. In
            // that case the writer cannot take captured textures directly.
            stage = "recording-encoder";
            using IRecordingEncoderSession writer = CreateWriter(
                temporaryPath,
                geometry,
                options,
                audio?.OutputFormat,
                device.Device,
                scaler is not null || overlays.CompositesFrames);
            // gpuWriter is non-null only when the writer accepts textures. The loop then skips CPU
            // readback, except for a window's first frame.
            MediaFoundationMp4Writer? mediaFoundationWriter = writer as MediaFoundationMp4Writer;
            MediaFoundationMp4Writer? gpuWriter = mediaFoundationWriter is { TakesTextures: true }
                ? mediaFoundationWriter
                : null;

            stage = "countdown";
            // Every resource exists before the countdown is awaited, so capture can begin as soon
            // as the gate opens. After the gate opens, a window is rechecked against the size the
            // pool was built with.
            if (AwaitStart(startGate, source, item, captureSize, cancellation) is { } countdownResult)
                return countdownResult;

            // Overlays, the control clock, the input clock, audio and webcam are armed before
            // capture starts, so the first delivered frame is stamped against a running
            // active-time clock.
            overlays.Start(control);
            control.Start();
            overlays.RefreshInputClock();
            audio?.Arm(control);
            ArmWebcam(webcam, control);
            captureSession.StartCapture();
            stage = "recording-loop";
            RecordingLoopResult loop;
            try
            {
                // The call is wrapped so that overlay hooks are stopped and their events flushed
                // to the timeline even when the loop throws.
                loop = RunRecordingLoop(
                    framePool,
                    captureSize,
                    source,
                    options,
                    control,
                    () => Volatile.Read(ref sourceClosed) != 0,
                    device.Context,
                    staging,
                    scaler,
                    geometry,
                    pixels,
                    overlays,
                    timeline,
                    writer,
                    gpuWriter,
                    audio,
                    sampleDuration,
                    semanticPointMapper,
                    cancellation);
            }
            finally { overlays.StopAndFlush(); }
            // A loop failure is returned directly. The finally block then deletes the partial file
            // when the output path does not exist.
            if (loop.Failure is not null) return loop.Failure;
            frameCount = loop.FrameCount;
            // Audio is drained up to the end of the last video sample: with the last sample at
            // 333332 and 60 fps, up to 499998. The audio track therefore does not run past the
            // video.
            StopAndDrainAudio(audio, writer, loop.LastSampleTime + sampleDuration);
            StopWebcam(webcam);

            stage = "finalize";
            // The file is finalized before promotion is requested, so a discard chosen at this
            // point still leaves the finished partial file unmoved.
            writer.FinalizeFile();
            if (!control.TryBeginFinalPromotion())
            {
                timeline.Discard();
                return RecordingResult.Failure(
                    CaptureResultKind.CancelledByUser,
                    "Recording discarded.",
                    "recording-discarded");
            }
            // Overwrites any existing file at the output path. Stems, camera output and timeline
            // are completed only after the video is in place.
            File.Move(temporaryPath, outputPath, overwrite: true);
            CompleteAudioStems(audio, outputPath);
            string? cameraFailureCode = CompleteWebcam(webcam, outputPath);
            string? timelinePath = timeline.Complete();
            bool partialTimeline = timeline.FailureDetailCode is not null;
            // Elapsed milliseconds are clamped to at least 1, so an active time under one
            // millisecond is reported as 1.
            return new RecordingResult(
                CaptureResultKind.Ok,
                partialTimeline
                    ? timelinePath is null
                        ? "Recording saved, but editable interaction metadata could not be finalized."
                        : "Recording saved with partial interaction metadata; the timeline capacity was reached."
                    : "Recording saved.",
                outputPath,
                Math.Max(1, control.ActiveElapsed.Ticks / TimeSpan.TicksPerMillisecond),
                geometry.EncodeWidth,
                geometry.EncodeHeight,
                frameCount,
                options.FrameRate,
                writer.HardwareTransformsPermitted,
                partialTimeline ? timeline.FailureDetailCode : null,
                timelinePath,
                cameraFailureCode);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only a cancellation of this token counts as a user cancellation; other
            // OperationCanceledExceptions reach the generic handler below.
            return RecordingResult.Failure(
                CaptureResultKind.CancelledByUser,
                "Recording cancelled.",
                "recording-cancelled");
        }
        catch (RecordingAudioStartupException exception)
        {
            // Audio startup failures keep their own kind, message and detail code rather than the
            // stage-based code.
            return RecordingResult.Failure(
                exception.Kind,
                exception.Message,
                exception.DetailCode);
        }
        catch (RecordingEncoderStartupException exception)
        {
            // Encoder startup failures are reported as an unsupported display state, with the
            // encoder's own message and detail code.
            return RecordingResult.Failure(
                CaptureResultKind.UnsupportedDisplayState,
                exception.Message,
                exception.DetailCode);
        }
        catch (COMException exception)
        {
            // The unsigned cast lets the hexadecimal patterns match negative HRESULTs. For
            // example, HResult 0x887A0006 thrown at the frame-pool-create stage yields
            // TransientlyUnavailable with the detail code frame-pool-create:887A0006.
            CaptureResultKind kind = unchecked((uint)exception.HResult) switch
            {
                0x80004002 => CaptureResultKind.UnsupportedDisplayState,
                0x80070005 => CaptureResultKind.UnauthorizedOrAccessDenied,
                >= 0x887A0005 and <= 0x887A0008 => CaptureResultKind.TransientlyUnavailable,
                _ => CaptureResultKind.CaptureCallFailed,
            };
            return RecordingResult.Failure(
                kind,
                "Recording stopped before a complete MP4 could be produced.",
                $"{stage}:{unchecked((uint)exception.HResult):X8}");
        }
        catch (Win32Exception exception)
        {
            // The native error code is appended as eight hexadecimal digits after the stage name.
            return RecordingResult.Failure(
                CaptureResultKind.TransientlyUnavailable,
                "The graphics device could not be prepared for recording.",
                $"{stage}:{exception.NativeErrorCode:X8}");
        }
        catch (Exception exception)
        {
            // Exception messages are cut to 180 characters before being embedded in the detail
            // code, which also carries the stage, the exception type name and the HRESULT.
            string safeMessage = exception.Message.Length > 180
                ? exception.Message[..180]
                : exception.Message;
            return RecordingResult.Failure(
                CaptureResultKind.CaptureCallFailed,
                "Recording stopped before a complete MP4 could be produced.",
                $"{stage}:{exception.GetType().Name}:{exception.HResult:X8}:{safeMessage}");
        }
        finally
        {
            // Removes the partial file on every exit where the output file does not exist. After a
            // successful move the partial path no longer exists, so nothing is deleted then.
            if (!File.Exists(outputPath)) TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// Records an area spanning several displays by capturing each display with its own frame pool
    /// and compositing the results into one frame. Topology and SDR color are validated before the
    /// streams are created, every 500 ms during the loop, and again before finalizing, so a layout
    /// change at any of these points fails the recording. The caller owns the device, the WinRT
    /// device and the temporary path.
    /// </summary>
    private static RecordingResult RecordMultiDisplayAreaOnWorker(
        RecordingSource source,
        Selection selection,
        RecordingOptions options,
        RecordingControl control,
        string outputPath,
        string temporaryPath,
        long sampleDuration,
        DeviceResources device,
        IDirect3DDevice winrtDevice,
        DiagnosticsJournal? diagnostics,
        Task<bool>? startGate,
        CancellationToken cancellation)
    {
        // The composition session describes the source displays and the composite size. Creation
        // failures are mapped to result kinds by their detail code in ToRecordingFailure.
        if (!MultiDisplayRecordingCompositionSession.TryCreate(
                selection,
                out MultiDisplayRecordingCompositionSession? composition,
                out MultiDisplayRecordingCompositionFailure? creationFailure))
        {
            return ToRecordingFailure(creationFailure!);
        }

        // Checked against the displays as they are now, so a selection made on an older layout
        // fails before any capture begins.
        IReadOnlyList<DisplayDescriptor> displays = DisplayEnumerator.GetDisplays();
        if (!composition!.TryValidateTopology(displays, out MultiDisplayRecordingCompositionFailure? topologyFailure) ||
            !composition.TryValidateSdrColor(displays, out topologyFailure))
        {
            return ToRecordingFailure(topologyFailure!);
        }

        // Geometry is derived from the composite size rather than from any single display.
        if (!TryCreateCompositeGeometry(composition, options, out RecordingGeometry geometry, out RecordingResult? geometryFailure))
        {
            return geometryFailure!;
        }
        // Overlays are validated against the composite dimensions, the size of the frames they
        // will draw on.
        RecordingResult? overlaySourceFailure = RecordingOverlayRuntime.ValidateSource(
            source,
            composition.Width,
            composition.Height,
            options);
        if (overlaySourceFailure is not null) return overlaySourceFailure;

        using RecordingTimelineCaptureSession timeline = RecordingTimelineCaptureSession.Create(
            outputPath,
            source.PhysicalBounds,
            options.RetainMouseInteractionTimeline || options.OverlayOptions.RequiresInputHooks,
            ResolveBakedPresentation(options),
            ResolvePresentationIntent(options),
            diagnostics);
        // Same adjustment as in the single-source path: the editable mouse timeline needs an
        // enabled timeline session. In this path the overlays receive no point mapper.
        options = options with
        {
            RetainMouseInteractionTimeline =
                options.RetainMouseInteractionTimeline && timeline.IsEnabled,
        };
        using RecordingOverlayRuntime overlays = RecordingOverlayRuntime.Create(
            source,
            options,
            timeline.AppendOverlayEvent,
            null,
            options.OverlayOptions.ShowKeystrokes,
            (time, cursor) => timeline.AppendCursorSample(
                time, cursor.DesktopX, cursor.DesktopY, cursor.Shape, cursor.IsVisible),
            diagnostics);
        using RecordingAudioSession? audio = CreateAudioSession(options);
        // Same preparation order as the single-source path: directory, removal of a stale partial
        // file, audio stems, then the webcam.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        TryDelete(temporaryPath);
        BeginAudioStems(audio, temporaryPath);
        using RecordingWebcamRecorder? webcam = StartWebcam(options, temporaryPath, timeline);
        // Streams are created after the audio and webcam sessions. On failure, those sessions are
        // disposed by their using declarations when the method returns.
        if (!TryCreateMultiDisplayCaptureStreams(
                composition,
                winrtDevice,
                options,
                out IReadOnlyList<MultiDisplayCaptureStream>? streams,
                out RecordingResult? streamFailure))
        {
            return streamFailure!;
        }

        // The set takes ownership of every stream and disposes them all together.
        using var captureStreams = new MultiDisplayCaptureStreamSet(streams!);
        // Holds a texture per display, updated from captured frames, and produces the composite
        // read on each due frame.
        using var textures = new MultiDisplayRecordingTextureSession(
            composition,
            device.Device,
            device.Context);
        using RecordingFrameScaler? scaler = geometry.IsDownscaled
            ? new RecordingFrameScaler(
                device.Device,
                device.Context,
                composition.Width,
                composition.Height,
                new RecordingFrameCrop(
                    0,
                    0,
                    composition.Width,
                    composition.Height),
                geometry.ContentWidth,
                geometry.ContentHeight,
                options.FrameRate)
            : null;
        using ID3D11Texture2D? scaledStaging = scaler is null
            ? null
            : CreateStagingTexture(
                device.Device,
                geometry.ContentWidth,
                geometry.ContentHeight);
        // Frames spanning several displays always pass through this CPU buffer, and the writer
        // below is always a backend session, never the texture-taking writer.
        var pixels = new byte[checked(geometry.EncodeWidth * geometry.EncodeHeight * 4)];
        using IRecordingEncoderSession writer = RecordingEncoderBackend.Current.CreateSession(
            temporaryPath,
            geometry.EncodeWidth,
            geometry.EncodeHeight,
            options.ResolveEncoderSettings(geometry.EncodeWidth, geometry.EncodeHeight),
            audio?.OutputFormat);
        // Only the countdown result is checked here; there is no window recheck for display areas.
        if (!WaitForStart(startGate, cancellation))
        {
            return CountdownCancelled();
        }

        overlays.Start(control);
        control.Start();
        overlays.RefreshInputClock();
        audio?.Arm(control);
        ArmWebcam(webcam, control);
        // Each stream starts capture only after the clocks are armed.
        captureStreams.StartCapture();

        RecordingLoopResult loop;
        try
        {
            loop = RunMultiDisplayRecordingLoop(
                captureStreams.Streams,
                composition,
                textures,
                options,
                control,
                device.Context,
                scaledStaging,
                scaler,
                geometry,
                pixels,
                overlays,
                timeline,
                writer,
                audio,
                sampleDuration,
                cancellation);
        }
        finally { overlays.StopAndFlush(); }
        // Loop failures, including a no-frames result, return before the final validation and
        // before the encoder is finalized.
        if (loop.Failure is not null) return loop.Failure;

        // Revalidated after the loop, so a layout or color change during the final interval still
        // fails the recording before the encoder is finalized.
        displays = DisplayEnumerator.GetDisplays();
        if (!composition.TryValidateTopology(displays, out topologyFailure) ||
            !composition.TryValidateSdrColor(displays, out topologyFailure))
        {
            return ToRecordingFailure(topologyFailure!);
        }

        StopAndDrainAudio(audio, writer, loop.LastSampleTime + sampleDuration);
        StopWebcam(webcam);
        writer.FinalizeFile();
        if (!control.TryBeginFinalPromotion())
        {
            timeline.Discard();
            return RecordingResult.Failure(
                CaptureResultKind.CancelledByUser,
                "Recording discarded.",
                "recording-discarded");
        }
        File.Move(temporaryPath, outputPath, overwrite: true);
        CompleteAudioStems(audio, outputPath);
        string? cameraFailureCode = CompleteWebcam(webcam, outputPath);
        string? timelinePath = timeline.Complete();
        bool partialTimeline = timeline.FailureDetailCode is not null;
        return new RecordingResult(
            CaptureResultKind.Ok,
            partialTimeline
                ? timelinePath is null
                    ? "Recording saved, but editable interaction metadata could not be finalized."
                    : "Recording saved with partial interaction metadata; the timeline capacity was reached."
                : "Recording saved.",
            outputPath,
            Math.Max(1, control.ActiveElapsed.Ticks / TimeSpan.TicksPerMillisecond),
            geometry.EncodeWidth,
            geometry.EncodeHeight,
            loop.FrameCount,
            options.FrameRate,
            writer.HardwareTransformsPermitted,
            partialTimeline ? timeline.FailureDetailCode : null,
            timelinePath,
            cameraFailureCode);
    }

    /// <summary>
    /// Paced loop for areas spanning several displays. Each iteration applies every pending frame
    /// from each stream to the texture session and waits until every display has delivered at least
    /// once. It revalidates the topology on schedule, then writes one composited frame whenever a
    /// frame is due. A due tick reuses the latest textures, so a display that sends nothing new
    /// simply appears unchanged and no separate repeat path is needed.
    /// </summary>
    private static RecordingLoopResult RunMultiDisplayRecordingLoop(
        IReadOnlyList<MultiDisplayCaptureStream> streams,
        MultiDisplayRecordingCompositionSession composition,
        MultiDisplayRecordingTextureSession textures,
        RecordingOptions options,
        RecordingControl control,
        ID3D11DeviceContext deviceContext,
        ID3D11Texture2D? scaledStaging,
        RecordingFrameScaler? scaler,
        RecordingGeometry geometry,
        byte[] pixels,
        RecordingOverlayRuntime overlays,
        RecordingTimelineCaptureSession timeline,
        IRecordingEncoderSession writer,
        RecordingAudioSession? audio,
        long sampleDuration,
        CancellationToken cancellation)
    {
        // Deadline for the first frame from every display, in Stopwatch ticks; at a 10 MHz
        // frequency, 2000 ms is 20,000,000 ticks.
        long firstFrameDeadline = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * (FirstFrameWaitMilliseconds / 1000.0));
        // Starting at the current time makes the first health check run on the first iteration
        // that has frames from every source.
        long nextHealthCheck = Stopwatch.GetTimestamp();
        long healthCheckInterval = (long)(Stopwatch.Frequency * (CrossDisplayTopologyValidationMilliseconds / 1000.0));
        var motionBlur = new RecordingMotionBlurProcessor(
            options.MotionBlurPreset,
            pixels.Length);
        // -1 means that no sample has been written yet, so the lower bound in ResolveSampleTime
        // lets the first sample land at zero.
        long lastSampleTime = -1L;
        long lastCompositedTime = -1;
        long nextFrameDue = 0L;
        // Active time at the first unpaused iteration that has frames from every display. It is
        // set once and subtracted from later active times, so the video starts at zero.
        long mediaTimelineOrigin = -1L;
        int frameCount = 0;
        bool resumeBoundaryPending = false;
        using var pacer = new RecordingFramePacer();
        while (!control.StopRequested && control.ActiveElapsed < options.MaximumDuration)
        {
            cancellation.ThrowIfCancellationRequested();
            // A failure reported by the audio session ends the loop with the frames written so
            // far.
            if (GetAudioFailure(audio) is { } audioFailure)
                return new RecordingLoopResult(frameCount, lastSampleTime, audioFailure);

            // A closed stream fails the recording at once. Otherwise every queued frame is applied
            // to the textures, and each display's newest frame wins.
            foreach (MultiDisplayCaptureStream captureStream in streams)
            {
                if (captureStream.IsClosed)
                {
                    return new RecordingLoopResult(
                        frameCount,
                        lastSampleTime,
                        RecordingResult.Failure(
                            CaptureResultKind.TransientlyUnavailable,
                            "A display used by the recording was disconnected or closed.",
                            "recording-cross-display-source-closed"));
                }
                if (captureStream.DrainLatest(textures) is { } drainFailure)
                    return new RecordingLoopResult(frameCount, lastSampleTime, drainFailure);
            }
            // Until every display has delivered, the composite would be incomplete. The
            // first-frame deadline applies only in this state.
            if (!composition.HasFrameFromEverySource)
            {
                if (Stopwatch.GetTimestamp() >= firstFrameDeadline)
                {
                    return new RecordingLoopResult(
                        frameCount,
                        lastSampleTime,
                        RecordingResult.Failure(
                            CaptureResultKind.CaptureCallFailed,
                            "Windows Graphics Capture did not deliver a first frame from every selected display before the bounded wait expired.",
                            "recording-cross-display-first-frame-timeout"));
                }
                pacer.Wait(PollTicks, promptFrameArrival: false);
                continue;
            }
            long wallClock = Stopwatch.GetTimestamp();
            // Health checks use wall-clock Stopwatch time, so they continue on schedule while
            // paused.
            if (wallClock >= nextHealthCheck)
            {
                IReadOnlyList<DisplayDescriptor> healthDisplays = DisplayEnumerator.GetDisplays();
                if (!composition.TryValidateTopology(
                        healthDisplays,
                        out MultiDisplayRecordingCompositionFailure? healthFailure) ||
                    !composition.TryValidateSdrColor(healthDisplays, out healthFailure))
                {
                    return new RecordingLoopResult(
                        frameCount,
                        lastSampleTime,
                        ToRecordingFailure(healthFailure!));
                }

                // The next check is scheduled from the time of this check, not from the previous
                // schedule.
                nextHealthCheck = wallClock + healthCheckInterval;
            }
            // While paused, nothing is written and the motion blur history is cleared. A resume
            // boundary is marked only once the media timeline origin has been set.
            if (control.IsPaused)
            {
                resumeBoundaryPending |= mediaTimelineOrigin >= 0L;
                motionBlur.Reset();
                pacer.Wait(PollTicks, promptFrameArrival: false);
                continue;
            }

            TimeSpan activeTime = control.ActiveElapsed;
            long frameActiveTime = activeTime.Ticks;
            if (mediaTimelineOrigin < 0L)
            {
                // The first unpaused iteration fixes the origin and passes it to the timeline and
                // the audio session, so all three measure media time from the same instant.
                mediaTimelineOrigin = frameActiveTime;
                timeline.SetMediaTimelineOrigin(mediaTimelineOrigin);
                SetAudioTimelineOrigin(audio, mediaTimelineOrigin);
            }
            frameActiveTime -= mediaTimelineOrigin;

            // When no frame is due yet, the loop sleeps until the deadline, at most 50 ms. At 60
            // fps, with the deadline at 166666 and active time at 100000, it waits 66666 units.
            if (!IsFrameDue(frameActiveTime, nextFrameDue, sampleDuration))
            {
                pacer.Wait(
                    Math.Min(
                        nextFrameDue - frameActiveTime,
                        MaximumDeadlineWaitTicks),
                    promptFrameArrival: false);
                continue;
            }

            // Fills pixels with the current composite at content size, with rows at the encode
            // stride.
            CopyMultiDisplayCompositeToBgra(
                composition,
                textures,
                deviceContext,
                scaledStaging,
                scaler,
                geometry,
                pixels);
            // A gap longer than two frame durations, more than 333332 units at 60 fps after a
            // pause or stall, clears the blur history so earlier content is not blended into the
            // new frame.
            if (lastCompositedTime >= 0 && frameActiveTime - lastCompositedTime > checked(sampleDuration * 2))
            {
                motionBlur.Reset();
            }

            // Blur, overlays and padding all use the encode-width stride. Content occupies the
            // top-left ContentWidth by ContentHeight region of the buffer.
            motionBlur.ApplyInPlace(
                pixels,
                geometry.ContentWidth,
                geometry.ContentHeight,
                checked(geometry.EncodeWidth * 4));
            lastCompositedTime = frameActiveTime;
            overlays.CompositeFrame(
                pixels,
                geometry.ContentWidth,
                geometry.ContentHeight,
                checked(geometry.EncodeWidth * 4),
                activeTime);
            // Padding runs after overlays, so the duplicated edge includes any overlay pixels
            // drawn there.
            PadFrameEdges(
                pixels,
                geometry.ContentWidth,
                geometry.ContentHeight,
                geometry.EncodeWidth,
                geometry.EncodeHeight);
            // Snaps the frame to the sample grid and keeps sample times strictly increasing.
            long writeTime = ResolveSampleTime(
                frameActiveTime,
                lastSampleTime,
                sampleDuration);
            if (resumeBoundaryPending)
            {
                // The boundary is recorded in absolute active time by adding the origin back to
                // the sample time.
                timeline.AppendSegmentBoundary(
                    checked(mediaTimelineOrigin + writeTime),
                    RecordingTimelineSegmentReason.ResumeAfterPause);
                resumeBoundaryPending = false;
            }
            writer.WriteFrame(pixels, writeTime, sampleDuration);
            frameCount++;
            lastSampleTime = writeTime;
            // Moves the deadline past this sample without making up any deadlines that were
            // skipped.
            nextFrameDue = AdvanceFrameDeadline(nextFrameDue, writeTime, sampleDuration);
            // Audio is written up to the end of this frame, so audio stays no further ahead than
            // the video.
            DrainAudio(audio, writer, checked(writeTime + sampleDuration), isFinal: false);
        }

        // A loop that writes no frame before it ends reports a no-frames result, which
        // RecordMultiDisplayAreaOnWorker returns as a failure.
        return frameCount == 0
            ? new RecordingLoopResult(
                frameCount,
                lastSampleTime,
                RecordingResult.Failure(
                    CaptureResultKind.CancelledByUser,
                    "Recording stopped before the first video frame was written.",
                    "recording-no-frames"))
            : new RecordingLoopResult(frameCount, lastSampleTime, Failure: null);
    }

    /// <summary>
    /// Fills destination with the composite at content size. Without scaling, the CPU composite
    /// bytes are copied row by row. With scaling, the composite is uploaded to a texture, scaled on
    /// the GPU and read back through the scaled staging texture.
    /// </summary>
    private static void CopyMultiDisplayCompositeToBgra(
        MultiDisplayRecordingCompositionSession composition,
        MultiDisplayRecordingTextureSession textures,
        ID3D11DeviceContext deviceContext,
        ID3D11Texture2D? scaledStaging,
        RecordingFrameScaler? scaler,
        RecordingGeometry geometry,
        byte[] destination)
    {
        if (scaler is null)
        {
            CopyPackedBgraToEncodeBuffer(
                composition.CompositeBgra.Span,
                composition.Width,
                composition.Height,
                geometry.EncodeWidth,
                destination);
            return;
        }
        // The scaled path reads back through scaledStaging, which is created only when a scaler
        // exists.
        if (scaledStaging is null)
        {
            throw new InvalidOperationException(
                "Cross-display downscaling requires reusable staging storage.");
        }

        ID3D11Texture2D composite = textures.UploadCompositeTexture();
        CopyTextureToBgra(
            scaler.Scale(composite),
            deviceContext,
            scaledStaging,
            sourceLeft: 0,
            sourceTop: 0,
            geometry.ContentWidth,
            geometry.ContentHeight,
            geometry.EncodeWidth,
            destination);
    }

    /// <summary>
    /// Copies tightly packed source rows of sourceWidth*4 bytes into rows spaced encodeWidth*4
    /// bytes apart. With width 1919, rows of 7676 bytes land 7680 bytes apart, leaving one pixel
    /// per row for PadFrameEdges.
    /// </summary>
    private static void CopyPackedBgraToEncodeBuffer(
        ReadOnlySpan<byte> source,
        int sourceWidth,
        int sourceHeight,
        int encodeWidth,
        byte[] destination)
    {
        int sourceRowBytes = checked(sourceWidth * 4);
        int destinationRowBytes = checked(encodeWidth * 4);
        // Both buffers are checked against the declared sizes before any row is copied, so an
        // undersized buffer fails without a partial copy.
        if (source.Length < checked(sourceRowBytes * sourceHeight) ||
            destination.Length < checked(destinationRowBytes * sourceHeight))
        {
            throw new ArgumentException("Cross-display BGRA storage is smaller than the declared dimensions.");
        }

        for (int row = 0; row < sourceHeight; row++)
        {
            source.Slice(row * sourceRowBytes, sourceRowBytes).CopyTo(
                destination.AsSpan(row * destinationRowBytes, sourceRowBytes));
        }
    }

    /// <summary>
    /// Maps composition failure codes to result kinds. Codes about layout, color, source metadata
    /// or duplicate sources become UnsupportedDisplayState, and codes about size, topology or color
    /// state changing become TransientlyUnavailable. Any other code becomes CaptureCallFailed.
    /// Message and detail code pass through unchanged.
    /// </summary>
    private static RecordingResult ToRecordingFailure(
        MultiDisplayRecordingCompositionFailure failure) => failure.DetailCode switch
        {
            "recording-cross-display-hdr-not-supported" => RecordingResult.Failure(
                CaptureResultKind.UnsupportedDisplayState, failure.Message, failure.DetailCode),
            "recording-cross-display-color-unverified" => RecordingResult.Failure(
                CaptureResultKind.UnsupportedDisplayState, failure.Message, failure.DetailCode),
            "recording-cross-display-layout-not-tiled" => RecordingResult.Failure(
                CaptureResultKind.UnsupportedDisplayState, failure.Message, failure.DetailCode),
            "recording-cross-display-source-metadata-invalid" => RecordingResult.Failure(
                CaptureResultKind.UnsupportedDisplayState, failure.Message, failure.DetailCode),
            "recording-cross-display-source-duplicate" => RecordingResult.Failure(
                CaptureResultKind.UnsupportedDisplayState, failure.Message, failure.DetailCode),
            "recording-cross-display-source-size-changed" => RecordingResult.Failure(
                CaptureResultKind.TransientlyUnavailable, failure.Message, failure.DetailCode),
            "recording-cross-display-topology-coverage-changed" => RecordingResult.Failure(
                CaptureResultKind.TransientlyUnavailable, failure.Message, failure.DetailCode),
            "recording-cross-display-topology-changed" => RecordingResult.Failure(
                CaptureResultKind.TransientlyUnavailable, failure.Message, failure.DetailCode),
            "recording-cross-display-topology-intersection-changed" => RecordingResult.Failure(
                CaptureResultKind.TransientlyUnavailable, failure.Message, failure.DetailCode),
            "recording-cross-display-color-state-changed" => RecordingResult.Failure(
                CaptureResultKind.TransientlyUnavailable, failure.Message, failure.DetailCode),
            _ => RecordingResult.Failure(
                CaptureResultKind.CaptureCallFailed, failure.Message, failure.DetailCode),
        };

    /// <summary>
    /// Creates one capture item, frame pool and session per composition source, all sharing one
    /// WinRT device. A display whose current size differs from the size stored in the composition
    /// fails the attempt. On any failure or exception, every stream already built is disposed
    /// before returning.
    /// </summary>
    private static bool TryCreateMultiDisplayCaptureStreams(
        MultiDisplayRecordingCompositionSession composition,
        IDirect3DDevice winrtDevice,
        RecordingOptions options,
        out IReadOnlyList<MultiDisplayCaptureStream>? streams,
        out RecordingResult? failure)
    {
        streams = null;
        failure = null;
        var created = new List<MultiDisplayCaptureStream>(composition.SourceCount);
        try
        {
            foreach (MultiDisplayRecordingSourceSnapshot compositionSource in composition.Sources)
            {
                GraphicsCaptureItem? item = CreateCaptureItem(
                    compositionSource.MonitorHandle,
                    window: false);
                if (item is null)
                {
                    streams = null;
                    failure = RecordingResult.Failure(
                        CaptureResultKind.UnsupportedDisplayState,
                        "Windows did not expose " + compositionSource.DeviceName + " as a recording source.",
                        "recording-cross-display-capture-item-null");
                    return false;
                }

                SizeInt32 itemSize = item.Size;
                // The pool must match the size the composition expects for this display; a
                // mismatch means the display changed between selection and start.
                if (itemSize.Width != compositionSource.DisplayBounds.Width ||
                    itemSize.Height != compositionSource.DisplayBounds.Height)
                {
                    failure = RecordingResult.Failure(
                        CaptureResultKind.TransientlyUnavailable,
                        "The physical size of " + compositionSource.DeviceName + " changed before recording started.",
                        "recording-cross-display-source-size-changed");
                    return false;
                }

                // These locals hold objects not yet owned by a stream. The finally disposes them
                // only when construction fails before ownership passes to the new stream.
                Direct3D11CaptureFramePool? framePool = null;
                GraphicsCaptureSession? captureSession = null;
                try
                {
                    framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                        winrtDevice,
                        DirectXPixelFormat.B8G8R8A8UIntNormalized,
                        BufferCount,
                        itemSize);
                    captureSession = framePool.CreateCaptureSession(item);
                    CaptureSessionCompat.Configure(captureSession, ShouldBakeCursor(options));
                    created.Add(
                        new MultiDisplayCaptureStream(
                            compositionSource,
                            item,
                            framePool,
                            captureSession,
                            itemSize));
                    // Cleared after Add, so the finally below leaves the stream's pool and session
                    // alive.
                    framePool = null;
                    captureSession = null;
                }
                finally
                {
                    captureSession?.Dispose();
                    framePool?.Dispose();
                }
            }

            streams = created;
            return true;
        }
        finally
        {
            // streams is assigned only on full success. A null value here means an early return or
            // an exception, so every stream built so far is disposed.
            if (streams is null)
            {
                foreach (MultiDisplayCaptureStream stream in created)
                {
                    stream.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Geometry for the whole composite: the crop is the full composite, the content size follows
    /// the resolution preset, and the encode size rounds each dimension up to an even number.
    /// </summary>
    private static bool TryCreateCompositeGeometry(
        MultiDisplayRecordingCompositionSession composition,
        RecordingOptions options,
        out RecordingGeometry geometry,
        out RecordingResult? failure)
    {
        geometry = default;
        failure = null;
        // The composite size must lie in the 2 to 16384 range in each dimension before any
        // resolution preset is applied.
        if (!HasValidDimensions(composition.Width, composition.Height))
        {
            failure = RecordingResult.Failure(
                CaptureResultKind.CaptureCallFailed,
                "The cross-display recording area has invalid physical dimensions.",
                "recording-cross-display-size-invalid");
            return false;
        }

        var crop = new DesktopPhysicalRect(0, 0, composition.Width, composition.Height);
        RecordingFrameContentSize resolvedSize = ResolveContentSize(crop, options.ResolutionPreset);
        if (!HasValidContentDimensions(resolvedSize.Width, resolvedSize.Height))
        {
            failure = RecordingResult.Failure(
                CaptureResultKind.UnsupportedDisplayState,
                "The selected recording resolution cannot preserve this cross-display area safely.",
                "recording-cross-display-content-size-invalid");
            return false;
        }
        // Adding one and clearing bit zero rounds up to an even value: 1919 becomes 1920, and 1080
        // stays 1080.
        int encodeWidth = (resolvedSize.Width + 1) & ~1;
        int encodeHeight = (resolvedSize.Height + 1) & ~1;
        if (!HasValidDimensions(encodeWidth, encodeHeight))
        {
            failure = RecordingResult.Failure(
                CaptureResultKind.CaptureCallFailed,
                "The cross-display recording area is too small or too large for H.264 output.",
                "recording-cross-display-encode-size-invalid");
            return false;
        }
        geometry = new RecordingGeometry(
            crop,
            resolvedSize.Width,
            resolvedSize.Height,
            encodeWidth,
            encodeHeight);
        return true;
    }

    /// <summary>
    /// The voice stem is written next to the partial file, for example as
    /// clip.partial.mp4.galdavio-voice.wav.
    /// </summary>
    private static void BeginAudioStems(RecordingAudioSession? audio, string temporaryPath) =>
        audio?.BeginStems(temporaryPath + ".galdavio-voice.wav");

    private static void CompleteAudioStems(RecordingAudioSession? audio, string outputPath) =>
        audio?.CompleteStems(outputPath);

    /// <summary>
    /// Starts the webcam recorder writing next to the partial file, when Start returns one.
    /// Assigning SetTimelineOrigin to the timeline's observer lets the camera learn the media
    /// origin when the loop sets it.
    /// </summary>
    private static RecordingWebcamRecorder? StartWebcam(
        RecordingOptions options,
        string temporaryPath,
        RecordingTimelineCaptureSession timeline)
    {
        RecordingWebcamRecorder? recorder = RecordingWebcamRecorder.Start(
            options.Webcam,
            temporaryPath + ".galdavio-camera.mp4");
        if (recorder is not null)
        {
            timeline.MediaTimelineOriginObserver = recorder.SetTimelineOrigin;
        }

        return recorder;
    }

    private static void ArmWebcam(
        RecordingWebcamRecorder? webcam,
        RecordingControl control) => webcam?.Arm(control);

    private static void StopWebcam(RecordingWebcamRecorder? webcam) => webcam?.Stop();

    /// <summary>
    /// Returns null when there is no webcam or when Complete returns a value. Otherwise it returns
    /// the recorder's failure code, or recording-camera-no-frames when the recorder has none.
    /// </summary>
    private static string? CompleteWebcam(
        RecordingWebcamRecorder? webcam,
        string outputPath) => webcam is not null && webcam.Complete(outputPath) is null
            ? webcam.FailureDetailCode ?? "recording-camera-no-frames"
            : null;

    /// <summary>
    /// No audio session exists unless audio is enabled, so every audio helper here accepts null and
    /// does nothing.
    /// </summary>
    private static RecordingAudioSession? CreateAudioSession(RecordingOptions options) =>
        options.AudioOptions.IsEnabled
            ? RecordingAudioSession.CreateAndStart(options.AudioOptions)
            : null;

    /// <summary>
    /// Paced loop for windows, displays and areas on a single display. It keeps the newest captured
    /// frame and writes a frame only when its deadline is due. When a deadline passes with no new
    /// frame, it repeats the last written frame so the cadence stays steady. Pixels are read back
    /// only when the writer needs CPU data, or for a window's first frame so it can be checked for
    /// blankness.
    /// </summary>
    private static RecordingLoopResult RunRecordingLoop(
        Direct3D11CaptureFramePool framePool,
        SizeInt32 captureSize,
        RecordingSource source,
        RecordingOptions options,
        RecordingControl control,
        Func<bool> sourceClosed,
        ID3D11DeviceContext deviceContext,
        ID3D11Texture2D staging,
        RecordingFrameScaler? scaler,
        RecordingGeometry geometry,
        byte[] pixels,
        RecordingOverlayRuntime overlays,
        RecordingTimelineCaptureSession timeline,
        IRecordingEncoderSession writer,
        MediaFoundationMp4Writer? gpuWriter,
        RecordingAudioSession? audio,
        long sampleDuration,
        Func<DesktopPhysicalPoint, DesktopPhysicalPoint?>? semanticPointMapper,
        CancellationToken cancellation)
    {
        // Bounded wait for the first frame, in Stopwatch ticks; after the first write the deadline
        // is no longer checked.
        long firstFrameDeadline = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * (FirstFrameWaitMilliseconds / 1000.0));
        var pacer = new RecordingFramePacer();
        var motionBlur = new RecordingMotionBlurProcessor(options.MotionBlurPreset, pixels.Length);
        long lastSampleTime = -1L;
        long lastCompositedTime = -1;
        long nextFrameDue = 0L;
        long timelineOrigin = -1L;
        int frameCount = 0;
        // True until the first frame is written. The first-frame timeout, the blank-window check
        // and the ban on repeats all depend on it.
        bool firstWrittenFrame = true;
        bool resumeBoundaryPending = false;
        try
        {
            // Only wakes the pacer; frames are pulled on this thread by DrainToLatestFrame.
            void OnFrameArrived(
                Direct3D11CaptureFramePool sender,
                object args)
            {
                pacer.SignalFrameArrived();
            }
            framePool.FrameArrived += OnFrameArrived;
            // The newest undrained frame owned by this loop; older frames are disposed as newer
            // ones arrive.
            Direct3D11CaptureFrame? latestFrame = null;
            try
            {
                // Writes a copy of the last frame when the deadline has passed without a new
                // frame. It refuses while a resume boundary is pending, so the first sample after
                // a pause comes from a fresh capture and carries the boundary.
                bool RepeatDueFrame()
                {
                    if (resumeBoundaryPending) return false;
                    // timelineOrigin is set before firstWrittenFrame turns false, so it is valid
                    // whenever a repeat can run.
                    long repeatActiveTime = control.ActiveElapsed.Ticks - timelineOrigin;
                    if (!IsFrameDue(repeatActiveTime, nextFrameDue, sampleDuration))
                        return false;

                    long repeatedTime = ResolveSampleTime(
                        repeatActiveTime,
                        lastSampleTime,
                        sampleDuration);
                    WriteRepeated(writer, gpuWriter, pixels, repeatedTime, sampleDuration);
                    frameCount++;
                    lastSampleTime = repeatedTime;
                    nextFrameDue = AdvanceFrameDeadline(nextFrameDue, repeatedTime, sampleDuration);
                    DrainAudio(audio, writer, checked(repeatedTime + sampleDuration), isFinal: false);
                    return true;
                }
                // The loop ends normally on a stop request, when the source closes, or when active
                // time reaches the maximum duration.
                while (!control.StopRequested &&
                       !sourceClosed() &&
                       control.ActiveElapsed < options.MaximumDuration)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (GetAudioFailure(audio) is { } audioFailure)
                        return new RecordingLoopResult(frameCount, lastSampleTime, audioFailure);
                    // Drained on every iteration, even while paused, so older frames are released
                    // back to the pool.
                    DrainToLatestFrame(framePool, ref latestFrame);
                    if (control.IsPaused)
                    {
                        // The encoder clock pauses with active recording time.
                        resumeBoundaryPending |= timelineOrigin >= 0L;
                        motionBlur.Reset();
                        pacer.Wait(PollTicks, promptFrameArrival: false);
                        continue;
                    }

                    // With no new frame, only the timeout is checked before the first write. After
                    // it, a due repeat is attempted, and the pacer waits for a frame arrival when
                    // nothing was written.
                    if (latestFrame is null)
                    {
                        if (firstWrittenFrame && Stopwatch.GetTimestamp() >= firstFrameDeadline)
                        {
                            return new RecordingLoopResult(frameCount, lastSampleTime, RecordingResult.Failure(
                                CaptureResultKind.CaptureCallFailed,
                                "Windows Graphics Capture did not deliver a frame before the bounded wait expired.",
                                "recording-first-frame-timeout"));
                        }

                        // Wait for the WGC arrival event and repeat the held
                        // frame only at the deadline when no new one arrives.
                        if (firstWrittenFrame || !RepeatDueFrame())
                        {
                            pacer.Wait(PollTicks, promptFrameArrival: true);
                        }
                        continue;
                    }
                    // Any change in content size stops the recording instead of encoding frames of
                    // a different size.
                    if (GetFrameSizeFailure(latestFrame, captureSize, source)
                        is { } frameSizeFailure)
                    {
                        return new RecordingLoopResult(
                            frameCount,
                            lastSampleTime,
                            frameSizeFailure);
                    }
                    TimeSpan activeTime = control.ActiveElapsed;
                    long frameActiveTime = activeTime.Ticks;
                    // The first unpaused iteration with a frame fixes the origin and passes it to
                    // the timeline and the audio session.
                    if (timelineOrigin < 0L)
                    {
                        timelineOrigin = frameActiveTime;
                        timeline.SetMediaTimelineOrigin(timelineOrigin);
                        SetAudioTimelineOrigin(audio, timelineOrigin);
                    }
                    frameActiveTime -= timelineOrigin;
                    // When the frame is not yet due, it stays in latestFrame and may be replaced
                    // by a newer one before the deadline.
                    if (!IsFrameDue(frameActiveTime, nextFrameDue, sampleDuration))
                    {
                        // Never poll active time immediately in a tight
                        // loop. Wake at the MF deadline instead, while still
                        // harvesting the latest WGC frame for the next tick.
                        pacer.Wait(
                            Math.Min(nextFrameDue - frameActiveTime, MaximumDeadlineWaitTicks),
                            promptFrameArrival: false);
                        continue;
                    }

                    using Direct3D11CaptureFrame frame = latestFrame;
                    // The frame now belongs to the using declaration. Clearing latestFrame keeps
                    // the finally from disposing it a second time.
                    latestFrame = null;

                    // Fills pixels from the frame through staging and the optional scaler.
                    if (NeedsCpuPixels(gpuWriter, firstWrittenFrame, source))
                    {
                        CopyFrameToBgra(
                            frame.Surface,
                            deviceContext,
                            staging,
                            scaler,
                            geometry.Crop.Left,
                            geometry.Crop.Top,
                            geometry.ContentWidth,
                            geometry.ContentHeight,
                            geometry.EncodeWidth,
                            pixels);
                    }
                    // Only a window's first frame is tested. A frame whose blue, green and red
                    // bytes are all zero ends the recording before anything is written.
                    if (firstWrittenFrame && source.IsWindow && IsBlankFrame(pixels))
                    {
                        return new RecordingLoopResult(
                            frameCount,
                            lastSampleTime,
                            RecordingResult.Failure(
                                CaptureResultKind.PointerNotInContent,
                                "Windows returned a blank frame for this window. The content may be protected or unavailable.",
                                "recording-window-blank"));
                    }

                    // A gap longer than two frame durations clears the blur history, so stale
                    // content is not blended into the new frame.
                    if (lastCompositedTime >= 0 &&
                        frameActiveTime - lastCompositedTime > checked(sampleDuration * 2))
                    {
                        motionBlur.Reset();
                    }

                    motionBlur.ApplyInPlace(
                        pixels,
                        geometry.ContentWidth,
                        geometry.ContentHeight,
                        checked(geometry.EncodeWidth * 4));
                    lastCompositedTime = frameActiveTime;
                    overlays.CompositeFrame(
                        pixels,
                        geometry.ContentWidth,
                        geometry.ContentHeight,
                        checked(geometry.EncodeWidth * 4),
                        activeTime);
                    // Cleared before the write, so later iterations may repeat frames and no
                    // longer apply the first-frame timeout.
                    firstWrittenFrame = false;
                    // At 60 fps, an active time of 350000 rounds to 2 frames, giving a sample at
                    // 333332. If the last sample were already 333332, the result would be 333333.
                    long sampleTime = ResolveSampleTime(
                        frameActiveTime,
                        lastSampleTime,
                        sampleDuration);
                    if (resumeBoundaryPending)
                    {
                        timeline.AppendSegmentBoundary(
                            checked(timelineOrigin + sampleTime),
                            RecordingTimelineSegmentReason.ResumeAfterPause);
                        resumeBoundaryPending = false;
                    }
                    // Sends the texture or the CPU buffer to the encoder, depending on which
                    // writer is in use.
                    WriteCaptured(
                        writer,
                        gpuWriter,
                        frame.Surface,
                        deviceContext,
                        geometry,
                        pixels,
                        sampleTime,
                        sampleDuration);
                    frameCount++;
                    lastSampleTime = sampleTime;
                    nextFrameDue = AdvanceFrameDeadline(nextFrameDue, sampleTime, sampleDuration);
                    DrainAudio(audio, writer, checked(sampleTime + sampleDuration), isFinal: false);
                }
            }
            finally
            {
                // Unsubscribed before the outer finally disposes the pacer, so a late arrival
                // event cannot signal a disposed pacer.
                framePool.FrameArrived -= OnFrameArrived;
                latestFrame?.Dispose();
            }

            // Stopping before any frame is written counts as a no-frames result and not as a
            // success.
            return frameCount == 0
                ? new RecordingLoopResult(frameCount, lastSampleTime, RecordingResult.Failure(
                    CaptureResultKind.CancelledByUser,
                    "Recording stopped before the first video frame was written.",
                    "recording-no-frames"))
                : new RecordingLoopResult(frameCount, lastSampleTime, Failure: null);
        }
        finally
        {
            pacer.Dispose();
        }
    }

    /// <summary>
    /// Frames written, the last sample time (-1 when none was written) and an optional failure that
    /// ends the recording.
    /// </summary>
    private readonly record struct RecordingLoopResult(
        int FrameCount,
        long LastSampleTime,
        RecordingResult? Failure);

    /// <summary>
    /// Turns an audio session failure into a recording failure with the same kind, message and
    /// detail code.
    /// </summary>
    private static RecordingResult? GetAudioFailure(RecordingAudioSession? audio) =>
        audio is not null && audio.TryGetFailure(out RecordingAudioFailure failure)
            ? RecordingResult.Failure(failure.Kind, failure.Message, failure.DetailCode)
            : null;

    /// <summary>
    /// Flags for presentation drawn into the video pixels, which can no longer be changed later:
    /// the cursor when baked, clicks when no editable timeline keeps them, and motion blur when
    /// enabled.
    /// </summary>
    private static RecordingTimelineBakedPresentation ResolveBakedPresentation(
        RecordingOptions options)
    {
        RecordingTimelineBakedPresentation baked =
            RecordingTimelineBakedPresentation.None;
        if (ShouldBakeCursor(options))
        {
            baked |= RecordingTimelineBakedPresentation.Cursor;
        }

        if (options.OverlayOptions.ShowMouseClicks &&
            !options.RetainMouseInteractionTimeline)
        {
            baked |= RecordingTimelineBakedPresentation.MouseClicks;
        }

        if (options.MotionBlurPreset != RecordingMotionBlurPreset.Off)
        {
            baked |= RecordingTimelineBakedPresentation.MotionBlur;
        }

        return baked;
    }

    /// <summary>
    /// Flags for what the user asked to show, whether it ends up baked into the frames or kept
    /// editable.
    /// </summary>
    private static RecordingTimelinePresentationIntentFlags ResolvePresentationIntent(
        RecordingOptions options)
    {
        RecordingTimelinePresentationIntentFlags intent =
            RecordingTimelinePresentationIntentFlags.None;
        if (options.IncludeCursor)
            intent |= RecordingTimelinePresentationIntentFlags.Cursor;
        if (options.OverlayOptions.ShowMouseClicks)
            intent |= RecordingTimelinePresentationIntentFlags.MouseClicks;

        return intent;
    }

    private static bool ShouldBakeCursor(RecordingOptions options) =>
        // An editable timeline leaves the OS cursor out of the frames
        // so the exporter can draw the cursor itself.
        options.IncludeCursor && !options.RetainMouseInteractionTimeline;

    /// <summary>
    /// Maps a desktop point in the window's current position back to the position the window had at
    /// recording start. With reference left 100 and current left 300, a point at x 350 maps to 150.
    /// The mapper returns null when the window's current bounds cannot be resolved for the capture
    /// size.
    /// </summary>
    private static Func<DesktopPhysicalPoint, DesktopPhysicalPoint?>? CreateSemanticPointMapper(
        RecordingSource source,
        SizeInt32 captureSize)
    {
        if (!source.IsWindow || source.Window is not { } window) return null;
        DesktopPhysicalRect referenceBounds = source.PhysicalBounds;
        return point =>
        {
            if (!WindowEnumerator.TryResolveCurrentCaptureBounds(
                    window,
                    referenceBounds,
                    captureSize.Width,
                    captureSize.Height,
                    out DesktopPhysicalRect current)) return null;
            return checked(new DesktopPhysicalPoint(
                point.X - current.Left + referenceBounds.Left,
                point.Y - current.Top + referenceBounds.Top));
        };
    }

    private static void SetAudioTimelineOrigin(RecordingAudioSession? audio, long timelineOrigin) =>
        audio?.SetTimelineOrigin(timelineOrigin);

    /// <summary>
    /// Pulls every queued frame and keeps only the last one, disposing each frame it replaces.
    /// </summary>
    private static void DrainToLatestFrame(
        Direct3D11CaptureFramePool framePool,
        ref Direct3D11CaptureFrame? latest)
    {
        while (framePool.TryGetNextFrame() is { } newer)
        {
            latest?.Dispose();
            latest = newer;
        }
    }

    /// <summary>
    /// Returns null while the frame content still matches the capture size, and a resized failure
    /// for a window or a display otherwise.
    /// </summary>
    private static RecordingResult? GetFrameSizeFailure(
        Direct3D11CaptureFrame frame,
        SizeInt32 captureSize,
        RecordingSource source)
    {
        if (frame.ContentSize.Width == captureSize.Width &&
            frame.ContentSize.Height == captureSize.Height)
        {
            return null;
        }
        return RecordingResult.Failure(
            CaptureResultKind.CaptureCallFailed,
            source.IsWindow
                ? "The selected window changed size. Recording stopped safely instead of writing distorted frames."
                : "The selected display changed size. Recording stopped safely.",
            source.IsWindow ? "recording-window-resized" : "recording-display-resized");
    }

    /// <summary>
    /// Rounds active time to the nearest multiple of the frame duration, then forces it past the
    /// previous sample so times strictly increase. At 60 fps, 350000 plus 83333 divided by 166666
    /// gives 2, so the sample lands at 333332.
    /// </summary>
    private static long ResolveSampleTime(
        long activeTime100Nanoseconds,
        long lastSampleTime100Nanoseconds, long sampleDuration100Nanoseconds) =>
        Math.Max(
            checked(((activeTime100Nanoseconds + sampleDuration100Nanoseconds / 2L) /
                    sampleDuration100Nanoseconds) * sampleDuration100Nanoseconds),
            lastSampleTime100Nanoseconds + 1);

    /// <summary>
    /// A frame is due when active time is within a tolerance of the deadline. The tolerance is one
    /// eighth of a frame, capped at 2 ms (20000 units) and never below 1. At 60 fps an eighth is
    /// 20833, so the cap applies; at 120 fps it is 10416.
    /// </summary>
    private static bool IsFrameDue(
        long activeTime100Nanoseconds,
        long deadline100Nanoseconds,
        long sampleDuration100Nanoseconds)
    {
        long tolerance = Math.Min(
            TimeSpan.FromMilliseconds(2).Ticks,
            Math.Max(1L, sampleDuration100Nanoseconds / 8L));
        return activeTime100Nanoseconds >= deadline100Nanoseconds - tolerance;
    }

    /// <summary>
    /// Moves the deadline one frame ahead. If the sample time is already past that, it jumps by
    /// whole frames to the first deadline after the sample. At 60 fps, a deadline of 0 and a sample
    /// at 500000 give 166666, then three skipped frames, and a new deadline of 666664.
    /// </summary>
    private static long AdvanceFrameDeadline(
        long currentDeadline100Nanoseconds,
        long sampleTime100Nanoseconds,
        long sampleDuration100Nanoseconds)
    {
        long advanced = checked(currentDeadline100Nanoseconds + sampleDuration100Nanoseconds);
        if (advanced > sampleTime100Nanoseconds)
        {
            return advanced;
        }

        // A long stall can skip deadlines. Emit the frame only once, then
        // resume the existing cadence without synthesizing the skipped frames.
        long skippedFrames = checked(
            (sampleTime100Nanoseconds - advanced) / sampleDuration100Nanoseconds + 1);
        return checked(advanced + skippedFrames * sampleDuration100Nanoseconds);
    }

    /// <summary>
    /// Passes queued audio up to the given end time to the writer; isFinal is false during
    /// recording.
    /// </summary>
    private static void DrainAudio(
        RecordingAudioSession? audio,
        IRecordingEncoderSession writer,
        long maximumEndTime100Nanoseconds,
        bool isFinal) => audio?.DrainTo(
            maximumEndTime100Nanoseconds,
            isFinal,
            writer.WriteAudio);

    /// <summary>
    /// Stops capture before the final drain, so no more audio arrives after the end time has been
    /// fixed.
    /// </summary>
    private static void StopAndDrainAudio(
        RecordingAudioSession? audio,
        IRecordingEncoderSession writer,
        long maximumEndTime100Nanoseconds)
    {
        if (audio is null) return;
        audio.StopCapture();
        audio.DrainTo(maximumEndTime100Nanoseconds, final: true, writer.WriteAudio);
    }

    /// <summary>
    /// Derives the crop, content and encode sizes for a single capture source. It rejects capture
    /// sizes outside 2 to 16384 in either dimension, display captures whose size differs from the
    /// display's physical bounds, areas reaching outside their display, and content or encode sizes
    /// outside the same range.
    /// </summary>
    private static bool TryCreateGeometry(
        RecordingSource source,
        SizeInt32 captureSize,
        RecordingOptions options,
        out RecordingGeometry geometry,
        out RecordingResult? failure)
    {
        geometry = default;
        failure = null;
        if (!HasValidDimensions(captureSize.Width, captureSize.Height))
        {
            failure = RecordingResult.Failure(
                CaptureResultKind.CaptureCallFailed,
                "Windows reported an invalid recording source size.",
                "recording-invalid-size");
            return false;
        }

        // Area sources are captured through their display, so the capture size must equal the
        // display's physical size for the crop offsets below to hold.
        if (!source.IsWindow &&
            (captureSize.Width != source.Display.PhysicalBounds.Width ||
             captureSize.Height != source.Display.PhysicalBounds.Height))
        {
            failure = RecordingResult.Failure(
                CaptureResultKind.CaptureCallFailed,
                "Windows returned a recording source whose physical dimensions do not match the selected display.",
                "recording-display-size-mismatch");
            return false;
        }

        DesktopPhysicalRect? resolvedCrop = ResolveCrop(source, captureSize);
        if (resolvedCrop is not { } crop)
        {
            failure = RecordingResult.Failure(
                CaptureResultKind.CaptureCallFailed,
                "The selected recording area could not be mapped safely to the capture source.",
                "recording-crop-unmapped");
            return false;
        }

        RecordingFrameContentSize resolvedSize = ResolveContentSize(crop, options.ResolutionPreset);
        if (!HasValidContentDimensions(resolvedSize.Width, resolvedSize.Height))
        {
            failure = RecordingResult.Failure(
                CaptureResultKind.UnsupportedDisplayState,
                "The selected recording resolution cannot preserve this source safely.",
                "recording-content-size-invalid");
            return false;
        }
        // Adding one and clearing bit zero rounds up to an even value, and PadFrameEdges later
        // fills the one extra column or row.
        int encodeWidth = (resolvedSize.Width + 1) & ~1;
        int encodeHeight = (resolvedSize.Height + 1) & ~1;
        if (!HasValidDimensions(encodeWidth, encodeHeight))
        {
            failure = RecordingResult.Failure(
                CaptureResultKind.CaptureCallFailed,
                "The selected recording source is too small or too large for H.264 output.",
                "recording-encode-size-invalid");
            return false;
        }
        geometry = new RecordingGeometry(
            crop,
            resolvedSize.Width,
            resolvedSize.Height,
            encodeWidth,
            encodeHeight);
        return true;
    }

    /// <summary>
    /// Resolves the current geometry of a selected window before committing
    /// any recording state. A user may move, minimize or close the selected
    /// window while recording is still armed. Regions and displays are used
    /// as they are.
    /// </summary>
    private static bool TryResolveEffectiveCaptureSource(
        RecordingSource source,
        SizeInt32 captureSize,
        out RecordingSource effectiveSource,
        out RecordingResult? failure)
    {
        effectiveSource = source;
        failure = null;
        if (!source.IsWindow) return true;
        // TryRefresh looks the window up again against the current displays. A missing descriptor
        // or a failed refresh means the window can no longer be recorded.
        if (source.Window is not { } selectedWindow ||
            !WindowEnumerator.TryRefresh(
                selectedWindow,
                DisplayEnumerator.GetDisplays(),
                out WindowDescriptor? currentWindow))
        {
            // effectiveSource is set to null on failure; callers read it only when true is
            // returned.
            effectiveSource = null!;
            failure = RecordingResult.Failure(
                CaptureResultKind.TransientlyUnavailable,
                "The selected window closed or is no longer available for recording.",
                "recording-window-closed");
            return false;
        }

        DesktopPhysicalRect? captureBounds = ResolveWindowCaptureBounds(
            currentWindow,
            captureSize);
        if (captureBounds is not { } mappedBounds)
        {
            effectiveSource = null!;
            failure = RecordingResult.Failure(
                CaptureResultKind.CaptureCallFailed,
                "Windows returned a window recording frame whose physical bounds could not be mapped safely.",
                "recording-window-bounds-unmapped");
            return false;
        }

        // Only the display, the bounds and the window are replaced; every other source field stays
        // as it was selected.
        effectiveSource = source with
        {
            Display = currentWindow.Display,
            PhysicalBounds = mappedBounds,
            Window = currentWindow,
        };
        return true;
    }

    /// <summary>
    /// Picks the first of the window's extended frame, window and content
    /// bounds whose size matches the captured frame.
    /// </summary>
    private static DesktopPhysicalRect? ResolveWindowCaptureBounds(
        WindowDescriptor window,
        SizeInt32 captureSize)
    {
        foreach (DesktopPhysicalRect candidate in new[]
                 {
                     window.ExtendedFrameBounds,
                     window.WindowBounds,
                     window.ContentBounds,
                 })
        {
            if (candidate.Width == captureSize.Width &&
                candidate.Height == captureSize.Height)
            {
                return candidate;
            }
        }

        // No candidate of the captured size leads the caller to fail with
        // recording-window-bounds-unmapped.
        return null;
    }

    /// <summary>
    /// Source keeps the crop size. Each capped preset fits the crop within its bounds, with width
    /// and height swapped for portrait crops, so a 1080x1920 area under Max1080p is fitted within
    /// 1080 by 1920. Unknown presets use the crop's own size as the bounds.
    /// </summary>
    private static RecordingFrameContentSize ResolveContentSize(
        DesktopPhysicalRect crop,
        RecordingResolutionPreset preset)
    {
        if (preset == RecordingResolutionPreset.Source)
            return new RecordingFrameContentSize(crop.Width, crop.Height);

        (int width, int height) bounds = preset switch
        {
            RecordingResolutionPreset.Max2160p => (3840, 2160),
            RecordingResolutionPreset.Max1440p => (2560, 1440),
            RecordingResolutionPreset.Max1080p => (1920, 1080),
            RecordingResolutionPreset.Max720p => (1280, 720),
            _ => (crop.Width, crop.Height),
        };

        bool portrait = crop.Height > crop.Width;
        return RecordingFrameScaler.FitWithin(
            crop.Width,
            crop.Height,
            portrait ? bounds.height : bounds.width,
            portrait ? bounds.width : bounds.height);
    }

    /// <summary>
    /// Window captures use the whole frame. For displays and areas, the area's physical bounds
    /// become offsets from the display's top-left corner, and an area reaching outside its display
    /// yields null. With display left 1920, area left 2000 and width 800, the left offset is 80 and
    /// the third argument is 880.
    /// </summary>
    private static DesktopPhysicalRect? ResolveCrop(RecordingSource source, SizeInt32 captureSize)
    {
        if (source.IsWindow)
            return new DesktopPhysicalRect(0, 0, captureSize.Width, captureSize.Height);

        int left = source.PhysicalBounds.Left - source.Display.PhysicalBounds.Left;
        int top = source.PhysicalBounds.Top - source.Display.PhysicalBounds.Top;
        if (left < 0 || top < 0 ||
            source.PhysicalBounds.Right > source.Display.PhysicalBounds.Right ||
            source.PhysicalBounds.Bottom > source.Display.PhysicalBounds.Bottom)
        {
            return null;
        }

        return new DesktopPhysicalRect(
            left,
            top,
            checked(left + source.PhysicalBounds.Width),
            checked(top + source.PhysicalBounds.Height));
    }

    /// <summary>
    /// CPU-readable copy target in the same BGRA format as capture frames. It is never bound to the
    /// pipeline and is only mapped for reading.
    /// </summary>
    private static ID3D11Texture2D CreateStagingTexture(
        ID3D11Device device,
        int width,
        int height)
    {
        var description = checked(new Texture2DDescription(
            format: global::Vortice.DXGI.Format.B8G8R8A8_UNorm,
            width: (uint)width,
            height: (uint)height,
            mipLevels: 1,
            arraySize: 1,
            bindFlags: BindFlags.None,
            usage: global::Vortice.Direct3D11.ResourceUsage.Staging,
            cpuAccessFlags: CpuAccessFlags.Read,
            sampleCount: 1,
            sampleQuality: 0,
            miscFlags: ResourceOptionFlags.None));
        return device.CreateTexture2D(description);
    }

    /// <summary>
    /// Tries a texture-taking writer first unless the pixels must be changed on the CPU, which
    /// includes motion blur. Otherwise, or when both GPU attempts fail, it creates a session from
    /// the current encoder backend. Both kinds use encoder settings derived from the encode size.
    /// </summary>
    private static IRecordingEncoderSession CreateWriter(
        string path,
        RecordingGeometry geometry,
        RecordingOptions options,
        RecordingAudioOutputFormat? audioFormat,
        ID3D11Device device,
        bool cpuNeeded)
    {
        RecordingEncoderSettings encoderSettings = options.ResolveEncoderSettings(
            geometry.EncodeWidth,
            geometry.EncodeHeight);
        IRecordingEncoderSession? fastWriter = TryCreateGpuWriter(
            path,
            geometry,
            encoderSettings,
            audioFormat,
            device,
            cpuNeeded || options.MotionBlurPreset != RecordingMotionBlurPreset.Off);
        return fastWriter ?? RecordingEncoderBackend.Current.CreateSession(
            path,
            geometry.EncodeWidth,
            geometry.EncodeHeight,
            encoderSettings,
            audioFormat);
    }

    /// <summary>
    /// Makes two GPU writer attempts in turn, each after turning on Direct3D multithread protection
    /// for the device, which makes Direct3D serialize calls made from more than one thread. Null
    /// from both attempts makes CreateWriter fall back to the backend session.
    /// </summary>
    private static MediaFoundationMp4Writer? TryCreateGpuWriter(
        string path,
        RecordingGeometry geometry,
        RecordingEncoderSettings settings,
        RecordingAudioOutputFormat? audioFormat,
        ID3D11Device device,
        bool cpuNeeded)
    {
        if (cpuNeeded)
        {
            // Scaling, composited overlays and motion blur need an owned
            // BGRA copy before encoding, so no GPU pipeline is created.
            return null;
        }
        using (var multithread = device.QueryInterfaceOrNull<ID3D11Multithread>())
            multithread?.SetMultithreadProtected(true);

        MediaFoundationMp4Writer? writer = MediaFoundationMp4Writer.TryCreateForGpu(
            path,
            geometry.EncodeWidth,
            geometry.EncodeHeight,
            settings,
            audioFormat,
            device,
            false);
        if (writer is null)
        {
            using (var multithread = device.QueryInterfaceOrNull<ID3D11Multithread>())
                multithread?.SetMultithreadProtected(true);
            writer = MediaFoundationMp4Writer.TryCreateForGpuMediaFoundation(
                path,
                geometry.EncodeWidth,
                geometry.EncodeHeight,
                settings,
                audioFormat,
                device);
        }
        return writer;
    }

    /// <summary>
    /// CPU pixels are needed for every frame when there is no texture writer, and for a window's
    /// first frame so that IsBlankFrame has data to test.
    /// </summary>
    private static bool NeedsCpuPixels(
        MediaFoundationMp4Writer? gpuWriter,
        bool firstFrame,
        RecordingSource source) =>
        gpuWriter is null || (firstFrame && source.IsWindow);

    /// <summary>
    /// With a texture writer, the captured texture is cropped and encoded on the GPU and pixels is
    /// not used. Otherwise the CPU buffer is padded to its even size and written.
    /// </summary>
    private static void WriteCaptured(
        IRecordingEncoderSession writer,
        MediaFoundationMp4Writer? gpuWriter,
        IDirect3DSurface surface,
        ID3D11DeviceContext context,
        RecordingGeometry geometry,
        byte[] pixels,
        long sampleTime,
        long sampleDuration)
    {
        if (gpuWriter is not null)
        {
            using ID3D11Texture2D texture = GetTexture(surface);
            gpuWriter.WriteTexture(
                context,
                texture,
                geometry.Crop.Left,
                geometry.Crop.Top,
                geometry.ContentWidth,
                geometry.ContentHeight,
                sampleTime,
                sampleDuration);
        }
        else
        {
            PadFrameEdges(
                pixels,
                geometry.ContentWidth,
                geometry.ContentHeight,
                geometry.EncodeWidth,
                geometry.EncodeHeight);
            writer.WriteFrame(pixels, sampleTime, sampleDuration);
        }
    }

    /// <summary>
    /// Repeats the last frame at a new time. The texture writer re-emits its own last frame, while
    /// the CPU path writes pixels again, which still holds the last written, padded frame.
    /// </summary>
    private static void WriteRepeated(
        IRecordingEncoderSession writer,
        MediaFoundationMp4Writer? gpuWriter,
        byte[] pixels,
        long sampleTime,
        long sampleDuration)
    {
        if (gpuWriter is not null)
        {
            gpuWriter.RepeatLastFrame(sampleTime, sampleDuration);
            return;
        }

        writer.WriteFrame(pixels, sampleTime, sampleDuration);
    }

    /// <summary>
    /// Reads a capture surface into destination at content size. Unscaled frames are read from the
    /// crop offset inside the full frame. Scaled frames come from the scaler output, which already
    /// holds only the cropped region, so reading starts at its origin.
    /// </summary>
    private static void CopyFrameToBgra(
        IDirect3DSurface surface,
        ID3D11DeviceContext context,
        ID3D11Texture2D staging, RecordingFrameScaler? scaler,
        int cropLeft, int cropTop, int contentWidth, int contentHeight, int outputWidth,
        byte[] destination)
    {
        using ID3D11Texture2D source = GetTexture(surface);
        // Only 8-bit BGRA frames are accepted, matching the staging texture and the byte layout
        // assumed by the row copies.
        if (source.Description.Format != global::Vortice.DXGI.Format.B8G8R8A8_UNorm)
            throw new NotSupportedException("The WGC recording frame used an unsupported pixel format.");

        ID3D11Texture2D copySource = scaler is null ? source : scaler.Scale(source);
        int sourceLeft = scaler is null ? cropLeft : 0;
        int sourceTop = scaler is null ? cropTop : 0;
        CopyTextureToBgra(
            copySource,
            context,
            staging,
            sourceLeft,
            sourceTop,
            contentWidth,
            contentHeight,
            outputWidth,
            destination);
    }

    /// <summary>
    /// Copies the whole source into staging, maps it and copies contentHeight rows of
    /// contentWidth*4 bytes each. Source rows are RowPitch bytes apart, which can exceed the row
    /// width, and destination rows are outputWidth*4 bytes apart. The finally unmaps the staging
    /// texture even when a copy throws.
    /// </summary>
    private static void CopyTextureToBgra(
        ID3D11Texture2D source,
        ID3D11DeviceContext context,
        ID3D11Texture2D staging,
        int sourceLeft,
        int sourceTop,
        int contentWidth,
        int contentHeight,
        int outputWidth,
        byte[] destination)
    {
        context.CopyResource(staging, source);
        MappedSubresource mapped = context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            int rowBytes = checked(contentWidth * 4);
            int outputRowBytes = checked(outputWidth * 4);
            for (int row = 0; row < contentHeight; row++)
            {
                // For a crop at (80,100) with a RowPitch of 7680, row 0 is read from offset
                // 100*7680 + 320 = 768320.
                int sourceOffset = checked((sourceTop + row) * (int)mapped.RowPitch + sourceLeft * 4);
                Marshal.Copy(
                    IntPtr.Add(mapped.DataPointer, sourceOffset),
                    destination,
                    checked(row * outputRowBytes),
                    rowBytes);
            }
        }
        finally { context.Unmap(staging, 0); }
    }

    /// <summary>
    /// Fills the extra column and row added by rounding to an even size by duplicating the last
    /// content column and row, so the edge holds real neighboring pixels rather than whatever the
    /// buffer held. Encode size exceeds content size by at most one in each dimension, so one pixel
    /// per row and one row are enough.
    /// </summary>
    private static void PadFrameEdges(
        byte[] pixels,
        int contentWidth,
        int contentHeight,
        int encodeWidth,
        int encodeHeight)
    {
        int stride = checked(encodeWidth * 4);
        if (encodeWidth > contentWidth)
        {
            for (int row = 0; row < contentHeight; row++)
            {
                Buffer.BlockCopy(
                    pixels,
                    checked(row * stride + (contentWidth - 1) * 4),
                    pixels,
                    checked(row * stride + contentWidth * 4),
                    4);
            }
        }
        if (encodeHeight > contentHeight)
        {
            // The last row is copied after the columns are padded, so the padded row already
            // includes its extra pixel.
            Buffer.BlockCopy(
                pixels,
                checked((contentHeight - 1) * stride),
                pixels,
                checked(contentHeight * stride),
                stride);
        }
    }

    /// <summary>
    /// Obtains the Direct3D 11 texture behind a WinRT surface through the DXGI access interface.
    /// The returned wrapper takes the interface pointer, so callers dispose it with using.
    /// </summary>
    private static ID3D11Texture2D GetTexture(IDirect3DSurface surface)
    {
        IDirect3DDxgiInterfaceAccess access = surface.As<IDirect3DDxgiInterfaceAccess>();
        IntPtr pointer = access.GetInterface(ID3D11Texture2DGuid);
        if (pointer == IntPtr.Zero)
            throw new NotSupportedException("The WGC surface did not expose a Direct3D texture.");
        return new ID3D11Texture2D(pointer);
    }

    /// <summary>
    /// Wraps the DXGI device as a WinRT Direct3D device and throws on a failed HRESULT. The raw
    /// pointer returned by the native call is released after wrapping, whether or not the wrapping
    /// succeeds.
    /// </summary>
    private static IDirect3DDevice CreateWinRtDevice(IDXGIDevice dxgiDevice)
    {
        int hr = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out IntPtr pointer);
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        try
        {
            return MarshalInterface<IDirect3DDevice>.FromAbi(pointer);
        }
        finally { Marshal.Release(pointer); }
    }

    /// <summary>
    /// Creates a capture item for a window or a monitor through the interop factory. A null pointer
    /// is reported as a null item, and the raw pointer is released after wrapping.
    /// </summary>
    private static GraphicsCaptureItem? CreateCaptureItem(IntPtr handle, bool window)
    {
        IGraphicsCaptureItemInterop interop = global::Windows.Graphics.Capture.GraphicsCaptureItem
            .As<IGraphicsCaptureItemInterop>();
        IntPtr pointer = window
            ? interop.CreateForWindow(handle, GraphicsCaptureItemGuid)
            : interop.CreateForMonitor(handle, GraphicsCaptureItemGuid);
        if (pointer == IntPtr.Zero) return null;
        try
        {
            return GraphicsCaptureItem.FromAbi(pointer);
        }
        finally { Marshal.Release(pointer); }
    }

    /// <summary>
    /// Checks the blue, green and red bytes of every four-byte pixel and ignores alpha; any nonzero
    /// byte means the frame is not blank. The whole buffer is scanned, padding included.
    /// </summary>
    private static bool IsBlankFrame(byte[] pixels)
    {
        for (int offset = 0; offset < pixels.Length; offset += 4)
        {
            if (pixels[offset] != 0 || pixels[offset + 1] != 0 || pixels[offset + 2] != 0)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Range of 2 to 16384 in each dimension, applied to capture, composite and encode sizes.
    /// </summary>
    private static bool HasValidDimensions(int width, int height) =>
        width >= 2 && height >= 2 && width <= 16_384 && height <= 16_384;

    /// <summary>
    /// Same range, applied to the content size after the resolution preset.
    /// </summary>
    private static bool HasValidContentDimensions(int width, int height) =>
        width >= 2 && height >= 2 && width <= 16_384 && height <= 16_384;

    /// <summary>
    /// clip.mp4 in a folder becomes clip.partial.mp4 in the same folder, so the later move stays
    /// within one directory.
    /// </summary>
    private static string CreateTemporaryPath(string outputPath)
    {
        string directory = Path.GetDirectoryName(outputPath)!;
        string name = Path.GetFileNameWithoutExtension(outputPath);
        return Path.Combine(directory, name + ".partial.mp4");
    }

    /// <summary>
    /// Failures to delete are ignored, because cleanup runs on failure paths and must not replace
    /// the result being returned.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// COM interface that exposes the DXGI object behind a WinRT Direct3D surface; GetInterface
    /// returns the interface requested by identifier.
    /// </summary>
    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface(in Guid iid);
    }

    /// <summary>
    /// For an IUnknown-based COM import, declaration order defines the vtable layout, so
    /// CreateForWindow must stay before CreateForMonitor.
    /// </summary>
    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    private interface IGraphicsCaptureItemInterop
    {
        IntPtr CreateForWindow(IntPtr window, in Guid iid);
        IntPtr CreateForMonitor(IntPtr monitor, in Guid iid);
    }

    /// <summary>
    /// Crop is the region read from the capture frame, content size is that region after optional
    /// scaling, and encode size is the content size rounded up to even.
    /// </summary>
    private readonly record struct RecordingGeometry(
        DesktopPhysicalRect Crop,
        int ContentWidth,
        int ContentHeight,
        int EncodeWidth,
        int EncodeHeight)
    {
        /// <summary>
        /// Any difference between the content size and the crop requires the GPU scaler.
        /// </summary>
        public bool IsDownscaled =>
            ContentWidth != Crop.Width || ContentHeight != Crop.Height;
    }

    /// <summary>
    /// Owns a Direct3D 11 device and its immediate context; the context is disposed before the
    /// device.
    /// </summary>
    private sealed class DeviceResources : IDisposable
    {
        public DeviceResources(ID3D11Device device, ID3D11DeviceContext context)
        {
            Device = device;
            Context = context;
        }

        public ID3D11Device Device { get; }

        public ID3D11DeviceContext Context { get; }

        public void Dispose()
        {
            Context.Dispose();
            Device.Dispose();
        }
    }

    /// <summary>
    /// One display's capture item, frame pool and session within a recording that spans several
    /// displays. The item's Closed event sets a flag that IsClosed reads.
    /// </summary>
    private sealed class MultiDisplayCaptureStream : IDisposable
    {
        private readonly GraphicsCaptureItem _item;
        private readonly Direct3D11CaptureFramePool _framePool;
        private readonly GraphicsCaptureSession _captureSession;
        private readonly SizeInt32 _captureSize;
        /// <summary>
        /// Set to 1 by the Closed handler on another thread; read with Volatile.Read.
        /// </summary>
        private int _closed;

        public MultiDisplayCaptureStream(
            MultiDisplayRecordingSourceSnapshot source,
            GraphicsCaptureItem item,
            Direct3D11CaptureFramePool framePool,
            GraphicsCaptureSession captureSession,
            SizeInt32 captureSize)
        {
            Source = source;
            _item = item;
            _framePool = framePool;
            _captureSession = captureSession;
            _captureSize = captureSize;
            _item.Closed += (_, __) => Interlocked.Exchange(ref _closed, 1);
        }

        public MultiDisplayRecordingSourceSnapshot Source { get; }

        public bool IsClosed => Volatile.Read(ref _closed) != 0;

        public void StartCapture() => _captureSession.StartCapture();

        /// <summary>
        /// Applies every queued frame to the texture session in arrival order and disposes each
        /// one, so afterwards the texture session holds this display's newest frame. The first size
        /// mismatch or upload failure stops draining and returns a failure.
        /// </summary>
        public RecordingResult? DrainLatest(
            MultiDisplayRecordingTextureSession textures)
        {
            while (_framePool.TryGetNextFrame() is { } frame)
            {
                using (frame)
                {
                    if (frame.ContentSize.Width != _captureSize.Width ||
                        frame.ContentSize.Height != _captureSize.Height)
                    {
                        return RecordingResult.Failure(
                            CaptureResultKind.TransientlyUnavailable,
                            "The physical size of " + Source.DeviceName + " changed during recording.",
                            "recording-cross-display-source-size-changed");
                    }

                    ID3D11Texture2D texture = GetTexture(frame.Surface);
                    using (texture)
                    {
                        if (!textures.TryUpdateTexture(
                                Source.MonitorHandle,
                                texture,
                                out MultiDisplayRecordingCompositionFailure? failure))
                        {
                            return ToRecordingFailure(failure!);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The session is disposed before the frame pool it was created from.
        /// </summary>
        public void Dispose()
        {
            _captureSession.Dispose();
            _framePool.Dispose();
        }
    }

    /// <summary>
    /// Owns the streams as a group, so one using declaration disposes them all and StartCapture
    /// starts them in list order.
    /// </summary>
    private sealed class MultiDisplayCaptureStreamSet : IDisposable
    {
        public MultiDisplayCaptureStreamSet(
            IReadOnlyList<MultiDisplayCaptureStream> streams)
        {
            Streams = streams ?? throw new ArgumentNullException(nameof(streams));
        }

        public IReadOnlyList<MultiDisplayCaptureStream> Streams { get; }

        public void StartCapture()
        {
            foreach (MultiDisplayCaptureStream stream in Streams)
            {
                stream.StartCapture();
            }
        }

        public void Dispose()
        {
            foreach (MultiDisplayCaptureStream stream in Streams)
            {
                stream.Dispose();
            }
        }
    }
}
