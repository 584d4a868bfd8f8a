/*
 * Scores recognized text lines against the captured pixels and grades each one as a rejected, weak
 * or strong candidate. Analyze walks the lines of an available text analysis. AnalyzeLine gathers
 * per-word evidence through AnalyzeWord and merges it into line bounds, a median baseline and
 * averaged confidences, and DetermineReadiness maps those scores to a tier. The other static
 * helpers work on a BGRA buffer of four bytes per pixel with no row padding: histograms,
 * percentiles, luma, coverage and size-ratio scores, baseline estimation and rectangle arithmetic.
 * Caller cancellation propagates as an exception; other failures become a failed result.
 */
using GaldaVio.Core;
namespace GaldaVio.Imaging;
internal sealed partial class CapturedTextCandidateAnalyzer
    : ICapturedTextCandidateAnalyzer
{
    /// <summary>
    /// Upper bound for conservative line confidence and the clamp for RecognitionConfidence while
    /// no rerender similarity exists; AnalyzeLine always passes a null RerenderSimilarity.
    /// </summary>
    private const double MaximumConfidenceWithoutRerenderComparison = 0.82;

    public CapturedTextCandidateAnalysisResult Analyze(
        OriginalCapture original,
        CapturedTextAnalysisResult textAnalysis,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(textAnalysis);
        cancellation.ThrowIfCancellationRequested();
        // A missing or unavailable analysis returns an Unavailable result, carrying the analysis's
        // own reason code or a generic one when none is given, rather than throwing.
        if (textAnalysis.Status != CapturedTextAnalysisStatus.Available ||
            textAnalysis.Analysis is null)
        {
            return CapturedTextCandidateAnalysisResult.Unavailable(
                textAnalysis.ReasonCode ?? "captured-text-analysis-unavailable");
        }
        try
        {
            // Capacity is the line count, but lines with no usable word are skipped, so the list
            // can be shorter or empty; an empty list still gives a successful result.
            var candidates = new List<CapturedTextCandidate>(
                textAnalysis.Analysis.Lines.Count);
            foreach (var line in textAnalysis.Analysis.Lines)
            {
                cancellation.ThrowIfCancellationRequested();
                var candidate = AnalyzeLine(original, line);
                if (candidate is not null)
                {
                    candidates.Add(candidate);
                }
            }
            return CapturedTextCandidateAnalysisResult.Succeeded(
                new CapturedTextCandidateAnalysis(candidates));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only cancellation of the caller's token is rethrown. An OperationCanceledException
            // from any other source, like every other exception, falls through to the generic
            // handler and becomes a Failed result.
            throw;
        }
        catch (Exception)
        {
            return CapturedTextCandidateAnalysisResult.Failed(
                "captured-text-candidate-analysis-failure");
        }
    }

    private static CapturedTextCandidate? AnalyzeLine(
        OriginalCapture original,
        CapturedTextLine line)
    {
        // Words for which AnalyzeWord returns null are dropped; a line left with none yields no
        // candidate, which also ensures Union below receives a non-empty list.
        var words = new List<CapturedTextWordEvidence>(line.Words.Count);
        foreach (var word in line.Words)
        {
            var evidence = AnalyzeWord(original, word);
            if (evidence is not null)
            {
                words.Add(evidence);
            }
        }
        if (words.Count == 0)
        {
            return null;
        }
        var rawBounds = Union(words);
        // Glyph height is measured from the union top down to the median baseline, and is never
        // less than one pixel.
        var baselineY = Median(words.Select(static word => word.BaselineY));
        var glyphHeight = Math.Max(1, baselineY - rawBounds.Top);
        var recognition = words.Average(static word => word.RecognitionConfidence);
        var pixelEvidence = words.Average(static word => word.PixelEvidenceConfidence);
        var geometry = words.Average(static word => word.GeometryConfidence);
        var baselineConsistency = BaselineConsistency(words, baselineY);
        // Geometry carries 65 percent of the line score and baseline consistency 35 percent.
        // Example: geometry 0.8 and consistency 1.0 give 0.87; with recognition 0.76 and pixel
        // evidence 0.9, the conservative product is 0.76 × 0.9 × 0.87 ≈ 0.595, which is under the
        // 0.82 cap.
        var overall = Math.Clamp(geometry * 0.65 + baselineConsistency * 0.35, 0, 1);
        var conservativeOverall = Math.Min(
            MaximumConfidenceWithoutRerenderComparison,
            recognition * pixelEvidence * overall);
        var backgroundUniformity = words.Average(static word => word.BackgroundUniformity);
        // Per-word minimums catch a single weak word that the averages would hide.
        var minimumWordPixelEvidence = words.Min(static word => word.PixelEvidenceConfidence);
        var minimumWordGeometry = words.Min(static word => word.GeometryConfidence);
        var readiness = DetermineReadiness(
            recognition,
            pixelEvidence,
            overall,
            conservativeOverall,
            baselineConsistency,
            backgroundUniformity,
            minimumWordPixelEvidence,
            minimumWordGeometry);
        var confidence = new CapturedTextCandidateConfidence(
            recognition,
            pixelEvidence,
            overall,
            RerenderSimilarity: null,
            conservativeOverall,
            readiness);
        return new CapturedTextCandidate(
            line,
            rawBounds,
            baselineY,
            glyphHeight,
            words,
            confidence);
    }

    /// <summary>
    /// There are three tiers. Any input under its floor rejects, and every listed score at or above
    /// its threshold makes the candidate strong. Anything between is weak. Example: recognition
    /// 0.60 with every other score high passes the 0.45 floor but misses the 0.68 strong bar,
    /// giving WeakCandidate.
    /// </summary>
    private static CapturedTextCandidateReadiness DetermineReadiness(
        double recognition,
        double pixelEvidence,
        double geometry,
        double overall,
        double baselineConsistency,
        double backgroundUniformity,
        double minimumWordPixelEvidence,
        double minimumWordGeometry)
    {
        if (recognition < 0.45 ||
            pixelEvidence < 0.30 ||
            geometry < 0.35 ||
            overall < 0.18)
        {
            return CapturedTextCandidateReadiness.Rejected;
        }
        if (recognition >= 0.68 &&
            pixelEvidence >= 0.70 &&
            geometry >= 0.70 &&
            baselineConsistency >= 0.62 &&
            backgroundUniformity >= 0.58 &&
            minimumWordPixelEvidence >= 0.48 &&
            minimumWordGeometry >= 0.48 &&
            overall >= 0.48)
        {
            return CapturedTextCandidateReadiness.StrongCandidate;
        }
        return CapturedTextCandidateReadiness.WeakCandidate;
    }

    /// <summary>
    /// Scores only the string's structure, starting from 0.76 and subtracting penalties that stack.
    /// Example: "?" loses 0.16 as a lone non-alphanumeric character and 0.12 for having no letters
    /// or digits, giving 0.48. "a" gives 0.70, and empty or whitespace text scores 0.
    /// </summary>
    private static double RecognitionConfidence(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        // Deliberately low, deterministic structural score, kept separate from
        // pixel evidence and capped below the rerender-comparison ceiling.
        var confidence = 0.76;
        if (text.Length == 1)
        {
            confidence -= char.IsLetterOrDigit(text[0]) ? 0.06 : 0.16;
        }
        // A U+FFFD replacement character costs 0.35 and any control character 0.30, so both
        // together take the base score down to 0.11.
        if (text.Contains('\uFFFD', StringComparison.Ordinal))
        {
            confidence -= 0.35;
        }
        if (text.Any(char.IsControl))
        {
            confidence -= 0.30;
        }
        if (text.Count(static character => char.IsLetterOrDigit(character)) == 0)
        {
            confidence -= 0.12;
        }
        return Math.Clamp(confidence, 0, MaximumConfidenceWithoutRerenderComparison);
    }

    /// <summary>
    /// Blends overlap and size agreement between the recognizer's box and the pixel-refined box:
    /// IoU weighted 0.55, width 0.20, height 0.25. Disjoint boxes score 0. Example: a 90×20 box
    /// inside a 100×20 box gives IoU 0.9, width similarity about 0.82 and height 1, so about 0.91.
    /// </summary>
    private static double GeometryConfidence(
        ImagePixelRect ocrBounds,
        ImagePixelRect refinedBounds)
    {
        var intersection = Intersect(ocrBounds, refinedBounds);
        if (intersection.IsEmpty)
        {
            return 0;
        }
        var intersectionArea = (double)intersection.Width * intersection.Height;
        var unionArea = (double)ocrBounds.Width * ocrBounds.Height +
            (double)refinedBounds.Width * refinedBounds.Height - intersectionArea;
        var iou = unionArea <= 0 ? 0 : intersectionArea / unionArea;
        var width = RatioSimilarity(ocrBounds.Width, refinedBounds.Width);
        var height = RatioSimilarity(ocrBounds.Height, refinedBounds.Height);
        return Math.Clamp(iou * 0.55 + width * 0.20 + height * 0.25, 0, 1);
    }

    /// <summary>
    /// Measures how far word baselines stray from the line median, against a tolerance of 18
    /// percent of the median glyph height (at least one pixel). An average drift of twice the
    /// tolerance scores 0, and a one-word line gets a fixed 0.75. Example: height 20 gives
    /// tolerance 3.6, and a drift of 1.8 scores 1 − 1.8/7.2 = 0.75.
    /// </summary>
    private static double BaselineConsistency(
        IReadOnlyList<CapturedTextWordEvidence> words,
        int medianBaseline)
    {
        if (words.Count <= 1)
        {
            return 0.75;
        }
        var heights = Median(words.Select(static word => word.GlyphHeight));
        var tolerance = Math.Max(1, heights * 0.18);
        var averageDrift = words.Average(
            word => Math.Abs(word.BaselineY - medianBaseline));
        return Math.Clamp(1 - averageDrift / Math.Max(1, tolerance * 2), 0, 1);
    }

    /// <summary>
    /// Returns the exclusive bottom of the lowest strongly inked row in the lower half of the
    /// refined box. rowEvidence is indexed from sampleBounds.Top, so refined rows must lie inside
    /// the sample rows. A row counts as strong at 34 percent of the peak and never below 2, so a
    /// peak of 12 gives a threshold of 5. With no strong row, the refined bottom is returned.
    /// </summary>
    private static int EstimateBaselineY(
        ImagePixelRect sampleBounds,
        ImagePixelRect refinedBounds,
        IReadOnlyList<int> rowEvidence)
    {
        var maximumRowEvidence = 0;
        for (var y = refinedBounds.Top; y < refinedBounds.Bottom; y++)
        {
            maximumRowEvidence = Math.Max(
                maximumRowEvidence,
                rowEvidence[y - sampleBounds.Top]);
        }
        var evidenceThreshold = Math.Max(
            2,
            (int)Math.Ceiling(maximumRowEvidence * 0.34));
        var lowerHalf = refinedBounds.Top + Math.Max(0, refinedBounds.Height / 2);
        for (var y = refinedBounds.Bottom - 1; y >= lowerHalf; y--)
        {
            if (rowEvidence[y - sampleBounds.Top] >= evidenceThreshold)
            {
                return Math.Clamp(
                    y + 1,
                    refinedBounds.Top + 1,
                    refinedBounds.Bottom);
            }
        }
        return refinedBounds.Bottom;
    }

    /// <summary>
    /// Samples each border pixel of bounds once: full top and bottom rows, then the left and right
    /// columns without their corners. The height and width checks stop a one-row or one-column box
    /// from counting pixels twice. Example: a 4×3 box yields 4 + 4 + 2 = 10 samples. Each histogram
    /// needs 256 bins.
    /// </summary>
    private static int AccumulatePerimeterHistograms(
        ReadOnlySpan<byte> pixels,
        int frameWidth,
        ImagePixelRect bounds,
        Span<int> lumaHistogram,
        Span<int> redHistogram,
        Span<int> greenHistogram,
        Span<int> blueHistogram)
    {
        var count = 0;
        for (var x = bounds.Left; x < bounds.Right; x++)
        {
            AccumulatePixel(
                pixels, frameWidth, x, bounds.Top,
                lumaHistogram, redHistogram, greenHistogram, blueHistogram);
            count++;
            if (bounds.Height > 1)
            {
                AccumulatePixel(
                    pixels, frameWidth, x, bounds.Bottom - 1,
                    lumaHistogram, redHistogram, greenHistogram, blueHistogram);
                count++;
            }
        }
        for (var y = bounds.Top + 1; y < bounds.Bottom - 1; y++)
        {
            AccumulatePixel(
                pixels, frameWidth, bounds.Left, y,
                lumaHistogram, redHistogram, greenHistogram, blueHistogram);
            count++;
            if (bounds.Width > 1)
            {
                AccumulatePixel(
                    pixels, frameWidth, bounds.Right - 1, y,
                    lumaHistogram, redHistogram, greenHistogram, blueHistogram);
                count++;
            }
        }
        return count;
    }

    private static void AccumulatePixel(
        ReadOnlySpan<byte> pixels,
        int frameWidth,
        int x,
        int y,
        Span<int> lumaHistogram,
        Span<int> redHistogram,
        Span<int> greenHistogram,
        Span<int> blueHistogram)
    {
        // The checked multiplication throws OverflowException instead of wrapping to a wrong
        // offset on very large coordinates.
        var offset = checked((y * frameWidth + x) * 4);
        var blue = pixels[offset];
        var green = pixels[offset + 1];
        var red = pixels[offset + 2];
        lumaHistogram[ComputeLuma(red, green, blue)]++;
        redHistogram[red]++;
        greenHistogram[green]++;
        blueHistogram[blue]++;
    }

    /// <summary>
    /// Collects colour histograms only from pixels whose luma differs from backgroundLuma by at
    /// least minimumContrast. It returns how many pixels qualified, which is the count Percentile
    /// needs for these histograms.
    /// </summary>
    private static int AccumulateCoreForegroundHistograms(
        ReadOnlySpan<byte> pixels,
        int frameWidth,
        ImagePixelRect bounds,
        int backgroundLuma,
        int minimumContrast,
        Span<int> redHistogram,
        Span<int> greenHistogram,
        Span<int> blueHistogram)
    {
        var count = 0;
        for (var y = bounds.Top; y < bounds.Bottom; y++)
        {
            for (var x = bounds.Left; x < bounds.Right; x++)
            {
                var offset = checked((y * frameWidth + x) * 4);
                var blue = pixels[offset];
                var green = pixels[offset + 1];
                var red = pixels[offset + 2];
                var luma = ComputeLuma(red, green, blue);
                if (Math.Abs(luma - backgroundLuma) < minimumContrast)
                {
                    continue;
                }
                redHistogram[red]++;
                greenHistogram[green]++;
                blueHistogram[blue]++;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Returns the first bin index at which the running total reaches ceil(count × percentile),
    /// with that target kept between 1 and count. Example: count 10 at 0.5 targets 5, so bins 2, 0,
    /// 2, 3 return index 3. A zero count returns 0, and a histogram that sums short of the target
    /// returns its last index.
    /// </summary>
    private static int Percentile(
        ReadOnlySpan<int> histogram,
        int count,
        double percentile)
    {
        if (count <= 0)
        {
            return 0;
        }
        var target = Math.Clamp(
            (int)Math.Ceiling(count * percentile),
            1,
            count);
        var cumulative = 0;
        for (var value = 0; value < histogram.Length; value++)
        {
            cumulative += histogram[value];
            if (cumulative >= target)
            {
                return value;
            }
        }
        return histogram.Length - 1;
    }

    /// <summary>
    /// Rec. 709 luma weights with halves rounded up; the clamp keeps the result a valid 0–255
    /// histogram index.
    /// </summary>
    private static int ComputeLuma(byte red, byte green, byte blue) =>
        Math.Clamp(
            (int)Math.Round(
                0.2126 * red + 0.7152 * green + 0.0722 * blue,
                MidpointRounding.AwayFromZero),
            0,
            255);

    /// <summary>
    /// Full score for a coverage fraction from 0.06 to 0.52, zero outside 0.015 to 0.78, and linear
    /// ramps between. Example: 0.03 gives (0.03 − 0.015)/0.045 ≈ 0.33, and 0.65 gives (0.78 −
    /// 0.65)/0.26 = 0.5.
    /// </summary>
    private static double PlausibleCoverageScore(double fraction)
    {
        if (fraction < 0.015 || fraction > 0.78)
        {
            return 0;
        }
        if (fraction is >= 0.06 and <= 0.52)
        {
            return 1;
        }
        return fraction < 0.06
            ? Math.Clamp((fraction - 0.015) / 0.045, 0, 1)
            : Math.Clamp((0.78 - fraction) / 0.26, 0, 1);
    }

    /// <summary>
    /// Maps the smaller-to-larger ratio so that 0.45 or less scores 0 and equal sizes score 1.
    /// Example: 8 and 10 give (0.8 − 0.45)/0.55 ≈ 0.64. A non-positive size scores 0.
    /// </summary>
    private static double RatioSimilarity(int first, int second)
    {
        if (first <= 0 || second <= 0)
        {
            return 0;
        }
        return Math.Clamp(
            (Math.Min(first, second) / (double)Math.Max(first, second) - 0.45) /
                0.55,
            0,
            1);
    }

    /// <summary>
    /// Grows bounds by margin on every side and clips to the frame, so the result never starts
    /// before 0 or ends past frameWidth or frameHeight.
    /// </summary>
    private static ImagePixelRect InflateAndClamp(
        ImagePixelRect bounds,
        int margin,
        int frameWidth,
        int frameHeight) =>
        new(
            Math.Max(0, bounds.Left - margin),
            Math.Max(0, bounds.Top - margin),
            Math.Min(frameWidth, bounds.Right + margin),
            Math.Min(frameHeight, bounds.Bottom + margin));

    /// <summary>
    /// Disjoint inputs produce a rectangle whose right or bottom lies before its left or top;
    /// GeometryConfidence checks IsEmpty before using the result.
    /// </summary>
    private static ImagePixelRect Intersect(
        ImagePixelRect first,
        ImagePixelRect second) =>
        new(
            Math.Max(first.Left, second.Left),
            Math.Max(first.Top, second.Top),
            Math.Min(first.Right, second.Right),
            Math.Min(first.Bottom, second.Bottom));

    /// <summary>
    /// Reads words[0] unconditionally, so the list must not be empty.
    /// </summary>
    private static ImagePixelRect Union(
        IReadOnlyList<CapturedTextWordEvidence> words)
    {
        var left = words[0].RefinedBounds.Left;
        var top = words[0].RefinedBounds.Top;
        var right = words[0].RefinedBounds.Right;
        var bottom = words[0].RefinedBounds.Bottom;
        for (var index = 1; index < words.Count; index++)
        {
            var bounds = words[index].RefinedBounds;
            left = Math.Min(left, bounds.Left);
            top = Math.Min(top, bounds.Top);
            right = Math.Max(right, bounds.Right);
            bottom = Math.Max(bottom, bounds.Bottom);
        }
        return new ImagePixelRect(left, top, right, bottom);
    }

    /// <summary>
    /// Sorts a copy and takes the element at Length / 2, so an even count returns the upper middle
    /// value (3, 5, 7, 9 gives 7); an empty sequence gives 0.
    /// </summary>
    private static int Median(IEnumerable<int> values)
    {
        var ordered = values.Order().ToArray();
        return ordered.Length == 0 ? 0 : ordered[ordered.Length / 2];
    }

    /// <summary>
    /// Blue goes in the low byte and alpha in the high byte, which matches the in-memory BGRA byte
    /// order on a little-endian machine.
    /// </summary>
    private static uint PackBgra(
        byte blue,
        byte green,
        byte red,
        byte alpha) =>
        blue | ((uint)green << 8) | ((uint)red << 16) | ((uint)alpha << 24);
}
