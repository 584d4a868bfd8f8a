/*
 * Matches each recognized text candidate from a capture against installed system fonts through
 * DirectWrite. Match creates one shared factory and the system font collection, then filters a
 * fixed list of common families down to those installed. For each candidate, MatchCandidate tries
 * every distinct weight and style of those families: it sizes the font from the measured glyph
 * height, lays out each word with MeasureWordWidths, and scores the widths, implied letter spacing
 * and ink coverage. Only the best five families are kept. Cancellation is rethrown, and any other
 * exception becomes a failed result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GaldaVio.Core;
using Vortice.DirectWrite;
using FontStyle = Vortice.DirectWrite.FontStyle;

namespace GaldaVio.Windows;

internal sealed class WindowsCapturedTextTypographyMatcher : ICapturedTextTypographyMatcher
{
    /// <summary>
    /// Names missing from the system collection are dropped by GetInstalledCommonFamilies, so
    /// listing a family here has no effect unless it is installed.
    /// </summary>
    private static readonly string[] CommonFontFamilies =
    {
        "Segoe UI", "Segoe UI Variable", "Segoe UI Variable Text", "Segoe UI Variable Small",
        "Segoe UI Variable Display", "Arial", "Arial Nova", "Roboto", "Roboto Mono", "Inter",
        "Calibri", "Aptos", "Aptos Display", "Tahoma", "Verdana", "Trebuchet MS", "Bahnschrift",
        "Noto Sans", "Open Sans", "Source Sans 3", "Source Sans Pro", "Lato", "Montserrat",
        "Fira Sans", "Ubuntu", "Microsoft Sans Serif", "Consolas", "Cascadia Mono",
        "Cascadia Code", "JetBrains Mono", "Fira Code", "Courier New", "Times New Roman", "Georgia",
    };

    /// <summary>
    /// Each weight is only a request; GetFirstMatchingFont returns the nearest face the family has,
    /// and MatchCandidate removes the repeats.
    /// </summary>
    private static readonly int[] CandidateWeights = { 100, 200, 300, 400, 500, 600, 700, 800, 900 };
    private static readonly FontStyle[] CandidateStyles = { FontStyle.Normal, FontStyle.Oblique, FontStyle.Italic };

    public CapturedTextTypographyAnalysisResult Match(OriginalCapture original, CapturedTextCandidateAnalysisResult candidates, string recognizerLanguage,
        System.Threading.CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(candidates);
        cancellation.ThrowIfCancellationRequested();
        // Candidate failure is passed through as Unavailable, reusing its reason code when there
        // is one.
        if (candidates.Status != CapturedTextCandidateStatus.Succeeded || candidates.Analysis is null)
            return CapturedTextTypographyAnalysisResult.Unavailable(candidates.ReasonCode ?? "captured-text-candidates-unavailable");

        try
        {
            using var factory = DWrite.DWriteCreateFactory<IDWriteFactory>(FactoryType.Shared);
            using var collection = factory.GetSystemFontCollection(false);
            var installedFamilies = GetInstalledCommonFamilies(collection);
            if (installedFamilies.Count == 0)
                return CapturedTextTypographyAnalysisResult.Unavailable("directwrite-common-fonts-unavailable");

            var matched = new List<CapturedTextTypographyCandidate>(candidates.Analysis.Candidates.Count);
            foreach (var candidate in candidates.Analysis.Candidates)
            {
                cancellation.ThrowIfCancellationRequested();
                var matches = MatchCandidate(factory, collection, installedFamilies, original, candidate, recognizerLanguage);
                // Rejected or empty candidates still get an entry, with an empty match array, so
                // the output keeps one entry per input candidate.
                matched.Add(new CapturedTextTypographyCandidate(candidate, matches));
            }
            return CapturedTextTypographyAnalysisResult.Succeeded(new CapturedTextTypographyAnalysis(matched));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return CapturedTextTypographyAnalysisResult.Failed("directwrite-typography-match-failure");
        }
    }

    private static List<string> GetInstalledCommonFamilies(IDWriteFontCollection collection)
    {
        var result = new List<string>(CommonFontFamilies.Length);
        foreach (var family in CommonFontFamilies)
            if (collection.FindFamilyName(family, out _)) result.Add(family);
        return result;
    }

    private static CapturedTextFontMatch[] MatchCandidate(IDWriteFactory factory, IDWriteFontCollection collection, IReadOnlyList<string> installedFamilies,
        OriginalCapture original, CapturedTextCandidate candidate, string recognizerLanguage)
    {
        // Rejected or blank candidates skip all font work.
        if (candidate.Confidence.Readiness == CapturedTextCandidateReadiness.Rejected || string.IsNullOrWhiteSpace(candidate.Source.Text))
            return Array.Empty<CapturedTextFontMatch>();
        // At 96 DPI one pixel equals one DIP; at 144 DPI this is 1.5. The clamp keeps bad DPI
        // values within 0.5 to 8.
        var pixelsPerDip = Math.Clamp(original.Frame.Source.DpiX / 96.0, 0.5, 8.0);
        var observedCoverage = candidate.Words.Average(word => word.InkCoverage);
        var matches = new List<CapturedTextFontMatch>(installedFamilies.Count * CandidateWeights.Length * CandidateStyles.Length);

        foreach (var familyName in installedFamilies)
        {
            // The list holds names, so the index is looked up again in the collection.
            if (!collection.FindFamilyName(familyName, out var familyIndex)) continue;
            using var family = collection.GetFontFamily(familyIndex);
            var seenVariants = new HashSet<(int Weight, FontStyle Style)>();
            foreach (var weight in CandidateWeights)
            foreach (var style in CandidateStyles)
            {
                using var font = family.GetFirstMatchingFont((FontWeight)weight, FontStretch.Normal, style);
                var resolvedWeight = (int)font.Weight;
                var resolvedStyle = font.Style;
                // Many requests resolve to the same face. For a family with only 400 and 700
                // upright faces, at most those two upright variants are scored.
                if (!seenVariants.Add((resolvedWeight, resolvedStyle))) continue;
                using var fontFace = font.CreateFontFace();
                var fontMetrics = fontFace.Metrics;
                var referenceHeight = ChooseReferenceDesignHeight(fontMetrics, candidate.Source.Text);
                if (referenceHeight <= 0 || fontMetrics.DesignUnitsPerEm <= 0) continue;
                // Glyph height in pixels times units per em, divided by the reference height in
                // design units, gives the em size in pixels. Dividing by pixelsPerDip turns it
                // into DIPs. For example, 14 px × 2048 / 1434 is about 20 px, which at 1.5 is
                // about 13.3 DIPs. The result is clamped to 5–96.
                var fontSizeDips = (float)Math.Clamp((double)(candidate.GlyphHeight * fontMetrics.DesignUnitsPerEm) / referenceHeight / pixelsPerDip, 5.0, 96.0);
                var widths = MeasureWordWidths(factory, collection, candidate, familyName, (FontWeight)resolvedWeight, resolvedStyle, fontSizeDips,
                    pixelsPerDip, recognizerLanguage);
                if (widths is null) continue;
                var (measured, tracking, similarity) = widths.Value;
                // Zero tracking scores 1, ±0.8 px scores 0.5, and ±1.6 px or more scores 0.
                var trackingPlausibility = Math.Clamp(1d - Math.Abs(tracking) / 1.6d, 0d, 1d);
                var weightPlausibility = WeightPlausibility(resolvedWeight, observedCoverage);
                // The three factor weights sum to 1, so width similarity dominates the confidence.
                var confidence = Math.Clamp(similarity * 0.68 + trackingPlausibility * 0.22 + weightPlausibility * 0.10, 0d, 1d);
                matches.Add(new CapturedTextFontMatch(familyName, resolvedWeight, ToCapturedFontStyle(resolvedStyle), fontSizeDips, measured, tracking,
                    similarity, trackingPlausibility, weightPlausibility, confidence));
            }
        }

        // Variants are grouped by family, case-insensitively, and each group is sorted best first.
        // The five families with the strongest top variant are kept, with all their variants.
        // These are then flattened and re-sorted globally by confidence, with smaller tracking
        // breaking ties.
        return matches.GroupBy(match => match.FontFamily, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(match => match.Confidence).ThenBy(match => Math.Abs(match.EstimatedTrackingPixels)).ToArray())
            .OrderByDescending(group => group[0].Confidence)
            .ThenBy(group => Math.Abs(group[0].EstimatedTrackingPixels))
            .Take(5)
            .SelectMany(group => group)
            .OrderByDescending(match => match.Confidence)
            .ThenBy(match => Math.Abs(match.EstimatedTrackingPixels))
            .ToArray();
    }

    private readonly record struct WordWidthEvidence(double MeasuredWidthPixels, double EstimatedTrackingPixels, double Similarity);

    private static WordWidthEvidence? MeasureWordWidths(IDWriteFactory factory, IDWriteFontCollection collection, CapturedTextCandidate candidate,
        string familyName, FontWeight weight, FontStyle style, float fontSizeDips, double pixelsPerDip, string recognizerLanguage)
    {
        // The format uses the resolved weight and style, so layout measures the same face that was
        // scored.
        using var format = factory.CreateTextFormat(familyName, collection, weight, style, FontStretch.Normal, fontSizeDips, NormalizeLocale(recognizerLanguage));
        var weightedSimilarity = 0d;
        var characterTotal = 0;
        var worstWordSimilarity = 1d;
        var observedWidth = 0d;
        var measuredWidth = 0d;
        var transitions = 0;
        foreach (var word in candidate.Words)
        {
            var characterCount = word.Source.Text.Count(character => !char.IsWhiteSpace(character));
            if (characterCount == 0) continue;
            // The layout box is very large, so each word is measured at its natural single-line
            // width.
            using var layout = factory.CreateTextLayout(word.Source.Text, format, 16384f, 4096f);
            var wordWidth = Math.Max(0d, layout.Metrics.WidthIncludingTrailingWhitespace * pixelsPerDip);
            // A single word with zero width discards the whole variant.
            if (wordWidth <= 0) return null;
            // Observed width is floored at 1 so the ratio is never taken against zero.
            var observedWordWidth = Math.Max(1d, word.RefinedBounds.Width);
            var wordSimilarity = RatioSimilarity(observedWordWidth, wordWidth);
            // Similarity is weighted by non-whitespace character count, so longer words count
            // more.
            weightedSimilarity += wordSimilarity * characterCount;
            characterTotal += characterCount;
            worstWordSimilarity = Math.Min(worstWordSimilarity, wordSimilarity);
            observedWidth += observedWordWidth;
            measuredWidth += wordWidth;
            // Transitions count the gaps between characters. Tracking spreads the extra observed
            // width over these gaps: 110 px observed against 100 px measured over 20 gaps gives
            // 0.5 px per gap.
            transitions += Math.Max(0, characterCount - 1);
        }

        if (characterTotal == 0 || measuredWidth <= 0) return null;
        // The worst word carries a quarter of the score, so one badly fitting word lowers an
        // otherwise good average.
        var similarity = Math.Clamp(weightedSimilarity / characterTotal * 0.75 + worstWordSimilarity * 0.25, 0d, 1d);
        var estimatedTracking = transitions == 0 ? 0d : (observedWidth - measuredWidth) / transitions;
        return new WordWidthEvidence(measuredWidth, estimatedTracking, similarity);
    }

    private static int ChooseReferenceDesignHeight(FontMetrics metrics, string text)
    {
        // One capital or digit anywhere in the text picks cap height. Otherwise x-height is used,
        // then ascent, with a minimum of 1.
        var containsCapitalOrFigure = text.Any(character => char.IsUpper(character) || char.IsDigit(character));
        if (containsCapitalOrFigure && metrics.CapHeight > 0) return metrics.CapHeight;
        if (metrics.XHeight > 0) return metrics.XHeight;
        return Math.Max(1, (int)metrics.Ascent);
    }

    private static double WeightPlausibility(int numericWeight, double inkCoverage)
    {
        // Expected ink coverage rises with weight; for example, 400 expects 0.21 and 700 expects
        // 0.31.
        var expectedCoverage = numericWeight switch
        {
            <= 200 => 0.16,
            <= 300 => 0.19,
            < 500 => 0.21,
            < 600 => 0.24,
            < 700 => 0.27,
            < 800 => 0.31,
            < 900 => 0.35,
            _ => 0.39,
        };
        // The score falls off linearly: an exact match gives 1, an error of 0.11 gives 0.5, and an
        // error of 0.22 or more gives 0.
        return Math.Clamp(1d - Math.Abs(inkCoverage - expectedCoverage) / 0.22d, 0d, 1d);
    }

    /// <summary>
    /// Normal and any other value map to Normal.
    /// </summary>
    private static CapturedTextFontStyle ToCapturedFontStyle(FontStyle style) => style switch
    {
        FontStyle.Italic => CapturedTextFontStyle.Italic,
        FontStyle.Oblique => CapturedTextFontStyle.Oblique,
        _ => CapturedTextFontStyle.Normal,
    };

    private static double RatioSimilarity(double first, double second)
    {
        if (first <= 0 || second <= 0) return 0d;
        var ratio = Math.Min(first, second) / Math.Max(first, second);
        // A ratio of 0.55 or below scores 0 and a ratio of 1 scores 1. For 90 against 100, the
        // ratio is 0.9 and the score is about 0.78.
        return Math.Clamp((ratio - 0.55d) / 0.45d, 0d, 1d);
    }

    private static string NormalizeLocale(string? locale)
    {
        // A blank recognizer language falls back to en-US for the text format locale.
        return string.IsNullOrWhiteSpace(locale) ? "en-US" : locale;
    }
}
