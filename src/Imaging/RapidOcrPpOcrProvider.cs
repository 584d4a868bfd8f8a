/*
 * Adapts the shared RapidOcrEngine to the OCR provider and text recognizer interfaces. Both
 * AnalyzeAsync overloads lead into the static Analyze. The capture overload wraps the capture's
 * frame pixels and size in a BgraFrame, and the frame overload runs Analyze on a thread-pool task.
 * Analyze answers Unavailable when no shared engine exists and turns ONNX runtime exceptions into
 * a Failed result, while other exceptions propagate to the caller.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>Recognises captured text locally with the bundled PP-OCR models.</summary>
internal sealed class RapidOcrPpOcrProvider : IUserOcrProvider, ITextRecognizer
{
    public RapidOcrPpOcrProvider(RapidOcrModelStore models)
    {
        ArgumentNullException.ThrowIfNull(models);
    }

    public string ProviderName => "rapidocr-pp-ocrv4";

    /// <summary>
    /// Availability rests only on RapidOcrEngine.ModelsPresent; the third value pairs a short
    /// status code with the user-facing message.
    /// </summary>
    public OcrProviderAvailability GetAvailability() => RapidOcrEngine.ModelsPresent
        ? new OcrProviderAvailability(true, "RapidOCR (PP-OCRv4) runs locally on this PC.", "rapidocr-available")
        : new OcrProviderAvailability(
            false,
            "The bundled RapidOCR models are missing from this install. Reinstall GaldaVio Pro to restore them.",
            "rapidocr-model-missing-or-modified");

    public IReadOnlyList<OcrLanguageOption> GetAvailableLanguages() => Array.Empty<OcrLanguageOption>();

    public Task<CapturedTextAnalysisResult> AnalyzeAsync(OriginalCapture original, string? languageTag, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(original);
        return AnalyzeAsync(new BgraFrame(original.Frame.BgraPixels, original.Frame.Width, original.Frame.Height), languageTag, cancellation);
    }

    public Task<CapturedTextAnalysisResult> AnalyzeAsync(BgraFrame frame, string? languageTag, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Checking here makes an already-cancelled token throw synchronously instead of returning
        // a cancelled task.
        cancellation.ThrowIfCancellationRequested();
        return Task.Run(() => Analyze(frame, cancellation), cancellation);
    }

    public static CapturedTextAnalysisResult Analyze(BgraFrame frame, CancellationToken cancellation)
    {
        var engine = RapidOcrEngine.Shared;
        if (engine is null)
        {
            return CapturedTextAnalysisResult.Unavailable(RapidOcrEngine.UnavailableReason);
        }

        // Only OnnxRuntimeException is caught, so cancellation raised inside Recognize still
        // surfaces as an exception.
        try
        {
            return CapturedTextAnalysisResult.Succeeded(engine.Recognize(frame, cancellation));
        }
        catch (Microsoft.ML.OnnxRuntime.OnnxRuntimeException)
        {
            return CapturedTextAnalysisResult.Failed("rapidocr-runtime-failure");
        }
    }
}
