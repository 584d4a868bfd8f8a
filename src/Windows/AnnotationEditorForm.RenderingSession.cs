using System.Drawing;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// The editor's renderer: one set of native text and effect resources and one decoded-image
    /// cache kept for the editor's lifetime, so repeated previews do not rebuild them. One render
    /// holds the native set at a time; a render that arrives while it is in use gets a throwaway
    /// set instead of waiting, so a gesture on the UI thread never queues behind a worker.
    /// </summary>
    private sealed class AnnotationRenderingSession : IDisposable
    {
        private readonly object _gate = new();
        private readonly AnnotationNativeRenderResources _resources = new();
        private readonly AnnotationDecodedImageCache _decodedImages = new();
        private bool _disposed;

        public RenderedFrame Render(EditableProjectDocument document, ExportRecipe recipe) =>
            Use((resources, decoded) => AnnotationCompositor.Render(
                document, recipe, ImageTransformPipeline.Render, resources, decoded));

        /// <summary>The render as a straight-alpha bitmap the caller owns.</summary>
        public Bitmap RenderPreview(EditableProjectDocument document, ExportRecipe recipe) =>
            ToBitmap(Render(document, recipe));

        public Tilt3DLayeredFrame RenderLayered(EditableProjectDocument document, ExportRecipe recipe) =>
            Use((resources, decoded) => AnnotationCompositor.RenderLayered(
                document, recipe, ImageTransformPipeline.Render, resources, decoded));

        /// <summary>The layered tilt frame with one layer left out, the base a dragged layer moves over.</summary>
        public Tilt3DLayeredFrame RenderLayeredWithout(EditableProjectDocument document, Guid id, ExportRecipe recipe) =>
            RenderLayered(document with { Objects = [.. document.Objects.Where(item => item.Id != id)] }, recipe);

        public Tilt3DSprite RenderGestureSprite(EditableProjectDocument document, ExportRecipe recipe, AnnotationObject item) =>
            Use((resources, decoded) => AnnotationCompositor.RenderTilt3DGestureSprite(
                document, recipe, item, resources, decoded));

        /// <summary>The device scene grown to fit its frame; null when the device cannot be drawn.</summary>
        public RenderedFrame? RenderDevicePreview(EditableProjectDocument document, ExportRecipe recipe) =>
            Use((resources, decoded) => AnnotationCompositor.RenderDevice(
                document, recipe, ImageTransformPipeline.Render, resources, decoded, true));

        private T Use<T>(Func<AnnotationNativeRenderResources, AnnotationDecodedImageCache, T> render)
        {
            if (Monitor.TryEnter(_gate))
            {
                try
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    return render(_resources, _decodedImages);
                }
                finally
                {
                    Monitor.Exit(_gate);
                }
            }

            // The decoded-image cache is a thread-safe weak table, so the throwaway render shares it.
            using var resources = new AnnotationNativeRenderResources();
            return render(resources, _decodedImages);
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _resources.Dispose();
            }
        }
    }
}
