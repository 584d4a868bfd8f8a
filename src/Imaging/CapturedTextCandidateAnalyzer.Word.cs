using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal sealed partial class CapturedTextCandidateAnalyzer
{
    // Luma distance from the background at which a pixel counts as ink.
    private const int MinimumInkContrast = 28;

    /// <summary>
    /// The pixel evidence for one recognised word: the background is read from the perimeter of a
    /// box grown around the OCR bounds, ink is every pixel that stands off it, and the ink's own
    /// box, baseline, coverage and colours are measured from that. Null when the word lies outside
    /// the frame or no ink stands off the background.
    /// </summary>
    private static CapturedTextWordEvidence? AnalyzeWord(OriginalCapture original, CapturedTextWord word)
    {
        var frame = original.Frame;
        var width = frame.Width;
        var height = frame.Height;
        var pixels = frame.BgraPixels.Span;
        if (width <= 0 || height <= 0 || pixels.Length < (long)width * height * 4) return null;
        var ocr = Intersect(word.Bounds, new ImagePixelRect(0, 0, width, height));
        if (ocr.IsEmpty) return null;

        var sample = InflateAndClamp(ocr, Math.Max(2, ocr.Height / 4), width, height);
        Span<int> luma = stackalloc int[256];
        Span<int> red = stackalloc int[256];
        Span<int> green = stackalloc int[256];
        Span<int> blue = stackalloc int[256];
        var perimeter = AccumulatePerimeterHistograms(pixels, width, sample, luma, red, green, blue);
        var backgroundLuma = Percentile(luma, perimeter, 0.5);
        var background = PackBgra((byte)Percentile(blue, perimeter, 0.5), (byte)Percentile(green, perimeter, 0.5),
            (byte)Percentile(red, perimeter, 0.5), 255);
        // The spread between the 10th and 90th percentile of the perimeter: 0 spread is a flat
        // background (1), a spread of 96 or more is none (0).
        var uniformity = Math.Clamp(1 - (Percentile(luma, perimeter, 0.9) - Percentile(luma, perimeter, 0.1)) / 96.0, 0, 1);

        var rowEvidence = new int[sample.Height];
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        for (var y = sample.Top; y < sample.Bottom; y++)
        {
            for (var x = sample.Left; x < sample.Right; x++)
            {
                var offset = (y * width + x) * 4;
                if (Math.Abs(ComputeLuma(pixels[offset + 2], pixels[offset + 1], pixels[offset]) - backgroundLuma) < MinimumInkContrast) continue;
                rowEvidence[y - sample.Top]++;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
            }
        }

        if (right < 0) return null;
        var refined = new ImagePixelRect(left, top, right + 1, bottom + 1);
        var baselineY = EstimateBaselineY(sample, refined, rowEvidence);
        var ink = 0;
        for (var y = refined.Top; y < refined.Bottom; y++) ink += rowEvidence[y - sample.Top];
        var coverage = ink / ((double)refined.Width * refined.Height);

        red.Clear();
        green.Clear();
        blue.Clear();
        var inkCount = AccumulateCoreForegroundHistograms(pixels, width, refined, backgroundLuma, MinimumInkContrast, red, green, blue);
        var foreground = PackBgra((byte)Percentile(blue, inkCount, 0.5), (byte)Percentile(green, inkCount, 0.5),
            (byte)Percentile(red, inkCount, 0.5), 255);
        var foregroundLuma = ComputeLuma((byte)(foreground >> 16), (byte)(foreground >> 8), (byte)foreground);
        // Contrast reaches full weight at a luma distance of 96.
        var contrast = Math.Clamp(Math.Abs(foregroundLuma - backgroundLuma) / 96.0, 0, 1);
        var pixelEvidence = PlausibleCoverageScore(coverage) * contrast * (0.5 + 0.5 * uniformity);

        return new CapturedTextWordEvidence(
            word,
            refined,
            baselineY,
            Math.Max(1, baselineY - refined.Top),
            RecognitionConfidence(word.Text),
            pixelEvidence,
            GeometryConfidence(ocr, refined),
            uniformity,
            coverage,
            foreground,
            background);
    }
}
