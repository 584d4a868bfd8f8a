/*
 * Immutable records hold per-word evidence, a per-line text candidate with its confidence scores
 * and readiness label, and an analysis of a candidate list. The analysis counts candidates by
 * readiness and gives averages and quartiles of their scores, returning 0 when the list is empty.
 */
namespace GaldaVio.Core;

internal sealed record CapturedTextWordEvidence(
    CapturedTextWord Source,
    ImagePixelRect RefinedBounds,
    int BaselineY,
    int GlyphHeight,
    double RecognitionConfidence,
    double PixelEvidenceConfidence,
    double GeometryConfidence,
    double BackgroundUniformity,
    double InkCoverage,
    uint EstimatedForegroundBgra,
    uint EstimatedBackgroundBgra);

internal sealed record CapturedTextCandidateConfidence(
    double Recognition,
    double PixelEvidence,
    double Geometry,
    double? RerenderSimilarity,
    double Overall,
    CapturedTextCandidateReadiness Readiness);

internal sealed record CapturedTextCandidate(
    CapturedTextLine Source,
    ImagePixelRect RefinedBounds,
    int BaselineY,
    int GlyphHeight,
    IReadOnlyList<CapturedTextWordEvidence> Words,
    CapturedTextCandidateConfidence Confidence);

/// <summary>
/// Every statistic is recomputed from Candidates each time its property is read; nothing is cached.
/// </summary>
internal sealed record CapturedTextCandidateAnalysis(IReadOnlyList<CapturedTextCandidate> Candidates)
{
    public int StrongCandidateCount => Candidates.Count(candidate => candidate.Confidence.Readiness == CapturedTextCandidateReadiness.StrongCandidate);

    public int WeakCandidateCount => Candidates.Count(candidate => candidate.Confidence.Readiness == CapturedTextCandidateReadiness.WeakCandidate);

    public int RejectedCount => Candidates.Count(candidate => candidate.Confidence.Readiness == CapturedTextCandidateReadiness.Rejected);

    /// <summary>
    /// The empty check is needed because LINQ Average throws on an empty sequence.
    /// </summary>
    public double AverageOverallConfidence => Candidates.Count == 0 ? 0 : Candidates.Average(candidate => candidate.Confidence.Overall);

    public double AverageRecognitionConfidence => Candidates.Count == 0 ? 0 : Candidates.Average(candidate => candidate.Confidence.Recognition);

    public double AveragePixelEvidenceConfidence => Candidates.Count == 0 ? 0 : Candidates.Average(candidate => candidate.Confidence.PixelEvidence);

    public double AverageGeometryConfidence => Candidates.Count == 0 ? 0 : Candidates.Average(candidate => candidate.Confidence.Geometry);

    public double MedianOverallConfidence => PercentileOverall(0.5);

    public double LowerQuartileOverallConfidence => PercentileOverall(0.25);

    public double UpperQuartileOverallConfidence => PercentileOverall(0.75);

    /// <summary>
    /// Returns a stored value rather than interpolating: the rank (count - 1) * percentile is
    /// rounded half away from zero, so with four sorted values the median takes rank 1.5, rounded
    /// to 2, which is the third smallest.
    /// </summary>
    private double PercentileOverall(double percentile)
    {
        if (Candidates.Count == 0)
        {
            return 0;
        }

        var values = Candidates.Select(candidate => candidate.Confidence.Overall).Order().ToArray();
        // The clamp keeps the index inside the array if percentile falls outside 0 to 1.
        var index = Math.Clamp((int)Math.Round((values.Length - 1) * percentile, MidpointRounding.AwayFromZero), 0, values.Length - 1);
        return values[index];
    }
}
