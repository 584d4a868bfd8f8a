/*
 * Renders a layered 3D tilt frame offscreen with Direct2D on a Direct3D 11 device and reads the
 * result back as an unpremultiplied BGRA frame. One static session, guarded by a single lock, is
 * built lazily on the first Render, reused across calls, and thrown away after any failure or at
 * process exit. Building a session tries the preferred graphics device first, then the Windows
 * software (WARP) device. Each call resizes the target only when the output size changes, draws,
 * copies into a CPU-readable staging texture, and maps it with a bounded wait.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Matrix4x4 = System.Numerics.Matrix4x4;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace GaldaVio.Imaging;

internal static class Tilt3DOffscreenRenderer
{
    /// <summary>
    /// Gate serializes every use of _session and _diagnostics, so rendering, configuration and
    /// exit-time disposal never touch the devices at the same time.
    /// </summary>
    private static readonly object Gate = new();
    private static Session? _session;
    private static DiagnosticsJournal? _diagnostics;

    // The probe that chooses 3D's GPU or Windows software renderer records
    // its device diagnostics here.
    public static void ConfigureDiagnostics(DiagnosticsJournal diagnostics)
    {
        lock (Gate) { _diagnostics = diagnostics; }
    }

    public static BgraFrame Render(Tilt3DLayeredFrame frame, Tilt3DSettings settings,
        Tilt3DSurfaceQuality quality = Tilt3DSurfaceQuality.Export, bool growOutput = true)
    {
        lock (Gate)
        {
            try
            {
                _session ??= Session.Create();
                // With growOutput false the frame keeps its own size; otherwise the frame may
                // report a larger size, which Session.Render turns into a growth matrix.
                var output = growOutput ? frame.GrownOutputSize(settings) : (frame.OutputWidth, frame.OutputHeight);
                return _session.Render(frame, settings, quality, output);
            }
            catch (Exception ex)
            {
                // Preserve the original device/render error. Destroying the
                // known-good cached context would replace its diagnostic with a
                // later session-specific cleanup failure.
                if (_session is not null)
                    _diagnostics?.RecordTilt3DDevice(_session.RendererName, ex, null, null);
                // The failed session is discarded so the next call rebuilds one from scratch,
                // again trying the graphics device before WARP.
                _session?.Dispose();
                _session = null;
                throw;
            }
        }
    }

    /// <summary>
    /// The exit hook takes the same lock, so it cannot release the devices while a render is using
    /// them.
    /// </summary>
    static Tilt3DOffscreenRenderer()
    {
        AppDomain.CurrentDomain.ProcessExit += static (_, _) =>
        {
            lock (Gate)
            {
                _session?.Dispose();
                _session = null;
            }
        };
    }

    private sealed class Session : IDisposable
    {
        public static Session Create()
        {
            // The first failure is kept so that, if WARP also fails, the thrown exception carries
            // both messages and wraps both errors.
            Exception? hardware = null;
            var session = new Session();
            // Each attempt uses a new Session because a failed Initialize can leave some objects
            // created; Dispose null-checks every field, so a partly built session is released
            // safely.
            try { session.Initialize(warp: false); return session; }
            catch (Exception ex) { hardware = ex; _diagnostics?.RecordTilt3DDevice("hardware", ex, null, null); session.Dispose(); }
            session = new Session();
            try { session.Initialize(warp: true); return session; }
            catch (Exception ex)
            {
                _diagnostics?.RecordTilt3DDevice("warp", ex, null, null);
                session.Dispose();
                throw new NotSupportedException($"3D rendering is unavailable on both the graphics device and Windows software renderer. Graphics device: {hardware!.Message} Windows software renderer: {ex.Message}", new AggregateException(hardware, ex));
            }
        }

        private ID3D11Device _device = null!;
        private ID3D11DeviceContext _immediate = null!;
        private ID2D1Factory1 _factory = null!;
        private ID2D1Device _d2d = null!;
        private ID2D1DeviceContext _drawing = null!;
        private Tilt3DD2DRenderer _renderer = null!;
        /// <summary>
        /// These resources are sized to _width by _height, which start at zero, so the first Render
        /// always allocates them.
        /// </summary>
        private ID3D11Texture2D? _targetTexture;
        private ID3D11Texture2D? _staging;
        private ID2D1Bitmap1? _target;
        private int _width;
        private int _height;

        public string RendererName { get; private set; } = "hardware";

        private void Initialize(bool warp)
        {
            RendererName = warp ? "warp" : "hardware";
            if (!warp)
            {
                _device = GaldaVio.Windows.RecordingCinematicGpuAccumulator.CreatePreferredDevice()
                    ?? throw new NotSupportedException("A graphics device is unavailable.");
            }
            else
            {
                var result = D3D11.D3D11CreateDevice(nint.Zero, DriverType.Warp, DeviceCreationFlags.BgraSupport,
                    new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out _device, out var immediate);
                // The immediate context returned by creation is released at once; _immediate is
                // read from the device below.
                immediate?.Dispose();
                result.CheckError();
            }
            _immediate = _device.ImmediateContext;
            using var dxgi = _device.QueryInterface<IDXGIDevice>();
            _factory = D2D1.D2D1CreateFactory<ID2D1Factory1>(FactoryType.MultiThreaded);
            _d2d = _factory.CreateDevice(dxgi);
            _drawing = _d2d.CreateDeviceContext(DeviceContextOptions.None);
            // At 96 DPI one Direct2D unit equals one pixel, matching the texture size set in
            // Resize.
            _drawing.SetDpi(96, 96);
            _renderer = new Tilt3DD2DRenderer(_drawing);
            using var adapter = dxgi.GetAdapter();
            _diagnostics?.RecordTilt3DDevice(
                warp ? "warp" : "hardware",
                null, adapter.Description.Description,
                _device.FeatureLevel.ToString());
        }

        private void Resize(int width, int height)
        {
            if (_width == width && _height == height) return;
            // Each side is limited to 16384 and the total to 536,870,912 bytes at 4 bytes per
            // pixel: 16384 by 8192 is exactly at the limit and passes, while 16384 by 16384 is
            // rejected.
            if (width <= 0 || height <= 0 || width > 16384 || height > 16384 || (long)width * height * 4 > 536_870_912)
                throw new NotSupportedException("The requested 3D output exceeds the GPU image resource limit. Choose a smaller explicit output scale.");
            // The old bitmap is detached from the drawing context before it and its textures are
            // disposed.
            _drawing.Target = null;
            _target?.Dispose(); _targetTexture?.Dispose(); _staging?.Dispose();
            var description = new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            };
            _targetTexture = _device.CreateTexture2D(description);
            using var surface = _targetTexture.QueryInterface<IDXGISurface>();
            _target = _drawing.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(
                new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), 96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
            // The staging copy reuses the description with no bindings and CPU read access, since
            // a default-usage render target cannot be mapped for reading.
            description.Usage = ResourceUsage.Staging; description.BindFlags = BindFlags.None; description.CPUAccessFlags = CpuAccessFlags.Read;
            _staging = _device.CreateTexture2D(description);
            _drawing.Target = _target;
            _width = width; _height = height;
        }

        public BgraFrame Render(Tilt3DLayeredFrame frame, Tilt3DSettings pose, Tilt3DSurfaceQuality quality, (int Width, int Height) output)
        {
            Resize(output.Width, output.Height);
            _renderer.SetFrame(frame);
            _drawing.BeginDraw();
            _drawing.Clear(new Color4());
            // With an ungrown output no transform is needed; otherwise the matrix maps the frame's
            // own coordinates into the larger output.
            var outputGrowth = (output.Width, output.Height) == (frame.OutputWidth, frame.OutputHeight)
                ? Matrix4x4.Identity
                : Tilt3DMath.OutputGrowthMatrix(frame.OutputWidth, frame.OutputHeight, output);
            _renderer.Draw(pose, outputGrowth, 1, null, quality);
            // EndDraw reports which operation and layer failed, and these go into the exception
            // message.
            var drawResult = _drawing.EndDraw(out var failedOperation, out var failedLayer);
            try { drawResult.CheckError(); }
            catch (Exception ex) { throw new InvalidOperationException($"3D drawing failed at {(Tilt3DDrawOperation)failedOperation}, layer {failedLayer}: {ex.Message}", ex); }
            // CopyResource takes the destination first: the finished target is copied into staging
            // for readback.
            _immediate.CopyResource(_staging!, _targetTexture!);
            var pixels = Readback();
            Tilt3DPixelConversion.Unpremultiply(pixels);
            return new BgraFrame(pixels, _width, _height);
        }

        private byte[] Readback()
        {
            _immediate.Flush();
            // TickCount64 keeps the five-second deadline independent of wall-clock changes.
            var deadline = Environment.TickCount64 + 5_000;
            MappedSubresource mapped;
            while (true)
            {
                // DoNotWait makes Map return at once; one specific result code means the copy is
                // not ready yet and is retried, and any other failure throws.
                var result = _immediate.Map(_staging!, 0, MapMode.Read, MapFlags.DoNotWait, out mapped);
                if (result.Success) break;
                if (result.Code != -2005270518) result.CheckError();
                if (Environment.TickCount64 >= deadline)
                    throw new TimeoutException("The 3D graphics readback did not complete within five seconds.");
                Thread.Yield();
            }
            try
            {
                // Rows are copied one at a time because the mapped RowPitch can exceed width times
                // 4, while the returned array is tightly packed; e.g. width 1000 gives 4000-byte
                // rows at offsets y times 4000.
                var pixels = new byte[checked(_width * _height * 4)];
                for (var y = 0; y < _height; y++)
                    Marshal.Copy(mapped.DataPointer + checked((int)mapped.RowPitch * y), pixels, y * _width * 4, _width * 4);
                return pixels;
            }
            finally { _immediate.Unmap(_staging!, 0); }
        }

        public void Dispose()
        {
            // The target is detached first, then objects are released roughly from dependents to
            // the device they came from.
            if (_drawing is not null) _drawing.Target = null;
            _renderer?.Dispose();
            _target?.Dispose(); _targetTexture?.Dispose(); _staging?.Dispose();
            _drawing?.Dispose(); _d2d?.Dispose(); _factory?.Dispose(); _immediate?.Dispose(); _device?.Dispose();
        }
    }
}
