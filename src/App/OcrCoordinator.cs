/*
 * Runs one OCR request at a time. It gets an image either from a file or from a screen region,
 * runs QR/barcode recognition and the selected text provider on that image, puts the recognized
 * lines into reading order, and formats them as text. The text is then either copied to the
 * clipboard or returned for preview. Every outcome of RunAsync, including refusals and exceptions
 * it catches, passes through Record, so the diagnostics journal sees each one. Decoded codes act
 * as a fallback result when text recognition fails or finds nothing.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Diagnostics;

namespace GaldaVio.App;

/// <summary>
/// Dispose releases only the gate semaphore; the area coordinator, providers and journal passed in
/// are left to their owner.
/// </summary>
internal sealed class OcrCoordinator : IDisposable
{
    private readonly AreaCaptureCoordinator _areaCoordinator;
    /// <summary>
    /// Keyed by backend. A backend with no entry gives an empty language list and an Unavailable
    /// result, not an exception.
    /// </summary>
    private readonly IReadOnlyDictionary<OcrProviderBackend, IUserOcrProvider> _providers;
    private readonly DiagnosticsJournal _diagnostics;
    /// <summary>
    /// A single-slot gate (initial 1, max 1). RunAsync tries it with a zero timeout, so a second
    /// concurrent request fails at once with "ocr-busy" instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Checked at the start of RunAsync, before the gate is touched, so a request during shutdown
    /// gets a Failed result.
    /// </summary>
    private bool _disposed;

    public OcrCoordinator(
        AreaCaptureCoordinator areaCoordinator,
        IReadOnlyDictionary<OcrProviderBackend, IUserOcrProvider> providers,
        DiagnosticsJournal diagnostics)
    {
        _areaCoordinator = areaCoordinator;
        _providers = providers;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Returns an empty collection when the backend is not registered.
    /// </summary>
    public IReadOnlyList<OcrLanguageOption> GetAvailableLanguages(OcrProviderBackend providerBackend)
    {
        return _providers.TryGetValue(providerBackend, out var provider)
            ? provider.GetAvailableLanguages()
            : [];
    }

    public async Task<OcrWorkflowResult> RunAsync(
        OcrTextMode mode,
        DesktopPhysicalRect? region,
        string? filePath,
        OcrProviderBackend providerBackend,
        string? languageTag,
        bool previewBeforeClipboard,
        CancellationToken cancellation)
    {
        // A non-blank filePath means file input. AcquireInputFrameAsync uses the same test, so
        // region is ignored whenever a path is given.
        var inputKind = string.IsNullOrWhiteSpace(filePath) ? "region" : "file";
        if (_disposed)
        {
            return Record(new(
                OcrWorkflowStatus.Failed,
                "GaldaVio Pro is shutting down.",
                mode,
                inputKind,
                null,
                null,
                null,
                0,
                0,
                null,
                null,
                false,
                false,
                "ocr-coordinator-disposed"));
        }

        // This wait sits outside the try, so the Release in finally runs only after the slot was
        // really taken. Releasing a slot never taken would push the count past its maximum of 1.
        if (!await _gate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return Record(new(
                OcrWorkflowStatus.Failed,
                "Another OCR request is already running.",
                mode,
                inputKind,
                null,
                null,
                null,
                0,
                0,
                null,
                null,
                false,
                false,
                "ocr-busy"));
        }

        try
        {
            // Inside the try, so the early return still releases the gate.
            if (!_providers.TryGetValue(providerBackend, out var provider))
            {
                return Record(new(
                    OcrWorkflowStatus.Unavailable,
                    "The selected OCR provider is not registered in this build.",
                    mode,
                    inputKind,
                    null,
                    providerBackend.ToString(),
                    null,
                    0,
                    0,
                    null,
                    null,
                    false,
                    false,
                    "ocr-provider-not-registered"));
            }

            // Availability is checked before any capture or file load, so an unavailable provider
            // returns without acquiring input. When the provider gives no detail code, the generic
            // "ocr-provider-unavailable" is used.
            var availability = provider.GetAvailability();
            if (!availability.IsAvailable)
            {
                return Record(new(
                    OcrWorkflowStatus.Unavailable,
                    availability.Message,
                    mode,
                    inputKind,
                    null,
                    provider.ProviderName,
                    null,
                    0,
                    0,
                    null,
                    null,
                    false,
                    false,
                    availability.DetailCode ?? "ocr-provider-unavailable"));
            }

            // A result counts as usable only when it is Succeeded and also carries a frame.
            var inputResult = await AcquireInputFrameAsync(region, filePath, cancellation).ConfigureAwait(false);
            if (inputResult.Status != OcrWorkflowStatus.Succeeded || inputResult.Frame is null)
            {
                return Record(new(
                    inputResult.Status,
                    inputResult.Message,
                    mode,
                    inputKind,
                    null,
                    null,
                    null,
                    0,
                    0,
                    null,
                    null,
                    false,
                    false,
                    inputResult.DetailCode));
            }

            var frame = inputResult.Frame;
            // Code recognition runs on the thread pool and is awaited before text analysis starts.
            // Its result is reused below as a fallback and as a source of links.
            var codeResult = await Task.Run(() => GaldaVio.Imaging.BarcodeRecognizer.Recognize(frame), cancellation).ConfigureAwait(false);

            // NormalizeLanguage returns null for blank or "auto" tags.
            var textResult = await provider.AnalyzeAsync(
                new OriginalCapture(frame),
                NormalizeLanguage(languageTag),
                cancellation).ConfigureAwait(false);

            // When text analysis fails but codes were decoded, the outcome is Succeeded with the
            // codes only, not a failure.
            if (textResult.Status != CapturedTextAnalysisStatus.Succeeded || textResult.Analysis is null)
            {
                if (codeResult.Codes.Count > 0)
                {
                    return Record(CreateCodeOnlyResult(mode, inputKind, frame, codeResult));
                }

                // Unavailable maps to Unavailable; any other non-success maps to Failed. The
                // provider's reason code becomes the detail code.
                var status = textResult.Status == CapturedTextAnalysisStatus.Unavailable
                    ? OcrWorkflowStatus.Unavailable
                    : OcrWorkflowStatus.Failed;
                var message = textResult.Status == CapturedTextAnalysisStatus.Unavailable
                    ? $"{provider.ProviderName} is not available for the requested language or image on this device."
                    : $"{provider.ProviderName} could not recognize this image.";
                return Record(new(
                    status,
                    message,
                    mode,
                    inputKind,
                    null,
                    provider.ProviderName,
                    null,
                    0,
                    0,
                    frame.Width,
                    frame.Height,
                    false,
                    false,
                    textResult.ReasonCode));
            }

            var analysis = textResult.Analysis;
            var orderedLines = OrderLines(analysis.Lines);
            var text = FormatText(orderedLines, mode);
            // Code links come before links detected in the text, so they win the case-insensitive
            // de-duplication and the 16-link cap in MergeLinks.
            var links = MergeLinks(codeResult.Links, GaldaVio.Imaging.BarcodeRecognizer.DetectLinks(text));
            // Text can be empty even after a successful analysis, for example when every line is
            // blank after whitespace collapsing. This follows the same code-only fallback, and the
            // clipboard is not touched.
            if (string.IsNullOrWhiteSpace(text))
            {
                if (codeResult.Codes.Count > 0)
                {
                    return Record(CreateCodeOnlyResult(mode, inputKind, frame, codeResult));
                }

                return Record(new(
                    OcrWorkflowStatus.Failed,
                    "No readable text was found. The clipboard was left unchanged.",
                    mode,
                    inputKind,
                    null,
                    analysis.Provider,
                    analysis.RecognizerLanguage,
                    orderedLines.Count,
                    analysis.WordCount,
                    frame.Width,
                    frame.Height,
                    false,
                    false,
                    "ocr-no-text"));
            }

            // In preview the text is returned but not published. The flag pair is (false, true)
            // here, as in the clipboard-failure case, and (true, false) only after a successful
            // publish.
            if (previewBeforeClipboard)
            {
                return Record(new(
                    OcrWorkflowStatus.Succeeded,
                    "OCR complete. Review the result before replacing the clipboard.",
                    mode,
                    inputKind,
                    text,
                    analysis.Provider,
                    analysis.RecognizerLanguage,
                    orderedLines.Count,
                    analysis.WordCount,
                    frame.Width,
                    frame.Height,
                    false,
                    true,
                    null,
                    codeResult.Codes,
                    links));
            }

            // The clipboard is written only when the text is non-blank and preview is off.
            var clipboard = await GaldaVio.Imaging.TextClipboardPublisher.PublishAsync(text, cancellation).ConfigureAwait(false);
            if (!clipboard.Published)
            {
                // A failed publish still returns the recognized text, codes and links, not just
                // the error.
                return Record(new(
                    OcrWorkflowStatus.Failed,
                    clipboard.Message,
                    mode,
                    inputKind,
                    text,
                    analysis.Provider,
                    analysis.RecognizerLanguage,
                    orderedLines.Count,
                    analysis.WordCount,
                    frame.Width,
                    frame.Height,
                    false,
                    true,
                    "ocr-clipboard-failed",
                    codeResult.Codes,
                    links));
            }

            return Record(new(
                OcrWorkflowStatus.Succeeded,
                "OCR text copied to the clipboard.",
                mode,
                inputKind,
                text,
                analysis.Provider,
                analysis.RecognizerLanguage,
                orderedLines.Count,
                analysis.WordCount,
                frame.Width,
                frame.Height,
                true,
                false,
                null,
                codeResult.Codes,
                links));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter counts a cancellation as Cancelled only when this request's token was
            // cancelled. An OperationCanceledException from any other source matches neither catch
            // and propagates after the gate is released.
            return Record(new(
                OcrWorkflowStatus.Cancelled,
                "OCR cancelled. The clipboard was left unchanged.",
                mode,
                inputKind,
                null,
                null,
                null,
                0,
                0,
                null,
                null,
                false,
                false,
                "ocr-cancelled"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            // Only these exception types become "ocr-input-failed", with the exception's message.
            // The provider name is looked up again because the local provider variable is out of
            // scope here. All other exceptions propagate.
            return Record(new(
                OcrWorkflowStatus.Failed,
                exception.Message,
                mode,
                inputKind,
                null,
                _providers.TryGetValue(providerBackend, out var failedProvider) ? failedProvider.ProviderName : providerBackend.ToString(),
                null,
                0,
                0,
                null,
                null,
                false,
                false,
                "ocr-input-failed"));
        }
        finally
        {
            // Runs on every path that entered the try, including early returns and propagating
            // exceptions.
            _gate.Release();
        }
    }

    /// <summary>
    /// A file path takes precedence over a region. Exceptions from loading the file are not caught
    /// here; RunAsync turns them into results. For a region, a Cancelled capture maps to Cancelled
    /// and every other non-success maps to Failed.
    /// </summary>
    private async Task<OcrInputFrameResult> AcquireInputFrameAsync(
        DesktopPhysicalRect? region,
        string? filePath,
        CancellationToken cancellation)
    {
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            // The token given to Task.Run only stops the work from starting. Once Load is running,
            // it finishes regardless of cancellation.
            var document = await Task.Run(() => GaldaVio.Imaging.ImportedImageLoader.Load(filePath), cancellation).ConfigureAwait(false);
            return OcrInputFrameResult.Succeeded(document.Original);
        }

        var captured = await _areaCoordinator.AcquireFrameAsync(region, cancellation, AreaPickerPurpose.Pixels).ConfigureAwait(false);
        if (captured.Kind == CaptureResultKind.Succeeded && captured.Frame is not null)
        {
            return OcrInputFrameResult.Succeeded(captured.Frame);
        }

        return OcrInputFrameResult.Failure(
            captured.Kind == CaptureResultKind.Cancelled ? OcrWorkflowStatus.Cancelled : OcrWorkflowStatus.Failed,
            captured.Message,
            captured.DetailCode);
    }

    /// <summary>
    /// For example, " en-US " becomes "en-US", while "", "   " and "AUTO" become null, which means
    /// automatic language selection.
    /// </summary>
    private static string? NormalizeLanguage(string? languageTag)
    {
        return string.IsNullOrWhiteSpace(languageTag) || languageTag.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? null
            : languageTag.Trim();
    }

    /// <summary>
    /// Groups lines into visual rows. Lines are visited top-to-bottom, then left-to-right. Each
    /// line joins the first row whose current vertical span overlaps it by at least half of the
    /// shorter height, with a minimum of 1. For example, a row spanning 10–30 (height 20) and a
    /// line spanning 22–40 (height 18) overlap by 8, which is less than 9, so the line starts a new
    /// row. A line spanning 18–36 overlaps by 12 and joins, and the row's span grows to 10–36.
    /// Lines with empty bounds are dropped, except when there is at most one line.
    /// </summary>
    internal static IReadOnlyList<CapturedTextLine> OrderLines(IReadOnlyList<CapturedTextLine> lines)
    {
        if (lines.Count <= 1)
        {
            return lines.ToArray();
        }

        var rows = new List<List<CapturedTextLine>>();
        foreach (var line in lines.Where(line => !line.Bounds.IsEmpty).OrderBy(line => line.Bounds.Top).ThenBy(line => line.Bounds.Left))
        {
            List<CapturedTextLine>? row = null;
            foreach (var candidate in rows)
            {
                // A row's span is recomputed from all its members on each check, so it widens as
                // lines join.
                var top = candidate.Min(item => item.Bounds.Top);
                var bottom = candidate.Max(item => item.Bounds.Bottom);
                var overlap = Math.Min(bottom, line.Bounds.Bottom) - Math.Max(top, line.Bounds.Top);
                var shortestHeight = Math.Min(bottom - top, line.Bounds.Height);
                if (overlap > 0 && overlap >= Math.Max(1, shortestHeight / 2))
                {
                    row = candidate;
                    break;
                }
            }

            if (row is null)
            {
                row = [];
                rows.Add(row);
            }

            row.Add(line);
        }

        // Rows are ordered by their topmost line, with ties broken by leftmost line. Lines within
        // each row are ordered left to right.
        return rows
            .OrderBy(row => row.Min(line => line.Bounds.Top))
            .ThenBy(row => row.Min(line => line.Bounds.Left))
            .SelectMany(row => row.OrderBy(line => line.Bounds.Left))
            .ToArray();
    }

    /// <summary>
    /// Each line's whitespace is collapsed and lines left empty are dropped. Normalized mode joins
    /// the lines with single spaces; every other mode joins them with the platform newline.
    /// </summary>
    internal static string FormatText(IReadOnlyList<CapturedTextLine> orderedLines, OcrTextMode mode)
    {
        var texts = orderedLines
            .Select(line => CollapseWhitespace(line.Text))
            .Where(text => text.Length > 0)
            .ToArray();
        return mode switch
        {
            OcrTextMode.Normalized => string.Join(' ', texts),
            _ => string.Join(Environment.NewLine, texts)
        };
    }

    private static string CollapseWhitespace(string text)
    {
        // A null separator array splits on any whitespace character, so "a \t b\n" becomes "a b"
        // and an all-whitespace line becomes "".
        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Journals the result and returns the same instance, so each return in RunAsync can wrap its
    /// result in one call.
    /// </summary>
    private OcrWorkflowResult Record(OcrWorkflowResult result)
    {
        _diagnostics.RecordOcrResult(result);
        return result;
    }

    /// <summary>
    /// URLs are compared case-insensitively and the first occurrence is kept. The 16-item cap
    /// applies after de-duplication.
    /// </summary>
    private static DetectedLink[] MergeLinks(IReadOnlyList<DetectedLink> first, IReadOnlyList<DetectedLink> second)
    {
        return first.Concat(second)
            .DistinctBy(link => link.Url, StringComparer.OrdinalIgnoreCase)
            .Take(16)
            .ToArray();
    }

    /// <summary>
    /// Builds a Succeeded result with no text, zero line and word counts, and the detail code
    /// "ocr-code-only". It carries only the links found from the codes, not links from text.
    /// </summary>
    private static OcrWorkflowResult CreateCodeOnlyResult(
        OcrTextMode mode,
        string inputKind,
        AcquiredFrame frame,
        GaldaVio.Imaging.BarcodeRecognitionResult codeResult)
    {
        return new(
            OcrWorkflowStatus.Succeeded,
            $"Recognized {codeResult.Codes.Count} QR/barcode item(s). The clipboard was left unchanged.",
            mode,
            inputKind,
            null,
            "zxing-net-local",
            null,
            0,
            0,
            frame.Width,
            frame.Height,
            false,
            false,
            "ocr-code-only",
            codeResult.Codes,
            codeResult.Links);
    }

    /// <summary>
    /// Calling Dispose more than once does nothing after the first call.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _gate.Dispose();
    }

    /// <summary>
    /// Internal hand-off from AcquireInputFrameAsync. Succeeded always attaches a frame, and
    /// Failure never does.
    /// </summary>
    private sealed record OcrInputFrameResult(
        OcrWorkflowStatus Status,
        string Message,
        AcquiredFrame? Frame = null,
        string? DetailCode = null)
    {
        public static OcrInputFrameResult Succeeded(AcquiredFrame frame)
            => new(OcrWorkflowStatus.Succeeded, "OCR input acquired.", frame);

        public static OcrInputFrameResult Failure(OcrWorkflowStatus status, string message, string? detailCode)
            => new(status, message, null, detailCode);
    }
}
