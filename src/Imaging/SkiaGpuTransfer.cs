/*
 * Moves pixel data between CPU memory and the GPU textures that a Skia GRContext draws with on a
 * Direct3D 12 queue. CreateSurface pairs each Skia surface with a render-target texture and a
 * persistently mapped readback buffer, keyed by the surface handle. TryRead copies that texture
 * into the buffer, waits, and copies the rows out. TryCopyOut instead copies it into a caller's
 * texture, ordered by the caller's fences. Upload writes CPU pixels into mapped upload buffers
 * that are reused per size and wraps the filled texture as an SKImage. All GPU work goes through
 * one command list and a ring of allocators guarded by values on one fence, and any failure other
 * than out-of-memory turns the GPU path off for good.
 */
using System.Diagnostics;
using System.Runtime.Intrinsics;
using Vortice.Direct3D12;
using Vortice.DXGI;
using SkiaSharp;
using ResourceStates = Vortice.Direct3D12.ResourceStates;

namespace GaldaVio.Imaging;

internal sealed class SkiaGpuTransfer : IDisposable
{
    /// <summary>
    /// Limit on staging entries with the same width and height; at the limit UploadCore reuses the
    /// oldest idle one or returns null.
    /// </summary>
    private const int MaximumUploadsPerSize = 6;
    /// <summary>
    /// Number of command allocators that Begin and End cycle through; Begin blocks only if the
    /// allocator used RingSize submissions earlier is still executing.
    /// </summary>
    private const int RingSize = 8;
    private const Format PixelFormat = Format.B8G8R8A8_UNorm;
    private const ResourceStates SampledState = ResourceStates.PixelShaderResource;
    private const uint AllSubresources = 0xFFFFFFFF;

    private readonly ID3D12Device _device;
    private readonly ID3D12CommandQueue _queue;
    private readonly GRContext _skia;
    private readonly ID3D12GraphicsCommandList _list;
    private readonly ID3D12CommandAllocator[] _allocators = new ID3D12CommandAllocator[RingSize];
    /// <summary>
    /// Fence value signalled after the last list recorded with the allocator at the same index;
    /// zero means never used, which Wait treats as already reached.
    /// </summary>
    private readonly ulong[] _allocatorFences = new ulong[RingSize];
    private readonly ID3D12Fence _fence;
    private readonly AutoResetEvent _fenceEvent = new(false);
    private readonly Dictionary<IntPtr, Target> _targets = new();
    private readonly List<Staging> _uploads = new();
    /// <summary>
    /// Last value signalled on _fence; it grows by one per Signal, so larger values mean later
    /// submissions.
    /// </summary>
    private ulong _fenceValue;
    private int _next;
    /// <summary>
    /// Once set by Broke, every public transfer returns null or false without touching the GPU;
    /// nothing clears it.
    /// </summary>
    private bool _broken;

    public SkiaGpuTransfer(ID3D12Device device, ID3D12CommandQueue queue, GRContext skia)
    {
        _device = device;
        _queue = queue;
        _skia = skia;
        for (int index = 0; index < RingSize; index++)
            _allocators[index] = device.CreateCommandAllocator(CommandListType.Direct);
        // Created on allocator 0 and closed at once, because Begin always calls Reset, which needs
        // a closed list.
        _list = device.CreateCommandList<ID3D12GraphicsCommandList>(0, CommandListType.Direct, _allocators[0], null!);
        _list.Close();
        _fence = device.CreateFence(0, FenceFlags.None);
    }

    /// <summary>
    /// The texture starts in RenderTarget state and Skia is told so; every copy later returns it to
    /// that state. Returns null if Skia cannot wrap it, after releasing both resources.
    /// </summary>
    public unsafe SKSurface? CreateSurface(int width, int height, SKColorSpace colorSpace)
    {
        var description = ResourceDescription.Texture2D(PixelFormat, (uint)width, (uint)height, 1, 1, 1, 0, ResourceFlags.AllowRenderTarget, TextureLayout.Unknown);
        var texture = _device.CreateCommittedResource(HeapType.Default, HeapFlags.None, description, ResourceStates.RenderTarget);
        // The buffer size comes from the copyable footprint, so rows follow the 256-byte pitch
        // alignment; a 100-pixel row of 400 bytes occupies 512.
        var footprint = Footprint(description, out ulong bytes);
        var readback = _device.CreateCommittedResource(HeapType.Readback, HeapFlags.None, ResourceDescription.Buffer(bytes), ResourceStates.CopyDest);
        using var resource = new GRD3DTextureResourceInfo
        {
            Resource = texture.NativePointer,
            ResourceState = (uint)ResourceStates.RenderTarget,
            Format = (uint)PixelFormat,
            SampleCount = 1,
            LevelCount = 1
        };
        using var backend = new GRBackendTexture(width, height, resource);
        var surface = SKSurface.Create(_skia, backend, GRSurfaceOrigin.TopLeft, 1, SKColorType.Bgra8888, colorSpace);
        if (surface is null)
        {
            readback.Dispose();
            texture.Dispose();
            return null;
        }
        // The readback stays mapped at subresource 0 until Forget or Dispose unmaps it.
        _targets[surface.Handle] = new Target(texture, readback, readback.Map<byte>(0), footprint, width, height);
        return surface;
    }

    public void Forget(SKSurface surface)
    {
        // Unknown surfaces are ignored, so a second Forget does nothing.
        if (!_targets.Remove(surface.Handle, out Target? target)) return;
        Wait(Signal()); // the GPU may still be writing the readback
        target.Readback.Unmap(0);
        target.Readback.Dispose();
        target.Texture.Dispose();
    }

    public SKImage? Upload(SKImageInfo info, IntPtr pixels, int stride)
    {
        // Null tells the caller to fall back to a CPU upload.
        if (_broken || info.ColorType != SKColorType.Bgra8888 || info.Width <= 0 || info.Height <= 0) return null;
        try
        {
            return UploadCore(info, pixels, stride);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Broke(exception);
            return null;
        }
    }

    private unsafe SKImage? UploadCore(SKImageInfo info, IntPtr pixels, int stride)
    {
        ulong completed = _fence.CompletedValue;
        // An entry is reusable when no image handed out from it is pending and the fence shows its
        // last copy has finished.
        var staging = _uploads.Find(entry => !entry.Busy && entry.FreeAt <= completed && entry.Width == info.Width && entry.Height == info.Height);
        if (staging is null)
        {
            // Cap the staging profiles per size. The oldest idle profile yields
            // once its GPU work is done; otherwise the caller uploads from CPU.
            if (_uploads.Count(entry => entry.Width == info.Width && entry.Height == info.Height) >= MaximumUploadsPerSize)
            {
                // Only entries not marked Busy can donate; when every entry of this size is busy
                // the upload is declined.
                var donor = _uploads
                    .Where(entry => !entry.Busy && entry.Width == info.Width && entry.Height == info.Height)
                    .MinBy(entry => entry.FreeAt);
                if (donor is null) return null;
                Wait(donor.FreeAt);
                staging = donor;
            }
            else
            {
                staging = CreateUpload(info.Width, info.Height);
                _uploads.Add(staging);
            }
        }
        long rowPitch = staging.Footprint.Footprint.RowPitch;
        byte* destination = staging.Mapped + staging.Footprint.Offset;
        // The upload buffer is written by the CPU here, before any command is recorded, which is
        // why the entry must first be free by fence value.
        CopyRows(pixels, stride, (IntPtr)destination, rowPitch, info.Width, info.Height, unpremultiply: false);
        // The texture goes back to the sampled state that is declared to Skia below.
        var list = Begin();
        // Upload textures are created in SampledState and each copy returns them there, so the
        // starting state is always known.
        list.ResourceBarrierTransition(staging.Texture, SampledState, ResourceStates.CopyDest);
        list.CopyTextureRegion(new TextureCopyLocation(staging.Texture), 0, 0, 0, new TextureCopyLocation(staging.Buffer, staging.Footprint));
        list.ResourceBarrierTransition(staging.Texture, ResourceStates.CopyDest, SampledState);
        End();
        // Busy keeps the entry out of reuse until TryCopyOut or Settled releases it.
        staging.Busy = true;
        using var texture = new GRD3DTextureResourceInfo
        {
            Resource = staging.Texture.NativePointer,
            ResourceState = (uint)SampledState,
            Format = (uint)PixelFormat,
            SampleCount = 1,
            LevelCount = 1
        };
        using var backend = new GRBackendTexture(info.Width, info.Height, texture);
        return SKImage.FromTexture(_skia, backend, GRSurfaceOrigin.TopLeft, SKColorType.Bgra8888, info.AlphaType, info.ColorSpace);
    }

    public bool TryRead(SKSurface surface, SKImageInfo info, IntPtr pixels, int stride)
    {
        // False when the surface is unknown, its size differs from info, the format is not
        // BGRA8888, or transfers are off.
        if (!_targets.TryGetValue(surface.Handle, out Target? target) || info.Width != target.Width || info.Height != target.Height
            || info.ColorType != SKColorType.Bgra8888 || _broken) return false;
        try
        {
            ReadCore(target, info, pixels, stride);
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Broke(exception);
            return false;
        }
    }

    private void Broke(Exception exception)
    {
        _broken = true;
        Trace.WriteLine($"Skia GPU transfer off: {exception.Message}");
    }

    private unsafe void ReadCore(Target target, SKImageInfo info, IntPtr pixels, int stride)
    {
        // Submits Skia's pending drawing without waiting, so the copy recorded next comes after it
        // on the queue.
        _skia.Flush(true, false);
        var list = Begin();
        list.ResourceBarrierTransition(target.Texture, ResourceStates.RenderTarget, ResourceStates.CopySource);
        list.CopyTextureRegion(new TextureCopyLocation(target.Readback, target.Footprint), 0, 0, 0, new TextureCopyLocation(target.Texture));
        list.ResourceBarrierTransition(target.Texture, ResourceStates.CopySource, ResourceStates.RenderTarget);
        // Blocks until the copy finishes, so the mapped readback holds the whole frame before it
        // is read.
        Wait(End());
        long rowPitch = target.Footprint.Footprint.RowPitch;
        IntPtr source = (IntPtr)target.Mapped + (IntPtr)target.Footprint.Offset;
        // When the caller asks for unpremultiplied alpha each copied row is converted; other alpha
        // types are copied as stored.
        bool unpremultiply = info.AlphaType == SKAlphaType.Unpremul;
        CopyRows(source, rowPitch, pixels, stride, info.Width, info.Height, unpremultiply);
        // The wait covered the newest fence value, so every earlier upload copy has finished too.
        Settled();
    }

    /// <summary>
    /// Copies the GPU result into a shared texture without a CPU round trip.
    /// Returns false to let the caller fall back to the readback buffer.
    /// </summary>
    public bool TryCopyOut(SKSurface surface, ID3D12Resource destination, ID3D12Fence read, ulong readValue, ID3D12Fence filled, ulong filledValue)
    {
        if (_broken || !_targets.TryGetValue(surface.Handle, out Target? target)) return false;
        try
        {
            _skia.Flush(true, false);
            // A readValue of zero skips the wait; otherwise the queue, not the CPU, waits for the
            // caller's fence.
            if (readValue > 0) _queue.Wait(read, readValue).CheckError();
            var list = Begin();
            list.ResourceBarrierTransition(target.Texture, ResourceStates.RenderTarget, ResourceStates.CopySource);
            // The caller's texture must be in Common state on entry and is left in Common state
            // afterwards.
            list.ResourceBarrierTransition(destination, ResourceStates.Common, ResourceStates.CopyDest);
            list.CopyResource(destination, target.Texture);
            list.ResourceBarrierTransition(destination, ResourceStates.CopyDest, ResourceStates.Common);
            list.ResourceBarrierTransition(target.Texture, ResourceStates.CopySource, ResourceStates.RenderTarget);
            ulong executed = End();
            // Signalled after the copy on the same queue, so a waiter on filledValue sees the
            // finished copy.
            _queue.Signal(filled, filledValue).CheckError();
            // No CPU wait happens here, so busy entries are freed only at the fence value of this
            // copy.
            foreach (Staging staging in _uploads)
                if (staging.Busy)
                {
                    staging.Busy = false;
                    staging.FreeAt = executed;
                }
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Broke(exception);
            return false;
        }
    }

    public void WaitIdle() => Wait(Signal());

    /// <summary>Hands every staging profile back once the GPU work is done.</summary>
    public void Settled()
    {
        // FreeAt is not advanced here, so this must only be called once all submitted work has
        // completed.
        foreach (Staging staging in _uploads) staging.Busy = false;
    }

    private unsafe Staging CreateUpload(int width, int height)
    {
        var description = ResourceDescription.Texture2D(PixelFormat, (uint)width, (uint)height, 1, 1, 1, 0, ResourceFlags.None, TextureLayout.Unknown);
        // The texture is created in the same sampled state that UploadCore expects before each
        // copy.
        var texture = _device.CreateCommittedResource(HeapType.Default, HeapFlags.None, description, SampledState);
        var footprint = Footprint(description, out ulong bytes);
        // Upload-heap buffers start in GenericRead and stay mapped until Dispose.
        var buffer = _device.CreateCommittedResource(HeapType.Upload, HeapFlags.None, ResourceDescription.Buffer(bytes), ResourceStates.GenericRead);
        return new Staging(texture, buffer, buffer.Map<byte>(0), footprint, width, height);
    }

    private PlacedSubresourceFootPrint Footprint(ResourceDescription description, out ulong total)
    {
        var footprints = new PlacedSubresourceFootPrint[1];
        var rowCounts = new uint[1];
        var rowSizes = new ulong[1];
        // Asks for subresource 0 only, at base offset 0; total includes row-pitch padding.
        _device.GetCopyableFootprints(description, 0, 1, 0, footprints, rowCounts, rowSizes, out total);
        return footprints[0];
    }

    private ID3D12GraphicsCommandList Begin()
    {
        // An allocator must not be reset while its commands may still run. For example, the ninth
        // submission reuses allocator 0 and waits for the first submission's fence value.
        Wait(_allocatorFences[_next]);
        _allocators[_next].Reset();
        _list.Reset(_allocators[_next], null!);
        return _list;
    }

    private ulong End()
    {
        _list.Close();
        _queue.ExecuteCommandList(_list);
        ulong value = Signal();
        // Records which fence value frees this allocator before the ring advances.
        _allocatorFences[_next] = value;
        _next = (_next + 1) % RingSize;
        return value;
    }

    private ulong Signal()
    {
        // The counter is advanced before signalling, so the first call signals and returns 1.
        _queue.Signal(_fence, ++_fenceValue);
        return _fenceValue;
    }

    private void Wait(ulong value)
    {
        // Returns at once for zero or an already reached value; otherwise it blocks on the event
        // until the fence gets there.
        if (value == 0 || _fence.CompletedValue >= value) return;
        _fence.SetEventOnCompletion(value, _fenceEvent.SafeWaitHandle.DangerousGetHandle());
        _fenceEvent.WaitOne();
    }

    // Large frames are copied in parallel bands; small ones stay serial.
    private const long ParallelRowMinimumPixels = 1 << 19;
    private const int CopyBands = 4;

    private static void CopyRows(IntPtr source, long sourcePitch, IntPtr destination, long destinationPitch, int width, int height, bool unpremultiply)
    {
        // A 1920x1080 frame is 2,073,600 pixels, at least 524,288, so it gets up to four bands;
        // 512x512 is 262,144 pixels and stays serial.
        int bands = (long)width * height >= ParallelRowMinimumPixels ? Math.Min(CopyBands, Environment.ProcessorCount) : 1;
        // Rounds up: 1081 rows over four bands gives 271 rows per band, leaving 268 for the last.
        int rowsPerBand = (height + bands - 1) / bands;
        // Only the visible bytes of each row are copied, so pitch padding on either side is not
        // read or written.
        int rowBytes = width * 4;
        if (bands == 1)
        {
            CopyBand(0);
            return;
        }
        Parallel.For(0, bands, CopyBand);
        return;

        unsafe void CopyBand(int band)
        {
            // The end row is clamped to height, so the last band may be short and bands past the
            // end run no rows.
            for (int row = band * rowsPerBand, last = Math.Min(height, (band + 1) * rowsPerBand); row < last; row++)
            {
                // Row offsets are computed in long, so tall frames with large pitches do not
                // overflow int.
                byte* target = (byte*)(destination + (IntPtr)(row * destinationPitch));
                Buffer.MemoryCopy((void*)(source + (IntPtr)(row * sourcePitch)), target, rowBytes, rowBytes);
                if (unpremultiply) Unpremultiply((uint*)target, width);
            }
        }
    }

    // The vector path skips blocks of eight pixels that are all opaque or all zero.
    private static unsafe void Unpremultiply(uint* pixels, int width)
    {
        int index = 0;
        if (Vector256.IsHardwareAccelerated)
        {
            var opaque = Vector256.Create(0xFF000000u);
            for (; index + 8 <= width; index += 8)
            {
                var block = Vector256.Load(pixels + index);
                // A block whose alpha bytes are all 255, or whose pixels are all zero, is already
                // correct; any other block is converted pixel by pixel.
                if ((block & opaque) == opaque || block == Vector256<uint>.Zero) continue;
                for (int lane = 0; lane < 8; lane++) UnpremultiplyPixel(pixels + index + lane);
            }
        }
        // Finishes the pixels left over after the eight-pixel blocks, or every pixel when
        // Vector256 is not accelerated.
        for (; index < width; index++) UnpremultiplyPixel(pixels + index);
    }

    // Pixels are little-endian BGRA, 0xAARRGGBB.
    private static unsafe void UnpremultiplyPixel(uint* pixel)
    {
        uint value = *pixel;
        uint alpha = value >> 24;
        if (alpha == 255) return;
        // A fully transparent pixel is written as zero whatever colour bytes it held.
        if (alpha == 0) { *pixel = 0; return; }
        // Adding half of alpha rounds to nearest: alpha 128 with blue 64 gives (16320 + 64) / 128
        // = 128.
        uint half = alpha / 2;
        // Channels larger than alpha are clamped: alpha 128 with a channel of 200 gives 398,
        // stored as 255.
        uint blue = Math.Min(255u, (((value & 0xFF) * 255) + half) / alpha);
        uint green = Math.Min(255u, ((((value >> 8) & 0xFF) * 255) + half) / alpha);
        uint red = Math.Min(255u, ((((value >> 16) & 0xFF) * 255) + half) / alpha);
        *pixel = (alpha << 24) | (red << 16) | (green << 8) | blue;
    }

    public void Dispose()
    {
        // Waits for all queued GPU work before any mapped buffer or texture is released.
        Wait(Signal());
        foreach (Target target in _targets.Values)
        {
            target.Readback.Unmap(0);
            target.Readback.Dispose();
            target.Texture.Dispose();
        }
        _targets.Clear();
        foreach (Staging staging in _uploads)
        {
            staging.Buffer.Unmap(0);
            staging.Buffer.Dispose();
            staging.Texture.Dispose();
        }
        _uploads.Clear();
        _list.Dispose();
        foreach (var allocator in _allocators) allocator.Dispose();
        _fence.Dispose();
        _fenceEvent.Dispose();
    }

    /// <summary>
    /// Per-surface pair of render-target texture and mapped readback buffer, with the footprint
    /// used to address the buffer's rows.
    /// </summary>
    private sealed class Target
    {
        public unsafe Target(ID3D12Resource texture, ID3D12Resource readback, byte* mapped, PlacedSubresourceFootPrint footprint, int width, int height)
        {
            Texture = texture;
            Readback = readback;
            Mapped = mapped;
            Footprint = footprint;
            Width = width;
            Height = height;
        }

        public ID3D12Resource Texture { get; }
        public ID3D12Resource Readback { get; }
        public unsafe byte* Mapped { get; }
        public PlacedSubresourceFootPrint Footprint { get; }
        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>
    /// Upload entry: Busy marks an image handed out and not yet released; FreeAt is the fence value
    /// after which the GPU no longer uses the buffer, starting at zero so a new entry is free at
    /// once.
    /// </summary>
    private sealed class Staging
    {
        public unsafe Staging(ID3D12Resource texture, ID3D12Resource buffer, byte* mapped, PlacedSubresourceFootPrint footprint, int width, int height)
        {
            Texture = texture;
            Buffer = buffer;
            Mapped = mapped;
            Footprint = footprint;
            Width = width;
            Height = height;
        }

        public ID3D12Resource Texture { get; }
        public ID3D12Resource Buffer { get; }
        public unsafe byte* Mapped { get; }
        public PlacedSubresourceFootPrint Footprint { get; }
        public int Width { get; }
        public int Height { get; }
        public bool Busy { get; set; }
        public ulong FreeAt { get; set; }
    }
}
