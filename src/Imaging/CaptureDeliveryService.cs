/*
 * Turns an acquired frame into a delivered capture. It snapshots the export recipe and settings
 * that Configure set, and optionally runs a text-analysis chain over the original image. It then
 * renders and encodes the result, stores it, and for Copy also publishes it to the clipboard.
 * Configure and DeliverAsync share the recipe and settings under one lock, so a delivery always
 * sees a matched pair. Before any Configure call, the default recipe is used and no brand look can
 * be resolved.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal sealed class CaptureDeliveryService
{
    private readonly ArtifactStore _artifactStore;
    private readonly ICapturedTextAnalyzer _textAnalyzer;
    private readonly ICapturedTextCandidateAnalyzer _textCandidateAnalyzer;
    private readonly ICapturedTextTypographyMatcher _textTypographyMatcher;
    private readonly ICapturedTextReconstructionEvaluator _textReconstructionEvaluator;
    /// <summary>
    /// Guards _recipe and _settings together; both are written only inside Configure and read as a
    /// pair at the start of DeliverAsync.
    /// </summary>
    private readonly object _recipeSync = new();
    private AppSettings? _settings;
    private ExportRecipe _recipe = ExportRecipe.Default;

    public CaptureDeliveryService(
        ArtifactStore artifactStore,
        ICapturedTextAnalyzer textAnalyzer,
        ICapturedTextCandidateAnalyzer textCandidateAnalyzer,
        ICapturedTextTypographyMatcher textTypographyMatcher,
        ICapturedTextReconstructionEvaluator textReconstructionEvaluator)
    {
        _artifactStore = artifactStore;
        _textAnalyzer = textAnalyzer;
        _textCandidateAnalyzer = textCandidateAnalyzer;
        _textTypographyMatcher = textTypographyMatcher;
        _textReconstructionEvaluator = textReconstructionEvaluator;
    }

    public void Configure(AppSettings settings)
    {
        lock (_recipeSync)
        {
            // FromSettings runs before either assignment, so if it throws, the previous recipe and
            // settings both stay in place.
            _recipe = ExportRecipe.FromSettings(settings);
            _settings = settings;
        }
    }

    public async Task<CaptureResult> DeliverAsync(
        AcquiredFrame frame,
        PostCaptureAction action,
        CancellationToken cancellation,
        Action<CapturePreview>? previewReady = null,
        bool applyBrandLook = true)
    {
        // One snapshot per delivery, so a concurrent Configure cannot change the recipe or
        // settings partway through.
        ExportRecipe recipe;
        AppSettings? settings;
        lock (_recipeSync)
        {
            recipe = _recipe;
            settings = _settings;
        }
        var renderGraph = EnhancedRenderGraph.CreateOriginalOnly(frame);
        CapturedTextAnalysisResult? textAnalysis = null;
        // The preview fires synchronously on the calling thread, before any analysis, with the
        // original-only graph; Save captures get no preview.
        if (previewReady is not null && action != PostCaptureAction.Save)
        {
            previewReady(new CapturePreview(frame, action, renderGraph));
        }
        // Every text stage runs only when the recipe enables fringe cleanup; otherwise the graph
        // stays original-only.
        if (recipe.TextFringeCleanup)
        {
            textAnalysis = await _textAnalyzer.AnalyzeAsync(renderGraph.Original, cancellation)
                .ConfigureAwait(false);
            renderGraph = renderGraph.WithTextAnalysis(textAnalysis);
            // The later stages each take the one before: candidates, typography, reconstruction.
            var language = textAnalysis.Analysis?.RecognizerLanguage ?? string.Empty;
            var candidates = _textCandidateAnalyzer.Analyze(renderGraph.Original, textAnalysis, cancellation);
            var typography = _textTypographyMatcher.Match(renderGraph.Original, candidates, language, cancellation);
            renderGraph = renderGraph.WithTextStages(
                candidates,
                typography,
                _textReconstructionEvaluator.Evaluate(renderGraph.Original, typography, language, cancellation),
                CapturedUiPrimitiveAnalyzer.Analyze(renderGraph.Original, textAnalysis, cancellation));
        }
        EncodedImage encoded;
        RenderedFrame rendered;
        // Render and encode share one try, so a NotSupportedException from either becomes an
        // UnsupportedPlatform failure result instead of an exception; other exception types still
        // propagate to the caller.
        try
        {
            // The brand look needs settings and applies only to Copy, Save and Pin actions. Any
            // other action renders unstyled.
            var brandStyle = applyBrandLook && settings is not null
                && action is PostCaptureAction.Copy or PostCaptureAction.Save or PostCaptureAction.Pin
                ? QuickCaptureBrand.Resolve(settings)
                : null;
            rendered = QuickCaptureBrand.Render(renderGraph, recipe, brandStyle);
            encoded = ExportEncoder.Encode(rendered);
        }
        catch (NotSupportedException exception)
        {
            return CaptureResult.Failure(
                CaptureResultKind.UnsupportedPlatform,
                exception.Message,
                "export-capability-unavailable");
        }

        // Every action stores the artifact: Save takes the persistent path and all others the
        // transient one. Task.Run starts the write on the thread pool so it overlaps the clipboard
        // step below.
        var saving = action == PostCaptureAction.Save
            ? Task.Run(() => _artifactStore.SaveAsync(encoded, rendered, cancellation), cancellation)
            : Task.Run(
                () => _artifactStore.SaveTransientAsync(encoded, rendered, cancellation),
                cancellation);
        var clipboardPublished = false;
        if (action == PostCaptureAction.Copy)
        {
            try
            {
                // The clipboard always receives PNG bytes; the encoded buffer is reused when the
                // export format is already PNG, otherwise the rendered frame is encoded a second
                // time.
                var pngBytes = encoded.Format == ExportImageFormat.Png
                    ? encoded.Bytes
                    : PngEncoder.Encode(rendered);
                var clipboard = await ClipboardPublisher.PublishAsync(
                    rendered, pngBytes, cancellation).ConfigureAwait(false);
                // Published can be false without an exception, in which case the delivery still
                // succeeds and reports it.
                clipboardPublished = clipboard.Published;
            }
            catch
            {
                // The store write keeps running when the clipboard step throws; this continuation
                // reads its Exception if it faults so that failure is observed, and the clipboard
                // error is then rethrown.
                _ = saving.ContinueWith(
                    static task => task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted |
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                throw;
            }
        }
        // Awaited only after the clipboard step, so a failed or cancelled store write surfaces
        // here even when publishing succeeded.
        var artifact = await saving.ConfigureAwait(false);
        return CaptureResult.Succeeded(
            frame, artifact, action, clipboardPublished, renderGraph);
    }
}
