/*
 * Applies LUT grading, film grain, halation and bloom to one 32-bit-per-pixel frame through a
 * chain of Direct3D 11 compute passes. The frame comes either from a CPU byte array (Render) or
 * from a GPU texture (RenderTexture). Each frame rebuilds the shared constant block, then prepares
 * the LUT, grain and glow buffers in that order before the Finish pass combines them with the
 * source pixels. GPU buffers live in a keyed cache that is resized on demand under a fixed byte
 * budget, and the grain field is reused across frames while its key is unchanged. CPU output
 * returns through a staging buffer that is polled without blocking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingPostProcessingGpuSession : IDisposable
{
    /// <summary>
    /// Ceiling, 256 MiB, on the summed size of every cached buffer plus the staging buffer, checked
    /// whenever Buffer or ReadBack creates a resource.
    /// </summary>
    private const int MaximumGpuBytes = 256 * 1024 * 1024;
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11Buffer? _constants;
    private ID3D11Buffer? _staging;
    private RecordingGpuReadbackWait? _readbackWait;
    /// <summary>
    /// Keyed by role ("source", "output", "lut", "grain", "halo" and so on); Dispatch looks several
    /// of them up by these exact keys.
    /// </summary>
    private readonly Dictionary<string, RecordingFilterGpuBuffer> _buffers = [];
    private readonly Dictionary<string, ID3D11ComputeShader> _shaders = [];
    private readonly RecordingFilmGrain _grain = new();
    /// <summary>
    /// The string instance last parsed; PrepareLut compares it by reference, not by content.
    /// </summary>
    private string? _lutText;
    private RecordingCubeLut? _lut;
    private FilterConstants _parameters;
    /// <summary>
    /// Identifies the grain field currently held in the "grain" buffer, meaningful only while
    /// _organicValid is true.
    /// </summary>
    private (int width, int height, long frame, int seed) _organicKey;
    private bool _organicValid;
    /// <summary>
    /// True when the device was passed in; Dispose then neither clears the context state nor
    /// disposes the device.
    /// </summary>
    private bool _sharedDevice;

    public static RecordingPostProcessingGpuSession? Create() => Create(null);

    /// <summary>
    /// Uses the given device, else the preferred one, else throws; any failure while building
    /// disposes the partial session and rethrows.
    /// </summary>
    public static RecordingPostProcessingGpuSession Create(ID3D11Device? sharedDevice)
    {
        var session = new RecordingPostProcessingGpuSession();
        try
        {
            session._sharedDevice = sharedDevice is not null;
            session._device = sharedDevice ?? RecordingCinematicGpuAccumulator.CreatePreferredDevice() ??
                throw new NotSupportedException("A Direct3D 11 hardware device is unavailable.");
            session._context = session._device.ImmediateContext;
            session._readbackWait = new RecordingGpuReadbackWait();
            // Sized to FilterConstants, whose whole value UpdateSubresource copies in before every
            // dispatch.
            unsafe { session._constants = session._device.CreateBuffer((uint)Marshal.SizeOf<FilterConstants>(), BindFlags.ConstantBuffer); }
            foreach (var entry in new[] { "Extract", "Convolve", "GrainFill", "Finish" })
                session._shaders.Add(entry, session.LoadShader(entry));
            return session;
        }
        catch { session.Dispose(); throw; }
    }

    public void Render(byte[] source, byte[] destination, int width, int height, int stride, long timestamp,
        RecordingPostProcessingSettings settings, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Checked multiplication turns an oversized frame into an OverflowException; stride must
        // be whole pixels because Geometry.Z carries the row pitch in pixels, e.g. stride 7680
        // gives 1920.
        var bytes = checked(stride * height);
        if (stride % sizeof(uint) != 0 || bytes > 64 * 1024 * 1024)
            throw new NotSupportedException("This frame exceeds the bounded GPU filter budget.");
        // The glow passes run on a field whose size is computed separately from the frame size.
        var (fieldWidth, fieldHeight) = RecordingFilterField.Dimensions(width, height, 180f, 512);
        // The whole block is replaced each frame, so the LUT and grain fields start at zero and
        // are filled in by the Prepare steps; percentage settings become 0–1 fractions, while
        // GrainAmount passes unscaled.
        _parameters = new FilterConstants
        {
            Geometry = new Vector4(width, height, stride / sizeof(uint), (int)settings.GrainProfile),
            FieldGeometry = new Vector4(fieldWidth, fieldHeight, 1, 1),
            Amounts = new Vector4(settings.HalationAmount / 100f, settings.BloomAmount / 100f, settings.GrainAmount, settings.LutAmount / 100f),
            LutExtent = new Vector4(Vector3.One, settings.HighlightThreshold / 100f)
        };
        // Uploaded first because every Dispatch binds the "source" view; only stride × height
        // bytes are sent, even from a longer array.
        Buffer("source", bytes / 4, sizeof(uint)).Upload<byte>(_context!, source.AsSpan(0, bytes));
        var output = Buffer("output", bytes / 4, sizeof(uint));
        // Order matters: these steps write LUT, grain and pass fields into _parameters, and Finish
        // uploads the block as it stands when it runs.
        PrepareLut(settings.LutCube);
        PrepareGrain(width, height, timestamp, settings, cancellation);
        PrepareGlow(fieldWidth, fieldHeight, settings, cancellation);
        cancellation.ThrowIfCancellationRequested();
        Dispatch("Finish", width, height, null, output);
        ReadBack(output, destination, width, height, stride, cancellation);
    }

    /// <summary>
    /// Same pipeline kept on the GPU; the buffers are packed without row padding, so the pitch in
    /// Geometry.Z is the width itself.
    /// </summary>
    public void RenderTexture(ID3D11ShaderResourceView source, ID3D11UnorderedAccessView destination,
        int width, int height, long timestamp, RecordingPostProcessingSettings settings,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // E.g. 1920×1080 gives 8,294,400 bytes, well under the 64 MiB cap.
        var bytes = checked(width * sizeof(uint) * height);
        if (bytes > 64 * 1024 * 1024)
            throw new NotSupportedException("This frame exceeds the bounded GPU filter budget.");
        var (fieldWidth, fieldHeight) = RecordingFilterField.Dimensions(width, height,
            180f, 512);
        _parameters = new FilterConstants
        {
            Geometry = new Vector4(width, height, width, (int)settings.GrainProfile),
            FieldGeometry = new Vector4(fieldWidth, fieldHeight, 1, 1),
            Amounts = new Vector4(settings.HalationAmount / 100f, settings.BloomAmount / 100f,
                settings.GrainAmount, settings.LutAmount / 100f),
            LutExtent = new Vector4(Vector3.One, settings.HighlightThreshold / 100f)
        };
        var input = Buffer("source", bytes / 4, sizeof(uint));
        var output = Buffer("output", bytes / 4, sizeof(uint));
        // Writes the texture into the source buffer's UAV so the later passes read it through the
        // "source" view.
        DispatchTransfer("TextureToSource", width, height, source, null, input.Output);
        PrepareLut(settings.LutCube);
        PrepareGrain(width, height, timestamp, settings, cancellation);
        PrepareGlow(fieldWidth, fieldHeight, settings, cancellation);
        cancellation.ThrowIfCancellationRequested();
        Dispatch("Finish", width, height, null, output);
        // Finish's result goes straight into the caller's texture; there is no readback.
        DispatchTransfer("OutputToTexture", width, height, null, output.View, null, destination);
    }

    /// <summary>
    /// Loads an unseen shader on first use and caches it; dispatch uses 8×8 groups rounded up, e.g.
    /// 1921×1080 gives 241×135 groups.
    /// </summary>
    private void DispatchTransfer(string shader, int width, int height,
        ID3D11ShaderResourceView? frame, ID3D11ShaderResourceView? pixels,
        ID3D11UnorderedAccessView? sourceOutput, ID3D11UnorderedAccessView? frameOutput = null)
    {
        if (!_shaders.TryGetValue(shader, out var compute)) { compute = LoadShader(shader); _shaders.Add(shader, compute); }
        _context!.UpdateSubresource(in _parameters, _constants!);
        _context.CSSetShader(compute);
        _context.CSSetConstantBuffers(0, 1, [_constants!]);
        _context.CSSetShaderResources(0, 2, [frame!, pixels!]);
        _context.CSSetUnorderedAccessViews(0, 2, [sourceOutput!, frameOutput!], []);
        _context.Dispatch((uint)((width + 7) / 8), (uint)((height + 7) / 8), 1);
        // Unbinding after each pass lets a buffer written here be bound as input to the next,
        // since D3D11 will not bind one resource as both input and output.
        _context.CSSetShaderResources(0, 2, new ID3D11ShaderResourceView[2]);
        _context.CSSetUnorderedAccessViews(0, 2, new ID3D11UnorderedAccessView[2], []);
    }

    private void PrepareLut(string? text)
    {
        // A new string with identical text still re-parses and re-uploads; null followed by null
        // skips the work.
        if (!ReferenceEquals(text, _lutText))
        {
            _lut = text is null ? null : RecordingCubeLut.Parse(text);
            // Without a LUT, a one-element zero buffer is still uploaded so slot 5 has a view.
            var values = _lut is null ? [Vector3.Zero] : _lut.Values.ToArray();
            Buffer("lut", values.Length, sizeof(float) * 3).Upload<Vector3>(_context!, values);
            _lutText = text;
        }
        // Returns the cached buffer when the size is unchanged, guaranteeing a "lut" entry for
        // Dispatch.
        Buffer("lut", _lut is null ? 1 : _lut.Values.Length, sizeof(float) * 3);
        // Reapplied on every call, even on a cache hit, because _parameters was rebuilt this
        // frame; LutExtent.W keeps the highlight threshold set in Render.
        if (_lut is not null) { _parameters.LutDomain = new Vector4(_lut.Minimum, _lut.Size); _parameters.LutExtent = new Vector4(_lut.Extent, _parameters.LutExtent.W); }
    }

    private void PrepareGrain(int width, int height, long timestamp, RecordingPostProcessingSettings settings, CancellationToken cancellation)
    {
        // A one-element placeholder keeps a "grain" view available for Finish.
        if (settings.GrainAmount == 0) { ReleaseOrganicScratch(); Buffer("grain", 1, sizeof(float) * 3); return; }
        if (settings.GrainProfile == RecordingGrainProfile.Fine16mmDensity) { PrepareOrganicGrain(width, height, timestamp, settings, cancellation); return; }
        ReleaseOrganicScratch();
        // Other profiles upload a CPU-built field whose size, which can differ from the frame,
        // goes to FieldGeometry Z/W.
        var field = _grain.Resolve(width, height, timestamp, settings, cancellation);
        _parameters.FieldGeometry.Z = field.Width;
        _parameters.FieldGeometry.W = field.Height;
        Buffer("grain", field.Pixels.Length, sizeof(float) * 3).Upload<Vector3>(_context!, field.Pixels);
    }

    private void PrepareOrganicGrain(int width, int height, long timestamp, RecordingPostProcessingSettings settings, CancellationToken cancellation)
    {
        var size = RecordingOrganicGrain.Dimensions(width, height, settings.GrainSize);
        var frame = RecordingOrganicGrain.FrameIndex(timestamp);
        var key = (size.Width, size.Height, frame, settings.Seed);
        // Set before the cache check because Finish needs the grain field size even when the field
        // is reused.
        _parameters.FieldGeometry.Z = size.Width;
        _parameters.FieldGeometry.W = size.Height;
        // Frames whose timestamps map to the same frame index, size and seed reuse the existing
        // field.
        if (_organicValid && _organicKey == key) return;
        // Cleared first so that cancellation or a failure partway through never leaves a partly
        // written field marked valid.
        _organicValid = false;
        var current = Buffer("grain", checked(size.Width * size.Height), sizeof(float) * 3);
        var horizontal = Buffer("grain-horizontal", checked(size.Width * size.Height), sizeof(float) * 3);
        // The seed is reinterpreted as unsigned, and the 64-bit frame index is split into low and
        // high 32-bit halves.
        _parameters.GrainSeed = unchecked((uint)settings.Seed);
        _parameters.GrainFrameLow = unchecked((uint)frame);
        _parameters.GrainFrameHigh = unchecked((uint)(frame >> 32));
        _parameters.GrainSize = settings.GrainSize;
        cancellation.ThrowIfCancellationRequested();
        Dispatch("GrainFill", size.Width, size.Height, current, null);
        // Weights 0.125/0.75/0.125 sum to 1; the horizontal pass fills the scratch buffer and the
        // vertical pass writes back into "grain", applying the extra gain.
        Convolve(current, horizontal, new[] { new Vector3(-1, 0, .125f), new Vector3(0, 0, .75f), new Vector3(1, 0, .125f) }, cancellation, grainSpace: true);
        Convolve(horizontal, current, new[] { new Vector3(0, -1, .125f), new Vector3(0, 0, .75f), new Vector3(0, 1, .125f) }, cancellation, grainSpace: true, gain: 1.6842105f);
        _organicKey = key;
        _organicValid = true;
    }

    /// <summary>
    /// Drops only the scratch; the "grain" buffer stays cached for whichever path resizes it next.
    /// </summary>
    private void ReleaseOrganicScratch()
    {
        _organicValid = false;
        if (_buffers.Remove("grain-horizontal", out var scratch)) scratch.Dispose();
    }

    private void PrepareGlow(int width, int height, RecordingPostProcessingSettings settings, CancellationToken cancellation)
    {
        // All three buffers are allocated even when both effects are off, because Finish binds
        // halo and bloom unconditionally; they are just not rewritten then.
        var pixels = checked(width * height);
        var highlights = Buffer("highlights", pixels, sizeof(float) * 3);
        var halo = Buffer("halo", pixels, sizeof(float) * 3);
        var bloom = Buffer("bloom", pixels, sizeof(float) * 3);
        if (settings.HalationAmount == 0 && settings.BloomAmount == 0) return;
        Dispatch("Extract", width, height, highlights, null);
        // Radii scale against a 1080-pixel short side, e.g. a 960×540 field gives 0.5, so radius
        // 20 becomes 10, never below 0.5.
        var scale = Math.Min(width, height) / 1080f;
        if (settings.HalationAmount > 0)
            Convolve(highlights, halo, RecordingHighlightKernel.Halation(Math.Max(.5f, settings.HalationRadius * scale)), cancellation);
        if (settings.BloomAmount > 0)
        {
            var horizontal = Buffer("horizontal", pixels, sizeof(float) * 3);
            var radius = Math.Max(.5f, settings.BloomRadius * scale);
            // Separable bloom: a horizontal pass into "horizontal", then a vertical pass into
            // "bloom".
            Convolve(highlights, horizontal, RecordingHighlightKernel.Bloom(radius, true), cancellation);
            Convolve(horizontal, bloom, RecordingHighlightKernel.Bloom(radius, false), cancellation);
        }
    }

    private void Convolve(RecordingFilterGpuBuffer input, RecordingFilterGpuBuffer output, Vector3[] taps, CancellationToken cancellation,
        bool grainSpace = false, float gain = 1f)
    {
        cancellation.ThrowIfCancellationRequested();
        // The taps buffer is reallocated only when the tap count changes.
        Buffer("taps", taps.Length, sizeof(float) * 3).Upload<Vector3>(_context!, taps);
        _parameters.Pass.X = taps.Length;
        _parameters.Pass.Y = grainSpace ? 1 : 0;
        _parameters.Pass.Z = gain;
        // Grain passes cover the grain field size in Z/W; glow passes cover the glow field size in
        // X/Y.
        Dispatch("Convolve", (int)(grainSpace ? _parameters.FieldGeometry.Z : _parameters.FieldGeometry.X),
            (int)(grainSpace ? _parameters.FieldGeometry.W : _parameters.FieldGeometry.Y), output, null, fieldInput: input);
    }

    private void Dispatch(string shader, int width, int height, RecordingFilterGpuBuffer? fieldOutput,
        RecordingFilterGpuBuffer? pixelOutput, RecordingFilterGpuBuffer? fieldInput = null)
    {
        _context!.UpdateSubresource(in _parameters, _constants!);
        _context.CSSetShader(_shaders[shader]);
        _context.CSSetConstantBuffers(0, 1, [_constants!]);
        // Slots are source, field input, halo/bloom/grain (Finish only), LUT and taps (null before
        // the first Convolve); the indexers throw if "source", "lut" or Finish's buffers were
        // never created.
        _context.CSSetShaderResources(0, 7,
        [
            _buffers["source"].View, fieldInput?.View, shader == "Finish" ? _buffers["halo"].View : null,
            shader == "Finish" ? _buffers["bloom"].View : null, shader == "Finish" ? _buffers["grain"].View : null,
            _buffers["lut"].View, _buffers.GetValueOrDefault("taps")?.View
        ]);
        _context.CSSetUnorderedAccessViews(0, 2, [fieldOutput?.Output!, pixelOutput?.Output!], []);
        _context.Dispatch((uint)((width + 7) / 8), (uint)((height + 7) / 8), 1);
        _context.CSSetShaderResources(0, 7, new ID3D11ShaderResourceView[7]);
        _context.CSSetUnorderedAccessViews(0, 2, new ID3D11UnorderedAccessView[2], []);
    }

    /// <summary>
    /// Returns the cached buffer when the byte size matches; otherwise it checks the budget with
    /// the old size subtracted, e.g. 100 − 8 + 16 + 8 staging = 116 MiB, then replaces the buffer.
    /// </summary>
    private RecordingFilterGpuBuffer Buffer(string key, int count, int elementSize)
    {
        var byteCount = checked(count * elementSize);
        if (_buffers.GetValueOrDefault(key)?.ByteCount == byteCount)
            return _buffers[key];
        var previousBytes = _buffers.GetValueOrDefault(key)?.ByteCount ?? 0L;
        var retainedBytes = _buffers.Values.Sum(buffer => buffer.ByteCount);
        var stagingBytes = (long)(_staging?.Description.ByteWidth ?? 0);
        if (retainedBytes - previousBytes + byteCount + stagingBytes > MaximumGpuBytes)
            throw new NotSupportedException("GPU filter resources exceed their session budget.");
        _buffers.GetValueOrDefault(key)?.Dispose();
        _buffers.Remove(key);
        var created = RecordingFilterGpuBuffer.Create(_device!, count, elementSize);
        _buffers.Add(key, created);
        return created;
    }

    private unsafe void ReadBack(RecordingFilterGpuBuffer output, byte[] destination, int width,
        int height, int stride, CancellationToken cancellation)
    {
        // Staging is recreated only when the output size changes, and its budget check counts the
        // cached buffers plus the new staging size.
        if (_staging?.Description.ByteWidth != output.ByteCount)
        {
            _staging?.Dispose();
            _staging = null;
            if (_buffers.Values.Sum(buffer => buffer.ByteCount) + output.ByteCount > MaximumGpuBytes)
                throw new NotSupportedException("GPU filter staging exceeds its session budget.");
            _staging = _device!.CreateBuffer((uint)output.ByteCount, BindFlags.None, ResourceUsage.Staging, Vortice.Direct3D11.CpuAccessFlags.Read);
        }
        _context!.CopyResource(_staging!, output.Buffer);
        // Flush submits the copy so that the non-blocking Map polls can eventually succeed.
        _context.Flush();
        var mapped = WaitForReadback(cancellation);
        try
        {
            cancellation.ThrowIfCancellationRequested();
            var source = (byte*)mapped.DataPointer;
            // Copies width × 4 bytes per row at the same stride offset on both sides, leaving
            // destination row padding untouched.
            for (var row = 0; row < height; row++)
                new ReadOnlySpan<byte>(source + row * stride, width * sizeof(uint)).CopyTo(destination.AsSpan(row * stride, width * sizeof(uint)));
        }
        finally { _context.Unmap(_staging!, 0); }
    }

    /// <summary>
    /// Polls Map with DoNotWait: WasStillDrawing means the copy is still pending, any other failure
    /// throws, and after ten seconds it gives up; between polls it waits on _readbackWait.
    /// </summary>
    private MappedSubresource WaitForReadback(CancellationToken cancellation)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            var result = _context!.Map(_staging!, 0, MapMode.Read, MapFlags.DoNotWait, out var mapped);
            if (result.Success) return mapped;
            if (result.Code != Vortice.DXGI.ResultCode.WasStillDrawing.Code) result.CheckError();
            if (clock.Elapsed > TimeSpan.FromSeconds(10))
                throw new TimeoutException("GPU filter readback exceeded its deadline.");
            _readbackWait!.Pause(cancellation);
        }
    }

    public void Dispose()
    {
        // A shared device keeps its context state; an owned device is cleared here and released at
        // the end.
        if (!_sharedDevice) _context?.ClearState();
        foreach (var buffer in _buffers.Values) buffer.Dispose();
        _buffers.Clear();
        foreach (var shader in _shaders.Values) shader.Dispose();
        _shaders.Clear();
        _staging?.Dispose();
        _readbackWait?.Dispose();
        _constants?.Dispose();
        _context?.Dispose();
        if (!_sharedDevice) _device?.Dispose();
    }

    /// <summary>
    /// Copied whole into the constant buffer: Geometry holds size, pitch and grain profile,
    /// FieldGeometry holds the glow then grain field sizes, Amounts holds halation, bloom, grain
    /// and LUT, and Pass holds tap count, grain-space flag and gain.
    /// </summary>
    private struct FilterConstants
    {
        public Vector4 Geometry;
        public Vector4 FieldGeometry;
        public Vector4 Amounts;
        public Vector4 LutDomain;
        public Vector4 LutExtent;
        public Vector4 Pass;
        public uint GrainSeed;
        public uint GrainFrameLow;
        public uint GrainFrameHigh;
        public float GrainSize;
    }
}
