using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using SkiaSharp;
using GaldaVio.Core;
using Vortice.Direct2D1;
using Vortice.DirectWrite;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    private static (Vector2 Point, Vector2 Tangent) SampleClosed(IReadOnlyList<Vector2> perimeter, float[] lengths, float distance)
    {
        var low = 0; var high = lengths.Length - 1;
        while (high - low > 1)
        {
            var middle = (low + high) / 2;
            if (lengths[middle] <= distance) low = middle; else high = middle;
        }
        var start = perimeter[low % perimeter.Count];
        var end = perimeter[high % perimeter.Count];
        var local = Math.Max(.0001f, lengths[high] - lengths[low]);
        return (Vector2.Lerp(start, end, Math.Clamp((distance - lengths[low]) / local, 0, 1)), end - start);
    }

    private static Vector2 Centroid(IReadOnlyList<Vector2> points)
    {
        var sum = Vector2.Zero;
        foreach (var point in points) sum += point;
        return sum / Math.Max(1, points.Count);
    }

    private static Vector2 OutwardNormal(Vector2 tangent, Vector2 point, Vector2 centroid)
    {
        var normal = Perpendicular(tangent);
        return Vector2.Dot(normal, point - centroid) < 0 ? -normal : normal;
    }

    private static Vector2 Perpendicular(Vector2 direction)
    {
        var length = direction.Length();
        return length < .0001f ? Vector2.UnitY : new Vector2(-direction.Y, direction.X) / length;
    }

    private static Vector2 Rotate(Vector2 vector, float radians)
    {
        var (sine, cosine) = MathF.SinCos(radians);
        return new Vector2(vector.X * cosine - vector.Y * sine, vector.X * sine + vector.Y * cosine);
    }

    private static float SmoothStep(float t) => t * t * (3 - 2 * t);

    private static void CompositeCardShadow(
        byte[] output,
        int outputWidth,
        int outputHeight,
        int cardLeft,
        int cardTop,
        int cardWidth,
        int cardHeight,
        double cornerRadius,
        CanvasVisualStyle style,
        int scale)
    {
        if (style.CardLit)
        {
            CompositeSceneShadows(output, outputWidth, outputHeight, cardLeft, cardTop, cardWidth,
                cardHeight, cornerRadius, style.Lighting);
            return;
        }
        if (style.Shadow)
            CompositeCanvasShadow(output, outputWidth, outputHeight, cardLeft, cardTop, cardWidth,
                cardHeight, cornerRadius, style, scale);
    }

    private static void CompositeSceneShadows(byte[] output, int outputWidth, int outputHeight,
        double cardLeft, double cardTop, double cardWidth, double cardHeight, double cornerRadius,
        SceneLighting lighting)
    {
        if (cardWidth <= 0 || cardHeight <= 0) return;
        var base_ = SceneLightingMath.SolveFlat(lighting, cardWidth, cardHeight, cornerRadius)
            .Offset(cardLeft + cardWidth / 2, cardTop + cardHeight / 2);
        // What the shadows will actually rest upon: the backdrop under their
        // centre. Opaque-backdrop assumption would mis-tint them badly.
        var backdrop = AverageBackdrop(output, outputWidth, outputHeight, base_.Cast);
        var tint = SceneLightingMath.ResolveTint(lighting, backdrop);
        CompositeShadowField(output, outputWidth, outputHeight, [base_.Ambient, base_.Cast, base_.Contact], tint);
    }

    private static void CompositeShadowField(byte[] output, int width, int height, ReadOnlySpan<SceneRectShadow> shadows, uint tint)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue,
            minSigma = double.MaxValue;
        foreach (var s in shadows)
        {
            if (s.Opacity <= 0) continue;
            // 3.2 sigma is the same cutoff ShadowCoverage uses, so the bounding box covers every
            // pixel any caster can reach. Sigma is floored at .5 to keep a near-hard edge from
            // collapsing to zero reach.
            var reach = Math.Max(.5, s.Sigma) * 3.2;
            minX = Math.Min(minX, s.CenterX - s.Width / 2 - reach);
            minY = Math.Min(minY, s.CenterY - s.Height / 2 - reach);
            maxX = Math.Max(maxX, s.CenterX + s.Width / 2 + reach);
            maxY = Math.Max(maxY, s.CenterY + s.Height / 2 + reach);
            minSigma = Math.Min(minSigma, Math.Max(.5, s.Sigma));
        }
        var x0 = Math.Max(0, (int)Math.Floor(minX));
        var y0 = Math.Max(0, (int)Math.Floor(minY));
        var x1 = Math.Min(width, (int)Math.Ceiling(maxX));
        var y1 = Math.Min(height, (int)Math.Ceiling(maxY));
        // Nothing of the field lies on the output, or every caster had zero opacity and the bounds
        // stayed inverted.
        if (x1 <= x0 || y1 <= y0) return;

        // Coarse coverage grid, bilinearly reconstructed per pixel; its step
        // follows the sharpest penumbra of the field.
        var step = Math.Clamp((int)(minSigma / 1.5), 1, 8);
        // One extra column and row so bilinear reconstruction always has a right and lower
        // neighbour; for a 100-pixel span at step 8 this gives 13 + 1 = 14 columns.
        var columns = (x1 - x0 + step - 1) / step + 1;
        var rows = (y1 - y0 + step - 1) / step + 1;
        var grid = new float[columns * rows];
        // A span cannot be captured by the lambda below, so the casters are
        // copied to an array.
        var casters = shadows.ToArray();
        // The grid is a read-only function of the (immutable) geometry, so
        // rows parallelize safely; each row only writes the cells computed for it.
        Parallel.For(0, rows, gridRow =>
        {
            for (var gridColumn = 0; gridColumn < columns; gridColumn++)
            {
                // Each cell is sampled at the pixel centre of its top-left pixel, hence the + .5.
                grid[gridRow * columns + gridColumn] = (float)ShadowCoverage(casters,
                    x0 + gridColumn * step + .5,
                    y0 + gridRow * step + .5);
            }
        });

        var inverseStep = 1f / step;
        var cells = new int[x1 - x0];
        var weights = new float[x1 - x0];
        for (var x = x0; x < x1; x++)
        {
            var gridX = (x - x0) * inverseStep;
            // Clamped to columns - 2 so cell + 1 stays in the grid; the last pixel then takes a
            // weight at or above 1 against the final pair of cells.
            var cell = Math.Min((int)gridX, columns - 2);
            cells[x - x0] = cell;
            weights[x - x0] = gridX - cell;
        }
        var field = new ShadowFieldGrid(grid, columns, rows, step, x0, y0, cells, weights);

        Parallel.For(y0, y1, y => BlendShadowFieldRow(output, width, y, field, tint));
    }

    private static void BlendShadowFieldRow(byte[] output, int width, int y, ShadowFieldGrid field, uint tint)
    {
        var shadeB = (byte)tint; var shadeG = (byte)(tint >> 8); var shadeR = (byte)(tint >> 16);
        var columns = field.Columns;
        var inverseStep = 1f / field.Step;
        var gridY = (y - field.Y0) * inverseStep;
        // Same clamp as the column cells: row0 + 1 must remain a valid grid row for the bottom
        // span.
        var row0 = Math.Min((int)gridY, field.Rows - 2);
        var fractionY = gridY - row0;
        var top = field.Values.AsSpan(row0 * columns, columns);
        var bottom = field.Values.AsSpan(row0 * columns + columns, columns);
        var cells = field.Cells;
        var fractions = field.Weights;
        // One row of the blend region, starting at field.X0; each pixel is four bytes in B, G, R,
        // A order.
        var rowPixels = output.AsSpan((y * width + field.X0) * 4, cells.Length * 4);
        for (var i = 0; i < cells.Length; i++)
        {
            var cell = cells[i];
            var fraction = fractions[i];
            var topValue = top[cell] + (top[cell + 1] - top[cell]) * fraction;
            var bottomValue = bottom[cell] + (bottom[cell + 1] - bottom[cell]) * fraction;
            var alphaValue = topValue + (bottomValue - topValue) * fractionY;
            // Alpha under half of one 8-bit step would round to no change, so the pixel is
            // skipped.
            if (alphaValue < .5f / 255) continue; // contribution under half a step rounds to nothing

            var offset = i * 4;
            // Fully opaque pixels are blended inline; any other alpha goes through BlendPixel,
            // which handles partial alpha at full shadow opacity.
            if (rowPixels[offset + 3] == 255)
            {
                // Opaque backdrop: straight lerp toward the tint.
                rowPixels[offset] = (byte)(rowPixels[offset] + (shadeB - rowPixels[offset]) * alphaValue + .5f);
                rowPixels[offset + 1] = (byte)(rowPixels[offset + 1] + (shadeG - rowPixels[offset + 1]) * alphaValue + .5f);
                rowPixels[offset + 2] = (byte)(rowPixels[offset + 2] + (shadeR - rowPixels[offset + 2]) * alphaValue + .5f);
            }
            else
            {
                BlendPixel(output, (y * width + field.X0) * 4 + offset,
                    shadeB, shadeG, shadeR,
                    (byte)Math.Clamp((int)(alphaValue * 255 + .5f), 0, 255), 255);
            }
        }
    }

    /// <summary>
    /// 1 - prod((1 - opacity_i*0.5*erfc(d_i/(sigma_i*sqrt2)))) over every
    /// caster within reach of the point.
    /// </summary>
    internal static double ShadowCoverage(ReadOnlySpan<SceneRectShadow> shadows, double x, double y)
    {
        var uncovered = 1.0;
        foreach (var s in shadows)
        {
            if (s.Opacity <= 0) continue;
            var sigma = Math.Max(.5, s.Sigma);
            var d = SignedDistanceRoundedRect(x, y,
                s.CenterX - s.Width / 2, s.CenterY - s.Height / 2, s.Width, s.Height, s.CornerRadius);
            if (d > sigma * 3.2) continue; // beyond the reach of this caster
            // Each caster leaves a fraction of the point uncovered, and these multiply, so
            // overlapping shadows darken without ever exceeding full coverage. At d = 0, erfc is
            // 1, so coverage there is half the opacity.
            uncovered *= 1 - s.Opacity * .5 * Erfc(d / (sigma * Math.Sqrt(2)));
        }
        return 1 - uncovered;
    }

    /// <summary>Complementary error function, Abramowitz–Stegun polynomial approximation.</summary>
    private static double Erfc(double x)
    {
        var absolute = Math.Abs(x);
        var t = 1 / (1 + .3275911 * absolute);
        var tail = t * (.254829592 + t * (-.284496736 + t * (1.421413741 + t * (-1.453152027 + t * 1.061405429))))
            * Math.Exp(-absolute * absolute);
        // Erfc is evaluated on |x|; for negative x the identity erfc(-x) = 2 - erfc(x) is used.
        return x >= 0 ? tail : 2 - tail;
    }

    /// <summary>
    /// Alpha-weighted mean BGRA of the footprint region, sparsely sampled.
    /// <c>null</c> when the backdrop under the shadows is too transparent to
    /// resolve a tint.
    /// </summary>
    private static uint? AverageBackdrop(byte[] pixels, int width, int height, SceneRectShadow footprint)
    {
        // The footprint is widened by 2 sigma on each side and clamped into the image, so the
        // sampled corners always lie inside the buffer.
        var x0 = Math.Clamp((int)(footprint.CenterX - footprint.Width / 2 - footprint.Sigma * 2), 0, width - 1);
        var x1 = Math.Clamp((int)(footprint.CenterX + footprint.Width / 2 + footprint.Sigma * 2), 0, width - 1);
        var y0 = Math.Clamp((int)(footprint.CenterY - footprint.Height / 2 - footprint.Sigma * 2), 0, height - 1);
        var y1 = Math.Clamp((int)(footprint.CenterY + footprint.Height / 2 + footprint.Sigma * 2), 0, height - 1);
        return AverageBgra(pixels, width, x0, y0, x1, y1);
    }

    /// <summary>
    /// Alpha-weighted mean BGRA over a sparse grid of the region, so that
    /// transparent pixels do not pull the mean toward black; <c>null</c> when
    /// the mean alpha of the samples is below a quarter.
    /// </summary>
    internal static uint? AverageBgra(ReadOnlySpan<byte> pixels, int width, int x0, int y0, int x1, int y1)
    {
        // The sample step keeps the grid to about 48 samples along the longer side; a 960-pixel
        // span gives step 20.
        var step = Math.Max(1, Math.Max(x1 - x0, y1 - y0) / 48);
        const int Bgra = 4, Alpha = 3;
        double sumB = 0, sumG = 0, sumR = 0, sumA = 0;
        long count = 0;
        for (var y = y0; y <= y1; y += step)
            for (var x = x0; x <= x1; x += step)
            {
                var index = (y * width + x) * Bgra;
                var a = pixels[index + Alpha] / 255d;
                sumB += pixels[index] * a;
                sumG += pixels[index + 1] * a;
                sumR += pixels[index + 2] * a;
                sumA += a;
                count++;
            }
        // Alpha-weighted, so dividing by sumA recovers straight colour; the result is always
        // opaque. An empty region, or one averaging under a quarter alpha, yields null.
        if (count == 0 || sumA / count < .25) return null;
        return 0xFF000000u | (uint)Math.Round(sumR / sumA) << 16 | (uint)Math.Round(sumG / sumA) << 8 | (uint)Math.Round(sumB / sumA);
    }

    /// <summary>
    /// Maps a card pixel into the image's <i>presented</i> space, applying the
    /// quarter-turn rotation and then the flips, so the shading follows the
    /// image's orientation.
    /// </summary>
    private static (double U, double V) OrientedCardUv(double x, double y, int width, int height, CanvasVisualStyle style)
    {
        var u = x / width;
        var v = y / height;
        (u, v) = style.RotationQuarterTurns switch
        {
            1 => (1 - v, u),
            2 => (1 - u, 1 - v),
            3 => (v, 1 - u),
            _ => (u, v),
        };
        if (style.FlipHorizontal) u = 1 - u;
        if (style.FlipVertical) v = 1 - v;
        return (u, v);
    }

    private static CanvasVisualStyle WithoutLight(CanvasVisualStyle style) => style with { Lighting = SceneLighting.Off };

    /// <summary>
    /// The style the card is composed with: without annotation light (or when
    /// annotation shadows are held) the card is unlit; otherwise it takes the
    /// annotations' lighting with contact, shading and gloss zeroed, the
    /// tabletop off and a preset outside the named values.
    /// </summary>
    private static CanvasVisualStyle CardStyle(
        EditableProjectDocument document, CanvasVisualStyle style, ExportRecipe recipe)
    {
        var light = recipe.HoldAnnotationShadows ? null : CreateAnnotationLight(document);
        if (light == null)
            return WithoutLight(style);
        var postcard = light.Value.Lighting;
        // Preset 99 lies outside the named presets, so the card takes the lighting values directly
        // rather than any preset's defaults.
        var neutralLighting = postcard with { Preset = (SceneLightPreset)99, Contact = 0, Shading = 0, Gloss = 0, Tabletop = false };
        return style with { Lighting = neutralLighting };
    }

    /// <summary>
    /// A held card is reusable only while every input it was composed from is
    /// unchanged: the same original frame and annotation objects by reference,
    /// an equal crop and recipe, and an equal card style.
    /// </summary>
    private static AnnotatedCard? TryReuseHeldCard(
        AnnotationNativeRenderResources resources, EditableProjectDocument document, ExportRecipe recipe)
    {
        var held = resources.HeldCard;
        if (held == null) return null;
        var style = document.CanvasStyle ?? CanvasVisualStyle.Default;
        if (!style.CardLit
            || !ReferenceEquals(held.Original, document.Original)
            || held.Crop != document.CropBounds
            || held.Recipe != recipe
            || held.Objects.Length != document.Objects.Count)
            return null;
        for (var i = 0; i < held.Objects.Length; i++)
            if (!ReferenceEquals(held.Objects[i], document.Objects[i]))
                return null;
        // Compares the style the card would be composed with now, so a change in annotation light
        // invalidates the held card.
        return held.Style == CardStyle(document, style, recipe) ? held.Card : null;
    }

    /// <summary>
    /// Holds the card for reuse, bounded: unless annotation shadows are held,
    /// a card over 64 MB of BGRA is not kept, since the native resources
    /// survive across renders.
    /// </summary>
    private static void HoldCard(AnnotationNativeRenderResources resources, EditableProjectDocument document,
        ExportRecipe recipe, AnnotatedCard card)
    {
        var style = document.CanvasStyle ?? CanvasVisualStyle.Default;
        // Per the summary, a card is kept only when it is lit, and a card over 64 MB is dropped
        // unless annotation shadows are held.
        if (!style.CardLit || !recipe.HoldAnnotationShadows && card.Pixels.Length > 64 * 1024 * 1024)
        {
            resources.HeldCard = null;
            return;
        }
        if (resources.HeldCard != null && ReferenceEquals(resources.HeldCard.Card, card)) return; // a reused card is already the held one
        resources.HeldCard = new HeldAnnotatedCard(document.Original, document.CropBounds,
            [.. document.Objects], CardStyle(document, style, recipe), recipe, card);
    }

    /// <summary>
    /// Shades the card surface within a premultiplied-BGRA preview region of
    /// the given crop, with the same sampler and orientation mapping as the
    /// whole-card path.
    /// </summary>
    private static void ShadePreviewRegion(byte[] pixels, ImagePixelRect crop, ImagePixelRect canvas, CanvasVisualStyle style)
    {
        var lighting = style.Lighting;
        if (!style.CardLit || !SceneLightingMath.ShadesSurface(lighting)) return;
        var expansion = Math.Max(0, (int)Math.Round(style.ExpansionPixels));
        var cardLeft = canvas.Left + expansion;
        var cardTop = canvas.Top + expansion;
        var cardWidth = canvas.Width - expansion * 2;
        var cardHeight = canvas.Height - expansion * 2;
        if (cardWidth <= 0 || cardHeight <= 0) return;
        // The sampler is sized in the image's own orientation; a null sampler
        // means there is nothing to shade.
        var shaded = style.RotationQuarterTurns is 1 or 3 ? cardHeight : cardWidth;
        var shadedOther = style.RotationQuarterTurns is 1 or 3 ? cardWidth : cardHeight;
        var sampler = SceneShadingSampler.CreateFlat(lighting, shaded, shadedOther);
        if (sampler is null) return;
        for (var iy = 0; iy < crop.Height; iy++)
        for (var ix = 0; ix < crop.Width; ix++)
        {
            // Inclusion is tested at the pixel centre. The offsets passed to Shade are integer
            // pixel corners.
            var localX = (crop.Left + ix + .5) - cardLeft;
            var localY = (crop.Top + iy + .5) - cardTop;
            if (localX < 0 || localY < 0 || localX >= cardWidth || localY >= cardHeight) continue;

            var (u, v) = OrientedCardUv(localX, localY, cardWidth, cardHeight, style);
            sampler.Shade(pixels.AsSpan((iy * crop.Width + ix) * 4, 4), u, v,
                crop.Left + ix - cardLeft, crop.Top + iy - cardTop);
        }
    }

    /// <summary>
    /// Runs <c>measure</c> against a layout built by the same
    /// <see cref="CreateTextLayout"/> as rendering, so wrapping and the caret
    /// agree with what is drawn.
    /// </summary>
    /// <remarks>
    /// Serialized on a shared scratch set: interactive editing drives these
    /// from different threads, and <see cref="AnnotationNativeRenderResources"/>
    /// is not safe for concurrent use.
    /// </remarks>
    private static T WithTextEditLayout<T>(TextAnnotation annotation, float maxWidth, float maxHeight, Func<IDWriteTextLayout, T> measure)
    {
        lock (s_textEditSync)
        {
            // Created lazily, once, under the lock, and reused by every later measurement.
            s_textEditResources ??= new AnnotationNativeRenderResources();
            using var layout = CreateTextLayout(s_textEditResources.DWriteFactory, s_textEditResources.FontCollection, annotation, maxWidth, maxHeight);
            return measure(layout);
        }
    }

    /// <summary>The text's content rect (padding inset) in annotation-local space, the frame every caret/hit-test coordinate shares.</summary>
    private static (float X, float Y, float W, float H) TextContentRect(TextAnnotation annotation)
    {
        var rect = annotation.Rect.Normalize();
        var inset = TextPadding(annotation);
        return ((float)rect.Left + inset, (float)rect.Top + inset,
            Math.Max(1, (float)rect.Width - inset * 2), Math.Max(1, (float)rect.Height - inset * 2));
    }
    internal static (double Width, double Height) MeasureTextBlock(TextAnnotation annotation, double? wrapWidth)
    {
        var padding = TextPadding(annotation);
        // A width of 100000 stands for no wrapping.
        var maxWidth = wrapWidth is { } wrap ? Math.Max(1, (float)wrap - padding * 2) : 100000f;
        return WithTextEditLayout(annotation, maxWidth, 100000, layout =>
        {
            var metrics = layout.Metrics;
            // Round up and add a pixel of slack so the box never clips its own
            // final glyph; an empty line still gets a minimum width.
            var lineMetrics = layout.LineMetrics;
            var emSize = lineMetrics is { Length: > 0 } ? lineMetrics[0].Height : metrics.Height;
            // The minimum width is .35 of the first line's height, so an empty block still has
            // room for a caret.
            return (Math.Ceiling(Math.Max(metrics.WidthIncludingTrailingWhitespace, emSize * .35f) + padding * 2 + 1d),
                Math.Ceiling(Math.Max(metrics.Height, emSize) + padding * 2));
        });
    }

    /// <summary>
    /// Caret rect for a text annotation's edit overlay, in annotation-local
    /// space (padding included, sharing one frame with the hit-test and
    /// selection probes). <paramref name="index"/> is a UTF-16 index.
    /// </summary>
    internal static TextCaretGeometry GetTextCaret(TextAnnotation annotation, int index)
    {
        var content = TextContentRect(annotation);
        var text = annotation.Text ?? string.Empty;
        index = Math.Clamp(index, 0, text.Length);
        return WithTextEditLayout(annotation, content.W, content.H, layout =>
        {
            var lineMetrics = layout.LineMetrics;
            var fallbackEmSize = lineMetrics is { Length: > 0 } ? lineMetrics[0].Height : layout.Metrics.Height;
            // Empty text or caret immediately after the last '\n': there is no
            // character to hit-test, so derive the caret from LineMetrics.
            if (text.Length == 0 || (index == text.Length && text[^1] == '\n'))
            {
                var leadingHeight = 0f;
                // All lines but the last are summed, which gives the top of the final line.
                for (var i = 0; i < lineMetrics.Length - 1; i++) leadingHeight += lineMetrics[i].Height;
                var lineOffset = annotation.Alignment switch
                {
                    TextHorizontalAlignment.Center => content.W / 2,
                    TextHorizontalAlignment.Right => content.W,
                    _ => 0,
                };
                var lastLineHeight = lineMetrics is { Length: > 0 } ? lineMetrics[^1].Height : fallbackEmSize;
                return new TextCaretGeometry(content.X + lineOffset, content.Y + leadingHeight, lastLineHeight);
            }
            var trailing = index == text.Length;
            // The caret at the end of text is the trailing edge of the last character, since index
            // text.Length has no character of its own.
            layout.HitTestTextPosition((uint)(trailing ? index - 1 : index), trailing, out var x, out _, out var metrics);
            return new TextCaretGeometry(content.X + x, content.Y + metrics.Top, metrics.Height);
        });
    }

    /// <summary>
    /// Local annotation point -> UTF-16 caret index, via DirectWrite's own hit
    /// test so the answer matches the renderer's wrap/alignment exactly.
    /// </summary>
    internal static int HitTestText(TextAnnotation annotation, AnnotationPoint point)
    {
        var content = TextContentRect(annotation);
        var text = annotation.Text ?? string.Empty;
        if (text.Length == 0) return 0;
        var local = annotation.ToLocal(point);
        return WithTextEditLayout(annotation, content.W, content.H, layout =>
        {
            layout.HitTestPoint((float)(local.X - content.X), (float)(local.Y - content.Y), out var trailingHit,
                out _, out var metrics);
            // Clamped so a hit past the end cannot yield an index beyond the text.
            return Math.Min((int)(metrics.TextPosition + (trailingHit ? metrics.Length : 0u)), text.Length);
        });
    }

    /// <summary>
    /// Highlight rects for the selected range, one per hit-test run, in the
    /// annotation-local frame; a run never gets narrower than a sliver of its
    /// height, so a selected empty line stays visible.
    /// </summary>
    internal static IReadOnlyList<AnnotationRect> GetTextSelection(TextAnnotation annotation, int start, int length)
    {
        var text = annotation.Text ?? string.Empty;
        // The length is clamped against what remains after start, so start + length never passes
        // the end of the text.
        start = Math.Clamp(start, 0, text.Length); length = Math.Clamp(length, 0, text.Length - start);
        if (length == 0) return Array.Empty<AnnotationRect>();
        var content = TextContentRect(annotation);
        return WithTextEditLayout(annotation, content.W, content.H, layout =>
        {
            var runs = layout.HitTestTextRange((uint)start, (uint)length,
                content.X, content.Y);
            var rects = new AnnotationRect[runs.Length];
            for (var i = 0; i < runs.Length; i++)
            {
                rects[i] = new AnnotationRect(runs[i].Left, runs[i].Top,
                    Math.Max(runs[i].Width, runs[i].Height * .3f), runs[i].Height);
            }
            return rects;
        });
    }

    public static Tilt3DLayeredFrame RenderLayered(EditableProjectDocument document, ExportRecipe recipe)
    {
        using var resources = new AnnotationNativeRenderResources();
        return RenderLayered(document, recipe, ImageTransformPipeline.Render, resources, null);
    }

    /// <summary>
    /// Renders the flat plate, the stage and the depth sprites for the tilted
    /// card view by the document's recipe. <paramref name="resources"/> is the
    /// caller's held pack; a standalone render uses a throwaway one.
    /// </summary>
    internal static Tilt3DLayeredFrame RenderLayered(EditableProjectDocument document, ExportRecipe requestedRecipe,
        Func<AcquiredFrame, ExportRecipe, RenderedFrame> renderBase, AnnotationNativeRenderResources resources,
        AnnotationDecodedImageCache? decodedImages, IReadOnlyList<AnnotationObject>? insetObjects = null)
    {
        document = document.Normalize();
        var surface = document.CanvasStyle ?? CanvasVisualStyle.Default;
        // The flat plate is rendered without tilt, shadow, card lighting or background; the stage
        // and sprites supply those separately.
        var recipe = requestedRecipe.Normalize() with { FlatTilt3DPreview = true };
        var flatStyle = surface with
        {
            Tilt3D = Tilt3DSettings.Off,
            Shadow = false,
            CardLightingSuppressed = true,
            BackgroundBgra = null,
            BackgroundImagePng = Array.Empty<byte>(),
            BackgroundImageAssetEntryName = null,
        };
        var crop = GetExpandedCanvasCrop(document.CropBounds, surface);
        // The inset grows to contain annotations that overflow the crop when tilted.
        var inset = Math.Max(surface.InsetPixels, GetTilt3DOverflowInset(insetObjects ?? document.Objects, crop));
        flatStyle = flatStyle with { InsetPixels = inset };
        var baseFrame = Render(document with
        {
            CanvasStyle = flatStyle,
            Objects = document.Objects.Where(item => item.EffectiveDepth == 0).ToArray(),
        }, recipe, renderBase, resources, decodedImages);
        var scale = recipe.ScaleFactor;
        var crop_ = GetExpandedCanvasCrop(document.CropBounds, surface);
        // Odd quarter turns swap the plate's width and height.
        var plateWidth = (surface.RotationQuarterTurns is 1 or 3 ? crop_.Height : crop_.Width) * scale;
        var plateHeight = (surface.RotationQuarterTurns is 1 or 3 ? crop_.Width : crop_.Height) * scale;
        var fittedLayout = GetCanvasPresentationLayout(plateWidth, plateHeight, flatStyle, scale);
        var fullLayout0 = GetCanvasPresentationLayout(plateWidth, plateHeight, surface, scale);
        var fullWidth = fullLayout0.OutputWidth;
        var fullHeight = fullLayout0.OutputHeight;
        var deviceStage = CreateTilt3DStage(fullWidth, fullHeight, surface, decodedImages);
        var sprites = CreateTilt3DSprites(document, recipe, crop_, fittedLayout, resources, decodedImages);
        var frontContent = FindPlateContent(baseFrame.BgraPixels.Span, baseFrame.Width, baseFrame.Height,
            new Tilt3DRect(fittedLayout.ContentLeft, fittedLayout.ContentTop, plateWidth, plateHeight));
        var fittedDecal = baseFrame;
        // When the flat frame differs from the stage in size, crop it so its
        // content sits where the full layout places it.
        if (baseFrame.Width != fullWidth || baseFrame.Height != fullHeight)
        {
            // The delta is the offset between the fitted and full content origins, floored at zero
            // so the crop never starts before the frame.
            var deltaX = Math.Max(0, fittedLayout.ContentLeft - fullLayout0.ContentLeft);
            var deltaY = Math.Max(0, fittedLayout.ContentTop - fullLayout0.ContentTop);
            fittedDecal = new RenderedFrame(
                CropPixels(baseFrame.BgraPixels.ToArray(), baseFrame.Width, deltaX, deltaY,
                Math.Min(fullWidth, baseFrame.Width - deltaX), Math.Min(fullHeight, baseFrame.Height - deltaY)),
                Math.Min(fullWidth, baseFrame.Width - deltaX), Math.Min(fullHeight, baseFrame.Height - deltaY),
                baseFrame.RenderGraph, baseFrame.Recipe, baseFrame.ColorSpace, baseFrame.TransformLabel);
        }
        return new Tilt3DLayeredFrame(new BgraFrame(deviceStage, fullWidth, fullHeight),
            PadPlate(baseFrame),
            frontContent, sprites, fullWidth, fullHeight)
        {
            WholeCanvasPlate = CreateWholeCanvasPlate(fittedDecal, deviceStage),
            BaseContentOrigin = (fittedLayout.ContentLeft + 2d, fittedLayout.ContentTop + 2d),
            ShadowOpacityScale = surface.ShadowAlpha / 96.0,
            ShadowSoftnessScale = surface.ShadowBlur / 24.0,
            Lighting = surface.Lighting,
            // The mean colour of the stage, against which the floating
            // annotations' shadows are tinted.
            BackdropBgra = AverageBgra(deviceStage, fullWidth, 0, 0, fullWidth - 1, fullHeight - 1),
        };
    }
}
