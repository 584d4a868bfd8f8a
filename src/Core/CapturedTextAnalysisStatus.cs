namespace GaldaVio.Core;

/// <summary>
/// Outcome of one OCR attempt over a capture. A success is also read as Available, Recognized,
/// Ready or Static; those names share its value.
/// </summary>
internal enum CapturedTextAnalysisStatus
{
    NotRun,
    Succeeded,
    Available = Succeeded,
    Recognized = Succeeded,
    Ready = Succeeded,
    Static = Succeeded,
    Unavailable,
    Failed
}
