/*
 * Plans and performs the scaling of decoded 32-bit BGRA recording frames into an even-sized encode
 * buffer. CreatePlan picks a content size from a resolution preset, optionally enlarging through
 * SceneResolution and Fit, and rounds each side up to even to get the encode size. The constructor
 * checks that plan and fixes the destination layout. Transform clears the output, then either
 * copies the rows unchanged or resamples them in parallel horizontal bands with SkiaSharp. It
 * finally fills the padding from the last content column and row.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace GaldaVio.Windows;

/// <summary>
/// Content is the scaled picture; Encode is Content rounded up to even sides, and the extra column
/// or row is padding.
/// </summary>
internal readonly record struct RecordingEditVideoOutputPlan(
    int ContentWidth,
    int ContentHeight,
    int EncodeWidth,
    int EncodeHeight)
{
    /// <summary>
    /// True only when neither scaling nor padding happens; an odd 1921-wide source gets EncodeWidth
    /// 1922, so it is false.
    /// </summary>
    public bool IsIdentity(int sourceWidth, int sourceHeight)
    {
        return ContentWidth == sourceWidth
               && ContentHeight == sourceHeight
               && EncodeWidth == sourceWidth
               && EncodeHeight == sourceHeight;
    }
}

internal sealed class RecordingEditFrameResizer
{
    /// <summary>
    /// 256 MiB at 4 bytes per pixel is 67,108,864 pixels, for example 8192x8192.
    /// </summary>
    private const long MaximumDestinationBytes = 256L * 1024L * 1024L;
    /// <summary>
    /// A scene-sized ladder step is taken only if it enlarges the source by at least 25%.
    /// </summary>
    private const double SceneEnlargement = 1.25d;

    public RecordingEditFrameResizer(int sourceWidth, int sourceHeight, RecordingEditVideoOutputPlan plan)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceWidth));
        }

        // Encode must be at least Content and even on both sides; PadEdges depends on EncodeWidth
        // and EncodeHeight being no smaller than the content.
        if (plan.ContentWidth <= 0
            || plan.ContentHeight <= 0
            || plan.EncodeWidth < plan.ContentWidth
            || plan.EncodeHeight < plan.ContentHeight
            || (plan.EncodeWidth & 1) != 0
            || (plan.EncodeHeight & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(plan));
        }

        SourceWidth = sourceWidth;
        SourceHeight = sourceHeight;
        Plan = plan;
        // The checked arithmetic throws OverflowException instead of wrapping to a small or
        // negative size.
        DestinationStride = checked(plan.EncodeWidth * 4);
        DestinationByteCount = checked(DestinationStride * plan.EncodeHeight);
        if (DestinationByteCount > MaximumDestinationBytes)
        {
            throw new NotSupportedException("Edited recording resolution exceeds the bounded 256 MiB output-frame budget.");
        }
    }

    /// <summary>
    /// Selects premultiplied or unpremultiplied alpha for both Skia bitmaps; the unscaled copy path
    /// ignores it.
    /// </summary>
    public bool PreserveAlpha { get; init; }
    public int SourceWidth { get; }
    public int SourceHeight { get; }
    public RecordingEditVideoOutputPlan Plan { get; }
    public int DestinationStride { get; }
    public int DestinationByteCount { get; }

    /// <summary>
    /// Example: 1366x768, Source, sceneSized gives Max1080p, then Fit enlarges by 1920/1366 to
    /// 1920x1079, and MakeEven gives an encode size of 1920x1080.
    /// </summary>
    public static RecordingEditVideoOutputPlan CreatePlan(
        int sourceWidth,
        int sourceHeight,
        GaldaVio.Core.RecordingResolutionPreset preset,
        bool sceneSized = false)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceWidth));
        }

        if (sceneSized)
        {
            preset = SceneResolution(sourceWidth, sourceHeight, preset);
        }

        var content = preset switch
        {
            GaldaVio.Core.RecordingResolutionPreset.Source => new RecordingFrameContentSize(sourceWidth, sourceHeight),
            GaldaVio.Core.RecordingResolutionPreset.Max2160p => Fit(sourceWidth, sourceHeight, 3840, 2160, sceneSized),
            GaldaVio.Core.RecordingResolutionPreset.Max1440p => Fit(sourceWidth, sourceHeight, 2560, 1440, sceneSized),
            GaldaVio.Core.RecordingResolutionPreset.Max1080p => Fit(sourceWidth, sourceHeight, 1920, 1080, sceneSized),
            GaldaVio.Core.RecordingResolutionPreset.Max720p => Fit(sourceWidth, sourceHeight, 1280, 720, sceneSized),
            _ => throw new ArgumentOutOfRangeException(nameof(preset))
        };

        return new RecordingEditVideoOutputPlan(
            content.Width,
            content.Height,
            MakeEven(content.Width),
            MakeEven(content.Height));
    }

    /// <summary>
    /// Presets other than Source come back unchanged. For Source, the smallest ladder step that
    /// enlarges by at least 1.25 wins. Otherwise any enlargement within 2160p picks Max2160p:
    /// 3200x1800 gives 0.6, 0.8 and then 1.2, so it falls through to Max2160p, while 4000x2250
    /// (0.96) stays Source.
    /// </summary>
    public static GaldaVio.Core.RecordingResolutionPreset SceneResolution(
        int sourceWidth,
        int sourceHeight,
        GaldaVio.Core.RecordingResolutionPreset preset)
    {
        if (preset != GaldaVio.Core.RecordingResolutionPreset.Source)
        {
            return preset;
        }

        var ladder = new[]
        {
            (GaldaVio.Core.RecordingResolutionPreset.Max1080p, 1920, 1080),
            (GaldaVio.Core.RecordingResolutionPreset.Max1440p, 2560, 1440),
            (GaldaVio.Core.RecordingResolutionPreset.Max2160p, 3840, 2160)
        };
        foreach (var (candidate, width, height) in ladder)
        {
            if (FitScale(sourceWidth, sourceHeight, width, height) >= SceneEnlargement)
            {
                return candidate;
            }
        }

        return FitScale(sourceWidth, sourceHeight, 3840, 2160) > 1
            ? GaldaVio.Core.RecordingResolutionPreset.Max2160p
            : GaldaVio.Core.RecordingResolutionPreset.Source;
    }

    /// <summary>
    /// Order matters: zeroing first means the draw composites over transparent black, and padding
    /// runs last so it can copy finished edge pixels.
    /// </summary>
    public void Transform(
        ReadOnlySpan<byte> source,
        int sourceStride,
        Span<byte> destination,
        CancellationToken cancellation = default)
    {
        // A stride narrower than four bytes per pixel, or too few rows, is rejected before any
        // pointer work; overflow in either product throws.
        if (checked(sourceStride < SourceWidth * 4 || source.Length < sourceStride * SourceHeight))
        {
            throw new ArgumentException("The decoded recording frame is smaller than its declared dimensions.", nameof(source));
        }
        if (destination.Length < DestinationByteCount)
        {
            throw new ArgumentException("The edited recording output buffer is too small.", nameof(destination));
        }

        destination[..DestinationByteCount].Clear();
        // An odd-sized source still lands here and is only padded, not resampled.
        if (Plan.ContentWidth == SourceWidth && Plan.ContentHeight == SourceHeight)
        {
            CopyWithoutResampling(source, sourceStride, destination, cancellation);
        }
        else
        {
            ResizeHighQuality(source, sourceStride, destination, cancellation);
        }

        PadEdges(destination);
    }

    private void CopyWithoutResampling(
        ReadOnlySpan<byte> source,
        int sourceStride,
        Span<byte> destination,
        CancellationToken cancellation)
    {
        // Only content bytes are copied; any wider source stride is skipped, and the destination
        // tail of each row is left to PadEdges.
        var rowBytes = checked(Plan.ContentWidth * 4);
        for (var row = 0; row < Plan.ContentHeight; row++)
        {
            cancellation.ThrowIfCancellationRequested();
            source.Slice(checked(row * sourceStride), rowBytes)
                .CopyTo(destination.Slice(checked(row * DestinationStride), rowBytes));
        }
    }

    /// <summary>
    /// Cancellation is checked only before and after the parallel draw; a started resize runs to
    /// completion.
    /// </summary>
    private unsafe void ResizeHighQuality(
        ReadOnlySpan<byte> source,
        int sourceStride,
        Span<byte> destination,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // All threads share these read-only pinned source pixels; each band owns
        // a disjoint destination rectangle and therefore a disjoint write range.
        fixed (byte* sourceBytes = &MemoryMarshal.GetReference(source))
        fixed (byte* destinationBytes = &MemoryMarshal.GetReference(destination))
        {
            var sourceInfo = new SKImageInfo(
                SourceWidth,
                SourceHeight,
                SKColorType.Bgra8888,
                PreserveAlpha ? SKAlphaType.Premul : SKAlphaType.Unpremul);
            // Fixed pointers cannot be captured by the lambda, so they pass as IntPtr. The pins
            // stay valid because Parallel.For returns only after every band finishes inside the
            // fixed block.
            var sourceAddress = (IntPtr)sourceBytes;
            var destinationAddress = (IntPtr)destinationBytes;
            // Roughly one band per 64 rows, limited to ProcessorCount-1 and to 8, never below 1:
            // 1080 rows on 16 cores gives min(15, 16) = 15, clamped to 8, while 100 rows gives 1.
            var bands = Math.Clamp(Math.Min(Environment.ProcessorCount - 1, Plan.ContentHeight / 64), 1, 8);
            Parallel.For(0, bands, band =>
            {
                // Integer boundaries make each band's bottom the next band's top, so rows
                // 0..ContentHeight are covered exactly once; 1080 rows in 8 bands is 135 each.
                var top = Plan.ContentHeight * band / bands;
                var bottom = Plan.ContentHeight * (band + 1) / bands;
                ResizeBand(sourceInfo, sourceAddress, sourceStride, destinationAddress, top, bottom);
            });
        }

        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Each band wraps the whole source and only its own destination rows as Skia bitmaps over the
    /// pinned memory. It then draws the full scaled frame, and the target bounds clip away every
    /// row outside the band.
    /// </summary>
    private void ResizeBand(
        SKImageInfo sourceInfo,
        IntPtr source,
        int sourceStride,
        IntPtr destination,
        int top,
        int bottom)
    {
        using var sampled = new SKBitmap();
        if (!sampled.InstallPixels(sourceInfo, source, sourceStride))
        {
            throw new InvalidOperationException("Could not map the decoded source frame for high-quality resizing.");
        }

        sampled.SetImmutable();
        var destinationInfo = new SKImageInfo(
            Plan.ContentWidth,
            bottom - top,
            SKColorType.Bgra8888,
            sourceInfo.AlphaType);
        using var target = new SKBitmap();
        if (!target.InstallPixels(destinationInfo, IntPtr.Add(destination, checked(top * DestinationStride)), DestinationStride))
        {
            throw new InvalidOperationException("Could not map the edited frame buffer for high-quality resizing.");
        }

        using var canvas = new SKCanvas(target);
        using var paint = new SKPaint { IsAntialias = true };
        // Shifts the drawing up so scaled row top lands on band row 0; with top 135, scaled row
        // 135 is written to the band's first row.
        canvas.Translate(0, -top);
        // Every band draws the same full destination rectangle with Catmull-Rom, so pixels along
        // band seams sample neighbouring source rows exactly as a single draw would.
        canvas.DrawBitmap(sampled, new SKRect(0, 0, Plan.ContentWidth, Plan.ContentHeight), new SKSamplingOptions(SKCubicResampler.CatmullRom), paint);
        // Flushes the drawing into the wrapped buffer before the bitmaps are disposed.
        canvas.Flush();
    }

    /// <summary>
    /// Columns are padded before rows, so the copied last row already carries its padded pixel and
    /// the bottom-right corner is filled; with 1079 content rows and 1080 encode rows, row 1079
    /// becomes a copy of row 1078.
    /// </summary>
    private void PadEdges(Span<byte> destination)
    {
        if (Plan.EncodeWidth > Plan.ContentWidth)
        {
            for (var row = 0; row < Plan.ContentHeight; row++)
            {
                var rowStart = checked(row * DestinationStride);
                var primary = destination.Slice(checked(rowStart + (Plan.ContentWidth - 1) * 4), 4);
                for (var column = Plan.ContentWidth; column < Plan.EncodeWidth; column++)
                {
                    primary.CopyTo(destination.Slice(checked(rowStart + column * 4), 4));
                }
            }
        }

        if (Plan.EncodeHeight > Plan.ContentHeight)
        {
            var source = destination.Slice(checked((Plan.ContentHeight - 1) * DestinationStride), DestinationStride);
            for (var row = Plan.ContentHeight; row < Plan.EncodeHeight; row++)
            {
                source.CopyTo(destination.Slice(checked(row * DestinationStride), DestinationStride));
            }
        }
    }

    /// <summary>The output resolutions the editor and the export dialog offer, in list order.</summary>
    public static ReadOnlySpan<GaldaVio.Core.RecordingResolutionPreset> ResolutionChoices =>
    [
        GaldaVio.Core.RecordingResolutionPreset.Source,
        GaldaVio.Core.RecordingResolutionPreset.Max2160p,
        GaldaVio.Core.RecordingResolutionPreset.Max1440p,
        GaldaVio.Core.RecordingResolutionPreset.Max1080p,
        GaldaVio.Core.RecordingResolutionPreset.Max720p
    ];

    /// <summary>
    /// Scene-sized labels drop "max" and call Source "Auto"; any unlisted value falls to the
    /// Source/Auto label.
    /// </summary>
    public static string ResolutionName(GaldaVio.Core.RecordingResolutionPreset preset, bool sceneSized) => preset switch
    {
        GaldaVio.Core.RecordingResolutionPreset.Max2160p => sceneSized ? "2160p" : "2160p max",
        GaldaVio.Core.RecordingResolutionPreset.Max1440p => sceneSized ? "1440p" : "1440p max",
        GaldaVio.Core.RecordingResolutionPreset.Max1080p => sceneSized ? "1080p" : "1080p max",
        GaldaVio.Core.RecordingResolutionPreset.Max720p => sceneSized ? "720p" : "720p max",
        _ => sceneSized ? "Auto" : "Source"
    };

    /// <summary>
    /// Portrait sources swap the box limits. Without enlarging, or when the frame already exceeds
    /// the box, FitWithin decides; otherwise both sides grow by the same factor and are clamped to
    /// the box.
    /// </summary>
    private static RecordingFrameContentSize Fit(int sourceWidth, int sourceHeight, int landscapeWidth, int landscapeHeight, bool enlarge)
    {
        var portrait = sourceHeight > sourceWidth;
        var maximumWidth = portrait ? landscapeHeight : landscapeWidth;
        var maximumHeight = portrait ? landscapeWidth : landscapeHeight;
        var scale = FitScale(sourceWidth, sourceHeight, landscapeWidth, landscapeHeight);
        if (!enlarge || scale <= 1)
        {
            return RecordingFrameScaler.FitWithin(sourceWidth, sourceHeight, maximumWidth, maximumHeight);
        }

        return new RecordingFrameContentSize(
            Math.Clamp((int)Math.Round(sourceWidth * scale), 1, maximumWidth),
            Math.Clamp((int)Math.Round(sourceHeight * scale), 1, maximumHeight));
    }

    /// <summary>
    /// The largest uniform factor fitting the box turned to the source's orientation; 1080x1920
    /// against 1920x1080 uses a 1080x1920 box, giving 1.0.
    /// </summary>
    private static double FitScale(int sourceWidth, int sourceHeight, int landscapeWidth, int landscapeHeight)
    {
        var portrait = sourceHeight > sourceWidth;
        return Math.Min(
            (portrait ? landscapeHeight : landscapeWidth) / (double)sourceWidth,
            (portrait ? landscapeWidth : landscapeHeight) / (double)sourceHeight);
    }

    /// <summary>
    /// An odd value rounds up, so 1079 becomes 1080; int.MaxValue throws OverflowException.
    /// </summary>
    private static int MakeEven(int value) => (value & 1) == 0 ? value : checked(value + 1);
}
