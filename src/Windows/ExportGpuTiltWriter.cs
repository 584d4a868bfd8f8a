/*
 * Carries export video frames from a drawing Direct3D 11 device to a second device on the same
 * adapter that feeds the MP4 writer, through a ring of three shared BGRA textures. For each frame,
 * the caller's thread takes a free slot, fills that slot's texture, hands it to the encoder side
 * through its keyed mutex, and queues a small Frame record. The texture is filled by uploading
 * pixels, by copying a given texture, or by copying what the tilt stage rendered. A background
 * thread takes the frames in order, writes each texture to the encoder and frees its slot. A
 * failure on that thread is stored and rethrown on the caller's next call, and writing audio or
 * finalizing first drains all queued video.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Runtime.ExceptionServices;
using Vortice.Direct3D;
using D3D11 = Vortice.Direct3D11.D3D11;
using GaldaVio.Core;
using GaldaVio.Imaging;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace GaldaVio.Windows;

internal sealed class ExportGpuTiltWriter : IRecordingVideoFrameWriter
{
    /// <summary>
    /// Both the free-slot semaphore and the frame queue are bounded by this, so at most three
    /// frames sit between drawing and encoding.
    /// </summary>
    private const int RingSize = 3;
    /// <summary>
    /// Blocking waits are cut into 50 ms slices so that a failure stored by the worker is rethrown
    /// instead of blocking the caller indefinitely.
    /// </summary>
    private const int WaitSliceMilliseconds = 50;
    /// <summary>
    /// The drawing side acquires with key 0 and releases with key 1, and the encoder does the
    /// reverse, so ownership of each ring texture alternates between the two devices.
    /// </summary>
    private const ulong DrawKey = 0;
    private const ulong EncodeKey = 1;

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11Device _encoderDevice;
    private readonly ID3D11DeviceContext _encoderContext;
    private readonly MediaFoundationMp4Writer _writer;
    private readonly int _encodeWidth;
    private readonly int _encodeHeight;
    /// <summary>
    /// Slots are created lazily by RingTexture and recreated when the frame size changes.
    /// </summary>
    private readonly RingEntry[] _ring = new RingEntry[RingSize];
    /// <summary>
    /// A permit is taken by the caller before drawing and released by the worker after encoding, or
    /// by the caller if drawing throws.
    /// </summary>
    private readonly SemaphoreSlim _freeRing = new(RingSize, RingSize);
    private readonly BlockingCollection<Frame> _frames = new(RingSize);
    private readonly Thread _worker;
    /// <summary>
    /// Round-robin slot index, read and advanced only on the caller's thread.
    /// </summary>
    private int _nextRing;
    private SkiaGpuHandoff? _handoff;
    /// <summary>
    /// Makes sure the surface is created only once, even if that attempt returned null.
    /// </summary>
    private bool _handoffTried;
    /// <summary>
    /// Written by the worker and read by the caller's thread; only the first failure is kept.
    /// </summary>
    private volatile ExceptionDispatchInfo? _failure;
    /// <summary>
    /// Once set, the queue is complete for adding, so no further video frames can be queued.
    /// </summary>
    private bool _drained;
    private bool _disposed;

    /// <summary>
    /// Takes ownership of both devices and the writer, and starts the worker before the first frame
    /// arrives.
    /// </summary>
    private ExportGpuTiltWriter(ID3D11Device device, ID3D11Device encoderDevice,
        MediaFoundationMp4Writer writer, int encodeWidth, int encodeHeight)
    {
        _device = device;
        _context = device.ImmediateContext;
        _encoderDevice = encoderDevice;
        _encoderContext = encoderDevice.ImmediateContext;
        _writer = writer;
        _encodeWidth = encodeWidth;
        _encodeHeight = encodeHeight;
        // The stage renders on the drawing device, so a texture it returns can be copied with the
        // drawing context.
        Stage = new RecordingTilt3DStage(device);
        _worker = new Thread(Encode) { IsBackground = true, Name = "GaldaVio export GPU encode" };
        _worker.Start();
    }

    public RecordingTilt3DStage Stage { get; }

    public static bool Applies(RecordingEditState state) =>
        NvencH264Encoder.GpuEnabled
        && state.Uses3DStage
        && state.PostProcessing.IsIdentity
        // The ring is opaque BGRA; an alpha project belongs to one of the
        // alpha pipelines.
        && !RecordingExportContainers.ProjectHasAlpha(state)
        && (!state.Webcam.Visible || !RecordingWebcamFrameSource.Exists(state.Source.FilePath));

    /// <summary>
    /// Returns null rather than throwing when no preferred device, second device or GPU writer can
    /// be made. Whatever was created but not handed to the constructor is disposed in the finally
    /// block.
    /// </summary>
    public static ExportGpuTiltWriter? TryOpen(
        string path,
        RecordingEditVideoOutputPlan plan,
        RecordingOptions options,
        RecordingAudioOutputFormat? audioFormat)
    {
        ArgumentNullException.ThrowIfNull(options);
        var device = RecordingCinematicGpuAccumulator.CreatePreferredDevice();
        if (device is null)
            return null;
        ID3D11Device? encoderDevice = null;
        MediaFoundationMp4Writer? writer = null;
        try
        {
            // A second device on the same adapter feeds the encoder.
            encoderDevice = CreateDeviceOnSameAdapter(device);
            if (encoderDevice is null)
                return null;
            // The encoder device is used from two threads: the caller opens shared textures on it,
            // and the worker writes through its immediate context.
            using (var multithread = encoderDevice.QueryInterfaceOrNull<ID3D11Multithread>())
                multithread?.SetMultithreadProtected(true);
            var effective = options.Normalize();
            var encoderSettings = effective.ResolveEncoderSettings(
                plan.EncodeWidth, plan.EncodeHeight);
            writer = MediaFoundationMp4Writer.TryCreateForGpu(path,
                plan.EncodeWidth, plan.EncodeHeight, encoderSettings, audioFormat, encoderDevice, true);
            if (writer is null)
                return null;
            var result = new ExportGpuTiltWriter(device, encoderDevice, writer,
                plan.EncodeWidth, plan.EncodeHeight);
            // Ownership has passed to the new instance, so the finally block must not dispose
            // these.
            device = null;
            encoderDevice = null;
            writer = null;
            return result;
        }
        finally
        {
            writer?.Dispose();
            encoderDevice?.Dispose();
            device?.Dispose();
        }
    }

    /// <summary>
    /// Puts the export frame's pixels onto a ring texture and hands it to the
    /// encoder thread. When <paramref name="tilt"/> returns a texture that
    /// already holds the frame (the GPU tilt), that texture is copied instead.
    /// </summary>
    public void WriteComposed(Func<RecordingTilt3DStage, ID3D11Texture2D?> tilt,
        byte[] pixels, int width, int height, int stride, long time, long duration) =>
        WriteComposed(tilt, pixels, null, width, height, stride, time, duration);

    /// <summary>
    /// Copies the export frame from a texture on the drawing device onto a ring
    /// texture and hands it to the encoder thread, unless <paramref name="tilt"/>
    /// returns a texture that already holds the frame.
    /// </summary>
    public void WriteComposed(Func<RecordingTilt3DStage, ID3D11Texture2D?> tilt,
        ID3D11Texture2D frame, int width, int height, long time, long duration) =>
        WriteComposed(tilt, null, frame, width, height, 0, time, duration);

    /// <summary>
    /// Checks for disposal and stored failures, waits for a free slot and picks the next one, sizes
    /// its texture, lets the tilt render, then fills the texture while holding the draw key. Only
    /// then is the frame queued for the worker.
    /// </summary>
    private void WriteComposed(Func<RecordingTilt3DStage, ID3D11Texture2D?> tilt,
        byte[]? pixels, ID3D11Texture2D? frame, int width, int height, int stride,
        long time, long duration)
    {
        ArgumentNullException.ThrowIfNull(tilt);
        ObjectDisposedException.ThrowIf(_disposed, this);
        ThrowIfFailed();
        while (!_freeRing.Wait(WaitSliceMilliseconds))
            ThrowIfFailed();
        var ringIndex = _nextRing;
        _nextRing = (_nextRing + 1) % RingSize;
        try
        {
            // A size change disposes and recreates only this slot's texture.
            var ring = RingTexture(ringIndex, width, height);
            var tilted = tilt(Stage);
            // With no practical timeout, this waits until the encoder has released the texture
            // back with the draw key.
            ring.DrawMutex.AcquireSync(DrawKey, int.MaxValue);
            try
            {
                if (tilted is not null)
                    // Same device: a queued GPU copy, still inside this lock, so
                    // the draw mutex covers the tilt's rendering too.
                    _context.CopyResource(ring.Drawn, tilted);
                else if (frame is not null)
                    _context.CopyResource(ring.Drawn, frame);
                else
                    Upload(ring.Drawn, pixels!, width, height, stride);
            }
            finally
            {
                // After this release, only the encoder side's acquire with key 1 can take the
                // texture.
                ring.DrawMutex.ReleaseSync(EncodeKey);
            }
        }
        catch
        {
            _freeRing.Release();
            throw;
        }
        var queued = new Frame(ringIndex, width, height, time, duration);
        while (!_frames.TryAdd(queued, WaitSliceMilliseconds))
            ThrowIfFailed();
    }

    /// <summary>
    /// A plain BGRA frame at encode size; a width of 1920 gives a stride of 7680. The tilt callback
    /// returns null, so the pixels are uploaded.
    /// </summary>
    public void WriteFrame(byte[] bgraPixels, long sampleTime100Ns, long sampleDuration100Ns) =>
        WriteComposed(_ => null, bgraPixels, _encodeWidth, _encodeHeight,
            _encodeWidth * 4, sampleTime100Ns, sampleDuration100Ns);

    /// <summary>
    /// Draining completes the frame queue, so every video frame must be written before the first
    /// audio chunk.
    /// </summary>
    public void WriteAudio(RecordingAudioChunk chunk)
    {
        DrainVideo();
        _writer.WriteAudio(chunk);
    }

    public void FinalizeFile()
    {
        DrainVideo();
        _writer.FinalizeFile();
    }

    /// <summary>
    /// The Skia surface on the drawing device, created on first use; null when
    /// it could not be created or its size differs from the requested one.
    /// </summary>
    public SkiaGpuHandoff? Handoff(int width, int height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The surface is created for the first requested size. A later call with another size gets
        // null rather than a new surface.
        if (!_handoffTried)
        {
            _handoffTried = true;
            _handoff = SkiaGpuHandoff.TryCreate(_device, width, height);
        }
        var handoff = _handoff;
        return handoff is not null && handoff.Width == width && handoff.Height == height
            ? handoff : null;
    }

    /// <summary>
    /// Runs until the queue is completed and empty. After a failure it keeps consuming but skips
    /// encoding, still returning each permit so that waiting callers are not left blocked.
    /// </summary>
    private void Encode()
    {
        foreach (var frame in _frames.GetConsumingEnumerable())
        {
            try
            {
                if (_failure is not null)
                    continue;
                _writer.CollectWhenFull();
                var ring = _ring[frame.Ring];
                // Waits for the caller's release with the encode key.
                ring.EncodeMutex.AcquireSync(EncodeKey, int.MaxValue);
                try
                {
                    _writer.WriteTexture(_encoderContext, ring.Encoded,
                        cropLeft: 0, cropTop: 0, frame.Width, frame.Height,
                        frame.Time, frame.Duration);
                }
                finally
                {
                    // Hands the texture back to the drawing side so the slot can be filled again.
                    ring.EncodeMutex.ReleaseSync(DrawKey);
                }
            }
            catch (Exception exception)
            {
                if (_failure is null)
                    _failure = ExceptionDispatchInfo.Capture(exception);
            }
            finally
            {
                // Each dequeued frame returns exactly one permit, whether it was encoded, skipped
                // or failed.
                _freeRing.Release();
            }
        }
    }

    /// <summary>
    /// Can be called more than once: only the first call completes the queue and joins the worker,
    /// so every queued frame reaches the writer. Each call then rethrows any stored failure.
    /// </summary>
    private void DrainVideo()
    {
        if (!_drained)
        {
            _drained = true;
            _frames.CompleteAdding();
            _worker.Join();
        }
        ThrowIfFailed();
    }

    private void ThrowIfFailed() => _failure?.Throw();

    /// <summary>
    /// Reuses the slot when its size matches. Otherwise a new shared texture is created on the
    /// drawing device and opened on the encoder device through its shared handle.
    /// </summary>
    private RingEntry RingTexture(int index, int width, int height)
    {
        const Vortice.DXGI.Format bgra = Vortice.DXGI.Format.B8G8R8A8_UNorm;
        const BindFlags renderAndSource = BindFlags.RenderTarget | BindFlags.ShaderResource;
        const ResourceOptionFlags shared = ResourceOptionFlags.SharedKeyedMutex;
        var existing = _ring[index];
        if (existing is not null)
        {
            if (existing.Width == width && existing.Height == height)
                return existing;
            existing.Dispose();
            // Cleared first, so a failed creation leaves an empty slot rather than a disposed
            // entry.
            _ring[index] = null!;
        }
        ID3D11Texture2D? drawn = null;
        IDXGIKeyedMutex? drawMutex = null;
        ID3D11Texture2D? encoded = null;
        try
        {
            var description = new Texture2DDescription(bgra, (uint)width, (uint)height, 1, 1,
                renderAndSource, ResourceUsage.Default, 0, 1, 0, shared);
            drawn = _device.CreateTexture2D(description);
            drawMutex = drawn.QueryInterface<IDXGIKeyedMutex>();
            using var resource = drawn.QueryInterface<IDXGIResource>();
            encoded = _encoderDevice.OpenSharedResource<ID3D11Texture2D>(resource.SharedHandle);
            var ring = new RingEntry(drawn, drawMutex, encoded,
                encoded.QueryInterface<IDXGIKeyedMutex>(), width, height);
            // From here the RingEntry owns these objects; the finally block disposes only what a
            // failed creation left behind.
            drawn = null;
            drawMutex = null;
            encoded = null;
            _ring[index] = ring;
            return ring;
        }
        finally
        {
            encoded?.Dispose();
            drawMutex?.Dispose();
            drawn?.Dispose();
        }
    }

    private unsafe void Upload(ID3D11Texture2D texture, byte[] pixels,
        int width, int height, int stride)
    {
        // The array is pinned for the copy, and rows are read with the given stride, so it must
        // hold at least stride × height bytes.
        fixed (byte* pointer = pixels)
            _context.UpdateSubresource(texture, 0, new Box(0, 0, 0, width, height, 1),
                (nint)pointer, (uint)stride, 0u);
    }

    private static ID3D11Device? CreateDeviceOnSameAdapter(ID3D11Device device)
    {
        using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        // An explicit adapter requires the Unknown driver type. The returned context is discarded
        // because ImmediateContext is read later.
        var result = D3D11.D3D11CreateDevice(adapter.NativePointer, DriverType.Unknown,
            DeviceCreationFlags.BgraSupport,
            [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0],
            out var created, out var context);
        context?.Dispose();
        if (result.Failure)
        {
            created?.Dispose();
            return null;
        }
        return created;
    }

    /// <summary>
    /// Stops the worker first so that nothing touches the ring while it is being torn down. The
    /// remaining objects are released in the finally block, even if disposing the writer throws.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            if (!_drained)
            {
                _drained = true;
                _frames.CompleteAdding();
                _worker.Join();
            }
            _writer.Dispose();
        }
        finally
        {
            Stage.Dispose();
            _handoff?.Dispose();
            foreach (var ring in _ring)
                ring?.Dispose();
            _frames.Dispose();
            _freeRing.Dispose();
            _encoderContext.Dispose();
            _encoderDevice.Dispose();
            _context.Dispose();
            _device.Dispose();
        }
    }

    /// <summary>
    /// Carries a ring slot index plus the size and timing that the worker passes to the writer.
    /// </summary>
    private readonly record struct Frame(int Ring, int Width, int Height, long Time, long Duration);

    /// <summary>
    /// One shared texture viewed from both devices: Drawn on the drawing device and Encoded on the
    /// encoder device, each with its own keyed-mutex interface.
    /// </summary>
    private sealed class RingEntry(ID3D11Texture2D drawn, IDXGIKeyedMutex drawMutex,
        ID3D11Texture2D encoded, IDXGIKeyedMutex encodeMutex, int width, int height) : IDisposable
    {
        public ID3D11Texture2D Drawn { get; } = drawn;
        public IDXGIKeyedMutex DrawMutex { get; } = drawMutex;
        public ID3D11Texture2D Encoded { get; } = encoded;
        public IDXGIKeyedMutex EncodeMutex { get; } = encodeMutex;
        public int Width { get; } = width;
        public int Height { get; } = height;

        public void Dispose()
        {
            // The encoder-side views are released before the drawing-side texture they were opened
            // from.
            EncodeMutex.Dispose();
            Encoded.Dispose();
            DrawMutex.Dispose();
            Drawn.Dispose();
        }
    }
}
