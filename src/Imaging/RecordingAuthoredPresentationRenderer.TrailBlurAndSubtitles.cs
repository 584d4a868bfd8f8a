/*
 * Renders transition effects and burned-in subtitles into BGRA frame buffers of stride × height
 * bytes, four bytes per pixel. Mask reveal and pixel blends run per pixel over row bands, while
 * push, trail blur and scaled or focal transitions are expressed as offset, weighted
 * TransitionLayer rectangles and handed to RasterizeTransitionLayers. The public subtitle entry
 * points validate the frame, find the cue for a timestamp and build a layout with
 * GetSubtitleLayout. That layout is drawn either straight onto the frame through SkiaGpu or into a
 * reused scratch buffer that is then composited over the pixels. Typeface lookups share a cache
 * guarded by TypefaceCacheGate, and small interpolation and color helpers serve both halves.
 */
using System.Buffers;
using System.IO;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static unsafe partial class RecordingAuthoredPresentationRenderer
{
    /// <summary>
    /// Reveals the incoming frame through a circle that grows from the frame center. Pixels inside
    /// it take incoming, pixels outside take outgoing, and a band of width 2 × feather between them
    /// blends. Example: 1920×1080 with featherPercent 50 gives feather = 1080 × 0.052 ≈ 56.2 and
    /// maximumRadius ≈ 1101.4.
    /// </summary>
    private static void ComposeMaskReveal(
        byte[] destination,
        byte[] outgoing,
        byte[] incoming,
        int width,
        int height,
        int stride,
        double progress,
        int featherPercent,
        CancellationToken cancellation)
    {
        // Checked so an oversized stride × height throws OverflowException rather than wrapping to
        // a small length.
        var totalLength = checked(stride * height);
        using var outgoingLease = RecordingFrameLease.CopyIfAliased(destination, outgoing, totalLength);
        using var incomingLease = RecordingFrameLease.CopyIfAliased(destination, incoming, totalLength);
        // Both sources are resolved from their leases before any pixel of destination is written.
        var outgoingSource = outgoingLease.Or(outgoing);
        var incomingSource = incomingLease.Or(incoming);
        var centerX = width * 0.5;
        var centerY = height * 0.5;
        // This is the distance from the center to a corner, so a radius past it covers every
        // pixel.
        var maximumRadius = Math.Sqrt((centerX * centerX) + (centerY * centerY));
        var featherAmount = Math.Clamp(featherPercent, 0, 100) / 100d;
        // Feather spans 0.4% to 10% of the shorter side and is never below 1 pixel.
        var feather = Math.Max(1d, Math.Min(width, height) * Lerp(0.004, 0.10, featherAmount));
        // The radius runs from -feather to maximumRadius + feather. At progress 0 the outer edge
        // sits at about 0.001, so every pixel is outgoing. At progress 1 the inner edge sits at
        // maximumRadius, so every pixel is incoming.
        var radius = Lerp(-feather, maximumRadius + feather, progress);
        var innerRadius = (radius - feather) - 0.001;
        // A non-positive inner radius becomes -1, so no squared distance, which is never negative,
        // takes the pure-incoming path.
        var innerSquared = innerRadius > 0 ? innerRadius * innerRadius : -1;
        var outerRadius = radius + feather + 0.001;
        var outerSquared = outerRadius * outerRadius;

        // Each band writes only destination rows rowStart through rowEnd - 1.
        ForEachRowBand(width, height, (rowStart, rowEnd) =>
        {
            for (var row = rowStart; row < rowEnd; row++)
            {
                // The 0.5 offset measures from pixel centers, so the circle stays symmetric about
                // the frame center.
                var deltaY = row + 0.5 - centerY;
                var rowOffset = row * stride;
                for (var column = 0; column < width; column++)
                {
                    var deltaX = column + 0.5 - centerX;
                    var squared = (deltaX * deltaX) + (deltaY * deltaY);
                    var pixelOffset = rowOffset + (column * 4);
                    // Squared distances are compared first, so only pixels inside the feather band
                    // need a square root.
                    if (squared < innerSquared)
                        CopyRoundTripped(destination, incomingSource, pixelOffset);
                    else if (squared > outerSquared)
                        CopyRoundTripped(destination, outgoingSource, pixelOffset);
                    else
                    {
                        // Signed radius gives the mask coverage across the feather; the smoothstep avoids a hard edge.
                        var signedRadius = ((radius + feather) - Math.Sqrt(squared)) / Math.Max(double.Epsilon, feather * 2d);
                        // signedRadius is 0 at radius + feather and 1 at radius - feather. A pixel
                        // exactly at radius gives 0.5, and the smoothstep leaves that at 0.5.
                        var coverage = SmoothStep(Math.Clamp(signedRadius, 0d, 1d));
                        BlendPixel(destination, outgoingSource, incomingSource, pixelOffset, coverage);
                    }
                }
            }
        }, cancellation);
    }

    /// <summary>
    /// Color bytes are mapped through the LinearRoundTrip table indexed by the source byte, and
    /// alpha is copied unchanged. The offset must point at the first byte of a pixel.
    /// </summary>
    private static void CopyRoundTripped(byte[] destination, byte[] source, int offset)
    {
        destination[offset + 0] = LinearRoundTrip[source[offset + 0]];
        destination[offset + 1] = LinearRoundTrip[source[offset + 1]];
        destination[offset + 2] = LinearRoundTrip[source[offset + 2]];
        destination[offset + 3] = source[offset + 3];
    }

    /// <summary>
    /// Blurs destination in place along the wipe axis. It snapshots the frame, then draws five
    /// copies shifted by -2 to +2 steps of travel, each weighted. At progress 0.5 with intensity 1
    /// on 1920×1080, travel reaches 1920 × 0.032 = 61.44 pixels per step.
    /// </summary>
    private static void ApplyDirectionalTrailBlur(
        byte[] destination,
        int width,
        int height,
        int stride,
        double progress,
        RecordingWipeDirection direction,
        double intensity,
        CancellationToken cancellation)
    {
        // The envelope is zero at both endpoints, so the steady-state pipeline is untouched outside the edit instant.
        var envelope = Math.Sin(Math.PI * Math.Clamp(progress, 0d, 1d));
        if (envelope <= 0.001)
            return;

        var totalLength = checked(stride * height);
        // The snapshot is required because the layers read the frame that is being overwritten.
        using var sourceLease = RecordingFrameLease.Copy(destination, totalLength);
        var source = sourceLease.Buffer;
        var normalizedIntensity = Math.Clamp(intensity, 0, 1);
        var travel = (float)(Math.Max(width, height) * Lerp(0.008, 0.032, normalizedIntensity) * envelope);
        var (axisX, axisY) = ResolveTrailAxis(direction, travel);
        var edgeWeight = Lerp(0.045, 0.110, normalizedIntensity);
        var innerWeight = Lerp(0.100, 0.170, normalizedIntensity);
        // The weights sum to 1. Intensity 0 gives 0.045, 0.10, 0.71, 0.10, 0.045, and intensity 1
        // gives 0.11, 0.17, 0.44, 0.17, 0.11.
        double[] weights =
        [
            edgeWeight,
            innerWeight,
            1d - (2d * edgeWeight) - (2d * innerWeight),
            innerWeight,
            edgeWeight
        ];

        RasterizeTransitionLayers(
            destination, width, height, stride,
            TrailLayers(source, axisX, axisY, weights, 0f, 0f, width, height),
            cancellation);
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// A lighter trail whose travel scales with the frame length along the wipe axis, not the
    /// longer side, and whose side weights fade with fastPhase. With intensity 0.5 and phase 1 the
    /// weights are 0.045, 0.095, 0.72, 0.095, 0.045. The center weight is floored at 0.
    /// </summary>
    private static void ApplyRefinedDirectionalTrailBlur(
        byte[] destination,
        int width,
        int height,
        int stride,
        RecordingWipeDirection direction,
        double intensity,
        double fastPhase,
        CancellationToken cancellation)
    {
        var phase = Math.Clamp(fastPhase, 0d, 1d);
        if (phase <= 0.001)
            return;

        var totalLength = checked(stride * height);
        using var sourceLease = RecordingFrameLease.Copy(destination, totalLength);
        var source = sourceLease.Buffer;
        var verticalAxis = direction is RecordingWipeDirection.TopToBottom or RecordingWipeDirection.BottomToTop;
        var travel = (float)((verticalAxis ? height : width) * Lerp(0.004, 0.018, intensity) * phase);
        var (axisX, axisY) = ResolveTrailAxis(direction, travel);
        var edge = Lerp(0.025, 0.065, intensity) * phase;
        var inner = Lerp(0.070, 0.120, intensity) * phase;
        // When the side weights exceed 1 in total, the center is clamped to 0 rather than going
        // negative.
        var center = Math.Max(0, 1d - (2d * edge) - (2d * inner));

        double[] weights = [edge, inner, center, inner, edge];
        // The margin extends each shifted layer past the frame so the outermost layers still cover the edges.
        var phaseMargin = Math.Max(2f, (Math.Max(MathF.Abs(axisX), MathF.Abs(axisY)) * 2.25f) + 2f);
        RasterizeTransitionLayers(
            destination, width, height, stride,
            TrailLayers(source, axisX, axisY, weights, -phaseMargin, -phaseMargin, width + phaseMargin, height + phaseMargin),
            cancellation);
        // Alpha rows are forced opaque only after all the blended layers are rasterized.
        ForceOpaqueAlphaRows(destination, width, height, stride, cancellation);
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Any direction other than the three listed falls through to positive X.
    /// </summary>
    private static (float X, float Y) ResolveTrailAxis(RecordingWipeDirection direction, float travel) => direction switch
    {
        RecordingWipeDirection.RightToLeft => (-travel, 0f),
        RecordingWipeDirection.TopToBottom => (0f, travel),
        RecordingWipeDirection.BottomToTop => (0f, -travel),
        _ => (travel, 0f)
    };

    /// <summary>
    /// Index 2 is unshifted and the others move ±1 or ±2 steps along the axis. Opacity is quantized
    /// to 1/255 steps, so 0.045 becomes 11/255 ≈ 0.043.
    /// </summary>
    private static TransitionLayer[] TrailLayers(
        byte[] source, float axisX, float axisY, double[] weights, float left, float top, float right, float bottom)
    {
        var layers = new TransitionLayer[weights.Length];
        for (var index = 0; index < weights.Length; index++)
        {
            var shift = index - 2f;
            var packDx = axisX * shift;
            var packDy = axisY * shift;
            layers[index] = new TransitionLayer(
                source, left + packDx, top + packDy, right + packDx, bottom + packDy,
                ToAlphaByte(weights[index]) / 255f);
        }

        return layers;
    }

    /// <summary>
    /// Skips sigma at or below 0.05 and caps it at 5. The margin of 3.2 × sigma, never below 2,
    /// pads the layer past the frame, so sigma 5 pads 16 pixels.
    /// </summary>
    private static void ApplySafeTransitionBlur(
        byte[] destination,
        int width,
        int height,
        int stride,
        double sigma,
        CancellationToken cancellation)
    {
        if (sigma <= 0.05)
            return;

        var safeSigma = (float)Math.Clamp(sigma, 0.05, 5d);
        var margin = Math.Max(2f, safeSigma * 3.2f);
        RasterizeBlurredTransitionLayer(
            destination, width, height, stride,
            new TransitionLayer(destination, -margin, -margin, width + margin, height + margin, 1f),
            safeSigma, cancellation);
        ForceOpaqueAlphaRows(destination, width, height, stride, cancellation);
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// 4p(1 - p) peaks at 1 when p = 0.5. Subtracting 0.58 and dividing by 0.42 makes the phase
    /// nonzero only for p between about 0.176 and 0.824, and it reaches 1 at the midpoint.
    /// </summary>
    private static double ResolveTransitionFastPhase(double progress)
    {
        var clamped = Math.Clamp(progress, 0d, 1d);
        return SmoothStep(Math.Clamp(((4d * clamped * (1d - clamped)) - 0.58d) / 0.42d, 0d, 1d));
    }

    /// <summary>
    /// Centers a scaled copy of the frame. Scale below 1 shrinks it, so scale 0.5 on a width of
    /// 1920 gives width 960 at left 480.
    /// </summary>
    private static TransitionLayer ScaledTransitionLayer(byte[] source, int width, int height, double scale, double opacity)
    {
        var scaledWidth = width * (float)scale;
        var scaledHeight = height * (float)scale;
        var left = (width - scaledWidth) / 2f;
        var top = (height - scaledHeight) / 2f;
        return new TransitionLayer(source, left, top, left + scaledWidth, top + scaledHeight, ToAlphaByte(opacity) / 255f);
    }

    /// <summary>
    /// Scales about a focal point, kept at the same output position. Example: width 1000, focalX
    /// 0.25, scale 2 gives left = 250 - 500 = -250, and the source point at 25% lands at -250 + 500
    /// = 250. Non-finite focal values fall back to 0.5, and scale is floored at 1.
    /// </summary>
    private static void DrawScaledTransitionLayerAtFocal(
        SKCanvas canvas, SKBitmap bitmap, SKRect sourceRect,
        int width, int height,
        double scale, double opacity,
        double focalX, double focalY,
        SKSamplingOptions sampling)
    {
        var clampedFocalX = Math.Clamp(double.IsFinite(focalX) ? focalX : 0.5, 0d, 1d);
        var clampedFocalY = Math.Clamp(double.IsFinite(focalY) ? focalY : 0.5, 0d, 1d);
        var scaledWidth = width * (float)Math.Max(1d, scale);
        var scaledHeight = height * (float)Math.Max(1d, scale);
        var focalOutputX = width * (float)clampedFocalX;
        var focalOutputY = height * (float)clampedFocalY;
        var left = focalOutputX - (scaledWidth * (float)clampedFocalX);
        var top = focalOutputY - (scaledHeight * (float)clampedFocalY);
        // The white paint carries only the alpha, so opacity modulates the bitmap without tinting
        // it.
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(255, 255, 255, ToAlphaByte(opacity))
        };
        canvas.DrawBitmap(bitmap, sourceRect, new SKRect(left, top, left + scaledWidth, top + scaledHeight), sampling, paint);
    }

    /// <summary>
    /// Uses the same focal geometry as DrawScaledTransitionLayerAtFocal but rasterizes it into a
    /// byte buffer at full opacity.
    /// </summary>
    private static void RenderScaledTransitionFrameAtFocal(
        byte[] destination,
        byte[] source,
        int width,
        int height,
        int stride,
        double scale,
        double focalX,
        double focalY,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var clampedFocalX = Math.Clamp(double.IsFinite(focalX) ? focalX : 0.5, 0d, 1d);
        var clampedFocalY = Math.Clamp(double.IsFinite(focalY) ? focalY : 0.5, 0d, 1d);
        var clampedScale = Math.Max(1d, scale);
        var scaledWidth = width * (float)clampedScale;
        var scaledHeight = height * (float)clampedScale;
        var focalOutputX = width * (float)clampedFocalX;
        var focalOutputY = height * (float)clampedFocalY;
        var left = focalOutputX - (scaledWidth * (float)clampedFocalX);
        var top = focalOutputY - (scaledHeight * (float)clampedFocalY);
        RasterizeTransitionLayers(
            destination, width, height, stride,
            [new TransitionLayer(source, left, top, left + scaledWidth, top + scaledHeight, 1f)],
            cancellation);
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Slides both frames together so the incoming frame abuts the outgoing one. Example, default
    /// direction: progress 0.25 at width 1920 puts outgoing at left 480 and incoming at -1440, so
    /// their edges meet at x = 480.
    /// </summary>
    private static void ComposePush(
        byte[] destination,
        byte[] outgoing,
        byte[] incoming,
        int width,
        int height,
        int stride,
        double progress,
        RecordingWipeDirection direction,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var totalLength = checked(stride * height);
        using var outgoingLease = RecordingFrameLease.CopyIfAliased(destination, outgoing, totalLength);
        using var incomingLease = RecordingFrameLease.CopyIfAliased(destination, incoming, totalLength);
        var outgoingSource = outgoingLease.Or(outgoing);
        var incomingSource = incomingLease.Or(incoming);
        // Progress is only clamped here and no easing curve is applied.
        var eased = Math.Clamp(progress, 0d, 1d);
        float outgoingLeft = 0, outgoingTop = 0, incomingLeft = 0, incomingTop = 0;
        switch (direction)
        {
            case RecordingWipeDirection.RightToLeft:
                outgoingLeft = (float)(-eased * width);
                incomingLeft = outgoingLeft + width;
                break;
            case RecordingWipeDirection.TopToBottom:
                outgoingTop = (float)(eased * height);
                incomingTop = outgoingTop - height;
                break;
            case RecordingWipeDirection.BottomToTop:
                outgoingTop = (float)(-eased * height);
                incomingTop = outgoingTop + height;
                break;
            default:
                outgoingLeft = (float)(eased * width);
                incomingLeft = outgoingLeft - width;
                break;
        }

        RasterizeTransitionLayers(
            destination, width, height, stride,
            [
                new TransitionLayer(outgoingSource, outgoingLeft, outgoingTop, outgoingLeft + width, outgoingTop + height, 1f),
                new TransitionLayer(incomingSource, incomingLeft, incomingTop, incomingLeft + width, incomingTop + height, 1f)
            ],
            cancellation);
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Color channels are interpolated in linear 16-bit space through ToLinear16 and FromLinear16,
    /// while alpha is interpolated directly in byte space. Alpha 255 to 0 at 0.5 gives 127.5, which
    /// rounds to even as 128.
    /// </summary>
    private static void BlendPixel(byte[] destination, byte[] outgoing, byte[] incoming, int offset, double incomingAlpha)
    {
        var alpha = Math.Clamp(incomingAlpha, 0d, 1d);
        for (var channel = 0; channel < 3; channel++)
        {
            var from = RecordingTemporalSupersamplingProcessor.ToLinear16(outgoing[offset + channel]);
            var to = RecordingTemporalSupersamplingProcessor.ToLinear16(incoming[offset + channel]);
            destination[offset + channel] = RecordingTemporalSupersamplingProcessor.FromLinear16(Lerp(from, to, alpha));
        }

        destination[offset + 3] = (byte)Math.Clamp(
            (int)Math.Round(Lerp(outgoing[offset + 3], incoming[offset + 3], alpha)),
            byte.MinValue,
            byte.MaxValue);
    }

    /// <summary>
    /// Returns 1 before the edge and 0 after it, with a smoothstep ramp over edge ± halfFeather.
    /// Example: edge 100 and halfFeather 10 at coordinate 95 gives amount 0.25, so the result is 1
    /// - 0.15625 = 0.84375.
    /// </summary>
    private static double ResolveIncomingAlpha(double coordinate, double edge, double halfFeather)
    {
        if (halfFeather <= 0)
            return coordinate < edge ? 1 : 0;
        var start = edge - halfFeather;
        var end = edge + halfFeather;
        var amount = Math.Clamp((coordinate - start) / Math.Max(double.Epsilon, end - start), 0d, 1d);
        return 1d - SmoothStep(amount);
    }

    /// <summary>
    /// A non-positive percent or axis length gives 0. Otherwise the value is rounded and kept
    /// between 1 and axisLength, so 3% of 1920 gives 57.6, which rounds to 58.
    /// </summary>
    private static int ResolveFeatherPixels(int axisLength, int featherPercent) =>
        featherPercent <= 0 || axisLength <= 0
            ? 0
            : Math.Clamp(
                (int)Math.Round(axisLength * Math.Clamp(featherPercent, 0, 100) / 100d),
                1,
                axisLength);

    /// <summary>
    /// A duration of zero or less divides by 1, so there is no division by zero, and the result is
    /// clamped to [0, 1].
    /// </summary>
    private static double NormalizeProgress(long timestamp, long start, long duration) =>
        Math.Clamp((double)(timestamp - start) / Math.Max(1, duration), 0d, 1d);

    /// <summary>
    /// Computes 3x² - 2x³ on the clamped input, so 0.25 maps to 0.15625.
    /// </summary>
    private static double SmoothStep(double value)
    {
        var clamped = Math.Clamp(value, 0d, 1d);
        return clamped * clamped * (3d - (2d * clamped));
    }

    private static double Lerp(double from, double to, double amount) => from + ((to - from) * amount);

    /// <summary>
    /// Scrambles the seed with shifts and multiplies, then maps the low 24 bits to [0, 1]
    /// inclusive. The same seed always yields the same value.
    /// </summary>
    private static double ResolveSeedUnit(int seed)
    {
        unchecked
        {
            var value = (uint)seed;
            value ^= value >> 16;
            value *= 0x7feb352d;
            value ^= value >> 15;
            value *= 0x846ca68b;
            value ^= value >> 16;
            return (value & 0x00ffffff) / 16777215d;
        }
    }

    /// <summary>
    /// Measured relative to a height of 1080. 720 gives about 0.667, and results are clamped to
    /// [0.5, 4], so 360 gives 0.5.
    /// </summary>
    private static float ResolveOutputScale(int height) => Math.Clamp(height / 1080f, 0.5f, 4f);

    /// <summary>
    /// Alpha sits in the top byte, then red, green and blue, so 0x80FF0000 is red 255 at alpha 128.
    /// </summary>
    private static SKColor ToSkColor(uint bgra) =>
        new(
            (byte)((bgra >> 16) & 255),
            (byte)((bgra >> 8) & 255),
            (byte)(bgra & 255),
            (byte)((bgra >> 24) & 255));

    /// <summary>
    /// Rec. 709 luma weights are applied to the stored bytes. Above 0.62, dark text is chosen, so
    /// pure green (0.7152) gets dark text and pure red (0.2126) gets light text.
    /// </summary>
    private static SKColor ResolveContrastingText(uint backgroundBgra)
    {
        var background = ToSkColor(backgroundBgra);
        var luminance = ((0.2126 * background.Red) + (0.7152 * background.Green) + (0.0722 * background.Blue)) / 255d;
        return luminance > 0.62 ? new SKColor(24, 27, 34) : new SKColor(247, 248, 252);
    }

    /// <summary>
    /// An accent with zero alpha falls back to the foreground color.
    /// </summary>
    private static SKColor ResolveIntroAccentColor(RecordingIntroScene intro, SKColor foreground)
    {
        var accent = ToSkColor(intro.AccentColorBgra);
        return accent.Alpha == 0 ? foreground : accent;
    }

    /// <summary>
    /// Multiplies the color's existing alpha by the clamped opacity rather than replacing it.
    /// </summary>
    private static SKColor WithAlpha(SKColor color, double opacity) =>
        new(color.Red, color.Green, color.Blue, (byte)Math.Clamp((int)Math.Round(color.Alpha * Math.Clamp(opacity, 0d, 1d)), 0, 255));

    /// <summary>
    /// Example: 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    private static byte ToAlphaByte(double opacity) =>
        (byte)Math.Clamp((int)Math.Round(Math.Clamp(opacity, 0d, 1d) * 255d), 0, 255);

    /// <summary>
    /// Stride must hold at least width × 4 bytes, and the buffer at least stride × height. Checked
    /// products throw OverflowException on overflow.
    /// </summary>
    private static void ValidateFrame(byte[] pixels, int width, int height, int stride, string parameterName)
    {
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
            throw new ArgumentOutOfRangeException(parameterName, "BGRA frame dimensions or stride are invalid.");
        if (pixels.Length < checked(stride * height))
            throw new ArgumentException("BGRA frame buffer is smaller than its declared dimensions.", parameterName);
    }

    /// <summary>
    /// Returns null when the bundled font file is absent or fails to load with IOException or
    /// ArgumentException.
    /// </summary>
    private static SKTypeface? LoadPresentationTypeface()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "Inter-SemiBold.ttf");
        if (!File.Exists(path))
            return null;

        try
        {
            return SKTypeface.FromFile(path);
        }
        catch (IOException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            // A path validated with `File.Exists` may still become unreadable or unsupported by the time Skia opens it.
            // Keep rendering and let the caller fall back to the default typeface.
            return null;
        }
    }

    /// <summary>
    /// Inter requests go straight to PresentationTypeface. Any other family is looked up once under
    /// the lock, and null results are cached too, so a missing family is not retried. Fallback runs
    /// from the local face to PresentationTypeface to SKTypeface.Default.
    /// </summary>
    private static SKTypeface ResolvePresentationTypeface(string? requestedFontFamily)
    {
        var requested = RecordingIntroScene.NormalizeFontFamilyName(requestedFontFamily);
        if (string.Equals(requested, "Inter", StringComparison.OrdinalIgnoreCase))
            return PresentationTypeface.Value ?? SKTypeface.Default;

        lock (TypefaceCacheGate)
        {
            if (!LocalTypefaceCache.TryGetValue(requested, out var typeface))
            {
                typeface = TryLoadLocalTypeface(requested);
                LocalTypefaceCache[requested] = typeface;
            }

            return typeface ?? PresentationTypeface.Value ?? SKTypeface.Default;
        }
    }

    private static SKTypeface? TryLoadLocalTypeface(string fontFamily)
    {
        try
        {
            var typeface = SKTypeface.FromFamilyName(fontFamily);
            if (typeface is null)
                return null;
            // Skia substitutes a similarly named family when the requested family is absent.
            // Only an exact family match is kept; otherwise the caller uses its default.
            if (string.Equals(typeface.FamilyName, fontFamily, StringComparison.OrdinalIgnoreCase))
                return typeface;

            typeface.Dispose();
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// remainingTravel falls from 1 to 0 as enterProgress rises. SlideLeft's offset moves from -24
    /// × outputScale to 0, ScaleFade's scale moves from 0.94 to 1.0, and the default moves from
    /// (-10, 8) × outputScale to zero. None ignores opacity and uses 1.
    /// </summary>
    private static AnimationTransform ResolveLowerThirdTransform(
        RecordingPresentationAnimation animation,
        double enterProgress,
        double opacity,
        float outputScale)
    {
        var remainingTravel = 1d - Math.Clamp(enterProgress, 0d, 1d);
        const double TravelDistance = 24d;
        const double ScaleTravelDistance = 10d;
        const double DriftDistance = 8d;
        const double InitialScale = 0.94d;
        return animation switch
        {
            RecordingPresentationAnimation.None => new AnimationTransform(1d, 0d, 0d, 1d),
            RecordingPresentationAnimation.Fade or RecordingPresentationAnimation.KineticWords => new AnimationTransform(opacity, 0d, 0d, 1d),
            RecordingPresentationAnimation.SlideLeft => new AnimationTransform(opacity, -remainingTravel * TravelDistance * outputScale, 0d, 1d),
            RecordingPresentationAnimation.ScaleFade => new AnimationTransform(opacity, 0d, 0d, InitialScale + (0.06d * (1d - remainingTravel))),
            _ => new AnimationTransform(
                opacity,
                remainingTravel * -ScaleTravelDistance * outputScale,
                remainingTravel * DriftDistance * outputScale,
                1d)
        };
    }

    /// <summary>
    /// Returns before any argument checks when the track is null, not burned in or has no cues, so
    /// no exception is thrown in those cases even for null pixels.
    /// </summary>
    public static void RenderSubtitlesInPlace(
        byte[] pixels,
        int width,
        int height,
        int stride,
        long sourceTime100Nanoseconds,
        RecordingSubtitleTrack? track,
        CancellationToken cancellation = default)
    {
        if (track is not { BurnIn: true, Cues.Count: > 0 })
            return;
        ArgumentNullException.ThrowIfNull(pixels);
        ValidateFrame(pixels, width, height, stride, nameof(pixels));
        var cue = track.FindCueAt(sourceTime100Nanoseconds);
        if (cue is null)
            return;
        cancellation.ThrowIfCancellationRequested();
        RenderSubtitleCue(pixels, width, height, stride, sourceTime100Nanoseconds, track, cue);
    }

    /// <summary>
    /// Builds a 4-second cue (40,000,000 ticks of 100 ns) with evenly spread words. It renders one
    /// tick before the second word ends so that word shows as active, using 1 second when there is
    /// a single token. The track copy forces burn-in, zero vertical offset and middle anchoring.
    /// </summary>
    public static void RenderSubtitleStyleSample(
        byte[] pixels,
        int width,
        int height,
        int stride,
        RecordingSubtitleTrack track,
        string text)
    {
        ValidateFrame(pixels, width, height, stride, nameof(pixels));
        var tokens = RecordingSubtitleWordTiming.Tokenize(text);
        var sample = new RecordingSubtitleCue(Guid.Empty, 0, 40_000_000, text) { Words = RecordingSubtitleWordTiming.Spread(tokens, 0, 40_000_000) };
        var timing = RecordingSubtitleWordTiming.Resolve(sample);
        var atMidWord = timing.Count > 1 ? timing[1].End100NanosecondsExclusive - 1 : 10_000_000L;
        RenderSubtitleCue(pixels, width, height, stride, atMidWord,
            track with { BurnIn = true, OffsetY = 0, Anchor = "middle" }, sample);
    }

    /// <summary>
    /// Returns the cue's box as fractions of the frame size, or default when there is no cue.
    /// Unlike the render path, BurnIn is not checked.
    /// </summary>
    public static RectangleFNormalized ResolveSubtitleBounds(
        int width,
        int height,
        long sourceTime100Nanoseconds,
        RecordingSubtitleTrack? track)
    {
        if (track is not { Cues.Count: > 0 } || width <= 0 || height <= 0)
            return default;
        var cue = track.FindCueAt(sourceTime100Nanoseconds);
        if (cue is null)
            return default;
        var layout = GetSubtitleLayout(width, height, track, cue);
        var box = layout.BoxRect;
        return new RectangleFNormalized(box.Left / width, box.Top / height, box.Width / width, box.Height / height);
    }

    private static void RenderSubtitleCue(
        byte[] pixels,
        int width,
        int height,
        int stride,
        long sourceTime,
        RecordingSubtitleTrack track,
        RecordingSubtitleCue cue)
    {
        var layout = GetSubtitleLayout(width, height, track, cue);
        if (layout.Lines.Length == 0)
            return;
        var style = layout.Style;

        var opacity = 1d;
        // pop-words materializes each token at its own onset; the cue-level fade would hide that motion.
        if (style.Motion != "pop-words")
        {
            // 900,000 ticks of 100 ns is 90 ms. A time 45 ms after the cue starts gives a fadeIn
            // of 0.5.
            const long fade = 900_000;
            var fadeIn = Math.Clamp((sourceTime - cue.Start100Nanoseconds) / (double)fade, 0d, 1d);
            var fadeOut = Math.Clamp((cue.End100NanosecondsExclusive - sourceTime) / (double)fade, 0d, 1d);
            opacity = Math.Min(fadeIn, fadeOut);
        }

        if (opacity <= 0.001)
            return;

        var dirtyRect = layout.DirtyRect;
        // The dirty rect is widened to whole pixels and clamped to the frame, and an empty result
        // draws nothing.
        var left = Math.Clamp((int)MathF.Floor(dirtyRect.Left), 0, width);
        var top = Math.Clamp((int)MathF.Floor(dirtyRect.Top), 0, height);
        var right = Math.Clamp((int)MathF.Ceiling(dirtyRect.Right), 0, width);
        var bottom = Math.Clamp((int)MathF.Ceiling(dirtyRect.Bottom), 0, height);
        var layerWidth = right - left;
        var layerHeight = bottom - top;
        if (layerWidth <= 0 || layerHeight <= 0)
            return;

        // GPU route: ClipRect+SaveLayer bounds the translucent box+text composite to its dirty rect,
        // so no scratch buffer is needed.
        if (SkiaGpu.InFrame(pixels))
        {
            SkiaGpu.Draw(pixels, width, height, stride, SKAlphaType.Unpremul, true, canvas =>
            {
                // SaveLayer applies this alpha to the whole box-and-text group at once, so
                // overlapping shapes fade together instead of compounding.
                using var layer = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(opacity, 0d, 1d) * 255d)) };
                canvas.ClipRect(SKRect.Create(left, top, layerWidth, layerHeight));
                canvas.SaveLayer(layer);
                DrawSubtitleLayout(canvas, layout, sourceTime);
            }, false);
            return;
        }

        var layerStride = layerWidth * 4;
        var totalLength = layerStride * layerHeight;
        // The scratch buffer is reused across calls and only replaced when it is too small. Its
        // minimum size is BlendTableSize bytes.
        var shared = t_subtitleScratch;
        if (shared is null || shared.Length < totalLength)
        {
            shared = new byte[Math.Max(totalLength, BlendTableSize)];
            t_subtitleScratch = shared;
        }

        // Only the prefix in use is cleared, so the layer starts fully transparent.
        Array.Clear(shared, 0, totalLength);
        // Pinning keeps the array in place while Skia writes through the raw pointer, and the
        // bitmap and canvas are disposed before the pin is released.
        fixed (byte* scratch = shared)
        {
            var imageInfo = new SKImageInfo(layerWidth, layerHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var bitmap = new SKBitmap();
            if (!bitmap.InstallPixels(imageInfo, (nint)scratch, layerStride))
                throw new InvalidOperationException("Could not map the subtitle layer.");

            using var canvas = new SKCanvas(bitmap);
            // The translation lets the layout keep frame coordinates while drawing into the
            // dirty-rect-sized layer.
            canvas.Translate(-left, -top);
            DrawSubtitleLayout(canvas, layout, sourceTime);
            canvas.Flush();
        }
        // The premultiplied layer is blended over the unpremultiplied frame at its offset, with
        // opacity applied during compositing.
        CompositePremultipliedOver(pixels, stride, shared, layerStride, left, top, layerWidth, layerHeight, opacity);
    }

    /// <summary>
    /// Boxes are drawn first so words sit on top. The shadow blur is 6% of the font size, never
    /// below 0.8. A TimingIndex outside the timing list yields null timing, and that word is drawn
    /// inactive at scale 1.
    /// </summary>
    private static void DrawSubtitleLayout(SKCanvas canvas, SubtitleLayout layout, long sourceTime)
    {
        var style = layout.Style;
        using var font = new SKFont(style.Typeface, layout.FontSize)
        {
            Embolden = style.Embolden,
            Subpixel = true,
            Edging = SKFontEdging.Antialias
        };
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        DrawSubtitleBoxes(canvas, layout, paint);
        using var shadow = style.Shadow ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(0.8f, layout.FontSize * 0.06f)) : null;
        foreach (var line in layout.Lines)
        {
            foreach (var placed in line.Words)
            {
                var timing = placed.TimingIndex >= 0 && placed.TimingIndex < layout.Timing.Count
                    ? layout.Timing[placed.TimingIndex]
                    : null;
                if (ResolveSubtitleWordState(style, timing, sourceTime) is not { } state)
                    continue;
                DrawSubtitleWord(canvas, layout, line, placed, state, font, paint, shadow);
            }
        }
    }

    /// <summary>
    /// A fully transparent box color draws nothing. The block style draws one plate with a radius
    /// of 32% of the font size, and any other style draws a pill per line at 18%.
    /// </summary>
    private static void DrawSubtitleBoxes(SKCanvas canvas, SubtitleLayout layout, SKPaint paint)
    {
        var style = layout.Style;
        if (style.Box.Alpha == 0)
            return;
        paint.Color = style.Box;
        if (style.BoxStyle == "block")
        {
            // One uniform rounded plate behind the whole subtitle block.
            var radius = layout.FontSize * 0.32f;
            canvas.DrawRoundRect(layout.BoxRect, radius, radius, paint);
            return;
        }

        var pillRadius = layout.FontSize * 0.18f;
        foreach (var line in layout.Lines)
            canvas.DrawRoundRect(line.BoxRect, pillRadius, pillRadius, paint);
    }

    /// <summary>
    /// A null result tells the caller to skip the word. Under pop-words, the scale starts at 0.55
    /// at onset. A pop highlight multiplies the active word's scale by 1.07.
    /// </summary>
    private static (bool Active, float Scale)? ResolveSubtitleWordState(
        SubtitleStyle style,
        RecordingSubtitleWord? timing,
        long sourceTime)
    {
        var active = timing is not null && sourceTime >= timing.Start100Nanoseconds && sourceTime < timing.End100NanosecondsExclusive;
        var scale = 1f;
        if (style.Motion == "pop-words" && timing is not null)
        {
            // Each token stays hidden until its timed onset, then pops in with a back-eased scale from 55% over 160 ms.
            if (sourceTime < timing.Start100Nanoseconds)
                return null;
            const double popNanoseconds = 1_600_000;
            var elapsed = Math.Clamp((sourceTime - timing.Start100Nanoseconds) / popNanoseconds, 0d, 1d);
            scale = (float)(0.55 + (0.45 * EaseOutBack(elapsed)));
        }

        if (active && style.HighlightMode == "pop")
            scale *= 1.07f;
        return (active, scale);
    }
}
