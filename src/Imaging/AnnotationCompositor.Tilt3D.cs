/*
 * Renders interactive preview regions and the tilted 3D presentation of annotations.
 * PreviewRegionRenderer normalizes a document and draws the base pixels and only the annotations
 * relevant to a clipped region. It then trims to the requested crop, rounds the corners, shades
 * the region and can apply a canvas mask. For 3D, raised objects are ordered by depth and grouped,
 * and each group becomes a sprite. A sprite is drawn into its own buffer, rotated or flipped like
 * the canvas, placed on the plate, clipped to the output and trimmed to its visible alpha. Plates
 * carry a 2-pixel transparent border, so sprite and content rectangles are offset by 2 to match.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;

using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    /// <summary>
    /// Entries are tied to the lifetime of their key object, so the cache does not keep keys alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, PasteFillInfo> PasteFillCache = new();
    private static readonly object s_textEditSync = new();

    internal sealed partial class PreviewRegionRenderer : IDisposable
    {
        /// <summary>
        /// Created once per renderer and handed to every DrawAnnotations call, so repeated previews
        /// reuse the same native resources.
        /// </summary>
        private readonly AnnotationNativeRenderResources _resources = new();
        /// <summary>
        /// May be null; it is passed through unchanged to annotation drawing.
        /// </summary>
        private readonly AnnotationDecodedImageCache? _decodedImages;
        /// <summary>
        /// Checked at the start of each public render method, which throws ObjectDisposedException
        /// once it is set.
        /// </summary>
        private bool _disposed;

        public PreviewRegionRenderer(AnnotationDecodedImageCache? decodedImages = null)
        {
            _decodedImages = decodedImages;
        }

        /// <summary>
        /// Returns BGRA pixels for the part of the expanded canvas that lies inside requestedCrop,
        /// along with the crop actually used. Throws when that intersection is empty.
        /// </summary>
        public RenderedPreviewRegion Render(
            EditableProjectDocument document,
            ImagePixelRect requestedCrop,
            bool presentCanvas = false)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentNullException.ThrowIfNull(document);

            var normalized = document.Normalize();
            var logicalCrop = GetExpandedCanvasCrop(normalized.CropBounds, normalized.CanvasStyle ?? CanvasVisualStyle.Default);
            // The requested region is clipped to the expanded canvas, so a preview can reach into
            // canvas padding but never beyond it.
            var crop = Intersect(requestedCrop, logicalCrop);
            if (crop.IsEmpty)
            {
                throw new InvalidDataException("The annotation preview region is empty.");
            }

            // Only annotations that touch the crop are drawn. An empty object list skips the
            // filter and the annotation pass entirely.
            var relevant = normalized.Objects.Count == 0
                ? Array.Empty<AnnotationObject>()
                : normalized.Objects.Where(annotation => IsRelevantToPreviewCrop(annotation, crop)).ToArray();
            // renderCrop may differ from crop; when it does, the trim below cuts the result back
            // to crop.
            var renderCrop = GetInteractionRenderCrop(crop, logicalCrop, relevant);
            var rendered = CropPixelsAllowOutside(
                normalized.Original.BgraPixels.Span,
                normalized.Original.Width,
                normalized.Original.Height,
                renderCrop,
                normalized.CanvasStyle,
                normalized.Original,
                logicalCrop);
            if (relevant.Length > 0)
            {
                // The canvas style is reset to default for drawing. The light is still built from
                // the full normalized style, limited to the relevant objects.
                var renderDocument = normalized with
                {
                    CropBounds = renderCrop,
                    Objects = relevant,
                    CanvasStyle = CanvasVisualStyle.Default
                };
                rendered = DrawAnnotations(
                    rendered,
                    renderCrop.Width,
                    renderCrop.Height,
                    renderDocument,
                    1,
                    _resources,
                    RenderQuality.InteractionPreview,
                    _decodedImages,
                    annotationLight: CreateAnnotationLight(normalized with { Objects = relevant }));
            }
            // Trims the larger render back to crop. For example, renderCrop left 90 and crop left
            // 100 start the copy at column 10.
            if (renderCrop != crop)
            {
                rendered = CropPixels(
                    rendered,
                    renderCrop.Width,
                    crop.Left - renderCrop.Left,
                    crop.Top - renderCrop.Top,
                    crop.Width,
                    crop.Height);
            }
            // Runs after the trim, so the rendered buffer and crop share the same coordinate space
            // here.
            RoundPasteCanvasCorners(
                rendered,
                crop,
                logicalCrop,
                normalized.Original.BgraPixels.Span,
                normalized.Original.Width,
                normalized.Original.Height,
                normalized.CanvasStyle,
                normalized.Original,
                1);
            // Shading always runs; the canvas mask is applied only when presentCanvas is set.
            ShadePreviewRegion(rendered, crop, logicalCrop, normalized.CanvasStyle ?? CanvasVisualStyle.Default);
            if (presentCanvas)
            {
                ApplyPreviewCanvasMask(
                    rendered,
                    crop,
                    logicalCrop,
                    normalized.CanvasStyle ?? CanvasVisualStyle.Default);
            }

            return new RenderedPreviewRegion(rendered, crop);
        }

        /// <summary>
        /// Draws a single annotation onto a transparent buffer the size of the clipped crop, with
        /// no base image, so it can be layered over an existing preview.
        /// </summary>
        public RenderedPreviewRegion RenderOverlay(
            EditableProjectDocument document,
            AnnotationObject annotation,
            ImagePixelRect requestedCrop)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(annotation);

            var normalized = document.Normalize();
            var logicalCrop = GetExpandedCanvasCrop(normalized.CropBounds, normalized.CanvasStyle ?? CanvasVisualStyle.Default);
            var crop = Intersect(requestedCrop, logicalCrop);
            if (crop.IsEmpty)
            {
                throw new InvalidDataException("The annotation overlay preview region is empty.");
            }

            // The checked multiply throws OverflowException instead of allocating a wrapped size
            // for very large crops.
            var rendered = new byte[checked(crop.Width * crop.Height * 4)];
            var overlayDocument = normalized with
            {
                CropBounds = crop,
                Objects = [annotation],
                CanvasStyle = CanvasVisualStyle.Default
            };
            rendered = DrawAnnotations(
                rendered,
                crop.Width,
                crop.Height,
                overlayDocument,
                1,
                _resources,
                RenderQuality.InteractionPreview,
                _decodedImages,
                annotationLight: CreateAnnotationLight(normalized with { Objects = [annotation] }));
            return new RenderedPreviewRegion(rendered, crop);
        }
    }

    /// <summary>
    /// Renders one item as a standalone flat-preview sprite, using a stripped canvas style whose
    /// inset is wide enough for any depth-0 annotation that overflows the crop.
    /// </summary>
    internal static Tilt3DSprite RenderTilt3DGestureSprite(
        EditableProjectDocument layoutDocument,
        ExportRecipe requestedRecipe,
        AnnotationObject item,
        AnnotationNativeRenderResources resources,
        AnnotationDecodedImageCache? decodedImages)
    {
        var normalized = layoutDocument.Normalize();
        var requestedStyle = normalized.CanvasStyle ?? CanvasVisualStyle.Default;
        var recipe = requestedRecipe.Normalize() with { FlatTilt3DPreview = true };
        var crop = GetExpandedCanvasCrop(normalized.CropBounds, requestedStyle);
        // Tilt, shadow, lighting and backgrounds are removed, and the inset is raised to the
        // overflow so the layout leaves room for content past the paper edge.
        var overflow = Math.Max(requestedStyle.InsetPixels, GetTilt3DOverflowInset(normalized.Objects, crop)); var style = requestedStyle with { Tilt3D = Tilt3DSettings.Off, Shadow = false, CardLightingSuppressed = true, BackgroundBgra = null, BackgroundImagePng = [], BackgroundImageAssetEntryName = null, InsetPixels = overflow };
        var scale = recipe.ScaleFactor;
        // Quarter turns 1 and 3 swap the axes. A 800x600 crop at scale 2 with one quarter turn
        // gives a 1200x1600 source.
        var sourceWidth = (style.RotationQuarterTurns is 1 or 3 ? crop.Height : crop.Width) * scale;
        var sourceHeight = (style.RotationQuarterTurns is 1 or 3 ? crop.Width : crop.Height) * scale;
        var layout = GetCanvasPresentationLayout(sourceWidth, sourceHeight, style, scale);
        // Items at depth 0 or below get a medium shadow and keep their flat effects. Raised items
        // use their own 3D shadow.
        var shadowed = item.EffectiveDepth <= 0;
        var group = new DepthGroup(item.EffectiveDepth, [item], shadowed ? Tilt3DLayerShadow.Create(Tilt3DObjectShadowMode.Medium, null, null, null) : item.EffectiveShadow3D);
        return RenderTilt3DSprite(
            normalized,
            scale,
            crop,
            layout,
            group,
            resources,
            decodedImages,
            keepFlatEffects: shadowed);
    }

    /// <summary>
    /// Converts a document-space drag delta into plate space. TransformNormal ignores translation,
    /// so the zero size passed for orientation does not matter. With one quarter turn, scale 2 and
    /// (1, 0), the result is (0, 2).
    /// </summary>
    internal static Vector2 Tilt3DPlaneDelta(CanvasVisualStyle style, int scale, double dx, double dy)
        => Vector2.TransformNormal(
            new Vector2((float)(dx * scale), (float)(dy * scale)),
            GetTilt3DOrientation(style, 0, 0));

    /// <summary>
    /// Only depth-0 items that qualify for presentation padding count. For each one, this measures
    /// how far its visual bounds plus effect padding pass each crop edge. For example, crop left 0,
    /// bounds left -10 and padding 5 need 15. The result is rounded up and kept between 0 and 1024.
    /// </summary>
    private static double GetTilt3DOverflowInset(IReadOnlyList<AnnotationObject> objects, ImagePixelRect crop)
    {
        // Annotation-driven expansion. The logical canvas may legitimately
        // extend beyond its paper when an annotation crosses the edge or a
        // shadow/feather radius projects outward.
        var needed = 0d;
        foreach (var item in objects)
        {
            if (item.EffectiveDepth != 0 || !IsPresentationPaddingAnnotation(item))
            {
                continue;
            }

            var bounds = item.VisualBounds;
            var effectPadding = GetPreviewEffectPadding(item);
            needed = Math.Max(needed, Math.Max(
                Math.Max(crop.Left - (bounds.Left - effectPadding), bounds.Right + effectPadding - crop.Right),
                Math.Max(crop.Top - (bounds.Top - effectPadding), bounds.Bottom + effectPadding - crop.Bottom)));
        }
        return Math.Min(1024, Math.Ceiling(Math.Max(0, needed)));
    }

    /// <summary>
    /// Builds the background stage: transparent by default, then filled with the background color
    /// and overlaid with the background image when either is set.
    /// </summary>
    private static byte[] CreateTilt3DStage(int width, int height, CanvasVisualStyle style, AnnotationDecodedImageCache? decodedImages)
    {
        var pixels = new byte[checked(width * height * 4)];
        if (style.BackgroundBgra is uint color)
        {
            for (var index = 0; index < pixels.Length; index += 4)
            {
                // The packed color keeps blue in the low byte. For example, 0xFF102030 writes
                // B=0x30, G=0x20, R=0x10, A=0xFF.
                pixels[index] = (byte)color;
                pixels[index + 1] = (byte)(color >> 8);
                pixels[index + 2] = (byte)(color >> 16);
                pixels[index + 3] = (byte)(color >> 24);
            }
        }

        if (style.BackgroundImagePng.Length > 0)
        {
            CompositeCanvasBackgroundImage(pixels, width, height, style, decodedImages);
        }

        return pixels;
    }

    /// <summary>
    /// Blends the flat frame over a copy of the stage pixel by pixel, then surrounds it with a
    /// 2-pixel transparent border. The stage must have the same dimensions as the flat frame,
    /// because both buffers are walked by the same index.
    /// </summary>
    private static BgraFrame CreateWholeCanvasPlate(RenderedFrame flat, byte[] stage)
    {
        var canvas = stage.ToArray();
        var source = flat.BgraPixels.Span;
        for (var index = 0; index < canvas.Length; index += 4)
        {
            BlendPixel(canvas, index, source[index], source[index + 1], source[index + 2], source[index + 3], 255);
        }

        var width = flat.Width + 4;
        var pixels = new byte[checked(width * (flat.Height + 4) * 4)];
        for (var row = 0; row < flat.Height; row++)
        {
            canvas.AsSpan(row * flat.Width * 4, flat.Width * 4).CopyTo(pixels.AsSpan(((row + 2) * width + 2) * 4));
        }

        return new BgraFrame(pixels, width, flat.Height + 4);
    }

    /// <summary>
    /// Adds the same 2-pixel transparent border as CreateWholeCanvasPlate, without blending a stage
    /// underneath.
    /// </summary>
    private static BgraFrame PadPlate(RenderedFrame flat)
    {
        var width = checked(flat.Width + 4);
        var height = checked(flat.Height + 4);
        var pixels = new byte[checked(width * height * 4)];
        for (var y = 0; y < flat.Height; y++)
        {
            flat.BgraPixels.Span.Slice(y * flat.Width * 4, flat.Width * 4).CopyTo(pixels.AsSpan(((y + 2) * width + 2) * 4));
        }

        return new BgraFrame(pixels, width, height);
    }

    /// <summary>
    /// Grows the given content rectangle to cover every pixel with nonzero alpha, then shifts it by
    /// 2 for the plate border. If no pixel is visible, the content rectangle comes back shifted by
    /// 2.
    /// </summary>
    private static Tilt3DRect FindPlateContent(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        Tilt3DRect content)
    {
        var left = (int)content.Left;
        var top = (int)content.Top;
        var right = (int)(content.Left + content.Width);
        var bottom = (int)(content.Top + content.Height);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (pixels[(y * width + x) * 4 + 3] == 0)
                {
                    continue;
                }

                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x + 1);
                bottom = Math.Max(bottom, y + 1);
            }
        }

        return new Tilt3DRect(left + 2, top + 2, right - left, bottom - top);
    }

    /// <summary>
    /// Produces one sprite per depth group in ascending depth order. Groups that end up fully
    /// clipped or transparent yield null and are skipped.
    /// </summary>
    private static List<Tilt3DSprite> CreateTilt3DSprites(
        EditableProjectDocument document,
        ExportRecipe recipe,
        ImagePixelRect crop,
        CanvasPresentationLayout layout,
        AnnotationNativeRenderResources resources,
        AnnotationDecodedImageCache? decodedImages)
    {
        var groups = GroupDepthLayers(document.Objects.ToArray());
        var sprites = new List<Tilt3DSprite>(groups.Count); foreach (var group in groups) { var sprite = RenderTilt3DSprite(document, recipe.ScaleFactor, crop, layout, group, resources, decodedImages); if (sprite is not null) { sprites.Add(sprite); } }
        return sprites;
    }

    /// <summary>
    /// Keeps only objects raised above depth 0. OrderBy is stable, so objects with equal depth keep
    /// their document order.
    /// </summary>
    internal static AnnotationObject[] OrderTilt3DRaisedObjects(
        IReadOnlyList<AnnotationObject> objects)
        => [.. objects.Where(item => item.EffectiveDepth > 0).OrderBy(item => item.EffectiveDepth)];

    /// <summary>
    /// Consecutive objects sharing both depth and 3D shadow form one group. Depths 10, 10, 20 with
    /// the same shadow give two groups.
    /// </summary>
    private static List<DepthGroup> GroupDepthLayers(AnnotationObject[] objects)
    {
        var groups = new List<DepthGroup>(); objects = OrderTilt3DRaisedObjects(objects);
        var current = 0d; Tilt3DLayerShadow currentShadow = default;
        foreach (var item in objects)
        {
            var itemShadow = item.EffectiveShadow3D;
            if (groups.Count == 0 || current != item.EffectiveDepth || currentShadow != itemShadow)
            {
                groups.Add(new DepthGroup(item.EffectiveDepth, [], itemShadow));
            }
            groups[^1].Objects.Add(item);
            currentShadow = itemShadow;
            current = item.EffectiveDepth;
        }
        if (groups.Count <= 16)
        {
            return groups;
        }

        // A bounded sprite budget cannot independently render hundreds of
        // micro-bands. Quantize to 32-value visual bands, preserving ascending
        // draw order while keeping each GPU resource and vertex budget capped.
        groups.Clear();
        // Buckets hold ceil(n/16) objects. With 100 objects that is 7 per bucket and 15 buckets.
        var size = (objects.Length + 15) / 16;
        for (var offset = 0; offset < objects.Length; offset += size)
        {
            var bucket = objects.Skip(offset).Take(size).ToList();
            // An average depth of 50 rounds to 64. An average of 10 rounds to 0 and is raised to
            // 1, so a bucket never falls back to the flat plane.
            var depth = Math.Round(bucket.Average(item => item.EffectiveDepth) / 32) * 32;
            groups.Add(new DepthGroup(Math.Max(1, depth), bucket, bucket[0].EffectiveShadow3D));
        }

        return groups;
    }

    /// <summary>
    /// Returns null when the group lies outside the depth clip, falls outside the output, or draws
    /// no visible pixels.
    /// </summary>
    private static Tilt3DSprite? RenderTilt3DSprite(
        EditableProjectDocument document,
        int scale,
        ImagePixelRect crop,
        CanvasPresentationLayout layout,
        DepthGroup group,
        AnnotationNativeRenderResources resources,
        AnnotationDecodedImageCache? decodedImages,
        bool keepFlatEffects = false)
    {
        var style = document.CanvasStyle ?? CanvasVisualStyle.Default;
        var orientation = GetTilt3DOrientation(style, crop.Width * scale, crop.Height * scale);
        // Padded group bounds are rounded outward to whole pixels, then clipped to the crop
        // widened by the layout's content margin.
        var bounds = GetDepthGroupBounds(group.Objects);
        var source = Intersect(new ImagePixelRect(
            (int)Math.Floor(bounds.Left), (int)Math.Floor(bounds.Top),
            (int)Math.Ceiling(bounds.Right), (int)Math.Ceiling(bounds.Bottom)), DepthSourceClip(crop, layout, style, scale));
        if (source.IsEmpty)
        {
            return null;
        }

        // Image shadows are dropped for raised sprites because depth shading replaces them.
        // keepFlatEffects keeps them for the gesture sprite.
        var objects = group.Objects.Select(item =>
            item is ImageLayerAnnotation image && !keepFlatEffects
                ? image with { Shadow = false }
                : item).ToArray();
        var localDocument = document with { CropBounds = source, Objects = objects, CanvasStyle = CanvasVisualStyle.Default };
        var width = checked(source.Width * scale);
        var height = checked(source.Height * scale);
        // The cap is 128 MiB. A 8000x5000 layer needs 160,000,000 bytes, exceeds it and throws.
        if ((long)width * height * 4 > 128L * 1024 * 1024)
        {
            throw new NotSupportedException("A 3D annotation layer exceeds the bounded sprite resource budget.");
        }

        var drawn = DrawAnnotations(new byte[checked(width * height * 4)], width, height, localDocument, scale, resources, RenderQuality.Final, decodedImages, annotationLight: keepFlatEffects ? CreateAnnotationLight(document with { Objects = objects }) : null);
        var rendered = ApplyCanvasOrientation(drawn, width, height, style);
        // The source is placed by its oriented top-left corner relative to the crop, then offset
        // by the content origin inside the output.
        var local = GetSpritePlatePosition(source, crop, scale, orientation);
        var plateX = (int)local.X + layout.ContentLeft;
        var plateY = (int)local.Y + layout.ContentTop;
        var visible = Intersect(new ImagePixelRect(plateX, plateY, plateX + rendered.Width, plateY + rendered.Height),
            new ImagePixelRect(0, 0, layout.OutputWidth, layout.OutputHeight));
        if (visible.IsEmpty)
        {
            return null;
        }

        // Pixels outside the output are removed first, and transparent margins are trimmed next,
        // so the sprite holds only visible content.
        var cropped = CropPixels(rendered.Pixels, rendered.Width, visible.Left - plateX, visible.Top - plateY, visible.Width, visible.Height);
        var alphaBounds = DepthAlphaBounds(cropped, visible.Width, visible.Height);
        if (alphaBounds.IsEmpty)
        {
            return null;
        }

        // The +2 matches the plate border added by PadPlate and CreateWholeCanvasPlate. Depth is
        // scaled like the pixels.
        return new Tilt3DSprite(
            new BgraFrame(CropPixels(cropped, visible.Width, alphaBounds.Left, alphaBounds.Top, alphaBounds.Width, alphaBounds.Height), alphaBounds.Width, alphaBounds.Height),
            new Tilt3DRect(visible.Left + alphaBounds.Left + 2, visible.Top + alphaBounds.Top + 2, alphaBounds.Width, alphaBounds.Height),
            group.Depth * scale)
        { ObjectIds = [.. group.Objects.Select(item => item.Id)], Shadow = group.Shadow };
    }

    /// <summary>
    /// Layout content offsets are output pixels, so dividing by scale gives document units. Quarter
    /// turns 1 and 3 swap which offset applies to each axis.
    /// </summary>
    private static ImagePixelRect DepthSourceClip(ImagePixelRect crop, CanvasPresentationLayout layout, CanvasVisualStyle style, int scale)
    {
        var outwardX = (style.RotationQuarterTurns is 1 or 3 ? layout.ContentTop : layout.ContentLeft) / (double)scale;
        var outwardY = (style.RotationQuarterTurns is 1 or 3 ? layout.ContentLeft : layout.ContentTop) / (double)scale;
        return new ImagePixelRect(
            (int)Math.Floor(crop.Left - outwardX), (int)Math.Floor(crop.Top - outwardY),
            (int)Math.Ceiling(crop.Right + outwardX + 1), (int)Math.Ceiling(crop.Bottom + outwardY + 1));
    }

    /// <summary>
    /// Finds the tight box of nonzero alpha and widens it by 2 pixels, clamped to the buffer.
    /// Returns default when nothing is visible, which callers test with IsEmpty.
    /// </summary>
    private static ImagePixelRect DepthAlphaBounds(byte[] pixels, int width, int height)
    {
        var left = width; var top = height; var right = 0; var bottom = 0;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (pixels[(y * width + x) * 4 + 3] == 0)
                {
                    continue;
                }
                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x + 1);
                bottom = Math.Max(bottom, y + 1);
            }
        }

        return right > left && bottom > top
            ? new ImagePixelRect(Math.Max(0, left - 2), Math.Max(0, top - 2), Math.Min(width, right + 2), Math.Min(height, bottom + 2))
            : default;
    }

    /// <summary>
    /// Unions the padded bounds of all objects. Every group built here holds at least one object,
    /// so the infinities are always replaced.
    /// </summary>
    private static AnnotationRect GetDepthGroupBounds(List<AnnotationObject> objects)
    {
        var left = double.PositiveInfinity;
        var top = double.PositiveInfinity;
        var right = double.NegativeInfinity;
        var bottom = double.NegativeInfinity;
        foreach (var item in objects)
        {
            var bounds = ExpandRect(item.VisualBounds, DepthObjectPadding(item));
            left = Math.Min(left, bounds.Left);
            top = Math.Min(top, bounds.Top);
            right = Math.Max(right, bounds.Right);
            bottom = Math.Max(bottom, bounds.Bottom);
        }

        return new AnnotationRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Padding scales with the stroke, font or marker size and has a floor of 32. For example,
    /// stroke 4 with feather 3 gives max(32, 24) + 6 + 2 = 40.
    /// </summary>
    private static double DepthObjectPadding(AnnotationObject item)
    {
        var intrinsic = item switch
        {
            RectangleAnnotation annotation => annotation.StrokeWidth,
            EllipseAnnotation annotation => annotation.StrokeWidth,
            ArrowAnnotation annotation => annotation.StrokeWidth,
            LineAnnotation annotation => annotation.StrokeWidth,
            FreehandAnnotation annotation => annotation.StrokeWidth,
            TextAnnotation annotation => annotation.FontSizePixels,
            CounterAnnotation annotation => annotation.Diameter,
            CursorAnnotation annotation => annotation.Size / 4,
            _ => 32.0
        };

        return Math.Max(32, intrinsic * 6) + item.EffectiveFeatherRadius * 2 + 2;
    }

    /// <summary>
    /// corner % 2 picks the right edge and corner / 2 the bottom edge. The minimum over the four
    /// transformed corners is the top-left of the rotated or flipped source.
    /// </summary>
    private static Vector2 GetSpritePlatePosition(
        ImagePixelRect source,
        ImagePixelRect crop,
        int scale,
        Matrix3x2 transform)
    {
        var minimum = new Vector2(float.PositiveInfinity);
        for (var corner = 0; corner < 4; corner++)
        {
            var point = new Vector2(
                (source.Left - crop.Left + (corner % 2) * source.Width) * scale,
                (source.Top - crop.Top + (corner / 2) * source.Height) * scale);
            minimum = Vector2.Min(minimum, Vector2.Transform(point, transform));
        }

        return minimum;
    }

    /// <summary>
    /// Each rotation includes a translation that keeps results non-negative. With one quarter turn,
    /// (x, y) maps to (height - y, x). Flips use the rotated size and are multiplied on after the
    /// rotation, so they apply to the already-rotated image.
    /// </summary>
    private static Matrix3x2 GetTilt3DOrientation(
        CanvasVisualStyle style,
        int width,
        int height)
    {
        var matrix = style.RotationQuarterTurns switch
        {
            1 => new Matrix3x2(0, 1, -1, 0, height, 0),
            2 => new Matrix3x2(-1, 0, 0, -1, width, height),
            3 => new Matrix3x2(0, -1, 1, 0, 0, width),
            _ => Matrix3x2.Identity
        };
        var rotatedWidth = style.RotationQuarterTurns is 1 or 3 ? height : width;
        var rotatedHeight = style.RotationQuarterTurns is 1 or 3 ? width : height;
        if (style.FlipHorizontal)
        {
            matrix *= new Matrix3x2(-1, 0, 0, 1, rotatedWidth, 0);
        }

        if (style.FlipVertical)
        {
            matrix *= new Matrix3x2(1, 0, 0, -1, 0, rotatedHeight);
        }

        return matrix;
    }

    /// <summary>
    /// Adds a background stage only when tilting grows the output beyond the plate, the scope is
    /// not Plate, and a background color or image exists. Otherwise the frame is returned
    /// unchanged.
    /// </summary>
    internal static Tilt3DLayeredFrame PrepareTilt3DStill(
        Tilt3DLayeredFrame layered,
        CanvasVisualStyle style,
        AnnotationDecodedImageCache? decodedImages)
    {
        var (stageWidth, stageHeight) = layered.GrownOutputSize(style.Tilt3D);
        if ((stageWidth == layered.OutputWidth && stageHeight == layered.OutputHeight) ||
            style.Tilt3D.Scope == Tilt3DScope.Plate ||
            (!style.BackgroundBgra.HasValue && style.BackgroundImagePng.Length == 0))
        {
            return layered;
        }

        return layered with
        {
            Stage = new BgraFrame(CreateTilt3DStage(stageWidth, stageHeight, style, decodedImages), stageWidth, stageHeight)
        };
    }

    private static RenderedFrame RenderTilt3D(
        EditableProjectDocument document,
        ExportRecipe recipe,
        Func<AcquiredFrame, ExportRecipe, RenderedFrame> renderBase,
        AnnotationNativeRenderResources resources,
        AnnotationDecodedImageCache? decodedImages)
    {
        var style = document.CanvasStyle ?? CanvasVisualStyle.Default;
        // The layered frame is tilted offscreen at export quality with its optional stage.
        var rendered = Tilt3DOffscreenRenderer.Render(
            PrepareTilt3DStill(RenderLayered(document, recipe, renderBase, resources, decodedImages), style, decodedImages),
            style.Tilt3D,
            Tilt3DSurfaceQuality.Export,
            true);
        // The base frame is rendered again as the original variant only to supply the render graph
        // and color space for the result.
        var source = renderBase(document.Original, recipe with { RenderVariant = RenderVariant.Original });
        var settings = style.Tilt3D;
        // A custom preset is labeled by its four angles in invariant culture with up to three
        // decimals, such as "10,-15,0,45"; named presets use their lowercase name.
        var preset = settings.Preset == Tilt3DPresetId.Custom
            ? FormattableString.Invariant($"{settings.RotateXDegrees:0.###},{settings.RotateYDegrees:0.###},{settings.RotateZDegrees:0.###},{settings.PerspectiveFovDegrees:0.###}")
            : settings.Preset.ToString().ToLowerInvariant();
        return new RenderedFrame(
            rendered.BgraPixels.ToArray(),
            rendered.Width,
            rendered.Height,
            source.RenderGraph,
            recipe,
            source.ColorSpace,
            BuildAnnotationTransformLabel(source, document) + ";tilt3d:" + preset);
    }
}
