/*
 * Holds the outcome of a captured-text candidate analysis in one of four shapes, made through
 * static members: only Succeeded carries an analysis, Unavailable and Failed carry a reason code,
 * and NotRun carries neither.
 */
namespace GaldaVio.Core;

internal sealed record CapturedTextCandidateAnalysisResult(
    CapturedTextCandidateStatus Status,
    CapturedTextCandidateAnalysis? Analysis,
    string? ReasonCode)
{
    /// <summary>
    /// One shared instance serves every not-run result.
    /// </summary>
    public static CapturedTextCandidateAnalysisResult NotRun { get; } =
        new(CapturedTextCandidateStatus.NotRun, Analysis: null, ReasonCode: null);

    public static CapturedTextCandidateAnalysisResult Succeeded(CapturedTextCandidateAnalysis analysis)
    {
        // Rejecting null keeps Succeeded paired with a real analysis.
        ArgumentNullException.ThrowIfNull(analysis);
        return new CapturedTextCandidateAnalysisResult(
            CapturedTextCandidateStatus.Succeeded,
            analysis,
            ReasonCode: null);
    }

    public static CapturedTextCandidateAnalysisResult Unavailable(string reasonCode) =>
        new(CapturedTextCandidateStatus.Unavailable, Analysis: null, ReasonCode: reasonCode);

    public static CapturedTextCandidateAnalysisResult Failed(string reasonCode) =>
        new(CapturedTextCandidateStatus.Failed, Analysis: null, ReasonCode: reasonCode);
}
