/*
 * Builds the studio preview's GPU scene for a single frame and keeps the inspector's filter
 * editors in step with the edit state. TryBuildStudioGpuScene checks the frame and resolves the
 * composition plan. It then stacks cached under and card-light layers, the video with its camera
 * views, and up to three overlays (effects, semantic, front) taken from a small buffer pool.
 * Overlays with no content go back to the pool at once; RecyclePreviewContent clears and pools the
 * rest once a scene is done. The UI thread publishes the preview size into _previewDisplaySize,
 * and ResolveGpuScenePreviewDecodeSize reads it from another thread to size decoding.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;
using GaldaVio.Imaging;
using GaldaVio.Windows;
using GaldaVio.Windows;
using GaldaVio.Core;
using WindowsTimer = System.Windows.Forms.Timer;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Copies the current post-processing values into every filter control while
    /// _updatingStudioEditors is raised. On exit the flag goes back to its previous value rather
    /// than to false, so a nested call leaves an outer caller's flag set.
    /// </summary>
    private void SynchronizeStudioFilterEditors()
    {
        var previous = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            // Each pair couples a control with a getter that reads its value from the
            // post-processing settings.
            foreach (var (control, get) in _filterNumbers)
                control.Value = get(_state.PostProcessing);
            foreach (var (control, get) in _filterSliders)
                control.Value = get(_state.PostProcessing);
            // Each optional editor is null-checked, so the method works before those controls
            // exist.
            if (_filterBypass is not null)
                _filterBypass.Checked = _state.PostProcessing.Bypass;
            if (_filterLutName is not null)
            {
                _filterLutName.Text = FilterLutLabel();
                _filterLutName.AccessibleName = _filterLutName.Text;
            }
            if (_filterLutPreset is not null)
                _filterLutPreset.SelectedIndex = FilterLutPresetIndex();
            // Fine16mmDensity selects item 0; every other grain profile selects item 1.
            if (_filterGrainProfile is not null)
                _filterGrainProfile.SelectedIndex = _state.PostProcessing.GrainProfile switch
                {
                    RecordingGrainProfile.Fine16mmDensity => 0,
                    _ => 1,
                };
            // Match's result is shifted by one: a result of 0 selects item 1, and a result of -1
            // selects item 0.
            if (_filterGrainPreset is not null)
                _filterGrainPreset.SelectedIndex = RecordingGrainPresets.Match(_state.PostProcessing) + 1;
        }
        finally
        {
            // Restoring the saved value in finally keeps the flag correct even if a control setter
            // throws.
            _updatingStudioEditors = previous;
        }
    }

    /// <summary>
    /// Publishes the preview box's current client size for the (worker-thread) decoder size
    /// hint. Both dimensions move in one atomic word so a reader never sees a new width with
    /// an old height.
    /// </summary>
    private void PublishPreviewDisplaySize()
    {
        // Width goes in the high 32 bits and height in the low 32 bits, each clamped to zero or
        // more. A 1600×900 preview packs to (1600 << 32) | 900. Casting height to uint stops sign
        // extension from spilling into the width half.
        var size = _preview.ClientSize;
        Interlocked.Exchange(
            ref _previewDisplaySize,
            ((long)Math.Max(0, size.Width) << 32) | (uint)Math.Max(0, size.Height));
    }

    /// <summary>
    /// The GPU preview's decoder size hint: the published preview display size rounded up to
    /// decoder-friendly steps and clamped to the supported preview range.
    /// </summary>
    private Size? ResolveGpuScenePreviewDecodeSize(RecordingEditState state)
    {
        // Rounds a value up to the next multiple of step, then clamps it. A width of 1500 with
        // step 320 gives (1500 + 319) / 320 = 5, so 1600 before the clamp. A height of 700 with
        // step 180 gives 4 × 180 = 720.
        static int Step(int value, int step, int minimum, int maximum) =>
            Math.Clamp((value + step - 1) / step * step, minimum, maximum);

        // Returns no hint when GPU scenes are disabled or the preview is not showing GPU frames.
        if (GpuScenesDisabled || !_previewGpuFrames)
            return null;
        // Interlocked.Read pairs with the Exchange in PublishPreviewDisplaySize, so width and
        // height always come from the same publication.
        var displaySize = Interlocked.Read(ref _previewDisplaySize);
        var width = (int)(displaySize >> 32);
        // The low 32-bit mask undoes the uint packing of the height.
        var height = (int)(displaySize & 0xFFFFFFFFL);
        return new Size(Step(width, 320, 1280, IntroImportLongSide), Step(height, 180, 720, 1080));
    }

    /// <summary>
    /// Tries to build the preview GPU scene for one timestamp. Returns null when the frame is
    /// unusable or the plan is not a retained-video scene without transitions.
    /// </summary>
    private RecordingGpuScene? TryBuildStudioGpuScene(
        RecordingPreviewFrame frame,
        RecordingEditState state,
        long projectTimestamp100Nanoseconds,
        long? sourceTimestamp100Nanoseconds,
        RecordingPreviewFrame? previousSourceFrame,
        StudioPreviewCameraContext cameraContext,
        RecordingCompositionRenderSession renderSession,
        CancellationToken cancellation)
    {
        // Returns null instead of a partial scene whenever the frame or the plan does not fit the
        // single-pass GPU path.
        var width = frame.Width;
        var height = frame.Height;
        // checked makes an oversized frame throw OverflowException instead of wrapping to a small
        // byte count.
        var videoBytes = checked(width * 4 * height);
        // Needs tightly packed rows (stride equal to width × 4) and enough bytes for the full
        // frame. Frames narrower or shorter than 2 pixels are rejected.
        if (width < 2 || height < 2 || frame.Stride != width * 4 || frame.BgraPixels.Length < videoBytes)
            return null;

        // The plan uses the responsive preview quality policy, not the final render policy.
        var plan = RecordingCompositionPlanner.Resolve(
            state,
            projectTimestamp100Nanoseconds,
            sourceTimestamp100Nanoseconds,
            RecordingRenderQualityPolicy.ResponsivePreview);
        // Only a retained-video scene with no entrance or exit transition and a known source
        // timestamp goes on. The pattern binds sourceTimestamp, and that value times every layer
        // below.
        if (plan.SceneKind != RecordingCompositionSceneKind.RetainedVideo
            || plan.EntranceTransition.HasValue
            || plan.ExitTransition.HasValue
            || plan.SourceTimestamp100Nanoseconds is not { } sourceTimestamp)
        {
            return null;
        }

        var lighting = RecordingEditorPresentationRenderer.FlatLighting(state);
        var backdrop = RecordingBackdrop.For(state, gapFrame: false);
        var geometry = RecordingEditorPresentationRenderer.ResolveCardGeometry(
            width,
            height,
            state.Canvas,
            state.Source.Width,
            state.Source.Height);
        // A single camera transform at the source timestamp, used by the effects layer and the
        // glass backdrop. The sampled video views use one frame interval, 10,000,000 / clamp(rate,
        // 10, 120) ticks. At 60 fps that is 166,666, and Max(1) keeps it positive.
        var cameraTransform = cameraContext.Evaluate(sourceTimestamp);
        // With a camera evaluator the video layer carries the realtime camera samples over one
        // frame interval; without one it carries a single identity view.
        var cameraVideoSources = (cameraContext.Evaluator is { } cameraEvaluator
            ? RecordingTemporalSampleRenderer.ResolveRealtimePreviewCameraTransforms(
                sourceTimestamp,
                Math.Max(1L, 10_000_000L / Math.Clamp(state.OutputFrameRate, 10, 120)),
                state.MotionBlur,
                cameraEvaluator,
                cameraTransform)
            : [new RecordingZoomTransform(1d, width / 2d, height / 2d)])
            .Select(view => CameraViewRect(view, width, height))
            .ToArray();
        // The copy carries the source timestamp so the temporal-history check compares it with the
        // previous source frame's time.
        var videoFrame = frame with { Timestamp100Nanoseconds = sourceTimestamp };
        var videoPixels = frame.BgraPixels;
        RecordingGpuSceneSourceMotion? sourceMotion = null;
        // Live preview motion blur samples the previous source frame directly; the video
        // layer itself stays the pure source frame.
        if (state.MotionBlur.Enabled
            && CanUseStudioPreviewTemporalHistory(previousSourceFrame, videoFrame, state))
        {
            // Motion history is used only when the previous frame has the same stride and enough
            // bytes, so its rows line up with the current frame.
            var frameStride = frame.Stride;
            var requiredBytes = checked(frameStride * height);
            if (previousSourceFrame!.Stride == frameStride && previousSourceFrame.BgraPixels.Length >= requiredBytes)
                sourceMotion = new RecordingGpuSceneSourceMotion(
                    new BgraFrame(previousSourceFrame.BgraPixels.AsMemory(0, requiredBytes), width, height),
                    previousSourceFrame.Timestamp100Nanoseconds,
                    sourceTimestamp,
                    state.MotionBlur,
                    RecordingSourceMotionField.Measure(previousSourceFrame.BgraPixels, frame.BgraPixels, width, height, frame.Stride, cancellation));
        }

        // Under layer: cached by its exact inputs.
        var underKey = new UnderLayerKey(
            state.Canvas.Normalize(), backdrop, lighting, geometry, width, height);
        // Returns the cached under layer when every key field matches; otherwise it renders a new
        // one.
        var under = ResolvePreviewUnderLayer(underKey);

        // May be null when the lighting gives no card light; the cache still stores that result.
        var cardLight = ResolvePreviewCardLightLayer(
            new CardLightLayerKey(backdrop, lighting, geometry, width, height));

        RecordingGpuOverlay? effects = null;
        // An effects overlay is rendered only if at least one region effect is visible at the
        // source timestamp.
        if (state.RegionEffects.Any(effect => effect.IsVisibleAt(sourceTimestamp)))
        {
            // Pooled overlay buffers must be exactly one full frame of BGRA bytes.
            var pixels = RentPreviewOverlay(videoBytes);
            // SourceView pins the editor effects to the same camera view the video layer
            // carries, so they sample the source frame where the video shows it.
            RecordingEditorPresentationRenderer.RenderEffectsLayer(
                pixels, width, height, sourceTimestamp, state.RegionEffects,
                cameraTransform, lighting, geometry, cancellation,
                sourceView: (videoPixels, ToSkRect(CameraViewRect(cameraTransform, width, height))));
            // Effects are passed on without premultiplying.
            effects = CompletePreviewOverlay(pixels, width, height, premultiply: false);
        }

        RecordingGpuOverlay? semantic = null;
        if (plan.SemanticPresentation.HasAny)
        {
            var pixels = RentPreviewOverlay(videoBytes);
            // An isolated glass backdrop is built only when the plan renders the cursor in the
            // GlassTouch style.
            var isolated =
                plan.SemanticPresentation.RenderCursor
                && plan.SemanticPresentation.CursorSettings is { Style: RecordingCursorStyle.GlassTouch };
            // Glass cursors and the Aero bubble use the under, video and effects layers, drawn
            // through the camera view, as their backdrop.
            byte[]? effectsPixels = effects?.Pixels;
            // One camera view rect is shared by the backdrop delegate and the bubble scale, so
            // both match what the video layer shows.
            var cameraView = ToSkRect(CameraViewRect(cameraTransform, width, height));
            // The delegate captures the under layer, video and effects buffers; it draws only when
            // a renderer invokes it.
            Action<SkiaSharp.SKCanvas> pictureBackdrop = canvas => DrawGlassBackdrop(
                canvas, under, videoPixels, effectsPixels, width, height, cameraView, geometry);
            // The Aero bubble scale is the camera view width divided by the card width. A
            // 960-pixel view on a 1600-pixel card gives 0.6, and Max(1f) guards a card narrower
            // than one pixel.
            RecordingCursorPresentationRenderer.WithGlassBackdrop(
                isolated ? pictureBackdrop : null,
                () => RenderStudioSemanticOverlays(
                    frame with { Timestamp100Nanoseconds = sourceTimestamp, BgraPixels = pixels },
                    state,
                    plan.SemanticPresentation,
                    cameraContext,
                    renderSession,
                    inputExclusive: true,
                    cancellation,
                    aeroBubblePicture: plan.SemanticPresentation.RenderAeroBubble
                        ? new AeroBubblePicture(pictureBackdrop, cameraView.Width / Math.Max(1f, geometry.Card.Width))
                        : null));
            // Semantic overlays are premultiplied inside their content bounds before they reach
            // the GPU scene.
            semantic = CompletePreviewOverlay(pixels, width, height, premultiply: true);
        }

        RecordingGpuOverlay? front = null;
        if (plan.SemanticPresentation.HasFront)
        {
            var pixels = RentPreviewOverlay(videoBytes);
            // Front elements draw straight into the rented buffer with a stride of width × 4.
            RecordingCompositionRenderSession.RenderFrontInPlace(
                pixels, width, height, width * 4, sourceTimestamp, state, plan.SemanticPresentation, cancellation);
            front = CompletePreviewOverlay(pixels, width, height, premultiply: true);
        }

        var frameGeometry = geometry.Card;
        // When the device scene is enabled it replaces the Tilt3D settings. If the device scene
        // fails to resolve, there is no tilt even with Tilt3D enabled. Filters stay null when
        // post-processing is the identity.
        var gpuScene = new RecordingGpuScene
        {
            Width = width,
            Height = height,
            Video = new BgraFrame(videoPixels.AsMemory(0, videoBytes), width, height),
            VideoSources = cameraVideoSources,
            SourceMotion = sourceMotion,
            Card = new RectangleF(frameGeometry.Left, frameGeometry.Top, frameGeometry.Width, frameGeometry.Height),
            CornerRadius = geometry.CornerRadius,
            Under = under,
            Effects = effects,
            CardLight = cardLight,
            Semantic = semantic,
            Front = front,
            Tilt = state.Device.Enabled
                ? RecordingDeviceScene.Resolve(state, width, height, final: false) is { } deviceScene
                    ? new RecordingGpuSceneTilt(
                        renderSession.ResolveTilt3DCameraSamples(state, sourceTimestamp, cameraContext.Evaluator, width, height, deviceScene),
                        state.StageBackground,
                        state.Canvas.BackgroundColorBgra,
                        state.Lighting)
                    {
                        Device = deviceScene,
                    }
                    : null
                : state.Tilt3D.Enabled
                    ? new RecordingGpuSceneTilt(
                        renderSession.ResolveTilt3DCameraSamples(state, sourceTimestamp, cameraContext.Evaluator, width, height),
                        state.Background,
                        state.Canvas.BackgroundColorBgra,
                        state.Lighting)
                    : null,
            Filters = state.PostProcessing.IsIdentity
                ? null
                : new RecordingGpuSceneFilters(state.PostProcessing, projectTimestamp100Nanoseconds),
            Webcam = renderSession.ResolveWebcam(
                state, sourceTimestamp, width, height, cancellation),
        };
        return gpuScene;
    }

    /// <summary>
    /// Takes buffers from the pool until one has the exact length. Buffers of other lengths that it
    /// takes are dropped, not put back. With no match it allocates a new, zeroed array.
    /// </summary>
    private byte[] RentPreviewOverlay(int length)
    {
        while (_previewOverlayPool.TryTake(out var pixels))
        {
            if (pixels.Length == length)
                return pixels;
        }
        return new byte[length];
    }

    /// <summary>
    /// Wraps a BGRA overlay buffer with its content bounds, premultiplying in place when
    /// requested. Returns null for blank buffers.
    /// </summary>
    private RecordingGpuOverlay? CompletePreviewOverlay(byte[] pixels, int width, int height, bool premultiply)
    {
        // Content bounds drive both the blank check and the premultiply region.
        var bounds = RecordingGpuScene.FindContentBounds(pixels, width, height);
        if (bounds is not { } contentBounds)
        {
            // Blank overlays go straight back into the overlay pool.
            ReturnPreviewOverlay(pixels);
            return null;
        }
        // Premultiplying only inside the bounds skips the rest of the buffer.
        if (premultiply)
            RecordingGpuScene.PremultiplyInPlace(pixels, width, contentBounds);
        return new RecordingGpuOverlay(pixels, contentBounds);
    }

    private void ReturnPreviewOverlay(byte[] pixels)
    {
        // The pool holds at most 9 buffers and stops taking any once the form is closing; extra
        // buffers are left to the garbage collector.
        if (!_closing && _previewOverlayPool.Count < 9)
            _previewOverlayPool.Add(pixels);
    }

    /// <summary>
    /// A plain BgraFrame goes to RecyclePreviewPixels. A GPU scene returns only its three overlays;
    /// its under and card-light layers stay cached. Any other content is ignored.
    /// </summary>
    private void RecyclePreviewContent(object content)
    {
        if (content is BgraFrame frame)
        {
            RecyclePreviewPixels(frame);
            return;
        }
        if (content is not RecordingGpuScene scene)
            return;
        foreach (var overlay in new[] { scene.Effects, scene.Semantic, scene.Front })
        {
            if (overlay is null)
                continue;
            // Clearing inside the recorded bounds returns the buffer to blank before pooling, so
            // the next renderer starts from empty pixels like a new array.
            RecordingGpuScene.Clear(overlay.Pixels, scene.Width, overlay.Bounds);
            ReturnPreviewOverlay(overlay.Pixels);
        }
    }

    /// <summary>
    /// Draws the glass backdrop: the under layer, the video clipped to the card through the
    /// camera view, and the effects layer on top.
    /// </summary>
    private static unsafe void DrawGlassBackdrop(
        SkiaSharp.SKCanvas canvas,
        RecordingGpuLayer under,
        byte[] video,
        byte[]? effects,
        int width,
        int height,
        SkiaSharp.SKRect cameraView,
        RecordingCardGeometry geometry)
    {
        // Linear sampling is used for every draw; each layer is read as full-frame BGRA with a row
        // stride of width × 4.
        var sampling = new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear);
        var info = new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);

        // The under layer is drawn only when its memory is backed by a managed array that can be
        // pinned; otherwise it is skipped.
        if (System.Runtime.InteropServices.MemoryMarshal.TryGetArray<byte>(under.Pixels.BgraPixels, out var underSegment)
            && underSegment.Array is { } underArray)
        {
            // Each image is disposed inside its fixed block, before the pin on the array is
            // released.
            fixed (byte* pinned = underArray)
            using (var pixmap = new SkiaSharp.SKPixmap(info, (nint)pinned, width * 4))
            using (var image = SkiaSharp.SKImage.FromPixels(pixmap))
                canvas.DrawImage(image, 0, 0, sampling, paint: null);
        }

        // Save and Restore keep the rounded clip to the video draw, so the effects layer is not
        // clipped.
        canvas.Save();
        // With a zero corner radius no clip is set, and the destination rect alone bounds the
        // video to the card.
        if (geometry.CornerRadius > 0f)
        {
            using var clip = new SkiaSharp.SKRoundRect(geometry.Card, geometry.CornerRadius, geometry.CornerRadius);
            canvas.ClipRoundRect(clip, SkiaSharp.SKClipOperation.Intersect, antialias: true);
        }
        // Marking the video Opaque makes Skia ignore its alpha bytes.
        fixed (byte* videoPinned = video)
        using (var pixmap = new SkiaSharp.SKPixmap(info.WithAlphaType(SkiaSharp.SKAlphaType.Opaque), (nint)videoPinned, width * 4))
        using (var image = SkiaSharp.SKImage.FromPixels(pixmap))
            // cameraView is the video layer's source view rect.
            canvas.DrawImage(image, cameraView, geometry.Card, sampling, paint: null);
        canvas.Restore();

        // Effects are drawn last, over the full frame.
        if (effects is not null)
        {
            fixed (byte* effectsPinned = effects)
            using (var pixmap = new SkiaSharp.SKPixmap(info.WithAlphaType(SkiaSharp.SKAlphaType.Premul), (nint)effectsPinned, width * 4))
            using (var image = SkiaSharp.SKImage.FromPixels(pixmap))
                canvas.DrawImage(image, 0, 0, sampling, paint: null);
        }
    }

    private static SkiaSharp.SKRect ToSkRect(RectangleF rect) => new(rect.Left, rect.Top, rect.Right, rect.Bottom);

    /// <summary>
    /// One camera sample's source view as the pixel rect it shows: centered on the view's
    /// center with size W/S by H/S.
    /// </summary>
    private static RectangleF CameraViewRect(RecordingZoomTransform view, int width, int height)
    {
        // An identity view returns the whole frame, with no floating-point rounding.
        if (view.IsIdentity(width, height))
            return new RectangleF(0f, 0f, width, height);
        // For a 1920×1080 frame at scale 2 centered on (960, 540), the half sizes are 480 and 270,
        // so the rect runs from (480, 270) to (1440, 810).
        var halfWidth = width / (2d * view.Scale);
        var halfHeight = height / (2d * view.Scale);
        return RectangleF.FromLTRB(
            (float)(view.CenterX - halfWidth),
            (float)(view.CenterY - halfHeight),
            (float)(view.CenterX + halfWidth),
            (float)(view.CenterY + halfHeight));
    }

    /// <summary>
    /// A single-entry cache: any key change re-renders and replaces the stored layer.
    /// </summary>
    private RecordingGpuLayer ResolvePreviewUnderLayer(UnderLayerKey key)
    {
        if (_previewUnderLayer is (var cachedKey, var cachedLayer) && cachedKey == key)
            return cachedLayer;
        var pixels = new byte[checked(key.Width * key.Height * 4)];
        RecordingEditorPresentationRenderer.RenderUnderLayer(
            pixels, key.Width, key.Height, key.Canvas, key.Backdrop, key.Lighting, key.Geometry);
        var layer = new RecordingGpuLayer(new BgraFrame(pixels, key.Width, key.Height));
        _previewUnderLayer = (key, layer);
        return layer;
    }

    /// <summary>
    /// Caching a null result too means a key that yields no card light is not re-rendered every
    /// frame.
    /// </summary>
    private RecordingGpuLayer? ResolvePreviewCardLightLayer(CardLightLayerKey key)
    {
        if (_previewCardLightLayer is (var cachedKey, var cachedLayer) && cachedKey == key)
            return cachedLayer;
        var pixels = new byte[checked(key.Width * key.Height * 4)];
        RecordingGpuLayer? layer = RecordingEditorPresentationRenderer.RenderCardLightLayer(
            pixels, key.Width, key.Height, key.Backdrop, key.Lighting, key.Geometry)
            ? new RecordingGpuLayer(new BgraFrame(pixels, key.Width, key.Height))
            : null;
        _previewCardLightLayer = (key, layer);
        return layer;
    }

    /// <summary>
    /// Body text at 9.75 pt regular; the secondary font below uses the same role at 9 pt.
    /// </summary>
    private static Font CreateRecordingBodyFont() => AppTypography.Create(9.75f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);

    private static Font CreateRecordingSecondaryFont() => AppTypography.Create(9.0f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);

    private static Font CreateRecordingInspectorHeadingFont() => AppTypography.CreateDisplay(10.5f, UiFontWeight.SemiBold, GraphicsUnit.Point);

    private static Font CreateRecordingWindowHeadingFont() => AppTypography.CreateDisplay(13.5f, UiFontWeight.SemiBold, GraphicsUnit.Point);

    private static Font CreateRecordingPrimaryActionFont() => AppTypography.Create(9.75f, UiFontWeight.SemiBold, GraphicsUnit.Point, UiFontRole.Body);
}
