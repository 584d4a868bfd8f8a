/*
 * Captures one frame from a monitor or a window with Windows Graphics Capture and copies it from
 * the GPU into CPU byte arrays. The async entry points run CaptureOnWorker on a thread-pool task.
 * That method builds a capture item, a free-threaded frame pool and a session, then WaitForFrame
 * polls the pool until a frame arrives or a bounded wait runs out, checking sizes before the frame
 * is copied through a staging texture. Captures share one Direct3D device through
 * SharedCaptureDevice, counted by leases; a lease that is not marked Keep retires that device, so
 * the next capture builds a new one. Failures come back as CaptureResult values carrying a kind, a
 * message and a diagnostic detail string, and helper exceptions are tagged with a "capture-stage"
 * entry in Exception.Data.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;

using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class GraphicsCaptureAdapter : IDisplayCapture, IWindowCapture
{
    private const int BufferCount = 2;
    /// <summary>
    /// Used both as the prewarm start delay and as the frame deadline inside WaitForFrame, so
    /// changing it changes both.
    /// </summary>
    private const int FrameWaitMilliseconds = 2000;
    /// <summary>
    /// Longest single wait between polls of the frame pool. A FrameArrived signal can end a wait
    /// early.
    /// </summary>
    private const int PollMilliseconds = 50;

    /// <summary>
    /// Fire-and-forget warm-up. After a delay it acquires the shared device and creates and
    /// disposes a throwaway frame pool on the first display. Calling Keep leaves the device cached,
    /// so the next real capture reuses it. Nothing awaits the task, so exceptions go to the journal
    /// instead of being rethrown.
    /// </summary>
    public static void PrewarmWhenIdle()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(FrameWaitMilliseconds).ConfigureAwait(false);
            try
            {
                using var apartment = new RoApartmentScope();
                if (!GraphicsCaptureSession.IsSupported()) return;
                using var device = SharedCaptureDevice.Acquire();
                var displays = DisplayEnumerator.GetDisplays();
                // With no displays the pool step is skipped, but the device is still kept.
                var display = displays.Count > 0 ? displays[0] : null;
                if (display is not null)
                {
                    var item = CreateCaptureItem(display.MonitorHandle, window: false);
                    if (item is not null && HasValidDimensions(item.Size.Width, item.Size.Height))
                    {
                        var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                            device.WinRtDevice,
                            DirectXPixelFormat.B8G8R8A8UIntNormalized,
                            BufferCount,
                            item.Size);
                        pool.Dispose();
                    }
                }

                // Reached only if nothing threw. After an exception the lease is disposed without
                // Keep, which retires the device.
                device.Keep();
            }
            catch (Exception exception)
            {
                UiWorkJournal.Report("capture-prewarm", exception);
            }
        });
    }

    public Task<CaptureResult> CaptureAsync(DisplayDescriptor source, CancellationToken cancellation)
    {
        // Passing the token to Task.Run as well means a token cancelled before the task starts
        // gives a cancelled Task, not a Cancelled result.
        return Task.Run(() => CaptureOnWorker(CaptureRequest.ForDisplay(source), cancellation), cancellation);
    }

    public Task<CaptureResult> CaptureWindowAsync(
        WindowDescriptor source,
        WindowCaptureOptions options,
        CancellationToken cancellation)
    {
        return Task.Run(
            () => CaptureOnWorker(CaptureRequest.ForWindow(source, options), cancellation),
            cancellation);
    }

    /// <summary>
    /// Every outcome becomes a CaptureResult. The stage variable is updated before each step so the
    /// catch blocks can report where a failure happened. The stopwatch starts here, so setup time
    /// counts toward both the frame deadline and the reported duration.
    /// </summary>
    private static CaptureResult CaptureOnWorker(CaptureRequest request, CancellationToken cancellation)
    {
        var stopwatch = Stopwatch.StartNew();
        var stage = "startup";
        try
        {
            // Set by the pool's FrameArrived callback, which can run on another thread because the
            // pool is free-threaded. It is declared first, so it is disposed last.
            using var frameArrived = new ManualResetEventSlim(initialState: false);
            void HandleFrameArrived(Direct3D11CaptureFramePool sender, object args)
            {
                try
                {
                    frameArrived.Set();
                }
                catch (ObjectDisposedException)
                {
                    // The wait handle has already been disposed.
                }
            }

            cancellation.ThrowIfCancellationRequested();
            stage = "com-apartment";
            using var apartment = new RoApartmentScope();

            stage = "wgc-support-query";
            if (!IsGraphicsCaptureSupported())
            {
                return CaptureResult.Failure(
                    CaptureResultKind.UnsupportedSource,
                    "Windows Graphics Capture is unavailable on this Windows build.",
                    "wgc-not-supported");
            }

            stage = "d3d-device-create";
            // Disposing this lease at the end of the method releases it. Unless Keep was called,
            // the release retires the shared device.
            using var device = SharedCaptureDevice.Acquire();
            stage = "capture-item-factory";
            var item = CreateCaptureItem(request.NativeHandle, request.IsWindow);
            if (item is null)
            {
                return CaptureResult.Failure(
                    CaptureResultKind.UnsupportedSource,
                    request.IsWindow
                        ? "Windows did not expose the selected window as a capture source."
                        : "Windows did not expose this display as a capture source.",
                    request.IsWindow ? "wgc-window-item-null" : "wgc-monitor-item-null");
            }

            // Read once from the item. It sizes the frame pool and is later compared with each
            // frame's ContentSize.
            var expectedSize = item.Size;
            if (!HasValidDimensions(expectedSize.Width, expectedSize.Height))
            {
                return CaptureResult.Failure(
                    CaptureResultKind.CorruptFrame,
                    request.IsWindow
                        ? "Windows reported an invalid physical window size."
                        : "Windows reported an invalid physical display size.",
                    request.IsWindow ? "wgc-window-invalid-size" : "wgc-invalid-size");
            }

            // For displays the item's size must match the descriptor's PhysicalBounds exactly.
            // Windows skip this check and are validated against their bounds after the copy.
            if (!request.IsWindow
                && (expectedSize.Width != request.Display.PhysicalBounds.Width
                    || expectedSize.Height != request.Display.PhysicalBounds.Height))
            {
                return CaptureResult.Failure(
                    CaptureResultKind.CorruptFrame,
                    "Windows returned a frame whose physical dimensions do not match the display.",
                    "wgc-size-mismatch");
            }

            stage = "frame-pool-create";
            // A 16-bit float pool is used only for display requests on advanced-color displays.
            // All window captures use 8-bit BGRA.
            var pixelFormat = ShouldUseHighPrecisionCapture(request)
                ? DirectXPixelFormat.R16G16B16A16Float
                : DirectXPixelFormat.B8G8R8A8UIntNormalized;
            using var framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                device.WinRtDevice,
                pixelFormat,
                BufferCount,
                expectedSize);
            stage = "capture-session-create";
            using var session = framePool.CreateCaptureSession(item);
            // The cursor is left out here, which is why cursorIncluded is reported as false in the
            // result.
            CaptureSessionCompat.Configure(session, captureCursor: false);

            // Subscribed before StartCapture so the first frame's signal is not missed. The
            // finally block unsubscribes before the event is disposed.
            framePool.FrameArrived += HandleFrameArrived;
            try
            {
                session.StartCapture();
                stage = "frame-wait";
                var frameResult = WaitForFrame(request, framePool, frameArrived, device, expectedSize, stopwatch, cancellation);
                // Only Success or Cancelled keep the device. Timeouts, size mismatches, blank
                // frames and closed windows let the lease retire it, so the next capture starts on
                // a new device.
                if (frameResult.Kind is CaptureResultKind.Success or CaptureResultKind.Cancelled)
                {
                    device.Keep();
                }

                return frameResult;
            }
            finally
            {
                framePool.FrameArrived -= HandleFrameArrived;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return CaptureResult.Failure(CaptureResultKind.Cancelled, "Capture cancelled.", "cancelled");
        }
        catch (COMException exception)
        {
            return ClassifyComFailure(exception, stopwatch.ElapsedMilliseconds, stage, request.IsWindow);
        }
        catch (Win32Exception exception)
        {
            // The detail string is the native error code as eight uppercase hex digits.
            return CaptureResult.Failure(
                CaptureResultKind.DeviceUnavailable,
                "The graphics device could not be prepared for the requested capture.",
                exception.NativeErrorCode.ToString("X8", CultureInfo.InvariantCulture));
        }
        catch (Exception exception)
        {
            return CaptureResult.Failure(
                CaptureResultKind.CorruptFrame,
                "Capture failed before a validated frame was available.",
                CreateFailureDetail(stage, exception));
        }
    }

    /// <summary>
    /// Builds "stage:ExceptionType:HRESULT-hex:message". The message is cut to its first 160
    /// characters, so a 200-character message keeps only 160.
    /// </summary>
    private static string CreateFailureDetail(string captureStage, Exception exception)
    {
        var message = exception.Message.Length > 160
            ? exception.Message[..160]
            : exception.Message;
        return $"{captureStage}:{exception.GetType().Name}:{exception.HResult.ToString("X8", CultureInfo.InvariantCulture)}:{message}";
    }

    /// <summary>
    /// Polls the pool until a frame arrives, cancellation is requested or the deadline passes. The
    /// deadline is relative to the shared stopwatch: if setup took 300 ms, the loop runs until
    /// elapsed time reaches 2300 ms.
    /// </summary>
    private static CaptureResult WaitForFrame(
        CaptureRequest request,
        Direct3D11CaptureFramePool framePool,
        ManualResetEventSlim frameArrived,
        CaptureDeviceLease device,
        SizeInt32 expectedSize,
        Stopwatch stopwatch,
        CancellationToken cancellation)
    {
        var deadline = stopwatch.ElapsedMilliseconds + FrameWaitMilliseconds;
        while (stopwatch.ElapsedMilliseconds < deadline)
        {
            cancellation.ThrowIfCancellationRequested();
            // Resetting before TryGetNextFrame matters: a frame that arrives after the poll sets
            // the event, and the following Wait returns at once. Resetting after the poll could
            // lose that signal.
            frameArrived.Reset();

            using var frame = framePool.TryGetNextFrame();
            if (frame is null)
            {
                // Waits at most PollMilliseconds or the time left, whichever is smaller: with 30
                // ms left it waits 30. Wait throws on cancellation, which the outer catch turns
                // into a Cancelled result.
                var remaining = deadline - stopwatch.ElapsedMilliseconds;
                if (remaining > 0)
                {
                    frameArrived.Wait((int)Math.Min(PollMilliseconds, remaining), cancellation);
                }

                continue;
            }

            // A ContentSize different from the item size means the source was resized after the
            // item was created. The frame is rejected rather than cropped or scaled.
            var contentSize = frame.ContentSize;
            if (contentSize.Width != expectedSize.Width || contentSize.Height != expectedSize.Height)
            {
                return CaptureResult.Failure(
                    CaptureResultKind.CorruptFrame,
                    request.IsWindow
                        ? "The selected window changed size while the frame was being acquired. Try again."
                        : "The primary display changed size while the frame was being acquired.",
                    request.IsWindow ? "wgc-window-size-changed" : "wgc-size-changed");
            }

            CapturedPixels pixels;
            // Concurrent captures can hold leases on the same device. This lock serializes their
            // use of its immediate context during the copy.
            lock (device.ContextGate)
            {
                pixels = CopySurfaceToCpu(frame.Surface, device.Device, device.Context, contentSize);
            }

            if (request.IsWindow)
            {
                // The window is looked up again after the copy. If it closed in the meantime, the
                // frame is dropped.
                if (!WindowEnumerator.TryRefresh(request.Window!, DisplayEnumerator.GetDisplays(), out var refreshed))
                {
                    return CaptureResult.Failure(
                        CaptureResultKind.UnsupportedSource,
                        "The selected window closed or is no longer eligible for capture.",
                        "wgc-window-closed");
                }

                // Only width and height are compared, so a window that moved but kept its size
                // still passes.
                if (!HasSameCaptureSize(request.Window!, refreshed))
                {
                    return CaptureResult.Failure(
                        CaptureResultKind.CorruptFrame,
                        "The selected window was resized during capture; no stale frame was delivered.",
                        "wgc-window-resized");
                }

                // A frame whose bytes are all zero is reported as Blank instead of being
                // delivered.
                if (IsBlankWindowFrame(pixels.BgraPixels))
                {
                    return CaptureResult.Failure(
                        CaptureResultKind.Blank,
                        "Windows returned a blank frame for this window. The content may be protected or unavailable.",
                        "wgc-window-blank");
                }

                // The frame size has to match one of the window's known rectangles. That rectangle
                // becomes the frame's desktop placement.
                var captureBounds = ResolveWindowCaptureBounds(request.Window!, contentSize);
                if (captureBounds is null)
                {
                    return CaptureResult.Failure(
                        CaptureResultKind.CorruptFrame,
                        "Windows returned a window frame whose physical bounds could not be mapped safely.",
                        "wgc-window-bounds-unmapped");
                }

                // Stopped before being read, so the reported duration covers setup, waiting and
                // the copy.
                stopwatch.Stop();
                var windowFrame = new AcquiredFrame(
                    pixels.BgraPixels,
                    contentSize.Width,
                    contentSize.Height,
                    request.Window!.Display,
                    pixels.PixelFormat,
                    pixels.ColorSpace,
                    alphaMode: "opaque",
                    cursorIncluded: false,
                    stopwatch.ElapsedMilliseconds,
                    request.Window.Display.CaptureScale.ToString("0.###", CultureInfo.InvariantCulture),
                    CaptureSourceKind.Window,
                    request.Window,
                    captureBounds,
                    request.Options,
                    "windows-graphics-capture",
                    linearRgba16FloatPixels: pixels.LinearRgba16FloatPixels);
                return new CaptureResult(CaptureResultKind.Success, "Window frame acquired.", windowFrame, null, false, null);
            }

            stopwatch.Stop();
            // Display frames pass null for the scale text, window, bounds and options, and report
            // the request's display.
            var frameResult = new AcquiredFrame(
                pixels.BgraPixels,
                contentSize.Width,
                contentSize.Height,
                request.Display,
                pixels.PixelFormat,
                pixels.ColorSpace,
                alphaMode: "opaque",
                cursorIncluded: false,
                stopwatch.ElapsedMilliseconds,
                null,
                CaptureSourceKind.Display,
                null,
                null,
                null,
                captureAdapter: "windows-graphics-capture",
                linearRgba16FloatPixels: pixels.LinearRgba16FloatPixels);

            return new CaptureResult(CaptureResultKind.Success, "Frame acquired.", frameResult, null, false, null);
        }

        // Reached only when the deadline passed without a frame ever being returned by
        // TryGetNextFrame.
        return CaptureResult.Failure(
            CaptureResultKind.CorruptFrame,
            request.IsWindow
                ? "Windows Graphics Capture did not deliver a window frame before the bounded wait expired."
                : "Windows Graphics Capture did not deliver a frame before the bounded wait expired.",
            request.IsWindow ? "wgc-window-frame-timeout" : "wgc-frame-timeout");
    }

    /// <summary>
    /// Copies the GPU surface into a CPU staging texture with the same format and the content size,
    /// maps it for reading, and copies row by row into a packed array. Float frames also get a
    /// tone-mapped BGRA copy.
    /// </summary>
    private static CapturedPixels CopySurfaceToCpu(
        IDirect3DSurface surface,
        ID3D11Device device,
        ID3D11DeviceContext context,
        SizeInt32 contentSize)
    {
        using var sourceTexture = GetTexture(surface);
        var description = sourceTexture.Description;
        // Only the two formats this adapter creates pools with are accepted. Anything else throws
        // and ends up as a CorruptFrame result.
        if (description.Format != Format.B8G8R8A8_UNorm && description.Format != Format.R16G16B16A16_Float)
        {
            throw new NotSupportedException("The WGC frame used an unsupported pixel format.");
        }

        // Four 16-bit float channels take 8 bytes per pixel; BGRA8 takes 4.
        var bytesPerPixel = description.Format == Format.R16G16B16A16_Float ? 8 : 4;

        var stagingDescription = new Texture2DDescription
        {
            Format = description.Format,
            Width = unchecked((uint)contentSize.Width),
            Height = unchecked((uint)contentSize.Height),
            MipLevels = 1,
            ArraySize = 1,
            BindFlags = BindFlags.None,
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            MiscFlags = ResourceOptionFlags.None
        };

        using var staging = device.CreateTexture2D(stagingDescription);
        context.CopyResource(staging, sourceTexture);

        var mapped = context.Map(staging, subresource: 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // Checked arithmetic makes oversized frames throw instead of wrapping. A 1920×1080
            // float frame gives 15360-byte rows and 16,588,800 bytes in total.
            var rowBytes = checked(contentSize.Width * bytesPerPixel);
            var pixels = new byte[checked(rowBytes * contentSize.Height)];

            for (var row = 0; row < contentSize.Height; row++)
            {
                // Source rows step by the driver's RowPitch, which can be wider than a packed row.
                // Destination rows are packed at rowBytes.
                var source = IntPtr.Add(mapped.DataPointer, checked(row * (int)mapped.RowPitch));
                Marshal.Copy(source, pixels, checked(row * rowBytes), rowBytes);
            }

            // The float path keeps the raw linear pixels and also tone-maps them to BGRA, so
            // callers always get an 8-bit BGRA buffer.
            if (description.Format == Format.R16G16B16A16_Float)
            {
                return new CapturedPixels(
                    GaldaVio.Imaging.HdrToneMapper.ToSdrBgra(pixels, contentSize.Width, contentSize.Height),
                    pixels,
                    "R16G16B16A16_FLOAT",
                    "scRGB-linear");
            }

            return new CapturedPixels(pixels, null, "B8G8R8A8_UNORM", "sRGB");
        }
        finally
        {
            // Unmapped in the finally block so a failed copy does not leave the staging texture
            // mapped. The using declaration disposes it afterwards.
            context.Unmap(staging, subresource: 0);
        }
    }

    private static bool ShouldUseHighPrecisionCapture(CaptureRequest request)
    {
        // A display with null ColorInfo is treated as not advanced-color.
        return !request.IsWindow && (request.Display.ColorInfo?.IsAdvancedColor ?? false);
    }

    private sealed record CapturedPixels(
        byte[] BgraPixels,
        byte[]? LinearRgba16FloatPixels,
        string PixelFormat,
        string ColorSpace);

    /// <summary>
    /// Holds at most one current device in s_current, guarded by the static Gate. Retiring a device
    /// only detaches it from s_current. It is destroyed once it is retired and has no leases left,
    /// so captures still running keep a valid device until they release it.
    /// </summary>
    private sealed class SharedCaptureDevice
    {
        private static readonly object Gate = new();
        private static SharedCaptureDevice? s_current;

        private readonly DeviceResources _resources;
        private readonly IDXGIDevice _dxgiDevice;
        /// <summary>
        /// Number of live leases. It is changed only while Gate is held.
        /// </summary>
        private int _leases;
        private bool _retired;
        private bool _destroyed;

        /// <summary>
        /// Per-device lock that serializes immediate-context work across leases.
        /// </summary>
        public object ContextGate { get; } = new();

        private SharedCaptureDevice(
            DeviceResources resources,
            IDXGIDevice dxgiDevice,
            IDirect3DDevice winRtDevice)
        {
            _resources = resources;
            _dxgiDevice = dxgiDevice;
            WinRtDevice = winRtDevice;
        }

        public ID3D11Device Device => _resources.Device;

        public ID3D11DeviceContext Context => _resources.Context;

        public IDirect3DDevice WinRtDevice { get; }

        /// <summary>
        /// If the current device reports a failed removed reason, it is retired first. A new device
        /// is created when none is current, and the lease count is raised. Two overlapping captures
        /// therefore share one device with two leases.
        /// </summary>
        public static CaptureDeviceLease Acquire()
        {
            lock (Gate)
            {
                var current = s_current;
                if (current is not null && current.Device.DeviceRemovedReason.Failure)
                {
                    RetireLocked(current);
                }

                s_current ??= Create();
                s_current._leases++;
                return new CaptureDeviceLease(s_current);
            }
        }

        /// <summary>
        /// Example: leases A and B share a device. B releases with retire, so s_current is cleared
        /// but one lease remains and nothing is destroyed. A then releases with Keep, finds the
        /// device retired with zero leases, and destroys it.
        /// </summary>
        public void Release(bool retire)
        {
            lock (Gate)
            {
                _leases--;
                if (retire)
                {
                    RetireLocked(this);
                    return;
                }

                if (_retired && _leases == 0)
                {
                    Destroy();
                }
            }
        }

        /// <summary>
        /// Calling it again on an already retired device only tries the destroy once more.
        /// Destruction always waits for the lease count to reach zero.
        /// </summary>
        private static void RetireLocked(SharedCaptureDevice device)
        {
            if (ReferenceEquals(s_current, device))
            {
                s_current = null;
            }

            if (device._retired)
            {
                if (device._leases == 0)
                {
                    device.Destroy();
                }

                return;
            }

            device._retired = true;
            if (device._leases == 0)
            {
                device.Destroy();
            }
        }

        /// <summary>
        /// Turns on multithread protection when the device supports it. If a later step fails, the
        /// resources built so far are disposed before the exception is rethrown.
        /// </summary>
        private static SharedCaptureDevice Create()
        {
            var resources = CreateDeviceWithStage();
            try
            {
                using (var multithread = resources.Device.QueryInterfaceOrNull<ID3D11Multithread>())
                {
                    multithread?.SetMultithreadProtected(true);
                }

                var dxgiDevice = CreateDxgiDevice(resources.Device);
                try
                {
                    return new SharedCaptureDevice(resources, dxgiDevice, CreateWinRtDevice(dxgiDevice));
                }
                catch
                {
                    dxgiDevice.Dispose();
                    throw;
                }
            }
            catch
            {
                resources.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The flag makes repeated calls harmless. The WinRT wrapper is disposed first, then the
        /// DXGI interface, then the context and device.
        /// </summary>
        private void Destroy()
        {
            if (_destroyed)
            {
                return;
            }

            _destroyed = true;
            WinRtDevice.Dispose();
            _dxgiDevice.Dispose();
            _resources.Dispose();
        }
    }

    /// <summary>
    /// One capture's claim on the shared device. Keep decides whether Dispose releases normally or
    /// retires the device. A second Dispose does nothing.
    /// </summary>
    private sealed class CaptureDeviceLease : IDisposable
    {
        private readonly SharedCaptureDevice _device;
        private bool _keep;
        private bool _released;

        public CaptureDeviceLease(SharedCaptureDevice device)
        {
            _device = device;
        }

        public ID3D11Device Device => _device.Device;

        public ID3D11DeviceContext Context => _device.Context;

        public IDirect3DDevice WinRtDevice => _device.WinRtDevice;

        public object ContextGate => _device.ContextGate;

        public void Keep()
        {
            _keep = true;
        }

        public void Dispose()
        {
            if (_released)
            {
                return;
            }

            _released = true;
            _device.Release(retire: !_keep);
        }
    }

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
            // The context is disposed before the device that created it.
            Context.Dispose();
            Device.Dispose();
        }
    }

    /// <summary>
    /// Display is always set; for a window it is the window's own display. IsWindow depends only on
    /// whether Window is present.
    /// </summary>
    private sealed record CaptureRequest(
        DisplayDescriptor Display,
        IntPtr NativeHandle,
        WindowDescriptor? Window = null,
        WindowCaptureOptions? Options = null)
    {
        public bool IsWindow => Window is not null;

        public static CaptureRequest ForDisplay(DisplayDescriptor display)
        {
            return new CaptureRequest(display, display.MonitorHandle);
        }

        public static CaptureRequest ForWindow(WindowDescriptor window, WindowCaptureOptions options)
        {
            return new CaptureRequest(window.Display, window.Handle, window, options);
        }
    }

    /// <summary>
    /// Tags the exception with its stage and rethrows with throw; so the original stack trace is
    /// kept. Code that reads only the stage variable still sees "d3d-device-create".
    /// </summary>
    private static DeviceResources CreateDeviceWithStage()
    {
        try
        {
            return CreateDevice();
        }
        catch (Exception exception)
        {
            exception.Data["capture-stage"] = "d3d-device-create";
            throw;
        }
    }

    private static bool IsGraphicsCaptureSupported()
    {
        try
        {
            return GraphicsCaptureSession.IsSupported();
        }
        catch (Exception exception)
        {
            exception.Data["capture-stage"] = "wgc-support-query";
            throw;
        }
    }

    /// <summary>
    /// Asks the interop factory for a capture item for a window or monitor handle, and returns null
    /// when it gives a zero pointer. The managed wrapper is created first, then the factory's
    /// reference on the raw pointer is released.
    /// </summary>
    internal static GraphicsCaptureItem? CreateCaptureItem(IntPtr nativeHandle, bool window)
    {
        try
        {
            var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
            var itemPointer = window
                ? interop.CreateForWindow(nativeHandle, in GraphicsCaptureItemGuid)
                : interop.CreateForMonitor(nativeHandle, in GraphicsCaptureItemGuid);
            if (itemPointer == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return GraphicsCaptureItem.FromAbi(itemPointer);
            }
            finally
            {
                Marshal.Release(itemPointer);
            }
        }
        catch (Exception exception)
        {
            exception.Data["capture-stage"] = "capture-item-factory";
            throw;
        }
    }

    private static IDXGIDevice CreateDxgiDevice(ID3D11Device device)
    {
        try
        {
            return device.QueryInterface<IDXGIDevice>();
        }
        catch (Exception exception)
        {
            exception.Data["capture-stage"] = "d3d-dxgi-query";
            throw;
        }
    }

    internal static IDirect3DDevice CreateWinRtDevice(IDXGIDevice dxgiDevice)
    {
        try
        {
            // A negative HRESULT is turned into an exception by ThrowExceptionForHR. That
            // exception is tagged below like the others.
            var result = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var devicePointer);
            if (result < 0)
            {
                Marshal.ThrowExceptionForHR(result);
            }

            try
            {
                // The wrapper is built before the raw pointer from the native call is released.
                return MarshalInterface<IDirect3DDevice>.FromAbi(devicePointer);
            }
            finally
            {
                Marshal.Release(devicePointer);
            }
        }
        catch (Exception exception)
        {
            exception.Data["capture-stage"] = "d3d-winrt-bridge";
            throw;
        }
    }

    private static bool HasSameCaptureSize(
        WindowDescriptor original,
        WindowDescriptor refreshed)
    {
        return original.CaptureBounds.Width == refreshed.CaptureBounds.Width
            && original.CaptureBounds.Height == refreshed.CaptureBounds.Height;
    }

    /// <summary>
    /// Steps four bytes at a time over BGRA pixels and returns false at the first nonzero byte. An
    /// empty array counts as blank.
    /// </summary>
    private static bool IsBlankWindowFrame(byte[] pixels)
    {
        for (var index = 0; index < pixels.Length; index += 4)
        {
            if (pixels[index] != 0
                || pixels[index + 1] != 0
                || pixels[index + 2] != 0
                || pixels[index + 3] != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Tries the candidate rectangles in order and returns the first whose size equals the frame.
    /// If a 800×600 frame does not match ExtendedFrameBounds but matches WindowBounds, WindowBounds
    /// is returned.
    /// </summary>
    private static DesktopPhysicalRect? ResolveWindowCaptureBounds(
        WindowDescriptor window,
        SizeInt32 frameSize)
    {
        foreach (var candidate in new[]
                 {
                     window.ExtendedFrameBounds,
                     window.WindowBounds,
                     window.ContentBounds
                 })
        {
            if (candidate.Width == frameSize.Width
                && candidate.Height == frameSize.Height)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Maps the HRESULT to a result kind and message; codes not listed become CorruptFrame. The
    /// detail is "stage:HRESULT as eight hex digits:elapsed milliseconds".
    /// </summary>
    private static CaptureResult ClassifyComFailure(
        COMException exception,
        long durationMilliseconds,
        string captureStage,
        bool isWindow)
    {
        // The unchecked cast lets a negative int HResult be compared with the unsigned hex
        // literals.
        var hresult = unchecked((uint)exception.HResult);
        var kind = hresult switch
        {
            0x80070005 => CaptureResultKind.PermissionDenied,
            0x887A0005 or 0x887A0006 or 0x887A0007 or 0x887A0008 => CaptureResultKind.DeviceUnavailable,
            0x80004002 => CaptureResultKind.UnsupportedSource,
            _ => CaptureResultKind.CorruptFrame
        };
        var safeMessage = kind switch
        {
            CaptureResultKind.PermissionDenied => isWindow
                ? "Windows denied access to the requested window capture."
                : "Windows denied access to the display capture.",
            CaptureResultKind.DeviceUnavailable => "The graphics device became unavailable during capture.",
            CaptureResultKind.UnsupportedSource => isWindow
                ? "This window cannot be captured through Windows Graphics Capture."
                : "This display cannot be captured through Windows Graphics Capture.",
            _ => "Windows Graphics Capture failed before a validated frame was available."
        };

        return new CaptureResult(
            kind,
            safeMessage,
            null,
            null,
            false,
            $"{captureStage}:{hresult.ToString("X8", CultureInfo.InvariantCulture)}:{durationMilliseconds.ToString(CultureInfo.InvariantCulture)}");
    }

    private static bool HasValidDimensions(int width, int height)
    {
        // Both sides must be between 1 and 16384 inclusive: 0×1080 or 20000×1080 fail.
        return width > 0 && height > 0 && width <= 16384 && height <= 16384;
    }

    /// <summary>
    /// Gets the surface's Direct3D texture through its DXGI access interface. The returned wrapper
    /// owns the pointer, and CopySurfaceToCpu disposes it with using.
    /// </summary>
    internal static ID3D11Texture2D GetTexture(IDirect3DSurface surface)
    {
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        var texturePointer = access.GetInterface(in ID3D11Texture2DGuid);
        if (texturePointer == IntPtr.Zero)
        {
            throw new NotSupportedException("The WGC surface did not expose a Direct3D texture.");
        }

        return new ID3D11Texture2D(texturePointer);
    }

    /// <summary>
    /// Returns an HRESULT and hands back a raw WinRT device pointer, which CreateWinRtDevice wraps
    /// and then releases.
    /// </summary>
    [DllImport("d3d11.dll", CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(
        IntPtr dxgiDevice,
        out IntPtr graphicsDevice);

    /// <summary>
    /// Interface IDs passed to the item factory and to GetInterface to request the matching
    /// interfaces.
    /// </summary>
    private static readonly Guid GraphicsCaptureItemGuid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid ID3D11Texture2DGuid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    /// <summary>
    /// COM interop declaration. Method order must follow the native vtable after IUnknown.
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

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface(in Guid iid);
    }
}
