using System.Diagnostics;
using System.Runtime.InteropServices;
using SkiaSharp;
using Vortice.Direct3D;
using Vortice.Direct3D12;
using Vortice.DXGI;

namespace GaldaVio.Imaging;

// The overlay's frame is a CPU buffer the rest of the app paints into, and
// Skia draws straight onto it. When a Direct3D 12 device is available the
// drawing runs on the GPU, otherwise it runs on the CPU over the same memory.
//
// A finished frame must still exist as a pixel buffer, so once a frame is
// drawn on the GPU it is read back into that buffer, or, when the transfer
// can hand it off, copied straight into a shared resource.
internal static class SkiaGpu
{
    private const int MaximumSurfaces = 4;

    private static readonly object Gate = new();

    private static readonly List<(int Width, int Height, bool Srgb, SKSurface Surface)> Surfaces = [];
    private static readonly SKColorSpace Srgb = SKColorSpace.CreateSrgb();
    private static readonly Lazy<GpuContext?> Context = new(Create, LazyThreadSafetyMode.ExecutionAndPublication);

    [ThreadStatic]
    private static int _depth;

    [ThreadStatic]
    private static SkiaGpuFrame? _frame;

    private static readonly bool Disabled = string.Equals(
        Environment.GetEnvironmentVariable("GALDAVIO_SKIA_GPU"),
        "0",
        StringComparison.Ordinal);

    public static bool Available => !Disabled && Context.Value is not null;

    public static string Describe()
    {
        if (Disabled)
        {
            return "off";
        }

        var context = Context.Value;
        return context is null ? "unavailable" : context.Adapter.Description1.Description;
    }

    // Draws into the buffer. The buffer must already hold the result of the
    // previous drawing when loadExisting is set, which is how several layers
    // are painted over one frame one after another.
    public static unsafe void Draw(
        byte[] pixels,
        int width,
        int height,
        int stride,
        SKAlphaType alphaType,
        bool loadExisting,
        Action<SKCanvas> draw,
        bool srgb = false)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        ArgumentNullException.ThrowIfNull(draw);

        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, alphaType, srgb ? Srgb : null);

        // A pixel-sharing draw inside a frame being built keeps painting on
        // the same surface, so the frame is read back once instead of being
        // read back and drawn up again the way a new surface has to start.
        var shared = _frame;
        // Only the outermost call on this thread joins the open frame; a call made from inside a
        // frame's draw callback falls through to the CPU path instead of re-entering the same
        // surface.
        if (shared is not null && shared.Pixels == pixels && _depth == 0)
        {
            lock (Gate)
            {
                // The shared frame's recorded Info is used to settle into the
                // same pixels, so a caller with a different Info flushes the
                // frame first. When the frame accepts any alpha type, a
                // difference in alpha type alone is allowed and the frame
                // takes the latest one.
                if (shared.Info != info && (
                    !shared.AnyAlpha ||
                    shared.Info.WithAlphaType(alphaType) != info))
                {
                    shared.Flush();
                }
                else if (shared.Stride == stride)
                {
                    _depth++;
                    try
                    {
                        shared.Draw(loadExisting, draw, alphaType);
                    }
                    finally
                    {
                        _depth--;
                    }
                    return;
                }
                else
                {
                    shared.Flush();
                }
            }
        }

        fixed (byte* memory = pixels)
        {
            var mapped = (nint)memory;
            // Inside a GPU draw callback _depth is above zero, so a nested Draw runs on the CPU
            // over the mapped memory rather than taking the Gate-held pool again and reusing a
            // surface whose canvas is mid-drawing.
            var context = Disabled || _depth > 0 ? null : Context.Value;
            if (context is not null && TryDrawOnGpu(context, info, mapped, stride, loadExisting, draw))
            {
                return;
            }

            using var bitmap = new SKBitmap();
            if (!bitmap.InstallPixels(info, mapped, stride))
            {
                throw new InvalidOperationException("Could not map the BGRA frame for drawing.");
            }

            using var canvas = new SKCanvas(bitmap);
            if (!loadExisting)
            {
                canvas.Clear(SKColors.Transparent);
            }

            draw(canvas);
            canvas.Flush();
        }
    }

    // Opens a frame over its pixels. Every drawing until it closes lands on
    // one surface and the pixels are read back once, when the frame is
    // flushed, instead of once per roundtrip. Null when there is no GPU or a
    // frame is already open.
    public static SkiaGpuFrame? BeginFrame(
        byte[] pixels,
        int width,
        int height,
        int stride,
        SKAlphaType alphaType,
        bool anyAlpha = false)
    {
        ArgumentNullException.ThrowIfNull(pixels);

        if (Disabled || _frame is not null || _depth > 0)
        {
            return null;
        }

        var context = Context.Value;
        if (context is null)
        {
            return null;
        }

        SKSurface? surface;
        lock (Gate)
        {
            // The frame always leases a non-sRGB surface, and the frame's Info carries no color
            // space, so a Draw with srgb set never matches the frame and flushes it instead.
            surface = SurfaceFor(context, width, height, false);
            if (surface is null)
            {
                return null;
            }

            // Leased until the frame closes, so nothing else can be handed
            // the surface while it is in use and overwrite what it holds.
            Surfaces.RemoveAll(entry => entry.Surface == surface);
        }

        _frame = new SkiaGpuFrame(
            pixels,
            new SKImageInfo(width, height, SKColorType.Bgra8888, alphaType),
            stride,
            surface,
            leased =>
            {
                lock (Gate)
                {
                    // The pool can refill while the frame is open, so on return it may already
                    // hold MaximumSurfaces entries; the leased surface is then disposed rather
                    // than pushing the pool past its limit.
                    if (Surfaces.Count >= MaximumSurfaces)
                    {
                        // The pool is full, so the surface is given up
                        // instead of kept.
                        DisposeSurface(context, leased);
                        return;
                    }

                    Surfaces.Add((width, height, false, leased));
                }
            },
            anyAlpha);
        return _frame;
    }

    // Copies the GPU frame back into its pixels buffer so the finished image
    // is read on the CPU. The frame stays open, so the buffer can be seen
    // while a frame is being built.
    public static void Settle(byte[] pixels)
    {
        var frame = _frame;
        if (frame is not null && frame.Pixels == pixels)
        {
            lock (Gate)
            {
                frame.Flush();
            }
        }
    }

    public static bool InFrame(byte[] pixels)
    {
        var frame = _frame;
        return frame is not null && frame.Pixels == pixels;
    }

    internal static void EndFrame(SkiaGpuFrame frame)
    {
        if (_frame != frame)
        {
            return;
        }

        // Cleared before the flush, so if the readback throws the thread still has no open frame
        // and a later BeginFrame can start one.
        _frame = null;
        lock (Gate)
        {
            frame.Flush();
        }
    }

    // The GPU device, when there is a transfer and the device runs on the
    // adapter with the given LUID.
    internal static ID3D12Device? HandoffDevice(long adapterLuid)
    {
        var context = Disabled ? null : Context.Value;
        return context?.Transfer is not null && context.Device.AdapterLuid == adapterLuid
            ? context.Device
            : null;
    }

    // Copies the open frame onto the shared resource when the frame can be
    // handed off. False leaves the frame on the readback path.
    internal static bool TryCopyOut(
        SkiaGpuFrame frame, ID3D12Resource destination, ID3D12Fence read, ulong readValue,
        ID3D12Fence filled, ulong filledValue)
    {
        // Only the frame open on this thread can be copied out; a stale or foreign frame returns
        // false and stays on the readback path.
        if (_frame != frame || Context.Value?.Transfer is not { } transfer)
        {
            return false;
        }

        lock (Gate)
        {
            // CanHandOff is false for an unpremultiplied frame, so such a frame is always read
            // back instead of copied out.
            if (!frame.CanHandOff || !transfer.TryCopyOut(frame.Surface, destination, read, readValue, filled, filledValue))
            {
                return false;
            }

            // After a successful copy the surface contents are no longer owed to the buffer, so
            // the frame drops them and the next draw reloads or clears.
            frame.HandedOff();
            return true;
        }
    }

    // Waits until the transfer is idle. Does nothing when the GPU context
    // was never created or has no transfer.
    internal static void WaitIdle()
    {
        // IsValueCreated is checked first so that waiting never forces the device to be created
        // just to find nothing to wait on.
        if (!Context.IsValueCreated || Context.Value?.Transfer is not { } transfer)
        {
            return;
        }

        lock (Gate)
        {
            transfer.WaitIdle();
        }
    }

    private static bool TryDrawOnGpu(
        GpuContext context,
        SKImageInfo info,
        nint pixels,
        int stride,
        bool loadExisting,
        Action<SKCanvas> draw)
    {
        lock (Gate)
        {
            // Surfaces are chosen by size and color space only; the frame's alpha type does not
            // take part, and every pooled surface is premultiplied.
            var surface = SurfaceFor(context, info.Width, info.Height, info.ColorSpace is not null);
            if (surface is null)
            {
                return false;
            }

            var canvas = surface.Canvas;
            if (loadExisting)
            {
                // With loadExisting the buffer's current pixels are drawn in with Src blending,
                // which replaces the surface's stale contents exactly instead of blending over
                // them.
                using var source = Upload(info, pixels, stride);
                using var copy = new SKPaint { BlendMode = SKBlendMode.Src };
                canvas.DrawImage(source, 0, 0, SKSamplingOptions.Default, copy);
            }
            else
            {
                canvas.Clear(SKColors.Transparent);
            }

            // Save before the callback and RestoreToCount(1) after it undo any clip or transform
            // the callback left, so the next user of this pooled surface starts from an untouched
            // canvas.
            canvas.Save();
            _depth++;
            try
            {
                draw(canvas);
            }
            finally
            {
                _depth--;
                canvas.RestoreToCount(1);
            }

            // The read happens inside the lock, so no other thread can be handed this surface and
            // draw on it before its pixels are copied out.
            if (!ReadBack(surface, info, pixels, stride))
            {
                throw new InvalidOperationException("Could not read the GPU frame back.");
            }

            return true;
        }
    }

    // The frame as the image the canvas can read from. On a GPU canvas it
    // is uploaded by the transfer. Anywhere else it is adopted the way any
    // frame of this buffer is.
    public static SKImage FrameImage(SKCanvas canvas, SKImageInfo info, nint pixels, int stride)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        // An upload through the transfer only makes sense for a canvas with a GPU context; a CPU
        // canvas always gets an image mapped over the pixels.
        if (canvas.Context is not null && !Disabled &&
            Context.Value is { Transfer: { } transfer })
        {
            lock (Gate)
            {
                if (transfer.Upload(info, pixels, stride) is { } image)
                {
                    return image;
                }
            }
        }

        return SKImage.FromPixels(info, pixels, stride) ??
               throw new InvalidOperationException("Could not map the BGRA frame for drawing.");
    }

    // An image holding the frame's pixels: uploaded by the transfer when
    // there is one, otherwise mapped over the pixels.
    internal static SKImage Upload(SKImageInfo info, nint pixels, int stride)
    {
        return Context.Value?.Transfer?.Upload(info, pixels, stride) ??
               SKImage.FromPixels(info, pixels, stride) ??
               throw new InvalidOperationException("Could not map the BGRA frame for drawing.");
    }

    // Readback for a GPU surface, through the transfer when it can read the
    // surface and through Skia's ReadPixels otherwise.
    internal static bool ReadBack(SKSurface surface, SKImageInfo info, nint pixels, int stride)
    {
        var transfer = Context.Value?.Transfer;
        if (transfer is not null && transfer.TryRead(surface, info, pixels, stride))
        {
            return true;
        }

        // Reached when there is no transfer or it could not read this surface.
        var read = surface.ReadPixels(info, pixels, stride, 0, 0);

        // Skia's read did not go through the transfer, so the transfer is
        // told that the surface has been settled.
        transfer?.Settled();
        return read;
    }

    // Gives a surface up for good: the transfer is told first.
    private static void DisposeSurface(GpuContext context, SKSurface surface)
    {
        context.Transfer?.Forget(surface);
        surface.Dispose();
    }

    public static SKSurface CreateOffscreen(SKCanvas canvas, SKImageInfo info)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        return (canvas.Context is { } context ? SKSurface.Create(context, true, info) : null) ??
               SKSurface.Create(info) ??
               throw new InvalidOperationException("Could not create an offscreen surface.");
    }

    private static SKSurface? SurfaceFor(GpuContext context, int width, int height, bool srgb)
    {
        // A hit is moved to the end of the list, so index 0 always holds the least recently used
        // surface and is the one evicted.
        var existing = Surfaces.FindIndex(entry =>
            entry.Width == width && entry.Height == height && entry.Srgb == srgb);
        if (existing >= 0)
        {
            var entry = Surfaces[existing];
            Surfaces.RemoveAt(existing);
            Surfaces.Add(entry);
            return entry.Surface;
        }

        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul, srgb ? Srgb : null);

        // Made by the transfer when there is one, otherwise by Skia.
        var surface = context.Transfer?.CreateSurface(width, height, info.ColorSpace)
                      ?? SKSurface.Create(context.Skia, false, info);
        if (surface is null)
        {
            return null;
        }

        // The new surface is added only after an eviction, keeping the pool at MaximumSurfaces
        // entries at most, e.g. a fifth size evicts the oldest of four.
        if (Surfaces.Count >= MaximumSurfaces)
        {
            DisposeSurface(context, Surfaces[0].Surface);
            Surfaces.RemoveAt(0);
        }

        Surfaces.Add((width, height, srgb, surface));
        return surface;
    }

    private static GpuContext? Create()
    {
        if (Disabled)
        {
            return null;
        }

        IDXGIAdapter1? adapter = null;
        ID3D12Device? device = null;
        ID3D12CommandQueue? queue = null;

        try
        {
            var started = Stopwatch.StartNew();
            adapter = PickAdapter();
            // Direct3D feature level 11_0 is the minimum requested; an adapter below it yields no
            // device and the CPU path is used.
            if (adapter is null || D3D12.D3D12CreateDevice(adapter, FeatureLevel.Level_11_0, out device).Failure || device is null)
            {
                return null;
            }

            queue = device.CreateCommandQueue(new CommandQueueDescription(CommandListType.Direct));
            using var backend = new GRD3DBackendContext
            {
                Adapter = adapter.NativePointer,
                Device = device.NativePointer,
                Queue = queue.NativePointer,
            };

            var skia = GRContext.CreateDirect3D(backend);
            if (skia is null)
            {
                return null;
            }

            Trace.WriteLine($"Skia GPU: {adapter.Description1.Description} in {started.ElapsedMilliseconds} ms");
            var context = new GpuContext(adapter, device, queue, skia, CreateTransfer(device, queue, skia));
            // Ownership has moved into the context, so the locals are cleared to keep the finally
            // block from disposing what the context now holds.
            adapter = null;
            device = null;
            queue = null;
            return context;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Trace.WriteLine($"Skia GPU unavailable: {exception.Message}");
            return null;
        }
        finally
        {
            queue?.Dispose();
            device?.Dispose();
            adapter?.Dispose();
        }
    }

    private static SkiaGpuTransfer? CreateTransfer(ID3D12Device device, ID3D12CommandQueue queue, GRContext skia)
    {
        if (string.Equals(
                Environment.GetEnvironmentVariable("GALDAVIO_SKIA_TRANSFER"), "0", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            return new SkiaGpuTransfer(device, queue, skia);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Trace.WriteLine($"Skia GPU transfer unavailable: {exception.Message}");
            return null;
        }
    }

    private static IDXGIAdapter1? PickAdapter()
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        using IDXGIFactory6? factorySix = factory.QueryInterfaceOrNull<IDXGIFactory6>();
        for (uint index = 0;
             factorySix is not null
                 ? factorySix.EnumAdapterByGpuPreference(index, GpuPreference.HighPerformance, out IDXGIAdapter1 adapter).Success
                 : factory.EnumAdapters1(index, out adapter).Success;
             index++)
        {
            if (adapter is not null)
            {
                // Software adapters are skipped, since drawing on one would only emulate the GPU
                // on the CPU.
                if ((adapter.Description1.Flags & AdapterFlags.Software) == 0)
                {
                    return adapter;
                }

                adapter.Dispose();
            }
        }

        return null;
    }

    private sealed record GpuContext(
        IDXGIAdapter1 Adapter,
        ID3D12Device Device,
        ID3D12CommandQueue Queue,
        GRContext Skia,
        SkiaGpuTransfer? Transfer);
}

// One frame drawn onto a surface over its pixels, with the readback deferred
// to the end of the frame. What it records over is what the surface holds
// until then: the previous frame's pixels when drawing loads them, or none,
// for a frame that repaints everything it shows.
internal sealed class SkiaGpuFrame : IDisposable
{
    private readonly SKSurface _surface;
    private readonly Action<SKSurface> _release;
    private GCHandle _pin;
    private bool _holdsFrame;
    private bool _dirty;

    internal SkiaGpuFrame(
        byte[] pixels,
        SKImageInfo info,
        int stride,
        SKSurface surface,
        Action<SKSurface> release,
        bool anyAlpha = false)
    {
        Pixels = pixels;
        Info = info;
        AnyAlpha = anyAlpha;
        Stride = stride;
        _surface = surface;
        _release = release;

        // Pinned for the frame's life, so the buffer's address stays valid
        // for uploads and readbacks.
        _pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
    }

    public byte[] Pixels { get; }
    public SKImageInfo Info { get; private set; }
    public int Stride { get; }
    public bool AnyAlpha { get; }

    internal void Draw(bool loadExisting, Action<SKCanvas> draw, SKAlphaType alphaType)
    {
        var canvas = _surface.Canvas;
        if (!_holdsFrame)
        {
            // The alpha type is taken only when a new frame starts on the surface; later draws in
            // the same frame keep the one it started with.
            if (AnyAlpha)
            {
                Info = Info.WithAlphaType(alphaType);
            }

            if (loadExisting)
            {
                // One roundtrip into the surface; after it the drawing below
                // stays on the surface until the frame is flushed.
                using var source = SkiaGpu.Upload(Info, _pin.AddrOfPinnedObject(), Stride);
                using var copy = new SKPaint { BlendMode = SKBlendMode.Src };
                canvas.DrawImage(source, 0, 0, SKSamplingOptions.Default, copy);
            }
            else
            {
                canvas.Clear(SKColors.Transparent);
            }

            _holdsFrame = true;
        }
        else if (!loadExisting)
        {
            canvas.Clear(SKColors.Transparent);
        }

        canvas.Save();
        try
        {
            draw(canvas);
        }
        finally
        {
            canvas.RestoreToCount(1);
        }

        // Marks that the surface holds drawing the buffer has not yet received, so Flush reads
        // back and CanHandOff may allow a copy.
        _dirty = true;
    }

    // The finished frame can be handed off without reading it back.
    internal bool CanHandOff => _dirty && _holdsFrame && Info.AlphaType != SKAlphaType.Unpremul;

    internal SKSurface Surface => _surface;

    // Called once the frame has been copied out: the next drawing starts a
    // new frame.
    internal void HandedOff()
    {
        _dirty = false;
        _holdsFrame = false;
    }

    // Copies the surface back into the buffer so the CPU sees the finished
    // frame. Later drawing starts a new frame that builds on these pixels.
    internal void Flush()
    {
        // A frame with no drawing since the last flush or hand-off skips the readback, leaving the
        // buffer as it is.
        if (_dirty && !SkiaGpu.ReadBack(_surface, Info, _pin.AddrOfPinnedObject(), Stride))
        {
            throw new InvalidOperationException("Could not read the GPU frame back.");
        }

        _dirty = false;
        _holdsFrame = false;
    }

    public void Dispose()
    {
        try
        {
            // EndFrame flushes before the surface is released, so the pixels are read back while
            // the surface is still leased to this frame.
            SkiaGpu.EndFrame(this);
        }
        finally
        {
            _release(_surface);
            // The pin is freed last, after the final readback has written into the pinned buffer.
            if (_pin.IsAllocated)
            {
                _pin.Free();
            }
        }
    }
}
