/*
 * Turns an acquired frame and an export recipe into a rendered frame plus a semicolon-joined list
 * of transform labels. It first normalizes the recipe and validates colour handling and the pixel
 * byte count. Preserve HDR then returns a copy of the original pixels untouched. Every other mode
 * starts from SDR BGRA bytes, either tone-mapped from retained high-precision pixels or taken from
 * the frame. It then optionally applies fringe cleanup, a 2× upscale and, for Enhanced,
 * UI-primitive and text compositing, in that order, each step adding a label.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static class ImageTransformPipeline
{
    private const int MaximumDimension = 16384;
    private const long MaximumPixelBytes = 512L * 1024 * 1024;

    public static RenderedFrame Render(AcquiredFrame source, ExportRecipe requestedRecipe)
    {
        ArgumentNullException.ThrowIfNull(source);
        return Render(EnhancedRenderGraph.CreateOriginalOnly(source), requestedRecipe);
    }

    public static RenderedFrame Render(EnhancedRenderGraph renderGraph, ExportRecipe requestedRecipe)
    {
        ArgumentNullException.ThrowIfNull(renderGraph);
        var source = renderGraph.Original.Frame;
        var recipe = requestedRecipe.Normalize();
        ValidateColorTreatment(source, recipe);

        // There are four bytes per pixel. The checked product throws OverflowException for
        // oversized dimensions before the comparison runs.
        int expectedBytes = checked(source.Width * source.Height * 4);
        if (source.BgraPixels.Length != expectedBytes)
        {
            throw new InvalidDataException("The source frame byte count does not match its physical dimensions.");
        }

        if (recipe.ColorMode == ExportColorMode.PreserveHdr)
        {
            return new RenderedFrame(
                source.BgraPixels.ToArray(),
                source.Width,
                source.Height,
                renderGraph,
                recipe,
                "scRGB-linear",
                "scRGB-linear-preserved;jpeg-xr-hdr;preview=scRGB-linear-to-sRGB-aces");
        }

        // Frames with high-precision pixels are tone-mapped into fresh SDR bytes. Other frames go
        // through WorkingPixels, which copies unless the recipe leaves the buffer unchanged.
        byte[] output = source.HasHighPrecisionPixels
            ? HdrToneMapper.ToSdrBgra(source.LinearRgba16FloatPixels!.Value.Span, source.Width, source.Height)
            : WorkingPixels(source, recipe, renderGraph);
        int width = source.Width;
        int height = source.Height;
        var labels = new List<string>(3) { source.HasHighPrecisionPixels ? "scRGB-linear-to-sRGB-aces" : "sRGB" };
        if (recipe.TextFringeCleanup)
        {
            // Cleanup runs on the unscaled buffer, in the source frame's coordinates, and changes
            // output in place.
            var cleanup = TextFringeCleanup.ApplyInPlace(output, width, height, renderGraph.TextAnalysis.Analysis);
            // For example, the label is "text-fringe-cleanup:12:regions=3" when 12 pixels changed
            // across 3 word regions.
            labels.Add(cleanup.TextRegionCount == 0
                ? "text-fringe-cleanup:no-text-mask"
                : cleanup.ChangedPixelCount > 0
                    ? $"text-fringe-cleanup:{cleanup.ChangedPixelCount}:regions={cleanup.TextRegionCount}"
                    : $"text-fringe-cleanup:no-fringe:regions={cleanup.TextRegionCount}");
        }

        if (recipe.Scale == ExportScale.TwoX)
        {
            // Dimensions are checked before the upscaler runs. An 8192×8192 source passes the
            // 16384 side limit at 2×, but it needs 16384 × 16384 × 4 = 1,073,741,824 bytes, which
            // is above the 512 MiB budget, so it throws.
            int scaledWidth = checked(width * 2);
            int scaledHeight = checked(height * 2);
            ValidateOutputDimensions(scaledWidth, scaledHeight);
            var upscale = RasterUpscaleRouter.Scale2X(recipe.RasterUpscaleBackend, output, width, height);
            output = upscale.Pixels;
            width = scaledWidth;
            height = scaledHeight;
            labels.Add(upscale.TransformLabel);
        }

        if (recipe.RenderVariant == RenderVariant.Enhanced && renderGraph.HasAcceptedNodes)
        {
            int uiPrimitiveCount = renderGraph.AcceptedNodes.OfType<CapturedUiPrimitiveRenderNode>().Count();
            if (uiPrimitiveCount > 0)
            {
                // Compositing runs after any upscale, on the final dimensions, with UI primitives
                // drawn before text. The text compositor runs whenever accepted nodes exist, even
                // if none of them are text nodes.
                output = CapturedUiPrimitiveCompositor.Composite(output, width, height, renderGraph.AcceptedNodes, recipe.ScaleFactor);
                labels.Add($"ui-primitives:{uiPrimitiveCount}");
            }
            output = CapturedTextCompositor.Composite(output, width, height, source, renderGraph.AcceptedNodes, recipe.ScaleFactor);
            int nodeCount = renderGraph.AcceptedNodes.OfType<CapturedTextRenderNode>().Count();
            if (nodeCount > 0)
            {
                labels.Add($"semantic-text:{nodeCount}");
            }
        }

        return new RenderedFrame(output, width, height, renderGraph, recipe, "sRGB", string.Join(';', labels));
    }

    private static byte[] WorkingPixels(AcquiredFrame source, ExportRecipe recipe, EnhancedRenderGraph renderGraph)
    {
        // The frame's own backing array is returned without a copy only when the recipe applies
        // none of the later steps and the memory spans that entire array. In that case the
        // rendered frame and the source share one buffer.
        if (!recipe.TextFringeCleanup
            && recipe.Scale == ExportScale.OneX
            && (recipe.RenderVariant != RenderVariant.Enhanced || !renderGraph.HasAcceptedNodes)
            && MemoryMarshal.TryGetArray<byte>(source.BgraPixels, out var segment)
            && segment.Array is { } array
            && segment.Offset == 0
            && segment.Count == array.Length)
        {
            return array;
        }

        return source.BgraPixels.ToArray();
    }

    private static void ValidateColorTreatment(AcquiredFrame source, ExportRecipe recipe)
    {
        if (recipe.ColorMode == ExportColorMode.PreserveHdr)
        {
            // Preserve HDR needs a retained FP16 scRGB frame, JPEG XR output, an unmodified
            // Original at 1× and a passing codec probe. The probe is checked last.
            if (!source.HasHighPrecisionPixels
                || !string.Equals(source.PixelFormat, "R16G16B16A16_FLOAT", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(source.ColorSpace, "scRGB-linear", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Preserve HDR is unavailable because this capture does not contain a retained scRGB FP16 working frame.");
            }
            if (recipe.Format != ExportImageFormat.Jxr)
            {
                throw new NotSupportedException("Preserve HDR currently requires JPEG XR (.jxr), the validated Windows scRGB FP16 output path.");
            }
            if (recipe.Scale != ExportScale.OneX || recipe.TextFringeCleanup || recipe.RenderVariant != RenderVariant.Original)
            {
                throw new NotSupportedException("Preserve HDR currently supports the immutable Original at 1× only, without SDR-only cleanup or reconstruction transforms.");
            }
            if (!ExportCapabilities.CanPreserveHdr(source))
            {
                throw new NotSupportedException("Preserve HDR is unavailable because the local Windows JPEG XR codec did not pass the scRGB FP16 encode/reopen capability probe.");
            }
            return;
        }

        // High-precision frames are tone-mapped, so only byte-only frames must already declare
        // sRGB.
        if (!source.HasHighPrecisionPixels
            && !string.Equals(source.ColorSpace, "sRGB", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"The frame declares '{source.ColorSpace}', but no validated transform to the canonical sRGB working space is available yet.");
        }
    }

    private static void ValidateOutputDimensions(int width, int height)
    {
        // Each side must be 1..16384, and the total at 4 bytes per pixel must be at most 512 MiB.
        // 16384 × 8192 comes to exactly 536,870,912 bytes and is still accepted.
        if (width <= 0 || height <= 0 || width > MaximumDimension || height > MaximumDimension)
        {
            throw new InvalidDataException("The requested export scale exceeds the supported output dimension limit.");
        }

        long outputBytes = checked((long)width * height * 4L);
        if (outputBytes > MaximumPixelBytes)
        {
            throw new InvalidDataException("The requested export scale exceeds the bounded image-memory budget.");
        }
    }
}
