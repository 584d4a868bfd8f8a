/*
 * Renders a video frame as a padded, posed plate over a stage background, using Direct2D on a
 * Direct3D 11 device, and hands back either CPU pixels or the GPU target texture. TryBeginRender
 * draws into the target texture, copies it into one of two alternating staging textures and queues
 * a readback. TryFinishRender later maps the oldest queued staging texture and copies it into the
 * caller's array. The device is created lazily: a caller-supplied device if one was given,
 * otherwise hardware, with WARP as the fallback. Surfaces are rebuilt when the size or background
 * changes, and any exception puts the instance into a lasting failed state.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Windows;
using SharpGen.Runtime;
using Vortice;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using AlphaMode = Vortice.DCommon.AlphaMode;
using MapFlags = Vortice.Direct3D11.MapFlags;
using InterpolationMode = Vortice.Direct2D1.InterpolationMode;
using BD2 = Vortice.Direct2D1.BitmapProperties;
using BP2 = Vortice.Direct2D1.BitmapProperties1;

namespace GaldaVio.Imaging;

/// <summary>Padded 3D presentation of video frames, drawn on the GPU.</summary>
internal sealed partial class RecordingTilt3DStage : IDisposable
{
    /// <summary>
    /// Border in pixels on each side of the plate interior, so a 1920x1080 frame gets a 1924x1084
    /// plate.
    /// </summary>
    internal const int Pad = 2;

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _immediate;
    private ID2D1Factory1? _factory;
    private ID2D1Device? _d2d;
    private ID2D1DeviceContext? _drawing;
    private Tilt3DD2DRenderer? _renderer;
    private readonly ID3D11Device? _givenDevice;
    private Tilt3DLayeredFrame? _frame;
    private ID3D11Texture2D? _targetTexture;
    /// <summary>
    /// Two staging textures used in turn, so at most two readbacks can be queued at once.
    /// </summary>
    private readonly ID3D11Texture2D[] _staging = new ID3D11Texture2D[2];
    private int _nextStaging;
    /// <summary>
    /// Readbacks in submission order; TryFinishRender always completes the oldest.
    /// </summary>
    private readonly Queue<PendingReadback> _pending = new();
    private ID2D1Bitmap1? _target;
    private ID2D1Bitmap1? _sampleTarget, _accumulation;
    private ID2D1Bitmap1? _front;
    /// <summary>
    /// Direct2D bitmaps wrapping caller textures, keyed by native pointer and kept until Dispose.
    /// </summary>
    private readonly Dictionary<nint,ID2D1Bitmap1> _sources=new();
    /// <summary>
    /// Set once the accumulation bitmaps fail to create; from then on, multi-sample frames draw
    /// only their middle sample.
    /// </summary>
    private bool _accumulationUnavailable;
    private byte[]? _plate;
    private byte[] _frontPatch = Array.Empty<byte>();
    private int _width, _height;
    /// <summary>
    /// The stage colour and the background the current surfaces were built for; only one of the two
    /// is meaningful, depending on whether the background is legacy.
    /// </summary>
    private uint _stageColor;
    private RecordingBackground? _stageBackground;
    /// <summary>
    /// Once _failed is set it is never cleared, and later renders return false or null.
    /// </summary>
    private bool _failed, _disposed, _stageOpaque = true;
    /// <summary>Renderer used by the most recent frame; <c>warp</c> means Direct3D used WARP.</summary>
    public string RendererName { get; private set; } = "hardware";
    public RecordingTilt3DStage() { }
    /// <summary>
    /// A device passed in here is used as is, with no WARP fallback, and ReleaseDevice never
    /// disposes it.
    /// </summary>
    internal RecordingTilt3DStage(ID3D11Device? device) { _givenDevice = device; }
    public string? FailureMessage { get; private set; }
    /// <summary>Immediate context of the stage's device.</summary>
    internal ID3D11DeviceContext? Context => _immediate;
    /// <summary>
    /// Cleared at the start of every render call and set only when that call succeeds, so a failed
    /// call leaves it null.
    /// </summary>
    public Matrix4x4? LastPlateToOutput { get; private set; }
    public bool FilmShutter { get; set; }

    /// <summary>Pose relative to the framed plate plus the static camera push-in.</summary>
    public bool TryRender(byte[] source, int width, int height, int stride, RecordingBackground background,
        uint legacyBackgroundBgra, Tilt3DSettings pose, double scaleMultiplier, byte[] destination,
        int destinationStride, Tilt3DCameraPush? cameraPush = null)
    {
        // Wraps the single pose as both the pose and the framing pose of one sample; a one-sample
        // span skips accumulation and draws directly.
        var sample = new Tilt3DVideoCameraSample(pose, pose, scaleMultiplier, cameraPush);
        return TryRender(source, width, height, stride, background, legacyBackgroundBgra,
            new ReadOnlySpan<Tilt3DVideoCameraSample>(in sample),
            destination, destinationStride);
    }

    /// <summary>Render evenly spaced positions across a video frame's exposure.</summary>
    public bool TryRender(byte[] source, int width, int height, int stride, RecordingBackground background,
        uint legacyBackgroundBgra, ReadOnlySpan<Tilt3DVideoCameraSample> samples, byte[] destination,
        int destinationStride, SceneLighting? lighting = null, DeviceSceneLayers? device = null) =>
        TryBeginRender(source, width, height, stride, background, legacyBackgroundBgra, samples, destination, destinationStride, lighting, device)
        && TryFinishRender();

    /// <summary>Start sampling this frame, completing the previous only when its size changes.</summary>
    public bool TryBeginRender(byte[] source, int width, int height, int stride, RecordingBackground background,
        uint legacyBackgroundBgra, ReadOnlySpan<Tilt3DVideoCameraSample> samples, byte[] destination,
        int destinationStride, SceneLighting? lighting = null, DeviceSceneLayers? device = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        LastPlateToOutput = null;
        // Bad sizes, the failed state, or nothing to draw (no samples and no device layers) return
        // false without throwing.
        if (_failed || width <= 0 || height <= 0 || (samples.IsEmpty && device == null)) return false;
        // A third queued frame would reuse a staging texture whose readback has not happened yet.
        if (_pending.Count >= _staging.Length) throw new InvalidOperationException("Finish a pending 3D frame first.");
        try
        {
            if (_pending.Count > 0)
            {
                // A size change makes EnsureSurfaces dispose the staging textures, so queued
                // frames are read into their arrays first and marked Done.
                if (width != _width || height != _height)
                    CompletePending();
            }
            DrawFrame(source, null, width, height, stride, background, legacyBackgroundBgra, samples, lighting, device);
            var staging = _staging[_nextStaging];
            // Round-robin over the staging textures: with two, the index runs 0, 1, 0, 1.
            _nextStaging = (_nextStaging + 1) % _staging.Length;
            // Flush submits the copy without waiting; Readback later maps the staging texture and
            // polls until it is ready.
            _immediate!.CopyResource(staging, _targetTexture!);
            _immediate.Flush();
            // Size, opacity and projection are captured now, because the next frame may change all
            // three before this one is read back.
            _pending.Enqueue(new PendingReadback(staging, destination, destinationStride, _width, _height, _stageOpaque, _middleProjection));
            return true;
        }
        catch (Exception ex) { Fail(ex); return false; }
    }
    /// <summary>
    /// Texture-returning entry point for byte sources; there is no staging copy or readback.
    /// </summary>
    internal ID3D11Texture2D? TryRenderToTarget(
        byte[] source, int width, int height, int stride, RecordingBackground background,
        uint legacyBackgroundBgra, ReadOnlySpan<Tilt3DVideoCameraSample> samples,
        SceneLighting? lighting = null, DeviceSceneLayers? device = null, RecordingGpuOverlay? front = null)
        => RenderToTarget(source, null, width, height, stride, background, legacyBackgroundBgra,
            samples, lighting, device, front);
    /// <summary>
    /// The stride is passed as 0 because the source is already a GPU texture.
    /// </summary>
    internal ID3D11Texture2D? TryRenderToTarget(
        ID3D11Texture2D source, int width, int height, RecordingBackground background,
        uint legacyBackgroundBgra, ReadOnlySpan<Tilt3DVideoCameraSample> samples,
        SceneLighting? lighting = null, DeviceSceneLayers? device = null, RecordingGpuOverlay? front = null)
        => RenderToTarget(null, source, width, height, 0, background, legacyBackgroundBgra,
            samples, lighting, device, front);
    private ID3D11Texture2D? RenderToTarget(
        byte[]? source, ID3D11Texture2D? texture, int width, int height, int stride,
        RecordingBackground background, uint legacyBackgroundBgra,
        ReadOnlySpan<Tilt3DVideoCameraSample> samples, SceneLighting? lighting,
        DeviceSceneLayers? device, RecordingGpuOverlay? front)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        LastPlateToOutput = null;
        if (_failed || width <= 0 || height <= 0 || (samples.IsEmpty && device == null)) return null;
        // These paths share the target texture and surfaces with queued readbacks, so the queue
        // must be drained first.
        if (_pending.Count > 0) throw new InvalidOperationException("Finish the pending 3D frames first.");
        try
        {
            DrawFrame(source, texture, width, height, stride, background, legacyBackgroundBgra, samples, lighting, device);
            if (front != null) DrawFront(front, width, height);
            LastPlateToOutput = _middleProjection;
            // Returns the stage's own texture; the next render overwrites it and Dispose releases
            // it.
            return _targetTexture;
        }
        catch (Exception ex) { Fail(ex); return null; }
    }

    private void DrawFrame(
        byte[]? source, ID3D11Texture2D? texture, int width, int height, int stride, RecordingBackground background,
        uint legacyBackgroundBgra, ReadOnlySpan<Tilt3DVideoCameraSample> samples, SceneLighting? lighting,
        DeviceSceneLayers? device = null)
    {
        EnsureDevice();
        // Forces full alpha onto the legacy colour, e.g. 0x00336699 becomes 0xFF336699.
        EnsureSurfaces(width, height, background, unchecked(legacyBackgroundBgra | 0xFF000000u));
        UseLighting(lighting ?? SceneLighting.Off);
        _middleProjection = null;
        // Texture sources go through a cached Direct2D bitmap; byte sources are uploaded with
        // their stride.
        if (texture != null) _renderer!.UpdatePlateInterior(SourceBitmap(texture), width, height, Pad);
        else _renderer!.UpdatePlateInterior(source, stride, width, height, Pad);
        // With 5 samples the accumulated path runs; if accumulation is unavailable, the fallback
        // below draws index 2 (and index 2 of 4 as well).
        if (samples.Length > 1 && EnsureAccumulation(width, height))
        { RenderAccumulated(samples, device); return; }
        // The default sample is used only when samples are empty but device layers were supplied.
        var sample = samples.IsEmpty ? default : samples[samples.Length / 2];
        _drawing!.BeginDraw();
        _drawing.Clear(new Color4(0, 0, 0, 0));
        DrawSample(sample, device: device);
        _drawing.EndDraw().CheckError();
    }
    private void RenderAccumulated(ReadOnlySpan<Tilt3DVideoCameraSample> samples, DeviceSceneLayers? device)
    {
        // Each sample is drawn on its own and folded into the accumulation at its shutter weight over the weight so
        // far, a running weighted average; the middle sample's projection is the one kept.
        var weights = RecordingTemporalSampleRenderer.ResolveShutterWeights(samples.Length, FilmShutter);
        var full = new RawRectF(0, 0, _width, _height);
        var middle = samples.Length / 2;
        float total = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            // Each sample is drawn into the 8-bit sample target, then blended into the 16-bit
            // float accumulation, which holds the repeated fractional blends at higher precision.
            _drawing!.Target = _sampleTarget;
            _drawing.BeginDraw();
            _drawing.Clear(new Color4(0, 0, 0, 0));
            DrawSample(samples[i], i == middle, device);
            _drawing.EndDraw().CheckError();
            // With equal weights of 1, the opacities come out as 1, 1/2 and 1/3, leaving each of
            // three samples at 1/3 of the result.
            total += weights[i];
            _drawing.Target = _accumulation;
            _drawing.BeginDraw();
            // Only the first blend clears, so later samples build on what is already there.
            if (i == 0) _drawing.Clear(new Color4(0, 0, 0, 0));
            // If the weights so far sum to zero, full opacity is used to avoid dividing by zero.
            _drawing.DrawBitmap(_sampleTarget!, full, total > 0 ? weights[i] / total : 1f,
                InterpolationMode.NearestNeighbor, full, null);
            _drawing.EndDraw().CheckError();
        }
        // The float accumulation is copied into the 8-bit target texture, which is what gets
        // staged or returned.
        _drawing!.Target = _target;
        _drawing.BeginDraw();
        _drawing.Clear(new Color4(0, 0, 0, 0));
        _drawing.DrawBitmap(_accumulation!, full, 1f, InterpolationMode.NearestNeighbor, full, null);
        _drawing.EndDraw().CheckError();
    }
    /// <summary>
    /// Uploads only the overlay's Bounds rectangle into a full-size bitmap and composites it over
    /// the already drawn target without clearing it.
    /// </summary>
    private void DrawFront(RecordingGpuOverlay front, int width, int height)
    {
        var rect = front.Bounds;
        if (rect.IsEmpty) return;
        // The overlay bitmap is recreated only when the frame size changes.
        if (_front == null || _front.PixelSize.Width != width || _front.PixelSize.Height != height)
        { _front?.Dispose(); _front = null;
          _front = _drawing!.CreateBitmap(new SizeI(width, height), nint.Zero, 0,
            new BP2(new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied))); }
        // For a 100x20 rectangle, row is 400 bytes and len is 8000; an overflow throws and lands
        // in RenderToTarget's Fail.
        int row = rect.Width * 4, len = checked(row * rect.Height);
        // The patch buffer only grows and is reused across frames.
        if (_frontPatch.Length < len) _frontPatch = new byte[len];
        for (int y = 0; y < rect.Height; y++)
            Buffer.BlockCopy(front.Pixels, ((rect.Top + y) * width + rect.Left) * 4, _frontPatch, y * row, row);
        _front!.CopyFromMemory(new System.Drawing.Rectangle(rect.Left, rect.Top, rect.Width, rect.Height),
            _frontPatch, (uint)row).CheckError();
        var dst = new Rect(rect.Left, rect.Top, rect.Width, rect.Height);
        _drawing!.Target = _target!;
        _drawing.BeginDraw();
        _drawing.DrawBitmap(_front, (RawRectF)dst, 1f, InterpolationMode.NearestNeighbor, (RawRectF)dst, null);
        _drawing.EndDraw().CheckError();
    }
    private ID2D1Bitmap1 SourceBitmap(ID3D11Texture2D texture)
    {
        // The same texture object maps to the same bitmap on every frame, so the wrapper is built
        // only once.
        if (_sources.TryGetValue(texture.NativePointer, out var bitmap)) return bitmap;
        using var surface = texture.QueryInterface<IDXGISurface>();
        bitmap = _drawing!.CreateBitmapFromDxgiSurface(surface, new BP2(new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied),
            96, 96, BitmapOptions.None));
        _sources[texture.NativePointer] = bitmap;
        return bitmap;
    }
    /// <summary>Complete the next frame without waiting for the most recent one.</summary>
    public bool TryFinishRender()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        LastPlateToOutput = null;
        if (!_pending.TryDequeue(out var pending)) return false;
        // Entries completed by CompletePending succeed even after a later failure, because their
        // pixels were already copied.
        if (pending.Done) { LastPlateToOutput = pending.PlateToOutput; return true; }
        if (_failed) return false;
        try
        {
            Readback(pending);
            LastPlateToOutput = pending.PlateToOutput;
            return true;
        }
        catch (Exception ex) { Fail(ex); return false; }
    }
    /// <summary>
    /// Entries stay in the queue; only Done is set, so each still needs its own TryFinishRender.
    /// </summary>
    private void CompletePending()
    {
        foreach (var pending in _pending)
        {
            if (pending.Done) continue;
            Readback(pending);
            pending.Done = true;
        }
    }
    /// <summary>
    /// Only the message is kept; the instance does not recover and must be replaced.
    /// </summary>
    private void Fail(Exception exception) { _failed = true; FailureMessage = exception.Message; }

    /// <summary>
    /// Written by DrawSample for the middle sample and reset at the start of each DrawFrame.
    /// </summary>
    private Matrix4x4? _middleProjection;

    /// <summary>
    /// This is a class, so setting Done inside the foreach over the queue changes the queued object
    /// itself.
    /// </summary>
    private sealed class PendingReadback
    {
        public PendingReadback(ID3D11Texture2D staging, byte[] destination, int destinationStride,
            int width, int height, bool opaque, Matrix4x4? plateToOutput)
        { Staging = staging; Destination = destination; DestinationStride = destinationStride;
          Width = width; Height = height; Opaque = opaque; PlateToOutput = plateToOutput; }
        public ID3D11Texture2D Staging { get; }
        public byte[] Destination { get; }
        public int DestinationStride { get; }
        public int Width { get; }
        public int Height { get; }
        public bool Opaque { get; }
        public Matrix4x4? PlateToOutput { get; }
        public bool Done { get; set; }
    }
    /// <summary>
    /// Device layers, when given, replace the pose-driven draw; middle defaults to true for the
    /// single-sample path.
    /// </summary>
    private void DrawSample(in Tilt3DVideoCameraSample sample, bool middle = true,
        DeviceSceneLayers? device = null)
    {
        var projection = device != null ? _renderer!.DrawOnDevice(device, sample.FlyIn, _stageOpaque)
            : _renderer!.Draw(sample.Pose, Matrix4x4.Identity, sample.ScaleMultiplier, sample.Push,
                Tilt3DSurfaceQuality.Video, sample.FramingPose)?.PlateToOutput;
        if (middle) _middleProjection = projection;
    }
    /// <summary>
    /// Created once and reused until EnsureSurfaces releases them on a size change; a creation
    /// failure disables accumulation for the rest of this instance's life.
    /// </summary>
    private bool EnsureAccumulation(int width, int height)
    {
        if (_accumulationUnavailable) return false;
        if (_sampleTarget != null && _accumulation != null) return true;
        try
        {
            var size = new SizeI(width, height);
            _sampleTarget = _drawing!.CreateBitmap(size, nint.Zero, 0,
                new BP2(new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied),
                    96, 96, BitmapOptions.Target));
            _accumulation = _drawing.CreateBitmap(size, nint.Zero, 0,
                new BP2(new PixelFormat(Format.R16G16B16A16_Float, AlphaMode.Premultiplied),
                    96, 96, BitmapOptions.Target));
            return true;
        }
        catch { ReleaseAccumulation(); _accumulationUnavailable = true; return false; }
    }
    private void ReleaseAccumulation()
    { _sampleTarget?.Dispose(); _sampleTarget = null; _accumulation?.Dispose(); _accumulation = null; }
    /// <summary>
    /// If the WARP attempt also throws, the exception reaches the render method's Fail.
    /// </summary>
    private void EnsureDevice()
    {
        if (_device != null) return;
        if (_givenDevice != null) { _device = _givenDevice; InitializeDrawing(); return; }
        try { InitializeDevice(false); }
        catch { ReleaseDevice(); InitializeDevice(true); }
    }
    private void InitializeDevice(bool warp)
    {
        RendererName = warp ? "warp" : "hardware";
        if (!warp)
        {
            // A null preferred device becomes an exception, which sends EnsureDevice to the WARP
            // fallback.
            _device = RecordingCinematicGpuAccumulator.CreatePreferredDevice()
                ?? throw new NotSupportedException("A graphics device is unavailable.");
        }
        else
        {
            D3D11.D3D11CreateDevice(nint.Zero, DriverType.Warp, DeviceCreationFlags.BgraSupport,
                new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out _device,
                out var context).CheckError();
            // The context returned by creation is discarded; InitializeDrawing reads
            // ImmediateContext from the device instead.
            context?.Dispose();
        }
        InitializeDrawing();
    }
    private void InitializeDrawing()
    {
        _immediate = _device!.ImmediateContext;
        using var dxgi = _device.QueryInterface<IDXGIDevice>();
        _factory = D2D1.D2D1CreateFactory<ID2D1Factory1>(FactoryType.MultiThreaded);
        _d2d = _factory.CreateDevice(dxgi);
        _drawing = _d2d.CreateDeviceContext(DeviceContextOptions.None);
        // At 96 DPI, one Direct2D device-independent pixel equals one pixel, so rectangles in
        // pixels map directly.
        _drawing.SetDpi(96, 96);
        _renderer = new Tilt3DD2DRenderer(_drawing);
    }
    private void EnsureSurfaces(int width, int height, RecordingBackground background, uint stageColor)
    {
        bool legacy = background.IsLegacy;
        // Surfaces are kept when the size matches and the stage is unchanged: legacy stages
        // compare colours, other backgrounds use RendersSameAs.
        if (_width == width && _height == height &&
            (legacy ? _stageBackground == null && _stageColor == stageColor : background.RendersSameAs(_stageBackground!))) return;
        // With 4 bytes per pixel, 16000x8000 (512,000,000 bytes) passes, while 16000x9000
        // (576,000,000) exceeds 512 MiB and is rejected.
        if (width > 16_000 || height > 16_000 || (long)width * height * 4L > 512L * 1024 * 1024)
            throw new NotSupportedException("The video frame exceeds the GPU image resource limit for 3D.");
        if (_width != width || _height != height)
        {
            // The target is detached from the context before the bitmaps and textures behind it
            // are disposed.
            _drawing!.Target = null;
            ReleaseAccumulation();
            _target?.Dispose(); _target = null;
            _targetTexture?.Dispose(); _targetTexture = null;
            // Staging textures are rebuilt here, which is why TryBeginRender completes queued
            // readbacks before a size change.
            ReleaseStaging();
            var description = new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            };
            _targetTexture = _device!.CreateTexture2D(in description);
            using var surface = _targetTexture.QueryInterface<IDXGISurface>();
            _target = _drawing!.CreateBitmapFromDxgiSurface(surface,
                new BP2(new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied), 96, 96,
                    BitmapOptions.Target | BitmapOptions.CannotDraw));
            // The same description, switched to a CPU-readable copy target with no bind flags.
            description.Usage = ResourceUsage.Staging;
            description.BindFlags = BindFlags.None;
            description.CPUAccessFlags = CpuAccessFlags.Read;
            for (int i = 0; i < _staging.Length; i++) _staging[i] = _device.CreateTexture2D(in description);
            _drawing.Target = _target;
            _plate = new byte[checked((width + Pad * 2) * (height + Pad * 2) * 4)];
        }
        // A change of background alone rebuilds the stage pixels and frame but keeps the GPU
        // textures.
        var stage = legacy
            ? new byte[checked(width * height * 4)]
            : RecordingBackgroundRenderer.GetStage(background, width, height);
        // Writes the colour's low byte first in BGRA order: 0xFF336699 gives 0x99, 0x66, 0x33,
        // 255.
        if (legacy) for (int i = 0; i < stage.Length; i += 4) { stage[i] = (byte)stageColor; stage[i+1] = (byte)(stageColor >> 8); stage[i+2] = (byte)(stageColor >> 16); stage[i+3] = 255; }
        var plate = new BgraFrame(new byte[checked((width + Pad * 2) * (height + Pad * 2) * 4)], width + Pad*2, height + Pad*2);
        var frame = new Tilt3DLayeredFrame(new BgraFrame(stage, width, height), plate,
            new Tilt3DRect(Pad, Pad, width, height), Array.Empty<Tilt3DSprite>(), width, height)
        { BackdropBgra = AnnotationCompositor.AverageBgra(stage, width, 0, 0, width - 1, height - 1), };
        _frame = frame; _renderer!.SetFrame(frame); _renderer.SetDynamicPlate(true);
        _width = width; _height = height; _stageColor = stageColor; _stageBackground = legacy ? null : background;
        // Non-opaque stages make Readback unpremultiply every row.
        _stageOpaque = legacy || background.IsOpaque;
    }
    /// <summary>
    /// The frame is replaced with a copy only when the lighting differs, which avoids resending an
    /// unchanged frame to the renderer.
    /// </summary>
    private void UseLighting(SceneLighting lighting)
    {
        var frame = _frame;
        if (frame is null || frame.Lighting == lighting) return;
        _frame = frame with { Lighting = lighting };
        _renderer!.SetFrame(_frame);
    }
    private void ReleaseStaging()
    {
        for (int i = 0; i < _staging.Length; i++) { _staging[i]?.Dispose(); _staging[i] = null!; }
    }
    private void Readback(PendingReadback pending)
    {
        var staging = pending.Staging;
        var destination = pending.Destination;
        var destinationStride = pending.DestinationStride;
        // The readback poll gives up after 5 seconds, measured with TickCount64.
        long deadline = Environment.TickCount64 + 5000;
        MappedSubresource map;
        while (true)
        {
        // DoNotWait makes Map return at once while the GPU copy is unfinished; the loop yields and
        // tries again.
        var result = _immediate!.Map(staging, 0, MapMode.Read, MapFlags.DoNotWait, out map);
        if (result.Success) break;
        // Any failure code other than the one checked here is thrown; that code alone is retried.
        if (result.Code != unchecked((int)0x887A000A)) result.CheckError();
        if (Environment.TickCount64 >= deadline) throw new TimeoutException("The 3D graphics readback timed out.");
        System.Threading.Thread.Yield();
        }
        try
        {
            nint source = map.DataPointer;
            int sourceStride = checked((int)map.RowPitch);
            int width = pending.Width, height = pending.Height;
            bool opaque = pending.Opaque;
            // Rows are split into up to four bands: 1080 rows make four bands of 270, and 10 rows
            // make bands ending at 3, 6, 9 and 10.
            int bands = Math.Min(4, Environment.ProcessorCount);
            int rowsPerBand = (height + bands - 1) / bands;
            System.Threading.Tasks.Parallel.For(0, bands, band =>
            {
                int end = Math.Min(height, (band + 1) * rowsPerBand);
                for (int row = band * rowsPerBand; row < end; row++)
                {
                    // RowPitch can exceed width*4, so only width*4 bytes per row are copied,
                    // placed at the destination's own stride.
                    Marshal.Copy(source + sourceStride * row, destination, row * destinationStride, width * 4);
                    // At alpha 255, premultiplied and straight colour are equal, so opaque stages
                    // skip this step.
                    if (!opaque) RecordingAlpha.UnpremultiplyRow(destination.AsSpan(row * destinationStride, width * 4));
                }
            });
        }
        finally { _immediate.Unmap(staging, 0); }
    }
    /// <summary>
    /// Direct2D objects are released before the device they were built on.
    /// </summary>
    private void ReleaseDevice()
    {
        _renderer?.Dispose();
        _drawing?.Dispose(); _d2d?.Dispose(); _factory?.Dispose(); _immediate?.Dispose();
        // A device passed in by the caller is not owned here.
        if (_device != _givenDevice) _device?.Dispose();
        _drawing = null; _d2d = null; _factory = null; _immediate = null; _device = null; _renderer = null;
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_drawing != null) _drawing.Target = null;
        ReleaseAccumulation();
        _front?.Dispose(); _front = null;
        // Queued frames are dropped without readback, so their destination arrays are never
        // filled.
        _pending.Clear();
        foreach (var bitmap in _sources.Values) bitmap.Dispose();
        _sources.Clear();
        _target?.Dispose();
        _targetTexture?.Dispose();
        ReleaseStaging();
        ReleaseDevice();
    }
}
