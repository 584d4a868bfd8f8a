/*
 * Blends the previous and current export frames on the GPU using a per-block motion field, and
 * falls back to the CPU path by returning false or null. The outer class opens the Direct3D stage
 * once on the thread pool, serializes renders through one lock, and latches any GPU failure for
 * good. The nested stage uploads both frames, reduces them to a luma grid on the GPU, reads the
 * grid back to measure motion on the CPU, then uploads the field and runs the blend shader before
 * reading the result back. Press-ahead for a clip is armed through StartClip and consumed through
 * TryTakeAhead and Return.
 */
using System.Buffers;
using System.Diagnostics;
using GaldaVio.Core;
using GaldaVio.Imaging;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapMode = Vortice.Direct3D11.MapMode;
using CpuAccessFlags = Vortice.Direct3D11.CpuAccessFlags;

namespace GaldaVio.Windows;

using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

/// The export counterpart to the preview's GPU source-motion blur. Once a start is
/// known, this presses one ahead while its frame is composited.
internal sealed class ExportSourceMotionGpu : IDisposable
{
    /// <summary>
    /// Read once, when the type is first used. Only the exact string "0" disables the GPU path; an
    /// unset or other value leaves it on.
    /// </summary>
    private static readonly bool Disabled = string.Equals(
        Environment.GetEnvironmentVariable("GALDAVIO_EXPORT_SMB_GPU"), "0", StringComparison.Ordinal);

    /// <summary>
    /// Runs from construction on the thread pool, so opening the device does not block the
    /// constructor. Render calls and Dispose block on it; its result is null when no device could
    /// be opened.
    /// </summary>
    private readonly Task<Stage?> _opening;
    /// <summary>
    /// Once set, it stays set, so every later call returns false or null and the caller uses the
    /// CPU. It is volatile because it is read both outside and inside the lock.
    /// </summary>
    private volatile bool _failed;
    private bool _disposed;
    private ExportSourceMotionAhead? _ahead;
    /// <summary>
    /// The one stage owns a single immediate context and one set of textures, so renders from
    /// several threads must not interleave.
    /// </summary>
    private readonly object _gate = new();

    private ExportSourceMotionGpu()
    {
        _opening = Task.Run(Stage.TryOpen);
    }

    /// <summary>
    /// Returns null when blur is off or the environment switch disables the GPU, so callers go
    /// straight to the CPU path.
    /// </summary>
    public static ExportSourceMotionGpu? TryCreate(RecordingTemporalMotionBlurSettings settings) =>
        !settings.Enabled || Disabled ? null : new ExportSourceMotionGpu();

    /// <summary>
    /// Blocks until the stage has opened. Cancellation and out-of-memory propagate to the caller;
    /// any other exception latches _failed and returns false, so later calls skip the GPU.
    /// </summary>
    public bool TryRender(byte[] destination, byte[] previous, byte[] current,
        int width, int height, int stride,
        RecordingTemporalMotionBlurSettings settings,
        CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_failed) return false;
        var stage = _opening.GetAwaiter().GetResult();
        if (stage is null)
        {
            _failed = true;
            return false;
        }

        try
        {
            lock (_gate)
            {
                // Checked again inside the lock because another thread may have latched a failure
                // while this one waited.
                if (_failed) return false;
                stage.Render(destination, previous, current, width, height, stride,
                    settings.Normalize(), onlyMoving: false, cancellation);
            }
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            and not OutOfMemoryException)
        {
            _failed = true;
            Trace.WriteLine("Export source motion blur falls back to the CPU: " + exception.Message);
            return false;
        }
    }

    /// Renders only a frame that has measurably moved. False leaves a still frame to
    /// the caller; null means the GPU path is unavailable. This may block.
    public bool? TryRenderMoving(byte[] destination, byte[] previous, byte[] current,
        int width, int height, int stride,
        RecordingTemporalMotionBlurSettings settings,
        CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Same failure handling as TryRender, but null signals the GPU fallback. True or false
        // comes from Stage.Render: false means no motion field could be measured and destination
        // was left untouched.
        if (_failed) return null;
        var stage = _opening.GetAwaiter().GetResult();
        if (stage is null)
        {
            _failed = true;
            return null;
        }

        try
        {
            lock (_gate)
                return _failed ? null : stage.Render(destination, previous, current, width, height,
                    stride, settings.Normalize(), onlyMoving: true, cancellation);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            and not OutOfMemoryException)
        {
            _failed = true;
            Trace.WriteLine("Export source motion blur falls back to the CPU: " + exception.Message);
            return null;
        }
    }

    /// Arms pressing ahead for the clip about to be exported and returns its handoff
    /// to be handed to the visual buffer. Null where pressing ahead cannot pay off
    /// -- the settings off, memory too tight.
    public static Action<RecordingPreviewFrame, long>? StartClip(ExportSourceMotionGpu? gpu,
        RecordingTemporalMotionBlurSettings settings, bool lowMemoryFallback,
        Func<long, bool> draws, CancellationToken cancellation)
    {
        // Pressing ahead needs a live GPU object, enough memory, and blur enabled; otherwise the
        // caller gets no handoff.
        if (gpu is null || gpu._disposed || lowMemoryFallback || !settings.Enabled) return null;
        // Only one press-ahead exists per clip, so any helper left from an earlier clip is
        // disposed before it is replaced.
        gpu._ahead?.Dispose();
        gpu._ahead = new(gpu, settings, cancellation);
        return gpu._ahead.CreateOffer(draws);
    }

    /// A result pressed ahead while the renderer was still composing its frame.
    public byte[]? TryTakeAhead(byte[] previous, RecordingPreviewFrame current) =>
        _ahead?.TryTake(previous, current);

    /// <summary>
    /// Hands a buffer back to the current press-ahead helper; this does nothing when either the GPU
    /// object or the helper is null.
    /// </summary>
    public static void Return(ExportSourceMotionGpu? gpu, byte[] buffer) => gpu?._ahead?.Return(buffer);

    public void Dispose()
    {
        // Dispose can be called repeatedly. It waits for opening to finish so a stage that is
        // still opening is disposed too, and ignores failures from that opening.
        if (_disposed) return;
        _disposed = true;
        _ahead?.Dispose();
        try { _opening.GetAwaiter().GetResult()?.Dispose(); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    /// The GPU half. Both frames and the motion field are uploaded; the shader
    /// blends them and the result is read back.
    private sealed class Stage : IDisposable
    {
        private readonly ID3D11Device _device;
        private readonly ID3D11DeviceContext _context;
        private readonly ID3D11ComputeShader _shader;
        private readonly ID3D11ComputeShader _lumaShader;
        private readonly ID3D11Buffer _constants;
        private readonly ID3D11Buffer _lumaConstants;
        private readonly ID3D11SamplerState _sampler;
        /// <summary>
        /// Sized to the current frame by EnsureSize and rebuilt when the width or height changes.
        /// </summary>
        private ID3D11Texture2D? _output;
        private ID3D11UnorderedAccessView? _outputView;
        private ID3D11Texture2D? _staging;
        /// The previous and current luma ride one buffer and one readback.
        /// `float` rather than `half`.
        private ID3D11Buffer? _luma;
        private ID3D11UnorderedAccessView? _lumaView;
        private ID3D11Buffer? _lumaStaging;
        private ID3D11Buffer? _motion;
        private ID3D11ShaderResourceView? _motionView;
        /// <summary>
        /// Element count of _motion, compared with each new field to decide whether the buffer must
        /// be rebuilt.
        /// </summary>
        private int _motionCount;
        private int _width, _height;
        /// <summary>
        /// Slot 0 holds the current frame and slot 1 the previous one, matching the Upload calls in
        /// Render and the shader resource order.
        /// </summary>
        private readonly ID3D11Texture2D?[] _frames = new ID3D11Texture2D?[2];
        private readonly ID3D11ShaderResourceView?[] _frameViews = new ID3D11ShaderResourceView?[2];
        /// <summary>
        /// CPU-writable staging copies of the frames; Upload fills one, then copies it into the
        /// matching GPU texture.
        /// </summary>
        private readonly ID3D11Texture2D?[] _uploads = new ID3D11Texture2D?[2];
        /// <summary>
        /// CPU copies of the two luma planes. Their length also records the grid size the luma
        /// buffers were built for.
        /// </summary>
        private float[] _previousLuma = [];
        private float[] _currentLuma = [];

        /// <summary>
        /// If any shader or buffer fails to build, the partly built stage is disposed and the
        /// exception rethrown. Dispose tolerates the fields that are still null.
        /// </summary>
        private Stage(ID3D11Device device)
        {
            _device = device;
            _context = device.ImmediateContext;
            try
            {
                _shader = RecordingPreviewSourceMotionGpu.LoadShader(device);
                _lumaShader = RecordingPreviewSourceMotionGpu.LoadShader(device, "SourceMotionLuma.cso");
                _constants = device.CreateBuffer((uint)Marshal.SizeOf<Constants>(),
                    BindFlags.ConstantBuffer);
                _lumaConstants = device.CreateBuffer((uint)Marshal.SizeOf<LumaConstants>(),
                    BindFlags.ConstantBuffer);
                _sampler = device.CreateSamplerState(new(Vortice.Direct3D11.Filter.MinMagMipLinear,
                    TextureAddressMode.Clamp, 0f, 1, ComparisonFunction.Never, 0f, float.MaxValue));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns null when no device is available or construction throws. Setting device to null
        /// once the stage owns it keeps the finally block from disposing it.
        /// </summary>
        public static Stage? TryOpen()
        {
            ID3D11Device? device = null;
            try
            {
                device = RecordingCinematicGpuAccumulator.CreatePreferredDevice();
                if (device is null) return null;
                var stage = new Stage(device);
                device = null;
                return stage;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Trace.WriteLine("Export source motion blur has no GPU: " + exception.Message);
                return null;
            }
            finally { device?.Dispose(); }
        }

        public bool Render(byte[] destination, byte[] previous, byte[] current,
            int width, int height, int stride,
            RecordingTemporalMotionBlurSettings settings,
            bool onlyMoving,
            CancellationToken cancellation)
        {
            // Must run before Upload, which copies using the _width and _height set here.
            EnsureSize(width, height);
            Upload(0, current, stride);
            Upload(1, previous, stride);
            var field = MeasureField(previous, current, width, height, stride, cancellation);
            cancellation.ThrowIfCancellationRequested();
            // Uses a non-short-circuit `&`; both operands are plain checks. In moving-only mode a
            // frame with no field returns before any dispatch, so destination is untouched.
            if (field is null & onlyMoving) return false;
            if (field is not null) UploadMotion(field.Cells);
            // With no field, the grid is reported as 1x1 with a cell size of 1, and Blend.y is 0,
            // so the shader knows the motion slot is unbound. Blend.x scales the resolved
            // previous-frame weight by 1/65536 into a float, and the shutter fraction is clamped
            // to the range .05 to 2.
            var constants = new Constants
            {
                Geometry = new(width, height, field?.Columns ?? 1, field?.Rows ?? 1),
                Field = new(field?.CellSize ?? 1, settings.Film ? 1f : 0f, 0f,
                    (float)Math.Clamp(settings.ShutterFraction(166666.66666666666), .05, 2)),
                Blend = new((float)(RecordingTemporalSupersamplingProcessor
                    .ResolvePreviousWeight(settings) / 65536.0), field is null ? 0f : 1f, 1f, 0f),
            };
            _context.UpdateSubresource(ref constants, _constants);
            _context.CSSetShader(_shader);
            _context.CSSetConstantBuffers(0, 1, [_constants]);
            _context.CSSetShaderResources(0, 3, [_frameViews[0], _frameViews[1],
                field is null ? null : _motionView]);
            _context.CSSetSamplers(0, 1, [_sampler]);
            _context.CSSetUnorderedAccessViews(0, 1, [_outputView!], []);
            // Rounds up to 8x8 thread groups. For example, 1920x1080 gives (1927/8, 1087/8) = 240
            // by 135 groups, so the edge rows and columns are covered.
            _context.Dispatch((uint)(width + 7) / 8, (uint)(height + 7) / 8, 1);
            // Unbinds the inputs and the output view so the textures are free for the copy below
            // and for the next binding.
            _context.CSSetShaderResources(0, 3, new ID3D11ShaderResourceView[3]);
            _context.CSSetUnorderedAccessViews(0, 1, new ID3D11UnorderedAccessView[1], []);
            _context.CopyResource(_staging, _output!);
            var mapped = _context.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            // RowPitch can exceed width*4, so rows are copied one by one rather than as one block.
            try { CopyBands(destination, stride, mapped.DataPointer, (int)mapped.RowPitch, width, height, false); }
            finally { _context.Unmap(_staging, 0); }
            return field is not null;
        }

        /// Each block's change between the two frames. `null` when no luma grid fits
        /// the frame.
        private RecordingSourceMotionField.Field? MeasureField(byte[] previous, byte[] current,
            int width, int height, int stride, CancellationToken cancellation)
        {
            // The luma grid is reduced on the GPU; only the two luma planes are read back.
            if (RecordingSourceMotionField.LumaGrid(width, height) is not var (factor, columns, rows)) return null;
            // The luma buffer stores both planes back to back, previous then current, 2*lumaCount
            // floats in all. For example, a 120x68 grid gives 8160 cells and 65280 bytes.
            var lumaCount = columns * rows;
            // Rebuilt only when the grid size changes; the buffer and the arrays are always built
            // together.
            if (_luma is null || _previousLuma.Length != lumaCount)
            {
                _lumaStaging?.Dispose();
                _lumaView?.Dispose();
                _luma?.Dispose();
                _luma = _device.CreateBuffer((uint)(lumaCount * 2 * 4), BindFlags.UnorderedAccess,
                    ResourceUsage.Default, default, ResourceOptionFlags.BufferStructured, 4);
                _lumaView = _device.CreateUnorderedAccessView(_luma, new(_luma, Format.Unknown, 0,
                    (uint)(lumaCount * 2), default));
                _lumaStaging = _device.CreateBuffer((uint)(lumaCount * 2 * 4), 0, ResourceUsage.Staging,
                    CpuAccessFlags.Read);
                _previousLuma = new float[lumaCount];
                _currentLuma = new float[lumaCount];
            }
            // Area is the averaging weight for a factor-by-factor block; for example, a factor of
            // 8 gives 1/64.
            var constants = new LumaConstants
            {
                Width = (uint)columns, Height = (uint)rows, Factor = (uint)factor,
                Area = 1f / (factor * factor),
            };
            _context.UpdateSubresource(ref constants, _lumaConstants);
            _context.CSSetShader(_lumaShader);
            _context.CSSetConstantBuffers(0, 1, [_lumaConstants]);
            _context.CSSetShaderResources(0, 2, [_frameViews[0], _frameViews[1]]);
            _context.CSSetUnorderedAccessViews(0, 1, [_lumaView!], []);
            _context.Dispatch((uint)(columns + 7) / 8, (uint)(rows + 7) / 8, 1);
            _context.CSSetShaderResources(0, 2, new ID3D11ShaderResourceView[2]);
            _context.CSSetUnorderedAccessViews(0, 1, new ID3D11UnorderedAccessView[1], []);
            _context.CopyResource(_lumaStaging, _luma);
            var mapped = _context.Map(_lumaStaging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                // The current plane starts lumaCount*4 bytes in, right after the previous plane's
                // floats.
                Marshal.Copy(mapped.DataPointer, _previousLuma, 0, lumaCount);
                Marshal.Copy(mapped.DataPointer + lumaCount * 4, _currentLuma, 0, lumaCount);
            }
            finally { _context.Unmap(_lumaStaging, 0); }
            // The GPU supplies only the block luma. The full frames are passed along as well, for
            // whatever MeasureLuma reads from them.
            return RecordingSourceMotionField.MeasureLuma(_previousLuma, _currentLuma, factor,
                columns, rows, previous, current, width, height, stride, cancellation);
        }

        /// <summary>
        /// Maps the staging texture, copies the frame rows into it, unmaps it, then copies it into
        /// the shader-visible texture.
        /// </summary>
        private void Upload(int slot, byte[] pixels, int stride)
        {
            var upload = _uploads[slot]!;
            var mapped = _context.Map(upload, 0, MapMode.Write, Vortice.Direct3D11.MapFlags.None);
            try { CopyBands(pixels, stride, mapped.DataPointer, (int)mapped.RowPitch, _width, _height, true); }
            finally { _context.Unmap(upload, 0); }
            _context.CopyResource(_frames[slot]!, upload);
        }

        /// Copies the rows in up to four parallel bands.
        private static void CopyBands(byte[] frame, int frameStride, nint texture, int rowPitch,
            int width, int height, bool toTexture)
        {
            // With 1080 rows and 4 bands, each band copies 270 rows. With 1081 rows, each band
            // gets 271 and the last gets 268. On a single processor there is one band.
            var bands = Math.Min(4, Environment.ProcessorCount);
            var rowsPerBand = (height + bands - 1) / bands;
            Parallel.For(0, bands, band =>
            {
                // Only width*4 bytes per row are copied, so padding in either the frame stride or
                // the texture pitch is skipped.
                for (int end = Math.Min(height, (band + 1) * rowsPerBand), row = band * rowsPerBand; row < end; row++)
                    if (toTexture) Marshal.Copy(frame, row * frameStride,
                        texture + (nint)rowPitch * row, width * 4);
                    else Marshal.Copy(texture + (nint)rowPitch * row,
                        frame, row * frameStride, width * 4);
            });
        }

        private void UploadMotion(float[] cells)
        {
            // Each cell is four floats, so the structured buffer uses a 16-byte element stride and
            // count is the cell count.
            var count = cells.Length / 4;
            if (_motion is null || _motionCount != count)
            {
                _motionView?.Dispose();
                _motion?.Dispose();
                _motion = _device.CreateBuffer((uint)(count * 16), BindFlags.ShaderResource,
                    ResourceUsage.Default, default, ResourceOptionFlags.BufferStructured, 16);
                _motionView = _device.CreateShaderResourceView(_motion, new ShaderResourceViewDescription(
                    _motion, Format.Unknown, 0, (uint)count, default));
                _motionCount = count;
            }

            _context.UpdateSubresource(cells, _motion);
        }

        private void EnsureSize(int width, int height)
        {
            // The null check on _output also forces a rebuild after DisposeFrames.
            if (_output is not null && _width == width && _height == height) return;
            DisposeFrames();
            _width = width;
            _height = height;
            for (int slot = 0; slot < 2; slot++)
            {
                _frames[slot] = _device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                    Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
                });
                _frameViews[slot] = _device.CreateShaderResourceView(_frames[slot]!);
                _uploads[slot] = _device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                    Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
                    CPUAccessFlags = CpuAccessFlags.Write,
                });
            }

            // One description serves both the shader-writable output texture and its CPU-readable
            // staging twin.
            var records = new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm, SampleDescription = new(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.UnorderedAccess,
            };
            _output = _device.CreateTexture2D(ref records);
            _outputView = _device.CreateUnorderedAccessView(_output);
            // The staging twin changes only its usage, bind flags and CPU access, so the two keep
            // identical sizes for CopyResource.
            records.Usage = ResourceUsage.Staging;
            records.BindFlags = 0;
            records.CPUAccessFlags = CpuAccessFlags.Read;
            _staging = _device.CreateTexture2D(ref records);
        }

        /// <summary>
        /// Nulls each field so EnsureSize rebuilds them and repeated disposal does nothing.
        /// </summary>
        private void DisposeFrames()
        {
            _staging?.Dispose();
            _staging = null;
            _outputView?.Dispose(); _outputView = null;
            _output?.Dispose(); _output = null;
            for (int slot = 0; slot < 2; slot++)
            {
                _uploads[slot]?.Dispose(); _uploads[slot] = null;
                _frameViews[slot]?.Dispose(); _frameViews[slot] = null;
                _frames[slot]?.Dispose(); _frames[slot] = null;
            }
        }

        /// <summary>
        /// Views and buffers are released before the context and device that created them.
        /// </summary>
        public void Dispose()
        {
            DisposeFrames();
            _lumaStaging?.Dispose();
            _lumaView?.Dispose();
            _luma?.Dispose();
            _motionView?.Dispose();
            _motion?.Dispose();
            _sampler?.Dispose();
            _lumaConstants?.Dispose();
            _constants?.Dispose();
            _lumaShader?.Dispose();
            _shader?.Dispose();
            _context.Dispose();
            _device.Dispose();
        }

        /// <summary>
        /// Three float4 values give 48 bytes, a multiple of 16 as constant buffers require.
        /// </summary>
        private struct Constants
        {
            public Vector4 Geometry, Field, Blend;
        }

        /// <summary>
        /// The unused members pad the layout to 32 bytes, two full 16-byte registers.
        /// </summary>
        private struct LumaConstants
        {
            public uint Width, Height, Factor, Unused;
            public float Area, Unused1, Unused2, Unused3;
        }
    }
}

/// Timing breakdown of an export, active only in DEBUG builds.
internal static class ExportStageTimer
{
    /// <summary>
    /// With the Conditional attribute, calls to this method, including their argument evaluation,
    /// are dropped outside DEBUG builds.
    /// </summary>
    [Conditional("DEBUG")]
    public static void Begin() { }

    /// <summary>
    /// Not conditional, so any value assigned from it still exists in every build; it always
    /// returns 0.
    /// </summary>
    public static long Start() => 0L;

    [Conditional("DEBUG")]
    public static void Stop(string stage, long started) { }

    [Conditional("DEBUG")]
    public static void End(string label) { }
}
