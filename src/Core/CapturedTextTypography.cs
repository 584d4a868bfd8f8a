/*
 * Scores how well fonts explain captured text and decides, per candidate, whether the top font is
 * a faithful match. Each candidate keeps its font matches best first. The best match must clear a
 * confidence floor and beat the nearest other font family by a margin. The analysis totals those
 * verdicts over all candidates, and the result record wraps it with the same status scheme as the
 * candidate analysis result.
 */
namespace GaldaVio.Core;

internal sealed record CapturedTextFontMatch(
    string FontFamily,
    int FontWeight,
    CapturedTextFontStyle FontStyle,
    float FontSizeDips,
    double MeasuredWidthPixels,
    double EstimatedTrackingPixels,
    double WidthSimilarity,
    double TrackingPlausibility,
    double WeightPlausibility,
    double Confidence);

internal sealed record CapturedTextTypographyCandidate(
    CapturedTextCandidate Source,
    IReadOnlyList<CapturedTextFontMatch> RankedMatches)
{
    private const double MinimumFaithfulMatchConfidence = 0.80;
    private const double MinimumFamilyConfidenceMargin = 0.02;

    /// <summary>
    /// Takes position 0 as best without sorting, so RankedMatches must already be ordered by rank.
    /// </summary>
    public CapturedTextFontMatch? BestMatch =>
        RankedMatches.Count == 0 ? null : RankedMatches[0];

    public CapturedTextFontMatch? BestCompetingFamily
    {
        get
        {
            var best = BestMatch;
            return best is null
                ? null
                : RankedMatches.FirstOrDefault(match => !string.Equals(
                    match.FontFamily,
                    best.FontFamily,
                    StringComparison.OrdinalIgnoreCase));
        }
    }

    public double FamilyConfidenceMargin
    {
        get
        {
            var best = BestMatch;
            if (best is null)
                return 0;

            var nextFamily = BestCompetingFamily;
            // A lone family gets margin 1 and passes. Example: Arial 0.85 against Verdana 0.84
            // gives 0.01, below 0.02, so not faithful even though 0.85 clears 0.80.
            return nextFamily is null ? 1 : best.Confidence - nextFamily.Confidence;
        }
    }

    public bool HasFaithfulMatch
    {
        get
        {
            var best = BestMatch;
            return best is not null &&
                   best.Confidence >= MinimumFaithfulMatchConfidence &&
                   FamilyConfidenceMargin >= MinimumFamilyConfidenceMargin;
        }
    }
}

internal sealed record CapturedTextTypographyAnalysis(
    IReadOnlyList<CapturedTextTypographyCandidate> Candidates)
{
    public int FaithfulMatchCount =>
        Candidates.Count(candidate => candidate.HasFaithfulMatch);

    /// <summary>
    /// Includes candidates with no matches at all.
    /// </summary>
    public int AmbiguousOrUnmatchedCount =>
        Candidates.Count - FaithfulMatchCount;

    public double AverageBestMatchConfidence
    {
        get
        {
            // Candidates without matches are left out rather than counted as zero; if none has a
            // match the average is 0.
            var confidences = Candidates
                .Select(candidate => candidate.BestMatch)
                .Where(match => match is not null)
                .Select(match => match!.Confidence)
                .ToArray();
            return confidences.Length == 0 ? 0 : confidences.Average();
        }
    }
}

internal sealed record CapturedTextTypographyAnalysisResult(
    CapturedTextTypographyStatus Status,
    CapturedTextTypographyAnalysis? Analysis,
    string? ReasonCode)
{
    public static CapturedTextTypographyAnalysisResult NotRun { get; } =
        new(CapturedTextTypographyStatus.NotRun, Analysis: null, ReasonCode: null);

    public static CapturedTextTypographyAnalysisResult Succeeded(
        CapturedTextTypographyAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        return new CapturedTextTypographyAnalysisResult(
            CapturedTextTypographyStatus.Succeeded,
            analysis,
            ReasonCode: null);
    }

    public static CapturedTextTypographyAnalysisResult Unavailable(string reasonCode) =>
        new(CapturedTextTypographyStatus.Unavailable, Analysis: null, ReasonCode: reasonCode);

    public static CapturedTextTypographyAnalysisResult Failed(string reasonCode) =>
        new(CapturedTextTypographyStatus.Failed, Analysis: null, ReasonCode: reasonCode);
}
