/*
 * Runs the editor's rendering, saving, loading and export writes off the UI thread, tracking each
 * task so that closing can cancel and wait for it. The first preview can start early on a
 * dedicated thread. PrepareFirstPreviewAsync adopts that early result only when the document and
 * recipe still match, builds bitmaps and GPU pixels from it, and flags a refinement that
 * QueueFirstPreviewRefinement posts after the first paint. Worker helpers add tasks to
 * _editorWorkers and remove them when they finish. One lifetime token cancels them all, and a
 * worker that is cancelled disposes its own result. Project saves and image-layer operations are
 * chained through stored tasks so they run in order. The command palette is also built here.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// The document and recipe are returned with the frame so TakeEarlyFirstPreviewAsync can check
    /// that they still match.
    /// </summary>
    private void StartEarlyFirstPreviewRender()
    {
        EditableProjectDocument document = _document;
        ExportRecipe recipe = CreateEditorPreviewRecipe();
        _earlyFirstPreview = RunEditorWorkerAsync(
            () => (document, recipe, RenderFirstPreview(document, recipe)),
            dedicatedThread: true);
    }

    /// <summary>
    /// An empty, uncropped document in the default style skips the render session and transforms
    /// the original directly at 1x. Every other document goes through _renderSession.
    /// </summary>
    private RenderedFrame RenderFirstPreview(EditableProjectDocument document, ExportRecipe recipe) =>
        document.Objects.Count == 0 &&
        document.CropBounds == ImagePixelRect.WholeFrame(document.Original) &&
        (document.CanvasStyle ?? CanvasVisualStyle.Default) == CanvasVisualStyle.Default
            ? ImageTransformPipeline.Render(
                document.Original,
                recipe with { Scale = ExportScale.OneX })
            : _renderSession.Render(document, recipe);

    private async Task<RenderedFrame?> TakeEarlyFirstPreviewAsync(
        EditableProjectDocument document,
        ExportRecipe recipe)
    {
        Task<(EditableProjectDocument Document, ExportRecipe Recipe, RenderedFrame Frame)>? early = _earlyFirstPreview;
        // Clearing the field means the early task is consumed at most once.
        _earlyFirstPreview = null;
        if (early is null)
        {
            return null;
        }

        try
        {
            (EditableProjectDocument earlyDocument, ExportRecipe earlyRecipe, RenderedFrame frame) =
                await early;
            // The document must be the same instance and the recipe must compare equal; otherwise
            // null forces a fresh render. Cancellation still propagates, but other failures also
            // return null so the caller renders again.
            return ReferenceEquals(earlyDocument, document) && earlyRecipe == recipe ? frame : null;
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            return null;
        }
    }

    internal async Task PrepareFirstPreviewAsync()
    {
        EditableProjectDocument document = _document;
        ExportRecipe recipe = CreateEditorPreviewRecipe();
        // The display size is read on the UI thread before the work moves to the worker.
        Size size = GetImageDisplayRect().Size;
        RenderedFrame? early = await TakeEarlyFirstPreviewAsync(document, recipe);
        (RenderedFrame frame, Bitmap bitmap, Bitmap? displayBitmap, BgraFrame? gpuPixels) =
        await RunEditorWorkerAsync(() =>
        {
            RenderedFrame frame = early ?? RenderFirstPreview(document, recipe);
            Bitmap bitmap = ToBitmap(frame);
            Bitmap? displayBitmap = null;
            try
            {
                // A scaled display copy is made only when it fits the CanCacheDisplaySize limit.
                if (CanCacheDisplaySize(size))
                {
                    displayBitmap = ScaleBitmap(bitmap, size, System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic);
                }

                BgraFrame? gpuPixels = _gpuCanvas is null
                    ? null
                    : EditorGpuCanvasHost.PrepareUploadPixels(frame.BgraPixels, frame.Width, frame.Height);
                return (frame, bitmap, displayBitmap, gpuPixels);
            }
            catch
            {
                bitmap.Dispose();
                displayBitmap?.Dispose();
                throw;
            }
        }, dedicatedThread: true);
        // These assignments run after the await, back on the caller's context.
        _previewFrame = frame;
        _previewBitmap = bitmap;
        _displayPreviewBitmap = displayBitmap;
        _displayPreviewSize = displayBitmap?.Size ?? Size.Empty;
        _gpuCanvas?.SetPreviewPixels(bitmap, gpuPixels);
        // This flag is consumed once by QueueFirstPreviewRefinement.
        _firstPreviewRefinementPending = true;
    }

    private void QueueFirstPreviewRefinement()
    {
        if (!_firstPreviewRefinementPending || _closing || !IsHandleCreated)
        {
            return;
        }

        // The flag is cleared before posting, so at most one refinement is queued per first
        // preview.
        _firstPreviewRefinementPending = false;
        // Finish the initial paint before starting CPU filters, text, or
        // display caches. The premium first frame remains authoritative.
        BeginInvoke(new Action(() =>
        {
            if (_closing)
            {
                return;
            }

            // Flat projects intentionally reuse the first premium frame. Only
            // real effects or an explicit scale request should replace it.
            if (_previewFrame?.Recipe.Scale != _editorState.OutputScale)
            {
                QueuePreviewRender(commit: false);
            }

            // The display cache and upscaler refresh are queued even when the frame is kept.
            QueueDisplayPreviewCacheRefresh();
            ScheduleUpscalerPreviewRefresh();
        }));
    }

    /// <summary>
    /// The caller may ignore the returned task because ObserveEditorWorkerAsync reports its
    /// failure.
    /// </summary>
    private Task StartEditorWorker(Action work, string operation)
    {
        Task task = Task.Run(work, _editorLifetime.Token);
        _editorWorkers.Add(task);
        ObserveEditorWorkerAsync(task, operation);
        return task;
    }

    /// <summary>
    /// This method is async void, so every exception is caught here and none escapes. The finally
    /// block takes the task out of the tracked set even when the task fails.
    /// </summary>
    private async void ObserveEditorWorkerAsync(Task task, string operation)
    {
        try
        {
            await task;
        }
        catch (Exception failure)
        {
            ReportEditorWorkFailure(operation, failure);
        }
        finally
        {
            _editorWorkers.Remove(task);
        }
    }

    private async Task<T> RunEditorWorkerAsync<T>(
        Func<T> work,
        bool dedicatedThread = false)
    {
        CancellationToken cancellation = _editorLifetime.Token;
        // Cancellation is checked only after the work returns. A result that is no longer wanted
        // is disposed before throwing, so no bitmap outlives a cancelled request.
        Func<T> guardedWork = () =>
        {
            T result = work();
            if (cancellation.IsCancellationRequested)
            {
                DisposeWorkerResult(result);
                cancellation.ThrowIfCancellationRequested();
            }

            return result;
        };
        // LongRunning asks the default scheduler for a dedicated thread instead of a pool thread,
        // which suits the long first-preview renders.
        Task<T> task = dedicatedThread
            ? Task.Factory.StartNew(
                guardedWork,
                cancellation,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default)
            : Task.Run(guardedWork, cancellation);
        // The task is tracked only while it is being awaited, so DrainEditorWorkersAsync and
        // ReleaseEditorWorkers can see it.
        _editorWorkers.Add(task);
        try
        {
            return await task;
        }
        finally
        {
            _editorWorkers.Remove(task);
        }
    }

    // Preview cancellation is cooperative; a suppressed stale worker must not
    // retain its finished composite beyond this callback.
    private static void DisposeWorkerResult(object? result)
    {
        // Disposes a result of any shape. A tuple such as (Bitmap, Bitmap?) is walked element by
        // element, and a null element fails the pattern and is skipped.
        if (result is IDisposable disposable)
        {
            disposable.Dispose();
            return;
        }

        if (result is System.Runtime.CompilerServices.ITuple tuple)
        {
            for (int index = 0; index < tuple.Length; index++)
            {
                DisposeWorkerResult(tuple[index]);
            }
        }
    }

    /// <summary>
    /// Chains image-layer operations. Each call replaces _imageLayerOrder with its own completion
    /// source and waits for the previous one, so the next caller waits until finished completes.
    /// finished is handed to the returned lease.
    /// </summary>
    private async Task<IDisposable> BeginImageLayerOperationAsync()
    {
        Task previous = _imageLayerOrder;
        // RunContinuationsAsynchronously stops the next waiter's continuation from running inline
        // inside the completing call.
        TaskCompletionSource finished = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _imageLayerOrder = finished.Task;
        try
        {
            await previous.WaitAsync(_editorLifetime.Token);
            return new AnnotationEditorOperationLease(finished);
        }
        catch
        {
            // If waiting fails or is cancelled, this slot is completed anyway so later operations
            // are not blocked forever.
            finished.TrySetResult();
            throw;
        }
    }

    private async Task<T> RunEditorStaOperationAsync<T>(Func<Task<T>> operation)
    {
        // The operation starts on the calling thread rather than through Task.Run, and the task is
        // only tracked.
        Task<T> task = operation();
        _editorWorkers.Add(task);
        try
        {
            return await task;
        }
        finally
        {
            _editorWorkers.Remove(task);
        }
    }

    private async Task WriteEditorExportAsync(string path, byte[] bytes)
    {
        CancellationToken cancellation = _editorLifetime.Token;
        // AtomicFileWriter runs on the pool under the lifetime token, and the task is tracked
        // while it runs.
        Task task = Task.Run(
            () => AtomicFileWriter.WriteAsync(path, bytes, cancellation),
            cancellation);
        _editorWorkers.Add(task);
        try
        {
            await task;
        }
        finally
        {
            _editorWorkers.Remove(task);
        }
    }

    private async Task SaveEditorDocumentAsync(string path)
    {
        EditableProjectDocument document = _document;
        EditorSnapshot snapshot = Snapshot();
        string fileName = _editorFileName;
        CancellationToken cancellation = _editorLifetime.Token;
        // The previous save is captured before _projectSaveOrder is replaced, so each save waits
        // for the one before it.
        Task previous = _projectSaveOrder;
        Task task = Task.Run(async () =>
        {
            try
            {
                // An autosave can still be atomically writing when a manual
                // save starts. Serializing here preserves last-write-wins.
                await previous.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The earlier save reports its own failure; this save decides
                // only by its own completion below.
            }

            // Cancellation is checked again after waiting, so a save queued behind others does not
            // start once the editor is closing.
            cancellation.ThrowIfCancellationRequested();
            await EditableProjectStore.SaveAsync(
                document,
                path,
                cancellation).ConfigureAwait(false);
        }, cancellation);
        _projectSaveOrder = task;
        _editorWorkers.Add(task);
        try
        {
            await task;
            cancellation.ThrowIfCancellationRequested();
            // A revertible in-place project item must not clear dirty state for
            // a different working master that was opened while this save ran.
            if (!ReferenceEquals(document.Original, _document.Original))
            {
                return;
            }

            // The snapshot and file name were captured before saving began, so edits made during
            // the save still count as unsaved.
            _lastSavedEditorSnapshot = snapshot;
            _lastSavedEditorFileName = fileName;
            RefreshHeaderDocumentState();
        }
        finally
        {
            _editorWorkers.Remove(task);
        }
    }

    private async Task<EditableProjectDocument> LoadEditorDocumentAsync(
        string path,
        CancellationToken cancellation)
    {
        // Loading is tracked like other workers, so closing waits for it and the token can cancel
        // it.
        Task<EditableProjectDocument> task = Task.Run(
            () => EditableProjectStore.LoadAsync(path, cancellation),
            cancellation);
        _editorWorkers.Add(task);
        try
        {
            return await task;
        }
        finally
        {
            _editorWorkers.Remove(task);
        }
    }

    private Task QueueSettingsWriteAsync()
    {
        // The save timer is stopped before the write starts.
        _editorSettingsSaveTimer.Stop();
        Task write = SettingsGate.SaveAsync(_settings);
        _editorSettingsWrite = ObserveSettingsWriteAsync(write);
        return _editorSettingsWrite;
    }

    /// <summary>
    /// Failures are reported to the journal and not rethrown, so the stored _editorSettingsWrite
    /// task never faults.
    /// </summary>
    private static async Task ObserveSettingsWriteAsync(Task write)
    {
        try
        {
            await write.ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            UiWorkJournal.Report("annotation-settings", failure);
        }
    }

    private void ReportEditorWorkFailure(string operation, Exception failure)
    {
        // A cancellation that happens while closing is expected and is not reported.
        if (failure is OperationCanceledException && _closing)
        {
            return;
        }

        UiWorkJournal.Report("annotation-" + operation, failure);
    }

    private static byte[] EncodeClipboardImage(Image image)
    {
        using MemoryStream stream = new();
        // The image is encoded as PNG and the stream's bytes are returned.
        image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    private async Task PrepareLivePreviewBaseAsync(
        int token,
        RenderedFrame frame,
        Size displaySize,
        bool gpu)
    {
        // These locals own the bitmaps until they are adopted. Each one is set to null once
        // adopted, so the finally block disposes only what was not taken.
        Bitmap? live = null;
        Bitmap? display = null;
        try
        {
            (live, display) = await RunEditorWorkerAsync(() =>
            {
                Bitmap bitmap = ToBitmap(frame);
                try
                {
                    Bitmap? cache = !gpu && CanCacheDisplaySize(displaySize)
                        ? ScaleBitmap(bitmap, displaySize, System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic)
                        : null;
                    return (bitmap, cache);
                }
                catch
                {
                    bitmap.Dispose();
                    throw;
                }
            });
            // The result is thrown away when the editor is closing, a newer gesture token exists,
            // the gesture has ended, or a live bitmap is already set.
            if (_closing || token != _livePreviewToken || !_livePreviewGestureActive ||
                _livePreviewBitmap is not null)
            {
                return;
            }

            _livePreviewBitmap = live;
            _gpuCanvas?.AdoptPreviewClone(_previewBitmap, live);
            live = null;
            // The display cache is kept only if the display size has not changed since the
            // request.
            if (display is not null && displaySize == GetImageDisplayRect().Size)
            {
                _liveDisplayBitmap = display;
                _liveDisplaySize = displaySize;
                display = null;
            }

            // The physical preview was created off-UI. Only after adopting it
            // does the live vector/recipe path join the property snapshot.
            if (GetSelected() is { } selected && _gestureBefore is EditorSnapshot before)
            {
                // Finds the pre-gesture copy of the selected object by Id. If there is none, no
                // live render is queued.
                AnnotationObject? gestureObject = before.Objects.FirstOrDefault(
                    item => item.Id == selected.Id);
                if (gestureObject is not null)
                {
                    QueueLivePreviewRender(gestureObject, selected);
                }
            }
            else if (_freehandPreviewAnnotation is FreehandAnnotation freehand)
            {
                QueueFreehandPreviewRender(freehand, freehand);
            }
            else if (_arrowPreviewAnnotation is ArrowAnnotation arrow)
            {
                QueueCreationPreviewRender(arrow, arrow);
            }
        }
        catch (Exception failure)
        {
            ReportEditorWorkFailure("gesture-base", failure);
        }
        finally
        {
            live?.Dispose();
            display?.Dispose();
        }
    }

    /// <summary>
    /// The multiplication uses long to avoid int overflow. For example, 4096×4096×4 = 67,108,864
    /// passes exactly, while a width of 4097 fails.
    /// </summary>
    private static bool CanCacheDisplaySize(Size size) =>
        size.Width > 0 && size.Height > 0 &&
        (long)size.Width * size.Height * 4L <= 64L * 1024L * 1024L;  // 67,108,864 bytes

    private void CapturePreviewDisplayRequest()
    {
        // With a GPU preview no display-size cache is requested, so the size is Empty.
        Size size = UsesGpuPreview ? Size.Empty : GetImageDisplayRect().Size;
        // Both request fields are written under _previewRenderSync so a reader holding the lock
        // sees a matching pair.
        lock (_previewRenderSync)
        {
            _previewDisplayRequest = size;
            _previewGpuUploadRequest = _gpuCanvas is not null;
        }
    }

    private async Task DrainEditorWorkersAsync()
    {
        try
        {
            // The tracked set is copied first because finishing tasks remove themselves from it
            // while this waits.
            await Task.WhenAll(_editorWorkers.ToArray());
        }
        catch (Exception failure)
        {
            ReportEditorWorkFailure("close-workers", failure);
        }

        await Task.Yield();
        // The synchronous close returns after this load; execution then remains
        // on the WinForms continuation instead of a CLR thread-pool thread.
    }

    private void ReleaseEditorWorkers()
    {
        // The token is cancelled first so cooperative workers stop early. The render session is
        // disposed only after every collected worker has finished, on a background task so closing
        // does not block.
        _editorLifetime.Cancel();
        Task[] workers =
        [.. _editorWorkers, _previewWorker, _livePreviewWorker, _upscalerWorker];
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.WhenAll(workers).ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                ReportEditorWorkFailure("shutdown", failure);
            }
            finally
            {
                try
                {
                    _renderSession.Dispose();
                }
                catch (Exception failure)
                {
                    ReportEditorWorkFailure("renderer-dispose", failure);
                }
            }
        });
    }

    private bool TryHandleGlobalShortcut(KeyEventArgs eventArgs)
    {
        // No shortcut here uses Alt, so any Alt combination is left unhandled.
        if (eventArgs.Alt)
        {
            return false;
        }

        if (eventArgs.KeyCode == Keys.F11 && !eventArgs.Control && !eventArgs.Shift)
        {
            TogglePresentationMode();
        }
        else if (eventArgs.KeyCode == Keys.K && eventArgs.Control && !eventArgs.Shift)
        {
            ShowCommandPalette();
        }
        else
        {
            return false;
        }

        // Handled and SuppressKeyPress stop WinForms from passing the key on or producing a
        // character.
        eventArgs.Handled = true;
        eventArgs.SuppressKeyPress = true;
        return true;
    }

    /// <summary>
    /// Warms the command palette once the editor is idle, so the first Ctrl+K
    /// does not build it synchronously.
    /// </summary>
    internal void PrewarmCommandPaletteWhenIdle()
    {
        Application.Idle += PrewarmCommandPalette;
    }

    private void ShowCommandPalette()
    {
        // The palette is built once on first use, so its command list is fixed at that point.
        // Enable checks are lambdas that run each time the palette opens.
        _commandPalette ??= new CommandPalette(BuildPaletteCommands());
        _commandPalette.Open(this, _editorTheme, FocusCanvasAfterPalette);
    }

    private void FocusCanvasAfterPalette() => _canvas.Focus();

    private bool PaletteHasSelection() => _editorState.SelectionCount > 0;

    private bool PaletteCanUndo() => _editorState.Undo.Count > 0;

    private bool PaletteCanRedo() => _editorState.Redo.Count > 0;

    /// <summary>
    /// async void adapters let the async commands be passed as plain palette actions.
    /// </summary>
    private async void CopyCompositeAndCloseFromPalette() =>
        await CopyCompositeAndCloseAsync();

    private async void SmartRedactFromPalette() =>
        await RunSmartRedactAsync();

    private PaletteCommand[] BuildPaletteCommands()
    {
        List<PaletteCommand> commands = new(48);
        foreach ((EditorTool tool, string name, string group) in PaletteTools)
        {
            // Tools switch the canvas's input; none need size-dependent enabling.
            commands.Add(new PaletteCommand(name, "Tool", group,
                () => SelectTool(tool)));
        }

        AddPaletteEditCommands(commands);
        AddPaletteArrangeCommands(commands);
        AddPaletteViewAndFileCommands(commands);
        return [.. commands];
    }

    private void AddPaletteEditCommands(List<PaletteCommand> commands)
    {
        commands.Add(new PaletteCommand(
            "Undo", "Edit", "Ctrl+Z", Undo, PaletteCanUndo));
        commands.Add(new PaletteCommand(
            "Redo", "Edit", "Ctrl+Y", Redo, PaletteCanRedo));
        commands.Add(new PaletteCommand(
            "Copy selected", "Edit", "Ctrl+C", CopyObject, PaletteHasSelection));
        commands.Add(new PaletteCommand(
            "Paste", "Edit", "Ctrl+V", PasteObject));
        commands.Add(new PaletteCommand(
            "Duplicate selected", "Edit", string.Empty,
            DuplicateSelectedObject, PaletteHasSelection));
        commands.Add(new PaletteCommand(
            "Delete selected", "Edit", "Del", DeleteSelected, PaletteHasSelection));
    }

    private void AddPaletteArrangeCommands(List<PaletteCommand> commands)
    {
        foreach ((ArrangeAction action, _, string label) in ArrangeButtonSpecs)
        {
            // Distribute actions need at least three selected objects, and the other arrange
            // actions need two.
            int minimum = action is ArrangeAction.DistributeH
                or ArrangeAction.DistributeV ? 3 : 2;
            // Each lambda captures its own action and minimum, and the enable check reads the
            // selection count at the time it is called.
            commands.Add(new PaletteCommand(
                label, "Arrange", string.Empty,
                () => ApplyArrange(action),
                () => _editorState.SelectionCount >= minimum));
        }

        commands.Add(new PaletteCommand(
            "Bring forward", "Arrange", "Ctrl+]",
            BringForward, PaletteHasSelection));
        commands.Add(new PaletteCommand(
            "Send backward", "Arrange", "Ctrl+[",
            SendBackward, PaletteHasSelection));
    }

    private void AddPaletteViewAndFileCommands(List<PaletteCommand> commands)
    {
        commands.Add(new PaletteCommand(
            "Presentation mode", "View", "F11", TogglePresentationMode));
        commands.Add(new PaletteCommand(
            "Zoom in", "View", "Ctrl+=", ZoomCanvasIn));
        commands.Add(new PaletteCommand(
            "Zoom out", "View", "Ctrl+-", ZoomCanvasOut));
        commands.Add(new PaletteCommand(
            "Zoom to 100%", "View", "Ctrl+1", ShowCanvasAtActualSize));
        commands.Add(new PaletteCommand(
            "Fit to window", "View", "Ctrl+0", FitCanvasToWorkspace));
        // Both redaction commands are disabled while a redaction is running.
        commands.Add(new PaletteCommand(
            "Smart redact", "Tool", string.Empty,
            SmartRedactFromPalette, () => !_redactionBusy));
        commands.Add(new PaletteCommand(
            "Redact area", "Tool", string.Empty,
            () => SelectTool(EditorTool.RedactArea), () => !_redactionBusy));
        commands.Add(new PaletteCommand(
            "Save project", "File", string.Empty, SaveProject));
        commands.Add(new PaletteCommand(
            "Export PNG", "File", string.Empty, ExportPng));
        commands.Add(new PaletteCommand(
            "Copy image and close", "File", string.Empty,
            CopyCompositeAndCloseFromPalette));
        commands.Add(new PaletteCommand(
            "Open project", "File", string.Empty, OpenProject));
        commands.Add(new PaletteCommand(
            "Import image", "File", string.Empty, ImportImage));
        commands.Add(new PaletteCommand(
            "New capture", "File", string.Empty, RequestNewCapture));
    }
}
