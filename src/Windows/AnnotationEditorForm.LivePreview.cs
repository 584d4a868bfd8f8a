using System.Drawing;
using System.Drawing.Drawing2D;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Starts the live preview for a drag: a fresh token makes results of an earlier gesture
    /// stale, a copy of the full preview becomes the bitmap live regions are drawn into, and a
    /// move that can be shown by translating a captured copy of the layer (or a sprite of the
    /// topmost layer) gets those assets prepared off the UI thread.
    /// </summary>
    private void BeginLivePreviewGesture()
    {
        int token;
        lock (_livePreviewSync)
        {
            _livePreviewToken++;
            _livePreviewGestureActive = true;
            _holdLivePreviewUntilFullRender = false;
            _livePreviewReleaseRenderGeneration = 0;
            _pendingLivePreviewDocument = null;
            _pendingLivePreviewOriginal = null;
            _pendingLivePreviewSelectedId = null;
            _pendingLivePreviewFullPresentation = false;
            _pendingLivePreviewOverlayOnly = false;
            token = _livePreviewToken;
            Monitor.PulseAll(_livePreviewSync);
        }

        DisposeFastMovePreview();
        DisposeLivePreviewBitmap();
        if (_previewFrame is { } frame)
        {
            _ = PrepareLivePreviewBaseAsync(token, frame, GetImageDisplayRect().Size, _gpuCanvas is { IsAvailable: true });
        }

        if (_gestureKind == GestureKind.Move && GetSelected() is { } selected && CanCaptureFastMoveOverlay(_document, selected))
        {
            var cleanDocument = _document with
            {
                Objects = _document.Objects.Where(annotation => annotation.Id != selected.Id).ToArray()
            };
            _ = PreviewMoveCapturedGeometryAsync(
                _document,
                cleanDocument,
                selected,
                GetLivePreviewCrop(_document, selected, selected),
                GetCanvasStyle(),
                token);
            return;
        }

        BeginSpritePreparation();
    }

    /// <summary>Queues a live render of one edited layer, from its state at gesture start to now.</summary>
    private void QueueLivePreviewRender(AnnotationObject original, AnnotationObject updated)
    {
        if (_spriteObjectId == updated.Id && IsSpriteVisible(GetImageDisplayRect().Size))
        {
            QueueSpriteOverlayRender(_document, updated);
            return;
        }

        QueueLiveRegionRender(_document, original, updated);
    }

    /// <summary>A stroke being drawn is not in the document yet; its live render adds it.</summary>
    private void QueueFreehandPreviewRender(AnnotationObject before, AnnotationObject preview) =>
        QueueLiveRegionRender(WithPreviewObject(preview), before, preview);

    /// <summary>A shape being dragged out is not in the document yet; its live render adds it.</summary>
    private void QueueCreationPreviewRender(AnnotationObject before, AnnotationObject after) =>
        QueueLiveRegionRender(WithPreviewObject(after), before, after);

    private EditableProjectDocument WithPreviewObject(AnnotationObject preview) =>
        _document with
        {
            Objects = [.. _document.Objects.Where(annotation => annotation.Id != preview.Id), preview]
        };

    private void QueueLiveRegionRender(EditableProjectDocument document, AnnotationObject original, AnnotationObject updated)
    {
        if (!_livePreviewGestureActive)
        {
            return;
        }

        lock (_livePreviewSync)
        {
            _pendingLivePreviewDocument = document;
            _pendingLivePreviewOriginal = original;
            _pendingLivePreviewSelectedId = updated.Id;
            _pendingLivePreviewRecipe = CreateEditorPreviewRecipe();
            _pendingLivePreviewFullPresentation = RequiresFullCanvasPresentationForLivePreview(document, original, updated);
            _pendingLivePreviewOverlayOnly = false;
            _pendingLivePreviewToken = _livePreviewToken;
            Monitor.PulseAll(_livePreviewSync);
            if (_livePreviewRenderRunning)
            {
                return;
            }

            _livePreviewRenderRunning = true;
        }

        _livePreviewWorker = StartEditorWorker(RenderLivePreviewLoop, "live-preview");
    }

    /// <summary>
    /// The live-preview worker: takes the newest request until none is left. A region request
    /// renders the part of the canvas the edit touched; a full-presentation request (a layer
    /// that runs over the canvas padding changes the framing) renders the whole canvas; an
    /// overlay request renders the layer alone over transparency for the sprite.
    /// </summary>
    private void RenderLivePreviewLoop()
    {
        using var renderer = new AnnotationCompositor.PreviewRegionRenderer();
        while (true)
        {
            EditableProjectDocument document;
            AnnotationObject original;
            Guid selectedId;
            ExportRecipe recipe;
            bool fullPresentation;
            bool overlayOnly;
            int token;
            lock (_livePreviewSync)
            {
                if (_closing
                    || _pendingLivePreviewDocument is null
                    || _pendingLivePreviewOriginal is null
                    || _pendingLivePreviewSelectedId is null)
                {
                    _livePreviewRenderRunning = false;
                    return;
                }

                document = _pendingLivePreviewDocument;
                original = _pendingLivePreviewOriginal;
                selectedId = _pendingLivePreviewSelectedId.Value;
                recipe = _pendingLivePreviewRecipe;
                fullPresentation = _pendingLivePreviewFullPresentation;
                overlayOnly = _pendingLivePreviewOverlayOnly;
                token = _pendingLivePreviewToken;
                _pendingLivePreviewDocument = null;
                _pendingLivePreviewOriginal = null;
                _pendingLivePreviewSelectedId = null;
            }

            var updated = document.Objects.FirstOrDefault(annotation => annotation.Id == selectedId);
            if (updated is null)
            {
                continue;
            }

            try
            {
                var style = (document.CanvasStyle ?? CanvasVisualStyle.Default).Normalize();
                if (overlayOnly)
                {
                    var overlay = renderer.RenderOverlay(document, updated, GetLivePreviewCrop(document, updated, updated));
                    PostSpriteOverlay(token, overlay, style);
                }
                else if (fullPresentation)
                {
                    PostLiveFullPreview(token, _renderSession.RenderPreview(document, recipe));
                }
                else
                {
                    var region = renderer.Render(document, GetLivePreviewCrop(document, original, updated));
                    PostLiveRegion(token, region, style);
                }
            }
            catch (Exception exception)
            {
                ReportEditorWorkFailure("live-preview", exception);
            }
        }
    }

    private void PostLiveRegion(int token, RenderedPreviewRegion region, CanvasVisualStyle style)
    {
        if (_closing || IsDisposed || !IsHandleCreated)
        {
            return;
        }

        Bitmap? oriented = CreateOrientedPreviewRegion(region, style);
        try
        {
            var posted = oriented;
            _ = BeginInvoke(new Action(() => ApplyLiveRegion(token, region.CropBounds, posted)));
            oriented = null;
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            oriented?.Dispose();
        }
    }

    /// <summary>Draws a rendered region into the live preview bitmap at the region's place.</summary>
    private void ApplyLiveRegion(int token, ImagePixelRect crop, Bitmap oriented)
    {
        using (oriented)
        {
            if (_closing
                || token != _livePreviewToken
                || (!_livePreviewGestureActive && !_holdLivePreviewUntilFullRender)
                || _livePreviewBitmap is not { } live)
            {
                return;
            }

            var destination = GetPreviewRegionDestination(
                new Rectangle(Point.Empty, live.Size), crop.Left, crop.Top, crop.Width, crop.Height);
            using (var graphics = Graphics.FromImage(live))
            {
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                DrawRegionSnapped(graphics, oriented, destination);
            }

            // The display-sized copy of the live bitmap no longer matches it.
            DisposeLiveDisplayBitmap();
            MarkGpuPreviewDirty(live, destination);
            InvalidatePreviewRegion(crop);
        }
    }

    private void PostLiveFullPreview(int token, Bitmap bitmap)
    {
        if (_closing || IsDisposed || !IsHandleCreated)
        {
            bitmap.Dispose();
            return;
        }

        try
        {
            _ = BeginInvoke(new Action(() => ApplyLiveFullPreview(token, bitmap)));
        }
        catch (InvalidOperationException)
        {
            bitmap.Dispose();
        }
    }

    /// <summary>A whole-canvas live render replaces the live bitmap.</summary>
    private void ApplyLiveFullPreview(int token, Bitmap bitmap)
    {
        if (_closing
            || token != _livePreviewToken
            || (!_livePreviewGestureActive && !_holdLivePreviewUntilFullRender))
        {
            bitmap.Dispose();
            return;
        }

        DisposeLivePreviewBitmap();
        _livePreviewBitmap = bitmap;
        _gpuCanvas?.SetPreviewPixels(bitmap, null);
        _canvas.Invalidate();
    }

    /// <summary>
    /// True when the edit can change the canvas framing: a layer that may run over the canvas
    /// padding grows the presented canvas, so a region of the old framing would be wrong.
    /// </summary>
    private static bool RequiresFullCanvasPresentationForLivePreview(
        EditableProjectDocument document,
        AnnotationObject original,
        AnnotationObject updated)
    {
        var style = (document.CanvasStyle ?? CanvasVisualStyle.Default).Normalize();
        return RunsOverCanvasPadding(style, original) || RunsOverCanvasPadding(style, updated);
    }

    /// <summary>
    /// Layers whose look does not depend on the pixels under them can be previewed from
    /// captured copies; privacy, spotlight and loupe layers read what lies beneath, and the tilted
    /// or device view draws the canvas in another projection.
    /// </summary>
    private bool CanUseFastMovePreview(AnnotationObject selected) =>
        selected is not (PrivacyAnnotation or SpotlightAnnotation or LoupeAnnotation)
        && !Tilt3DEditActive
        && !DeviceViewActive;

    /// <summary>
    /// A move can be shown by translating a captured copy of the layer over a render without it
    /// when nothing lies above the layer and no other layer reads the pixels under it.
    /// </summary>
    private bool CanCaptureFastMoveOverlay(EditableProjectDocument document, AnnotationObject selected)
    {
        if (!CanUseFastMovePreview(selected) || document.Objects.Count == 0 || document.Objects[^1].Id != selected.Id)
        {
            return false;
        }

        return !document.Objects.Any(annotation => annotation.Id != selected.Id
            && annotation is PrivacyAnnotation or SpotlightAnnotation or LoupeAnnotation);
    }

    /// <summary>The clean region (the canvas without the layer) and the layer alone, for a fast move.</summary>
    private static FastMovePreviewAssets CreateFastMoveAssets(
        AnnotationObject selected,
        EditableProjectDocument document,
        EditableProjectDocument cleanDocument,
        ImagePixelRect crop,
        RenderedFrame? frame,
        RectangleF cleanDestination,
        CanvasVisualStyle style)
    {
        using var renderer = new AnnotationCompositor.PreviewRegionRenderer();
        var clean = renderer.Render(cleanDocument, crop);
        var overlay = renderer.RenderOverlay(document, selected, crop);
        return new FastMovePreviewAssets(clean, overlay, style);
    }

    /// <summary>An image layer's captured copy can only be translated while its size is unchanged.</summary>
    private static bool CanTranslateImageLayerOverlay(AnnotationRect original, AnnotationRect current) =>
        Math.Abs(original.Width - current.Width) < 0.5 && Math.Abs(original.Height - current.Height) < 0.5;
}
