using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>True while a text block is being typed into on the canvas.</summary>
    private bool TextEditActive => _textEditId.HasValue;

    /// <summary>
    /// The recipe every editor preview renders with: the export settings at the editor's output
    /// scale and upscaler, always as sRGB PNG pixels of the original variant.
    /// </summary>
    private ExportRecipe CreateEditorPreviewRecipe() =>
        ExportRecipe.FromSettings(_settings) with
        {
            Format = ExportImageFormat.Png,
            Scale = _editorState.OutputScale,
            ColorMode = ExportColorMode.SdrSrgb,
            RenderVariant = RenderVariant.Original,
            RasterUpscaleBackend = _editorUpscaleBackend
        };

    /// <summary>
    /// Queues a full render of the current document. Requests coalesce: the worker always takes
    /// the newest document, and an older result that lands late is dropped by its generation.
    /// </summary>
    /// <param name="commit">
    /// Whether the change is final (an undo step stands for it) or an interim value while a
    /// control still moves. Both are queued alike: the worker always renders the newest
    /// document, so a burst of interim requests costs one render.
    /// </param>
    private void QueuePreviewRender(bool commit = true)
    {
        if (_closing || IsDisposed)
        {
            return;
        }

        var generation = Interlocked.Increment(ref _renderGeneration);
        var recipe = CreateEditorPreviewRecipe();
        CapturePreviewDisplayRequest();
        lock (_previewRenderSync)
        {
            // A full render supersedes a pending frame-only tilt request.
            _pendingPreviewFrameOnly = false;
            _pendingPreviewDocument = _document;
            _pendingPreviewRecipe = recipe;
            _pendingPreviewGeneration = generation;
            if (_previewRenderRunning)
            {
                return;
            }

            _previewRenderRunning = true;
        }

        _previewWorker = StartEditorWorker(RenderPreviewLoop, "preview");
    }
}
