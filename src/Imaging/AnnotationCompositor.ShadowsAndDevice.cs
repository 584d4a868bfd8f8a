using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Vortice.Direct2D1;
using Vortice.DCommon;
using Vortice.Mathematics;
using Vortice.MediaFoundation;
using Vortice.WIC;
using SkiaSharp;
using GaldaVio.Core;
using InkNoise = GaldaVio.Core.SketchGeometry.InkNoise;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    static byte[] RenderAnnotationSilhouettes(
        AnnotationObject[] objects,
        ImagePixelRect crop,
        int scale,
        AnnotationNativeRenderResources resources,
        AnnotationSceneLight light,
        double k,
        ImagePixelRect region)
    {
        // The bitmap is sized to the region in device pixels. Only its alpha is read back, so the
        // colour format matters only in that it carries coverage.
        using var bitmap = resources.WicFactory.CreateBitmap((uint)region.Width, (uint)region.Height, Vortice.WIC.PixelFormat.Format32bppPBGRA, BitmapCreateCacheOption.CacheOnLoad);
        using var target = resources.D2DFactory.CreateWicBitmapRenderTarget(bitmap, new RenderTargetProperties(Vortice.DCommon.PixelFormat.Premultiplied));
        // With the DPI at 96 × scale, one DIP covers `scale` pixels. Annotations can then be drawn
        // in 1x crop coordinates and still fill the scaled bitmap.
        target.SetDpi(96f * scale, 96f * scale);
        target.AntialiasMode = AntialiasMode.PerPrimitive;
        target.TextAntialiasMode = TextAntialiasMode.Grayscale;
        target.BeginDraw();
        // Start fully transparent, because untouched pixels must read back as zero coverage.
        target.Clear(new Color4(0, 0, 0, 0));
        // The light's ground point is moved into crop-relative coordinates, the same space the
        // annotations are drawn in.
        var ground = new Vector2((float)(light.GroundX - crop.Left), (float)(light.GroundY - crop.Top));
        // The silhouettes are first scaled by k about the ground point, which stretches or shrinks
        // the shadow toward the floor. Then they are shifted so the region's top-left lands at the
        // origin. The region is in pixels, so it is divided by scale to get DIPs. For example,
        // region.Left 300 at scale 2 gives a shift of -150.
        target.Transform = Matrix3x2.CreateScale((float)k, (float)k, ground) * Matrix3x2.CreateTranslation((float)-region.Left / scale, (float)-region.Top / scale);
        // Opaque black ink, since only the alpha channel survives into the mask.
        using var ink = target.CreateSolidColorBrush(new Color4(0, 0, 0, 1));
        foreach (var item in objects)
            if (item is ImageLayerAnnotation image)
            {
                var r = image.Rect.Normalize();
                // BeginTurn may rotate the transform for a turned image. When it does, it returns
                // the transform to restore afterwards.
                var turned = BeginTurn(target, crop, image);
                // An image layer casts its shadow as a solid rectangle of its bounds, not from its
                // pixel content.
                target.FillRectangle(new Vortice.Mathematics.Rect((float)(r.Left - crop.Left), (float)(r.Top - crop.Top), (float)r.Width, (float)r.Height), ink);
                if (turned.HasValue) target.Transform = turned.GetValueOrDefault();
            }
            else
                DrawAnnotation(target, resources.DWriteFactory, resources.FontCollection, crop, item);
        target.EndDraw().CheckError();
        var bgra = ReadBitmapPixels(bitmap, region.Width, region.Height);
        var alpha = new byte[region.Width * region.Height];
        // Keep byte 3 of each BGRA pixel. In the premultiplied target this is the silhouette
        // coverage, 0 to 255.
        for (var i = 0; i < alpha.Length; i++) alpha[i] = bgra[i * 4 + 3];
        return alpha;
    }

    // Three passes of a centered box blur approximate the Gaussian the light model names.
    static void BlurAlpha(byte[] alpha, int width, int height, double sigma)
    {
        // This is the box width that lets three box passes match a Gaussian of this sigma:
        // sqrt(12σ²/3 + 1). For σ = 6 that is sqrt(145), about 12.0, so the radius is 6. For σ = 3 it is
        // about 6.1, so the radius is 3.
        var ideal = Math.Sqrt(4 * sigma * sigma + 1);
        var radius = Math.Max(0, (int)Math.Round((ideal - 1) / 2));
        // A radius of 0 would be a one-pixel window, so the mask is left as is.
        if (radius == 0) return;
        var scratch = new byte[alpha.Length];
        for (var pass = 0; pass < 3; pass++)
        {
            // Rows go into scratch and columns go back into alpha. After every pass the result
            // therefore sits in the caller's array again.
            BoxBlurRows(alpha, scratch, width, height, radius);
            BoxBlurColumns(scratch, alpha, width, height, radius);
        }
    }

    /// <summary>One moving-average pass along each row; the samples clamp at the mask edges.</summary>
    static void BoxBlurRows(byte[] source, byte[] destination, int width, int height, int radius)
    {
        var average = new BoxAverage(radius * 2 + 1);
        Parallel.For(0, height, line =>
        {
            var src = source.AsSpan(line * width, width);
            var dst = destination.AsSpan(line * width, width);
            var sum = 0;
            // Seed the window for x = 0. Indices before the start clamp to the first sample, so
            // the edge value is repeated.
            for (var x = -radius; x <= radius; x++) sum += src[Math.Clamp(x, 0, width - 1)];
            for (var x = 0; x < dst.Length; x++)
            {
                dst[x] = average.Of(sum);
                // Slide the window one step: add the sample entering on the right and drop the one
                // leaving on the left, both clamped to the row. The sum stays between 0 and (2r +
                // 1) × 255.
                sum += src[Math.Min(width - 1, x + radius + 1)] - src[Math.Max(0, x - radius)];
            }
        });
    }

    /// <summary>The column pass walks down each column saturating at the top and bottom
    /// edges. Laying that sum out row by row strides a whole image width per step, so a stripe of
    /// columns keeps a sum per column instead while one row is read in full before stepping on.</summary>
    static void BoxBlurColumns(byte[] source, byte[] destination, int width, int height, int radius)
    {
        var average = new BoxAverage(radius * 2 + 1);
        // One parallel task per band of columns, rounding up so a narrower last band is included.
        Parallel.For(0, (width + BlurColumnBand - 1) / BlurColumnBand, band =>
        {
            var left = band * BlurColumnBand;
            // The last band can be narrower than BlurColumnBand. Only `columns` entries of the
            // sums are used.
            var columns = Math.Min(BlurColumnBand, width - left);
            Span<int> sums = stackalloc int[BlurColumnBand];
            // stackalloc contents are not guaranteed to be zero, so the sums are cleared before
            // seeding.
            sums.Clear();
            for (var y = -radius; y <= radius; y++)
            {
                // Rows above the top clamp to row 0, the same edge repeat as in the row pass.
                var row = Math.Clamp(y, 0, height - 1) * width + left;
                for (var column = 0; column < columns; column++) sums[column] += source[row + column];
            }
            for (var y = 0; y < height; y++)
            {
                var inBase = y * width + left;
                var inRow = Math.Min(height - 1, y + radius + 1) * width + left;
                var outRow = Math.Max(0, y - radius) * width + left;
                for (var column = 0; column < columns; column++)
                {
                    // Write the average for row y before the window slides to y + 1.
                    destination[inBase + column] = average.Of(sums[column]);
                    sums[column] += source[inRow + column] - source[outRow + column];
                }
            }
        });
    }

    static void CompositeAnnotationShadowLayer(byte[] pixels, int width, ImagePixelRect region, byte[] alpha, double opacity, SceneLighting lighting)
    {
        var multiply = lighting.Tint == SceneShadowTint.Blackest;
        // Only a Custom tint uses the stored colour. Every other tint shadows in opaque black.
        var tint = lighting.Tint == SceneShadowTint.Custom ? lighting.TintBgra : 0xFF000000u;
        // Dividing by 255 lets alpha × strength give coverage from 0 to opacity directly. The
        // multiply mode is held to 70% of that.
        var strength = (float)(opacity * (multiply ? 0.7 : 1) / 255);
        Parallel.For(0, region.Height, y => CompositeAnnotationShadowRow(pixels, width, region, alpha, y, strength, multiply, tint));
    }

    static void CompositeAnnotationShadowRow(byte[] pixels, int width, ImagePixelRect region, byte[] alpha, int y, float strength, bool multiply, uint tint)
    {
        // The tint packs B in the low byte, then G, then R.
        var tintB = (byte)tint;
        var tintG = (byte)(tint >> 8);
        var tintR = (byte)(tint >> 16);
        for (var x = 0; x < region.Width; x++)
        {
            var covered = alpha[y * region.Width + x] * strength;
            // Coverage under 1/510 rounds to an 8-bit alpha of 0, so the pixel is skipped.
            if (covered < 1f / 510f) continue;
            var index = ((region.Top + y) * width + region.Left + x) * 4;
            // Multiply darkening is applied only over fully opaque pixels. Translucent pixels fall
            // back to an alpha blend with the tint.
            if (multiply && pixels[index + 3] == 255)
            {
                var keep = 1 - covered;
                pixels[index] = (byte)(pixels[index] * keep + 0.5f);
                pixels[index + 1] = (byte)(pixels[index + 1] * keep + 0.5f);
                pixels[index + 2] = (byte)(pixels[index + 2] * keep + 0.5f);
            }
            else BlendPixel(pixels, index, tintB, tintG, tintR, (byte)Math.Clamp((int)(covered * 255 + 0.5f), 0, 255), 255);
        }
    }

    internal static RenderedFrame RenderDevice(
        EditableProjectDocument document,
        ExportRecipe requestedRecipe,
        Func<AcquiredFrame, ExportRecipe, RenderedFrame> renderBase,
        AnnotationNativeRenderResources resources,
        AnnotationDecodedImageCache decodedImages,
        bool growOutput)
    {
        document = document.Normalize();
        // The picture is always rendered with a flat tilt preview. Tilt belongs to the device
        // scene, not to the shot.
        var recipe = requestedRecipe.Normalize() with { FlatTilt3DPreview = true };
        var picture = RenderDevicePicture(document, recipe, renderBase, resources, decodedImages);
        (int, int)? fitted = null;
        if (growOutput)
        {
            if (GrownDeviceSize(document, recipe, picture) is { } grown)
            {
                var (fitWidth, fitHeight, shown) = grown;
                fitted = (fitWidth, fitHeight);
                // A model sized to a 1x frame leaves its own screen starved once the card grows well past it;
                // re-render the picture at 2x so the glass keeps its detail.
                if (recipe.Scale == ExportScale.OneX && shown > picture.Width * 1.4)
                    picture = RenderDevicePicture(document, recipe with { Scale = ExportScale.TwoX }, renderBase, resources, decodedImages);
            }
        }
        // fitted is null unless a grown size was computed. In that case ComposeDevice works out
        // the size itself.
        return ComposeDevice(document, recipe, picture, resources, decodedImages, growOutput, outputSize: fitted);
    }

    /// <summary>The card's final pixel size only (no drawing) for a device export; null when no device applies.</summary>
    static (int Width, int Height, double ShownPictureWidth)? GrownDeviceSize(EditableProjectDocument document, ExportRecipe recipe, RenderedFrame picture)
    {
        var style = document.CanvasStyle ?? CanvasVisualStyle.Default;
        var settings = style.Device;
        // Empty pictures return null before the aspect division.
        if (picture.Width <= 0 || picture.Height <= 0 || DeviceSceneRenderer.Resolve(settings, (double)picture.Width / picture.Height) is not { } resolved) return null;
        var (model, angle) = resolved;
        var (cardWidth, cardHeight) = OrientedCardSize(GetExpandedCanvasCrop(document.CropBounds, style), style, recipe.ScaleFactor);
        var frame = GetCanvasPresentationLayout(cardWidth, cardHeight, style, recipe.ScaleFactor);
        var (width, height) = DeviceSceneRenderer.GrownSize(model, angle, settings, frame.OutputWidth, frame.OutputHeight, picture.Width, picture.Height);
        return (width, height, DeviceSceneRenderer.ShownPictureWidth(model, angle, settings, width, height, (double)picture.Width / picture.Height));
    }

    /// <summary>The picture's own presentation inside a device: device, tilt and lighting switched off.</summary>
    internal static CanvasVisualStyle DevicePictureStyle(CanvasVisualStyle style)
    {
        var model = DeviceCatalog.Resolve(style.Device.DeviceId);
        // Drawn models clear every padding and shape setting, as well as the device, tilt and
        // lighting.
        if (model is not null && model.Drawn)
            // Drawn models keep no picture padding: the screen image is the picture.
            return style with { Device = DeviceFrameSettings.Off, Tilt3D = Tilt3DSettings.Off, Lighting = SceneLighting.Off, AspectRatio = 0, InsetPixels = 0, CornerRadius = 0, FeatherRadius = 0, Shadow = false };
        // Other models take the device's screen aspect unless the picture fills the screen.
        return style with { Device = DeviceFrameSettings.Off, Tilt3D = Tilt3DSettings.Off, Lighting = SceneLighting.Off,
            AspectRatio = !style.Device.FillScreen && model is not null ? model.ScreenAspect : style.AspectRatio };
    }

    /// <summary>Where the source lands on a device card's glass: size and top-left offset of the picture.</summary>
    internal static (int Width, int Height, int Left, int Top) DeviceScreenLayout(int cardWidth, int cardHeight, CanvasVisualStyle style, int scale)
    {
        // Clamp to at least 1 so a zero-sized card still produces a layout.
        var layout = GetCanvasPresentationLayout(Math.Max(1, cardWidth), Math.Max(1, cardHeight), DevicePictureStyle(style), scale);
        return (layout.OutputWidth, layout.OutputHeight, layout.ContentLeft, layout.ContentTop);
    }

    /// <summary>Annotations placed in the device scene are not screen content.</summary>
    internal static AnnotationObject[] DeviceScreenObjects(IReadOnlyList<AnnotationObject> objects)
        => objects.Where(item => !IsDeviceSceneObject(item)).ToArray();

    /// <summary>
    /// Both flags are required. An OnScene object that is not a padding annotation stays screen
    /// content.
    /// </summary>
    internal static bool IsDeviceSceneObject(AnnotationObject item) => item.OnScene && IsPresentationPaddingAnnotation(item);

    /// <summary>A scene object placed behind the device.</summary>
    internal static bool IsDeviceBackObject(AnnotationObject item) => item.BehindDevice && IsDeviceSceneObject(item);

    /// <summary>
    /// The shot alone, ready for a device frame to wrap: the picture takes the device picture style and leaves
    /// the device-scene objects for the card.
    /// </summary>
    internal static RenderedFrame RenderDevicePicture(EditableProjectDocument document, ExportRecipe recipe, Func<AcquiredFrame, ExportRecipe, RenderedFrame> renderBase, AnnotationNativeRenderResources resources, AnnotationDecodedImageCache decodedImages)
    {
        var style = document.CanvasStyle ?? CanvasVisualStyle.Default;
        return Render(document with { CanvasStyle = DevicePictureStyle(style), Objects = DeviceScreenObjects(document.Objects) }, recipe with { FlatTilt3DPreview = true }, renderBase, resources, decodedImages);
    }

    /// <summary>
    /// Places the picture in a device frame card and draws the device-scene annotations in front of it.
    /// cache/outputSize (interactive callers): reuse the rendered device scene across unchanged renders,
    /// and use a card size that was already computed.
    /// </summary>
    internal static RenderedFrame? ComposeDevice(EditableProjectDocument document, ExportRecipe recipe, RenderedFrame picture, AnnotationNativeRenderResources resources, AnnotationDecodedImageCache decodedImages, bool growOutput, DeviceFrameCache? cache = null, (int Width, int Height)? outputSize = null)
    {
        var style = document.CanvasStyle ?? CanvasVisualStyle.Default;
        var settings = style.Device;
        if (DeviceSceneRenderer.Resolve(settings, PictureAspect(picture)) is not { } resolved)
            return null;
        var (model, angle) = resolved;
        var scale = recipe.ScaleFactor;
        var workingCrop = GetExpandedCanvasCrop(document.CropBounds, style);
        var (cardWidth, cardHeight) = OrientedCardSize(workingCrop, style, scale);
        var frame = GetCanvasPresentationLayout(cardWidth, cardHeight, style, scale);
        // A given output size is used as is; otherwise growOutput grows the card until its glass shows the
        // picture's full pixels.
        var (width, height) = outputSize ?? (growOutput
            ? DeviceSceneRenderer.GrownSize(model, angle, settings, frame.OutputWidth, frame.OutputHeight, picture.Width, picture.Height)
            : (frame.OutputWidth, frame.OutputHeight));
        // The ratio of the final card width to the ungrown layout width. Scene objects and the
        // corner radius are scaled by it. The Max guards against a zero layout width.
        var grow = (double)width / Math.Max(1, frame.OutputWidth);
        // Scene objects behind the device are part of the rendered device scene.
        var behind = document.Objects.Where(IsDeviceBackObject).ToArray();
        var backKey = new ObjectsKey(behind);
        var frameKey = new DeviceFrameKey(picture, style, width, height, backKey);
        byte[] background;
        // Interactive backdrop readback: reuse the identical scene instead of talking to the GPU every frame.
        if (cache is not null && cache.Pixels is { } cached && Equals(cache.Key, frameKey))
            background = cached.ToArray();
        else if (DeviceSceneRenderer.Render(RenderBackPasses, width, height, new BgraFrame(picture.BgraPixels, picture.Width, picture.Height), settings, cache?.Layers,
            cache is null ? null : new DeviceLayersKey(style, width, height, backKey), style.Lighting) is not { } renderedBackground)
            return null;
        else
        {
            // The cache keeps its own copy for the same reason.
            if (cache is not null) { cache.Key = frameKey; cache.Pixels = renderedBackground.ToArray(); }
            background = renderedBackground;
        }
        CompositeDeviceSceneObjects(background, width, height, document.Objects.Where(item => IsDeviceSceneObject(item) && !item.BehindDevice).ToArray(), workingCrop, style, scale, grow, frame, resources);
        // Corners are rounded after scene objects are drawn, so objects reaching into a corner are
        // cut off too.
        RoundFrameCorners(background, width, height, settings.FrameCorners * scale * grow);
        return new RenderedFrame(background, width, height, picture.RenderGraph, recipe, picture.ColorSpace, picture.TransformLabel + $";device:{model.Id}/{angle.Id}/{model.Colour(settings.ColourId).Id}");
    }

    static double PictureAspect(RenderedFrame picture) => picture.Width <= 0 || picture.Height <= 0 ? 0 : (double)picture.Width / picture.Height;

    /// <summary>Fades the card's corners outside the given radius to transparent, antialiasing the rim.</summary>
    static void RoundFrameCorners(byte[] pixels, int width, int height, double radius)
    {
        // The radius is capped at half the shorter side, so opposite corners never overlap.
        radius = Math.Min(radius, Math.Min(width, height) / 2d);
        // Under half a pixel, no pixel centre lies outside the curve.
        if (radius < 0.5) return;
        var outside = (int)Math.Ceiling(radius);
        for (var y = 0; y < outside; y++)
            for (var x = 0; x < outside; x++)
            {
                var dx = radius - (x + 0.5);
                var dy = radius - (y + 0.5);
                if (dx <= 0 || dy <= 0) continue; // inside the straight part of the card rect: nothing to clear
                // Coverage runs from the rim of the circle centred one radius in from the corner.
                // For radius 10, the pixel at (0, 0) is 13.4 from the centre, so cover = clamp(10
                // − 13.4 + 0.5) = 0 and the pixel is cleared.
                var cover = Math.Clamp(radius - Math.Sqrt(dx * dx + dy * dy) + 0.5, 0, 1);
                // Colour keeps its full opacity once the pixel survives the corner; cover<1 only fades the outermost rim.
                void Scale(int px, int py) { var o = (py * width + px) * 4 + 3; pixels[o] = (byte)(pixels[o] * cover + 0.5); }
                // Only alpha is scaled. Pixels fully inside the curve are left untouched.
                if (cover >= 1) continue;
                Scale(x, y);
                Scale(width - 1 - x, y);
                Scale(x, height - 1 - y);
                Scale(width - 1 - x, height - 1 - y);
            }
    }

    /// <summary>Paints a gradient or solid backdrop.</summary>
    internal static void PaintDeviceBackdrop(SKCanvas canvas, int width, int height, DeviceBackdrop backdrop, uint custom = 0)
    {
        // A URL backdrop uses the custom colour for both stops. Its kind matches neither gradient,
        // so it paints solid.
        var from = new SkiaSharp.SKColor(backdrop.Kind == DeviceBackdropKind.FromUrl ? custom : backdrop.From);
        var to = new SkiaSharp.SKColor(backdrop.Kind == DeviceBackdropKind.FromUrl ? custom : backdrop.To);
        using var paint = new SKPaint { IsDither = true, Shader = backdrop.Kind switch
        {
            DeviceBackdropKind.Linear => SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(width, height), new[] { from, to }, SKShaderTileMode.Clamp),
            DeviceBackdropKind.Radial => SKShader.CreateRadialGradient(new SKPoint(width / 2f, height * 0.42f), (float)Math.Sqrt(width * (double)width + height * (double)height) * 0.6f, new[] { from, to }, SKShaderTileMode.Clamp),
            _ => SKShader.CreateColor(from),
        } };
        canvas.DrawRect(SKRect.Create(width, height), paint);
    }

    static void CompositeDeviceSceneObjects(
        byte[] destination,
        int width,
        int height,
        AnnotationObject[] scene,
        ImagePixelRect workingCrop,
        CanvasVisualStyle style,
        int scale,
        double grow,
        CanvasPresentationLayout layout,
        AnnotationNativeRenderResources resources)
    {
        if (scene.Length == 0) return;
        var dip = (float)(scale * grow);
        // checked makes an oversized card throw instead of wrapping to a short buffer. The array
        // is all zeros here, so the bitmap starts transparent.
        var backup = new byte[checked(width * height * 4)];
        using var bitmap = resources.WicFactory.CreateBitmap((uint)width, (uint)height, Vortice.WIC.PixelFormat.Format32bppPBGRA, BitmapCreateCacheOption.CacheOnLoad);
        WriteBitmapPixels(bitmap, backup, width, height);
        using var target = resources.D2DFactory.CreateWicBitmapRenderTarget(bitmap, new RenderTargetProperties(Vortice.DCommon.PixelFormat.Premultiplied));
        target.SetDpi(96f * dip, 96f * dip);
        target.AntialiasMode = AntialiasMode.PerPrimitive;
        target.TextAntialiasMode = TextAntialiasMode.Grayscale;
        var matrix = CreatePresentationAnnotationTransform(workingCrop, style, scale, layout);
        target.BeginDraw();
        target.Transform = matrix;
        foreach (var item in scene)
        {
            // Feathered objects composite their underlay while drawing is paused.
            if (item.EffectiveFeatherRadius > 0)
            {
                // Drawing must be ended so the bitmap holds everything drawn so far before it is
                // read back.
                target.EndDraw().CheckError();
                backup = ReadBitmapPixelsInto(bitmap, backup, width, height);
                // The feather underlay takes a whole-pixel scale of at least 1.
                CompositePresentationFeatherUnderlay(backup, width, height, workingCrop, item, Math.Max(1, (int)Math.Round((double)dip)), matrix, resources.WicFactory, resources.D2DFactory, resources.DWriteFactory, resources.FontCollection);
                WriteBitmapPixels(bitmap, backup, width, height);
                target.BeginDraw();
                // The transform is set again after drawing resumes, so the following objects use
                // the same placement.
                target.Transform = matrix;
            }
            DrawAnnotation(target, resources.DWriteFactory, resources.FontCollection, workingCrop, item);
        }
        target.EndDraw().CheckError();
        backup = ReadBitmapPixelsInto(bitmap, backup, width, height);
        // The layer is premultiplied. Colour is unpremultiplied before blending, and fully
        // transparent pixels are skipped because they have no colour to recover.
        for (var index = 0; index < backup.Length; index += 4)
        {
            var alpha = backup[index + 3];
            if (alpha == 0) continue;
            BlendPixel(destination, index, Unpremultiply(backup[index], alpha), Unpremultiply(backup[index + 1], alpha), Unpremultiply(backup[index + 2], alpha), alpha, 255);
        }
    }

    static double HandDrawnPadding(AnnotationObject annotation)
    { var b = annotation.Bounds; return Math.Max(24, Math.Max(b.Width, b.Height) * 0.06); }

    /// <summary>
    /// A sketchy near-miss rectangle: each side is its own bowed, jittered line whose ends overshoot the
    /// corners. Rounded corners draw one sketched loop instead. The fill is a wobbled polygon sharing the
    /// stroke's noise.
    /// </summary>
    static void DrawHandDrawnRectangle(ID2D1RenderTarget renderTarget, ImagePixelRect crop, RectangleAnnotation annotation)
    {
        var normalized = annotation.Rect.Normalize();
        var rect = new RectangleF(
            (float)(normalized.Left - crop.Left),
            (float)(normalized.Top - crop.Top),
            (float)normalized.Width,
            (float)normalized.Height);
        var width = HandStrokeWidth(annotation.StrokeWidth);
        // The noise is keyed by the annotation's Id, so every draw of the same rectangle can use
        // the same wobble.
        var noise = new InkNoise(annotation.Id);
        var jitter = WobbleAmplitude(rect.Width, rect.Height, width);
        // The rounded perimeter replaces the 4 separate sides with one loop; the near-miss sides only apply
        // to the square rectangle.
        var cornerRadius = (float)ClampCornerRadius(annotation.EffectiveCornerRadius, normalized.Width, normalized.Height);
        // At half a pixel or less the rounding would not show, so the near-miss sides are drawn
        // instead.
        if (cornerRadius > 0.5f)
        {
            var roundedPerimeter = RoundedRectanglePerimeter(rect, cornerRadius);
            if (annotation.Filled)
            {
                using var fillBrush = renderTarget.CreateSolidColorBrush(ToColor4(annotation.FillBgra, annotation.EffectiveOpacityAlpha));
                FillPolygon(renderTarget, fillBrush, WobbledLoop(roundedPerimeter, noise, jitter * 0.5f));
            }
            var loop = SketchLoop(roundedPerimeter, noise, jitter, width);
            WithInk(renderTarget, annotation.StrokeBgra, annotation.EffectiveOpacityAlpha, ink =>
                DrawInk(renderTarget, ink, loop, width, noise, 1.5f, 3f));
            return;
        }
        var corners = new[]
        {
            new Vector2(rect.Left, rect.Top),
            new Vector2(rect.Right, rect.Top),
            new Vector2(rect.Right, rect.Bottom),
            new Vector2(rect.Left, rect.Bottom),
        };
        if (annotation.Filled)
            using (var fillBrush = renderTarget.CreateSolidColorBrush(ToColor4(annotation.FillBgra, annotation.EffectiveOpacityAlpha)))
                FillPolygon(renderTarget, fillBrush, WobbledLoop(RoundedRectanglePerimeter(rect, 0), noise, jitter * 0.5f));
        var sides = new List<Vector2[]>(4);
        // Top, right, bottom, left. Side i runs between corner i and the next corner.
        for (var side = 0; side < 4; side++)
        {
            // Each corner is used by two sides but jittered under different keys (side*2 and
            // side*2+1). Neighbouring sides therefore miss each other at the shared corner.
            var rawP1 = corners[side]
                + noise.Jitter(side * 2, jitter * 0.4f);
            var rawP2 = corners[(side + 1) % 4]
                + noise.Jitter(side * 2 + 1, jitter * 0.4f);
            var current = Vector2.Distance(rawP1, rawP2);
            // Sides under one pixel are dropped. This also keeps the division below away from
            // zero.
            if (current < 1) continue;
            var direction = (rawP2 - rawP1) / current;
            // Extend each end past its corner so neighbouring sides overshoot one another.
            var separation = Math.Clamp(current * 0.02f, 1f, 7f) + width * 0.35f;
            // The start overshoots less than the end (0.15..0.4 against 0.45..0.9 of the
            // separation when Unit is 0..1), so the two ends of each side differ.
            rawP1 -= direction * separation * (0.15f + 0.25f * noise.Unit(side + 11));
            rawP2 += direction * separation * (0.45f + 0.45f * noise.Unit(side + 17));
            sides.Add(BowedLine(rawP1, rawP2, noise, side, jitter));
        }
        WithInk(renderTarget, annotation.StrokeBgra, annotation.EffectiveOpacityAlpha, ink =>
        {
            foreach (var side in sides) DrawInk(renderTarget, ink, side, width, noise, 1f, 1.6f);
        });
    }
}
