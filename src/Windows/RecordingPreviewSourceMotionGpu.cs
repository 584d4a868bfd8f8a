/*
 * Uses a compute shader on a D3D11 device to blend the current and previous BGRA frames,
 * optionally guided by a per-cell motion field, into an output texture that is wrapped as a
 * Direct2D bitmap. Two frame textures form a pair tagged by timestamp, so the frame uploaded as
 * current on one call is reused as the previous frame on the next call without another upload.
 * Render resizes resources, uploads only what is missing, fills the constants, dispatches one
 * thread group per 8×8 tile and unbinds again. The same bitmap object is returned until the size
 * changes, and each Render overwrites its contents.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SharpGen.Runtime;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Device = Vortice.Direct3D11.ID3D11Device;
using Buffer = Vortice.Direct3D11.ID3D11Buffer;
using Filter = Vortice.Direct3D11.Filter;

namespace GaldaVio.Windows;

/// <summary>Realtime-preview source-motion blur computed on the preview's D3D
/// device from the current and previous video frames; the result is exposed
/// as a Direct2D bitmap.</summary>
internal sealed partial class RecordingPreviewSourceMotionGpu : IDisposable
{
    private readonly Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID2D1DeviceContext _drawing;
    private readonly ID3D11ComputeShader _shader;
    private readonly Buffer _constants;
    private readonly ID3D11SamplerState _sampler;
    /// <summary>
    /// The two frame slots; a timestamp of long.MinValue marks a slot as empty.
    /// </summary>
    private readonly ID3D11Texture2D?[] _frames = new ID3D11Texture2D?[2];
    private readonly ID3D11ShaderResourceView?[] _frameViews = new ID3D11ShaderResourceView?[2];
    private readonly long[] _frameTimestamps = [long.MinValue, long.MinValue];
    /// <summary>
    /// The slot that held the current frame after the last Render; it is matched against the
    /// previous timestamp of the next motion request.
    /// </summary>
    private int _currentSlot;
    private ID3D11Texture2D? _output;
    private ID3D11UnorderedAccessView? _outputView;
    private ID2D1Bitmap1? _outputBitmap;
    /// <summary>
    /// A structured buffer with 16 bytes per cell. It is recreated only when the cell count
    /// changes.
    /// </summary>
    private Buffer? _motion;
    private ID3D11ShaderResourceView? _motionView;
    private int _motionCount;
    private int _width, _height;

    public RecordingPreviewSourceMotionGpu(Device device, ID2D1DeviceContext drawing)
    {
        _device = device;
        _context = device.ImmediateContext;
        _drawing = drawing;
        try
        {
            _shader = LoadShader(device);
            // The size comes from Constants, three Vector4 values or 48 bytes, which keeps the
            // buffer a multiple of 16 bytes as constant buffers need.
            _constants = device.CreateBuffer((uint)Marshal.SizeOf<Constants>(),
                BindFlags.ConstantBuffer, ResourceUsage.Default);
            _sampler = device.CreateSamplerState(new SamplerDescription(
                Filter.MinMagMipLinear,
                TextureAddressMode.Clamp,
                0f, 1, ComparisonFunction.Never, 0f, float.MaxValue));
        }
        catch { Dispose(); throw; }
    }

    public ID2D1Bitmap1 Render(BgraFrame current, long currentTimestamp,
                               RecordingGpuSceneSourceMotion motion)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(motion);
        // A size change recreates the textures and clears both timestamps, which forces both
        // frames to be uploaded again.
        EnsureSize(current.Width, current.Height);
        // Example: after the previous call, T1 sits in slot 0. Now the current frame is T2 and the
        // previous frame is T1, so previous=0, slot=1, only T2 is uploaded and _currentSlot
        // becomes 1. When nothing matches, as on the first call, slot is 1 unless slot 0 already
        // holds the current timestamp, and the previous frame goes into the other slot.
        int previous = _frameTimestamps[_currentSlot] == motion.PreviousTimestamp100Nanoseconds
            ? _currentSlot : -1;
        int slot = previous >= 0 ? 1 - previous :
            _frameTimestamps[0] != currentTimestamp ? 1 : 0;
        // Rendering the same timestamp again skips the upload.
        if (_frameTimestamps[slot] != currentTimestamp)
            Upload(slot, current, currentTimestamp);
        if (previous < 0)
        {
            previous = 1 - slot;
            Upload(previous, motion.Previous, motion.PreviousTimestamp100Nanoseconds);
        }
        _currentSlot = slot;
        var settings = motion.Settings.Normalize();
        // The weight is scaled by 1/65536 before being used in the blend below.
        double logicalPrevious =
            RecordingTemporalSupersamplingProcessor.ResolvePreviousWeight(settings) / 65536.0;
        int passCount = RecordingTemporalSampleRenderer.ResolveRealtimePreviewBlendPasses(settings);
        var field = motion.Field;
        if (field is not null) UploadMotion(field.Cells);
        // Example for Blend.x: a previous weight of 0.5 over 2 passes gives 1 − 0.5² = 0.75.
        // Without a field, Geometry uses 1×1 cells and Blend.y is 0. Field.w is the shutter
        // fraction of the elapsed 100 ns interval, clamped to 0.05–2.0.
        var constants = new Constants
        {
            Geometry = new Vector4(_width, _height, field?.Columns ?? 1, field?.Rows ?? 1),
            Field = new Vector4(field?.CellSize ?? 1,
                settings.Film ? 1f : 0f, 0,
                (float)Math.Clamp(settings.ShutterFraction(
                    currentTimestamp - motion.PreviousTimestamp100Nanoseconds), 0.05, 2.0)),
            Blend = new Vector4(
                // Combined weight of the previous frame after chaining every
                // preview blend pass.
                (float)(1.0 - Math.Pow(1.0 - logicalPrevious, passCount)),
                field is null ? 0f : 1f, 0, 0)
        };
        // The constants must be uploaded before Dispatch reads them.
        _context.UpdateSubresource(in constants, _constants);
        _context.CSSetShader(_shader);
        _context.CSSetConstantBuffer(0, _constants);
        // Slot t0 is the current frame, t1 the previous frame and t2 the motion cells, or null
        // when there is no field.
        _context.CSSetShaderResources(0, 3, new ID3D11ShaderResourceView[]
        {
            _frameViews[slot]!,
            _frameViews[previous]!,
            field is null ? null! : _motionView!
        });
        _context.CSSetSampler(0, _sampler);
        _context.CSSetUnorderedAccessView(0, _outputView!);
        // The group counts are rounded up to cover partial tiles; for example, 1920×1080 gives
        // 240×135 groups.
        _context.Dispatch((uint)((_width + 7) / 8), (uint)((_height + 7) / 8), 1);
        // Unbinding leaves the output texture no longer bound as an unordered-access view when
        // Direct2D draws the bitmap, and frees the frame textures for the next upload.
        _context.CSSetShaderResources(0, 3, new ID3D11ShaderResourceView?[3]);
        _context.CSSetUnorderedAccessView(0, null);
        return _outputBitmap!;
    }

    private void Upload(int slot, BgraFrame frame, long timestamp)
    {
        // The exact length check rejects padded rows, because the upload below uses a row pitch of
        // width×4. The checked multiplication throws on overflow.
        if (frame.Width != _width || frame.Height != _height ||
            frame.BgraPixels.Length != checked(_width * _height * 4))
            throw new InvalidDataException("A preview motion blur frame must be tightly packed BGRA at the video size.");
        _context.UpdateSubresource(frame.BgraPixels.Span, _frames[slot]!, 0,
            checked((uint)(_width * 4)));
        _frameTimestamps[slot] = timestamp;
    }

    private void UploadMotion(float[] cells)
    {
        // Four floats make one 16-byte cell, matching the structured stride; any trailing floats
        // beyond a multiple of four are not counted.
        int count = cells.Length / 4;
        if (_motion is null || _motionCount != count)
        {
            _motionView?.Dispose();
            _motion?.Dispose();
            _motion = _device.CreateBuffer((uint)(count * 16), BindFlags.ShaderResource, ResourceUsage.Default, 0,
                ResourceOptionFlags.BufferStructured, 16);
            _motionView = _device.CreateShaderResourceView(_motion,
                new ShaderResourceViewDescription(_motion, Format.Unknown, 0, (uint)count,
                    BufferExtendedShaderResourceViewFlags.None));
            _motionCount = count;
        }
        _context.UpdateSubresource(cells.AsSpan(), _motion);
    }

    private void EnsureSize(int width, int height)
    {
        // Resources are rebuilt only when the output is missing or the frame size differs.
        if (_output is not null && _width == width && _height == height) return;
        DisposeFrames();
        _width = width;
        _height = height;
        for (int i = 0; i < 2; i++)
        {
            _frames[i] = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            });
            _frameViews[i] = _device.CreateShaderResourceView(_frames[i]!);
            // Clearing the timestamps makes Render upload both slots into the fresh textures.
            _frameTimestamps[i] = long.MinValue;
        }
        // The output format must match the R8G8B8A8 pixel format declared for the Direct2D bitmap
        // below.
        _output = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        });
        _outputView = _device.CreateUnorderedAccessView(_output);
        using var surface = _output.QueryInterface<IDXGISurface>();
        _outputBitmap = _drawing.CreateBitmapFromDxgiSurface(surface,
            new BitmapProperties1(new Vortice.DCommon.PixelFormat(Format.R8G8B8A8_UNorm,
                Vortice.DCommon.AlphaMode.Ignore), 96f, 96f, BitmapOptions.None));
    }

    private void DisposeFrames()
    {
        // Views and the bitmap are released before the textures they wrap.
        _outputBitmap?.Dispose(); _outputBitmap = null;
        _outputView?.Dispose(); _outputView = null;
        _output?.Dispose(); _output = null;
        for (int i = 0; i < 2; i++)
        {
            _frameViews[i]?.Dispose(); _frameViews[i] = null;
            _frames[i]?.Dispose(); _frames[i] = null;
        }
    }

    internal static ID3D11ComputeShader LoadShader(Device device) =>
        LoadShader(device, "SourceMotionBlur.cso");

    /// <summary>
    /// The device and the drawing context come from the caller and are not released here.
    /// </summary>
    public void Dispose()
    {
        DisposeFrames();
        _motionView?.Dispose();
        _motion?.Dispose();
        _sampler?.Dispose();
        _constants?.Dispose();
        _shader?.Dispose();
    }

    /// <summary>
    /// The field order defines the layout the shader reads: three float4 registers.
    /// </summary>
    private struct Constants
    {
        public Vector4 Geometry;
        public Vector4 Field;
        public Vector4 Blend;
    }
}
