/*
 * Composes a recording's presented frame into a BGRA buffer through SkiaGpu. The frame is built up
 * in layers: a backdrop or preset fill, lighting shadows under a rounded content card, the video
 * scaled into the card, the visible region effects, and the surface shading on top. Render is the
 * full path. It validates the buffers, copies the frame unchanged when DrawsFrame's condition says
 * nothing would be drawn, resolves the card with ResolveCardGeometry, and draws. It then repairs
 * alpha outside the video when the backdrop is not opaque. RenderUnderLayer, RenderCardLightLayer,
 * RenderEffectsLayer and CreateAeroBubblePicture draw separate slices of the same scene for
 * layered presentation. ActiveLighting turns lighting off for plate-mode and gap-frame backdrops,
 * and the surface shading image is cached per thread.
 */
using GaldaVio.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace GaldaVio.Imaging;

/// <summary>
/// Its only mutable state is the thread-static surface light cache, so renders running on different
/// threads never share or race on it.
/// </summary>
internal static class RecordingEditorPresentationRenderer
{
    /// <summary>The surface light image cached per card size and lighting.</summary>
    [ThreadStatic] private static SurfaceLightCache _surfaceLight;

    /// <summary>
    /// Plain annotation outline width in output pixels; unlike sketches, it is not scaled by card
    /// size or camera zoom.
    /// </summary>
    private const float AnnotationStrokePixels = 4f;
    /// <summary>
    /// Corner radius shared by the annotation, highlight and blur round rects, fixed in output
    /// pixels.
    /// </summary>
    private const float EffectCornerRadiusPixels = 10f;

    /// <summary>
    /// Padding and corner radius are kept in source-reference pixels and scaled by the smaller
    /// output/source ratio. Example: source 1920x1080, output 960x540, padding 40, radius 24 gives
    /// scale 0.5, padding 20 (cap 180), content rect (20,20,940,520) and radius 12.
    /// </summary>
    public static RecordingCardGeometry ResolveCardGeometry(
        int width,
        int height,
        RecordingCanvasEditSettings canvasSettings,
        int sourceReferenceWidth,
        int sourceReferenceHeight)
    {
        canvasSettings = canvasSettings.Normalize();
        // A zero or negative reference dimension makes the scale 1, so the settings are taken as
        // output pixels.
        double sourceScale = sourceReferenceWidth > 0 && sourceReferenceHeight > 0
            ? Math.Min(
                width / (double)sourceReferenceWidth,
                height / (double)sourceReferenceHeight)
            : 1;
        // Padding is capped at a third of the shorter side, using integer division, so frames
        // under three pixels get no padding at all.
        int maxPadding = Math.Max(0, Math.Min(width, height) / 3);
        int paddingPixels = Math.Clamp(
            (int)Math.Round(
                canvasSettings.PaddingPixels * Math.Max(0, sourceScale),
                MidpointRounding.AwayFromZero),
            0,
            maxPadding);
        // The Max guards keep right above left and bottom above top by at least one pixel, so the
        // card is never empty or inverted.
        var contentRect = new SKRect(
            paddingPixels,
            paddingPixels,
            Math.Max(paddingPixels + 1, width - paddingPixels),
            Math.Max(paddingPixels + 1, height - paddingPixels));
        // Capping at half the shorter content side makes the rounded rect at most a capsule, which
        // is a valid round rect.
        float cornerRadius = Math.Min(
            (float)(canvasSettings.CornerRadiusPixels * Math.Max(0, sourceScale)),
            Math.Min(contentRect.Width, contentRect.Height) / 2f);
        return new RecordingCardGeometry(contentRect, cornerRadius);
    }

    /// <summary>
    /// Draws only the bottom of the scene, backdrop and card shadows without video, and clears the
    /// buffer first (loadExisting false). It shares DrawBackdrop and DrawSceneShadows with
    /// DrawScene so this layer matches the full render underneath the card.
    /// </summary>
    public static void RenderUnderLayer(
        byte[] destination,
        int width,
        int height,
        RecordingCanvasEditSettings canvasSettings,
        RecordingBackdrop? backdrop,
        SceneLighting lighting,
        RecordingCardGeometry geometry)
    {
        canvasSettings = canvasSettings.Normalize();
        SkiaGpu.Draw(
            destination, width, height, width * 4, SKAlphaType.Premul, loadExisting: false,
            canvas =>
            {
                if (backdrop is { } settled) DrawBackdrop(canvas, settled, width, height);
                else canvas.Clear(ResolveBackground(canvasSettings.Background));
                // DrawSceneShadows returns at once when ActiveLighting gives null, leaving just
                // the background.
                DrawSceneShadows(canvas, geometry.Card, geometry.CornerRadius,
                    ActiveLighting(lighting, backdrop),
                    backdrop, canvasSettings, width, height);
            });
    }

    /// <summary>
    /// The lit half of the recording's card: the surface shading of the content rect,
    /// clipped to the card's rounded rectangle. Returns false when nothing is lit.
    /// </summary>
    public static bool RenderCardLightLayer(
        byte[] destination,
        int width,
        int height,
        RecordingBackdrop? backdrop,
        SceneLighting lighting,
        RecordingCardGeometry geometry)
    {
        // Disabled lighting, plate mode, gap frames and lighting with no surface shading all
        // return false without touching the buffer.
        SceneLighting lit = ActiveLighting(lighting, backdrop);
        if (lit is null || !SceneLightingMath.ShadesSurface(lit)) return false;
        // loadExisting is true, so the shading is composited over the destination's current pixels
        // instead of replacing them.
        SkiaGpu.Draw(
            destination, width, height, width * 4, SKAlphaType.Premul, loadExisting: true,
            canvas =>
            {
                ClipToCard(canvas, geometry);
                DrawSurfaceLight(canvas, geometry.Card, lit);
            });
        return true;
    }

    /// <summary>
    /// With a zero or negative radius no clip is set, so drawing is not confined to the card.
    /// </summary>
    private static void ClipToCard(SKCanvas canvas, RecordingCardGeometry geometry)
    {
        if (geometry.CornerRadius <= 0) return;
        using var rounded = new SKRoundRect(geometry.Card, geometry.CornerRadius, geometry.CornerRadius);
        canvas.ClipRoundRect(rounded, antialias: true);
    }

    private static unsafe SKBitmap InstallPremultiplied(byte* pointer, int length, int width, int height)
    {
        if (width <= 0 || height <= 0 || length < checked(width * height * 4))
            throw new ArgumentOutOfRangeException(nameof(width));
        var bitmap = new SKBitmap();
        if (!bitmap.InstallPixels(
                new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul),
                (nint)pointer, width * 4))
        {
            bitmap.Dispose();
            throw new InvalidOperationException("Could not map a recording presentation layer.");
        }
        return bitmap;
    }

    /// <summary>
    /// The state's lighting is used for flat rendering only when it is enabled and the 3D stage is
    /// off; otherwise null.
    /// </summary>
    public static SceneLighting FlatLighting(RecordingEditState state) =>
        !state.Lighting.Enabled || state.Uses3DStage ? null : state.Lighting;

    /// <summary>
    /// Null when lighting is missing or disabled, or the backdrop is in plate mode or is a gap
    /// frame; card shadows and surface shading both key off this result.
    /// </summary>
    private static SceneLighting ActiveLighting(SceneLighting lighting, RecordingBackdrop? backdrop) =>
        lighting is not { Enabled: true } || (backdrop is { PlateMode: true } or { GapFrame: true })
            ? null : lighting;

    /// <summary>
    /// The shadows are solved in card-local coordinates and then offset to the card centre.
    /// Ambient, cast and contact shadows are drawn in that order, so each later one paints over the
    /// earlier ones. Their colour is tinted against the backdrop colour.
    /// </summary>
    private static void DrawSceneShadows(
        SKCanvas canvas, SKRect card, float cornerRadius, SceneLighting lighting,
        RecordingBackdrop? backdropSource,
        RecordingCanvasEditSettings canvasSettings, int width, int height)
    {
        if (lighting is null) return;
        uint? backdrop = BackdropColour(backdropSource, canvasSettings, width, height);
        SceneFlatShadows perspective = SceneLightingMath.SolveFlat(
            lighting, card.Width, card.Height, cornerRadius);
        SceneFlatShadows shadows = perspective.Offset(card.MidX, card.MidY);
        uint tint = SceneLightingMath.ResolveTint(lighting, backdrop);
        foreach (SceneRectShadow shadow in new[] { shadows.Ambient, shadows.Cast, shadows.Contact })
        {
            // A zero-opacity shadow is skipped, saving a blur pass.
            if (shadow.Opacity <= 0) continue;
            using SKMaskFilter blur = SKMaskFilter.CreateBlur(
                SKBlurStyle.Normal, (float)Math.Max(0.5, shadow.Sigma));
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Color = new SKColor((byte)(tint >> 16), (byte)(tint >> 8), (byte)tint,
                    (byte)Math.Clamp(Math.Round(shadow.Opacity * 255), 0, 255)),
                MaskFilter = blur,
            };
            // Shadows are described by centre and size, so the top-left corner is the centre minus
            // half the size.
            var rect = SKRect.Create(
                (float)(shadow.CenterX - shadow.Width / 2),
                (float)(shadow.CenterY - shadow.Height / 2),
                (float)shadow.Width,
                (float)shadow.Height);
            canvas.DrawRoundRect(rect, (float)shadow.CornerRadius, (float)shadow.CornerRadius, paint);
        }
    }

    /// <summary>
    /// Shades the recording's content rect on the canvas with the lighting's surface
    /// gradient.
    /// </summary>
    /// <remarks>
    /// The gradient image depends only on the card's size and the lighting, so it is
    /// built once per surface and rebuilt only when one of them changes.
    /// </remarks>
    private static void DrawSurfaceLight(SKCanvas canvas, SKRect card, SceneLighting lighting)
    {
        // Nothing is drawn for missing or non-shading lighting or for an empty card, and the cache
        // is left as it was.
        if (lighting is null || !SceneLightingMath.ShadesSurface(lighting) ||
            card.Width <= 0 || card.Height <= 0) return;
        // The cache is thread-static, so no locking is needed; each thread builds and keeps its
        // own image.
        SurfaceLightCache cache = _surfaceLight;
        // The key is the lighting value plus the exact float card size, so any size change, even a
        // subpixel one, rebuilds the image.
        if (cache is null || cache.Lighting != lighting ||
            cache.Width != card.Width || cache.Height != card.Height)
        {
            SKImage image = CreateSurfaceLight(card, lighting);
            // When the image cannot be built, the frame gets no shading and the previous cache
            // entry stays in place.
            if (image is null) return;
            // The old image is disposed before its record is replaced, because nothing else holds
            // it.
            _surfaceLight?.Image.Dispose();
            _surfaceLight = cache = new SurfaceLightCache(lighting, card.Width, card.Height, image);
        }
        // The shading map is usually smaller than the card and is stretched onto it. For example,
        // an 800-pixel card over a 100-column map gives an x scale of 8. Clamp tiling repeats only
        // the edge texels, and linear sampling smooths between texels.
        var matrix = SKMatrix.CreateScaleTranslation(
            card.Width / cache.Image.Width, card.Height / cache.Image.Height,
            card.Left, card.Top);
        using SKShader shader = cache.Image.ToShader(
            SKShaderTileMode.Clamp, SKShaderTileMode.Clamp,
            new SKSamplingOptions(SKFilterMode.Linear), matrix);
        // Dithering breaks up banding when the half-float gradient lands on an 8-bit target.
        using var paint = new SKPaint { Shader = shader, IsDither = true };
        canvas.DrawRect(card, paint);
    }

    /// <summary>
    /// The cached half of <see cref="DrawSurfaceLight"/>: a half-float image whose
    /// colour channels carry the tone and whose alpha carries the opacity.
    /// </summary>
    private static unsafe SKImage CreateSurfaceLight(SKRect card, SceneLighting lighting)
    {
        // The light position and eye are placed relative to the card diagonal, so the shading
        // keeps its look as the card is resized.
        double diagonal = Math.Sqrt(
            (double)card.Width * card.Width + (double)card.Height * card.Height);
        var (columns, rows) =
            SceneLightingMath.ShadingMapSize(card.Width, card.Height);
        // Each texel holds two floats: tone first, then opacity.
        var map = new float[columns * rows * 2];
        SceneLightingMath.ShadingMap(lighting, card.Width, card.Height,
            System.Numerics.Matrix4x4.Identity,
            SceneLightingMath.LightPosition(lighting, diagonal),
            SceneLightingMath.FlatEye(diagonal), map, columns, rows);
        // The tone is copied into red, green and blue as grey, and the opacity goes to alpha.
        // Because the image is declared premultiplied, the tone is composited as premultiplied
        // colour.
        var pixels = new Half[columns * rows * 4];
        for (int texel = 0; texel < columns * rows; texel++)
        {
            Half tone = (Half)map[texel * 2];
            pixels[texel * 4] = tone;
            pixels[texel * 4 + 1] = tone;
            pixels[texel * 4 + 2] = tone;
            pixels[texel * 4 + 3] = (Half)map[texel * 2 + 1];
        }
        // FromPixelCopy copies the pixels, so the pinned array may be released once it returns.
        // Row bytes are 8 per texel: four channels of 2 bytes each.
        fixed (Half* gradient = pixels)
            return SKImage.FromPixelCopy(new SKImageInfo(
                    columns, rows, SKColorType.RgbaF16, SKAlphaType.Premul),
                (nint)gradient, columns * 8);
    }

    /// <summary>
    /// The backdrop colour the card's shadows are tinted against; null over a
    /// transparent backdrop.
    /// </summary>
    private static uint? BackdropColour(
        RecordingBackdrop? backdrop, RecordingCanvasEditSettings canvas, int width, int height)
    {
        // Without a backdrop, the canvas settings' own background colour is used; a transparent
        // backdrop yields null.
        if (backdrop is not { } settled) return canvas.BackgroundColorBgra;
        if (settled.Background.Kind == RecordingBackgroundKind.Transparent) return null;
        // The cached stage is averaged over the full frame rectangle into a single BGRA colour for
        // tinting.
        byte[] stage = RecordingBackgroundRenderer.GetStage(settled.Background, width, height);
        return AnnotationCompositor.AverageBgra(stage, width, 0, 0, width - 1, height - 1);
    }

    /// <summary>
    /// Convenience overload: no backdrop, no lighting and no source zoom, so only canvas settings
    /// and region effects change the frame.
    /// </summary>
    public static void Render(
        byte[] destination,
        byte[] source,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        RecordingCanvasEditSettings canvasSettings,
        IReadOnlyList<RecordingRegionEffect> regionEffects,
        RecordingZoomTransform cameraTransform,
        int sourceReferenceWidth,
        int sourceReferenceHeight,
        CancellationToken cancellation = default)
    {
        Render(destination, source, width, height, stride, timestamp100Nanoseconds,
            canvasSettings, regionEffects, cameraTransform, sourceReferenceWidth,
            sourceReferenceHeight, backdrop: null, cancellation);
    }

    /// <summary>
    /// Steps run in order: validate the buffers, snapshot the visible effects, take the copy
    /// shortcut when possible, resolve the card, draw the scene over the pinned source, then repair
    /// alpha for non-opaque backdrops. The destination is fully redrawn (loadExisting false).
    /// </summary>
    public static unsafe void Render(
        byte[] destination,
        byte[] source,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        RecordingCanvasEditSettings canvasSettings,
        IReadOnlyList<RecordingRegionEffect> regionEffects,
        RecordingZoomTransform cameraTransform,
        int sourceReferenceWidth,
        int sourceReferenceHeight,
        RecordingBackdrop? backdrop,
        CancellationToken cancellation,
        SceneLighting lighting = null,
        RecordingZoomTransform? sourceZoom = null)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(regionEffects);
        // The stride must hold at least one full BGRA row; checked arithmetic throws
        // OverflowException for sizes past int range.
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
            throw new ArgumentOutOfRangeException(nameof(width));
        int bufferLength = checked(stride * height);
        if (destination.Length < bufferLength || source.Length < bufferLength)
            throw new ArgumentException("Recording presentation buffers are smaller than the declared BGRA frame.");

        canvasSettings = canvasSettings.Normalize();
        // Effects visible at this timestamp are snapshotted into an array, so drawing iterates a
        // fixed list.
        RecordingRegionEffect[] activeEffects = regionEffects
            .Where(item => item.IsVisibleAt(timestamp100Nanoseconds))
            .ToArray();
        bool gapFrame = backdrop is { GapFrame: true };
        SceneLighting lit = ActiveLighting(lighting, backdrop);
        // This is the same condition DrawsFrame reports as false, so callers can predict when the
        // frame is only copied.
        if (canvasSettings.IsIdentity && activeEffects.Length == 0 && !gapFrame && lit is null)
        {
            // Settle so no pending draw lands on top of the copied frame.
            SkiaGpu.Settle(destination);
            // With any backdrop, the copy forces alpha opaque; otherwise the bytes are copied as
            // they are.
            CopyIdentity(source, destination, bufferLength, backdrop is not null);
            return;
        }

        // Cancellation is checked only once the copy shortcut is ruled out, so a shortcut frame
        // always completes.
        cancellation.ThrowIfCancellationRequested();
        RecordingCardGeometry geometry = ResolveCardGeometry(
            width,
            height,
            canvasSettings,
            sourceReferenceWidth,
            sourceReferenceHeight);
        var (contentRect, cornerRadius) = geometry;

        fixed (byte* sourcePixels = source)
        fixed (byte* destinationPixels = destination)
        {
            // Without a backdrop, frame, source and canvas all use straight alpha. With a
            // backdrop, the source's alpha is ignored (Opaque), and the canvas is premultiplied so
            // the backdrop's transparency composites correctly.
            var frameInfo = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            var sourceInfo = backdrop is null
                ? frameInfo
                : frameInfo.WithAlphaType(SKAlphaType.Opaque);
            var canvasInfo = backdrop is null
                ? frameInfo
                : frameInfo.WithAlphaType(SKAlphaType.Premul);
            // The pinned address is what the draw closure captures.
            var sourceAddress = (nint)sourcePixels;
            SkiaGpu.Draw(destination, width, height, stride, canvasInfo.AlphaType, loadExisting: false, canvas =>
            {
                using SKImage image = SkiaGpu.FrameImage(canvas, sourceInfo, sourceAddress, stride);
                // A non-identity source zoom crops the sampled rect; otherwise the whole frame is
                // sampled.
                var videoSource = sourceZoom is { } zoom && !zoom.IsIdentity(width, height)
                    ? RecordingTemporalSampleRenderer.ZoomSourceRect(width, height, zoom)
                    : new SKRect(0, 0, width, height);
                DrawScene(canvas, image, videoSource, width, height, contentRect, cornerRadius,
                    canvasSettings, activeEffects, cameraTransform, timestamp100Nanoseconds,
                    backdrop, lighting, lit, gapFrame, cancellation);
                canvas.Flush();
            });
            // Only non-opaque backdrops outside plate mode leave premultiplied pixels that must be
            // converted back to straight alpha. Video drawn as opaque stays opaque, so the
            // interior is identical in both forms.
            if (backdrop is { PlateMode: false, Background.IsOpaque: false })
            {
                // The repair unpremultiplies in place, so the draw must be settled first.
                SkiaGpu.Settle(destination);
                UnpremultiplyOutsideVideo(destination, width, height, stride,
                    contentRect, cornerRadius, scanAll: gapFrame);
            }
        }
        // A second check reports cancellation raised while the scene was being drawn.
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Layers run bottom to top: background, card shadows, then inside the card clip the video, the
    /// effects and the surface shading. On a gap frame the video layer is skipped, but the callback
    /// handed to the effects still draws the video, so blurs still sample it.
    /// </summary>
    private static void DrawScene(
        SKCanvas canvas,
        SKImage video,
        SKRect videoSource,
        int width,
        int height,
        SKRect contentRect,
        float cornerRadius,
        RecordingCanvasEditSettings canvasSettings,
        RecordingRegionEffect[] activeEffects,
        RecordingZoomTransform cameraTransform,
        long timestamp100Nanoseconds,
        RecordingBackdrop? backdrop,
        SceneLighting lighting,
        SceneLighting lit,
        bool gapFrame,
        CancellationToken cancellation)
    {
        if (backdrop is { } settled) DrawBackdrop(canvas, settled, width, height);
        else canvas.Clear(ResolveBackground(canvasSettings.Background));
        DrawSceneShadows(canvas, contentRect, cornerRadius, lit,
            backdrop, canvasSettings, width, height);
        // Save and Restore scope the card clip to the content layers only, leaving the background
        // and shadows unclipped.
        canvas.Save();
        if (cornerRadius > 0)
        {
            using var rounded = new SKRoundRect(
                contentRect, cornerRadius, cornerRadius);
            canvas.ClipRoundRect(rounded, antialias: true);
        }
        using var paint = new SKPaint { IsAntialias = true };
        if (!gapFrame) canvas.DrawImage(
            video, videoSource, contentRect, new SKSamplingOptions(SKCubicResampler.CatmullRom), paint);
        // effectPaint is null when a sketch redraws the video, so the base antialiased paint is
        // used. videoBelow is true because the video is already drawn.
        DrawEffects(
            canvas,
            activeEffects,
            (target, effectPaint) => target.DrawImage(
                video, videoSource, contentRect, new SKSamplingOptions(SKCubicResampler.CatmullRom), effectPaint ?? paint),
            videoBelow: true,
            width, height, contentRect,
            cameraTransform,
            timestamp100Nanoseconds,
            lighting: gapFrame ? null : lighting is { Enabled: true } ? lighting : null,
            cancellation);
        // Drawn after the content and the effects so the surface shading lies on top.
        DrawSurfaceLight(canvas, contentRect, lit);
        canvas.Restore();
    }

    /// <summary>
    /// Builds the picture of the card's region effects for the 3D stage presentation,
    /// clipped to the card and scaled to the presented frame.
    /// </summary>
    public static AeroBubblePicture CreateAeroBubblePicture(
        RecordingEditState state,
        byte[] decoded,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        RecordingZoomTransform cameraTransform,
        int frameWidth,
        int frameHeight,
        RecordingBackdrop? backdrop,
        SceneLighting lighting)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(decoded);
        RecordingCanvasEditSettings canvasSettings = state.Canvas.Normalize();
        RecordingRegionEffect[] activeEffects = state.RegionEffects
            .Where(item => item.IsVisibleAt(timestamp100Nanoseconds))
            .ToArray();
        RecordingCardGeometry geometry = ResolveCardGeometry(
            width, height, canvasSettings,
            state.Source.Width, state.Source.Height);
        var (contentRect, cornerRadius) = geometry;
        var view = cameraTransform.IsIdentity(width, height)
            ? new SKRect(0, 0, width, height)
            : RecordingTemporalSampleRenderer.ZoomSourceRect(width, height, cameraTransform);
        SceneLighting lit = ActiveLighting(lighting, backdrop);
        float scaleX = frameWidth / (float)Math.Max(1, width);
        float scaleY = frameHeight / (float)Math.Max(1, height);
        float zoomScale = view.Width / Math.Max(1f, contentRect.Width) / Math.Max(0.0001f, scaleX);
        var picture = new AeroBubblePicture(canvas =>
            {
                using var image = SKImage.FromPixelCopy(
                    new SKImageInfo(width, height, SKColorType.Bgra8888,
                        SKAlphaType.Unpremul),
                    decoded, stride);
                // If the copy fails, there is no video callback; blurs then fall through to the
                // annotation outline, and sketches skip their video redraw.
                Action<SKCanvas, SKPaint> onVideo = image == null
                    ? null
                    : (target, paint) => target.DrawImage(image, view,
                        geometry.Card,
                        new SKSamplingOptions(SKFilterMode.Linear), paint);
                ClipToCard(canvas, geometry);
                // videoBelow is false because this picture holds no base video, so sketches redraw
                // the video themselves.
                DrawEffects(canvas, activeEffects, onVideo,
                    videoBelow: false,
                    width, height, geometry.Card, cameraTransform,
                    timestamp100Nanoseconds,
                    lighting is { Enabled: true } ? lighting : null, CancellationToken.None);
                canvas.Flush();
            }, zoomScale);
        return picture;
    }

    /// <summary>
    /// Draws only the region effects visible at the timestamp onto a cleared straight-alpha
    /// overlay for the GPU preview scene, clipped to the card. Blurs and sketches redraw the video
    /// from <paramref name="sourceView"/>: the tightly packed source pixels and the camera's view
    /// of them, placed on the card as the video layer shows it.
    /// </summary>
    public static unsafe void RenderEffectsLayer(
        byte[] destination,
        int width,
        int height,
        long timestamp100Nanoseconds,
        IReadOnlyList<RecordingRegionEffect> regionEffects,
        RecordingZoomTransform cameraTransform,
        SceneLighting lighting,
        RecordingCardGeometry geometry,
        CancellationToken cancellation,
        (byte[] Pixels, SKRect View) sourceView)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(regionEffects);
        ArgumentNullException.ThrowIfNull(sourceView.Pixels);
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        int stride = checked(width * 4);
        int bufferLength = checked(stride * height);
        if (destination.Length < bufferLength || sourceView.Pixels.Length < bufferLength)
            throw new ArgumentException("Recording effects layer buffers are smaller than the declared BGRA frame.");
        RecordingRegionEffect[] activeEffects = regionEffects
            .Where(item => item.IsVisibleAt(timestamp100Nanoseconds))
            .ToArray();
        cancellation.ThrowIfCancellationRequested();
        fixed (byte* sourcePixels = sourceView.Pixels)
        {
            var sourceInfo = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            var sourceAddress = (nint)sourcePixels;
            SkiaGpu.Draw(destination, width, height, stride, SKAlphaType.Unpremul, loadExisting: false, canvas =>
            {
                canvas.Clear(SKColors.Transparent);
                using SKImage video = SkiaGpu.FrameImage(canvas, sourceInfo, sourceAddress, stride);
                ClipToCard(canvas, geometry);
                DrawEffects(
                    canvas,
                    activeEffects,
                    (target, paint) => target.DrawImage(
                        video, sourceView.View, geometry.Card,
                        new SKSamplingOptions(SKCubicResampler.CatmullRom), paint),
                    videoBelow: false,
                    width, height, geometry.Card,
                    cameraTransform,
                    timestamp100Nanoseconds,
                    lighting is { Enabled: true } ? lighting : null,
                    cancellation);
                canvas.Flush();
            });
        }
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Returns false exactly when Render would take its copy shortcut. A null effect list throws
    /// from Any.
    /// </summary>
    public static bool DrawsFrame(
        RecordingCanvasEditSettings canvasSettings,
        IReadOnlyList<RecordingRegionEffect> regionEffects,
        long timestamp100Nanoseconds,
        RecordingBackdrop? backdrop,
        SceneLighting lighting)
    {
        RecordingCanvasEditSettings normalized = canvasSettings.Normalize();
        bool hasEffects = regionEffects.Any(item => item.IsVisibleAt(timestamp100Nanoseconds));
        return !normalized.IsIdentity || hasEffects ||
            (backdrop is { GapFrame: true }) || ActiveLighting(lighting, backdrop) is not null;
    }

    /// <summary>
    /// Copies length bytes; Render has already checked that both buffers hold that many.
    /// </summary>
    private static void CopyIdentity(byte[] source, byte[] destination, int length, bool alphaAware)
    {
        if (!alphaAware)
        {
            source.AsSpan(0, length).CopyTo(destination);
            return;
        }
        // A targeted identity frame is copied with its alpha forced opaque.
        RecordingAlpha.CopyForceOpaque(source, destination, length);
    }

    /// <summary>
    /// Clearing to transparent first means plate mode and transparent backgrounds leave a fully
    /// transparent canvas. The cached stage must hold width × height BGRA pixels at stride width ×
    /// 4. Src blending copies its pixels, alpha included, instead of blending them over the clear.
    /// </summary>
    private static unsafe void DrawBackdrop(SKCanvas canvas, RecordingBackdrop backdrop, int width, int height)
    {
        canvas.Clear(SKColors.Transparent);
        if (backdrop.PlateMode || backdrop.Background.Kind == RecordingBackgroundKind.Transparent) return;
        // The stage comes from the shared cache rather than being recomposed per frame.
        byte[] stage = RecordingBackgroundRenderer.GetStage(backdrop.Background, width, height);
        fixed (byte* pixels = stage)
        {
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using var bitmap = new SKBitmap();
            // InstallPixels wraps the pinned stage without copying, so the bitmap is used only
            // inside the fixed block.
            if (!bitmap.InstallPixels(info, (nint)pixels, width * 4))
                throw new InvalidOperationException("Could not map the cached recording background.");
            using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
            canvas.DrawBitmap(bitmap, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), paint);
        }
    }

    /// <summary>
    /// Converts premultiplied pixels back to straight alpha everywhere except an inner rect, which
    /// is the content rect inset by the ceiling of the corner radius plus 2 on every side. Example:
    /// content left 20, radius 12 gives an inset of 14 and x0 = 34, so rows crossing the inner rect
    /// convert only columns 0–33 and from x1 onward.
    /// </summary>
    private static void UnpremultiplyOutsideVideo(
        byte[] destination,
        int width,
        int height,
        int stride,
        SKRect contentRect,
        float cornerRadius,
        bool scanAll)
    {
        int safeInset = (int)Math.Ceiling(cornerRadius) + 2;
        // scanAll puts x0, x1, y0 and y1 all at the frame edge, so x0 >= x1 and every row is
        // converted in full.
        int x0 = scanAll ? width : Math.Clamp((int)contentRect.Left + safeInset, 0, width);
        int x1 = scanAll ? width : Math.Clamp((int)Math.Ceiling(contentRect.Right) - safeInset, x0, width);
        int y0 = scanAll ? height : Math.Clamp((int)contentRect.Top + safeInset, 0, height);
        int y1 = scanAll ? height : Math.Clamp((int)Math.Ceiling(contentRect.Bottom) - safeInset, y0, height);
        for (int y = 0; y < height; y++)
        {
            // Only width × 4 bytes per row are touched, so any stride padding is left alone.
            var row = destination.AsSpan(y * stride, width * 4);
            if (y < y0 || y >= y1 || x0 >= x1)
                RecordingAlpha.UnpremultiplyRow(row);
            else
            {
                RecordingAlpha.UnpremultiplyRow(row[..(x0 * 4)]);
                RecordingAlpha.UnpremultiplyRow(row[(x1 * 4)..]);
            }
        }
    }

    /// <summary>
    /// The shadow a sketch casts on the scene canvas: the offset follows the light's
    /// ground point relative to the content rect, scaled by the annotation lift over
    /// the light's height. Null when the lighting is off or has no strength.
    /// </summary>
    private static SketchShadow? SketchShadowFor(
        SceneLighting lighting, SKRect contentRect, SKRect rect, float pixelScale)
    {
        if (lighting is not { Enabled: true } || lighting.Strength <= 0) return null;
        double diagonal = Math.Sqrt(
            (double)contentRect.Width * contentRect.Width +
            (double)contentRect.Height * contentRect.Height);
        var ground = SceneLightingMath.LightGround(lighting, diagonal);
        float lightX = contentRect.MidX + ground.X;
        float lightY = contentRect.MidY + ground.Y;
        double sessionHeight = (lighting.Height - lighting.Lift) * diagonal;
        // Capping the lift at 0.8 of the light height keeps the ratio at most 5 and the
        // denominator above zero; a non-positive light height returns null below.
        double heightPixels = Math.Min(lighting.AnnotationLift * pixelScale, sessionHeight * 0.8);
        if (heightPixels <= 0) return null;
        double ratio = sessionHeight / (sessionHeight - heightPixels);
        double penumbra = SceneLightingMath.PenumbraSigma(
            lighting, diagonal, heightPixels, sessionHeight - heightPixels);
        return new SketchShadow(
            (float)((rect.MidX - lightX) * (ratio - 1)),
            (float)((rect.MidY - lightY) * (ratio - 1)),
            (float)Math.Max(0.5, penumbra),
            (float)Math.Clamp(lighting.Strength * 0.8, 0, 1));
    }

    /// <summary>
    /// Sketch scale is relative to a 1080-pixel reference, multiplied by the camera scale clamped
    /// to 1–4. Example: a 1600x900 card gives min(2844.4, 900)/1080 ≈ 0.833, or about 1.667 at
    /// camera scale 2.
    /// </summary>
    private static float SketchPixelScale(
        SKRect contentRect, RecordingZoomTransform cameraTransform)
    {
        double cameraScale = double.IsFinite(cameraTransform.Scale)
            ? Math.Clamp(cameraTransform.Scale, 1, 4)
            : 1;
        return (float)(Math.Min(contentRect.Width * 16f / 9f, contentRect.Height) / 1080f * cameraScale);
    }

    private static void DrawEffects(
        SKCanvas canvas,
        RecordingRegionEffect[] activeEffects,
        Action<SKCanvas, SKPaint> drawVideo,
        bool videoBelow,
        int width,
        int height,
        SKRect contentRect,
        RecordingZoomTransform cameraTransform,
        long timestamp100Nanoseconds,
        SceneLighting lighting,
        CancellationToken cancellation)
    {
        // Cancellation is checked before each effect, so a long list can stop between effects.
        foreach (RecordingRegionEffect effect in activeEffects)
        {
            cancellation.ThrowIfCancellationRequested();
            SKRect rect = MapEffectRect(effect, width, height, contentRect, cameraTransform);
            if (effect?.Kind == RecordingRegionEffectKind.Sketch && effect.Sketch is { } sketchStyle)
            {
                // A sketch is dropped only when both sides are under 2 px, so thin horizontal or
                // vertical strokes survive. Any other effect is dropped when either side is under
                // 2 px.
                if (rect.Width < 2 && rect.Height < 2) continue;
                float pixelScale = SketchPixelScale(contentRect, cameraTransform);
                // The sketch gets its elapsed time and total duration, both measured from the
                // effect's start.
                RecordingSketchRenderer.Draw(
                    canvas, rect, sketchStyle,
                    timestamp100Nanoseconds - effect.Start100Nanoseconds,
                    effect.End100NanosecondsExclusive - effect.Start100Nanoseconds,
                    pixelScale,
                    SketchShadowFor(lighting, contentRect, rect, pixelScale),
                    // The video is redrawn under the sketch only when it is not
                    // already beneath it.
                    !videoBelow && drawVideo != null
                        ? target => drawVideo(target, null)
                        : null);
                continue;
            }
            if (rect.Width < 2 || rect.Height < 2) continue;
            switch (effect.Kind)
            {
                case RecordingRegionEffectKind.Highlight:
                    DrawHighlight(canvas, rect);
                    break;
                // Blur needs a video callback; without one it falls through to the plain
                // annotation outline.
                case RecordingRegionEffectKind.Blur when drawVideo is not null:
                    DrawBlur(canvas, drawVideo, rect);
                    break;
                default:
                    DrawAnnotation(canvas, rect);
                    break;
            }
        }
    }

    /// <summary>
    /// Example: width 1920 and X 0.25 give sourceLeft 480. With the camera centred at 960 and scale
    /// 2, zoomedLeft is 960 + (480 − 960) × 2 = 0. On a content rect 1800 wide starting at 60, that
    /// scales by 0.9375 to 60.
    /// </summary>
    private static SKRect MapEffectRect(
        RecordingRegionEffect effect,
        int width,
        int height,
        SKRect contentRect,
        RecordingZoomTransform cameraTransform)
    {
        // A normalized region maps to source pixels, which the zoom then maps
        // around the camera before they are placed in the content rect.
        double sourceLeft = effect.X * width;
        double sourceTop = effect.Y * height;
        double sourceRight = (effect.X + effect.Width) * width;
        double sourceBottom = (effect.Y + effect.Height) * height;
        // A non-finite camera scale falls back to 1, and the clamp to 1–4 matches
        // SketchPixelScale.
        double scale = double.IsFinite(cameraTransform.Scale) ? Math.Clamp(cameraTransform.Scale, 1, 4) : 1;
        double zoomedLeft = width / 2d + (sourceLeft - cameraTransform.CenterX) * scale;
        double zoomedTop = height / 2d + (sourceTop - cameraTransform.CenterY) * scale;
        double zoomedRight = width / 2d + (sourceRight - cameraTransform.CenterX) * scale;
        double zoomedBottom = height / 2d + (sourceBottom - cameraTransform.CenterY) * scale;
        float sourcePixelScaleX = contentRect.Width / width;
        float sourcePixelScaleY = contentRect.Height / height;
        return new SKRect(
            (float)(contentRect.Left + zoomedLeft * sourcePixelScaleX),
            (float)(contentRect.Top + zoomedTop * sourcePixelScaleY),
            (float)(contentRect.Left + zoomedRight * sourcePixelScaleX),
            (float)(contentRect.Top + zoomedBottom * sourcePixelScaleY));
    }

    private static void DrawAnnotation(SKCanvas canvas, SKRect rect)
    {
        using var stroke = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(0xA6, 0xA7, 0xFF, 0xF5),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = AnnotationStrokePixels,
        };
        canvas.DrawRoundRect(rect, EffectCornerRadiusPixels, EffectCornerRadiusPixels, stroke);
    }

    /// <summary>
    /// One colour is used twice: a low-alpha fill and then a higher-alpha 2-px stroke over it.
    /// </summary>
    private static void DrawHighlight(SKCanvas canvas, SKRect rect)
    {
        using var fill = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(0xFF, 0xE0, 0x5C, 0x5C),
            Style = SKPaintStyle.Fill,
        };
        using var stroke = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(0xFF, 0xE0, 0x5C, 0xCD),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2,
        };
        canvas.DrawRoundRect(rect, EffectCornerRadiusPixels, EffectCornerRadiusPixels, fill);
        canvas.DrawRoundRect(rect, EffectCornerRadiusPixels, EffectCornerRadiusPixels, stroke);
    }

    /// <summary>
    /// The whole video is redrawn through a 12-sigma blur but clipped to the region's round rect,
    /// so only the area under the region appears blurred. Restore drops the clip before the faint
    /// 1-px outline is stroked.
    /// </summary>
    private static void DrawBlur(SKCanvas canvas, Action<SKCanvas, SKPaint> drawVideo, SKRect rect)
    {
        canvas.Save();
        using (var rounded = new SKRoundRect(rect, EffectCornerRadiusPixels, EffectCornerRadiusPixels))
        {
            canvas.ClipRoundRect(rounded, antialias: true);
        }
        using SKImageFilter blur = SKImageFilter.CreateBlur(12, 12);
        using var blurredPaint = new SKPaint { IsAntialias = true, ImageFilter = blur };
        drawVideo(canvas, blurredPaint);
        canvas.Restore();
        using var outline = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(0xFF, 0xFF, 0xFF, 0x2A),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1,
        };
        canvas.DrawRoundRect(rect, EffectCornerRadiusPixels, EffectCornerRadiusPixels, outline);
    }

    /// <summary>
    /// Any preset not listed falls back to black.
    /// </summary>
    private static SKColor ResolveBackground(RecordingCanvasBackgroundPreset preset) =>
        preset switch
        {
            RecordingCanvasBackgroundPreset.Graphite => new SKColor(0x1B, 0x1D, 0x24),
            RecordingCanvasBackgroundPreset.WarmLight => new SKColor(0xF4, 0xF0, 0xE8),
            RecordingCanvasBackgroundPreset.Indigo => new SKColor(0x3B, 0x37, 0x70),
            _ => SKColors.Black,
        };

    /// <summary>One shaded map of the card's own face, with the lighting and size it was built for.</summary>
    private sealed record SurfaceLightCache(
        SceneLighting Lighting, float Width, float Height, SKImage Image);
}
