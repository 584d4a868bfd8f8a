/*
 * Runs editor work off the UI thread and commits the results on return. This covers the fast-move
 * preview bitmaps for a dragged object, the display-sized preview cache and the installed font
 * list for the quick font picker. Each method awaits RunEditorWorkerAsync and then checks the form
 * state again, such as closing, tokens, frame identity and display size. Results are stored in
 * fields only if that state is unchanged, and bitmaps that no field takes are disposed. The enums
 * at the end name the handles, gestures, layer moves and quick-style cells used across the form.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
        /// <summary>
        /// The token is compared with _livePreviewToken after each await, so results from a
        /// superseded preview are thrown away.
        /// </summary>
        private async Task PreviewMoveCapturedGeometryAsync(
            EditableProjectDocument document,
            EditableProjectDocument cleanDocument,
            AnnotationObject selected,
            ImagePixelRect crop,
            CanvasVisualStyle style,
            int token)
        {
            FastMovePreviewAssets? fastMoveAssets = null;
            Bitmap? destinationClean = null;
            // The frame and display size are captured before any await, so the worker uses the
            // same inputs and later checks can detect a change.
            var frame = _previewFrame;
            var displaySize = GetImageDisplayRect().Size;
            var cleanDestination = GetPreviewRegionDestination(
                new Rectangle(Point.Empty, displaySize),
                crop.Left,
                crop.Top,
                crop.Width,
                crop.Height);
            try
            {
                fastMoveAssets = await RunEditorWorkerAsync(() => CreateFastMoveAssets(
                    selected,
                    document,
                    cleanDocument,
                    crop,
                    frame,
                    cleanDestination,
                    style));
                // While the worker ran, the gesture may have ended, switched kind or been
                // replaced. No field owns the assets yet, so they must be disposed here.
                if (_closing || IsDisposed || token != _livePreviewToken || !_livePreviewGestureActive ||
                    _gestureKind != GestureKind.Move)
                {
                    fastMoveAssets.Value.Dispose();
                    return;
                }
                // A display-sized clean base is composed only on the CPU path, meaning there is a
                // frame, the size is cacheable and no GPU canvas is available.
                if (frame is not null && CanCacheDisplaySize(displaySize) &&
                    _gpuCanvas is not { IsAvailable: true })
                {
                    var cleanSource = fastMoveAssets.Value.Clean;
                    destinationClean = await RunEditorWorkerAsync(() =>
                        frame.ComposePreviewRegion(
                            displaySize,
                            cleanSource,
                            cleanDestination));
                }
                if (_closing || token != _livePreviewToken || !_livePreviewGestureActive)
                {
                    fastMoveAssets.Value.Dispose();
                    destinationClean?.Dispose();
                    return;
                }
                // For image layers, the preview is abandoned when CanTranslateImageLayerOverlay
                // rejects the move from the captured bounds to the current selection bounds.
                if (selected is ImageLayerAnnotation)
                {
                    var selectedBounds = GetSelected();
                    if (selectedBounds is not null &&
                        !CanTranslateImageLayerOverlay(
                            selected.Bounds.Normalize(),
                            selectedBounds.Bounds.Normalize()))
                    {
                        fastMoveAssets.Value.Dispose();
                        destinationClean?.Dispose();
                        return;
                    }
                }
                // Ownership moves here. The previous fast-move bitmaps are released before the new
                // clean and overlay bitmaps are stored.
                DisposeFastMovePreview();
                _fastMoveCleanBitmap = fastMoveAssets.Value.Clean;
                _fastMoveOverlayBitmap = fastMoveAssets.Value.Overlay;
                _fastMoveOriginalCrop = crop;
                _fastMoveOriginalBounds = selected.Bounds.Normalize();
                // The base is kept only if the display size did not change during the await.
                // Clearing destinationClean stops the following line from disposing it.
                if (destinationClean is not null &&
                    GetImageDisplayRect().Size == displaySize)
                {
                    _fastMoveDisplayBaseBitmap = destinationClean;
                    _fastMoveDisplaySize = displaySize;
                    destinationClean = null;
                }
                destinationClean?.Dispose();
                // Cleared so that the catch block cannot dispose bitmaps that the fields now own.
                fastMoveAssets = null;
                var liveSelected = GetSelected();
                if (liveSelected is not null)
                {
                    InvalidateAnnotationTransition(selected, liveSelected);
                }
            }
            catch (Exception exception)
            {
                // On failure, only the bitmaps not yet handed to fields are disposed.
                ReportEditorWorkFailure("fast-move", exception);
                fastMoveAssets?.Dispose();
                destinationClean?.Dispose();
            }
        }
        /// <summary>
        /// Renders the whole preview at display size for CPU drawing. _displayCacheRunning blocks
        /// overlapping runs, and the finally block makes up for refreshes skipped while one was
        /// running.
        /// </summary>
        private async Task RefreshDisplayPreviewCacheAsync()
        {
            if (_displayCacheRunning ||
                _closing ||
                !Visible ||
                WindowState == FormWindowState.Minimized ||
                _liveWindowResize ||
                UsesGpuPreview ||
                _previewFrame is null)
            {
                return;
            }
            var frame = _previewFrame;
            var size = GetImageDisplayRect().Size;
            // Skipped when the size cannot be cached or a bitmap of this exact size is already
            // cached.
            if (!CanCacheDisplaySize(size) ||
                (_displayPreviewBitmap is not null && _displayPreviewSize == size))
            {
                return;
            }
            _displayCacheRunning = true;
            Bitmap? rendered = null;
            try
            {
                rendered = await RunEditorWorkerAsync(
                    () => frame.ComposePreview(size));
                // The render is dropped if the frame was replaced or the size changed, and the
                // finally block disposes it.
                if (_closing || !ReferenceEquals(frame, _previewFrame) || size != GetImageDisplayRect().Size)
                {
                    return;
                }
                var previous = _displayPreviewBitmap;
                _displayPreviewBitmap = rendered;
                _displayPreviewSize = size;
                // Cleared so the finally block does not dispose the bitmap now held in
                // _displayPreviewBitmap. The old cache is disposed only after the swap.
                rendered = null;
                previous?.Dispose();
                _canvas.Invalidate(GetImageDisplayRect());
            }
            catch (Exception exception)
            {
                ReportEditorWorkFailure("display-cache", exception);
            }
            finally
            {
                rendered?.Dispose();
                _displayCacheRunning = false;
                // If the inputs changed during rendering, another refresh is queued so the cache
                // catches up.
                if (!_closing &&
                    (!ReferenceEquals(frame, _previewFrame) ||
                     size != GetImageDisplayRect().Size))
                {
                    QueueDisplayPreviewCacheRefresh();
                }
            }
        }
        private async Task OpenTextFontPickerAsync(TextAnnotation text)
        {
            string[] installed;
            // If the installed families cannot be read, the bundled annotation families are used
            // instead.
            try { installed = await EditorFontPickerDialog.InstalledFamilies(); }
            catch (Exception exception)
            { UiWorkJournal.Report("quick-font-list", exception); installed = AppTypography.AnnotationFontFamilies.ToArray(); }
            if (_closing || IsDisposed || _quickStyleBar is not QuickStyleBar bar)
            {
                return;
            }
            var current = QuickTextFamily(text);
            // The text's current family is appended when it is missing, so it can still be shown
            // as selected.
            var entries = installed.Contains(current, StringComparer.OrdinalIgnoreCase)
                ? installed : installed.Concat(new[] { current }).ToArray();
            var bundled = AppTypography.AnnotationFontFamilies.Count;
            // The divider follows the item at index bundled-1, so the first N entries are set
            // apart, where N is the count of bundled families.
            var items = entries.Select((f, i) => new QuickListItem(f, f, DividerAfter: i == bundled - 1, PreviewFamily: f)).ToList();
            var selected = items.FindIndex(i => string.Equals((string)i.Value, current, StringComparison.OrdinalIgnoreCase));
            var list = new QuickListView(_editorTheme, bar.DeviceDpi, items, selected, 252, 11, "Fonts", "Search fonts");
            var popup = new QuickPopup(_editorTheme, list, bar.DeviceDpi, "Choose font");
            list.ItemChosen += item =>
            {
                // While the popup was open, the text may have been removed or the quick controls
                // may have changed. In that case the choice is ignored.
                if (!QuickControlsValid(text))
                {
                    return;
                }
                // The snapshot is taken before the replacement so that FinishChange receives the
                // state before the change together with its label.
                var old = Snapshot();
                // The object is looked up again by id because the captured text record may be
                // stale. The with expression produces a copy that has the new family.
                var live = (TextAnnotation)_document.Objects.First(annotation => annotation.Id == text.Id);
                ReplaceObject(live with { FontFamily = (string)item.Value }, false);
                popup.Close();
                RemoveQuickStylePopup();
                RefreshQuickStyleBar();
                _canvas.Invalidate();
                RefreshLayersPanel();
                SyncInspector();
                FinishChange(old, "Change Font");
            };
            OpenQuickTextPopup(popup, QuickCell.Font);
        }
        private enum ArrowHandle { None, Start, Control1, Control2, End, LoupeSource, Bend, Rotate }
        private enum EditorWindowIcon { Minimize, Maximize, Restore, Close }
        /// <summary>
        /// The fast-move preview commits only while the gesture is still Move.
        /// </summary>
        private enum GestureKind { None, Create, Move, Resize, Marquee }
        private enum LayerMove { Up, Down, ToFront, ToBack, AcrossDevice, Drop }
        private enum LightGizmoPart { None, Light, Orbit }
        internal enum QuickCell { Small, Medium, Large, Color, Font, Face, FontSize, Effect }
        internal enum QuickSize { Small, Medium, Large }
        private enum TextEditZone { Outside, Frame, Inside }
    }
