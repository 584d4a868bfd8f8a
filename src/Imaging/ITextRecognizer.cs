using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>An OCR backend that reads text from a plain BGRA frame as well as from a capture.</summary>
internal interface ITextRecognizer
{
    Task<CapturedTextAnalysisResult> AnalyzeAsync(BgraFrame frame, string? languageTag, CancellationToken cancellation);
}
