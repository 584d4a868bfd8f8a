namespace GaldaVio.Core;

/// <summary>
/// Outcome of reconstruction evaluation. Analysis is set only by Succeeded; ReasonCode only by
/// Unavailable and Failed.
/// </summary>
internal sealed record CapturedTextReconstructionAnalysisResult(
    CapturedTextReconstructionStatus Status,
    CapturedTextReconstructionAnalysis? Analysis,
    string? ReasonCode)
{
    public static CapturedTextReconstructionAnalysisResult NotRun { get; } =
        new(CapturedTextReconstructionStatus.NotRun, Analysis: null, ReasonCode: null);

    public static CapturedTextReconstructionAnalysisResult Succeeded(CapturedTextReconstructionAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        return new CapturedTextReconstructionAnalysisResult(
            CapturedTextReconstructionStatus.Succeeded,
            analysis,
            ReasonCode: null);
    }

    public static CapturedTextReconstructionAnalysisResult Unavailable(string reasonCode) =>
        new(CapturedTextReconstructionStatus.Unavailable, Analysis: null, ReasonCode: reasonCode);

    public static CapturedTextReconstructionAnalysisResult Failed(string reasonCode) =>
        new(CapturedTextReconstructionStatus.Failed, Analysis: null, ReasonCode: reasonCode);
}
