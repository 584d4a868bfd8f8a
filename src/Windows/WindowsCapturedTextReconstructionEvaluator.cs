/*
 * Decides, word by word, whether recognized text in an opaque capture can be redrawn, by
 * re-rendering each word with DirectWrite through Direct2D into WIC bitmaps and comparing the
 * result with the captured pixels. Evaluate creates the factories once and passes them down.
 * EvaluateCandidate expands each ranked font match into size variants, filters them, and scores
 * each survivor over the line's eligible words with EvaluateLineFont. Every word is rendered twice
 * per variant, at capture DPI and at double DPI downsampled back, and both renders share one
 * ink-mask comparison. Ordered per-word gates assign reason codes, and ApplyAtomicLineGate keeps
 * each line all-or-nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DCommon;
using Vortice.Mathematics;
using Vortice.WIC;

namespace GaldaVio.Windows;

/// <summary>
/// Evaluate uses no instance state; everything lives in locals and in the factories created for
/// each call.
/// </summary>
internal sealed class WindowsCapturedTextReconstructionEvaluator : ICapturedTextReconstructionEvaluator
{
    /// <summary>
    /// Alignment search radius in pixels: FindBestInkMaskComparison tries every offset from -2 to
    /// +2 on both axes, 25 placements per word. The render methods separately inflate their
    /// comparison bounds by a literal 2.
    /// </summary>
    private const int ComparisonMargin = 2;
    /// <summary>
    /// Minimum CreateFontSizeCalibrationVariants confidence for a size variant to be rendered at
    /// all. It also decides whether a line rejection blames tracking or the font match.
    /// </summary>
    private const double MinimumFontMatchConfidence = 0.72d;
    /// <summary>
    /// Required SelectionScore lead of the chosen variant over the best variant of another family.
    /// Example: 0.80 against 0.79 leads by only 0.01, so every eligible word is rejected as
    /// ambiguous.
    /// </summary>
    private const double MinimumDifferentFamilySelectionMargin = 0.018d;
    /// <summary>
    /// Precheck floor on a word's BackgroundUniformity, applied before any rendering.
    /// </summary>
    private const double MinimumBackgroundUniformity = 0.84d;
    /// <summary>
    /// Used twice: as the per-word gate after font selection, and in EvaluateLineFont to count the
    /// characters whose background qualifies, which scales the selection score.
    /// </summary>
    private const double MinimumBackgroundRestorationConfidence = 0.90d;
    /// <summary>
    /// Floor on the native-DPI rerender similarity of each word.
    /// </summary>
    private const double MinimumRerenderSimilarity = 0.72d;
    /// <summary>
    /// Floor on the native-DPI ratio of total ink mass; below it a word is rejected as a weight
    /// mismatch.
    /// </summary>
    private const double MinimumInkMassSimilarity = 0.88d;
    /// <summary>
    /// Floors for the 2× projected render, checked in declaration order by
    /// CreateScaleProjectionRejection.
    /// </summary>
    private const double MinimumScaleProjectedSimilarity = 0.72d;
    private const double MinimumScaleProjectedInkMassSimilarity = 0.88d;
    /// <summary>
    /// Extent similarity loses 0.25 per 2× pixel of worst edge error, so this floor allows at most
    /// 1 pixel of error. RatioSimilarity also uses this value as its lower ratio bound.
    /// </summary>
    private const double MinimumScaleProjectedExtentSimilarity = 0.55d;
    /// <summary>
    /// Shared lead threshold for both weight rivals and style rivals within the selected family.
    /// </summary>
    private const double MinimumSameFamilyWeightSelectionMargin = 0.01d;

    /// <summary>
    /// Returns Unavailable without rendering when typography analysis failed or the frame is not
    /// opaque. Otherwise it returns Succeeded with every candidate's proposals, or Failed if any
    /// rendering step throws. Cancellation is checked before each candidate and is rethrown rather
    /// than reported.
    /// </summary>
    public CapturedTextReconstructionAnalysisResult Evaluate(
        OriginalCapture original,
        CapturedTextTypographyAnalysisResult typography,
        string? recognizerLanguage,
        System.Threading.CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(typography);
        cancellation.ThrowIfCancellationRequested();

        if (typography.Status != CapturedTextTypographyStatus.Succeeded || typography.Analysis is null)
        {
            return CapturedTextReconstructionAnalysisResult.Unavailable(
                typography.ReasonCode ?? "captured-text-typography-unavailable");
        }

        // Only frames whose AlphaMode equals "opaque", in any casing, go on to rendering.
        if (!string.Equals(original.Frame.AlphaMode, "opaque", StringComparison.OrdinalIgnoreCase))
        {
            return CapturedTextReconstructionAnalysisResult.Unavailable(
                "captured-text-reconstruction-requires-opaque-frame");
        }

        try
        {
            // The factories and the system font collection are created once, shared by every
            // candidate and word, and disposed when the try block exits, including on exceptions.
            using var dwriteFactory = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
            using var fontCollection = dwriteFactory.GetSystemFontCollection(false);
            using var d2dFactory = D2D1.D2D1CreateFactory<ID2D1Factory1>(Vortice.Direct2D1.FactoryType.SingleThreaded);
            using var wicFactory = new IWICImagingFactory();
            // Proposals accumulate across candidates. An exception in a later candidate discards
            // them, because the catch returns Failed without any proposals.
            var proposals = new List<CapturedTextReconstructionProposal>();

            foreach (var candidate in typography.Analysis.Candidates)
            {
                cancellation.ThrowIfCancellationRequested();
                EvaluateCandidate(
                    proposals,
                    original,
                    candidate,
                    recognizerLanguage,
                    dwriteFactory,
                    fontCollection,
                    d2dFactory,
                    wicFactory);
            }

            return CapturedTextReconstructionAnalysisResult.Succeeded(
                new CapturedTextReconstructionAnalysis(proposals));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return CapturedTextReconstructionAnalysisResult.Failed("directwrite-reconstruction-evaluation-failure");
        }
    }

    /// <summary>
    /// Appends one proposal per source word of the line, in source word order. Each early return
    /// rejects every word with one shared reason, so later steps run only with at least one
    /// eligible font and at least one eligible word.
    /// </summary>
    private static void EvaluateCandidate(
        List<CapturedTextReconstructionProposal> output,
        OriginalCapture original,
        CapturedTextTypographyCandidate candidate,
        string? recognizerLanguage,
        IDWriteFactory dwriteFactory,
        IDWriteFontCollection fontCollection,
        ID2D1Factory1 d2dFactory,
        IWICImagingFactory wicFactory)
    {
        var bestMatch = candidate.BestMatch;
        // Only lines the typography stage marked StrongCandidate are evaluated. The rejection
        // carries bestMatch, and CreateRejected substitutes a placeholder font if it is null.
        if (candidate.Source.Confidence.Readiness != CapturedTextCandidateReadiness.StrongCandidate)
        {
            foreach (var rejectedWord in candidate.Source.Words)
            {
                output.Add(CreateRejected(candidate, rejectedWord, bestMatch, "line-confidence-insufficient"));
            }

            return;
        }

        // Each ranked match becomes up to five size variants, so three matches give up to fifteen
        // candidate fonts before filtering.
        var expandedMatches = candidate.RankedMatches
            .SelectMany(font => CreateFontSizeCalibrationVariants(candidate.Source, font))
            .ToArray();
        // Computed before the tracking filter so the rejection below can tell the two failures
        // apart. If some variant reaches 0.72 but every such variant needs more than 0.75 pixels
        // of tracking, the reason is tracking-adjustment-too-large.
        var widthOnlyCandidateExists = expandedMatches.Any(font => font.Confidence >= MinimumFontMatchConfidence);
        // Variants must reach 0.72 confidence and need at most 0.75 pixels of tracking per gap, of
        // either sign.
        var eligibleFonts = expandedMatches
            .Where(font => font.Confidence >= MinimumFontMatchConfidence)
            .Where(font => Math.Abs(font.EstimatedTrackingPixels) <= 0.75d)
            .ToArray();
        if (eligibleFonts.Length == 0)
        {
            var rejectionReason = widthOnlyCandidateExists
                ? "tracking-adjustment-too-large"
                : "font-family-ambiguous-or-unmatched";
            foreach (var rejectedWord in candidate.Source.Words)
            {
                output.Add(CreateRejected(candidate, rejectedWord, bestMatch, rejectionReason));
            }

            return;
        }

        // Records a reason, or null, for every word, so later steps can tell precheck failures
        // from words that reached rendering.
        var wordPrecheckFailures = new Dictionary<CapturedTextWordEvidence, string>();
        var eligibleWords = new List<CapturedTextWordEvidence>(candidate.Source.Words.Count);
        foreach (var word in candidate.Source.Words)
        {
            var precheckFailure = GetWordPrecheckReason(word);
            wordPrecheckFailures[word] = precheckFailure;
            if (precheckFailure is null)
            {
                eligibleWords.Add(word);
            }
        }

        // A line with no words also ends here and adds nothing to output.
        if (eligibleWords.Count == 0)
        {
            foreach (var word in candidate.Source.Words)
            {
                output.Add(CreateRejected(
                    candidate,
                    word,
                    bestMatch,
                    wordPrecheckFailures[word] ?? "word-evidence-insufficient"));
            }

            return;
        }

        // Each eligible variant is rendered against the eligible words only. Variants scoring
        // exactly 0 are dropped, and SelectionScore ties are broken by ShapeSimilarity. The winner
        // ends up first, and GetTypographyAmbiguityReason relies on that ordering when it takes
        // the first matching entry as each rival's best.
        var evaluatedLineFonts = eligibleFonts
            .Select(font => EvaluateLineFont(
                original,
                candidate,
                eligibleWords,
                font,
                recognizerLanguage,
                dwriteFactory,
                fontCollection,
                d2dFactory,
                wicFactory))
            .Where(evaluation => evaluation.SelectionScore > 0d)
            .OrderByDescending(evaluation => evaluation.SelectionScore)
            .ThenByDescending(evaluation => evaluation.ShapeSimilarity)
            .ToArray();
        // Words that passed precheck but had no scoring variant get directwrite-rerender-mismatch.
        // Precheck failures keep their own reason.
        if (evaluatedLineFonts.Length == 0)
        {
            foreach (var word in candidate.Source.Words)
            {
                output.Add(CreateRejected(
                    candidate,
                    word,
                    bestMatch,
                    wordPrecheckFailures[word] ?? "directwrite-rerender-mismatch"));
            }

            return;
        }

        var selected = evaluatedLineFonts[0];
        // Ambiguity is decided once for the whole line, so an ambiguous line rejects every word
        // that passed precheck with the same reason.
        var typographyAmbiguityReason = GetTypographyAmbiguityReason(evaluatedLineFonts, selected);
        var wordProposals = new List<CapturedTextReconstructionProposal>(candidate.Source.Words.Count);
        foreach (var word in candidate.Source.Words)
        {
            var precheckFailure = wordPrecheckFailures[word];
            if (precheckFailure is not null)
            {
                wordProposals.Add(CreateRejected(candidate, word, selected.Font, precheckFailure));
                continue;
            }

            if (typographyAmbiguityReason is not null)
            {
                wordProposals.Add(CreateRejected(
                    candidate,
                    word,
                    selected.Font,
                    typographyAmbiguityReason));
                continue;
            }

            // Only words that passed precheck were rendered in EvaluateLineFont, and only those
            // reach this lookup, so the key is present.
            var wordEvaluation = selected.WordEvidence[word];
            var rerenderEvidence = wordEvaluation.RerenderEvidence;
            // The proposal bounds add one pixel around the word, clamped to the frame. This is the
            // same area MeasureBackgroundRestorationConfidence scored.
            var restorationBounds = InflateAndClamp(
                word.RefinedBounds,
                1,
                original.Frame.Width,
                original.Frame.Height);

            // Gates run in a fixed order: background, rerender shape, ink mass, then 2×
            // projection. The first failing gate names the reason. Rejected words get final
            // confidence 0 but keep their measured evidence.
            if (wordEvaluation.BackgroundRestorationConfidence < MinimumBackgroundRestorationConfidence)
            {
                wordProposals.Add(new CapturedTextReconstructionProposal(
                    candidate,
                    word,
                    selected.Font,
                    restorationBounds,
                    rerenderEvidence.Similarity,
                    wordEvaluation.BackgroundRestorationConfidence,
                    rerenderEvidence.AlignmentOffsetXPixels,
                    rerenderEvidence.AlignmentOffsetYPixels,
                    0d,
                    CapturedTextReconstructionReadiness.Rejected,
                    "background-restoration-unsafe"));
                continue;
            }

            if (rerenderEvidence.Similarity < MinimumRerenderSimilarity)
            {
                wordProposals.Add(new CapturedTextReconstructionProposal(
                    candidate,
                    word,
                    selected.Font,
                    restorationBounds,
                    rerenderEvidence.Similarity,
                    wordEvaluation.BackgroundRestorationConfidence,
                    rerenderEvidence.AlignmentOffsetXPixels,
                    rerenderEvidence.AlignmentOffsetYPixels,
                    0d,
                    CapturedTextReconstructionReadiness.Rejected,
                    "directwrite-rerender-mismatch"));
                continue;
            }

            if (rerenderEvidence.InkMassSimilarity < MinimumInkMassSimilarity)
            {
                wordProposals.Add(new CapturedTextReconstructionProposal(
                    candidate,
                    word,
                    selected.Font,
                    restorationBounds,
                    rerenderEvidence.Similarity,
                    wordEvaluation.BackgroundRestorationConfidence,
                    rerenderEvidence.AlignmentOffsetXPixels,
                    rerenderEvidence.AlignmentOffsetYPixels,
                    0d,
                    CapturedTextReconstructionReadiness.Rejected,
                    "font-weight-ink-mass-mismatch"));
                continue;
            }

            var scaleProjectionRejection = CreateScaleProjectionRejection(
                candidate,
                word,
                selected.Font,
                restorationBounds,
                wordEvaluation);
            if (scaleProjectionRejection is not null)
            {
                wordProposals.Add(scaleProjectionRejection);
                continue;
            }

            // Ten factors in [0,1] are combined by geometric mean, so one weak factor pulls the
            // total down sharply and a zero forces zero. Example: nine at 0.95 and one at 0.50
            // give about 0.891, above the 0.78 bar; all at 0.78 give exactly 0.78 and pass.
            var confidenceValues = new[]
            {
                word.RecognitionConfidence,
                word.PixelEvidenceConfidence,
                word.GeometryConfidence,
                wordEvaluation.BackgroundRestorationConfidence,
                selected.Font.Confidence,
                rerenderEvidence.Similarity,
                rerenderEvidence.InkMassSimilarity,
                wordEvaluation.ScaleProjectedEvidence.Similarity,
                wordEvaluation.ScaleProjectedEvidence.InkMassSimilarity,
                wordEvaluation.ScaleProjectedEvidence.ExtentSimilarity
            };
            var finalConfidence = GeometricMean(confidenceValues);
            var readiness = finalConfidence >= 0.78d
                ? CapturedTextReconstructionReadiness.Proposed
                : CapturedTextReconstructionReadiness.Rejected;
            wordProposals.Add(new CapturedTextReconstructionProposal(
                candidate,
                word,
                selected.Font,
                restorationBounds,
                rerenderEvidence.Similarity,
                wordEvaluation.BackgroundRestorationConfidence,
                rerenderEvidence.AlignmentOffsetXPixels,
                rerenderEvidence.AlignmentOffsetYPixels,
                finalConfidence,
                readiness,
                readiness == CapturedTextReconstructionReadiness.Proposed
                    ? "eligible-flat-background-text"
                    : "combined-confidence-insufficient"));
        }

        // The atomic gate may still demote proposed words when any sibling word was rejected.
        output.AddRange(ApplyAtomicLineGate(wordProposals));
    }

    /// <summary>
    /// Builds size variants at -2 to +2 DIPs around the matched size and rescores each by how well
    /// its scaled width fits the measured words. Width is assumed proportional to size: at 13 DIPs
    /// from a 12 DIP match, 120 measured pixels become 130. Clamping to 5..96 can collapse deltas,
    /// and near-duplicates are skipped, so a 6 DIP match yields only 5, 6, 7 and 8.
    /// </summary>
    private static List<CapturedTextFontMatch> CreateFontSizeCalibrationVariants(
        CapturedTextCandidate candidate,
        CapturedTextFontMatch font)
    {
        ReadOnlySpan<float> deltas = stackalloc float[] { -2f, -1f, 0f, 1f, 2f };
        // Sums each word's refined width, counting each word as at least 1 pixel.
        var measuredTotal = candidate.Words.Sum(word => Math.Max(1d, word.RefinedBounds.Width));
        // Gaps are counted as non-whitespace characters minus one, per word, so tracking is spread
        // only between letters of the same word. One-letter words add no gaps.
        var expectedGapTotal = candidate.Words.Sum(word =>
            Math.Max(0, word.Source.Text.Count(character => !char.IsWhiteSpace(character)) - 1));
        var variants = new List<CapturedTextFontMatch>(deltas.Length);

        foreach (var delta in deltas)
        {
            var fontSize = Math.Clamp(font.FontSizeDips + delta, 5f, 96f);
            if (variants.Any(existing => Math.Abs(existing.FontSizeDips - fontSize) < 0.01f))
            {
                continue;
            }

            var scale = fontSize / Math.Max(0.01f, font.FontSizeDips);
            var measuredWidth = font.MeasuredWidthPixels * scale;
            // Example: measured total 126, scaled width 130 and eight gaps (two five-letter words)
            // give -0.5 pixels per gap. With no gaps, tracking is 0.
            var trackingPerGap = expectedGapTotal == 0 ? 0d : (measuredTotal - measuredWidth) / expectedGapTotal;
            var widthSimilarity = RatioSimilarity(measuredTotal, measuredWidth);
            // Plausibility falls linearly to 0 at 1.6 pixels per gap, so -0.5 gives 0.6875.
            // Confidence weights width fit 0.68, tracking 0.22 and the match's weight plausibility
            // 0.10. With width similarity 0.931 and weight plausibility 1, that is about 0.884.
            var trackingPlausibility = Math.Clamp(1d - Math.Abs(trackingPerGap) / 1.6d, 0d, 1d);
            var confidence = Math.Clamp(
                widthSimilarity * 0.68d + trackingPlausibility * 0.22d + font.WeightPlausibility * 0.10d,
                0d,
                1d);

            // The copy keeps family, weight and style from the match and replaces only the
            // size-dependent fields.
            variants.Add(font with
            {
                FontSizeDips = fontSize,
                MeasuredWidthPixels = measuredWidth,
                EstimatedTrackingPixels = trackingPerGap,
                WidthSimilarity = widthSimilarity,
                TrackingPlausibility = trackingPlausibility,
                Confidence = confidence
            });
        }

        return variants;
    }

    /// <summary>
    /// Checks three rivals in order: the best other family, then the best same-family entry with
    /// the same style but another weight, then the best with the same weight but another style. It
    /// returns the first reason whose lead falls below its margin. Size variants of the selected
    /// face never count as rivals, since they share family, weight and style.
    /// </summary>
    private static string? GetTypographyAmbiguityReason(
        IReadOnlyList<EvaluatedLineFontCandidate> evaluatedLineFonts,
        EvaluatedLineFontCandidate selected)
    {
        var differentFamily = evaluatedLineFonts.FirstOrDefault(evaluation =>
            !string.Equals(
                evaluation.Font.FontFamily,
                selected.Font.FontFamily,
                StringComparison.OrdinalIgnoreCase));
        if (differentFamily is not null
            && selected.SelectionScore - differentFamily.SelectionScore < MinimumDifferentFamilySelectionMargin)
        {
            return "font-family-rerender-ambiguous";
        }

        var nearbyWeight = evaluatedLineFonts.FirstOrDefault(evaluation =>
            string.Equals(
                evaluation.Font.FontFamily,
                selected.Font.FontFamily,
                StringComparison.OrdinalIgnoreCase)
            && evaluation.Font.FontStyle == selected.Font.FontStyle
            && evaluation.Font.FontWeight != selected.Font.FontWeight);
        if (nearbyWeight is not null
            && selected.SelectionScore - nearbyWeight.SelectionScore < MinimumSameFamilyWeightSelectionMargin)
        {
            return "font-weight-rerender-ambiguous";
        }

        var nearbyStyle = evaluatedLineFonts.FirstOrDefault(evaluation =>
            string.Equals(
                evaluation.Font.FontFamily,
                selected.Font.FontFamily,
                StringComparison.OrdinalIgnoreCase)
            && evaluation.Font.FontWeight == selected.Font.FontWeight
            && evaluation.Font.FontStyle != selected.Font.FontStyle);
        return nearbyStyle is not null
            && selected.SelectionScore - nearbyStyle.SelectionScore < MinimumSameFamilyWeightSelectionMargin
                ? "font-style-rerender-ambiguous"
                : null;
    }

    /// <summary>
    /// Returns a rejected proposal naming the first failing 2× projection measure, checked as
    /// similarity, then ink mass, then extent. Returns null when all three meet their floors.
    /// </summary>
    private static CapturedTextReconstructionProposal? CreateScaleProjectionRejection(
        CapturedTextTypographyCandidate candidate,
        CapturedTextWordEvidence word,
        CapturedTextFontMatch font,
        ImagePixelRect restorationBounds,
        EvaluatedWordFont wordEvaluation)
    {
        var reasonCode = wordEvaluation.ScaleProjectedEvidence.Similarity < MinimumScaleProjectedSimilarity
            ? "target-scale-projection-mismatch"
            : wordEvaluation.ScaleProjectedEvidence.InkMassSimilarity < MinimumScaleProjectedInkMassSimilarity
                ? "target-scale-ink-mass-mismatch"
                : wordEvaluation.ScaleProjectedEvidence.ExtentSimilarity < MinimumScaleProjectedExtentSimilarity
                    ? "target-scale-ink-extent-mismatch"
                    : null;
        if (reasonCode is not null)
        {
            return new CapturedTextReconstructionProposal(
                candidate,
                word,
                font,
                restorationBounds,
                wordEvaluation.RerenderEvidence.Similarity,
                wordEvaluation.BackgroundRestorationConfidence,
                wordEvaluation.RerenderEvidence.AlignmentOffsetXPixels,
                wordEvaluation.RerenderEvidence.AlignmentOffsetYPixels,
                0d,
                CapturedTextReconstructionReadiness.Rejected,
                reasonCode);
        }

        return null;
    }

    /// <summary>
    /// Makes each line all-or-nothing. When any word is Proposed and any is Rejected, every
    /// Proposed word becomes Rejected with zero confidence and line-reconstruction-incomplete,
    /// keeping its font and evidence. Uniform or empty lists are returned unchanged.
    /// </summary>
    private static IReadOnlyList<CapturedTextReconstructionProposal> ApplyAtomicLineGate(
        IReadOnlyList<CapturedTextReconstructionProposal> proposals)
    {
        var proposed = proposals.Any(proposal => proposal.Readiness == CapturedTextReconstructionReadiness.Proposed);
        var rejected = proposals.Any(proposal => proposal.Readiness == CapturedTextReconstructionReadiness.Rejected);
        if (!proposed || !rejected)
        {
            return proposals;
        }

        return proposals.Select(proposal => proposal.Readiness == CapturedTextReconstructionReadiness.Proposed
            ? proposal with
            {
                FinalConfidence = 0d,
                Readiness = CapturedTextReconstructionReadiness.Rejected,
                ReasonCode = "line-reconstruction-incomplete"
            }
            : proposal).ToArray();
    }

    /// <summary>
    /// Returns the first failing reason, in this order: background flatness, then recognition,
    /// pixel and geometry confidences, then foreground-to-background luma contrast. Null means the
    /// word may be rendered. Example: foreground luma 100 against background 125 differs by 25,
    /// under 30, so contrast fails.
    /// </summary>
    private static string? GetWordPrecheckReason(CapturedTextWordEvidence word)
    {
        if (word.BackgroundUniformity < MinimumBackgroundUniformity)
        {
            return "background-not-flat-enough";
        }

        if (word.RecognitionConfidence < 0.68d
            || word.PixelEvidenceConfidence < 0.74d
            || word.GeometryConfidence < 0.68d)
        {
            return "word-evidence-insufficient";
        }

        var foregroundLuma = PackedLuma(word.EstimatedForegroundBgra);
        var backgroundLuma = PackedLuma(word.EstimatedBackgroundBgra);
        return Math.Abs(foregroundLuma - backgroundLuma) < 30
            ? "foreground-background-contrast-too-low"
            : null;
    }

    /// <summary>
    /// Renders one font variant for every given word, stores per-word evidence for later gating,
    /// and condenses the line into a selection score. Line averages weight each word by its
    /// non-whitespace character count, at least 1, so longer words dominate.
    /// </summary>
    private static EvaluatedLineFontCandidate EvaluateLineFont(
        OriginalCapture original,
        CapturedTextTypographyCandidate typography,
        IReadOnlyList<CapturedTextWordEvidence> words,
        CapturedTextFontMatch font,
        string? recognizerLanguage,
        IDWriteFactory dwriteFactory,
        IDWriteFontCollection fontCollection,
        ID2D1Factory1 d2dFactory,
        IWICImagingFactory wicFactory)
    {
        var wordEvidence = new Dictionary<CapturedTextWordEvidence, EvaluatedWordFont>(words.Count);
        var weightedSimilarity = 0d;
        var weightedBackgroundConfidence = 0d;
        var weightedInkMassSimilarity = 0d;
        var weightedScaleProjectedSimilarity = 0d;
        var weightedScaleProjectedInkMassSimilarity = 0d;
        var weightedScaleProjectedExtentSimilarity = 0d;
        var totalCharacters = 0;
        var minimumSimilarity = 1d;
        var minimumInkMassSimilarity = 1d;
        var backgroundConfidentCharacters = 0;

        foreach (var word in words)
        {
            var restorationBounds = InflateAndClamp(
                word.RefinedBounds,
                1,
                original.Frame.Width,
                original.Frame.Height);
            var rerenderEvidence = RenderAndCompare(
                original,
                word,
                font,
                restorationBounds,
                typography.Source.BaselineY,
                recognizerLanguage,
                dwriteFactory,
                fontCollection,
                d2dFactory,
                wicFactory);
            var scaleProjectedEvidence = RenderAt2XProjectToSourceAndCompare(
                original,
                word,
                font,
                restorationBounds,
                typography.Source.BaselineY,
                rerenderEvidence.AlignmentOffsetXPixels,
                rerenderEvidence.AlignmentOffsetYPixels,
                recognizerLanguage,
                dwriteFactory,
                fontCollection,
                d2dFactory,
                wicFactory);
            // Background confidence is capped by the word's own uniformity, so low uniformity
            // limits it even when restoration measured well.
            var backgroundConfidence = Math.Min(word.BackgroundUniformity, rerenderEvidence.BackgroundRestorationConfidence);
            wordEvidence[word] = new EvaluatedWordFont(
                rerenderEvidence,
                scaleProjectedEvidence,
                backgroundConfidence);

            var glyphCount = Math.Max(1, word.Source.Text.Count(character => !char.IsWhiteSpace(character)));
            weightedSimilarity += rerenderEvidence.Similarity * glyphCount;
            weightedBackgroundConfidence += backgroundConfidence * glyphCount;
            weightedInkMassSimilarity += rerenderEvidence.InkMassSimilarity * glyphCount;
            weightedScaleProjectedSimilarity += scaleProjectedEvidence.Similarity * glyphCount;
            weightedScaleProjectedInkMassSimilarity += scaleProjectedEvidence.InkMassSimilarity * glyphCount;
            weightedScaleProjectedExtentSimilarity += scaleProjectedEvidence.ExtentSimilarity * glyphCount;
            totalCharacters += glyphCount;
            minimumSimilarity = Math.Min(minimumSimilarity, rerenderEvidence.Similarity);
            minimumInkMassSimilarity = Math.Min(
                minimumInkMassSimilarity,
                rerenderEvidence.InkMassSimilarity);
            if (backgroundConfidence >= MinimumBackgroundRestorationConfidence)
            {
                backgroundConfidentCharacters += glyphCount;
            }
        }

        // This happens only when words is empty, since every word contributes at least one
        // character. The zero score makes EvaluateCandidate drop this variant.
        if (totalCharacters == 0)
        {
            return new EvaluatedLineFontCandidate(font, wordEvidence, 0d, 0d);
        }

        var averageSimilarity = weightedSimilarity / totalCharacters;
        var averageBackgroundConfidence = weightedBackgroundConfidence / totalCharacters;
        var averageInkMassSimilarity = weightedInkMassSimilarity / totalCharacters;
        var averageScaleProjectedSimilarity = weightedScaleProjectedSimilarity / totalCharacters;
        var averageScaleProjectedInkMassSimilarity =
            weightedScaleProjectedInkMassSimilarity / totalCharacters;
        var averageScaleProjectedExtentSimilarity =
            weightedScaleProjectedExtentSimilarity / totalCharacters;
        // Blending the mean with the worst word (0.82 and 0.18) lets one poor word lower the line.
        // Example: mean 0.90 with a worst word of 0.60 gives 0.846.
        var shapeSimilarity = Math.Clamp(
            averageSimilarity * 0.82d + minimumSimilarity * 0.18d, 0d, 1d);
        var inkMassSimilarity = Math.Clamp(
            averageInkMassSimilarity * 0.82d + minimumInkMassSimilarity * 0.18d, 0d, 1d);
        var backgroundRestorationRatio = (double)backgroundConfidentCharacters / totalCharacters;
        // The seven weights sum to 1, so before the multiplier the score is a weighted average in
        // [0,1]. The multiplier runs from 0.65, when no character's background reaches 0.90, to
        // 1.0 when all do; half the characters gives 0.825.
        var selectionScore = Math.Clamp(
            (shapeSimilarity * 0.34d
             + averageScaleProjectedSimilarity * 0.20d
             + inkMassSimilarity * 0.14d
             + averageScaleProjectedInkMassSimilarity * 0.08d
             + averageScaleProjectedExtentSimilarity * 0.12d
             + font.Confidence * 0.07d
             + averageBackgroundConfidence * 0.05d)
            * (0.65d + backgroundRestorationRatio * 0.35d),
            0d,
            1d);
        return new EvaluatedLineFontCandidate(font, wordEvidence, selectionScore, shapeSimilarity);
    }

    /// <summary>
    /// Draws the word at twice the capture DPI, so the same DIP layout covers twice the pixels. It
    /// then box-downsamples to source size for an ink-mask comparison, and separately compares ink
    /// extents at 2×. The layout origin already includes the alignment offset found by
    /// RenderAndCompare, and FindBestInkMaskComparison searches ±2 pixels again from there.
    /// </summary>
    private static ScaleProjectionEvidence RenderAt2XProjectToSourceAndCompare(
        OriginalCapture original,
        CapturedTextWordEvidence word,
        CapturedTextFontMatch font,
        ImagePixelRect restorationBounds,
        int lineBaselineY,
        int alignmentOffsetXPixels,
        int alignmentOffsetYPixels,
        string? recognizerLanguage,
        IDWriteFactory dwriteFactory,
        IDWriteFontCollection fontCollection,
        ID2D1Factory1 d2dFactory,
        IWICImagingFactory wicFactory)
    {
        var comparisonBounds = InflateAndClamp(
            word.RefinedBounds,
            2,
            original.Frame.Width,
            original.Frame.Height);
        var width = comparisonBounds.Width;
        var height = comparisonBounds.Height;
        // Empty or oversized comparison areas return all-zero evidence, which fails every
        // scale-projection floor.
        if (width <= 0 || height <= 0 || width > 4096 || height > 1024)
        {
            return ScaleProjectionEvidence.None;
        }

        // With the limits above, the render is at most 8192 by 2048 pixels; checked guards the
        // doubling.
        var renderWidth = checked(width * 2);
        var renderHeight = checked(height * 2);
        using var bitmap = wicFactory.CreateBitmap(
            (uint)renderWidth,
            (uint)renderHeight,
            Vortice.WIC.PixelFormat.Format32bppPBGRA,
            BitmapCreateCacheOption.CacheOnLoad);
        var properties = new RenderTargetProperties(Vortice.DCommon.PixelFormat.Premultiplied);
        using var renderTarget = d2dFactory.CreateWicBitmapRenderTarget(bitmap, properties);
        // DPI is clamped to 48..768. Each scale is capture pixels per DIP, so 144 DPI gives 1.5.
        var nativeDpiX = (float)Math.Clamp(original.Frame.Source.DpiX, 48d, 768d);
        var nativeDpiY = (float)Math.Clamp(original.Frame.Source.DpiY, 48d, 768d);
        var scaleX = nativeDpiX / 96f;
        var scaleY = nativeDpiY / 96f;
        // Doubling the target DPI while keeping layout coordinates in native DIPs draws each DIP
        // as twice as many pixels as the capture uses.
        renderTarget.SetDpi(nativeDpiX * 2f, nativeDpiY * 2f);
        // Grayscale antialiasing keeps rendered pixels free of subpixel colour fringes, which
        // would skew the luma comparisons.
        renderTarget.TextAntialiasMode = TextAntialiasMode.Grayscale;
        var backgroundColor = ToColor4(word.EstimatedBackgroundBgra);
        var foregroundColor = ToColor4(word.EstimatedForegroundBgra);
        renderTarget.BeginDraw();
        renderTarget.Clear(backgroundColor);
        using var brush = renderTarget.CreateSolidColorBrush(foregroundColor);
        using var textFormat = dwriteFactory.CreateTextFormat(
            font.FontFamily,
            fontCollection,
            ToFontWeight(font.FontWeight),
            ToFontStyle(font.FontStyle),
            FontStretch.Normal,
            font.FontSizeDips,
            NormalizeLocale(recognizerLanguage));
        // The layout box is four times the comparison area in DIPs, at least 32, giving the text
        // ample room beyond that area.
        using var textLayout = dwriteFactory.CreateTextLayout(
            word.Source.Text,
            textFormat,
            Math.Max(32f, width / scaleX * 4f),
            Math.Max(32f, height / scaleY * 4f));
        // Applies the variant's per-gap tracking, expressed in capture pixels, together with
        // scaleX, the capture's pixels per DIP.
        DirectWriteTextLayoutTuning.ApplyCharacterTracking(
            textLayout,
            word.Source.Text,
            font.EstimatedTrackingPixels,
            scaleX);
        var lineMetrics = new LineMetrics[1];
        textLayout.GetLineMetrics(lineMetrics, out var lineCount);
        // EndDraw must still close the BeginDraw above before returning. CheckError turns a failed
        // draw into an exception, which Evaluate reports as Failed.
        if (lineCount == 0)
        {
            var emptyResult = renderTarget.EndDraw();
            emptyResult.CheckError();
            return ScaleProjectionEvidence.None;
        }

        var textMetrics = textLayout.Metrics;
        // Vertical origin in DIPs: the line baseline plus the found offset, measured from the
        // comparison top and divided by scaleY, minus the first line's baseline within the layout.
        // This puts the drawn baseline on the captured one. Example: baseline 50, offset 1, top
        // 38, scaleY 1.5 and layout baseline 10.5 give 13 / 1.5 − 10.5 ≈ -1.83.
        var layoutOriginSourceY = (lineBaselineY + alignmentOffsetYPixels
                                    - comparisonBounds.Top) / scaleY - lineMetrics[0].Baseline;
        // Subtracting textMetrics.Left lines up the layout's left ink edge with the word's refined
        // left edge, shifted by the found horizontal offset.
        var layoutOriginSourceX = (word.RefinedBounds.Left + alignmentOffsetXPixels
                                    - comparisonBounds.Left) / scaleX - textMetrics.Left;
        renderTarget.DrawTextLayout(
            new Vector2(layoutOriginSourceX, layoutOriginSourceY),
            textLayout,
            brush,
            DrawTextOptions.None);
        var renderResult = renderTarget.EndDraw();
        renderResult.CheckError();

        // rendered1X has exactly width by height pixels, matching the comparison bounds, because
        // the render size was an exact doubling.
        var rendered2X = ReadBitmapPixels(bitmap, renderWidth, renderHeight);
        var rendered1X = Downsample2XBox(rendered2X, renderWidth, renderHeight);
        // A pixel counts as ink when its luma differs from the estimated background by at least
        // 10.
        var inkMaskComparison = FindBestInkMaskComparison(
            original,
            comparisonBounds,
            rendered1X,
            width,
            height,
            word.EstimatedForegroundBgra,
            word.EstimatedBackgroundBgra,
            10);
        // Extents are compared on the undownsampled 2× pixels against source bounds doubled into
        // 2× coordinates.
        var extentSimilarity = Measure2XInkExtentSimilarity(
            original,
            comparisonBounds,
            rendered2X,
            renderWidth,
            renderHeight,
            word.EstimatedBackgroundBgra,
            10);
        return new ScaleProjectionEvidence(
            inkMaskComparison.Similarity,
            inkMaskComparison.InkMassSimilarity,
            extentSimilarity);
    }

    /// <summary>
    /// Averages each 2 by 2 block per BGRA channel, rounding halves up. Example: 10, 11, 12 and 13
    /// sum to 46, and (46 + 2) / 4 gives 12. An odd trailing row or column would be dropped, but
    /// the caller here always passes even sizes.
    /// </summary>
    private static byte[] Downsample2XBox(byte[] source, int width, int height)
    {
        var output = new byte[checked(width / 2 * (height / 2) * 4)];
        var halfWidth = width / 2;
        var halfHeight = height / 2;
        for (var y = 0; y < halfHeight; y++)
        {
            var sourceY0 = y * 2;
            for (var x = 0; x < halfWidth; x++)
            {
                var sourceX0 = x * 2;
                var outputOffset = checked((y * halfWidth + x) * 4);
                var offset00 = checked((sourceY0 * width + sourceX0) * 4);
                var offset01 = offset00 + 4;
                var offset10 = offset00 + width * 4;
                var offset11 = offset10 + 4;
                for (var channel = 0; channel < 4; channel++)
                {
                    var sum = source[offset00 + channel] + source[offset01 + channel]
                        + source[offset10 + channel] + source[offset11 + channel];
                    output[outputOffset + channel] = (byte)((sum + 2) / 4);
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Compares the source ink bounding box, doubled into 2× coordinates, with the rendered 2× ink
    /// box, scored by the single worst edge; each 2× pixel of error costs 0.25. Example: a worst
    /// edge off by 2 gives 0.5, below the 0.55 floor, while 1 gives 0.75. Missing ink in either
    /// image returns 0.
    /// </summary>
    private static double Measure2XInkExtentSimilarity(
        OriginalCapture original,
        ImagePixelRect comparisonBounds,
        byte[] rendered2X,
        int renderedWidth,
        int renderedHeight,
        uint backgroundBgra,
        int contrastFloor)
    {
        // Both boxes use the background luma as reference, so any pixel differing from it by the
        // contrast floor counts as ink, including capture noise.
        var backgroundLuma = PackedLuma(backgroundBgra);
        var sourceInkBounds = FindInkBounds(
            original.Frame.BgraPixels.Span,
            original.Frame.Width,
            comparisonBounds,
            backgroundLuma,
            contrastFloor);
        var renderedInkBounds = FindInkBounds(
            rendered2X,
            renderedWidth,
            new ImagePixelRect(0, 0, renderedWidth, renderedHeight),
            backgroundLuma,
            contrastFloor);
        if (sourceInkBounds is null || renderedInkBounds is null)
        {
            return 0d;
        }

        var actualProjected = new ImagePixelRect(
            sourceInkBounds.Value.Left * 2,
            sourceInkBounds.Value.Top * 2,
            sourceInkBounds.Value.Right * 2,
            sourceInkBounds.Value.Bottom * 2);
        var maximumEdgeError = Math.Max(
            Math.Max(
                Math.Abs(actualProjected.Left - renderedInkBounds.Value.Left),
                Math.Abs(actualProjected.Top - renderedInkBounds.Value.Top)),
            Math.Max(
                Math.Abs(actualProjected.Right - renderedInkBounds.Value.Right),
                Math.Abs(actualProjected.Bottom - renderedInkBounds.Value.Bottom)));
        return Math.Clamp(1d - maximumEdgeError / 4d, 0d, 1d);
    }

    /// <summary>
    /// Returns the box of pixels whose luma differs from the background by at least contrastFloor,
    /// or null when none does. Coordinates are relative to bounds, with exclusive right and bottom.
    /// frameWidth is the row stride in pixels, and bounds must lie inside pixels. Example: ink only
    /// at relative (3,4) gives (3,4,4,5).
    /// </summary>
    private static ImagePixelRect? FindInkBounds(
        ReadOnlySpan<byte> pixels,
        int frameWidth,
        ImagePixelRect bounds,
        int backgroundLuma,
        int contrastFloor)
    {
        var minimumX = int.MaxValue;
        var minimumY = int.MaxValue;
        var maximumX = int.MinValue;
        var maximumY = int.MinValue;
        for (var y = bounds.Top; y < bounds.Bottom; y++)
        {
            for (var x = bounds.Left; x < bounds.Right; x++)
            {
                var offset = checked((y * frameWidth + x) * 4);
                var luma = PixelLuma(pixels, offset);
                if (Math.Abs(luma - backgroundLuma) >= contrastFloor)
                {
                    minimumX = Math.Min(minimumX, x - bounds.Left);
                    minimumY = Math.Min(minimumY, y - bounds.Top);
                    maximumX = Math.Max(maximumX, x - bounds.Left);
                    maximumY = Math.Max(maximumY, y - bounds.Top);
                }
            }
        }

        return minimumX == int.MaxValue
            ? null
            : new ImagePixelRect(minimumX, minimumY, maximumX + 1, maximumY + 1);
    }

    /// <summary>
    /// Draws the word at capture DPI into a bitmap the size of its comparison area (bounds plus 2
    /// pixels, clamped). It finds the best-aligned ink-mask match, then measures how well the
    /// captured pixels around the rendered ink match the estimated background. The alignment
    /// offsets it returns feed the 2× render.
    /// </summary>
    private static RerenderEvidence RenderAndCompare(
        OriginalCapture original,
        CapturedTextWordEvidence word,
        CapturedTextFontMatch font,
        ImagePixelRect restorationBounds,
        int lineBaselineY,
        string? recognizerLanguage,
        IDWriteFactory dwriteFactory,
        IDWriteFontCollection fontCollection,
        ID2D1Factory1 d2dFactory,
        IWICImagingFactory wicFactory)
    {
        var comparisonBounds = InflateAndClamp(
            word.RefinedBounds,
            2,
            original.Frame.Width,
            original.Frame.Height);
        var width = comparisonBounds.Width;
        var height = comparisonBounds.Height;
        if (width <= 0 || height <= 0 || width > 4096 || height > 1024)
        {
            return RerenderEvidence.None;
        }

        using var bitmap = wicFactory.CreateBitmap(
            (uint)width,
            (uint)height,
            Vortice.WIC.PixelFormat.Format32bppPBGRA,
            BitmapCreateCacheOption.CacheOnLoad);
        var properties = new RenderTargetProperties(Vortice.DCommon.PixelFormat.Premultiplied);
        using var renderTarget = d2dFactory.CreateWicBitmapRenderTarget(bitmap, properties);
        var dpiX = (float)Math.Clamp(original.Frame.Source.DpiX, 48d, 768d);
        var dpiY = (float)Math.Clamp(original.Frame.Source.DpiY, 48d, 768d);
        renderTarget.SetDpi(dpiX, dpiY);
        renderTarget.TextAntialiasMode = TextAntialiasMode.Grayscale;
        var backgroundColor = ToColor4(word.EstimatedBackgroundBgra);
        var foregroundColor = ToColor4(word.EstimatedForegroundBgra);
        renderTarget.BeginDraw();
        renderTarget.Clear(backgroundColor);
        using var brush = renderTarget.CreateSolidColorBrush(foregroundColor);
        using var textFormat = dwriteFactory.CreateTextFormat(
            font.FontFamily,
            fontCollection,
            ToFontWeight(font.FontWeight),
            ToFontStyle(font.FontStyle),
            FontStretch.Normal,
            font.FontSizeDips,
            NormalizeLocale(recognizerLanguage));
        // The box here is four times the area's pixel size, at least 32, used directly as DIPs.
        using var textLayout = dwriteFactory.CreateTextLayout(
            word.Source.Text,
            textFormat,
            Math.Max(32f, width * 4f),
            Math.Max(32f, height * 4f));
        var verticalScale = dpiY / 96f;
        var horizontalScale = dpiX / 96f;
        DirectWriteTextLayoutTuning.ApplyCharacterTracking(
            textLayout,
            word.Source.Text,
            font.EstimatedTrackingPixels,
            horizontalScale);
        var lineMetrics = new LineMetrics[1];
        textLayout.GetLineMetrics(lineMetrics, out var lineCount);
        if (lineCount == 0)
        {
            var emptyResult = renderTarget.EndDraw();
            emptyResult.CheckError();
            return RerenderEvidence.None;
        }

        var textMetrics = textLayout.Metrics;
        // Uses the same baseline and left-edge placement as the 2× path, but without any alignment
        // offset.
        var layoutOriginY = (lineBaselineY - comparisonBounds.Top) / verticalScale - lineMetrics[0].Baseline;
        var layoutOriginX = (word.RefinedBounds.Left - comparisonBounds.Left) / horizontalScale - textMetrics.Left;
        renderTarget.DrawTextLayout(
            new Vector2(layoutOriginX, layoutOriginY),
            textLayout,
            brush,
            DrawTextOptions.None);
        var renderResult = renderTarget.EndDraw();
        renderResult.CheckError();

        var renderedPixels = ReadBitmapPixels(bitmap, width, height);
        var inkMaskComparison = FindBestInkMaskComparison(
            original,
            comparisonBounds,
            renderedPixels,
            width,
            height,
            word.EstimatedForegroundBgra,
            word.EstimatedBackgroundBgra,
            10);
        // Passes the alignment found by the ink comparison, so the pixels excluded as ink follow
        // the best-fitting placement.
        var backgroundRestorationConfidence = MeasureBackgroundRestorationConfidence(
            original,
            comparisonBounds,
            restorationBounds,
            renderedPixels,
            width,
            height,
            word.EstimatedBackgroundBgra,
            10,
            inkMaskComparison.AlignmentOffsetXPixels,
            inkMaskComparison.AlignmentOffsetYPixels);

        return new RerenderEvidence(
            inkMaskComparison.Similarity,
            backgroundRestorationConfidence,
            inkMaskComparison.InkMassSimilarity,
            inkMaskComparison.AlignmentOffsetXPixels,
            inkMaskComparison.AlignmentOffsetYPixels);
    }

    /// <summary>
    /// Tries all 25 integer offsets within ComparisonMargin and keeps the highest similarity.
    /// Near-ties within 1e-6 go to the offset with the smaller sum of absolute offsets, favouring
    /// no shift. If every placement scores 0, None with offset (0,0) is returned.
    /// </summary>
    private static InkMaskComparison FindBestInkMaskComparison(
        OriginalCapture original,
        ImagePixelRect comparisonBounds,
        byte[] rendered,
        int width,
        int height,
        uint foregroundBgra,
        uint backgroundBgra,
        int contrastFloor)
    {
        var best = InkMaskComparison.None;
        for (var dy = -ComparisonMargin; dy <= ComparisonMargin; dy++)
        {
            for (var dx = -ComparisonMargin; dx <= ComparisonMargin; dx++)
            {
                var candidate = CompareInkMasks(
                    original,
                    comparisonBounds,
                    rendered,
                    width,
                    height,
                    foregroundBgra,
                    backgroundBgra,
                    contrastFloor,
                    dx,
                    dy);
                // && binds tighter than ||. A candidate wins by a strictly higher score, or by a
                // tied score at a smaller shift.
                if (candidate.Similarity > best.Similarity
                    || Math.Abs(candidate.Similarity - best.Similarity) < 0.000001d
                        && Math.Abs(dx) + Math.Abs(dy) < Math.Abs(best.AlignmentOffsetXPixels) + Math.Abs(best.AlignmentOffsetYPixels))
                {
                    best = candidate;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Scores how closely the captured pixels that would remain after erasing match the estimated
    /// background. It visits the restoration area and skips pixels outside the rendered bitmap or
    /// within one pixel of aligned rendered ink. Each remaining pixel is compared to the background
    /// by its largest channel difference. Example: 100 measured pixels, 90 of them within 20
    /// levels, with mean quality 0.85, give 0.9 × 0.78 + 0.85 × 0.22 ≈ 0.889, just under the 0.90
    /// gate.
    /// </summary>
    private static double MeasureBackgroundRestorationConfidence(
        OriginalCapture original,
        ImagePixelRect comparisonBounds,
        ImagePixelRect restorationBounds,
        byte[] rendered,
        int width,
        int height,
        uint backgroundBgra,
        int contrastFloor,
        int alignmentOffsetXPixels,
        int alignmentOffsetYPixels)
    {
        var frame = original.Frame.BgraPixels.Span;
        var backgroundBlue = (byte)(backgroundBgra & 0xFF);
        var backgroundGreen = (byte)((backgroundBgra >> 8) & 0xFF);
        var backgroundRed = (byte)((backgroundBgra >> 16) & 0xFF);
        var backgroundLuma = PackedLuma(backgroundBgra);

        var measured = 0;
        var restored = 0;
        var deltaQualitySum = 0d;
        for (var sourceY = restorationBounds.Top; sourceY < restorationBounds.Bottom; sourceY++)
        {
            var renderedY = sourceY - comparisonBounds.Top;
            // The unsigned cast rejects both negative and too-large indices in one test.
            if ((uint)renderedY >= (uint)height)
            {
                continue;
            }

            for (var sourceX = restorationBounds.Left; sourceX < restorationBounds.Right; sourceX++)
            {
                var renderedX = sourceX - comparisonBounds.Left;
                if ((uint)renderedX >= (uint)width
                    || IsNearRenderedInk(
                        rendered,
                        width,
                        height,
                        renderedX,
                        renderedY,
                        backgroundLuma,
                        contrastFloor,
                        1,
                        alignmentOffsetXPixels,
                        alignmentOffsetYPixels))
                {
                    continue;
                }

                var offset = checked((sourceY * original.Frame.Width + sourceX) * 4);
                var maxDelta = Math.Max(
                    Math.Abs(frame[offset] - backgroundBlue),
                    Math.Max(
                        Math.Abs(frame[offset + 1] - backgroundGreen),
                        Math.Abs(frame[offset + 2] - backgroundRed)));
                measured++;
                // A difference of at most 20 per channel counts as restored. The quality term
                // falls linearly from 1 at 0 to 0 at 48, so 24 gives 0.5.
                if (maxDelta <= 20)
                {
                    restored++;
                }

                deltaQualitySum += Math.Clamp(1d - maxDelta / 48d, 0d, 1d);
            }
        }

        // With nothing left to measure, confidence is 0, which fails the 0.90 gate.
        if (measured == 0)
        {
            return 0d;
        }

        var restoredRatio = (double)restored / measured;
        var deltaQuality = deltaQualitySum / measured;
        return Math.Clamp(restoredRatio * 0.78d + deltaQuality * 0.22d, 0d, 1d);
    }

    /// <summary>
    /// Reports whether any rendered pixel in the (2 × margin + 1) square around (x, y) is ink,
    /// after undoing the alignment offset. The window is clamped to the bitmap before the offset is
    /// applied, and shifted samples falling outside it are skipped rather than treated as ink.
    /// </summary>
    private static bool IsNearRenderedInk(
        byte[] rendered,
        int width,
        int height,
        int x,
        int y,
        int backgroundLuma,
        int contrastFloor,
        int margin,
        int alignmentOffsetXPixels,
        int alignmentOffsetYPixels)
    {
        var minimumY = Math.Max(0, y - margin);
        var maximumY = Math.Min(height - 1, y + margin);
        var minimumX = Math.Max(0, x - margin);
        var maximumX = Math.Min(width - 1, x + margin);
        for (var sampleY = minimumY; sampleY <= maximumY; sampleY++)
        {
            for (var sampleX = minimumX; sampleX <= maximumX; sampleX++)
            {
                var comparedX = sampleX - alignmentOffsetXPixels;
                var comparedY = sampleY - alignmentOffsetYPixels;
                if ((uint)comparedX >= (uint)width || (uint)comparedY >= (uint)height)
                {
                    continue;
                }

                var offset = checked((comparedY * width + comparedX) * 4);
                if (Math.Abs(PixelLuma(rendered, offset) - backgroundLuma) >= contrastFloor)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Copies the locked bitmap row by row into a tightly packed BGRA array, because the lock's
    /// stride may exceed width × 4. The lock is released when the method returns.
    /// </summary>
    private static byte[] ReadBitmapPixels(IWICBitmap bitmap, int width, int height)
    {
        using var bitmapLock = bitmap.Lock(BitmapLockFlags.Read);
        var data = bitmapLock.Data;
        var stride = checked((int)bitmapLock.Stride);
        var rentedBytes = new byte[checked(width * height * 4)];
        var rowBytes = new byte[checked(width * 4)];
        for (var y = 0; y < height; y++)
        {
            Marshal.Copy(
                IntPtr.Add(data.DataPointer, checked(y * stride)),
                rowBytes,
                0,
                rowBytes.Length);
            Buffer.BlockCopy(rowBytes, 0, rentedBytes, checked(y * rowBytes.Length), rowBytes.Length);
        }

        return rentedBytes;
    }

    /// <summary>
    /// Builds binary ink masks for both images from luma difference to the background. The rendered
    /// image is read at (x − dx, y − dy), which shifts it by the offset, and pixels shifted out of
    /// range count as background. Overlap, ink counts, centroids and a graded ink mass are
    /// accumulated over pixels in either mask. Comparison bounds must lie inside the frame and
    /// match the rendered array's width and height.
    /// </summary>
    private static InkMaskComparison CompareInkMasks(
        OriginalCapture original,
        ImagePixelRect comparisonBounds,
        byte[] rendered,
        int width,
        int height,
        uint foregroundBgra,
        uint backgroundBgra,
        int contrastFloor,
        int alignmentOffsetXPixels,
        int alignmentOffsetYPixels)
    {
        var frame = original.Frame.BgraPixels.Span;
        var backgroundLuma = PackedLuma(backgroundBgra);
        var foregroundLuma = PackedLuma(foregroundBgra);
        // Ink mass is the luma difference divided by the foreground-to-background contrast, itself
        // at least 16, so a full-contrast pixel counts 1. Example: contrast 150 and a pixel
        // differing by 75 give 0.5.
        var lumaDomain = Math.Max(16d, Math.Abs(foregroundLuma - backgroundLuma));

        var intersection = 0;
        var union = 0;
        var sourceInk = 0;
        var renderedInk = 0;
        var sourceXSum = 0L;
        var sourceYSum = 0L;
        var renderedXSum = 0L;
        var renderedYSum = 0L;
        var sourceMassSum = 0d;
        var renderedMassSum = 0d;
        var massDifferenceSum = 0d;
        var massSamples = 0;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var sourceOffset = checked(
                    ((comparisonBounds.Top + y) * original.Frame.Width + comparisonBounds.Left + x) * 4);
                var sourceDelta = Math.Abs(PixelLuma(frame, sourceOffset) - backgroundLuma);
                var comparedX = x - alignmentOffsetXPixels;
                var comparedY = y - alignmentOffsetYPixels;
                var renderedDelta = (uint)comparedX < (uint)width && (uint)comparedY < (uint)height
                    ? Math.Abs(PixelLuma(
                        rendered,
                        checked((comparedY * width + comparedX) * 4)) - backgroundLuma)
                    : 0;
                var sourceInkPixel = sourceDelta >= contrastFloor;
                var renderedInkPixel = renderedDelta >= contrastFloor;
                if (sourceInkPixel)
                {
                    sourceInk++;
                    sourceXSum += x;
                    sourceYSum += y;
                }

                if (renderedInkPixel)
                {
                    renderedInk++;
                    renderedXSum += x;
                    renderedYSum += y;
                }

                if (sourceInkPixel && renderedInkPixel)
                {
                    intersection++;
                }

                if (sourceInkPixel || renderedInkPixel)
                {
                    union++;
                    var sourceMass = Math.Clamp(sourceDelta / lumaDomain, 0d, 1d);
                    var renderedMass = Math.Clamp(renderedDelta / lumaDomain, 0d, 1d);
                    sourceMassSum += sourceMass;
                    renderedMassSum += renderedMass;
                    massDifferenceSum += Math.Abs(sourceMass - renderedMass);
                    massSamples++;
                }
            }
        }

        // An empty mask on either side yields None, so a word whose rendering draws nothing scores
        // 0.
        if (sourceInk == 0 || renderedInk == 0 || union == 0)
        {
            return InkMaskComparison.None;
        }

        var iou = (double)intersection / union;
        // Presence is the smaller ink count over the larger: 80 against 100 gives 0.8.
        var presence = (double)Math.Min(sourceInk, renderedInk) / Math.Max(sourceInk, renderedInk);
        var sourceCentroidX = (double)sourceXSum / sourceInk;
        var sourceCentroidY = (double)sourceYSum / sourceInk;
        var renderedCentroidX = (double)renderedXSum / renderedInk;
        var renderedCentroidY = (double)renderedYSum / renderedInk;
        var centroidDistance = Math.Sqrt(
            Math.Pow(sourceCentroidX - renderedCentroidX, 2d) + Math.Pow(sourceCentroidY - renderedCentroidY, 2d));
        var maximumDistance = Math.Max(1d, Math.Sqrt((double)width * width + (double)height * height));
        // Alignment reaches 0 once the centroids are 22% of the area's diagonal apart. Example: a
        // 40 by 20 area has a diagonal of about 44.7, so a 2 pixel centroid gap scores about 0.80.
        var alignment = Math.Clamp(1d - centroidDistance / (maximumDistance * 0.22d), 0d, 1d);
        var massAgreement = massSamples == 0
            ? 0d
            : Math.Clamp(1d - massDifferenceSum / massSamples, 0d, 1d);
        // InkMassSimilarity is the ratio of total masses, so it measures overall stroke weight
        // regardless of where the ink lies.
        var inkMassRatio = sourceMassSum <= 0d || renderedMassSum <= 0d
            ? 0d
            : Math.Min(sourceMassSum, renderedMassSum) / Math.Max(sourceMassSum, renderedMassSum);
        // The weights (0.34 overlap, 0.23 per-pixel mass agreement, 0.24 mass ratio, 0.10
        // presence, 0.09 centroid alignment) sum to 1.
        return new InkMaskComparison(
            Math.Clamp(
                iou * 0.34d + massAgreement * 0.23d + inkMassRatio * 0.24d + presence * 0.10d + alignment * 0.09d,
                0d,
                1d),
            inkMassRatio,
            alignmentOffsetXPixels,
            alignmentOffsetYPixels);
    }

    /// <summary>
    /// Builds a rejected proposal with zero similarity, offsets and final confidence, the word's
    /// unpadded bounds, and its background uniformity in the background-confidence slot. A null
    /// font becomes a placeholder with an empty family, weight 400, normal style and zero metrics.
    /// </summary>
    private static CapturedTextReconstructionProposal CreateRejected(
        CapturedTextTypographyCandidate typography,
        CapturedTextWordEvidence word,
        CapturedTextFontMatch? font,
        string reasonCode)
    {
        return new CapturedTextReconstructionProposal(
            typography,
            word,
            font ?? new CapturedTextFontMatch(
                string.Empty,
                400,
                CapturedTextFontStyle.Normal,
                0f,
                0d,
                0d,
                0d,
                0d,
                0d,
                0d),
            word.RefinedBounds,
            0d,
            word.BackgroundUniformity,
            0,
            0,
            0d,
            CapturedTextReconstructionReadiness.Rejected,
            reasonCode);
    }

    /// <summary>
    /// Clamps to 100..900 and casts to the DirectWrite weight, so intermediate values such as 450
    /// pass through unchanged.
    /// </summary>
    private static FontWeight ToFontWeight(int numericWeight)
    {
        return (FontWeight)Math.Clamp(numericWeight, 100, 900);
    }

    /// <summary>
    /// Any style other than Oblique or Italic renders as Normal.
    /// </summary>
    private static Vortice.DirectWrite.FontStyle ToFontStyle(CapturedTextFontStyle style)
    {
        return style switch
        {
            CapturedTextFontStyle.Oblique => Vortice.DirectWrite.FontStyle.Oblique,
            CapturedTextFontStyle.Italic => Vortice.DirectWrite.FontStyle.Italic,
            _ => Vortice.DirectWrite.FontStyle.Normal
        };
    }

    /// <summary>
    /// Grows the rectangle by margin on each side and clamps it to the frame. Example: (0,5,30,15)
    /// with margin 2 in a 100 by 100 frame gives (0,3,32,17).
    /// </summary>
    private static ImagePixelRect InflateAndClamp(
        ImagePixelRect bounds,
        int margin,
        int frameWidth,
        int frameHeight)
    {
        return new ImagePixelRect(
            Math.Max(0, bounds.Left - margin),
            Math.Max(0, bounds.Top - margin),
            Math.Min(frameWidth, bounds.Right + margin),
            Math.Min(frameHeight, bounds.Bottom + margin));
    }

    /// <summary>
    /// Unpacks a BGRA value, with blue in the low byte and alpha in the high byte, into normalized
    /// RGBA floats, alpha included.
    /// </summary>
    private static Color4 ToColor4(uint bgra)
    {
        var blue = (byte)(bgra & 0xFF);
        var green = (byte)((bgra >> 8) & 0xFF);
        var red = (byte)((bgra >> 16) & 0xFF);
        var alpha = (byte)((bgra >> 24) & 0xFF);
        return new Color4(red / 255f, green / 255f, blue / 255f, alpha / 255f);
    }

    /// <summary>
    /// Maps the min/max ratio of two positive values linearly from [0.55, 1] onto [0, 1]. Example:
    /// a ratio of 0.9 gives about 0.778, and 0.55 or less gives 0. Non-positive input gives 0.
    /// </summary>
    private static double RatioSimilarity(double first, double second)
    {
        if (first <= 0d || second <= 0d)
        {
            return 0d;
        }

        return Math.Clamp(
            (Math.Min(first, second) / Math.Max(first, second) - MinimumScaleProjectedExtentSimilarity)
            / 0.45d,
            0d,
            1d);
    }

    /// <summary>
    /// Takes red, green and blue from the low three bytes and ignores alpha.
    /// </summary>
    private static int PackedLuma(uint bgra)
    {
        var blue = (byte)(bgra & 0xFF);
        var green = (byte)((bgra >> 8) & 0xFF);
        var red = (byte)((bgra >> 16) & 0xFF);
        return ComputeLuma(red, green, blue);
    }

    /// <summary>
    /// Reads blue, green and red at offset, offset + 1 and offset + 2 of a BGRA buffer.
    /// </summary>
    private static int PixelLuma(ReadOnlySpan<byte> pixels, int offset)
        => ComputeLuma(pixels[offset + 2], pixels[offset + 1], pixels[offset]);

    private static int PixelLuma(byte[] pixels, int offset)
        => ComputeLuma(pixels[offset + 2], pixels[offset + 1], pixels[offset]);

    /// <summary>
    /// Uses BT.709 luma weights, rounded half away from zero. Example: white gives 255, and pure
    /// green at 255 gives 182.
    /// </summary>
    private static int ComputeLuma(byte red, byte green, byte blue)
    {
        var luma = 0.2126d * red + 0.7152d * green + 0.0722d * blue;
        return Math.Clamp((int)Math.Round(luma, MidpointRounding.AwayFromZero), 0, 255);
    }

    /// <summary>
    /// Returns 0 when there are no values or any value is at or below 0, since the logarithm is
    /// undefined there. Otherwise it returns the exponential of the mean log, clamped to [0,1].
    /// Example: 0.81 and 1.0 give 0.9.
    /// </summary>
    private static double GeometricMean(params double[] values)
    {
        if (values.Length == 0 || values.Any(value => value <= 0d))
        {
            return 0d;
        }

        return Math.Clamp(Math.Exp(values.Sum(Math.Log) / values.Length), 0d, 1d);
    }

    /// <summary>
    /// A blank or missing recognizer language falls back to en-US for text layout.
    /// </summary>
    private static string NormalizeLocale(string? locale)
    {
        return string.IsNullOrWhiteSpace(locale) ? "en-US" : locale;
    }

    /// <summary>
    /// Per-word result at capture DPI. None is all zeros, which fails every similarity gate.
    /// </summary>
    private readonly record struct RerenderEvidence(
        double Similarity,
        double BackgroundRestorationConfidence,
        double InkMassSimilarity,
        int AlignmentOffsetXPixels,
        int AlignmentOffsetYPixels)
    {
        public static RerenderEvidence None { get; } = new(0d, 0d, 0d, 0, 0);
    }

    /// <summary>
    /// Per-word result of the 2× render. None zeroes all three measures.
    /// </summary>
    private readonly record struct ScaleProjectionEvidence(
        double Similarity,
        double InkMassSimilarity,
        double ExtentSimilarity)
    {
        public static ScaleProjectionEvidence None { get; } = new(0d, 0d, 0d);
    }

    /// <summary>
    /// Result for one alignment offset. None has similarity 0 and offset (0,0), and it is the
    /// starting point of the offset search.
    /// </summary>
    private readonly record struct InkMaskComparison(
        double Similarity,
        double InkMassSimilarity,
        int AlignmentOffsetXPixels,
        int AlignmentOffsetYPixels)
    {
        public static InkMaskComparison None { get; } = new(0d, 0d, 0, 0);
    }

    /// <summary>
    /// Per-word evidence for one font variant. BackgroundRestorationConfidence holds the lower of
    /// the word's uniformity and the measured restoration.
    /// </summary>
    private readonly record struct EvaluatedWordFont(
        RerenderEvidence RerenderEvidence,
        ScaleProjectionEvidence ScaleProjectedEvidence,
        double BackgroundRestorationConfidence);

    /// <summary>
    /// Line-level result for one font variant, with the per-word evidence that EvaluateCandidate
    /// later gates on. Entries are sorted by SelectionScore, then by ShapeSimilarity.
    /// </summary>
    private sealed record EvaluatedLineFontCandidate(
        CapturedTextFontMatch Font,
        IReadOnlyDictionary<CapturedTextWordEvidence, EvaluatedWordFont> WordEvidence,
        double SelectionScore,
        double ShapeSimilarity);
}
