namespace GaldaVio.Core;

/// <summary>
/// The evaluation of one recognised word: the font chosen for it, the area its background
/// restoration covers, the re-render evidence and the final verdict with its reason.
/// </summary>
internal sealed record CapturedTextReconstructionProposal(
    CapturedTextTypographyCandidate Typography,
    CapturedTextWordEvidence Word,
    CapturedTextFontMatch Font,
    ImagePixelRect RestorationBounds,
    double RerenderSimilarity,
    double BackgroundRestorationConfidence,
    int AlignmentOffsetXPixels,
    int AlignmentOffsetYPixels,
    double FinalConfidence,
    CapturedTextReconstructionReadiness Readiness,
    string ReasonCode);
