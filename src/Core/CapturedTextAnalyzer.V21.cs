namespace GaldaVio.Core;

/// <summary>
/// The outcome of one display-only OCR attempt. Keeping this distinct from
/// <see cref="CapturedTextAnalysis"/> preserves the product boundary: an
/// unavailable or failed analysis leaves the capture visually usable.
/// </summary>
internal sealed record CapturedTextAnalysisResult(
    CapturedTextAnalysisStatus Status,
    CapturedTextAnalysis? Analysis,
    string? ReasonCode)
{
    /// <summary>
    /// One shared instance stands for "not run"; being a record, it compares equal to any other
    /// result with the same three values.
    /// </summary>
    public static CapturedTextAnalysisResult NotRun { get; } = new(
        CapturedTextAnalysisStatus.NotRun, null, null);

    /// <summary>
    /// Only a success carries an analysis, and it must be non-null; a null argument throws.
    /// </summary>
    public static CapturedTextAnalysisResult Succeeded(CapturedTextAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        return new(CapturedTextAnalysisStatus.Succeeded, analysis, null);
    }

    /// <summary>
    /// Unavailable and Failed both carry a reason code and never an analysis.
    /// </summary>
    public static CapturedTextAnalysisResult Unavailable(string reasonCode)
        => new(CapturedTextAnalysisStatus.Unavailable, null, reasonCode);

    public static CapturedTextAnalysisResult Failed(string reasonCode)
        => new(CapturedTextAnalysisStatus.Failed, null, reasonCode);
}
