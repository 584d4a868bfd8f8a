/*
 * Applies the annotation editor's edit commands to the in-memory document. Static helpers resize
 * an annotation from a dragged end point and return a new record built with `with`; they never
 * store anything themselves. Commands that change the document take a Snapshot first, replace
 * _document, then call RecordUndo with that snapshot and queue a preview render, so each command
 * undoes in one step. Async loaders first capture _document.Original or increment
 * _documentRequest. After their await, they drop the result if the form is closing or the document
 * was replaced in the meantime.
 */
using System.Drawing;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Rendering;
using Timer = System.Windows.Forms.Timer;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Turns a handle drag ending at `end` into a resized copy of the annotation, chosen by its
    /// runtime type. Rectangle-like shapes keep their top-left fixed and grow toward `end` with a
    /// per-type minimum, so dragging past the anchor does not flip them. For example, a rectangle
    /// at Left 10 dragged to X 5 gets width Max(3, -5) = 3. Lines and rulers just move End.
    /// </summary>
    private static AnnotationObject ResizeAnnotation(
        AnnotationObject annotation,
        AnnotationPoint end,
        ArrowHandle arrowHandle)
    {
        // For arrows, `arrowHandle` chooses which point moves, and any handle not listed moves
        // End. A counter's diameter is twice the larger axis distance from its center, clamped to
        // 16..512: center (100,100) and end (130,110) give Max(30,10)*2 = 60. Types not listed
        // come back unchanged.
        return annotation switch
        {
            RectangleAnnotation rectangle => rectangle with
            {
                Rect = new AnnotationRect(
                    rectangle.Bounds.Left,
                    rectangle.Bounds.Top,
                    Math.Max(3, end.X - rectangle.Bounds.Left),
                    Math.Max(3, end.Y - rectangle.Bounds.Top)),
            },
            EllipseAnnotation ellipse => ellipse with
            {
                Rect = new AnnotationRect(
                    ellipse.Bounds.Left,
                    ellipse.Bounds.Top,
                    Math.Max(3, end.X - ellipse.Bounds.Left),
                    Math.Max(3, end.Y - ellipse.Bounds.Top)),
            },
            TextAnnotation text => ResizeTextFromCorner(text, new AnnotationPoint(text.Bounds.Right, text.Bounds.Bottom), end),
            LineAnnotation line => line with { End = end },
            ArrowAnnotation arrow => arrowHandle switch
            {
                ArrowHandle.Start => MoveArrowEnds(arrow, end, arrow.End),
                ArrowHandle.Bend => WithArrowBend(arrow, end),
                ArrowHandle.Control1 => arrow with { Control1 = end },
                ArrowHandle.Control2 => arrow with { Control2 = end },
                _ => MoveArrowEnds(arrow, arrow.Start, end),
            },
            FreehandAnnotation freehand => ResizeFreehand(freehand, end),
            HighlightAnnotation highlight => highlight with
            {
                Rect = ResizeRectFromTopLeft(highlight.Bounds, end, 3, 3),
            },
            CounterAnnotation counter => counter with
            {
                Diameter = Math.Clamp(
                    Math.Max(Math.Abs(end.X - counter.Center.X), Math.Abs(end.Y - counter.Center.Y)) * 2,
                    16,
                    512),
            },
            CursorAnnotation cursor => ResizeCursor(cursor, end),
            PrivacyAnnotation privacy => privacy with
            {
                Rect = ResizeRectFromTopLeft(privacy.Bounds, end, 4, 4),
            },
            SpotlightAnnotation spotlight => spotlight with
            {
                Rect = ResizeRectFromTopLeft(spotlight.Bounds, end, 4, 4),
            },
            LoupeAnnotation loupe => ResizeLoupe(loupe, end, arrowHandle),
            RulerAnnotation ruler => ruler with { End = end },
            ImageLayerAnnotation image => image with
            {
                Rect = ResizeRectFromTopLeft(image.Bounds, end, 24, 24),
            },
            _ => annotation,
        };
    }

    private static CursorAnnotation ResizeCursor(CursorAnnotation cursor, AnnotationPoint end)
    {
        // The fractions give where the hotspot sits within the cursor's size, so (1 - fraction) *
        // size is the span from the hotspot to the far edge.
        var (hotFx, hotFy) = CursorAnnotation.HotspotFraction(cursor.Shape);
        // Solves for the size at which the far edge reaches `end`. For example, hotFx 0, hotspot X
        // 50 and end X 98 give 48. The 0.1 floor keeps the divisor away from zero when the hotspot
        // lies at the far edge. The larger axis result wins and is clamped to 24..512.
        double size = Math.Max(
            (end.X - cursor.Hotspot.X) / Math.Max(0.1, 1 - hotFx),
            (end.Y - cursor.Hotspot.Y) / Math.Max(0.1, 1 - hotFy));
        return cursor with { Size = Math.Clamp(size, 24, 512) };
    }

    // The source handle moves the loupe's capture area; the lens corner handle keeps the
    // lens' top-left corner fixed and resizes along the drag, keeping the zoom factor.
    private static LoupeAnnotation ResizeLoupe(
        LoupeAnnotation loupe,
        AnnotationPoint end,
        ArrowHandle handle)
    {
        // Dragging the source handle recenters the capture rectangle on `end` and keeps its size.
        // A 40x20 source dropped at (100,50) becomes (80,40,40,20).
        if (handle == ArrowHandle.LoupeSource)
        {
            var source = loupe.SourceRect.Normalize();
            return loupe with
            {
                SourceRect = new AnnotationRect(end.X - source.Width / 2, end.Y - source.Height / 2, source.Width, source.Height),
            };
        }

        var lens = loupe.LensRect.Normalize();
        // Clamps the dragged corner to at least one unit right of and below the fixed top-left
        // corner, so the lens cannot collapse or invert.
        var anchored = new AnnotationPoint(Math.Max(end.X, lens.Left + 1), Math.Max(end.Y, lens.Top + 1));
        // DragLoupeLens builds the new lens from the fixed corner to the clamped point, limited by
        // the loupe shape and ViewZoomMax. The current ZoomFactor is passed through unchanged.
        return WithLoupeLens(
            loupe,
            DragLoupeLens(new AnnotationPoint(lens.Left, lens.Top), anchored, loupe.Shape, ViewZoomMax),
            loupe.ZoomFactor);
    }

    /// <summary>
    /// Reapplies the current lens rectangle with a new zoom and leaves any derived geometry to
    /// WithLoupeLens.
    /// </summary>
    private static LoupeAnnotation ResizeLoupeForZoom(LoupeAnnotation loupe, double zoom)
    {
        return WithLoupeLens(loupe, loupe.LensRect, zoom);
    }

    private static AnnotationRect ResizeRectFromTopLeft(AnnotationRect bounds, AnnotationPoint end, double minimumWidth, double minimumHeight)
    {
        // Negative or tiny drags snap to the minimums. Bounds (10,10) dragged to (5,40) with
        // minimums 4 give (10,10,4,30).
        return new AnnotationRect(bounds.Left, bounds.Top, Math.Max(minimumWidth, end.X - bounds.Left), Math.Max(minimumHeight, end.Y - bounds.Top));
    }

    private static FreehandAnnotation ResizeFreehand(FreehandAnnotation freehand, AnnotationPoint end)
    {
        var bounds = freehand.Bounds.Normalize();
        // A stroke with near-zero width or height would need a huge or infinite scale factor, so
        // it is returned unchanged.
        if (bounds.Width < 0.5 || bounds.Height < 0.5)
        {
            return freehand;
        }

        var width = Math.Max(3, end.X - bounds.Left);
        var height = Math.Max(3, end.Y - bounds.Top);
        // Scales every point about the normalized top-left corner. Bounds (0,0,10,20) dragged to
        // (20,10) give scales 2 and 0.5, so point (5,20) becomes (10,10).
        var scaleX = width / bounds.Width;
        var scaleY = height / bounds.Height;
        return freehand with
        {
            Points = freehand.Points.Select(point => new AnnotationPoint(
                bounds.Left + ((point.X - bounds.Left) * scaleX),
                bounds.Top + ((point.Y - bounds.Top) * scaleY))).ToArray(),
        };
    }

    /// <summary>
    /// Closes any open text edit and commits an open inspector continuous edit before reading the
    /// stack. The current state goes onto Redo before the popped Undo entry is restored, so Redo
    /// can return to it. The continuous edit is reopened afterwards so later inspector changes keep
    /// being tracked.
    /// </summary>
    private void Undo()
    {
        EndTextEdit();
        var continuedInspectorEdit = SettleInspectorContinuousEdit();
        if (_editorState.Undo.Count == 0)
        {
            return;
        }

        _editorState.Redo.Push(Snapshot());
        Restore(_editorState.Undo.Pop());
        if (continuedInspectorEdit)
        {
            BeginInspectorContinuousEdit();
        }
    }

    /// <summary>
    /// Mirror of Undo: the current state moves to the Undo stack and the top Redo snapshot is
    /// restored, with the same text-edit and inspector handling around it.
    /// </summary>
    private void Redo()
    {
        EndTextEdit();
        var continuedInspectorEdit = SettleInspectorContinuousEdit();
        if (_editorState.Redo.Count == 0)
        {
            return;
        }

        _editorState.Undo.Push(Snapshot());
        Restore(_editorState.Redo.Pop());
        if (continuedInspectorEdit)
        {
            BeginInspectorContinuousEdit();
        }
    }

    /// <summary>
    /// Returns whether an inspector continuous edit was open, meaning _inspectorEditBefore was set,
    /// committing it if so. Callers use the result to decide whether to reopen one.
    /// </summary>
    private bool SettleInspectorContinuousEdit()
    {
        if (_inspectorEditBefore is null)
        {
            return false;
        }

        CommitInspectorContinuousEdit();
        return true;
    }

    private void Restore(EditorSnapshot snapshot)
    {
        // Only crop bounds, objects and canvas style come from the snapshot; every other document
        // field, including Original, is kept.
        _document = _document with
        {
            CropBounds = snapshot.CropBounds,
            Objects = snapshot.Objects,
            CanvasStyle = snapshot.CanvasStyle,
        };
        _editorState.SelectedId = null;
        // The selection is cleared, because the restored object list may not contain the old id.
        // The base image counts as selected only while the Select tool is active.
        _editorState.BaseImageSelected = _editorState.Tool == EditorTool.Select;
        SyncInspector();
        RefreshLayersPanel(refreshContext: true);
        QueuePreviewRender(commit: true);
        RefreshHeaderHistoryState();
        RefreshHeaderDocumentState();
    }

    private void CopyObject()
    {
        var selection = GetSelectedObjects();
        // Stores the selection list itself, or null when empty, so the paste commands treat an
        // empty copy as nothing copied.
        _clipboardAnnotations = selection.Count == 0 ? null : selection;
        UpdateToolStatus(selection.Count == 0 ? "Nothing selected to copy." : selection.Count == 1 ? "Annotation copied." : $"{selection.Count} annotations copied.", true);
    }

    private void DuplicateSelectedObject()
    {
        var selection = GetSelectedObjects();
        if (selection.Count == 0)
        {
            UpdateToolStatus("Nothing selected to duplicate.", true);
            return;
        }

        // The snapshot is taken before AddObjects, so a single undo removes every duplicate.
        var before = Snapshot();
        AddObjects(selection);
        RecordUndo(before);
        QueuePreviewRender();
        UpdateToolStatus("Layer duplicated.", true);
    }

    /// <summary>
    /// A clipboard image takes priority over copied annotations. Copied annotations are pasted only
    /// when TryPasteClipboardImageAsync reports that no image was there.
    /// </summary>
    private async void PasteObject()
    {
        if (await TryPasteClipboardImageAsync())
        {
            return;
        }

        // Reads the field into a local once, so the emptiness check and AddObjects see the same
        // list.
        var clipboard = _clipboardAnnotations;
        if (clipboard is not { Count: > 0 })
        {
            UpdateToolStatus("Clipboard does not contain an image and no GaldaVio object has been copied.", true);
            return;
        }

        var before = Snapshot();
        AddObjects(clipboard);
        RecordUndo(before);
        QueuePreviewRender(commit: true);
    }

    /// <summary>
    /// Reverses PasteObject's priority: copied annotations are pasted first, and only when there
    /// are none does it fall back to PasteObject, which is not awaited.
    /// </summary>
    private void PasteCopiedLayer()
    {
        var clipboard = _clipboardAnnotations;
        if (clipboard is not { Count: > 0 })
        {
            PasteObject();
            return;
        }
        var before = Snapshot();
        AddObjects(clipboard);
        RecordUndo(before);
        QueuePreviewRender();
        UpdateToolStatus("Copied layer pasted.", true);
    }

    /// <summary>
    /// Returns false only when the clipboard has no image or returns null. An import that failed or
    /// was discarded still returns true, so the caller does not go on to paste annotations.
    /// </summary>
    private async Task<bool> TryPasteClipboardImageAsync()
    {
        try
        {
            if (!Clipboard.ContainsImage())
            {
                return false;
            }

            using var image = Clipboard.GetImage();
            if (image is null)
            {
                return false;
            }

            // The current Original is remembered so that a layer decoded for a document replaced
            // during the awaits is thrown away.
            var source = _document.Original;
            // The operation token is held until the method returns and is disposed after the layer
            // is added or dropped.
            using var token = await BeginImageLayerOperationAsync();
            // Encoding the clipboard image and loading the layer run on a worker. `image` stays
            // undisposed until this await completes, because it is disposed at the end of the
            // enclosing scope.
            var imported = await RunEditorWorkerAsync(() => ImportedImageLoader.LoadLayer(EncodeClipboardImage(image)), dedicatedThread: false);
            if (!_closing && ReferenceEquals(source, _document.Original))
            {
                AddImportedImageLayer(imported, "Clipboard image pasted as an editable layer.");
            }
            return true;
        }
        catch (Exception ex)
        {
            ReportEditorWorkFailure("clipboard-paste", ex);
            // During shutdown the failure is only reported, not shown in the status bar.
            if (_closing)
            {
                return true;
            }
            UpdateToolStatus("Clipboard image could not be imported: " + ex.Message, true);
            return true;
        }
    }

    private void BringForward() => ReorderSelected(toFront: true);

    private void SendBackward() => ReorderSelected(toFront: false);

    /// <summary>
    /// Acts only on the single object from GetSelected and sends it straight to the front or back
    /// through MoveLayer. It does nothing when nothing is selected.
    /// </summary>
    private void ReorderSelected(bool toFront)
    {
        if (GetSelected() is { } selected)
        {
            MoveLayer(selected.Id, toFront ? LayerMove.ToFront : LayerMove.ToBack);
        }
    }

    private async void SaveProject()
    {
        // The dialog is created outside the try blocks and disposed in the outer finally, so a
        // cancelled dialog is released too.
        var dialog = new SaveFileDialog
        {
            AutoUpgradeEnabled = true,
            Filter = "GaldaVio Editable Project (*.galdavio)|*.galdavio",
            DefaultExt = "galdavio",
            AddExtension = true,
            FileName = SanitizeFriendlyFileName(_editorFileName) + ".galdavio",
            OverwritePrompt = true,
        };

        try
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                UpdateToolStatus("Saving Editable Project…", true);
                // The busy state is cleared in its own finally, so it is reset before the catch
                // below shows a failed save.
                SetEditorBusy(true);
                try
                {
                    await SaveEditorDocumentAsync(dialog.FileName);
                }
                finally
                {
                    SetEditorBusy(false);
                }
                UpdateToolStatus("Editable Project saved.", true);
                await ShowEditorSuccessAsync();
            }
            catch (Exception ex)
            {
                // When the form is closing, the error is logged but no dialog opens on the closing
                // window.
                ReportEditorWorkFailure("document-action", ex);
                if (_closing)
                {
                    return;
                }
                EditorNoticeDialog.Show(
                    this,
                    ex.Message,
                    "Project save unavailable",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    _editorTheme);
            }
        }
        finally
        {
            dialog.Dispose();
        }
    }

    private async void OpenProject()
    {
        var dialog = new OpenFileDialog
        {
            AutoUpgradeEnabled = true,
            Filter = "GaldaVio Editable Project (*.galdavio)|*.galdavio",
            CheckFileExists = true,
            Multiselect = false,
        };

        try
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                UpdateToolStatus("Opening Editable Project…", true);
                // Each open or import increments the shared request counter, so a slower, earlier
                // load that finishes later fails the check below and is discarded.
                var request = ++_documentRequest;
                var path = dialog.FileName;
                var document = await LoadEditorDocumentAsync(path, _editorLifetime.Token);
                if (_closing || request != _documentRequest)
                {
                    return;
                }

                // The whole document is replaced, so undo and redo are cleared, since their
                // snapshots describe the previous document. The base image starts selected.
                _document = document;
                _canvasBackgroundImageSourcePath = null;
                _editorState.Undo.Clear();
                _editorState.Redo.Clear();
                _editorState.SelectedId = null;
                _editorState.BaseImageSelected = true;
                EnterSelectionMode();
                SyncInspector();
                RefreshLayersPanel(refreshContext: true);
                QueuePreviewRender(commit: true);
                // Called after the new document is in place, so the saved baseline matches what
                // was just loaded.
                ResetEditorSavedBaseline(renameFromSource: true);
                UpdateToolStatus("Editable Project opened.", true);
            }
            catch (Exception ex)
            {
                ReportEditorWorkFailure("document-action", ex);
                if (_closing)
                {
                    return;
                }
                EditorNoticeDialog.Show(
                    this,
                    ex.Message,
                    "Project open unavailable",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    _editorTheme);
            }
        }
        finally
        {
            dialog.Dispose();
        }
    }

    private async void ImportImage()
    {
        var dialog = new OpenFileDialog
        {
            AutoUpgradeEnabled = true,
            Filter = "Images (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };

        try
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                UpdateToolStatus("Importing image…", true);
                // Shares _documentRequest with OpenProject, so when an open and an import overlap,
                // only the one started last is applied.
                var request = ++_documentRequest;
                var path = dialog.FileName;
                // The image becomes a new project that replaces the current one, not a layer.
                // Loading runs on a worker.
                var document = await RunEditorWorkerAsync(() => ImportedImageLoader.Load(path), dedicatedThread: false);
                if (_closing || request != _documentRequest)
                {
                    return;
                }
                _document = document;
                _canvasBackgroundImageSourcePath = null;
                _editorState.Undo.Clear();
                _editorState.Redo.Clear();
                _editorState.SelectedId = null;
                _editorState.BaseImageSelected = true;
                EnterSelectionMode();
                SyncInspector();
                RefreshLayersPanel(refreshContext: true);
                QueuePreviewRender(commit: true);
                ResetEditorSavedBaseline(renameFromSource: true);
                UpdateToolStatus("Image imported as a new editable project.", true);
            }
            catch (Exception ex)
            {
                ReportEditorWorkFailure("document-action", ex);
                if (_closing)
                {
                    return;
                }
                EditorNoticeDialog.Show(
                    this,
                    ex.Message,
                    "Image import unavailable",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    _editorTheme);
            }
        }
        finally
        {
            dialog.Dispose();
        }
    }

    private async void AddImageLayer()
    {
        var dialog = new OpenFileDialog
        {
            AutoUpgradeEnabled = true,
            Filter = "Images (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = true,
        };

        try
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                UpdateToolStatus(dialog.FileNames.Length == 1 ? "Adding image layer…" : "Adding image layers…", true);
                // Unlike the open and import commands, staleness is checked by comparing the
                // reference of Original, because layers are added to the existing document, not a
                // replacement.
                var source = _document.Original;
                var paths = dialog.FileNames;
                using var token = await BeginImageLayerOperationAsync();
                // If any file fails to load, the exception leaves ToArray, so none of the chosen
                // images are added.
                var layers = await RunEditorWorkerAsync(
                    () => paths.Select(ImportedImageLoader.LoadLayer).ToArray(),
                    dedicatedThread: false);
                if (_closing || !ReferenceEquals(source, _document.Original))
                {
                    return;
                }
                AddImportedImageLayers(
                    layers,
                    layers.Length == 1 ? "Image added as an editable layer." : $"{layers.Length} images added as editable layers.");
            }
            catch (Exception ex)
            {
                ReportEditorWorkFailure("document-action", ex);
                if (_closing)
                {
                    return;
                }
                EditorNoticeDialog.Show(
                    this,
                    ex.Message,
                    "Image layer unavailable",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    _editorTheme);
            }
        }
        finally
        {
            dialog.Dispose();
        }
    }

    private void AddImportedImageLayer(ImportedImageLayer layer, string status)
    {
        // Wraps one layer in a one-element list so single and multiple imports share the same
        // placement and undo path.
        AddImportedImageLayers([layer], status);
    }

    private async void CanvasDragDrop(object? sender, DragEventArgs eventArgs)
    {
        // Non-file drops and drops without data are ignored silently.
        if (eventArgs.Data?.GetData(DataFormats.FileDrop) is not string[] dropped)
        {
            return;
        }

        // Only paths with supported extensions are loaded, and a drop with none of them does
        // nothing.
        var imageFiles = dropped.Where(IsSupportedImageLayerPath).ToArray();
        if (imageFiles.Length == 0)
        {
            return;
        }

        // Place the dropped image where it was released whenever the drop lands on the
        // canvas; off-canvas drops fall back to the default cascade.
        AnnotationPoint? anchor = null;
        // Drop coordinates arrive in screen space and are converted to canvas client space, then
        // to source image space.
        var clientPoint = _canvas.PointToClient(new Point(eventArgs.X, eventArgs.Y));
        if (TryClientToSource(clientPoint, out var source))
        {
            anchor = source;
        }

        try
        {
            UpdateToolStatus(imageFiles.Length == 1 ? "Adding dropped image…" : "Adding dropped images…", true);
            // Same staleness guard as AddImageLayer: if the document was replaced while the files
            // were loading, the layers are dropped.
            var expected = _document.Original;
            using var token = await BeginImageLayerOperationAsync();
            var layers = await RunEditorWorkerAsync(
                () => imageFiles.Select(ImportedImageLoader.LoadLayer).ToArray(),
                dedicatedThread: false);
            if (_closing || !ReferenceEquals(expected, _document.Original))
            {
                return;
            }
            AddImportedImageLayers(
                layers,
                layers.Length == 1 ? "Dropped image added as an editable layer." : $"{layers.Length} dropped images added as editable layers.",
                anchor);
        }
        catch (Exception ex)
        {
            ReportEditorWorkFailure("image", ex);
            if (_closing)
            {
                return;
            }
            EditorNoticeDialog.Show(
                this,
                ex.Message,
                "Image drop unavailable",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning,
                _editorTheme);
        }
    }

    private void CanvasDragEnter(object? sender, DragEventArgs eventArgs)
    {
        var dropped = eventArgs.Data?.GetData(DataFormats.FileDrop) as string[];
        // Offers a copy effect when at least one dropped path has a supported extension, matching
        // the filter used on drop.
        eventArgs.Effect = dropped?.Any(IsSupportedImageLayerPath) == true
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private static bool IsSupportedImageLayerPath(string path)
    {
        // Matching is case-insensitive. A path with no extension gives an empty string and is
        // rejected.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".webp";
    }

    /// <summary>
    /// Adds every layer in one undo step, centered on `anchor` or on the expanded canvas workspace.
    /// Each layer is offset 22 units per index, capped at 8 steps (176), so batches cascade.
    /// </summary>
    private void AddImportedImageLayers(
        IReadOnlyList<ImportedImageLayer> layers,
        string status,
        AnnotationPoint? anchor = null)
    {
        if (layers.Count == 0)
        {
            return;
        }

        var before = Snapshot();
        var workspace = GetExpandedCanvasCrop(_document);
        var updated = _document.Objects.ToList();
        System.Guid? firstId = null;
        for (var index = 0; index < layers.Count; index++)
        {
            var layer = layers[index];
            // Example: workspace (0,0,800,600), no anchor, a 200x100 layer at index 1: x = 400 -
            // 100 + 22 = 322, y = 300 - 50 + 22 = 272.
            var origin = Math.Min(index, 8) * 22.0;
            var centerX = anchor?.X ?? (workspace.Left + workspace.Width / 2.0);
            var centerY = anchor?.Y ?? (workspace.Top + workspace.Height / 2.0);
            // The upper bound never drops below Left, so a layer wider than the workspace is
            // pinned to its left edge instead of making Clamp throw.
            var x = Math.Clamp(centerX - layer.Width / 2.0 + origin, workspace.Left, Math.Max(workspace.Left, workspace.Right - layer.Width));
            var y = Math.Clamp(centerY - layer.Height / 2.0 + origin, workspace.Top, Math.Max(workspace.Top, workspace.Bottom - layer.Height));
            var id = System.Guid.NewGuid();
            // The image entry name comes from the new id, which ties the layer to its stored PNG
            // bytes. A border is only applied when the default border setting is on, with a width
            // of at least 1.
            var imageLayer = new ImageLayerAnnotation(
                id,
                new AnnotationRect(x, y, layer.Width, layer.Height),
                EditableProjectStore.GetImageEntryName(id),
                layer.Width,
                layer.Height,
                _editorState.DefaultColorBgra,
                _editorState.DefaultImageBorder ? Math.Max(1, _editorState.DefaultStrokeWidth) : 0,
                _editorState.DefaultImageShadow,
                _legacyInspectorBuiltDpi,
                14,
                8,
                8)
            {
                OpacityAlpha = _editorState.DefaultOpacityAlpha,
                FeatherRadius = _editorState.DefaultFeatherRadius,
                CornerRadius = _editorState.DefaultCornerRadius,
                EncodedPng = layer.PngBytes,
            };
            updated.Add(imageLayer);
            // Overwritten on every pass, so the last added layer ends up selected.
            firstId = id;
        }

        _document = _document with { Objects = updated.ToArray() };
        // SyncPasteExpansion runs before RecordUndo, and RecordUndo is told this through
        // pasteExpansionSynchronized.
        SyncPasteExpansion();
        _editorState.SelectedId = firstId;
        _editorState.BaseImageSelected = false;
        EnterSelectionMode();
        RecordUndo(before, pasteExpansionSynchronized: true);
        RefreshLayersPanel(refreshContext: true);
        QueuePreviewRender(commit: true);
        UpdateToolStatus(status, true);
    }
}
