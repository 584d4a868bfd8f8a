namespace GaldaVio.Core;

/// <summary>
/// Outcome of one OCR request. Width and Height are null when no input frame was acquired;
/// PreviewPending means the text waits for review before it replaces the clipboard.
/// </summary>
internal sealed record OcrWorkflowResult(
    OcrWorkflowStatus Status,
    string Message,
    OcrTextMode Mode,
    string InputKind,
    string? Text,
    string? Provider,
    string? Language,
    int LineCount,
    int WordCount,
    int? Width,
    int? Height,
    bool ClipboardPublished,
    bool PreviewPending,
    string? DetailCode,
    IReadOnlyList<RecognizedCode>? Codes = null,
    IReadOnlyList<DetectedLink>? Links = null)
{
    public IReadOnlyList<RecognizedCode> RecognizedCodes => Codes ?? [];

    public IReadOnlyList<DetectedLink> DetectedLinks => Links ?? [];

    /// <summary>
    /// True only for a success that carries non-blank text.
    /// </summary>
    public bool IsSuccessfulText => Status == OcrWorkflowStatus.Succeeded && !string.IsNullOrWhiteSpace(Text);
}
