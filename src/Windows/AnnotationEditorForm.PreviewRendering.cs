/*
 * Keeps the editor canvas preview current. A background loop renders the document, posts the
 * bitmaps to the UI thread, and drops any result whose generation is stale. During a Move or
 * Resize gesture a sprite path renders the document once without the selected topmost object, then
 * re-renders only that object's crop as an overlay. A live-preview token checks each overlay, and
 * ending or cancelling the gesture increments it. The paint handler picks the cheapest ready base
 * bitmap, then draws any gesture overlay and editing chrome. Fields shared with worker threads are
 * changed under _livePreviewSync or _previewRenderSync, and bitmaps are detached from their fields
 * before being disposed.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// The field and its size are cleared before Dispose, so a later paint finds null instead of a
    /// disposed bitmap. An empty size also fails the size check in GetDisplayCache.
    /// </summary>
    private void DisposeLiveDisplayBitmap()
    {
        var bitmap = _liveDisplayBitmap;
        _liveDisplayBitmap = null;
        _liveDisplaySize = Size.Empty;
        bitmap?.Dispose();
    }

    /// <summary>
    /// Maps an image-pixel crop to canvas coordinates and repaints only that area. With no display
    /// rect it repaints the whole canvas.
    /// </summary>
    private void InvalidatePreviewRegion(ImagePixelRect crop)
    {
        var imageRect = GetImageDisplayRect();
        if (imageRect.IsEmpty)
        {
            _canvas.Invalidate();
            return;
        }

        var destination = GetPreviewRegionDestination(imageRect, crop.Left, crop.Top, crop.Width, crop.Height);
        var invalid = Rectangle.Ceiling(destination);
        // Rectangle.Ceiling rounds position and size upward, which can pull the left and top edges
        // inward by under a pixel. The 3-pixel margin covers that and the 1-pixel inflation
        // DrawSpriteOverlay draws with.
        invalid.Inflate(3, 3);
        // Clipped to the client area; an empty result means the region is off-screen and nothing
        // is invalidated.
        invalid.Intersect(_canvas.ClientRectangle);
        if (!invalid.IsEmpty)
        {
            _canvas.Invalidate(invalid);
        }
    }

    /// <summary>
    /// With keepUntilFullRender the current live bitmaps stay on screen until ApplyPreview sees a
    /// generation at or past the release generation, then calls CancelLivePreviewGesture. For
    /// example, if _renderGeneration is 7 the release generation is 8, so a finishing render for 7
    /// keeps the hold.
    /// </summary>
    private void EndLivePreviewGesture(bool keepUntilFullRender)
    {
        lock (_livePreviewSync)
        {
            _livePreviewGestureActive = false;
            _holdLivePreviewUntilFullRender = keepUntilFullRender;
            _livePreviewReleaseRenderGeneration = keepUntilFullRender
                ? Volatile.Read(ref _renderGeneration) + 1
                : 0;
            if (!keepUntilFullRender)
            {
                // Bumping the token makes ApplySpriteOverlay discard any overlay already in flight
                // for the old token.
                _livePreviewToken++;
                _pendingLivePreviewDocument = null;
                _pendingLivePreviewOriginal = null;
                _pendingLivePreviewSelectedId = null;
                _pendingLivePreviewFullPresentation = false;
                _pendingLivePreviewOverlayOnly = false;
            }

            // Wakes any thread waiting on _livePreviewSync so it rereads the cleared state.
            Monitor.PulseAll(_livePreviewSync);
        }

        // Bitmaps are disposed after leaving the lock, on the calling thread.
        if (!keepUntilFullRender)
        {
            DisposeFastMovePreview();
            DisposeLivePreviewBitmap();
        }
    }

    /// <summary>
    /// Tears down the gesture unconditionally, including a pending hold. ApplyPreview calls this
    /// once the held live preview is released.
    /// </summary>
    private void CancelLivePreviewGesture()
    {
        lock (_livePreviewSync)
        {
            _livePreviewGestureActive = false;
            _holdLivePreviewUntilFullRender = false;
            _livePreviewReleaseRenderGeneration = 0;
            _livePreviewToken++;
            _pendingLivePreviewDocument = null;
            _pendingLivePreviewOriginal = null;
            _pendingLivePreviewSelectedId = null;
            _pendingLivePreviewFullPresentation = false;
            _pendingLivePreviewOverlayOnly = false;
            Monitor.PulseAll(_livePreviewSync);
        }

        DisposeFastMovePreview();
        DisposeLivePreviewBitmap();
    }

    /// <summary>
    /// Also drops the sprite state, so one call clears both gesture caches.
    /// </summary>
    private void DisposeFastMovePreview()
    {
        var clean = _fastMoveCleanBitmap;
        var overlay = _fastMoveOverlayBitmap;
        var displayBase = _fastMoveDisplayBaseBitmap;
        _fastMoveCleanBitmap = null;
        _fastMoveOverlayBitmap = null;
        _fastMoveDisplayBaseBitmap = null;
        _fastMoveDisplaySize = Size.Empty;
        clean?.Dispose();
        overlay?.Dispose();
        displayBase?.Dispose();
        DisposeSpritePreview();
    }

    private void DisposeSpritePreview()
    {
        var baseBitmap = _spriteBaseBitmap;
        var overlay = _spriteOverlayBitmap;
        _spriteBaseBitmap = null;
        _spriteDisplaySize = Size.Empty;
        _spriteObjectId = Guid.Empty;
        _spriteOverlayBitmap = null;
        _spriteOverlayCrop = default;
        baseBitmap?.Dispose();
        overlay?.Dispose();
    }

    /// <summary>
    /// The sprite is shown only when both bitmaps exist and the base was built for the current
    /// display size. Otherwise painting falls through to the other caches.
    /// </summary>
    private bool IsSpriteVisible(Size displaySize) =>
        _spriteBaseBitmap is not null
        && _spriteDisplaySize == displaySize
        && _spriteOverlayBitmap is not null;

    /// <summary>
    /// Publishes an overlay-only request under the lock. The fields are overwritten, so only the
    /// latest request is kept, and the current token is recorded for later checks. A new worker
    /// starts only when none is running; a running worker is woken by the pulse instead.
    /// </summary>
    private void QueueSpriteOverlayRender(EditableProjectDocument document, AnnotationObject updated)
    {
        lock (_livePreviewSync)
        {
            _pendingLivePreviewDocument = document;
            _pendingLivePreviewOriginal = updated;
            _pendingLivePreviewSelectedId = updated.Id;
            _pendingLivePreviewRecipe = CreateEditorPreviewRecipe();
            _pendingLivePreviewFullPresentation = false;
            _pendingLivePreviewOverlayOnly = true;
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
    /// Runs off the UI thread. It turns the rendered region into a bitmap and hands it to
    /// ApplySpriteOverlay on the UI thread.
    /// </summary>
    private void PostSpriteOverlay(
        int token,
        RenderedPreviewRegion rendered,
        CanvasVisualStyle style)
    {
        if (_closing || IsDisposed || !IsHandleCreated)
        {
            return;
        }

        Bitmap? oriented = CreateOrientedPreviewRegion(rendered, style, premultipliedAlpha: true);
        try
        {
            var postedRegion = oriented;
            _ = base.BeginInvoke(new Action(
                () => ApplySpriteOverlay(token, rendered.CropBounds, postedRegion)));
            // Once BeginInvoke accepts the call, ApplySpriteOverlay owns the bitmap, so the local
            // is cleared to keep the finally block from disposing it. If the handle is gone,
            // BeginInvoke throws and the finally block disposes it.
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

    /// <summary>
    /// Discards the bitmap if the token changed, the sprite base is gone, or the gesture is neither
    /// active nor held.
    /// </summary>
    private void ApplySpriteOverlay(int token, ImagePixelRect crop, Bitmap oriented)
    {
        if (_closing
            || token != _livePreviewToken
            || _spriteBaseBitmap is null
            || (!_livePreviewGestureActive && !_holdLivePreviewUntilFullRender))
        {
            oriented.Dispose();
            return;
        }

        var previous = _spriteOverlayBitmap;
        var oldCrop = _spriteOverlayCrop;
        _spriteOverlayBitmap = oriented;
        _spriteOverlayCrop = crop;
        // The first overlay makes IsSpriteVisible true, so the whole canvas switches to the sprite
        // base and needs repainting.
        if (previous is null)
        {
            _canvas.Invalidate();
            return;
        }

        // Later overlays repaint only the old and new crops, so the object's previous position is
        // redrawn from the base.
        previous.Dispose();
        InvalidatePreviewRegion(oldCrop);
        InvalidatePreviewRegion(crop);
    }

    private void DrawSpriteOverlay(Graphics graphics, Rectangle imageRect)
    {
        if (_spriteOverlayBitmap is null)
        {
            return;
        }

        var overlay = _spriteOverlayBitmap;
        var crop = _spriteOverlayCrop;
        var destination = GetPreviewRegionDestination(
            imageRect,
            crop.Left,
            crop.Top,
            crop.Width,
            crop.Height);
        // Save and Restore keep the clip and quality settings from leaking into the drawing that
        // CanvasPaint does after this.
        var state = graphics.Save();
        try
        {
            graphics.SetClip(imageRect);
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            DrawClippedToCanvasCorners(
                graphics,
                imageRect,
                RectangleF.Inflate(destination, 1f, 1f),
                clipped => DrawPreviewRegion(clipped, imageRect, overlay, crop));
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Scales every pixel of the crop by the canvas content coverage, sampled at the pixel centre
    /// (+0.5). All four bytes are scaled, so colour and alpha fade together; for example, coverage
    /// 0.5 turns a byte of 200 into 100. Pixels with coverage of 1 or more are left as they are.
    /// </summary>
    private static void ApplyCanvasFeatherToOverlay(
        EditableProjectDocument document,
        byte[] pixels,
        ImagePixelRect crop)
    {
        var style = (document.CanvasStyle ?? CanvasVisualStyle.Default).Normalize();
        var feather = style.FeatherRadius;
        if (feather <= 0)
        {
            return;
        }

        var bounds = GetExpandedCanvasCrop(document);
        for (var row = 0; row < crop.Height; row++)
        {
            var y = crop.Top + row + 0.5;
            for (var column = 0; column < crop.Width; column++)
            {
                var x = crop.Left + column + 0.5;
                var coverage = AnnotationCompositor.CanvasContentCoverage(bounds, style, x, y);
                if (coverage >= 1d)
                {
                    continue;
                }

                // The buffer is treated as row-major with 4 bytes per pixel and a stride of
                // exactly crop.Width * 4.
                var offset = (row * crop.Width + column) * 4;
                for (var channel = 0; channel < 4; channel++)
                {
                    pixels[offset + channel] = (byte)Math.Round(pixels[offset + channel] * coverage);
                }
            }
        }
    }

    /// <summary>
    /// Only starts when a preview exists, the display rect is non-empty, and the selected object is
    /// the last in the list. The overlay is drawn on top of the clean base, so any object above the
    /// selection would be covered.
    /// </summary>
    private void BeginSpritePreparation()
    {
        var selected = GetSelected();
        var displayRect = GetImageDisplayRect();
        if (_previewBitmap is null
            || displayRect.Width <= 0
            || displayRect.Height <= 0
            || selected is null
            || _document.Objects.Count == 0
            || _document.Objects[^1].Id != selected.Id)
        {
            return;
        }

        var selectionOnly = RequiresFullCanvasPresentationForLivePreview(
            _document,
            selected,
            selected);
        var style = GetCanvasStyle();
        var fastMoveAvailable = _gestureKind == GestureKind.Move
            && !selectionOnly
            && CanCaptureFastMoveOverlay(_document, selected);
        // The sprite path is skipped when fast-move can capture an overlay for a Move gesture,
        // when canvas feathering is on, or when full-canvas presentation is required together with
        // an inset or aspect ratio.
        if (!CanUseFastMovePreview(selected)
            || fastMoveAvailable
            || style.FeatherRadius > 0
            || (selectionOnly && (style.InsetPixels > 0 || style.AspectRatio > 0)))
        {
            return;
        }

        // The clean base is the document without the selected object, matched by Id.
        var cleanDocument = _document with
        {
            Objects = _document.Objects
                .Where(annotation => annotation.Id != selected.Id)
                .ToArray()
        };
        // Fire-and-forget. The current token lets PrepareSpriteAsync detect that the gesture ended
        // or restarted while it was rendering.
        _ = PrepareSpriteAsync(
            _livePreviewToken,
            selected.Id,
            cleanDocument,
            CreateEditorPreviewRecipe(),
            displayRect.Size);
    }

    /// <summary>
    /// Renders the clean base through RunEditorWorkerAsync, then installs it only if the same
    /// gesture, selection and display size still hold. A stale result is dropped and disposed in
    /// the finally block.
    /// </summary>
    private async Task PrepareSpriteAsync(
        int token,
        Guid objectId,
        EditableProjectDocument cleanDocument,
        ExportRecipe recipe,
        Size displaySize)
    {
        Bitmap? baseBitmap = null;
        try
        {
            baseBitmap = await RunEditorWorkerAsync(
                    () => _renderSession.RenderPreview(cleanDocument, recipe),
                    false);
            var stale = _closing
                || IsDisposed
                || token != _livePreviewToken
                || !_livePreviewGestureActive
                || _gestureKind
                    is not (GestureKind.Move or GestureKind.Resize);
            if (!stale)
            {
                var selected = GetSelected();
                stale = selected is null
                    || selected.Id != objectId
                    || GetImageDisplayRect().Size != displaySize;
            }

            if (stale)
            {
                return;
            }

            DisposeSpritePreview();
            _spriteBaseBitmap = baseBitmap;
            _spriteDisplaySize = displaySize;
            _spriteObjectId = objectId;
            // Ownership has moved to _spriteBaseBitmap, so the local is cleared to skip the
            // finally dispose.
            baseBitmap = null;
            // The stale check just confirmed a selection exists, which justifies the
            // null-forgiving operator.
            QueueSpriteOverlayRender(_document, GetSelected()!);
        }
        catch (Exception exception)
        {
            ReportEditorWorkFailure("sprite", exception);
        }
        finally
        {
            baseBitmap?.Dispose();
        }
    }

    /// <summary>
    /// Returns a premultiplied ARGB bitmap at least 1×1, even for a zero or negative size.
    /// </summary>
    private static Bitmap ScaleBitmap(
        Bitmap source,
        Size size,
        InterpolationMode interpolation)
    {
        var result = new Bitmap(
            Math.Max(1, size.Width),
            Math.Max(1, size.Height),
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(result);
        // SourceCopy writes pixels directly instead of blending them over the new bitmap's
        // transparent contents.
        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        graphics.InterpolationMode = interpolation;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        using var attributes = new System.Drawing.Imaging.ImageAttributes();
        // TileFlipXY mirrors samples at the border rather than blending them with transparent
        // black, which avoids dark fringes at the scaled edges.
        attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
        graphics.DrawImage(
            source,
            new Rectangle(Point.Empty, result.Size),
            0,
            0,
            source.Width,
            source.Height,
            GraphicsUnit.Pixel,
            attributes);
        return result;
    }

    /// <summary>
    /// Starts the cache timer at most once per pending refresh. The call returns without effect on
    /// the GPU path, while closing, during a live window resize, when hidden or minimized, or while
    /// a cache build is running.
    /// </summary>
    private void QueueDisplayPreviewCacheRefresh()
    {
        if (UsesGpuPreview)
        {
            return;
        }

        if (_closing
            || IsDisposed
            || _liveWindowResize)
        {
            return;
        }

        if (!Visible
            || WindowState == FormWindowState.Minimized
            || _displayCacheRunning
            || _displayPreviewCacheTimer.Enabled)
        {
            return;
        }

        _displayPreviewCacheTimer.Start();
    }

    private void DisposeDisplayPreviewCache()
    {
        var bitmap = _displayPreviewBitmap;
        _displayPreviewBitmap = null;
        _displayPreviewSize = Size.Empty;
        bitmap?.Dispose();
    }

    /// <summary>
    /// The live display bitmap is a scaled copy of the live preview, so the two are dropped
    /// together.
    /// </summary>
    private void DisposeLivePreviewBitmap()
    {
        var bitmap = _livePreviewBitmap;
        _livePreviewBitmap = null;
        bitmap?.Dispose();
        DisposeLiveDisplayBitmap();
    }

    /// <summary>
    /// Builds the re-render crop from the union of the old and new visual bounds, padded, snapped
    /// outward to whole pixels, grown over touched privacy regions, and clipped to the canvas. For
    /// example, bounds (10,10,50×20) and (30,15,50×20) with padding 24 give left/top -14 and
    /// right/bottom 104/59 before clipping.
    /// </summary>
    private static ImagePixelRect GetLivePreviewCrop(
        EditableProjectDocument document,
        AnnotationObject original,
        AnnotationObject updated)
    {
        var left = original.VisualBounds;
        var right = updated.VisualBounds;
        var unionLeft = Math.Min(left.Left, right.Left);
        var unionTop = Math.Min(left.Top, right.Top);
        var unionRight = Math.Max(left.Right, right.Right);
        var unionBottom = Math.Max(left.Bottom, right.Bottom);
        var padding = GetLivePreviewPadding(original, updated);
        var dynamic = new AnnotationRect(
            unionLeft - padding,
            unionTop - padding,
            Math.Max(1, unionRight - unionLeft + padding * 2),
            Math.Max(1, unionBottom - unionTop + padding * 2));
        var requested = new ImagePixelRect(
            (int)Math.Floor(dynamic.Left),
            (int)Math.Floor(dynamic.Top),
            (int)Math.Ceiling(dynamic.Right),
            (int)Math.Ceiling(dynamic.Bottom));
        var touchedPrivacy = IncludeTouchedPrivacyRegions(document, requested);
        return Intersect(touchedPrivacy, GetExpandedCanvasCrop(document));
    }

    /// <summary>
    /// Grows the crop to contain, with a 2-pixel margin, each privacy annotation that overlaps it,
    /// so the partial render includes those regions whole. Regions that merely touch an edge are
    /// not counted because the overlap test is strict.
    /// </summary>
    private static ImagePixelRect IncludeTouchedPrivacyRegions(
        EditableProjectDocument document,
        ImagePixelRect crop)
    {
        const int maximumPasses = 3;
        // Growing can bring further regions into overlap, so the scan repeats. It stops early when
        // a pass changes nothing, and after 3 passes it returns the crop as it stands.
        for (var pass = 0; pass < maximumPasses; pass++)
        {
            var expanded = crop;
            foreach (var privacy in document.Objects.OfType<PrivacyAnnotation>())
            {
                var bounds = privacy.Bounds.Normalize();
                var affected = new ImagePixelRect(
                    (int)Math.Floor(bounds.Left) - 2,
                    (int)Math.Floor(bounds.Top) - 2,
                    (int)Math.Ceiling(bounds.Right) + 2,
                    (int)Math.Ceiling(bounds.Bottom) + 2);
                if (!(affected.Left < expanded.Right
                    && affected.Right > expanded.Left
                    && affected.Top < expanded.Bottom
                    && affected.Bottom > expanded.Top))
                {
                    continue;
                }

                expanded = new ImagePixelRect(
                    Math.Min(expanded.Left, affected.Left),
                    Math.Min(expanded.Top, affected.Top),
                    Math.Max(expanded.Right, affected.Right),
                    Math.Max(expanded.Bottom, affected.Bottom));
            }

            if (expanded == crop)
            {
                break;
            }

            crop = expanded;
        }

        return crop;
    }

    /// <summary>
    /// Padding is feather + max(stroke × 6, shadow) + 12, rounded up, with a floor of 24. For
    /// example, feather 4 and stroke 3 give 4 + 18 + 12 = 34, while stroke 2 with no feather gives
    /// 24.
    /// </summary>
    private static double GetLivePreviewPadding(
        AnnotationObject original,
        AnnotationObject updated)
    {
        var feather = Math.Max(original.EffectiveFeatherRadius, updated.EffectiveFeatherRadius);
        var stroke = Math.Max(
            GetTransientStrokeWidth(original),
            GetTransientStrokeWidth(updated));
        var shadow = Math.Max(
            GetTransientShadowExtent(original),
            GetTransientShadowExtent(updated));
        var minimum = 24d;
        return Math.Ceiling(Math.Max(minimum, feather + Math.Max(stroke * 6d, shadow) + 12d));
    }

    /// <summary>
    /// Loupe and image layers contribute their border width; types not listed count as 1.
    /// </summary>
    private static double GetTransientStrokeWidth(AnnotationObject annotation) =>
        annotation switch
        {
            RectangleAnnotation item => item.StrokeWidth,
            EllipseAnnotation item => item.StrokeWidth,
            LineAnnotation item => item.StrokeWidth,
            ArrowAnnotation item => item.StrokeWidth,
            FreehandAnnotation item => item.StrokeWidth,
            CounterAnnotation item => item.StrokeWidth,
            LoupeAnnotation item => item.BorderWidth,
            RulerAnnotation item => item.StrokeWidth,
            ImageLayerAnnotation item => item.BorderWidth,
            _ => 1,
        };

    /// <summary>
    /// Only image layers with a shadow add extent: the blur plus the larger absolute offset.
    /// </summary>
    private static double GetTransientShadowExtent(AnnotationObject annotation) =>
        annotation is ImageLayerAnnotation item && item.Shadow
            ? item.ShadowBlur + Math.Max(
                Math.Abs(item.ShadowOffsetX),
                Math.Abs(item.ShadowOffsetY))
            : 0;

    /// <summary>
    /// Takes pending requests until none is left. Each request is taken and nulled under the lock,
    /// so only the newest is rendered. Clearing _previewRenderRunning inside that same lock means a
    /// request posted afterwards finds the flag false.
    /// </summary>
    private void RenderPreviewLoop()
    {
        while (true)
        {
            EditableProjectDocument document;
            ExportRecipe recipe;
            int generation;
            bool frameOnly;
            lock (_previewRenderSync)
            {
                if (_pendingPreviewDocument is null)
                {
                    _previewRenderRunning = false;
                    return;
                }

                document = _pendingPreviewDocument;
                recipe = _pendingPreviewRecipe;
                generation = _pendingPreviewGeneration;
                frameOnly = _pendingPreviewFrameOnly;
                // A frame-only request only prepares the tilt preview and skips the full render;
                // the flag is reset so the next request is not treated the same way.
                _pendingPreviewFrameOnly = false;
                _pendingPreviewDocument = null;
            }

            Bitmap? bitmap = null;
            Bitmap? display = null;
            try
            {
                PrepareTilt3DPreview(document, recipe, generation);
                if (frameOnly)
                {
                    PostTilt3DFrameOnlyDone();
                    continue;
                }

                var rendered = _renderSession.Render(document, recipe);
                Size requestedDisplaySize;
                bool requestedGpuUpload;
                // The display size and GPU flag are read after rendering, so the latest values
                // requested during the render are used.
                lock (_previewRenderSync)
                {
                    requestedDisplaySize = _previewDisplayRequest;
                    requestedGpuUpload = _previewGpuUploadRequest;
                }

                BgraFrame? upload = null;
                if (requestedGpuUpload)
                {
                    Bitmap? copiedBitmap = null;
                    // On the GPU path the bitmap copy and the upload pixels are built in parallel
                    // from the same frame. No scaled display copy is made in that mode.
                    Parallel.Invoke(
                        () => copiedBitmap = ToBitmap(rendered),
                        () => upload = EditorGpuCanvasHost.PrepareUploadPixels(
                            rendered.BgraPixels,
                            rendered.Width,
                            rendered.Height));
                    bitmap = copiedBitmap;
                }
                else
                {
                    bitmap = ToBitmap(rendered);
                }

                if (!requestedGpuUpload && CanCacheDisplaySize(requestedDisplaySize))
                {
                    display = ScaleBitmap(
                        bitmap,
                        requestedDisplaySize,
                        InterpolationMode.HighQualityBicubic);
                }

                PostPreview(generation, bitmap, rendered.Width, rendered.Height, null, rendered, display, upload);
                // PostPreview now owns both bitmaps, so the locals are cleared to skip the finally
                // dispose. On an exception the finally block disposes whatever was created.
                bitmap = null;
                display = null;
            }
            catch (Exception exception)
            {
                PostPreview(generation, null, 0, 0, exception);
            }
            finally
            {
                bitmap?.Dispose();
                display?.Dispose();
            }
        }
    }

    /// <summary>
    /// Reports any failure first, then marshals the result to the UI thread. If the form is closing
    /// or its handle is gone, the bitmaps are disposed here instead.
    /// </summary>
    private void PostPreview(
        int generation,
        Bitmap? bitmap,
        int width,
        int height,
        Exception? failure,
        RenderedFrame? frame = null,
        Bitmap? display = null,
        BgraFrame? upload = null)
    {
        if (failure is not null)
        {
            ReportEditorWorkFailure("preview", failure);
        }

        if (_closing || IsDisposed || !IsHandleCreated)
        {
            bitmap?.Dispose();
            display?.Dispose();
            return;
        }

        try
        {
            _ = base.BeginInvoke(new Action(
                () => ApplyPreview(generation, bitmap, width, height, failure, frame, display, upload)));
        }
        catch (InvalidOperationException)
        {
            bitmap?.Dispose();
            display?.Dispose();
        }
    }

    private void ApplyPreview(
        int generation,
        Bitmap? bitmap,
        int width,
        int height,
        Exception? failure,
        RenderedFrame? frame = null,
        Bitmap? display = null,
        BgraFrame? upload = null)
    {
        // Only the current generation is applied, so an older render that finishes late cannot
        // overwrite a newer one.
        if (_closing || generation != _renderGeneration)
        {
            bitmap?.Dispose();
            display?.Dispose();
            return;
        }

        if (failure is not null || bitmap is null)
        {
            bitmap?.Dispose();
            display?.Dispose();
            UpdateToolStatus(failure?.Message ?? "Editor preview unavailable.", true);
            return;
        }

        _previewFrame = frame;
        var old = _previewBitmap;
        _previewBitmap = bitmap;
        _gpuCanvas?.SetPreviewPixels(bitmap, upload);
        // The old bitmap is disposed only after the new one is in the field and has been handed to
        // the GPU canvas.
        old?.Dispose();
        DisposeDisplayPreviewCache();
        // The window can resize while a render runs, so the prebuilt display copy is kept only if
        // it still matches. Otherwise it is discarded and a rebuild is queued.
        if (display is not null
            && display.Size == GetImageDisplayRect().Size)
        {
            _displayPreviewBitmap = display;
            _displayPreviewSize = display.Size;
        }
        else
        {
            display?.Dispose();
            QueueDisplayPreviewCacheRefresh();
        }

        if (_pendingActualSizeView)
        {
            ShowCanvasAtActualSize();
        }

        // Releases a held live preview once a render at or past the release generation arrives.
        if (_holdLivePreviewUntilFullRender
            && generation >= _livePreviewReleaseRenderGeneration)
        {
            CancelLivePreviewGesture();
        }

        _canvas.Invalidate();
        ScheduleUpscalerPreviewRefresh();
        UpdateToolStatus(
            _redactionStatusMessage ?? $"{width} × {height} px canvas · {DescribeObjectCount(_document.Objects.Count)}",
            false);
    }

    /// <summary>
    /// The GPU path handles painting on its own when it takes the paint. Otherwise the software
    /// path draws the base image, then the gesture overlays, then the editing chrome unless
    /// presentation mode is on.
    /// </summary>
    private void CanvasPaint(object? sender, PaintEventArgs eventArgs)
    {
        if (!_timingFirstPaint)
        {
            _timingFirstPaint = true;
        }

        QueueFirstPreviewRefinement();
        if (DispatchGpuCanvasPaint())
        {
            return;
        }

        DrawModernCanvasBackground(eventArgs.Graphics);
        var imageRect = GetImageDisplayRect();
        var fastMoveActive = _fastMoveOverlayBitmap is not null && _fastMoveCleanBitmap is not null;
        var fastMoveDisplayReady = fastMoveActive
            && _fastMoveDisplayBaseBitmap is not null
            && _fastMoveDisplaySize == imageRect.Size;
        // During fast move the committed preview is the base under the moving overlay; otherwise a
        // live preview, if present, replaces the committed one.
        var livePreview = fastMoveActive
            ? _previewBitmap
            : _livePreviewBitmap ?? _previewBitmap;
        var displayBase = GetDisplayCache(livePreview, fastMoveActive, fastMoveDisplayReady);
        if (livePreview is not null && imageRect.Width > 0 && imageRect.Height > 0)
        {
            // The shadow is skipped while panning or live-resizing, the cases where repaint speed
            // matters most.
            if (!_canvasPanning && !_liveWindowResize)
            {
                DrawEditorOnlyImageShadow(eventArgs.Graphics, imageRect);
            }

            DrawCanvasEdge(eventArgs.Graphics, imageRect);
            if (ShouldDrawTransparencyCheckerboard())
            {
                DrawTransparencyCheckerboard(eventArgs.Graphics, imageRect);
            }

            if (_canvasInsetLivePreviewActive
                && _editorState.BaseImageSelected
                && !fastMoveActive)
            {
                eventArgs.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                eventArgs.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                DrawCanvasInsetLivePreview(eventArgs.Graphics, imageRect, livePreview);
            }
            else if (displayBase is not null)
            {
                // A display cache already matches the image rect size, so it is drawn 1:1 with no
                // scaling.
                eventArgs.Graphics.DrawImageUnscaled(displayBase, imageRect.Location);
            }
            else
            {
                var dynamicLivePreview = ReferenceEquals(livePreview, _previewBitmap);
                // An outdated display cache is stretched with fast filtering (nearest-neighbour
                // while resizing) and a rebuild is queued. Without any cache, the full bitmap is
                // scaled bicubically on every paint.
                if (_displayPreviewBitmap is not null && (_liveWindowResize || dynamicLivePreview))
                {
                    eventArgs.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    eventArgs.Graphics.InterpolationMode = _liveWindowResize
                        ? InterpolationMode.NearestNeighbor
                        : InterpolationMode.Bilinear;
                    eventArgs.Graphics.PixelOffsetMode = PixelOffsetMode.HighSpeed;
                    eventArgs.Graphics.DrawImage(_displayPreviewBitmap, imageRect);
                    QueueDisplayPreviewCacheRefresh();
                }
                else
                {
                    eventArgs.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    eventArgs.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    eventArgs.Graphics.DrawImage(livePreview, imageRect);
                }
            }

            DrawLiveSpriteOverlays(
                eventArgs.Graphics,
                imageRect,
                fastMoveActive,
                fastMoveDisplayReady);
            DrawRedactionReveal(eventArgs.Graphics, imageRect);
        }

        if (!_presentationMode)
        {
            DrawSelectionOverlay(eventArgs.Graphics, imageRect);
            DrawGestureOverlay(eventArgs.Graphics, imageRect);
            DrawSnapGuides(eventArgs.Graphics, imageRect);
            DrawLightGizmo(eventArgs.Graphics);
        }
    }

    /// <summary>
    /// Chooses a base bitmap already sized to the display, in priority order: sprite base,
    /// fast-move base, live display cache, then committed display cache. Each one is used only when
    /// its recorded size equals the current display size. During fast move without a ready base it
    /// returns null, so the preview is scaled instead.
    /// </summary>
    private Bitmap? GetDisplayCache(
        Bitmap? preview,
        bool fastMoveActive,
        bool fastMoveDisplayReady)
    {
        if (IsSpriteVisible(GetImageDisplayRect().Size))
        {
            return _spriteBaseBitmap;
        }

        if (fastMoveDisplayReady)
        {
            return _fastMoveDisplayBaseBitmap;
        }

        if (fastMoveActive || preview is null)
        {
            return null;
        }

        var displaySize = GetImageDisplayRect().Size;
        if (ReferenceEquals(preview, _livePreviewBitmap))
        {
            return _liveDisplayBitmap is not null && _liveDisplaySize == displaySize
                ? _liveDisplayBitmap
                : null;
        }

        return ReferenceEquals(preview, _previewBitmap)
            && _displayPreviewBitmap is not null
            && _displayPreviewSize == displaySize
            ? _displayPreviewBitmap
            : null;
    }

    /// <summary>
    /// Follows the same priority as GetDisplayCache, so the overlay drawn always matches the base
    /// that was chosen.
    /// </summary>
    private void DrawLiveSpriteOverlays(
        Graphics graphics,
        Rectangle imageRect,
        bool fastMoveActive,
        bool fastMoveDisplayReady)
    {
        if (IsSpriteVisible(imageRect.Size))
        {
            DrawSpriteOverlay(graphics, imageRect);
        }
        else if (fastMoveDisplayReady)
        {
            DrawFastMoveOverlay(graphics, imageRect);
        }
        else if (fastMoveActive)
        {
            DrawFastMovePreview(graphics, imageRect);
        }
    }

    /// <summary>
    /// Imported images always get the checkerboard, matched case-insensitively. An explicit
    /// background colour turns it off; otherwise it is drawn only when any canvas effect is
    /// enabled.
    /// </summary>
    private bool ShouldDrawTransparencyCheckerboard()
    {
        if (string.Equals(
            _document.Original.CaptureAdapter,
            "imported-image",
            StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var style = GetCanvasStyle();
        if (style.BackgroundBgra.HasValue)
        {
            return false;
        }

        return style.InsetPixels > 0
            || style.ExpansionPixels > 0
            || style.AspectRatio > 0
            || style.CornerRadius > 0
            || style.FeatherRadius > 0
            || style.Shadow
            || style.Lighting.Enabled;
    }
}
