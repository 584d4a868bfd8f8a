/*
 * Chooses an automatic fill for a redaction box from the pixels around it. Resolve clips the box
 * and rents one 4096-entry buffer, which ResolveSamples fills from a thin ring just outside the
 * box. The sampler then estimates a text color inside the box so that text-like samples can be
 * ignored, and a per-channel median of the rest gives the background. In gradient mode both axes
 * are fitted by least squares and the steeper fit is kept, unless it is too flat or matches the
 * ring poorly, in which case the solid background is returned instead.
 */
using System.Buffers;
using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction;

internal static class RedactionFillResolver
{
    /// <summary>
    /// This is the smallest start-to-end difference, as returned by
    /// RedactionFillColor.DistanceSquared, that still counts as a gradient.
    /// </summary>
    private const int AutoColorThreshold = 100;
    /// <summary>
    /// This is the largest mean squared difference between ring samples and the fitted gradient
    /// before the background counts as too busy.
    /// </summary>
    private const double MaxGradientResidual = 1200d;

    public static RedactionFill Resolve(ReadOnlySpan<byte> pixels, int width, int height,
        int stride, AnnotationRect box, PrivacyMode mode)
        => Resolve(pixels, width, height, stride, box.ToPixelRect(width, height), mode);

    public static RedactionFill Resolve(ReadOnlySpan<byte> pixels, int width, int height,
        int stride, ImagePixelRect box, PrivacyMode mode)
    {
        RedactionFillColor.ValidateBuffer(pixels.Length, width, height, stride);
        // Only the two automatic modes are accepted; any other mode throws.
        if (mode is not (PrivacyMode.AutoSolid or PrivacyMode.AutoGradient))
            throw new ArgumentOutOfRangeException(nameof(mode),
                "Only automatic fill modes can be resolved.");

        box = new ImagePixelRect(Math.Clamp(box.Left, 0, width), Math.Clamp(box.Top, 0, height),
            Math.Clamp(box.Right, 0, width), Math.Clamp(box.Bottom, 0, height));
        // A box with no pixels inside the image gets opaque black and no sampling is done.
        if (box.IsEmpty) return Solid(0xFF000000);

        // Fixed rents with a clamped sampling step keep callers allocation-bounded.
        var samples = ArrayPool<RedactionFillSample>.Shared.Rent(4096);
        // The slice is exactly 4096 long because Rent can return a larger array. ResolveSamples
        // splits it into four parts of 1024.
        try { return ResolveSamples(pixels, width, height, stride, box, mode, samples.AsSpan(0, 4096)); }
        finally { ArrayPool<RedactionFillSample>.Shared.Return(samples); }
    }

    private static RedactionFill ResolveSamples(ReadOnlySpan<byte> pixels, int width, int height,
        int stride, ImagePixelRect box, PrivacyMode mode, Span<RedactionFillSample> samples)
    {
        // Ring thickness is the box height divided by eight, rounded up and kept between 2 and 4;
        // a box 20 pixels tall gets 3.
        var ring = Math.Clamp((box.Height + 7)/8, 2, 4);
        var sampler = new RedactionFillSampler(pixels, width, height, stride);
        var capacity = 1024;
        // The top and bottom bands include the corners, while the side strips cover only the box
        // height, so no pixel is sampled twice. Each call gets 1024 slots starting at the running
        // count. At most 3072 slots are used before the last call, so every slice fits in 4096.
        var count = sampler.Sample(new ImagePixelRect(box.Left - ring, box.Top - ring,
            box.Right + ring, box.Top), samples.Slice(0, capacity));
        count += sampler.Sample(new ImagePixelRect(box.Left - ring, box.Bottom,
            box.Right + ring, box.Bottom + ring), samples.Slice(count, capacity));
        count += sampler.Sample(new ImagePixelRect(box.Left - ring, box.Top,
            box.Left, box.Bottom), samples.Slice(count, capacity));
        count += sampler.Sample(new ImagePixelRect(box.Right, box.Top,
            box.Right + ring, box.Bottom), samples.Slice(count, capacity));

        var measured = samples[..count];
        // The median of all ring samples, with no text filtering, is a first background guess used
        // to find a contrasting text color.
        var text = sampler.EstimateTextColor(box, RedactionFillSampler.Median(measured, 0, out _));
        var background = RedactionFillSampler.Median(measured, text, out var backgroundCount);
        // If every sample looked like text, the unfiltered median is used instead.
        if (backgroundCount == 0) background = RedactionFillSampler.Median(measured, 0, out _);
        if (mode == PrivacyMode.AutoSolid) return Solid(background);

        var horizontal = FitAxis(measured, box, text, false);
        var vertical = FitAxis(measured, box, text, true);
        // On a tie the horizontal fit wins.
        var best = horizontal.Delta >= vertical.Delta ? horizontal : vertical;
        // A default fit has Delta 0, so it also yields the solid background. The solid result
        // carries AutoSolid even when a gradient was requested.
        return best.Delta < AutoColorThreshold
            || HasBusyBackground(measured, text, box, best.Fill)
                ? Solid(background) : best.Fill;
    }

    private static RedactionFill Solid(uint color)
        => new(PrivacyMode.AutoSolid, color, color, false);

    private static AxisFit FitAxis(ReadOnlySpan<RedactionFillSample> samples, ImagePixelRect box,
        uint text, bool vertical)
    {
        // Fits blue, green and red each as a straight line against position along the axis, using
        // ordinary least squares over non-text samples. Positions are measured from the box's top
        // or left edge, so ring samples before the box have negative positions.
        var origin = vertical ? box.Top : box.Left;
        double sum = 0, squared = 0;
        Span<double> colorSum = stackalloc double[3];
        Span<double> colorPosition = stackalloc double[3];
        colorSum.Clear(); colorPosition.Clear();
        var effective = 0;
        foreach (var sample in samples)
        {
            if (RedactionFillSampler.IsText(sample.Color, text)) continue;
            var position = (vertical ? sample.Y : sample.X) - origin;
            sum += position; squared += (double)position * position; effective++;
            for (var channel = 0; channel < 3; channel++)
            {
                var value = sample.Color >> channel * 8 & 0xff;
                colorSum[channel] += value; colorPosition[channel] += (double)position * value;
            }
        }
        // The determinant is zero when every sample has the same position. That case, and fewer
        // than 8 samples, both return default.
        var determinant = effective * squared - sum * sum;
        if (effective < 8 || determinant <= 0) return default;
        uint start = 0xff000000, end = 0xff000000;
        var span = Math.Max(1, (vertical ? box.Height : box.Width) - 1);
        for (var channel = 0; channel < 3; channel++)
        {
            var slope = (effective * colorPosition[channel] - sum * colorSum[channel])
                / determinant;
            // Start is the line's value at position 0, and end is its value at span, the box's
            // last row or column; alpha stays 0xFF.
            var offset = (colorSum[channel] - slope * sum) / effective;
            start |= (uint)Math.Clamp((int)Math.Round(offset), 0, 255) << channel * 8;
            end |= (uint)Math.Clamp((int)Math.Round(offset + slope * span), 0, 255) << channel * 8;
        }
        return new AxisFit(new RedactionFill(PrivacyMode.AutoGradient, start, end, vertical),
            RedactionFillColor.DistanceSquared(start, end));
    }

    private static bool HasBusyBackground(ReadOnlySpan<RedactionFillSample> samples,
        uint text, ImagePixelRect box, RedactionFill fill)
    {
        // Predicts each non-text sample from the gradient at its position and averages the squared
        // error. If there are no usable samples it reports busy, so the caller falls back to
        // solid.
        var origin = fill.Vertical ? box.Top : box.Left;
        var span = Math.Max(1, (fill.Vertical ? box.Height : box.Width) - 1);
        long total = 0; var count = 0;
        foreach (var sample in samples)
        {
            if (RedactionFillSampler.IsText(sample.Color, text)) continue;
            var position = fill.Vertical ? sample.Y : sample.X;
            var predicted = RedactionFillColor.Lerp(fill.StartBgra, fill.EndBgra,
                (double)(position - origin) / span);
            total += RedactionFillColor.DistanceSquared(sample.Color, predicted); count++;
        }
        return count == 0 || (double)total / count > MaxGradientResidual;
    }

    private readonly record struct AxisFit(RedactionFill Fill, int Delta);
}
