namespace GaldaVio.Core;

/// <summary>
/// The original capture with what text analysis found in it and the render nodes accepted for the
/// enhanced variant. An original-only graph has every analysis NotRun and no nodes, so it renders
/// exactly the captured pixels.
/// </summary>
internal sealed record EnhancedRenderGraph(
    OriginalCapture Original,
    CapturedTextAnalysisResult TextAnalysis,
    CapturedTextCandidateAnalysisResult TextCandidates,
    CapturedTextTypographyAnalysisResult TextTypography,
    CapturedTextReconstructionAnalysisResult TextReconstruction,
    IReadOnlyList<EnhancedRenderNode> AcceptedNodes)
{
    public bool HasAcceptedNodes => AcceptedNodes.Count > 0;

    public static EnhancedRenderGraph CreateOriginalOnly(AcquiredFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return CreateOriginalOnly(new OriginalCapture(frame));
    }

    public static EnhancedRenderGraph CreateOriginalOnly(OriginalCapture original)
    {
        ArgumentNullException.ThrowIfNull(original);
        return new EnhancedRenderGraph(
            original,
            CapturedTextAnalysisResult.NotRun,
            CapturedTextCandidateAnalysisResult.NotRun,
            CapturedTextTypographyAnalysisResult.NotRun,
            CapturedTextReconstructionAnalysisResult.NotRun,
            Array.Empty<EnhancedRenderNode>());
    }

    /// <summary>
    /// Keeps the original and the accepted nodes; only the text analysis is replaced.
    /// </summary>
    public EnhancedRenderGraph WithTextAnalysis(CapturedTextAnalysisResult textAnalysis)
    {
        ArgumentNullException.ThrowIfNull(textAnalysis);
        return this with { TextAnalysis = textAnalysis };
    }
}
