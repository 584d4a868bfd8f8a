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

    /// <summary>
    /// Takes the results of the stages after text analysis (candidates, typography,
    /// reconstruction). The accepted nodes become the UI primitives found beside the text plus one
    /// text node per word whose reconstruction was proposed; rejected words keep their pixels.
    /// </summary>
    public EnhancedRenderGraph WithTextStages(
        CapturedTextCandidateAnalysisResult candidates,
        CapturedTextTypographyAnalysisResult typography,
        CapturedTextReconstructionAnalysisResult reconstruction,
        IReadOnlyList<CapturedUiPrimitiveRenderNode> uiPrimitives)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(typography);
        ArgumentNullException.ThrowIfNull(reconstruction);
        ArgumentNullException.ThrowIfNull(uiPrimitives);
        var locale = TextAnalysis.Analysis?.RecognizerLanguage ?? string.Empty;
        var textNodes = (reconstruction.Analysis?.Proposals ?? [])
            .Where(proposal => proposal.Readiness == CapturedTextReconstructionReadiness.Proposed)
            .Select(proposal => new CapturedTextRenderNode(
                proposal.RestorationBounds,
                proposal.Word.RefinedBounds,
                proposal.Word.Source.Text,
                proposal.Word.BaselineY,
                proposal.AlignmentOffsetXPixels,
                proposal.AlignmentOffsetYPixels,
                proposal.Font.FontFamily,
                proposal.Font.FontWeight,
                proposal.Font.FontStyle,
                proposal.Font.FontSizeDips,
                proposal.Font.EstimatedTrackingPixels,
                locale,
                proposal.Word.EstimatedForegroundBgra,
                proposal.Word.EstimatedBackgroundBgra,
                proposal.FinalConfidence));
        return this with
        {
            TextCandidates = candidates,
            TextTypography = typography,
            TextReconstruction = reconstruction,
            AcceptedNodes = [.. uiPrimitives, .. textNodes]
        };
    }
}
