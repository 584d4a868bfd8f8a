using System;

using SharpGen.Runtime;

using Vortice.Direct3D11;
using Vortice.Mathematics;
using Vortice.MediaFoundation;

using static Vortice.MediaFoundation.MediaFactory;

namespace GaldaVio.Windows;

/// <summary>
/// A pool of D3D11 textures backing the NVENC sink writer. The GPU compositor renders
/// into a private, reusable capture texture; this copies the current frame into a pooled texture
/// that the in-flight NVENC encode can keep referencing. GPU->GPU, no CPU readback.
/// </summary>
internal sealed class MediaFoundationTextureInput : IDisposable
{
    // D3D11_BIND_RENDER_TARGET | D3D11_BIND_SHADER_RESOURCE.
    private static readonly Guid SampleAllocatorD3D11BindFlags =
        new("eacf97ad-065c-4408-bee3-fdcbfd128be2");
    private const int SampleAllocatorEmpty = unchecked((int)0xC00D4A3E); // MF_E_SAMPLEALLOCATOREMPTY
    private const int InitialSamples = 4;
    private const int MaximumSamples = 12;

    private readonly IMFVideoSampleAllocatorEx _allocator;
    private readonly int _width, _height;
    private IMFSample? _last;
    private bool _disposed;

    /// <summary>Frames rendered but not encoded because every pooled texture was still in flight.</summary>
    public int Dropped { get; private set; }

    private MediaFoundationTextureInput(IMFVideoSampleAllocatorEx allocator, int width, int height)
    {
        _allocator = allocator;
        _width = width;
        _height = height;
    }

    /// <exception cref="SharpGenException">When the manager or allocator rejects the configuration.</exception>
    public static MediaFoundationTextureInput Create(
        IMFDXGIDeviceManager manager,
        IMFMediaType bgraType,
        int width,
        int height)
    {
        var allocator = new IMFVideoSampleAllocatorEx(
            MFCreateVideoSampleAllocatorEx(typeof(IMFVideoSampleAllocatorEx).GUID));
        try
        {
            allocator.SetDirectXManager(manager);
            using var attributes = MFCreateAttributes(1);
            // 40 is the two bind flags combined (render target 0x20, shader resource 0x8), so
            // pooled textures can be drawn into and sampled, not only copied.
            attributes.Set(SampleAllocatorD3D11BindFlags, 40u); // RENDER_TARGET | SHADER_RESOURCE
            // The pool starts with four textures and grows to twelve; once all twelve are held by
            // the encoder, allocation reports empty and frames are dropped.
            allocator.InitializeSampleAllocatorEx(InitialSamples, MaximumSamples, attributes, bgraType);
            return new MediaFoundationTextureInput(allocator, width, height);
        }
        catch
        {
            allocator.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Copies the content rectangle of the source capture texture into a pooled sample, repeats its
    /// last column and row into any padding, and stamps the presentation time. Returns <see langword="null"/>
    /// (and counts a drop) when every pooled texture is still owned by NVENC.
    /// </summary>
    public IMFSample? Fill(
        ID3D11DeviceContext context,
        ID3D11Texture2D source,
        int cropLeft,
        int cropTop,
        int contentWidth,
        int contentHeight,
        long time100Ns,
        long duration100Ns)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var sample = TryAllocate();
        if (sample is null) return null;
        try
        {
            using var destination = ResolveTexture(sample, out uint subresource);

            var cropRight = cropLeft + contentWidth;
            var cropBottom = cropTop + contentHeight;
            context.CopySubresourceRegion(
                destination,
                subresource,
                0,
                0,
                0,
                source,
                0,
                new Box(cropLeft, cropTop, 0, cropRight, cropBottom, 1));
            // Padding repeats the last content column into the pad columns, one column at a time
            // per copy. With width 1920 and content 1918, two pad columns exist but only the edge
            // column at x 1918 is written by this copy.
            if (_width > contentWidth)
            {
                context.CopySubresourceRegion(
                    destination,
                    subresource,
                    (uint)contentWidth,
                    0,
                    0,
                    source,
                    0,
                    new Box(cropRight - 1, cropTop, 0, cropRight, cropBottom, 1));
            }

            // The bottom pad gets the last content row, starting at y contentHeight, for the full
            // content width only.
            if (_height > contentHeight)
            {
                context.CopySubresourceRegion(
                    destination,
                    subresource,
                    0,
                    (uint)contentHeight,
                    0,
                    source,
                    0,
                    new Box(cropLeft, cropBottom - 1, 0, cropRight, cropBottom, 1));
            }

            // The corner block beyond both content edges is covered by neither strip above, so it
            // takes the single bottom-right content pixel.
            if (_width > contentWidth && _height > contentHeight)
            {
                context.CopySubresourceRegion(
                    destination,
                    subresource,
                    (uint)contentWidth,
                    (uint)contentHeight,
                    0,
                    source,
                    0,
                    new Box(cropRight - 1, cropBottom - 1, 0, cropRight, cropBottom, 1));
            }

            // Stamp runs only after every copy succeeded, so a failed copy never replaces the
            // retained Repeat source.
            return Stamp(sample, time100Ns, duration100Ns);
        }
        catch
        {
            // On failure the allocated sample goes back to the pool; the caller never receives it.
            sample.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Re-emits the last composited frame. Returns <see langword="null"/> with no prior frame or
    /// when the pool is full.
    /// </summary>
    public IMFSample? Repeat(ID3D11DeviceContext context, long time100Ns, long duration100Ns)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var last = _last;
        if (last is null) return null;
        var sample = TryAllocate();
        if (sample is null) return null;
        try
        {
            using var destination = ResolveTexture(sample, out uint destinationSubresource);
            // Copies from the retained sample's texture, so a repeat shows exactly the padded
            // frame last handed to the encoder, including its padding.
            using var source = ResolveTexture(last, out uint sourceSubresource);
            context.CopySubresourceRegion(
                destination, destinationSubresource, 0, 0, 0, source, sourceSubresource, new Box(0, 0, 0, _width, _height, 1));
            return Stamp(sample, time100Ns, duration100Ns);
        }
        catch
        {
            sample.Dispose();
            throw;
        }
    }

    private IMFSample? TryAllocate()
    {
        try
        {
            return _allocator.AllocateSample();
        }
        catch (SharpGenException exception) when (exception.HResult == SampleAllocatorEmpty)
        {
            Dropped++;
            return null;
        }
    }

    /// <summary>Stamps timing, sets the first buffer's length to its contiguous length, and
    /// retains the sample as the Repeat source.</summary>
    private IMFSample Stamp(IMFSample sample, long time100Ns, long duration100Ns)
    {
        sample.SampleTime = time100Ns;
        sample.SampleDuration = duration100Ns;
        using (var buffer = sample.GetBufferByIndex(0))
        using (var buffer2D = buffer.QueryInterface<IMF2DBuffer>())
        {
            // The 2D buffer's contiguous length is set as the current length, so the sink sees the
            // buffer as holding a full frame.
            buffer.CurrentLength = buffer2D.ContiguousLength;
        }

        // The retained reference keeps one pooled texture out of the pool until the next Stamp or
        // Dispose, so at most eleven remain for in-flight encodes at full growth.
        _last?.Dispose();
        sample.AddRef(); // one reference for retention; the caller owns the returned reference
        // A second wrapper over the same pointer; it owns the extra reference, and disposing it
        // later does not release the caller's.
        _last = new IMFSample(sample.NativePointer);
        return sample;
    }

    private static ID3D11Texture2D ResolveTexture(IMFSample sample, out uint subresource)
    {
        using var buffer = sample.GetBufferByIndex(0);
        using var dxgiBuffer = buffer.QueryInterface<IMFDXGIBuffer>();
        subresource = dxgiBuffer.SubresourceIndex;
        // The returned texture wrapper is owned by the caller, which disposes it; the subresource
        // index selects the slice inside a texture array.
        return new ID3D11Texture2D(dxgiBuffer.GetResource(typeof(ID3D11Texture2D).GUID));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Releasing the retained sample before uninitializing returns its texture to the pool
        // first.
        _last?.Dispose();
        _last = null;
        try
        {
            _allocator.UninitializeSampleAllocator();
        }
        catch (SharpGenException)
        {
            // Allocator teardown during process exit is best-effort.
        }

        _allocator.Dispose();
    }
}
