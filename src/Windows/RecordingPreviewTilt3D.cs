/*
 * Builds a layered stage frame for a given size and background, hands it to a Tilt3DD2DRenderer
 * and returns the renderer's plate target. The frame is rebuilt only when the size or the
 * background changes. A lighting change alone swaps in a copy that differs only in its Lighting
 * value. Draw sends one camera sample either to plate drawing or to device layers.
 * EnsureAccumulation lazily creates two stage-sized target bitmaps, and one creation failure
 * disables them for the life of the instance.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SharpGen.Runtime;
using Vortice.Direct2D1;

namespace GaldaVio.Windows;

/// <summary>The preview's Direct2D bridge to <see cref="Tilt3DD2DRenderer"/>.
/// It owns the immutable stage frame plus reusable Direct2D bitmaps.</summary>
internal sealed class RecordingPreviewTilt3D : IDisposable
{
    /// <summary>Border in pixels added on every side of the output around the stage.</summary>
    public static int Pad => 2;

    private readonly ID2D1DeviceContext _drawing;
    private readonly Tilt3DD2DRenderer _renderer;
    /// <summary>
    /// Together with _stageBackground, _stageColor and the stored size, this cached frame is what
    /// Prepare compares against to decide whether to rebuild.
    /// </summary>
    private Tilt3DLayeredFrame? _frame;
    private RecordingBackground? _stageBackground;
    private uint _stageColor;
    private int _width, _height;
    private ID2D1Bitmap1? _sampleTarget, _accumulation;
    private bool _accumulationUnavailable;
    /// <summary>
    /// Passed to DrawOnDevice; it is true for legacy colors and for backgrounds that report
    /// IsOpaque.
    /// </summary>
    private bool _stageOpaque = true;

    public RecordingPreviewTilt3D(ID2D1DeviceContext drawing)
    {
        _drawing = drawing;
        _renderer = new Tilt3DD2DRenderer(drawing);
        // Camera state changes every realtime sample, so the plate is redrawn
        // for each one.
        _renderer.SetDynamicPlate(true);
    }

    public ID2D1Bitmap1 Prepare(int width, int height, RecordingBackground background,
                                uint legacyBackgroundBgra, SceneLighting lighting)
    {
        bool legacy = background.IsLegacy;
        // Forcing the alpha byte to 0xFF makes the stored color and the comparison ignore the
        // incoming alpha.
        uint color = legacyBackgroundBgra | 0xFF000000u;
        // With a legacy background, the frame is rebuilt when the previous stage was not legacy or
        // the color differs. Otherwise it is rebuilt when RendersSameAs is false.
        if (_frame is null || _width != width || _height != height || (legacy
                ? _stageBackground is not null || _stageColor != color
                : !background.RendersSameAs(_stageBackground)))
        {
            // The accumulation bitmaps are sized to the stage, so only a size change releases
            // them; a background change keeps them.
            if (_width != width || _height != height) ReleaseAccumulation();
            // A legacy background is an opaque solid color.
            byte[] stage;
            if (legacy)
            {
                stage = new byte[checked(width * height * 4)];
                // The uint is written low byte first, so 0xFF102030 becomes the bytes 30, 20, 10,
                // FF.
                for (int i = 0; i < stage.Length; i += 4)
                {
                    stage[i] = (byte)color;
                    stage[i + 1] = (byte)(color >> 8);
                    stage[i + 2] = (byte)(color >> 16);
                    stage[i + 3] = 0xFF;
                }
            }
            else stage = RecordingBackgroundRenderer.GetStage(background, width, height);
            // The output is 2×Pad larger in each dimension, so 1920×1080 becomes 1924×1084, with
            // the stage rectangle placed at (Pad, Pad).
            var output = new BgraFrame(
                new byte[checked((width + 2 * Pad) * (height + 2 * Pad) * 4)],
                width + 2 * Pad, height + 2 * Pad);
            _frame = new Tilt3DLayeredFrame(
                new BgraFrame(stage, width, height), output,
                new Tilt3DRect(Pad, Pad, width, height), [], width, height)
            {
                BackdropBgra = AnnotationCompositor.AverageBgra(stage, width, 0, 0, width - 1, height - 1),
                Lighting = lighting
            };
            _renderer.SetFrame(_frame);
            _width = width; _height = height;
            _stageColor = color;
            // Storing null for legacy makes the legacy branch of the check above compare by color
            // only.
            _stageBackground = legacy ? null : background;
            _stageOpaque = legacy || background.IsOpaque;
        }
        else if (_frame.Lighting != lighting)
        {
            // The with-expression reuses the existing stage and output buffers and changes only
            // Lighting.
            _frame = _frame with { Lighting = lighting };
            _renderer.SetFrame(_frame);
        }
        return _renderer.UsePlateRenderTarget();
    }

    /// <summary>Draw one camera sample, either against the current plate target
    /// or into the given device layers.</summary>
    private Matrix4x4? Draw(in Tilt3DVideoCameraSample sample, DeviceSceneLayers? device)
    {
        if (device is null)
        {
            var drawn = _renderer.Draw(sample.Pose, Matrix4x4.Identity, sample.ScaleMultiplier,
                sample.Push, Tilt3DSurfaceQuality.Video,
                sample.FramingPose);
            // Returns null when the renderer returns no drawing result.
            return drawn?.PlateToOutput;
        }
        return _renderer.DrawOnDevice(device, sample.FlyIn, _stageOpaque);
    }

    private bool EnsureAccumulation()
    {
        // After one failed creation, later calls return false without retrying.
        if (_accumulationUnavailable) return false;
        if (_sampleTarget is not null && _accumulation is not null) return true;
        try
        {
            // The size is the stage size, without Pad.
            var size = new Vortice.Mathematics.SizeI(_width, _height);
            const BitmapOptions options = BitmapOptions.Target;
            _sampleTarget = _drawing.CreateBitmap(size, nint.Zero, 0, new BitmapProperties1(
                new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm,
                    Vortice.DCommon.AlphaMode.Premultiplied), 96, 96, options));
            _accumulation = _drawing.CreateBitmap(size, nint.Zero, 0, new BitmapProperties1(
                new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.R16G16B16A16_Float,
                    Vortice.DCommon.AlphaMode.Premultiplied), 96, 96, options));
            return true;
        }
        catch (Exception failure) when (failure is SharpGenException or COMException)
        {
            // Releases whichever bitmap was created before the failure.
            ReleaseAccumulation();
            _accumulationUnavailable = true;
            return false;
        }
    }

    private void ReleaseAccumulation()
    {
        _sampleTarget?.Dispose(); _sampleTarget = null;
        _accumulation?.Dispose(); _accumulation = null;
    }

    public void Dispose()
    {
        ReleaseAccumulation();
        // The drawing context was supplied by the caller and is not disposed here.
        _renderer.Dispose();
    }
}
