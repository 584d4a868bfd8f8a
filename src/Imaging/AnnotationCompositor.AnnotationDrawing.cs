/*
 * Composites annotations onto a premultiplied BGRA pixel buffer. DrawAnnotations loads the pixels
 * into a WIC bitmap and draws the vector objects through a Direct2D render target in document
 * order. Privacy, loupe, image-layer, spotlight and feathered objects need to change pixels
 * directly. For each of these, the current draw batch is ended, the pixels are read back, the byte
 * array is edited, and the pixels are written back before drawing resumes. DrawAnnotation wraps
 * the per-type drawing in a temporary rotation from BeginTurn. The padding helpers estimate how
 * far each object's effects reach beyond its bounds, so interactive previews can render a large
 * enough crop.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;
using SkiaSharp;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.WIC;
namespace GaldaVio.Imaging;
static partial class AnnotationCompositor
{
    /// <summary>
    /// Returns, in image units, how far an object's painted pixels can reach past its bounds. It
    /// takes a per-type base value, then adds the feather radius and any hand-drawn padding. For
    /// example, an arrow with stroke width 4 gives Max(32, 48) = 48, plus its feather radius.
    /// </summary>
    private static double GetPreviewEffectPadding(AnnotationObject annotation)
    {
        // Arms are tested top to bottom, so the guarded Blur, Pixelate and shadowed image-layer
        // arms must stay above any broader arm for the same type. A blur of strength 20 gives
        // GetInteractionBlurRadius(20) = 18, plus 2, which is 20. Pixelate strength is clamped to
        // 3..256.
        return annotation switch
        {
            PrivacyAnnotation { Mode: PrivacyMode.Blur } privacy => GetInteractionBlurRadius(privacy.Strength) + 2d,
            PrivacyAnnotation { Mode: PrivacyMode.Pixelate } privacy => Math.Clamp(privacy.Strength, 3, 256),
            ArrowAnnotation arrow => Math.Max(32d, arrow.StrokeWidth * 12d),
            RulerAnnotation ruler => Math.Max(96d, ruler.StrokeWidth * 8d),
            LineAnnotation line => Math.Max(16d, line.StrokeWidth * 6d),
            FreehandAnnotation freehand => Math.Max(16d, freehand.StrokeWidth * 6d),
            RectangleAnnotation rectangle => Math.Max(8d, rectangle.StrokeWidth * 4d),
            EllipseAnnotation ellipse => Math.Max(8d, ellipse.StrokeWidth * 4d),
            CounterAnnotation counter => Math.Max(8d, counter.StrokeWidth * 4d),
            LoupeAnnotation loupe => Math.Max(12d, Math.Max(loupe.LensRect.Normalize().Width, loupe.LensRect.Normalize().Height) * 0.16d),
            ImageLayerAnnotation { Shadow: true } image => image.ShadowBlur + Math.Max(Math.Abs(image.ShadowOffsetX), Math.Abs(image.ShadowOffsetY)) + image.BorderWidth * 4d,
            ImageLayerAnnotation image => image.BorderWidth * 4d,
            // Styled text can draw outside its hit box.
            TextAnnotation text when text.EffectPresetId is not null =>
                Math.Max(8d, text.FontSizePixels * TextEffectPresets.OverflowEm(text)),
            _ => 8d
        } + annotation.EffectiveFeatherRadius +
            (annotation.HandDrawn ? HandDrawnPadding(annotation) : 0d);
    }

    /// <summary>
    /// Expands the requested crop by the largest effect padding of the given
    /// objects, limited to the canvas bounds.
    /// </summary>
    private static ImagePixelRect GetInteractionRenderCrop(
        ImagePixelRect requestedCrop,
        ImagePixelRect canvasBounds,
        IReadOnlyList<AnnotationObject> relevantObjects)
    {
        // With nothing to pad for, the caller's crop is returned unchanged.
        if (relevantObjects.Count == 0)
        {
            return requestedCrop;
        }

        // Takes the largest padding, rounds it up and keeps it within 0..256 so the preview crop
        // never grows by more than 256 per side. For example, paddings of 20.0 and 48.4 give 49.
        var maxPadding = Math.Clamp(
            (int)Math.Ceiling(relevantObjects.Select(GetPreviewEffectPadding).DefaultIfEmpty(0d).Max()),
            0,
            256);
        if (maxPadding == 0)
        {
            return requestedCrop;
        }

        // Each edge moves outward by the padding but never past the canvas. For example, a crop
        // left of 10 with padding 49 on a canvas starting at 0 becomes 0.
        var expanded = new ImagePixelRect(
            Math.Max(canvasBounds.Left, requestedCrop.Left - maxPadding),
            Math.Max(canvasBounds.Top, requestedCrop.Top - maxPadding),
            Math.Min(canvasBounds.Right, requestedCrop.Right + maxPadding),
            Math.Min(canvasBounds.Bottom, requestedCrop.Bottom + maxPadding));
        // If clamping to the canvas leaves no area, such as when the requested crop lies outside
        // the canvas, the original crop is returned instead.
        return expanded.IsEmpty ? requestedCrop : expanded;
    }

    /// <summary>
    /// Maps a blur strength to a pixel radius. Strength is clamped to 4..96 and scaled by 0.88, so
    /// the result runs from 4 (3.52 rounded) to 84 (84.48 rounded). For example, strength 50 gives
    /// 44.
    /// </summary>
    private static int GetInteractionBlurRadius(int strength)
    {
        return Math.Clamp(
            (int)Math.Round(Math.Clamp(strength, 4, 96) * 0.88),
            2,
            96);
    }

    /// <summary>
    /// Returns the final pixel array, and callers should use that return value. The array passed in
    /// is reassigned from ReadBitmapPixelsInto after each pixel-level step, so its identity is not
    /// guaranteed. The buffer must hold width * height * 4 premultiplied BGRA bytes.
    /// </summary>
    private static byte[] DrawAnnotations(
        byte[] pixels,
        int width,
        int height,
        EditableProjectDocument document,
        int scale,
        AnnotationNativeRenderResources resources,
        RenderQuality quality,
        AnnotationDecodedImageCache? decodedImages,
        AnnotationSceneLight? annotationLight = null)
    {
        // Drop shadows paint first, beneath every object.
        if (annotationLight is { } scene)
        {
            // Shadows are blended straight into the raw bytes before they are copied into the
            // bitmap, so every later object paints over them.
            CompositeAnnotationShadows(pixels, width, height, document, scale, resources, scene);
        }

        var wicFactory = resources.WicFactory;
        var d2dFactory = resources.D2DFactory;
        var dwriteFactory = resources.DWriteFactory;
        var fontCollection = resources.FontCollection;
        // The checked context makes a negative width or height throw OverflowException during the
        // uint casts instead of wrapping to a huge size.
        using var bitmap = checked(wicFactory.CreateBitmap(
            (uint)width,
            (uint)height,
            PixelFormat.Format32bppPBGRA,
            BitmapCreateCacheOption.CacheOnLoad));
        // Seeds the bitmap with the incoming pixels. The premultiplied BGRA format matches the
        // render target created next.
        WriteBitmapPixels(bitmap, pixels, width, height);
        var renderTargetProperties = new RenderTargetProperties(Vortice.DCommon.PixelFormat.Premultiplied);
        using var renderTarget = d2dFactory.CreateWicBitmapRenderTarget(bitmap, renderTargetProperties);
        // With the DPI set to 96 * scale, one image unit covers scale output pixels. At scale 2, a
        // point 10 units right of the crop's left edge lands at pixel 20, and stroke widths double
        // as well.
        renderTarget.SetDpi(96.0f * scale, 96.0f * scale);
        renderTarget.AntialiasMode = AntialiasMode.PerPrimitive;
        renderTarget.TextAntialiasMode = TextAntialiasMode.Grayscale;
        renderTarget.BeginDraw();
        // Annotations are drawn in z-order (later objects appear in front).
        // Any object that touches the captured pixels (blur/pixelate) must flush
        // the pending D2D layer, mutate that committed prefix, and only then
        // resume drawing later objects.
        foreach (var annotation in document.Objects)
        {
            // Each pixel-level branch follows the same order: EndDraw flushes queued drawing into
            // the bitmap, the bytes are read back and edited, the result is written back, and
            // BeginDraw resumes. Skipping the flush would edit pixels that lack the earlier
            // objects. CheckError turns a failed draw into an exception.
            if (annotation is PrivacyAnnotation privacy)
            {
                renderTarget.EndDraw().CheckError();
                pixels = ReadBitmapPixelsInto(bitmap, pixels, width, height);
                // The privacy fill is resolved with the document's original image, and the effect
                // is applied over the crop area at the current scale and quality.
                ApplyPrivacy(pixels, width, height, document.CropBounds, ResolvePrivacyFill(privacy, document.Original), scale, quality);
                WriteBitmapPixels(bitmap, pixels, width, height);
                renderTarget.BeginDraw();
                if (privacy.Mode == PrivacyMode.Blur)
                {
                    // Only blur gets the frosted-glass decoration. It is drawn with Direct2D after
                    // BeginDraw, so it lands on top of the already-blurred pixels.
                    DrawFrostedGlassDecoration(renderTarget, document.CropBounds, privacy);
                }
            }
            else if (annotation is LoupeAnnotation loupe)
            {
                renderTarget.EndDraw().CheckError();
                pixels = ReadBitmapPixelsInto(bitmap, pixels, width, height);
                ApplyLoupe(pixels, width, height, document.CropBounds, loupe, scale);
                WriteBitmapPixels(bitmap, pixels, width, height);
                renderTarget.BeginDraw();
            }
            else if (annotation is ImageLayerAnnotation imageLayer)
            {
                renderTarget.EndDraw().CheckError();
                pixels = ReadBitmapPixelsInto(bitmap, pixels, width, height);
                CompositeImageLayer(pixels, width, height, document.CropBounds, imageLayer, scale, decodedImages);
                WriteBitmapPixels(bitmap, pixels, width, height);
                renderTarget.BeginDraw();
                // The image layer's decoration is drawn as vectors over the freshly composited
                // image pixels.
                DrawImageLayerDecoration(renderTarget, document.CropBounds, imageLayer);
            }
            else if (annotation is SpotlightAnnotation spotlight)
            {
                renderTarget.EndDraw().CheckError();
                pixels = ReadBitmapPixelsInto(bitmap, pixels, width, height);
                ApplySpotlight(pixels, width, height, document.CropBounds, spotlight, scale);
                WriteBitmapPixels(bitmap, pixels, width, height);
                renderTarget.BeginDraw();
            }
            else
            {
                // Render this annotation offscreen at full opacity,
                // then blur outward from its edges and composite at the object's
                // opacity. This keeps the feather local to the shape/text alpha
                // instead of smearing whatever screenshot pixels surround it.
                if (annotation.EffectiveFeatherRadius > 0)
                {
                    // The feathered underlay is blended into the raw pixels first. The sharp
                    // annotation is then drawn over it at the DrawAnnotation call below.
                    renderTarget.EndDraw().CheckError();
                    pixels = ReadBitmapPixelsInto(bitmap, pixels, width, height);
                    CompositeFeatherUnderlay(
                        pixels, width, height, document.CropBounds,
                        annotation, scale, wicFactory, d2dFactory, dwriteFactory, fontCollection);
                    WriteBitmapPixels(bitmap, pixels, width, height);
                    renderTarget.BeginDraw();
                }

                // Every object not handled by the pixel-level branches is drawn here. Feathered
                // objects are drawn here too, after their underlay.
                DrawAnnotation(renderTarget, dwriteFactory, fontCollection, document.CropBounds, annotation);
            }
        }

        // The final flush commits the drawing that followed the last pixel-level object before the
        // bytes are read out.
        renderTarget.EndDraw().CheckError();
        return ReadBitmapPixelsInto(bitmap, pixels, width, height);
    }

    /// <summary>
    /// Applies the object's rotation about its rotation center, converted to crop-local
    /// coordinates, on top of the existing transform. It returns that previous transform for the
    /// caller to restore, or null when the angle is exactly 0. A 90-degree angle becomes π/2
    /// radians.
    /// </summary>
    private static System.Numerics.Matrix3x2? BeginTurn(
        ID2D1RenderTarget renderTarget,
        ImagePixelRect crop,
        AnnotationObject annotation)
    {
        var angle = annotation.EffectiveRotationDegrees;
        if (angle == 0)
        {
            return null;
        }

        var previous = renderTarget.Transform;
        var center = annotation.RotationCenter;
        renderTarget.Transform = System.Numerics.Matrix3x2.CreateRotation(
            (float)(angle * Math.PI / 180.0),
            new System.Numerics.Vector2(
                (float)(center.X - crop.Left),
                (float)(center.Y - crop.Top))) * previous;
        return previous;
    }

    private static void DrawAnnotation(
        ID2D1RenderTarget renderTarget,
        IDWriteFactory dwriteFactory,
        IDWriteFontCollection fontCollection,
        ImagePixelRect crop,
        AnnotationObject annotation)
    {
        // The finally block restores the transform even if drawing throws. Without it, a shared
        // render target would stay rotated for every later object.
        var previous = BeginTurn(renderTarget, crop, annotation);
        try
        {
            DrawUprightAnnotation(renderTarget, dwriteFactory, fontCollection, crop, annotation);
        }
        finally
        {
            if (previous is { } matrix)
            {
                renderTarget.Transform = matrix;
            }
        }
    }

    /// <summary>
    /// Dispatches by concrete type. Hand-drawn guarded cases must stay above their plain
    /// counterparts. A hand-drawn freehand object needs at least 2 points, otherwise it falls
    /// through to DrawFreehand. Types with no case, such as privacy, loupe, image layers and
    /// spotlights, draw nothing here.
    /// </summary>
    private static void DrawUprightAnnotation(
        ID2D1RenderTarget renderTarget,
        IDWriteFactory dwriteFactory,
        IDWriteFontCollection fontCollection,
        ImagePixelRect crop,
        AnnotationObject annotation)
    {
        switch (annotation)
        {
            case RectangleAnnotation rectangle when rectangle.HandDrawn:
                DrawHandDrawnRectangle(renderTarget, crop, rectangle);
                break;
            case RectangleAnnotation rectangle:
                DrawRectangle(renderTarget, crop, rectangle);
                break;
            case EllipseAnnotation ellipse when ellipse.HandDrawn:
                DrawHandDrawnEllipse(renderTarget, crop, ellipse);
                break;
            case EllipseAnnotation ellipse:
                DrawEllipse(renderTarget, crop, ellipse);
                break;
            case LineAnnotation line:
                DrawLine(renderTarget, crop, line);
                break;
            case RulerAnnotation ruler:
                DrawRuler(renderTarget, dwriteFactory, fontCollection, crop, ruler);
                break;
            case ArrowAnnotation arrow when arrow.HandDrawn:
                DrawHandDrawnArrow(renderTarget, crop, arrow);
                break;
            case ArrowAnnotation arrow:
                DrawArrow(renderTarget, crop, arrow);
                break;
            case TextAnnotation text:
                DrawText(renderTarget, dwriteFactory, fontCollection, crop, text);
                break;
            case FreehandAnnotation { HandDrawn: true, Points.Count: >= 2 } freehand:
                DrawHandDrawnFreehand(renderTarget, crop, freehand);
                break;
            case FreehandAnnotation freehand:
                DrawFreehand(renderTarget, crop, freehand);
                break;
            case HighlightAnnotation { HandDrawn: true } highlight:
                DrawHandDrawnHighlight(renderTarget, crop, highlight);
                break;
            case HighlightAnnotation highlight:
                DrawHighlight(renderTarget, crop, highlight);
                break;
            case CounterAnnotation counter:
                DrawCounter(renderTarget, dwriteFactory, fontCollection, crop, counter);
                break;
            case CursorAnnotation cursor:
                DrawCursor(renderTarget, crop, cursor);
                break;
        }
    }

    /// <summary>
    /// Draws the cursor artwork into an offscreen bitmap and places it at the
    /// annotation bounds with the annotation's opacity.
    /// </summary>
    private static void DrawCursor(
        ID2D1RenderTarget renderTarget,
        ImagePixelRect crop,
        CursorAnnotation annotation)
    {
        // The square artwork size is the bounds width in output pixels, clamped to 8..4096. For
        // example, a width of 24 at 192 DPI (scale 2) gives 48. The height is only used when the
        // bitmap is stretched into the bounds.
        var bounds = annotation.Bounds;
        renderTarget.GetDpi(out var dpiX, out _);
        var size = (int)Math.Clamp(Math.Ceiling(bounds.Width * dpiX / 96.0), 8, 4096);
        using var source = new SKBitmap(new SKImageInfo(
            size, size, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(source))
        {
            canvas.Clear(SKColors.Transparent);
            // If no artwork exists for the shape, nothing is drawn. The using block still disposes
            // the canvas.
            if (!RecordingCursorPresentationRenderer.TryDrawCursorArtwork(
                    canvas,
                    new SKRect(0, 0, size, size),
                    ToTimelineCursorShape(annotation.Shape)))
            {
                return;
            }
        }

        // Builds a Direct2D bitmap from the Skia pixels using Skia's row stride. Both sides use
        // premultiplied BGRA, so no conversion is needed.
        using var cursor = renderTarget.CreateBitmap(
            new SizeI(size, size),
            source.GetPixels(),
            (uint)source.RowBytes,
            new BitmapProperties(new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied)));
        // The destination rectangle is crop-local in image units and is scaled by the target DPI.
        // EffectiveOpacityAlpha is mapped from 0..255 to 0..1.
        renderTarget.DrawBitmap(
            cursor,
            new Rect(
                (float)(bounds.Left - crop.Left),
                (float)(bounds.Top - crop.Top),
                (float)bounds.Width,
                (float)bounds.Height),
            annotation.EffectiveOpacityAlpha / 255f,
            BitmapInterpolationMode.Linear,
            new Rect(0, 0, size, size));
    }

    /// <summary>
    /// Cursor shapes without an explicit case fall back to the arrow shape.
    /// </summary>
    private static RecordingTimelineCursorShape ToTimelineCursorShape(
        CursorAnnotationShape shape) => shape switch
    {
        CursorAnnotationShape.Hand => RecordingTimelineCursorShape.Hand,
        CursorAnnotationShape.IBeam => RecordingTimelineCursorShape.IBeam,
        CursorAnnotationShape.Crosshair => RecordingTimelineCursorShape.Crosshair,
        CursorAnnotationShape.Move => RecordingTimelineCursorShape.Move,
        CursorAnnotationShape.Help => RecordingTimelineCursorShape.Help,
        CursorAnnotationShape.No => RecordingTimelineCursorShape.No,
        _ => RecordingTimelineCursorShape.Arrow
    };

    /// <summary>
    /// Draws the annotation alone onto a transparent bitmap the size of the output. It then blurs a
    /// region around the annotation and blends that region into the destination, so only the
    /// annotation's own alpha is softened. The blur radius is in output pixels and at least 1. For
    /// example, a feather of 2.5 at scale 2 gives 5.
    /// </summary>
    private static void CompositeFeatherUnderlay(
        byte[] destination,
        int width,
        int height,
        ImagePixelRect crop,
        AnnotationObject annotation,
        int scale,
        IWICImagingFactory wicFactory,
        ID2D1Factory1 d2dFactory,
        IDWriteFactory dwriteFactory,
        IDWriteFontCollection fontCollection)
    {
        var feather = Math.Max(1, (int)Math.Ceiling(annotation.EffectiveFeatherRadius * scale));
        using var bitmap = checked(wicFactory.CreateBitmap(
            (uint)width,
            (uint)height,
            PixelFormat.Format32bppPBGRA,
            BitmapCreateCacheOption.CacheOnLoad));
        var props = new RenderTargetProperties(Vortice.DCommon.PixelFormat.Premultiplied);
        using var target = d2dFactory.CreateWicBitmapRenderTarget(bitmap, props);
        target.SetDpi(96f * scale, 96f * scale);
        target.AntialiasMode = AntialiasMode.PerPrimitive;
        target.TextAntialiasMode = TextAntialiasMode.Grayscale;
        target.BeginDraw();
        // Clearing to fully transparent ensures the later blur spreads only the annotation's
        // coverage, not leftover bitmap contents.
        target.Clear(new Color4(0, 0, 0, 0));
        DrawAnnotation(target, dwriteFactory, fontCollection, crop, annotation);
        target.EndDraw().CheckError();
        var layer = ReadBitmapPixels(bitmap, width, height);
        // The blurred region extends twice the feather radius plus 128 image units beyond the
        // visual bounds, so a feather of 4 expands each side by 136. It is then converted to
        // output pixel coordinates for this crop and scale.
        var expansion = annotation.EffectiveFeatherRadius * 2 + 128d;
        var softenedBounds = ExpandRect(annotation.VisualBounds, expansion);
        var region = ToOutputPixelRect(softenedBounds, crop, width, height, scale);
        if (region.IsEmpty)
        {
            return;
        }
        BoxBlurRegion(layer, width, region, feather);
        // The blurred layer is blended with a constant opacity of 150, independent of the object's
        // own opacity setting.
        CompositePremultipliedLayer(destination, layer, width, region, 150);
    }

    /// <summary>
    /// Walks the region row by row. The region must lie within both buffers of the given width, and
    /// the checked offset throws rather than wrapping. Fully transparent layer pixels are skipped.
    /// All others are unpremultiplied before going to BlendPixel with the layer alpha and the
    /// opacity.
    /// </summary>
    private static void CompositePremultipliedLayer(
        byte[] destination,
        byte[] layer,
        int width,
        ImagePixelRect region,
        byte opacityAlpha)
    {
        for (var y = region.Top; y < region.Bottom; y++)
        {
            for (var x = region.Left; x < region.Right; x++)
            {
                var offset = checked((y * width + x) * 4);
                if (layer[offset + 3] == 0)
                {
                    continue;
                }
                var alpha = layer[offset + 3];
                var blue = Unpremultiply(layer[offset], alpha);
                var green = Unpremultiply(layer[offset + 1], alpha);
                var red = Unpremultiply(layer[offset + 2], alpha);
                BlendPixel(destination, offset, blue, green, red, alpha, opacityAlpha);
            }
        }
    }

    /// <summary>
    /// Recovers straight color from premultiplied color. For example, channel 64 at alpha 128 gives
    /// 127.5, which rounds to even (128). The clamp keeps channels larger than alpha at 255, and
    /// zero alpha yields 0.
    /// </summary>
    private static byte Unpremultiply(byte channel, byte alpha) =>
        alpha == 0
            ? (byte)0
            : (byte)Math.Clamp((int)Math.Round(channel * 255d / alpha), 0, 255);

    // Normalized "visual overflow" rectangle of an annotation — its own bounds
    // grown outward by `padding` on every side.
    private static AnnotationRect ExpandRect(AnnotationRect rect, double padding)
    {
        // Normalizing first makes the padding grow the rectangle outward even when it was stored
        // with negative extents. For example, (10, 10, 20, 20) padded by 5 becomes (5, 5, 30, 30).
        var normalized = rect.Normalize();
        return new AnnotationRect(
            normalized.Left - padding,
            normalized.Top - padding,
            normalized.Width + padding * 2d,
            normalized.Height + padding * 2d);
    }

    private static void DrawRectangle(
        ID2D1RenderTarget renderTarget,
        ImagePixelRect crop,
        RectangleAnnotation annotation)
    {
        var normalized = annotation.Rect.Normalize();
        // The rectangle is shifted into crop-local coordinates. The render target's DPI then
        // scales it to output pixels.
        var localRect = new Rect(
            (float)(normalized.Left - crop.Left),
            (float)(normalized.Top - crop.Top),
            (float)normalized.Width,
            (float)normalized.Height);

        // The corner radius is limited by the rectangle's size. Any radius above zero selects the
        // rounded fill and stroke calls below.
        var radius = ClampCornerRadius(
            annotation.EffectiveCornerRadius, normalized.Width, normalized.Height);
        var roundedRect = CreateRoundedRectangle(localRect, radius);

        // The fill is drawn before the stroke so the outline stays visible on top. Both use the
        // object's effective opacity.
        if (annotation.Filled)
        {
            using var fillBrush = renderTarget.CreateSolidColorBrush(
                ToColor4(annotation.FillBgra, annotation.EffectiveOpacityAlpha));
            if (radius > 0) renderTarget.FillRoundedRectangle(roundedRect, fillBrush);
            else renderTarget.FillRectangle(localRect, fillBrush);
        }

        using var strokeBrush = renderTarget.CreateSolidColorBrush(
            ToColor4(annotation.StrokeBgra, annotation.EffectiveOpacityAlpha));
        // The stroke width is kept within 0.5..128 so zero or extreme values still draw a visible,
        // bounded outline.
        var strokeWidth = (float)Math.Clamp(annotation.StrokeWidth, 0.5, 128.0);
        if (radius > 0) renderTarget.DrawRoundedRectangle(roundedRect, strokeBrush, strokeWidth);
        else renderTarget.DrawRectangle(localRect, strokeBrush, strokeWidth);
    }

    private static void DrawEllipse(
        ID2D1RenderTarget renderTarget,
        ImagePixelRect crop,
        EllipseAnnotation annotation)
    {
        var normalized = annotation.Rect.Normalize();
        // The center is the normalized rectangle's midpoint, shifted by the crop origin.
        var localCenter = new System.Numerics.Vector2(
            (float)(normalized.Left - crop.Left + normalized.Width / 2.0),
            (float)(normalized.Top - crop.Top + normalized.Height / 2.0));
        // Each radius is at least 0.5, so a zero-width or zero-height rectangle still produces a
        // small ellipse instead of a degenerate one.
        var ellipse = new Ellipse(
            localCenter,
            (float)Math.Max(0.5, normalized.Width / 2.0),
            (float)Math.Max(0.5, normalized.Height / 2.0));

        // As with rectangles, the fill goes first and the stroke is drawn over it, with the stroke
        // width clamped to 0.5..128.
        if (annotation.Filled)
        {
            using var fillBrush = renderTarget.CreateSolidColorBrush(
                ToColor4(annotation.FillBgra, annotation.EffectiveOpacityAlpha));
            renderTarget.FillEllipse(ellipse, fillBrush);
        }

        using var strokeBrush = renderTarget.CreateSolidColorBrush(
            ToColor4(annotation.StrokeBgra, annotation.EffectiveOpacityAlpha));
        renderTarget.DrawEllipse(
            ellipse,
            strokeBrush,
            (float)Math.Clamp(annotation.StrokeWidth, 0.5, 128.0));
    }

    private static void DrawLine(
        ID2D1RenderTarget renderTarget,
        ImagePixelRect crop,
        LineAnnotation annotation)
    {
        // Both endpoints are converted to crop-local coordinates. The line is drawn with the
        // default stroke style, without the round caps that CreateRoundStrokeStyle provides.
        var start = new System.Numerics.Vector2(
            (float)(annotation.Start.X - crop.Left),
            (float)(annotation.Start.Y - crop.Top));
        var end = new System.Numerics.Vector2(
            (float)(annotation.End.X - crop.Left),
            (float)(annotation.End.Y - crop.Top));

        using var brush = renderTarget.CreateSolidColorBrush(
            ToColor4(annotation.StrokeBgra, annotation.EffectiveOpacityAlpha));
        renderTarget.DrawLine(
            start,
            end,
            brush,
            (float)Math.Clamp(annotation.StrokeWidth, 0.5, 128.0));
    }

    /// <summary>
    /// Builds a solid stroke style with round caps and joins. The caller owns the returned Direct2D
    /// object and must dispose it. Because DashStyle is Solid, the empty dash array and the dash
    /// cap have no visible effect.
    /// </summary>
    private static ID2D1StrokeStyle CreateRoundStrokeStyle(ID2D1Factory factory)
    {
        var properties = new StrokeStyleProperties
        {
            StartCap = CapStyle.Round,
            EndCap = CapStyle.Round,
            DashCap = CapStyle.Round,
            LineJoin = LineJoin.Round,
            MiterLimit = 10f,
            DashStyle = DashStyle.Solid,
            DashOffset = 0f
        };
        return factory.CreateStrokeStyle(properties, Array.Empty<float>());
    }
}
