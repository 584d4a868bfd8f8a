/*
 * Draws a tilted 3D scene with Direct2D: a stage backdrop, one plate and up to 16 sprites, each
 * uploaded as a premultiplied GPU bitmap. Each bitmap feeds its own effect graph, which has a
 * surface branch (scale, then 3D transform) and a shadow branch (scale, 3D transform, shadow).
 * SetFrame installs a frame and reuses or re-uploads textures. Draw solves and caches a
 * projection, then paints stage, shadows, plate and sprites back to front inside a clip of the
 * output rectangle; DrawOnDevice instead masks the plate into a device frame. For each surface, a
 * pre-shrink factor and a supersample level come from the local scales of its projective matrix.
 * The plate graph's surface output clips every sprite shadow, so whenever that output image
 * changes, the sprite graphs must be pointed at the new one.
 */
using GaldaVio.Core;
using GaldaVio.Rendering;
using SkiaSharp;
using Vortice;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.DXGI;
using Vortice.Mathematics;
using System.Buffers;
using System.Numerics;
using AlphaMode = Vortice.DCommon.AlphaMode;

namespace GaldaVio.Imaging;

/// <summary>
/// Owns every bitmap, effect and geometry it creates, but not the device context. Draw and
/// DrawOnDevice return null until SetFrame has installed a frame, and also after Dispose, because
/// Dispose clears the frame.
/// </summary>
internal sealed class Tilt3DD2DRenderer : IDisposable
{
    /// <summary>
    /// Borrowed from the caller; Dispose never disposes it.
    /// </summary>
    private readonly ID2D1DeviceContext _context;
    /// <summary>
    /// Backdrop bitmap. Its pixel size may differ from the output size, in which case the stage is
    /// stretched to span the output.
    /// </summary>
    private ID2D1Bitmap1? _stage;
    /// <summary>
    /// Slot 0 draws the plate and slots 1 to 16 draw sprites, which matches the 16-sprite limit
    /// enforced in SetFrame.
    /// </summary>
    private readonly Graph[] _graphs = new Graph[17];
    /// <summary>
    /// Parallel to _graphs: entry 0 holds the plate texture and entry i + 1 holds the texture of
    /// sprite i.
    /// </summary>
    private readonly ID2D1Bitmap1?[] _textures = new ID2D1Bitmap1?[17];
    /// <summary>
    /// Holds the previous sprite textures only while SyncSpriteTextures runs; every entry is null
    /// again when it returns. Entry 0 is never used.
    /// </summary>
    private readonly ID2D1Bitmap1?[] _scratchTextures = new ID2D1Bitmap1?[17];
    /// <summary>
    /// Uploaded lazily by the first whole-canvas Draw, and dropped whenever the frame's
    /// WholeCanvasPlate reference changes.
    /// </summary>
    private ID2D1Bitmap1? _wholeCanvas;
    /// <summary>
    /// Borrowed alias of either _textures[0] or _wholeCanvas and never disposed through this field.
    /// It is nulled every time the bitmap it may point to is disposed.
    /// </summary>
    private ID2D1Bitmap1? _activePlate;
    private Tilt3DLayeredFrame? _frame;
    /// <summary>
    /// One entry per sprite, rebuilt from the sprite's rectangle, depth and shadow settings.
    /// DrawSprite passes entries by ref, so the shadow solver may update them in place.
    /// </summary>
    private Tilt3DLayer[] _layers = Array.Empty<Tilt3DLayer>();
    private bool _disposed;
    /// <summary>
    /// Together with _projectedScale, _projectedFraming and _projectedPush, this is the cache key
    /// for _projection. Any path that changes the layers nulls the pose and the projection to force
    /// a new solve.
    /// </summary>
    private Tilt3DSettings? _projectedPose;
    private Tilt3DProjection? _projection;
    private double _projectedScale = 1;
    private Tilt3DSettings? _projectedFraming;
    private Tilt3DCameraPush? _projectedPush;
    /// <summary>
    /// The default (1, 0, max) means no supersampling. Draw overwrites it from the requested
    /// quality on every call.
    /// </summary>
    private (int Quality, double BudgetPixels, int MaxSide) _supersample = (1, 0, int.MaxValue);
    /// <summary>
    /// The output rectangle in viewport space for the current Draw. ChooseSupersample uses it to
    /// limit the measured span of a surface.
    /// </summary>
    private RawRectF _clip;

    // Device-space layers and screen path, keyed by the device whose textures are bound.
    private DeviceSceneLayers? _deviceLayers;
    /// <summary>
    /// Device bitmaps that belong to _deviceLayers. The fine variants are optional
    /// higher-resolution copies, used when a layer is magnified.
    /// </summary>
    private ID2D1Bitmap1? _deviceBody, _deviceOver, _deviceFineBody, _deviceFineOver;
    /// <summary>
    /// Resting screen mask in frame coordinates. It is built once for each device and reused
    /// whenever the device is at rest.
    /// </summary>
    private ID2D1PathGeometry? _deviceScreen;

    // Lighting resources, created on demand and owned and disposed here.
    private ShadowChain? _contactChain;
    private ShadowChain? _ambientChain;
    private ShadingLayer? _shading;
    private TabletopLayer? _tabletop;

    //   texture -> Scale -> Transform3D -> Shadow
    private static readonly Guid TransformId = EffectGuids.Transform3D;
    private static readonly Guid ShadowId = EffectGuids.Shadow;
    private static readonly Guid ScaleId = EffectGuids.Scale;

    // D2D1_PROPERTY_CACHED
    private const uint CachedProperty = 0x80000006;

    /// <summary>
    /// Effect graph for one slot. The texture feeds two branches. The surface branch runs Scale,
    /// Transform and, when supersampled, Downscale. The shadow branch runs ShadowScale,
    /// ShadowTransform and Shadow, and a DestinationIn composite can clip it to a mask. The
    /// last-value fields start at -1 so the first setter call always writes.
    /// </summary>
    private sealed class Graph : IDisposable
    {
        private ID2D1Bitmap1? _texture;
        public ID2D1Effect Transform { get; }
        public ID2D1Effect Scale { get; }
        public ID2D1Effect ShadowTransform { get; }
        public ID2D1Effect ShadowScale { get; }
        public ID2D1Effect Shadow { get; }
        private ID2D1Effect ShadowClip { get; }
        public ID2D1Image TransformOutput { get; }
        public ID2D1Image ShadowOutput { get; }
        public ID2D1Image ClippedShadowOutput { get; }
        private ID2D1Effect Downscale { get; }
        private ID2D1Image DownscaleOutput { get; }
        /// <summary>
        /// Switches between two distinct images as supersampling turns on or off. Graphs that hold
        /// this image as a plate mask must be re-pointed when it switches, which is what the return
        /// value of SetSupersample reports.
        /// </summary>
        public ID2D1Image SurfaceOutput => _supersample > 1 ? DownscaleOutput : TransformOutput;
        private int _supersample = 1;
        private float _reduction = -1;
        private float _shadowReduction = -1;
        private int _anisotropic = -1;

        public Graph(ID2D1DeviceContext context)
        {
            // These locals track which effects already exist, so that the catch block can dispose
            // only those that were created before a failure.
            ID2D1Effect? transform = null, scale = null, shadowTransform = null, shadowScale = null, shadow = null,
                shadowClip = null, downscale = null;
            try
            {
                transform = new(context.CreateEffect(TransformId));
                scale = new(context.CreateEffect(ScaleId));
                shadowTransform = new(context.CreateEffect(TransformId));
                shadowScale = new(context.CreateEffect(ScaleId));
                shadow = new(context.CreateEffect(ShadowId));
                Transform = transform;
                Scale = scale;
                ShadowTransform = shadowTransform;
                ShadowScale = shadowScale;
                Shadow = shadow;
                Transform.SetValue((uint)Transform3dProp.InterpolationMode, (int)Transform3DInterpolationMode.Cubic);
                Transform.SetValue((uint)Transform3dProp.BorderMode, (int)BorderMode.Soft);
                ShadowTransform.SetValue((uint)Transform3dProp.InterpolationMode, (int)Transform3DInterpolationMode.Cubic);
                ShadowTransform.SetValue((uint)Transform3dProp.BorderMode, (int)BorderMode.Soft);
                // The scaled texture is cached between draws; SetDynamicPlate turns this off for
                // the plate when its pixels change continuously.
                Scale.SetValue(CachedProperty, true);
                ShadowScale.SetValue(CachedProperty, true);
                // Wires Scale into Transform and ShadowScale into ShadowTransform and Shadow. Both
                // branches read the same texture, which SetTexture assigns to both scale effects.
                Transform.SetInputEffect(0, Scale);
                ShadowTransform.SetInputEffect(0, ShadowScale);
                Shadow.SetInputEffect(0, ShadowTransform);
                Scale.SetValue((uint)ScaleProp.InterpolationMode, (int)ScaleInterpolationMode.HighQualityCubic);
                Scale.SetValue((uint)ScaleProp.BorderMode, (int)BorderMode.Soft);
                ShadowScale.SetValue((uint)ScaleProp.InterpolationMode, (int)ScaleInterpolationMode.HighQualityCubic);
                ShadowScale.SetValue((uint)ScaleProp.BorderMode, (int)BorderMode.Soft);
                TransformOutput = Transform.Output;
                ShadowOutput = Shadow.Output;
                // DestinationIn keeps the shadow (input 0) only where the mask on input 1 has
                // coverage. SetPlateMask fills that mask input later.
                shadowClip = new(context.CreateEffect(EffectGuids.Composite));
                shadowClip.SetValue((uint)CompositeProp.Mode, (int)CompositeMode.DestinationIn);
                shadowClip.InputCount = 2;
                shadowClip.SetInput(0, ShadowOutput, true);
                ShadowClip = shadowClip;
                ClippedShadowOutput = shadowClip.Output;
                // Reads the 3D transform's output. SetSupersample gives it a scale of 1/level,
                // which undoes the enlargement that PrepareSupersampledSurface builds into the
                // transform.
                downscale = new(context.CreateEffect(ScaleId));
                downscale.SetValue((uint)ScaleProp.InterpolationMode, (int)ScaleInterpolationMode.HighQualityCubic);
                downscale.SetValue((uint)ScaleProp.BorderMode, (int)BorderMode.Soft);
                downscale.SetInputEffect(0, transform, true);
                Downscale = downscale;
                DownscaleOutput = downscale.Output;
            }
            catch
            {
                // Frees whatever was created before the failure, then rethrows.
                DownscaleOutput?.Dispose();
                downscale?.Dispose();
                TransformOutput?.Dispose();
                ShadowOutput?.Dispose();
                ClippedShadowOutput?.Dispose();
                shadowClip?.Dispose();
                transform?.Dispose();
                scale?.Dispose();
                shadowTransform?.Dispose();
                shadowScale?.Dispose();
                shadow?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Sets the pre-shrink factor of the surface branch or of the shadow branch. A value equal
        /// to the last one written skips the effect property call.
        /// </summary>
        public void SetReduction(bool shadow, float reduction)
        {
            if (shadow)
            {
                if (_shadowReduction == reduction) return;
                _shadowReduction = reduction;
                ShadowScale.SetValue((uint)ScaleProp.ScaleSize, new Vector2(reduction));
                return;
            }
            if (_reduction == reduction) return;
            _reduction = reduction;
            Scale.SetValue((uint)ScaleProp.ScaleSize, new Vector2(reduction));
        }

        /// <summary>
        /// Switches the surface transform between anisotropic and cubic filtering. The last choice
        /// is stored as 0 or 1 so that repeats are skipped.
        /// </summary>
        public void SetSurfaceInterpolation(bool anisotropic)
        {
            var value = anisotropic ? 1 : 0;
            if (_anisotropic == value) return;
            _anisotropic = value;
            Transform.SetValue((uint)Transform3dProp.InterpolationMode, anisotropic
                ? (int)Transform3DInterpolationMode.Anisotropic : (int)Transform3DInterpolationMode.Cubic);
        }

        /// <summary>
        /// Returns true only when the level crosses between 1 and above 1, because only then does
        /// SurfaceOutput change image. For example, 1 to 3 returns true, 3 to 4 only rescales
        /// Downscale to 1/4 and returns false, and 4 to 1 returns true.
        /// </summary>
        public bool SetSupersample(int supersample)
        {
            if (_supersample == supersample) return false;
            var plateMaskCompatible = (_supersample > 1) == (supersample > 1);
            _supersample = supersample;
            if (supersample > 1)
                Downscale.SetValue((uint)ScaleProp.ScaleSize, new Vector2(1f / supersample));
            return !plateMaskCompatible;
        }

        /// <summary>
        /// Clips this graph's shadow to the given image. The constructor and DrawSurface pass the
        /// plate graph's SurfaceOutput here.
        /// </summary>
        public void SetPlateMask(ID2D1Image mask) => ShadowClip.SetInput(1, mask, true);

        /// <summary>
        /// Assigns the same texture to both branches, and skips the work when the reference is
        /// unchanged.
        /// </summary>
        public void SetTexture(ID2D1Bitmap1? texture)
        {
            if (_texture == texture) return;
            _texture = texture;
            Scale.SetInput(0, texture, true);
            ShadowScale.SetInput(0, texture, true);
        }

        /// <summary>
        /// Detaches the texture from both branches. Callers do this before disposing a texture so
        /// that no effect still refers to it.
        /// </summary>
        public void ClearInputs()
        {
            _texture = null;
            Scale.SetInput(0, null, true);
            ShadowScale.SetInput(0, null, true);
        }

        public void Dispose()
        {
            // Output images must be freed before effect objects they borrow.
            DownscaleOutput.Dispose();
            Downscale.Dispose();
            ClippedShadowOutput.Dispose();
            ShadowClip.Dispose();
            TransformOutput.Dispose();
            ShadowOutput.Dispose();
            Transform.Dispose();
            Scale.Dispose();
            ShadowTransform.Dispose();
            ShadowScale.Dispose();
            Shadow.Dispose();
        }
    }

    /// <summary>
    /// Builds all 17 graphs and points each sprite graph's shadow mask at the plate graph's surface
    /// output. If construction fails, Dispose frees the graphs built so far, because it skips null
    /// slots.
    /// </summary>
    public Tilt3DD2DRenderer(ID2D1DeviceContext context)
    {
        _context = context;
        try
        {
            for (var layer = 0; layer < _graphs.Length; layer++)
            {
                _graphs[layer] = new(context);
                if (layer != 0) _graphs[layer].SetPlateMask(_graphs[0].SurfaceOutput);
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Installs a frame; passing the same reference does nothing. Reuse is tried first, then a
    /// partial re-upload, and only then a full release and upload. A null frame releases
    /// everything. Throws when there are more than 16 sprites or more than 512 MiB of pixels. A
    /// failed upload releases all textures and leaves no frame.
    /// </summary>
    public void SetFrame(Tilt3DLayeredFrame? frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (ReferenceEquals(_frame, frame)) return;
        // TryRetainTextures uploads nothing, so it is tried first. TryUpdateChangedTextures
        // re-uploads only the surfaces whose references changed.
        if (frame is not null && (TryRetainTextures(frame) || TryUpdateChangedTextures(frame))) return;
        ReleaseTextures();
        _frame = null;
        if (frame is null) return;
        if (frame.Sprites.Count > 16)
            throw new InvalidDataException("The 3D scene exceeds its 16 sprite budget.");
        // Summed as long so that large frames cannot overflow int. For example, a 4096×4096 stage
        // alone is 67,108,864 bytes (64 MiB). The whole-canvas plate counts here even though Draw
        // uploads it later.
        var textureBytes = (long)frame.Stage.BgraPixels.Length + frame.Plate.BgraPixels.Length +
            (frame.WholeCanvasPlate?.BgraPixels.Length ?? 0) +
            frame.Sprites.Sum(sprite => (long)sprite.Pixels.BgraPixels.Length);
        if (textureBytes > 512L * 1024 * 1024)
            throw new NotSupportedException("The 3D scene exceeds its 512 MiB GPU texture budget. Choose a smaller explicit output scale.");
        try
        {
            _stage = Upload(frame.Stage);
            _textures[0] = Upload(frame.Plate);
            // The layers are replaced before uploads finish. If an upload throws, the catch calls
            // ReleaseTextures, which empties them again.
            _layers = new Tilt3DLayer[frame.Sprites.Count];
            for (var i = 0; i < frame.Sprites.Count; i++)
            {
                var sprite = frame.Sprites[i];
                _textures[i + 1] = Upload(sprite.Pixels);
                _layers[i] = new(sprite.PlateRect, sprite.DepthPixels, sprite.Shadow);
            }
            // Set only after every upload has succeeded, so a failure leaves no half-built frame.
            _frame = frame;
        }
        catch
        {
            ReleaseTextures();
            throw;
        }
    }

    // A live document change (an edited backdrop, a repositioned sprite) re-solves the
    // frame with a new identity over the same presentation size.
    // Only the changed surfaces are re-uploaded.
    private bool TryUpdateChangedTextures(Tilt3DLayeredFrame frame)
    {
        // Accepted only when a frame and its stage and plate textures exist, the sprite count
        // fits, and the output, plate and stage sizes all match the current frame. Any other case
        // falls through to a full reload.
        var current = _frame;
        if (current is null || _stage is null || _textures[0] is null ||
            frame.Sprites.Count > 16 ||
            current.OutputWidth != frame.OutputWidth || current.OutputHeight != frame.OutputHeight ||
            current.Plate.Width != frame.Plate.Width || current.Plate.Height != frame.Plate.Height ||
            current.Stage.Width != frame.Stage.Width || current.Stage.Height != frame.Stage.Height)
            return false;

        try
        {
            if (!ReferenceEquals(current.Stage, frame.Stage))
            {
                // The field is nulled before Upload, so if the upload throws, ReleaseTextures in
                // the catch does not dispose this bitmap a second time.
                _stage.Dispose();
                _stage = null;
                _stage = Upload(frame.Stage);
            }
            if (!ReferenceEquals(current.Plate, frame.Plate))
            {
                // The plate graph and _activePlate drop their references before the old plate
                // bitmap is disposed. The same nulling before Upload guards against a double
                // dispose.
                _graphs[0].ClearInputs();
                _activePlate = null;
                _textures[0]!.Dispose();
                _textures[0] = null;
                _textures[0] = Upload(frame.Plate);
            }
            if (!ReferenceEquals(current.WholeCanvasPlate, frame.WholeCanvasPlate))
            {
                // The whole-canvas bitmap is only dropped here; Draw uploads it again on its next
                // whole-canvas pose.
                _activePlate = null;
                _wholeCanvas?.Dispose();
                _wholeCanvas = null;
            }
            SyncSpriteTextures(current, frame);
            var layers = new Tilt3DLayer[frame.Sprites.Count];
            for (var i = 0; i < frame.Sprites.Count; i++)
            {
                var sprite = frame.Sprites[i];
                layers[i] = new(sprite.PlateRect, sprite.DepthPixels, sprite.Shadow);
            }
            _layers = layers;
            _frame = frame;
            // Sprite rectangles or depths may have changed, so the cached projection is discarded
            // and Draw solves it again.
            _projectedPose = null;
            _projection = null;
            return true;
        }
        catch
        {
            // Any failure leaves no frame and no textures, so the next SetFrame does a full load.
            ReleaseTextures();
            _frame = null;
            throw;
        }
    }

    // Sprite textures whose pixels are shared with the previous frame are moved to
    // their new slots; the rest are disposed and uploaded afresh.
    private void SyncSpriteTextures(Tilt3DLayeredFrame current, Tilt3DLayeredFrame frame)
    {
        // First, every old sprite texture moves into scratch, which empties slots 1 to 16.
        var scratch = _scratchTextures;
        for (var i = 1; i < scratch.Length; i++)
        {
            scratch[i] = _textures[i];
            _textures[i] = null;
        }
        // Each new sprite claims the first old texture that shares its Pixels reference and has
        // not yet been claimed. For example, with old sprites [A, B] and new sprites [B, C], B
        // moves from scratch[2] to _textures[1], A stays in scratch, and C is uploaded. Two new
        // sprites that share pixels get only one reused texture; the other is uploaded.
        for (var i = 0; i < frame.Sprites.Count; i++)
        {
            for (var j = 0; j < current.Sprites.Count; j++)
            {
                if (scratch[j + 1] is not null && ReferenceEquals(current.Sprites[j].Pixels, frame.Sprites[i].Pixels))
                {
                    _textures[i + 1] = scratch[j + 1];
                    scratch[j + 1] = null;
                    break;
                }
            }
        }
        // A graph is detached when its old texture is about to be disposed or its slot is now
        // empty. A graph whose old texture only moved to another slot keeps a live reference, and
        // SetTexture replaces it at draw time.
        for (var i = 1; i < scratch.Length; i++)
            if (scratch[i] is not null || _textures[i] is null)
                _graphs[i].ClearInputs();
        for (var i = 1; i < scratch.Length; i++)
        {
            scratch[i]?.Dispose();
            scratch[i] = null;
        }
        // Uploads textures only for slots that nothing claimed. If an upload throws, the caller's
        // catch releases everything.
        for (var i = 0; i < frame.Sprites.Count; i++)
            _textures[i + 1] ??= Upload(frame.Sprites[i].Pixels);
    }

    // A frame with the same surfaces and layout keeps the uploaded textures; only
    // the layers and the cached projection are refreshed.
    private bool TryRetainTextures(Tilt3DLayeredFrame frame)
    {
        // Reuse requires the same sprite count and the same stage, plate and whole-canvas
        // references. It also requires the same output size, plate content and shadow scales, and
        // the same pixels and rectangle for every sprite. Only depth and shadow settings may
        // differ.
        var current = _frame;
        if (current is null || _textures[0] is null || current.Sprites.Count != frame.Sprites.Count ||
            !ReferenceEquals(current.Stage, frame.Stage) ||
            !ReferenceEquals(current.Plate, frame.Plate) ||
            !ReferenceEquals(current.WholeCanvasPlate, frame.WholeCanvasPlate) ||
            current.OutputWidth != frame.OutputWidth || current.OutputHeight != frame.OutputHeight ||
            current.PlateContent != frame.PlateContent ||
            current.ShadowOpacityScale != frame.ShadowOpacityScale ||
            current.ShadowSoftnessScale != frame.ShadowSoftnessScale)
            return false;
        for (var i = 0; i < frame.Sprites.Count; i++)
            if (!ReferenceEquals(current.Sprites[i].Pixels, frame.Sprites[i].Pixels) ||
                current.Sprites[i].PlateRect != frame.Sprites[i].PlateRect)
                return false;
        // Rebuilt in place; the lengths match because the sprite count equals that of the frame
        // the layers were built from.
        for (var i = 0; i < _layers.Length; i++)
            _layers[i] = new(
                frame.Sprites[i].PlateRect,
                frame.Sprites[i].DepthPixels,
                frame.Sprites[i].Shadow);
        _frame = frame;
        _projectedPose = null;
        _projection = null;
        return true;
    }

    // A plate that changes continuously is not cached by its scale effects.
    public void SetDynamicPlate(bool dynamic)
    {
        // Applies to the plate graph only, and to both of its scale effects.
        _graphs[0].Scale.SetValue(CachedProperty, !dynamic);
        _graphs[0].ShadowScale.SetValue(CachedProperty, !dynamic);
    }

    /// <summary>
    /// Returns the plate bitmap in a form that can be a render target. An uploaded plate lacks the
    /// Target option, so it is replaced by a target bitmap of the same pixel size that is created
    /// with no initial pixels, and its previous contents are not carried over. Each later upload of
    /// the plate brings the replacement back.
    /// </summary>
    public ID2D1Bitmap1 UsePlateRenderTarget()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var plate = _textures[0] ?? throw new InvalidOperationException("The 3D scene has no plate.");
        if (plate.Options.HasFlag(BitmapOptions.Target)) return plate;
        // The plate graph and _activePlate drop the old bitmap before it is disposed.
        _graphs[0].ClearInputs();
        _activePlate = null;
        var size = plate.PixelSize;
        plate.Dispose();
        // Nulled before the new bitmap is created, so a failed CreateBitmap leaves no disposed
        // bitmap in the slot.
        _textures[0] = null;
        _textures[0] = _context.CreateBitmap(size, IntPtr.Zero, 0,
            new(new(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied), 96, 96, BitmapOptions.Target));
        return _textures[0]!;
    }

    /// <summary>
    /// Replaces the whole plate from premultiplied pixels with a row pitch of width × 4 bytes,
    /// checked for overflow; for example, width 1920 gives a pitch of 7680. Requires a plate
    /// texture.
    /// </summary>
    public unsafe void UpdatePlate(ReadOnlySpan<byte> premultipliedPixels, int width)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        fixed (byte* pointer = premultipliedPixels)
        {
            _textures[0]!.CopyFromMemory((IntPtr)pointer, checked((uint)(width * 4))).CheckError();
        }
    }

    /// <summary>
    /// Writes a width × height block at offset (pad, pad), using the caller's row stride. The
    /// pad-wide border of the plate keeps its existing pixels.
    /// </summary>
    public void UpdatePlateInterior(byte[] pixels, int stride, int width, int height, int pad)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _textures[0]!.CopyFromMemory(new System.Drawing.Rectangle(pad, pad, width, height), pixels, checked((uint)stride));
    }

    /// <summary>
    /// Copies the top-left width × height region of another bitmap into the plate at (pad, pad),
    /// leaving the border as it was.
    /// </summary>
    public void UpdatePlateInterior(ID2D1Bitmap source, int width, int height, int pad)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _textures[0]!.CopyFromBitmap(new(pad, pad), source, new(0, 0, width, height)).CheckError();
    }

    /// <summary>
    /// Turns straight BGRA into a premultiplied 96-DPI bitmap. Each side must be 1 to 16384 pixels,
    /// and the buffer must be exactly width × height × 4 bytes; for example, 100×50 needs 20,000.
    /// The product is checked, so an overflow throws rather than wrapping.
    /// </summary>
    private unsafe ID2D1Bitmap1 Upload(BgraFrame frame)
    {
        if (frame.Width <= 0 || frame.Height <= 0 || frame.Width > 16384 || frame.Height > 16384)
            throw new NotSupportedException("This 3D image exceeds the Direct2D texture limit (16384 pixels). Use a smaller explicit output scale.");
        if (frame.BgraPixels.Length != checked(frame.Width * frame.Height * 4))
            throw new InvalidDataException("A 3D surface must contain tightly packed straight BGRA pixels.");
        var length = frame.BgraPixels.Length;
        // The copy is immediate, so the conversion buffer is rented and returned
        // instead of landing permanently on the large object heap.
        var premultiplied = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            Tilt3DPixelConversion.Premultiply(frame.BgraPixels.Span, premultiplied);
            fixed (byte* pixels = premultiplied)
            {
                return _context.CreateBitmap(
                    new(frame.Width, frame.Height),
                    (IntPtr)pixels,
                    checked((uint)(frame.Width * 4)),
                    new(new(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied), 96, 96));
            }
        }
        finally { ArrayPool<byte>.Shared.Return(premultiplied); }
    }

    /// <summary>
    /// Gives the highest supersample level, the budget for the supersampled pixel area and the
    /// largest span in pixels. Any quality outside the three listed disables supersampling.
    /// </summary>
    private static (int Quality, double BudgetPixels, int MaxSide) SupersampleLimits(Tilt3DSurfaceQuality quality)
    {
        return quality switch
        {
            Tilt3DSurfaceQuality.Export => (8, 96d * 1024 * 1024, int.MaxValue),
            Tilt3DSurfaceQuality.Preview => (8, 16d * 1024 * 1024, 8192),
            Tilt3DSurfaceQuality.Video => (3, 24d * 1024 * 1024, int.MaxValue),
            _ => (1, 0, int.MaxValue),
        };
    }

    /// <summary>
    /// Solves the projection for the pose, or reuses the cached one, then paints the scene and
    /// returns the projection. Returns null when there is no frame.
    /// </summary>
    public Tilt3DProjection? Draw(Tilt3DSettings pose, Matrix4x4 outputToViewport, double scaleMultiplier = 1,
        Tilt3DCameraPush? cameraPush = null, Tilt3DSurfaceQuality quality = Tilt3DSurfaceQuality.Export,
        Tilt3DSettings? framingPose = null)
    {
        var frame = _frame;
        if (frame is null || _stage is null || _textures[0] is null) return null;
        _supersample = SupersampleLimits(quality);
        var wholeCanvas = pose.Scope == Tilt3DScope.WholeCanvas;
        // In whole-canvas scope the whole-canvas plate is uploaded on first use. The regular plate
        // stands in when the frame has none.
        if (wholeCanvas && _wholeCanvas is null && frame.WholeCanvasPlate is not null)
            _wholeCanvas = Upload(frame.WholeCanvasPlate);
        _activePlate = wholeCanvas ? _wholeCanvas ?? _textures[0] : _textures[0];
        // Whole-canvas scope uses a rectangle of output size at offset (2, 2) in place of the
        // frame's plate content.
        var plateContent = wholeCanvas
            ? new Tilt3DRect(2, 2, frame.OutputWidth, frame.OutputHeight)
            : frame.PlateContent;
        // A new solve runs only when the pose, scale multiplier, framing pose or camera push
        // differs from the values cached from the last solve.
        if (_projection is null || _projectedPose != pose || _projectedScale != scaleMultiplier ||
            (_projectedFraming != framingPose) ||
            _projectedPush != cameraPush)
        {
            // With no framing pose the plate is solved alone with its shadow baseline. With one,
            // the video-camera solve also applies the push.
            _projection = framingPose is null
                ? Tilt3DMath.SolveWithShadowBaseline(pose, plateContent,
                    frame.OutputWidth, frame.OutputHeight, _layers,
                    frame.ShadowOpacityScale, frame.ShadowSoftnessScale, scaleMultiplier)
                : Tilt3DMath.SolveVideoCamera(pose, framingPose, plateContent,
                    frame.OutputWidth, frame.OutputHeight, _layers,
                    frame.ShadowOpacityScale, frame.ShadowSoftnessScale, scaleMultiplier, cameraPush);
            _projectedPose = pose;
            _projectedScale = scaleMultiplier;
            _projectedFraming = framingPose;
            _projectedPush = cameraPush;
        }
        var projected = _projection;
        // The effects and DrawStage carry full matrices of their own, so the context transform is
        // reset to identity first.
        _context.Transform = Matrix3x2.Identity;
        // The clip is the axis-aligned rectangle between the projected output corners (0, 0) and
        // (width, height).
        var topLeft = Tilt3DMath.Project(in outputToViewport, Vector2.Zero);
        var bottomRight = Tilt3DMath.Project(in outputToViewport, new Vector2(frame.OutputWidth, frame.OutputHeight));
        _clip = new RawRectF(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
        _context.PushAxisAlignedClip(_clip, AntialiasMode.Aliased);
        try
        {
            // Tags travel with Direct2D drawing errors: (1, n) marks stage drawing, (2, slot)
            // shadows and (3, slot) surfaces.
            _context.SetTags(1, 0);
            var lighting = frame.Lighting;
            // The whole-canvas plate covers the output, so the stage is not drawn under it.
            if (!wholeCanvas) DrawStage(outputToViewport);
            var viewport = outputToViewport;
            // Lit order: tabletop, plate shadows, plate, shading over the plate, then each
            // sprite's shadow followed by its surface. Shading must follow the plate, because it
            // masks itself with the plate graph's current surface output.
            if (lighting.Enabled)
            {
                var rig = Tilt3DLighting.Solve(projected, lighting);
                if (rig.Tabletop) DrawTabletopStage(projected, rig, viewport);
                DrawLitPlateShadows(projected, lighting, rig, frame, viewport);
                DrawSurface(0, projected.PlateToOutput * viewport, projected);
                DrawPlateShading(projected, lighting, rig, viewport);
                for (var i = 0; i < frame.Sprites.Count; i++) DrawLitSprite(i, projected, lighting, rig, frame, viewport);
            }
            else
            {
                // Unlit order: the plate's shadow, if the projection has one, then the plate, then
                // each sprite's shadow and surface.
                if (projected.PlateShadow is { } plateShadow) DrawShadow(0, plateShadow, viewport, projected);
                DrawSurface(0, projected.PlateToOutput * viewport, projected);
                for (var i = 0; i < frame.Sprites.Count; i++) DrawSprite(i, projected, frame, viewport);
            }
        }
        finally { _context.PopAxisAlignedClip(); }
        return projected;
    }

    /// <summary>
    /// Uses only the 2D affine part of the viewport matrix (M11, M12, M21, M22, M41, M42); its
    /// perspective and depth terms are ignored.
    /// </summary>
    private void DrawStage(Matrix4x4 viewport)
    {
        var pixels = _stage!.PixelSize;
        var matrix = new Matrix3x2(viewport.M11, viewport.M12, viewport.M21, viewport.M22, viewport.M41, viewport.M42);
        // A stage buffer of another size than the output is scaled to span the output.
        if (_frame is not null && (pixels.Width != _frame.OutputWidth || pixels.Height != _frame.OutputHeight))
            matrix = Matrix3x2.CreateScale((float)_frame.OutputWidth / pixels.Width, (float)_frame.OutputHeight / pixels.Height) * matrix;
        _context.Transform = matrix;
        try { _context.DrawImage(_stage, InterpolationMode.HighQualityCubic); }
        finally { _context.Transform = Matrix3x2.Identity; }
    }

    /// <summary>
    /// The translation moves sprite pixels to the sprite's place on the plate, and the depth-aware
    /// layer matrix and the viewport follow. The same translation is put in front of the shadow's
    /// silhouette matrix.
    /// </summary>
    private void DrawSprite(int i, Tilt3DProjection p, Tilt3DLayeredFrame frame, Matrix4x4 viewport)
    {
        var sprite = frame.Sprites[i];
        var translation = Matrix4x4.CreateTranslation((float)sprite.PlateRect.Left, (float)sprite.PlateRect.Top, 0);
        if (Tilt3DMath.LayerShadowEnabled(p.Settings, ref _layers[i]))
        {
            var shadow = Tilt3DMath.LayerShadow(p, _layers[i]);
            DrawShadow(i + 1, shadow with
            {
                SilhouetteToOutput = translation * shadow.SilhouetteToOutput
            }, viewport, p);
        }
        DrawSurface(i + 1, translation * Tilt3DMath.LayerToOutput(p, sprite.DepthPixels) * viewport, p);
    }

    /// <summary>
    /// Draws one slot's shadow. The plate's shadow (slot 0) is unclipped, while sprite shadows pass
    /// through DestinationIn, so they appear only where the plate surface has coverage.
    /// </summary>
    private void DrawShadow(int index, Tilt3DShadow shadow, Matrix4x4 viewport, Tilt3DProjection projection,
        Vector3? tint = null)
    {
        var graph = _graphs[index];
        graph.SetTexture(index == 0 ? _activePlate : _textures[index]);
        PrepareTransform(graph, true, shadow.SilhouetteToOutput * viewport, projection, SampleCenter(index, projection));
        // The blur is given in output pixels, so it is scaled by the viewport zoom.
        var zoom = Math.Sqrt(viewport.M11 * viewport.M11 + viewport.M12 * viewport.M12);
        graph.Shadow.SetValue((uint)ShadowProp.BlurStandardDeviation, (float)(shadow.BlurSigmaPixels * zoom));
        // The shadow is black unless a tint is given, and its alpha is the shadow opacity.
        graph.Shadow.SetValue((uint)ShadowProp.Color, new Vector4(tint ?? Vector3.Zero, (float)shadow.Opacity));
        graph.Shadow.SetValue((uint)ShadowProp.Optimization, (int)ShadowOptimization.Quality);
        _context.SetTags(2, (ulong)index);
        _context.DrawImage(index == 0 ? graph.ShadowOutput : graph.ClippedShadowOutput, InterpolationMode.Linear);
    }

    /// <summary>
    /// Picks a supersample level for the surface and prepares the matching transform, then reports
    /// the level to the graph. If the plate's output image changed, every sprite graph is pointed
    /// at the new one before drawing.
    /// </summary>
    private void DrawSurface(int index, Matrix4x4 matrix, Tilt3DProjection projection)
    {
        var graph = _graphs[index];
        graph.SetTexture(index == 0 ? _activePlate : _textures[index]);
        var rect = SurfaceRect(index, projection);
        var supersample = ChooseSupersample(
            matrix, rect, _supersample.Quality, _supersample.BudgetPixels, _supersample.MaxSide, _clip);
        if (supersample > 1)
            PrepareSupersampledSurface(graph, matrix, supersample, SampleCenter(index, projection));
        else
            PrepareTransform(graph, false, matrix, projection, SampleCenter(index, projection));
        var plateMaskChanged = graph.SetSupersample(supersample);
        if (index == 0 && plateMaskChanged)
            for (var layer = 1; layer < _graphs.Length; layer++) _graphs[layer].SetPlateMask(graph.SurfaceOutput);
        _context.SetTags(3, (ulong)index);
        _context.DrawImage(graph.SurfaceOutput, InterpolationMode.Linear);
    }

    /// <summary>
    /// For the plate this is the projected plate content; for a sprite it is its bitmap's pixel
    /// rectangle, with each side at least 1.
    /// </summary>
    private Tilt3DRect SurfaceRect(int index, Tilt3DProjection projection)
    {
        if (index == 0) return projection.PlateContent;
        var size = _textures[index]?.PixelSize ?? default;
        return new(0, 0, Math.Max(1, size.Width), Math.Max(1, size.Height));
    }

    /// <summary>
    /// Enlarges the output side of the matrix by the supersample level, then chooses a pre-shrink
    /// from the local scales of the enlarged matrix. Only a minimum scale below 0.75 triggers a
    /// pre-shrink. The inverse of the shrink is put back in front of the matrix, so the net mapping
    /// is unchanged.
    /// </summary>
    private static void PrepareSupersampledSurface(Graph graph, Matrix4x4 matrix, int supersample, Vector2 samplePoint)
    {
        matrix *= Matrix4x4.CreateScale(supersample, supersample, 1);
        var local = LocalScales(matrix, samplePoint);
        var localMaximum = local.Maximum;
        var localMinimum = local.Minimum;
        var minimum = 1.0;
        var anisotropic = false;
        if (localMinimum < 0.75)
        {
            // Anisotropic filtering is used when the two axes differ by more than 15 percent,
            // which is the case under strong perspective.
            anisotropic = localMinimum < 0.85 * localMaximum;
            minimum = Math.Clamp(localMaximum, 0.05, 1);
            // The factor is rounded up to 0.75 × 2^k, so it is never below the value it came from.
            // For example, 0.5 becomes 0.75 and 0.3 becomes 0.375.
            minimum = minimum >= LinearMipQuantum ? 1 : LinearMipQuantum *
                Math.Pow(2, Math.Ceiling(Math.Log2(minimum / LinearMipQuantum)));
        }
        graph.SetReduction(false, (float)minimum);
        graph.SetSurfaceInterpolation(anisotropic);
        matrix = Matrix4x4.CreateScale((float)(1 / minimum), (float)(1 / minimum), 1) * matrix;
        graph.Transform.SetValue((uint)Transform3dProp.Transform, matrix);
    }

    /// <summary>
    /// Returns 1 when supersampling is off or the surface is not minified enough. Otherwise the
    /// level is 0.97 divided by the smallest local scale, rounded up and clamped to 2..max. It is
    /// then lowered until it fits the pixel budget and, when a largest span is set, the span limit.
    /// </summary>
    private static int ChooseSupersample(in Matrix4x4 matrix, Tilt3DRect rect, int max, double budgetPixels, int maxSide, RawRectF clip)
    {
        if (max <= 1) return 1;
        // The least local scale over the four corners and the centre decides the level,
        // so the far side of a perspective plate is sampled by its worst value.
        var maximum = double.MaxValue;
        Span<Vector2> samples = stackalloc Vector2[5];
        var left = (float)rect.Left;
        var top = (float)rect.Top;
        var right = (float)(rect.Left + rect.Width);
        var bottom = (float)(rect.Top + rect.Height);
        samples[0] = new(left, top);
        samples[1] = new(right, top);
        samples[2] = new(right, bottom);
        samples[3] = new(left, bottom);
        samples[4] = new((left + right) / 2, (top + bottom) / 2);
        // The variable keeps the least of the sample points' minimum local scales.
        foreach (var sample in samples) maximum = Math.Min(maximum, LocalScales(matrix, sample).Minimum);
        if (!double.IsFinite(maximum) || maximum >= 0.97) return 1;
        // For example, a smallest local scale of 0.3 gives 0.97 / 0.3 = 3.23, rounded up to 4. The
        // 0.001 floor keeps the division finite.
        var level = Math.Clamp((int)Math.Ceiling(0.97 / Math.Max(maximum, 0.001)), 2, max);
        // The projected area (shoelace formula) bounds the supersampled pixel budget.
        var area = 0d;
        for (var i = 0; i < 4; i++)
        {
            var a = Tilt3DMath.Project(in matrix, samples[i]);
            var b = Tilt3DMath.Project(in matrix, samples[(i + 1) % 4]);
            area += a.X * b.Y - b.X * a.Y;
        }
        area = Math.Abs(area) / 2;
        while (level > 1 && (double)level * level * area > budgetPixels) level--;
        if (maxSide < int.MaxValue && level > 1)
        {
            var minimumX = float.MaxValue;
            var minimumY = float.MaxValue;
            var maximumX = float.MinValue;
            var maximumY = float.MinValue;
            for (var i = 0; i < 4; i++)
            {
                var point = Tilt3DMath.Project(in matrix, samples[i]);
                minimumX = Math.Min(minimumX, point.X);
                minimumY = Math.Min(minimumY, point.Y);
                maximumX = Math.Max(maximumX, point.X);
                maximumY = Math.Max(maximumY, point.Y);
            }
            // The span is the longer side of the projected bounding box after it is cut to the
            // clip. For example, a span of 5000 with a largest span of 8192 drops level 2 (10,000)
            // to 1.
            var span = Math.Max(
                Math.Min(maximumX, clip.Right) - Math.Max(minimumX, clip.Left),
                Math.Min(maximumY, clip.Bottom) - Math.Max(minimumY, clip.Top));
            if (!float.IsFinite(span)) return 1;
            while (level > 1 && (double)level * span > maxSide) level--;
        }
        return level;
    }

    // The singular values of the local 2x2 linear part, from unit steps along x and y.
    private static (double Maximum, double Minimum) LocalScales(in Matrix4x4 m, Vector2 p)
    {
        var origin = Tilt3DMath.Project(in m, p);
        var right = Tilt3DMath.Project(in m, p + new Vector2(1, 0)) - origin;
        var down = Tilt3DMath.Project(in m, p + new Vector2(0, 1)) - origin;
        double a = right.X, b = right.Y, c = down.X, d = down.Y;
        var sum = a * a + c * c + b * b + d * d;
        var determinant = a * d - c * b;
        var radical = Math.Sqrt(Math.Max(0, sum * sum - 4 * determinant * determinant));
        var maximum = Math.Sqrt((sum + radical) / 2);
        var minimum = Math.Sqrt(Math.Max(0, (sum - radical) / 2));
        if (!double.IsFinite(maximum) || !(maximum > 0))
            return (1, 1);
        return (maximum, minimum);
    }

    /// <summary>
    /// The threshold below which surfaces are pre-shrunk. It is also the base of the 0.75 × 2^k
    /// steps and the boundary between linear and cubic filtering of fine device layers.
    /// </summary>
    private const double LinearMipQuantum = 0.75;

    /// <summary>
    /// Writes either the surface transform or the shadow transform. Shadows are never anisotropic.
    /// A surface whose local scales differ by more than 15 percent is pre-shrunk by its larger
    /// local scale. Otherwise the factor is the smaller of FitScale times the weaker rotation
    /// cosine and the matrix's x-axis zoom, clamped to 0.05..1.
    /// </summary>
    private static void PrepareTransform(Graph graph, bool shadow, Matrix4x4 matrix,
        Tilt3DProjection projection, Vector2 samplePoint)
    {
        var local = LocalScales(matrix, samplePoint);
        var localMaximum = local.Maximum;
        var localMinimum = local.Minimum;
        var minimum = 1.0;
        var anisotropic = !shadow && localMinimum < 0.85 * localMaximum;
        if (anisotropic)
        {
            minimum = Math.Clamp(localMaximum, 0.05, 1);
        }
        else
        {
            // For example, with FitScale 0.8, a 60° rotation and a zoom of 1, the factor is 0.8 ×
            // 0.5 = 0.4, which rounds up to 0.75.
            var rotation = Math.Min(Math.Cos(projection.Settings.RotateXDegrees * Math.PI / 180),
                Math.Cos(projection.Settings.RotateYDegrees * Math.PI / 180));
            var zoom = Math.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12);
            minimum = Math.Min(1, Math.Max(0.05, Math.Min(projection.FitScale * rotation, zoom)));
        }
        minimum = minimum >= LinearMipQuantum ? 1 : LinearMipQuantum *
            Math.Pow(2, Math.Ceiling(Math.Log2(minimum / LinearMipQuantum)));
        graph.SetReduction(shadow, (float)minimum);
        matrix = Matrix4x4.CreateScale((float)(1 / minimum), (float)(1 / minimum), 1) * matrix;
        if (!shadow) graph.SetSurfaceInterpolation(anisotropic);
        (shadow ? graph.ShadowTransform : graph.Transform).SetValue((uint)Transform3dProp.Transform, matrix);
    }

    /// <summary>
    /// Gives the centre of the plate content for the plate and the centre of the bitmap for a
    /// sprite. This is the point at which the local scales are measured.
    /// </summary>
    private Vector2 SampleCenter(int index, Tilt3DProjection projection)
    {
        if (index == 0) return new(
            (float)(projection.PlateContent.Left + projection.PlateContent.Width / 2),
            (float)(projection.PlateContent.Top + projection.PlateContent.Height / 2));
        var size = _textures[index]?.PixelSize ?? default;
        return new(size.Width / 2f, size.Height / 2f);
    }

    /// <summary>
    /// Every effect input is detached before the textures are disposed, so no graph or lighting
    /// chain keeps a bitmap alive. The lighting objects and the device layers themselves are kept.
    /// The layers and the projection cache are reset, but _frame is left for callers to clear.
    /// </summary>
    private void ReleaseTextures()
    {
        ReleaseLightingInputs();
        foreach (var graph in _graphs) graph?.ClearInputs();
        _stage?.Dispose(); _stage = null;
        _wholeCanvas?.Dispose(); _wholeCanvas = null;
        _activePlate = null;
        for (var i = 0; i < _textures.Length; i++) { _textures[i]?.Dispose(); _textures[i] = null; }
        _layers = Array.Empty<Tilt3DLayer>();
        _projectedPose = null; _projection = null;
    }

    /// <summary>
    /// Repeated calls return at once. Textures go first, then device layers, then lighting chains,
    /// then the graphs that referenced them.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ReleaseTextures();
        ReleaseDeviceLayers();
        DisposeLighting();
        foreach (var graph in _graphs) graph?.Dispose();
        _frame = null;
    }

    // The plate drawn inside a device frame, with the device body behind it and the
    // glare overlay above it, posed by the fly-in.
    public System.Numerics.Matrix4x4? DrawOnDevice(DeviceSceneLayers device, DeviceFlyIn flyIn = default, bool opaqueStage = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var frame = _frame;
        if (frame is null || _stage is null || _textures[0] is null) return null;
        UseDeviceLayers(device);
        _activePlate = _textures[0];

        var pose = DeviceFlyInSolver.Solve(device, flyIn);
        var atRest = flyIn.AtRest;
        var coveredRest = pose.Flat && opaqueStage;
        _context.Transform = Matrix3x2.Identity;

        if (!coveredRest)
        {
            _context.SetTags(1, 0);
            DrawDeviceBackdrop(atRest ? Matrix3x2.Identity : pose.Backdrop, atRest);
            if (_deviceBody is not null)
                DrawDeviceLayer(_deviceBody, device.BodyBounds, _deviceFineBody, device.Fine?.BodyBounds,
                    device, pose.Scene, 1f, atRest);
        }

        var document = frame.PlateContent;
        // Moves the document origin to zero, then applies the pose's picture matrix.
        var plate = Matrix4x4.CreateTranslation(-(float)document.Left, -(float)document.Top, 0) * pose.Picture;
        var plateGraph = _graphs[0];
        plateGraph.SetTexture(_activePlate);
        var magnification = 0d;
        var left = (float)document.Left;
        var top = (float)document.Top;
        var right = (float)(document.Left + document.Width);
        var bottom = (float)(document.Top + document.Height);
        var samples = new Vector2[] { new(left, top), new(right, top), new(right, bottom), new(left, bottom), new((left + right) / 2, (top + bottom) / 2) };
        // The plate is pre-shrunk by its largest magnification over the corners and the centre,
        // clamped to 0.05..1 without rounding, and is never supersampled.
        foreach (var sample in samples) magnification = Math.Max(magnification, LocalScales(plate, sample).Maximum);
        var reduction = (float)Math.Clamp(magnification, 0.05, 1);
        plateGraph.SetReduction(false, reduction);
        plateGraph.SetSurfaceInterpolation(false);
        // Forcing the level to 1 may switch the plate's output image, so the sprite graphs' masks
        // follow it here as they do in DrawSurface.
        if (plateGraph.SetSupersample(1))
            for (var i = 1; i < _graphs.Length; i++) _graphs[i].SetPlateMask(plateGraph.SurfaceOutput);
        plateGraph.Transform.SetValue((uint)Transform3dProp.Transform, Matrix4x4.CreateScale(1f / reduction, 1f / reduction, 1) * plate);
        _context.SetTags(3, 0);

        if (coveredRest)
        {
            // Flat over an opaque stage: drawn directly, with no device layers.
            _context.DrawImage(plateGraph.SurfaceOutput, InterpolationMode.Linear);
            return plate;
        }
        SKRect bounds;
        ID2D1PathGeometry outline;
        // At rest, the prebuilt outline is used as it stands. In motion, a warped outline is built
        // that this method owns and disposes after drawing.
        if (atRest)
        {
            outline = _deviceScreen!;
            bounds = device.ScreenBounds;
        }
        else
            outline = WarpedScreen(device, pose, out bounds);
        try
        {
            // The outline masks the plate through a layer. Per-primitive antialiasing softens the
            // edges of the screen mask.
            _context.PushLayer(
                new LayerParameters1
                {
                    ContentBounds = new(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom),
                    GeometricMask = outline,
                    MaskAntialiasMode = AntialiasMode.PerPrimitive,
                    MaskTransform = Matrix3x2.Identity,
                    Opacity = 1,
                },
                null);
            try { _context.DrawImage(plateGraph.SurfaceOutput, InterpolationMode.Linear); }
            finally { _context.PopLayer(); }
        }
        finally
        {
            if (!atRest) outline?.Dispose();
        }

        // The glare overlay is drawn over the picture.
        if (_deviceOver is not null && pose.Glare > 0.002f)
            DrawDeviceLayer(_deviceOver, device.OverBounds, _deviceFineOver, device.Fine?.OverBounds,
                device, pose.Scene, pose.Glare, atRest);
        return plate;
    }

    /// <summary>
    /// At rest, with a stage of output size, the backdrop is drawn pixel for pixel with
    /// nearest-neighbour sampling. A stage of another size is stretched and drawn with high-quality
    /// cubic sampling instead.
    /// </summary>
    private void DrawDeviceBackdrop(Matrix3x2 transform, bool rest)
    {
        var pixels = _stage!.PixelSize;
        if (_frame is not null && (pixels.Width != _frame.OutputWidth || pixels.Height != _frame.OutputHeight))
        {
            transform = Matrix3x2.CreateScale((float)_frame.OutputWidth / pixels.Width,
                (float)_frame.OutputHeight / pixels.Height) * transform;
            rest = false;
        }
        _context.Transform = transform;
        try
        {
            if (rest) _context.DrawBitmap(_stage, 1, BitmapInterpolationMode.NearestNeighbor);
            else _context.DrawImage(_stage, InterpolationMode.HighQualityCubic);
        }
        finally { _context.Transform = Matrix3x2.Identity; }
    }

    /// <summary>
    /// At rest, the layer is placed at its bounds with nearest-neighbour sampling. In motion, a
    /// fine layer is used when the largest magnification exceeds 1.02, and the base layer is drawn
    /// cubic otherwise.
    /// </summary>
    private void DrawDeviceLayer(ID2D1Bitmap1 layer, SKRectI bounds, ID2D1Bitmap1? fine, SKRectI? fineBounds,
        DeviceSceneLayers device, in Matrix4x4 scene, float opacity, bool rest)
    {
        if (rest)
        {
            _context.Transform = Matrix3x2.CreateTranslation(bounds.Left, bounds.Top);
            try { _context.DrawBitmap(layer, opacity, BitmapInterpolationMode.NearestNeighbor); }
            finally { _context.Transform = Matrix3x2.Identity; }
            return;
        }

        var magnification = fine is null ? 1 : LargestScale(scene, bounds);
        if (fine is not null && fineBounds is { } source && device.Fine is { } layers && magnification > 1.02)
        {
            // The fine layer is mapped to base-layer space by 1/ScaleX and 1/ScaleY after its own
            // offset. For example, a magnification of 2 with a fine scale of 2 gives a detail of
            // 1, so cubic filtering is used.
            var detail = magnification / Math.Max(layers.ScaleX, layers.ScaleY);
            _context.DrawBitmap(fine, null, opacity,
                detail < LinearMipQuantum ? InterpolationMode.Linear : InterpolationMode.Cubic, null,
                Matrix4x4.CreateTranslation(source.Left, source.Top, 0) *
                Matrix4x4.CreateScale(1f / layers.ScaleX, 1f / layers.ScaleY, 1) * scene);
            return;
        }
        _context.DrawBitmap(layer, null, opacity, InterpolationMode.Cubic, null,
            Matrix4x4.CreateTranslation(bounds.Left, bounds.Top, 0) * scene);
    }

    /// <summary>
    /// Takes the largest local scale over the bounds' corners and centre.
    /// </summary>
    private static double LargestScale(in Matrix4x4 scene, SKRectI bounds)
    {
        var maximum = 0.0;
        var points = new Vector2[]
        {
            new(bounds.Left, bounds.Top), new(bounds.Right, bounds.Top),
            new(bounds.Right, bounds.Bottom), new(bounds.Left, bounds.Bottom),
            new(bounds.MidX, bounds.MidY)
        };
        foreach (var point in points) maximum = Math.Max(maximum, LocalScales(scene, point).Maximum);
        return maximum;
    }

    // The device outline warped vertex by vertex into a path geometry that masks
    // the picture, with its bounds grown by one pixel.
    private ID2D1PathGeometry WarpedScreen(DeviceSceneLayers device, DeviceFlyInPose pose, out SKRect bounds)
    {
        var settling = Matrix4x4.Invert(device.PictureToFrame, out var frameToPicture);
        // Grow applies only when the frame-to-picture matrix exists, grow exceeds 1.0001, and
        // every vertex stays in front of the camera.
        var grow = settling && pose.Grow > 1.0001f ? pose.Grow : 1f;
        if (grow > 1f && !WarpsCleanly(device, pose, frameToPicture, grow)) grow = 1f;
        var centreX = (float)device.Width / 2;
        var centreY = (float)device.Height / 2;
        System.Numerics.Vector2 Warp(System.Numerics.Vector2 point)
        {
            if (grow <= 1f)
            {
                var scene = pose.Scene;
                var (x, y, _) = DeviceFlyInSolver.Project(in scene, point.X, point.Y);
                return new((float)x, (float)y);
            }
            // With grow, a vertex is carried into picture space, scaled about the device centre
            // and projected through the picture matrix. For example, centre x 500, x 900 and grow
            // 1.1 give 940.
            var (pictureX, pictureY, _) = DeviceFlyInSolver.Project(in frameToPicture, point.X, point.Y);
            var picture = pose.Picture;
            var (carriedX, carriedY, _) = DeviceFlyInSolver.Project(in picture,
                centreX + (pictureX - centreX) * grow, centreY + (pictureY - centreY) * grow);
            return new((float)carriedX, (float)carriedY);
        }

        var left = float.MaxValue;
        var top = float.MaxValue;
        var right = float.MinValue;
        var bottom = float.MinValue;
        // Disposing here releases only this reference to the factory.
        using var factory = _context.Factory;
        var path = factory.CreatePathGeometry();
        try
        {
            using (var sink = path.Open())
            {
                sink.SetFillMode(FillMode.Alternate);
                foreach (var contour in device.Outline)
                {
                    for (var i = 0; i < contour.Length; i++)
                    {
                        var point = Warp(contour[i]);
                        left = Math.Min(left, point.X);
                        top = Math.Min(top, point.Y);
                        right = Math.Max(right, point.X);
                        bottom = Math.Max(bottom, point.Y);
                        if (i == 0) sink.BeginFigure(point, FigureBegin.Filled);
                        else sink.AddLine(point);
                    }
                    sink.EndFigure(FigureEnd.Closed);
                }
                sink.Close();
            }
        }
        catch { path.Dispose(); throw; }
        bounds = SKRect.Create(left - 1, top - 1, right - left + 2, bottom - top + 2);
        return path;
    }

    // Grow is kept only when every outline vertex stays in front of the camera,
    // both before and after it is grown about the device centre.
    private static bool WarpsCleanly(DeviceSceneLayers device, in DeviceFlyInPose pose, in Matrix4x4 frameToPicture, float grow)
    {
        var centreX = (float)device.Width / 2;
        var centreY = (float)device.Height / 2;
        foreach (var contour in device.Outline)
            foreach (var point in contour)
            {
                var (pictureX, pictureY, pictureDepth) = DeviceFlyInSolver.Project(in frameToPicture, point.X, point.Y);
                if (!(pictureDepth > 0)) return false;
                var picture = pose.Picture;
                var (_, _, depth) = DeviceFlyInSolver.Project(in picture, centreX + (pictureX - centreX) * grow,
                    centreY + (pictureY - centreY) * grow);
                if (!(depth > 1e-6)) return false;
            }
        return true;
    }

    /// <summary>
    /// Reuses everything when the same device object is passed again; otherwise it releases the old
    /// layers first. Layers are uploaded only when their pixels exist and their bounds are
    /// non-empty. Any failure releases all of them.
    /// </summary>
    private void UseDeviceLayers(DeviceSceneLayers device)
    {
        if (ReferenceEquals(_deviceLayers, device)) return;
        ReleaseDeviceLayers();
        try
        {
            if (device.Body is { } body && !device.BodyBounds.IsEmpty)
                _deviceBody = UploadPremultiplied(body, device.BodyBounds.Width, device.BodyBounds.Height);
            if (device.Over is { } over && !device.OverBounds.IsEmpty)
                _deviceOver = UploadPremultiplied(over, device.OverBounds.Width, device.OverBounds.Height);
            if (device.Fine is { } fine)
            {
                if (fine.Body is { } fineBody && !fine.BodyBounds.IsEmpty)
                    _deviceFineBody = UploadPremultiplied(fineBody, fine.BodyBounds.Width, fine.BodyBounds.Height);
                if (fine.Over is { } fineOver && !fine.OverBounds.IsEmpty)
                    _deviceFineOver = UploadPremultiplied(fineOver, fine.OverBounds.Width, fine.OverBounds.Height);
            }
            // The resting screen mask is the device outline as it stands.
            using var factory = _context.Factory;
            _deviceScreen = factory.CreatePathGeometry();
            using (var sink = _deviceScreen.Open())
            {
                sink.SetFillMode(FillMode.Alternate);
                foreach (var contour in device.Outline)
                {
                    // Each contour must have at least one point, since its first point starts the
                    // figure.
                    sink.BeginFigure(contour[0], FigureBegin.Filled);
                    for (var i = 1; i < contour.Length; i++) sink.AddLine(contour[i]);
                    sink.EndFigure(FigureEnd.Closed);
                }
                sink.Close();
            }
            // Set last, so a failure partway leaves no device cached.
            _deviceLayers = device;
        }
        catch
        {
            ReleaseDeviceLayers();
            throw;
        }
    }

    /// <summary>
    /// The pixels must already be premultiplied and tightly packed at width × 4 bytes per row. Each
    /// side must be 1 to 16384 pixels.
    /// </summary>
    private unsafe ID2D1Bitmap1 UploadPremultiplied(byte[] pixels, int width, int height)
    {
        if (width <= 0 || height <= 0 || width > 16384 || height > 16384)
            throw new NotSupportedException("This device layer exceeds the Direct2D texture limit (16384 pixels).");
        fixed (byte* data = pixels)
        {
            return _context.CreateBitmap(
                new(width, height),
                (IntPtr)data,
                checked((uint)(width * 4)),
                new(new(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied), 96, 96));
        }
    }

    /// <summary>
    /// Clearing the cached device makes the next UseDeviceLayers rebuild everything.
    /// </summary>
    private void ReleaseDeviceLayers()
    {
        _deviceBody?.Dispose(); _deviceBody = null;
        _deviceOver?.Dispose(); _deviceOver = null;
        _deviceFineBody?.Dispose(); _deviceFineBody = null;
        _deviceFineOver?.Dispose(); _deviceFineOver = null;
        _deviceScreen?.Dispose(); _deviceScreen = null;
        _deviceLayers = null;
    }

    // --- Lighting -----------------------------------------------------

    private void DrawLitPlateShadows(Tilt3DProjection projection, SceneLighting lighting, Tilt3DLightRig rig,
        Tilt3DLayeredFrame frame, Matrix4x4 viewport)
    {
        var (ambient, contact, coverage) = Tilt3DLighting.PlateShadows(projection, lighting, rig);
        var tint = Tint(lighting, frame);
        var texture = _activePlate;
        _ambientChain ??= new(_context);
        _contactChain ??= new(_context);
        _context.SetTags(2, 0);
        _ambientChain.Draw(_context, texture, coverage, viewport, projection, tint);
        DrawShadow(0, new(ambient.SilhouetteToOutput, ambient.SigmaPixels, ambient.Opacity), viewport, projection, tint);
        _contactChain.Draw(_context, texture, contact, viewport, projection, tint);
    }

    /// <summary>
    /// A sprite's shadow is drawn only when its mode is enabled and the lighting solve returns one.
    /// The translation is passed into that solve rather than composed here.
    /// </summary>
    private void DrawLitSprite(int i, Tilt3DProjection projection, SceneLighting lighting, Tilt3DLightRig rig,
        Tilt3DLayeredFrame frame, Matrix4x4 viewport)
    {
        var sprite = frame.Sprites[i];
        var translation = Matrix4x4.CreateTranslation((float)sprite.PlateRect.Left, (float)sprite.PlateRect.Top, 0);
        if (_layers[i].Shadow.Mode != Tilt3DObjectShadowMode.Disabled &&
            Tilt3DLighting.LayerShadow(projection, lighting, rig, _layers[i], translation) is { } shadow)
            DrawShadow(i + 1, new(shadow.SilhouetteToOutput, shadow.SigmaPixels, shadow.Opacity),
                viewport, projection, Tint(lighting, frame));
        DrawSurface(i + 1, translation * Tilt3DMath.LayerToOutput(projection, sprite.DepthPixels) * viewport, projection);
    }

    /// <summary>
    /// Spreads a packed colour into 0..1 channels; for example, 0x336699 becomes (0.2, 0.4, 0.6).
    /// </summary>
    private static Vector3 Tint(SceneLighting lighting, Tilt3DLayeredFrame frame)
    {
        var color = SceneLightingMath.ResolveTint(lighting, frame.BackdropBgra);
        return new((byte)(color >> 16) / 255f, (byte)(color >> 8) / 255f, (byte)color / 255f);
    }

    /// <summary>
    /// Does nothing unless the lighting shades surfaces. The plate graph's current surface output
    /// is passed as the clip mask.
    /// </summary>
    private void DrawPlateShading(Tilt3DProjection projection, SceneLighting lighting, Tilt3DLightRig rig,
        Matrix4x4 viewport)
    {
        if (!SceneLightingMath.ShadesSurface(lighting)) return;
        _shading ??= new(_context);
        _shading.Draw(_context, projection, lighting, rig, viewport, _graphs[0].SurfaceOutput);
    }

    /// <summary>
    /// The tabletop transform maps stage pixels onto the ground plane, using the ratio of output
    /// width to stage width, and then the viewport.
    /// </summary>
    private void DrawTabletopStage(Tilt3DProjection projection, Tilt3DLightRig rig, Matrix4x4 viewport)
    {
        if (_stage is null || _frame is null) return;
        _tabletop ??= new(_context);
        var pixels = _stage.PixelSize;
        _context.SetTags(1, 1);
        _tabletop.Draw(_context, _stage, Tilt3DLighting.TabletopStage(projection, rig, pixels.Width, pixels.Height,
            (double)_frame.OutputWidth / pixels.Width) * viewport, pixels);
    }

    /// <summary>
    /// Only detaches inputs, so ReleaseTextures can dispose the bitmaps; the chains themselves are
    /// kept.
    /// </summary>
    private void ReleaseLightingInputs()
    {
        _contactChain?.ClearInput();
        _ambientChain?.ClearInput();
        _tabletop?.ClearInput();
    }

    private void DisposeLighting()
    {
        _contactChain?.Dispose(); _contactChain = null;
        _ambientChain?.Dispose(); _ambientChain = null;
        _shading?.Dispose(); _shading = null;
        _tabletop?.Dispose(); _tabletop = null;
    }

    // scale -> transform(plane) -> shadow(tint) for a lit plate shadow.
    private sealed class ShadowChain : IDisposable
    {
        /// <summary>
        /// _input and _reduction remember the last values written, so unchanged ones are not set
        /// again. The -1 start value forces the first write.
        /// </summary>
        private readonly ID2D1Effect _scale, _transform, _shadow;
        private readonly ID2D1Image _output;
        private ID2D1Image? _input;
        private float _reduction = -1;

        public ShadowChain(ID2D1DeviceContext context)
        {
            ID2D1Effect? scale = null, transform = null, shadow = null;
            try
            {
                scale = new(context.CreateEffect(EffectGuids.Scale));
                transform = new(context.CreateEffect(EffectGuids.Transform3D));
                shadow = new(context.CreateEffect(EffectGuids.Shadow));
                scale.SetValue((uint)ScaleProp.InterpolationMode, (int)ScaleInterpolationMode.HighQualityCubic);
                scale.SetValue((uint)ScaleProp.BorderMode, (int)BorderMode.Soft);
                transform.SetValue((uint)Transform3dProp.InterpolationMode, (int)Transform3DInterpolationMode.Cubic);
                transform.SetValue((uint)Transform3dProp.BorderMode, (int)BorderMode.Soft);
                shadow.SetValue((uint)ShadowProp.Optimization, (int)ShadowOptimization.Quality);
                transform.SetInputEffect(0, scale);
                shadow.SetInputEffect(0, transform);
                _output = shadow.Output;
                _scale = scale;
                _transform = transform;
                _shadow = shadow;
            }
            catch
            {
                scale?.Dispose(); transform?.Dispose(); shadow?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Skipped when opacity is not positive. The pre-shrink is FitScale, capped at 1, times the
        /// viewport zoom, clamped and rounded up to 0.75 × 2^k; for example, 0.5 becomes 0.75. Its
        /// inverse comes before the silhouette matrix, and the blur follows the zoom.
        /// </summary>
        public void Draw(ID2D1DeviceContext context, ID2D1Image input, SceneLitShadow shadow,
            Matrix4x4 viewport, Tilt3DProjection projection, Vector3 tint)
        {
            if (shadow.Opacity <= 0) return;
            if (!ReferenceEquals(_input, input)) { _input = input; _scale.SetInput(0, input, true); }
            var transform = shadow.SilhouetteToOutput * viewport;
            var zoom = Math.Sqrt(viewport.M11 * viewport.M11 + viewport.M12 * viewport.M12);
            var minimum = Math.Min(1d, Math.Max(0.05, Math.Min(projection.FitScale, 1d) * zoom));
            minimum = minimum >= 0.75 ? 1 : 0.75 * Math.Pow(2, Math.Ceiling(Math.Log2(minimum / 0.75)));
            if (_reduction != (float)minimum) { _reduction = (float)minimum; _scale.SetValue((uint)ScaleProp.ScaleSize, new Vector2(_reduction)); }
            _transform.SetValue((uint)Transform3dProp.Transform, Matrix4x4.CreateScale(1 / _reduction, 1 / _reduction, 1) * transform);
            _shadow.SetValue((uint)ShadowProp.BlurStandardDeviation, (float)(shadow.SigmaPixels * zoom));
            _shadow.SetValue((uint)ShadowProp.Color, new Vector4(tint, (float)shadow.Opacity));
            context.DrawImage(_output, InterpolationMode.Linear);
        }

        public void ClearInput() { _input = null; _scale.SetInput(0, null, true); }
        /// <summary>
        /// The output image is freed before the effects it borrows from.
        /// </summary>
        public void Dispose() { _output.Dispose(); _shadow.Dispose(); _transform.Dispose(); _scale.Dispose(); }
    }

    // A dedicated Transform3D -> Composite(DestinationIn) chain: the shading map is
    // projected through the plate's PlateToOutput and clipped to the plate surface.
    private sealed class ShadingLayer : IDisposable
    {
        private readonly ID2D1DeviceContext _context;
        private readonly ID2D1Effect _transform, _clip;
        private readonly ID2D1Image _output;
        private ID2D1Bitmap1? _bitmap;
        /// <summary>
        /// The inputs of the last solve; a draw with equal inputs and an existing bitmap reuses the
        /// map.
        /// </summary>
        private ShadingInputs? _solved;
        private ID2D1Image? _mask;
        /// <summary>
        /// Two floats per map texel (shading value, alpha), filled by ShadingMap.
        /// </summary>
        private float[] _map = Array.Empty<float>();
        /// <summary>
        /// Four half-precision channels per texel, the layout of the float bitmap.
        /// </summary>
        private Half[] _texels = Array.Empty<Half>();

        // Every input of the shading map solve; equal inputs skip the re-solve.
        private readonly record struct ShadingInputs(
            SceneLighting Lighting, double Width, double Height, Matrix4x4 Rotation, Vector3 Light, Vector3 Eye,
            int MapWidth, int MapHeight);

        public ShadingLayer(ID2D1DeviceContext context)
        {
            _context = context;
            ID2D1Effect? transform = null, clip = null;
            try
            {
                transform = new(context.CreateEffect(EffectGuids.Transform3D));
                // Linear sampling with hard edges keeps the stretched map from bleeding past the
                // plate rectangle.
                transform.SetValue((uint)Transform3dProp.InterpolationMode, (int)Transform3DInterpolationMode.Linear);
                transform.SetValue((uint)Transform3dProp.BorderMode, (int)BorderMode.Hard);
                clip = new(context.CreateEffect(EffectGuids.Composite));
                clip.InputCount = 2;
                clip.SetValue((uint)CompositeProp.Mode, (int)CompositeMode.DestinationIn);
                clip.SetInputEffect(0, transform);
                _output = clip.Output;
                _transform = transform;
                _clip = clip;
            }
            catch
            {
                transform?.Dispose(); clip?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Solves the shading map again only when its inputs change. A change of map size recreates
        /// the bitmap; otherwise the map is copied into the existing one. The result is clipped to
        /// the plate surface and projected through the plate.
        /// </summary>
        public void Draw(ID2D1DeviceContext context, Tilt3DProjection projection, SceneLighting lighting,
            Tilt3DLightRig rig, Matrix4x4 viewport, ID2D1Image plateSurface)
        {
            var content = projection.PlateContent;
            var (mapWidth, mapHeight) = SceneLightingMath.ShadingMapSize(content.Width, content.Height);
            var inputs = new ShadingInputs(lighting, content.Width, content.Height, projection.Rotation,
                rig.LightWorld, Tilt3DLighting.Eye(projection), mapWidth, mapHeight);
            if (_solved != inputs || _bitmap is null)
            {
            // The buffers are reallocated only when the map size changes.
            if (_map.Length != mapWidth * mapHeight * 2)
            {
                _map = new float[mapWidth * mapHeight * 2];
                _texels = new Half[mapWidth * mapHeight * 4];
            }
            Tilt3DLighting.ShadingMap(projection, lighting, rig, _map, mapWidth, mapHeight);
            for (var i = 0; i < mapWidth * mapHeight; i++)
            {
                // The shading value fills red, green and blue, and the second float becomes alpha.
                var value = (Half)_map[i * 2];
                _texels[i * 4] = value;
                _texels[i * 4 + 1] = value;
                _texels[i * 4 + 2] = value;
                _texels[i * 4 + 3] = (Half)_map[i * 2 + 1];
            }
            if (_bitmap is null || _bitmap.PixelSize.Width != mapWidth || _bitmap.PixelSize.Height != mapHeight)
            {
                // Detach the transform first: a held image reference would keep
                // the outgoing bitmap alive and turn Dispose into a leak.
                _transform.SetInput(0, null, true);
                _bitmap?.Dispose();
                unsafe
                {
                    // The row pitch is map width × 8: four 2-byte half values per texel.
                    fixed (Half* pixels = _texels)
                        _bitmap = _context.CreateBitmap(
                            new(mapWidth, mapHeight),
                            (IntPtr)pixels,
                            (uint)(mapWidth * 8),
                            new(new PixelFormat(Format.R16G16B16A16_Float, AlphaMode.Premultiplied), 96, 96));
                }
                _transform.SetInput(0, _bitmap, true);
            }
            else
                unsafe
                {
                    fixed (Half* pixels = _texels)
                        _bitmap.CopyFromMemory((IntPtr)pixels, (uint)(mapWidth * 8)).CheckError();
                }
            _solved = inputs;
            }
            // The mask is rewired only when a different plate-surface image arrives.
            if (!ReferenceEquals(_mask, plateSurface))
            {
                _mask = plateSurface;
                _clip.SetInput(1, plateSurface, true);
            }
            // The map is stretched across the plate-content rectangle.
            var r = projection.PlateContent;
            // For example, 1000×500 plate content with a 250×125 map scales each texel by 4 before
            // the content offset, the plate matrix and the viewport.
            var surfaceTransform = Matrix4x4.CreateScale((float)(r.Width / mapWidth), (float)(r.Height / mapHeight), 1)
                * Matrix4x4.CreateTranslation((float)r.Left, (float)r.Top, 0)
                * projection.PlateToOutput * viewport;
            _transform.SetValue((uint)Transform3dProp.Transform, surfaceTransform);
            context.DrawImage(_output, InterpolationMode.Linear);
        }

        /// <summary>
        /// The output image is freed before the effects, and the map bitmap last.
        /// </summary>
        public void Dispose() { _output.Dispose(); _clip.Dispose(); _transform.Dispose(); _bitmap?.Dispose(); }
    }

    // The tabletop stage: the stage image mirrored beyond its edges, cropped and
    // projected onto the ground plane through its own transform.
    private sealed class TabletopLayer : IDisposable
    {
        /// <summary>
        /// The border effect mirrors the stage past its edges, and the crop bounds that endless
        /// image before the 3D transform.
        /// </summary>
        private readonly ID2D1Effect _border, _crop, _transform;
        private readonly ID2D1Image _output;
        /// <summary>
        /// The last stage image wired in, so the same image is not wired again.
        /// </summary>
        private ID2D1Image? _input;

        public TabletopLayer(ID2D1DeviceContext context)
        {
            ID2D1Effect? border = null, crop = null, transform = null;
            try
            {
                border = new(context.CreateEffect(EffectGuids.Border));
                border.SetValue((uint)BorderProp.EdgeModeX, (int)BorderEdgeMode.Mirror);
                border.SetValue((uint)BorderProp.EdgeModeY, (int)BorderEdgeMode.Mirror);
                crop = new(context.CreateEffect(EffectGuids.Crop));
                crop.SetInputEffect(0, border);
                transform = new(context.CreateEffect(EffectGuids.Transform3D));
                transform.SetValue((uint)Transform3dProp.InterpolationMode, (int)Transform3DInterpolationMode.Linear);
                transform.SetValue((uint)Transform3dProp.BorderMode, (int)BorderMode.Soft);
                transform.SetInputEffect(0, crop);
                _output = transform.Output;
                _border = border;
                _crop = crop;
                _transform = transform;
            }
            catch
            {
                border?.Dispose(); crop?.Dispose(); transform?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Draws nothing when the stage centre's w is not positive. Otherwise the expansion starts
        /// at three stage sizes beyond each edge. While any expanded corner's w falls to 0.2 of the
        /// centre's w or below, it shrinks by 0.7; below 0.05 it drops to 0, and if even 0 fails
        /// the stage is skipped.
        /// </summary>
        public void Draw(ID2D1DeviceContext context, ID2D1Image stage, Matrix4x4 stageToViewport, SizeI size)
        {
            // Every corner of the expanded stage must stay well in front of the eye.
            var centreW = Vector4.Transform(new Vector4(size.Width / 2f, size.Height / 2f, 0, 1), stageToViewport).W;
            bool Safe(float e)
            {
                for (var i = 0; i < 4; i++)
                {
                    var corner = Vector4.Transform(new Vector4(i % 2 == 0 ? -e * size.Width : (1 + e) * size.Width,
                        i < 2 ? -e * size.Height : (1 + e) * size.Height, 0, 1), stageToViewport);
                    if (!(corner.W > 0.2f * centreW)) return false;
                }
                return true;
            }
            if (!(centreW > 0)) return; // vanish point at or behind the eye
            // The expansion shrinks until it is safe, and the stage is skipped if none is.
            var expansion = 3f;
            while (!Safe(expansion))
            {
                if (expansion <= 0) return;
                expansion = expansion > 0.05f ? expansion * 0.7f : 0;
            }
            if (!ReferenceEquals(_input, stage)) { _input = stage; _border.SetInput(0, stage, true); }
            // The crop is (left, top, right, bottom); for a 100×50 stage at expansion 3 it is
            // (−300, −150, 400, 200).
            _crop.SetValue((uint)CropProp.Rect, new Vector4(-expansion * size.Width, -expansion * size.Height,
                (1 + expansion) * size.Width, (1 + expansion) * size.Height));
            _transform.SetValue((uint)Transform3dProp.Transform, stageToViewport);
            context.DrawImage(_output, InterpolationMode.Linear);
        }

        public void ClearInput() { _input = null; _border.SetInput(0, null, true); }

        /// <summary>
        /// The output image is freed before the effects.
        /// </summary>
        public void Dispose() { _output.Dispose(); _transform.Dispose(); _crop.Dispose(); _border.Dispose(); }
    }
}
