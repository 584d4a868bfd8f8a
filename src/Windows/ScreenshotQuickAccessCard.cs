/*
 * Shows the card that appears after a screenshot and runs its copy, save, edit, pin, inspect,
 * open-folder, text-recognition, beautified-copy and sensitive-text actions on the captured frame.
 * The thumbnail and blur bitmaps come from a background task and are posted to the UI thread once
 * the window handle exists. Most actions take a snapshot of the current render graph and a
 * settings-derived recipe, render on the thread pool, then publish to the clipboard, write a file
 * or hand off to the annotation editor. Three in-flight flags keep these actions from overlapping
 * and hold the card open, while `_closing` and the `_lifetime` token let work that finishes after
 * close return without touching the form. A successful text analysis, whether already stored in
 * the render graph or recognised on demand and cached, feeds a one-time sensitive-text check that
 * can add a warning button.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using GaldaVio.App;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>
/// The quick-access card shown after a screenshot: copy, save, edit, pin and the
/// smart actions (text recognition, beautified copy and the sensitive-text hint).
/// </summary>
internal sealed class ScreenshotQuickAccessCard : QuickAccessCardForm, IQuickAccessPopup
{
    /// <summary>
    /// Upper bounds passed to CreateThumbnail when StartMedia builds the card thumbnail.
    /// </summary>
    private const int ThumbnailMaxWidth = 720;
    private const int ThumbnailMaxHeight = 480;

    private readonly CapturePreview _capture;
    private readonly AppSettings _settings;
    /// <summary>
    /// Once this task completes, the continuation in OnHandleCreated takes both bitmaps and either
    /// posts them to SetMedia or disposes them itself.
    /// </summary>
    private readonly Task<(Bitmap Thumbnail, Bitmap Blur)> _media;
    /// <summary>
    /// Ensures the media continuation is attached once, even if the window handle is created again.
    /// </summary>
    private bool _mediaRequested;
    /// <summary>
    /// Starts as the preview's graph and is replaced by Complete when the final result carries one;
    /// each render copies it into a local before leaving the UI thread.
    /// </summary>
    private EnhancedRenderGraph _renderGraph;
    private ContextMenuStrip? _menu;
    /// <summary>
    /// Stays null until Complete runs, which lets OpenFolder tell "still finishing" apart from
    /// "finished without a file".
    /// </summary>
    private CaptureResult? _completion;
    /// <summary>
    /// Failure text from Complete, shown at once and reused by OpenFolder when no artifact exists.
    /// </summary>
    private string? _terminalStatus;
    /// <summary>
    /// Also set by text and beautified copy, so those actions block copy, save and inspect as well.
    /// </summary>
    private bool _copyInFlight;
    private bool _exportInFlight;
    private bool _inspectInFlight;
    /// <summary>
    /// Set when a close is not cancelled, or on disposal; each action checks it after awaiting so
    /// it does not update a closing card.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Cached recognition task shared by the sensitive-copy scan and Copy text, so a frame is
    /// recognised once per card; cleared on failure so the next attempt runs recognition again.
    /// </summary>
    private Task<CapturedTextAnalysisResult>? _cardOcr;
    /// <summary>
    /// The analysis that raised the sensitive-text warning, handed to the editor for redaction.
    /// </summary>
    private CapturedTextAnalysisResult? _sensitiveSource;
    /// <summary>
    /// Set before detection starts, so the check runs at most once per card, whether it finds
    /// anything or fails.
    /// </summary>
    private bool _sensitiveChecked;
    /// <summary>
    /// Set once the user gets past the sensitive-copy prompt, or the scan returns nothing, so later
    /// copies skip the scan.
    /// </summary>
    private bool _sensitiveCopyAcknowledged;
    /// <summary>
    /// Cancelled in Dispose; background work and awaits use its token to stop once the card is
    /// gone.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Owned by the card and shared by every context menu it builds; disposed in Dispose.
    /// </summary>
    private readonly Font _menuFont = AppTypography.CreateChoice(9.75f, GraphicsUnit.Point);

    /// <summary>
    /// A caller may pass an already started media task; otherwise StartMedia starts one here,
    /// before the handle exists.
    /// </summary>
    public ScreenshotQuickAccessCard(CapturePreview preview, AppSettings settings, Task<(Bitmap Thumbnail, Bitmap Blur)>? media = null)
        : base(
            EditorThemePalette.Resolve(settings.EditorTheme),
            settings.QuickAccessCorner,
            settings.QuickAccessAutoCloseSeconds,
            preview.Frame.Width,
            preview.Frame.Height,
            "Screenshot Quick Access",
            $"Screenshot, {preview.Frame.Width} by {preview.Frame.Height}. Hover or press Tab for Copy, Save, Edit, Pin and Close.")
    {
        _capture = preview;
        _settings = settings;
        _media = media ?? StartMedia(preview);
        _renderGraph = preview.RenderGraph;
        AddButton(QuickAccessSlot.Pin, "Pin on top", GaldaVioIcon.Pin, null, false, PinCapture);
        // The Alt key is read when the button fires: Alt+click copies and keeps the card open,
        // while a plain click closes the card after a successful copy.
        AddButton(QuickAccessSlot.Copy, "Copy", GaldaVioIcon.Copy, "Copy", true, () => CopyToClipboard((ModifierKeys & Keys.Alt) == Keys.Alt));
        AddButton(QuickAccessSlot.Save, "Save", GaldaVioIcon.Save, "Save", false, SaveAs);
        AddButton(QuickAccessSlot.Edit, "Edit", GaldaVioIcon.Draw, null, false, Annotate);
        // Also checks any text analysis the preview graph already holds, so the sensitive hint can
        // appear without waiting for Complete.
        AddSmartActions();
    }

    protected override Rectangle? PreferredScreenBounds
    {
        get
        {
            var bounds = _capture.Frame.CapturedBounds;
            // Rebuilds the captured bounds from their four edges so they can be returned as a
            // Rectangle.
            return Rectangle.FromLTRB(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
        }
    }

    protected override bool StacksWithSiblings => true;

    /// <summary>
    /// True while the context menu is showing or any copy, save or inspect is running.
    /// </summary>
    protected override bool KeepOpen => _menu is { Visible: true } || _copyInFlight || _exportInFlight || _inspectInFlight;

    /// <summary>
    /// The default action copies and lets the card close on success.
    /// </summary>
    protected override Action DefaultAction => () => CopyToClipboard(false);

    private bool AnyOperationInFlight => _copyInFlight || _exportInFlight || _inspectInFlight;

    /// <summary>
    /// Receives the final capture result. A graph in the result replaces the preview graph and may
    /// trigger the one-time sensitive check. A non-success result shows an error status, but copy,
    /// save and edit keep working from the in-memory frame.
    /// </summary>
    public void Complete(CaptureResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        _completion = result;
        if (result.RenderGraph != null)
        {
            _renderGraph = result.RenderGraph;
            CheckSensitiveFromExistingAnalysis(_renderGraph.TextAnalysis);
        }

        _terminalStatus = result.Kind == CaptureResultKind.Succeeded
            ? null
            : "Capture finalization failed: " + result.Message + " The in-memory capture remains available.";
        if (_terminalStatus != null)
        {
            ShowStatus(_terminalStatus, true, false, false);
        }
    }

    /// <summary>
    /// Runs off the UI thread. The stride is width × 4 because the pixels are BGRA at 4 bytes each,
    /// so a 1920-pixel-wide frame has 7680-byte rows.
    /// </summary>
    internal static Task<(Bitmap Thumbnail, Bitmap Blur)> StartMedia(CapturePreview preview)
    {
        var frame = preview.Frame;
        return Task.Run(() =>
        {
            var thumbnail = CreateThumbnail(frame.BgraPixels, frame.Width, frame.Height, frame.Width * 4, ThumbnailMaxWidth, ThumbnailMaxHeight);
            try
            {
                // If building the blur source throws, the thumbnail is disposed before the
                // rethrow, so a faulted task leaves no bitmap behind.
                return (thumbnail, CreateBlurSource(thumbnail));
            }
            catch
            {
                thumbnail.Dispose();
                throw;
            }
        });
    }

    /// <summary>
    /// Attaches one continuation to the media task. A fault is reported unless the card is closing;
    /// a cancelled task has no exception and is dropped silently. On success, ownership of both
    /// bitmaps passes to SetMedia through BeginInvoke. It passes only if the card is not cancelled
    /// or disposed and still has a handle; otherwise the continuation disposes them.
    /// </summary>
    protected override void OnHandleCreated(EventArgs eventArgs)
    {
        base.OnHandleCreated(eventArgs);
        if (_mediaRequested)
        {
            return;
        }

        _mediaRequested = true;
        var cancellation = _lifetime.Token;
        // CancellationToken.None makes the continuation run even after the card is cancelled,
        // which is what lets it dispose bitmaps nobody will show.
        _media.ContinueWith(
            task =>
            {
                if (!task.IsCompletedSuccessfully)
                {
                    var error = task.Exception;
                    if (error != null && !_closing)
                    {
                        UiWorkJournal.Report("quick-access-thumbnail", error.GetBaseException());
                    }

                    return;
                }

                var (thumbnail, blur) = task.Result;
                try
                {
                    if (!cancellation.IsCancellationRequested && !IsDisposed && IsHandleCreated)
                    {
                        // Returning here skips the disposal below, because SetMedia now owns the
                        // bitmaps.
                        BeginInvoke(() => SetMedia(thumbnail, blur));
                        return;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The handle went away between the check and the post; release the media below.
                }

                thumbnail.Dispose();
                blur.Dispose();
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Marks the card as closing only if no handler cancelled the close, so a cancelled close
    /// leaves actions able to update the UI.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs eventArgs)
    {
        base.OnFormClosing(eventArgs);
        if (!eventArgs.Cancel)
        {
            _closing = true;
        }
    }

    /// <summary>
    /// Opening the card goes straight to the annotation editor, which also closes the card.
    /// </summary>
    protected override void OnCardOpen() => Annotate();

    /// <summary>
    /// Handles keys only with Control held: Ctrl+C copies, Ctrl+Alt+C copies and keeps the card
    /// open, and Ctrl+S saves. Other keys return false and are left unhandled here.
    /// </summary>
    protected override bool OnCardShortcut(Keys keyData)
    {
        if ((keyData & Keys.Control) != Keys.Control)
        {
            return false;
        }

        switch (keyData & Keys.KeyCode)
        {
            case Keys.C:
                CopyToClipboard((keyData & Keys.Alt) == Keys.Alt);
                return true;
            case Keys.S:
                SaveAs();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Builds a new menu for each request and disposes the previous one. Inspect and
    /// copy-and-keep-open are disabled while an operation runs; Open folder stays enabled. The
    /// auto-close timer restarts once the menu is shown.
    /// </summary>
    protected override void OnCardContextMenu(Point screenPoint)
    {
        _menu?.Dispose();
        var menu = new ContextMenuStrip { BackColor = Theme.PanelBottom, ForeColor = Theme.Text, Font = _menuFont };
        _menu = menu;
        var idle = !_copyInFlight && !_exportInFlight && !_inspectInFlight;

        var inspect = new ToolStripMenuItem("Inspect at 100%") { Enabled = idle };
        GaldaVioMenuStyle.SetIcon(inspect, GaldaVioIcon.Zoom);
        inspect.Click += (_, _) => InspectAtActualSize();
        menu.Items.Add(inspect);

        var copyKeepOpen = new ToolStripMenuItem("Copy and keep open") { ShortcutKeyDisplayString = "Alt + Copy", Enabled = idle };
        GaldaVioMenuStyle.SetIcon(copyKeepOpen, GaldaVioIcon.Copy);
        copyKeepOpen.Click += (_, _) => CopyToClipboard(true);
        menu.Items.Add(copyKeepOpen);

        menu.Items.Add(new ToolStripSeparator());

        var openFolder = new ToolStripMenuItem("Open folder");
        GaldaVioMenuStyle.SetIcon(openFolder, GaldaVioIcon.Folder);
        openFolder.Click += (_, _) => OpenFolder();
        menu.Items.Add(openFolder);

        GaldaVioMenuStyle.Apply(menu, Theme, _menuFont);
        menu.Show(screenPoint);
        ResetAutoClose();
    }

    /// <summary>
    /// Captures the recipe, graph and settings on the UI thread, then renders on the pool. The
    /// token is checked before and after rendering, so a card that closes mid-drag abandons the
    /// work. ConfigureAwait(true) resumes on the UI context before the payload is built from the
    /// lease's path and cleanup callback.
    /// </summary>
    protected override async Task<QuickAccessDragPayload> CreateDragPayloadAsync()
    {
        var recipe = CurrentRecipe();
        var graph = _renderGraph;
        var settings = _settings;
        var cancellation = _lifetime.Token;
        var lease = await Task.Run(
            () =>
            {
                cancellation.ThrowIfCancellationRequested();
                var rendered = QuickCaptureBrand.RenderQuick(graph, recipe, settings, null);
                cancellation.ThrowIfCancellationRequested();
                return DragOutLease.Create(rendered);
            },
            cancellation).ConfigureAwait(true);
        return new QuickAccessDragPayload(lease.Path, lease.ScheduleCleanup);
    }

    /// <summary>
    /// Any format other than PNG, JPEG or WebP falls back to PNG, and any scale other than 2x
    /// becomes 1x. Colour mode is always SDR sRGB with the original variant. JPEG quality is
    /// clamped, so 70 becomes 85 and 120 becomes 100.
    /// </summary>
    private ExportRecipe CurrentRecipe()
    {
        var supportedFormat = _settings.ExportFormat is ExportImageFormat.Png or ExportImageFormat.Jpeg or ExportImageFormat.WebP;
        return new ExportRecipe(
            supportedFormat ? _settings.ExportFormat : ExportImageFormat.Png,
            _settings.ExportScale == ExportScale.TwoX ? ExportScale.TwoX : ExportScale.OneX,
            ExportColorMode.SdrSrgb,
            _settings.TextFringeCleanup,
            Math.Clamp(_settings.JpegQuality, 85, 100),
            _settings.FileNameTemplate,
            _settings.CaptureScaleSuffixPolicy,
            RenderVariant.Original,
            _settings.RasterUpscaleBackend).Normalize();
    }

    /// <summary>
    /// Toggles only the Copy and Save slots; SetSmartActionsEnabled adds the smart-action slots.
    /// </summary>
    private void SetOperationEnabled(bool enabled)
    {
        SetSlotEnabled(QuickAccessSlot.Copy, enabled);
        SetSlotEnabled(QuickAccessSlot.Save, enabled);
    }

    /// <summary>
    /// Returns at once if any operation is running. When the warning setting is on and not yet
    /// acknowledged, it scans for sensitive text and prompts. Redact hands the analysis to the
    /// editor and opens it; Cancel stops. Any other choice, or no findings, marks the warning
    /// acknowledged. It then renders, encodes PNG and publishes both bitmap and PNG. The card
    /// closes on success unless keepOpen is set.
    /// </summary>
    private async void CopyToClipboard(bool keepOpen)
    {
        if (_copyInFlight || _exportInFlight || _inspectInFlight)
        {
            return;
        }

        _copyInFlight = true;
        SetOperationEnabled(false);
        ShowStatus("Copying…", false, true, false);
        try
        {
            if (!_sensitiveCopyAcknowledged && _settings.WarnBeforeCopyingSensitiveData)
            {
                ShowStatus("Checking for sensitive data…", false, true, false);
                // Uses the same recognition task as Copy text, so an earlier or later text copy
                // does not recognise the frame again.
                var scan = await SensitiveCopyGuard.ScanAsync(RecognizeCardTextAsync(_lifetime.Token), _capture.Frame, _lifetime.Token);
                // The prompt and later steps would touch a form that may have been closed during
                // the scan.
                if (_closing || IsDisposed)
                {
                    return;
                }

                if (scan is not null)
                {
                    var choice = SensitiveCopyGuard.Prompt(this, Theme, scan.Verdict);
                    if (choice == SensitiveChoice.Redact)
                    {
                        SensitiveRedactHandoff.Request(_capture.Frame, scan.Analysis);
                        Annotate();
                        return;
                    }

                    if (choice == SensitiveChoice.Cancel)
                    {
                        ShowStatus("Copy cancelled", false, false, false);
                        ResetAutoClose();
                        return;
                    }
                }

                _sensitiveCopyAcknowledged = true;
                ShowStatus("Copying…", false, true, false);
            }

            var recipe = CurrentRecipe();
            var graph = _renderGraph;
            var rendered = await Task.Run(() => QuickCaptureBrand.RenderQuick(graph, recipe, _settings, null));
            var png = await Task.Run(() => PngEncoder.Encode(rendered));
            // Publishes the bitmap together with its PNG encoding.
            var publish = await ClipboardPublisher.PublishAsync(rendered, png, default);
            if (publish.Published)
            {
                if (keepOpen)
                {
                    ShowStatus("Copied", false, false, true);
                    ResetAutoClose();
                    return;
                }

                Close();
                return;
            }

            ShowStatus("Clipboard unavailable: " + publish.Message, true, false, false);
            ResetAutoClose();
        }
        catch (Exception exception)
        {
            ShowStatus("Copy unavailable: " + exception.Message, true, false, false);
        }
        finally
        {
            // Runs on every path, including the early returns, so the card cannot stay stuck in
            // the busy state; buttons are re-enabled only while the card is still alive.
            _copyInFlight = false;
            if (!_closing && !IsDisposed)
            {
                SetOperationEnabled(true);
            }
        }
    }

    /// <summary>
    /// The export dialog opens before the busy flag is set, so the card counts as busy only after
    /// the user confirms. Cancelling the dialog just restarts the auto-close timer. The recipe the
    /// dialog returns replaces the settings-derived one. An encoder warning is appended to the
    /// success message.
    /// </summary>
    private async void SaveAs()
    {
        if (_copyInFlight || _exportInFlight || _inspectInFlight)
        {
            return;
        }

        var recipe = CurrentRecipe();
        var selection = GaldaVioExportDialog.ShowImage(
            this,
            Theme,
            MediaSource,
            _capture.Frame.Width,
            _capture.Frame.Height,
            recipe,
            FileNameTemplateFormatter.CreateSuggestedFileName(_capture.Frame, recipe, DateTime.Now, new AppPaths().OutputDirectory),
            new AppPaths().OutputDirectory);
        if (selection is null)
        {
            ResetAutoClose();
            return;
        }

        recipe = selection.Recipe;
        var outputPath = selection.OutputPath;
        _exportInFlight = true;
        SetOperationEnabled(false);
        ShowStatus("Saving…", false, true, false);
        try
        {
            var graph = _renderGraph;
            var rendered = await Task.Run(() => QuickCaptureBrand.RenderQuick(graph, recipe, _settings, null));
            var encoded = await Task.Run(() => ExportEncoder.Encode(rendered));
            // Task.Run unwraps the returned task, so this awaits until the file write itself
            // completes.
            await Task.Run(() => AtomicFileWriter.WriteAsync(outputPath, encoded.Bytes, CancellationToken.None));
            ShowStatus(
                string.IsNullOrWhiteSpace(encoded.Warning) ? "Saved to " + outputPath : "Saved to " + outputPath + ". " + encoded.Warning,
                false,
                false,
                true);
            ResetAutoClose();
        }
        catch (Exception exception)
        {
            ShowStatus("Save unavailable: " + exception.Message, true, false, false);
            ResetAutoClose();
        }
        finally
        {
            _exportInFlight = false;
            if (!_closing && !IsDisposed)
            {
                SetOperationEnabled(true);
            }
        }
    }

    /// <summary>
    /// Pin neither checks nor sets the in-flight flags, so it can run alongside other actions. The
    /// lifetime token is passed only to Task.Run, so cancellation stops the host call only if that
    /// call has not started yet.
    /// </summary>
    private async void PinCapture()
    {
        try
        {
            ResetAutoClose();
            var recipe = CurrentRecipe();
            var graph = _renderGraph;
            var rendered = await Task.Run(() => QuickCaptureBrand.RenderQuick(graph, recipe, _settings, null));
            await Task.Run(() => PinnedCaptureHost.Show(rendered), _lifetime.Token);
            if (_closing || IsDisposed)
            {
                return;
            }

            ShowStatus("Pinned. Right-click it for opacity, corners, shadow and Lock Mode.", false, false, true);
            ResetAutoClose();
        }
        catch (OperationCanceledException)
        {
            // The card closed while pinning.
        }
        catch (Exception exception)
        {
            ShowStatus("Pin unavailable: " + exception.Message, true, false, false);
        }
    }

    /// <summary>
    /// Shared by Edit, card opening and both redact paths: the editor gets the in-memory capture
    /// with the Annotate action, and the card closes.
    /// </summary>
    private void Annotate()
    {
        AnnotationEditorHost.Show(CreateInMemoryResult(PostCaptureAction.Annotate), _settings, null, null, false, null);
        Close();
    }

    /// <summary>
    /// Returns an artifact only after Complete reported success; before Complete, or after a
    /// failure, it is null.
    /// </summary>
    private ArtifactFile? CompletedArtifact() =>
        _completion is { Kind: CaptureResultKind.Succeeded } ? _completion.Artifact : null;

    /// <summary>
    /// Always reports success with the current frame and graph, so the editor can open even when
    /// finalisation has not finished or has failed; the artifact is then null.
    /// </summary>
    private CaptureResult CreateInMemoryResult(PostCaptureAction action)
    {
        var artifact = CompletedArtifact();
        return new CaptureResult(CaptureResultKind.Succeeded, "The in-memory capture is ready.", _capture.Frame, artifact, false, null, action, _renderGraph);
    }

    /// <summary>
    /// Unlike the other actions, this renders through ImageTransformPipeline and builds an
    /// inspection document. The editor then opens at 1x scale and the card closes.
    /// </summary>
    private async void InspectAtActualSize()
    {
        if (_copyInFlight || _exportInFlight || _inspectInFlight)
        {
            return;
        }

        _inspectInFlight = true;
        SetOperationEnabled(false);
        ShowStatus("Preparing 100% view…", false, true, false);
        ResetAutoClose();
        try
        {
            var recipe = CurrentRecipe();
            var rendered = await Task.Run(() => ImageTransformPipeline.Render(_renderGraph, recipe));
            if (_closing || IsDisposed)
            {
                return;
            }

            var document = await Task.Run(() => QuickAccessForm.CreateInspectionDocument(rendered), _lifetime.Token);
            if (_closing || IsDisposed)
            {
                return;
            }

            AnnotationEditorHost.Show(document, _settings, ExportScale.OneX, null, true, null);
            Close();
        }
        catch (OperationCanceledException)
        {
            // The card closed while preparing the view.
        }
        catch (Exception exception)
        {
            ShowStatus("100% inspection unavailable: " + exception.Message, true, false, false);
        }
        finally
        {
            _inspectInFlight = false;
            if (!_closing && !IsDisposed)
            {
                SetOperationEnabled(true);
            }
        }
    }

    /// <summary>
    /// With no artifact, the status tells the cases apart. After Complete, it shows the stored
    /// failure text or "no destination file"; before Complete, it reports that the capture is still
    /// finishing. Explorer is started on the pool, and failures are reported and shown.
    /// </summary>
    private async void OpenFolder()
    {
        var artifact = CompletedArtifact();
        if (artifact is null)
        {
            ShowStatus(
                _completion is not null
                    ? _terminalStatus ?? "No destination file was created for this capture."
                    : "Capture is still finishing; its file is not available yet.",
                false,
                false,
                false);
            ResetAutoClose();
            return;
        }

        try
        {
            await Task.Run(() => RevealInExplorer(artifact), _lifetime.Token);
            if (!_closing && !IsDisposed)
            {
                ResetAutoClose();
            }
        }
        catch (OperationCanceledException)
        {
            // The card closed before Explorer was started.
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("quick-access-folder", exception);
            if (!_closing && !IsDisposed)
            {
                ShowStatus("Folder unavailable: " + exception.Message, true, false, false);
            }
        }
    }

    /// <summary>
    /// If the file exists, Explorer opens its folder with the file selected through "/select," and
    /// the quoted path. If only the parent directory exists, that directory opens. If neither
    /// exists, nothing starts.
    /// </summary>
    private static void RevealInExplorer(ArtifactFile artifact)
    {
        var path = artifact.FullPath;
        var directory = Path.GetDirectoryName(path);
        var arguments = File.Exists(path)
            ? "/select,\"" + path + "\""
            : string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory) ? null : "\"" + directory + "\"";
        if (arguments == null)
        {
            return;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = arguments,
            UseShellExecute = true,
        };
        // The using disposes the returned Process object at once; the code does not wait for
        // Explorer.
        using (Process.Start(startInfo))
        {
        }
    }

    /// <summary>
    /// Marks the card closing and cancels the lifetime token, so pending actions return early and
    /// the media continuation disposes its bitmaps; the menu and its font are released here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _closing = true;
            _lifetime.Cancel();
            _menu?.Dispose();
            _menu = null;
            _menuFont.Dispose();
        }

        base.Dispose(disposing);
    }

    private void AddSmartActions()
    {
        AddButton(QuickAccessSlot.CopyText, "Copy text (OCR)", GaldaVioIcon.Text, null, false, CopyRecognizedText);
        AddButton(QuickAccessSlot.CopyStyled, "Copy beautified with your saved canvas preset", GaldaVioIcon.MagicWand, null, false, CopyBeautified);
        CheckSensitiveFromExistingAnalysis(_renderGraph.TextAnalysis);
    }

    /// <summary>
    /// Includes Copy and Save as well, because text and beautified copy share the copy busy flag.
    /// </summary>
    private void SetSmartActionsEnabled(bool enabled)
    {
        SetOperationEnabled(enabled);
        SetSlotEnabled(QuickAccessSlot.CopyText, enabled);
        SetSlotEnabled(QuickAccessSlot.CopyStyled, enabled);
    }

    /// <summary>
    /// Recognition failure or an unavailable provider clears the cached task, so the next click
    /// tries again. Recognised lines are put in order and joined with their line breaks kept.
    /// Whitespace-only text reports "No text found". The copied count uses group separators, so
    /// 1234 characters shows "Copied 1,234 characters". A successful result also feeds the one-time
    /// sensitive check.
    /// </summary>
    private async void CopyRecognizedText()
    {
        if (AnyOperationInFlight)
        {
            return;
        }

        _copyInFlight = true;
        SetSmartActionsEnabled(false);
        ShowStatus("Reading text…", false, true, false);
        var cancellation = _lifetime.Token;
        try
        {
            var result = await RecognizeCardTextAsync(cancellation);
            if (_closing || IsDisposed)
            {
                return;
            }

            if (result.Status != CapturedTextAnalysisStatus.Succeeded || result.Analysis is null)
            {
                _cardOcr = null;
                UiWorkJournal.Report("quick-access-copy-text", new InvalidOperationException($"OCR {result.Status}: {result.ReasonCode}"));
                ShowStatus(
                    result.Status == CapturedTextAnalysisStatus.Unavailable ? "Text recognition unavailable" : "Text recognition failed",
                    true,
                    false,
                    false);
                ResetAutoClose();
                return;
            }

            var lines = result.Analysis.Lines;
            var text = await Task.Run(
                () => OcrCoordinator.FormatText(OcrCoordinator.OrderLines(lines), OcrTextMode.PreserveLineBreaks),
                cancellation);
            if (_closing || IsDisposed)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                ShowStatus("No text found", false, false, false);
                ResetAutoClose();
                return;
            }

            var publish = await TextClipboardPublisher.PublishAsync(text, cancellation);
            if (_closing || IsDisposed)
            {
                return;
            }

            ShowStatus(
                publish.Published ? $"Copied {text.Length:N0} characters" : "Clipboard unavailable: " + publish.Message,
                !publish.Published,
                false,
                publish.Published);
            ResetAutoClose();
            CheckSensitiveFromExistingAnalysis(result);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The card closed while reading text.
        }
        catch (Exception exception)
        {
            _cardOcr = null;
            UiWorkJournal.Report("quick-access-copy-text", exception);
            if (!_closing && !IsDisposed)
            {
                ShowStatus("Copy text unavailable: " + exception.Message, true, false, false);
            }
        }
        finally
        {
            _copyInFlight = false;
            if (!_closing && !IsDisposed)
            {
                SetSmartActionsEnabled(true);
            }
        }
    }

    /// <summary>
    /// Returns a successful analysis already in the render graph without running recognition.
    /// Otherwise it returns the cached task or starts one. The first caller's token is captured
    /// into that cached task, and both callers pass the lifetime token.
    /// </summary>
    private Task<CapturedTextAnalysisResult> RecognizeCardTextAsync(CancellationToken cancellation)
    {
        var existing = _renderGraph.TextAnalysis;
        if (existing is not null && existing.Status == CapturedTextAnalysisStatus.Succeeded && existing.Analysis is not null)
        {
            return Task.FromResult(existing);
        }

        var frame = _capture.Frame;
        var backend = _settings.OcrProvider;
        var language = _settings.OcrLanguage;
        return _cardOcr ??= Task.Run(() => RecognizeFrameAsync(frame, backend, language, cancellation), cancellation);
    }

    /// <summary>
    /// A missing or unavailable provider yields an Unavailable result instead of throwing. The
    /// language "auto", in any letter case, becomes null. The Windows analyzer gets raw BGRA pixels
    /// through its recall method; other providers receive an OriginalCapture.
    /// </summary>
    internal static async Task<CapturedTextAnalysisResult> RecognizeFrameAsync(AcquiredFrame frame, OcrProviderBackend backend, string language, CancellationToken cancellation)
    {
        var provider = AnnotationEditorHost.GetOcrProvider(backend);
        if (provider == null)
        {
            return CapturedTextAnalysisResult.Unavailable("the selected OCR provider is not registered.");
        }

        var availability = provider.GetAvailability();
        if (!availability.IsAvailable)
        {
            return CapturedTextAnalysisResult.Unavailable(availability.Message);
        }

        var requestedLanguage = string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase) ? null : language;
        if (provider is WindowsCapturedTextAnalyzer windowsAnalyzer)
        {
            var bgra = new BgraFrame(frame.BgraPixels, frame.Width, frame.Height);
            return await windowsAnalyzer.AnalyzeWithRecallAsync(bgra, requestedLanguage, cancellation).ConfigureAwait(false);
        }

        return await provider.AnalyzeAsync(new OriginalCapture(frame), requestedLanguage, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Called from the constructor, Complete and Copy text; only the first call with a successful
    /// analysis runs detection, over the whole frame. If something is found, the analysis is kept
    /// and the warning button is added. Its status message is shown only while no operation runs,
    /// so it does not replace a progress message.
    /// </summary>
    private async void CheckSensitiveFromExistingAnalysis(CapturedTextAnalysisResult? result)
    {
        if (_sensitiveChecked || result is null || result.Status != CapturedTextAnalysisStatus.Succeeded || result.Analysis is null)
        {
            return;
        }

        _sensitiveChecked = true;
        var frame = _capture.Frame;
        var cancellation = _lifetime.Token;
        try
        {
            var verdict = await Task.Run(
                () => SensitiveTextDetector.Detect(result.Analysis, ImagePixelRect.WholeFrame(frame)),
                cancellation);
            if (_closing || IsDisposed || !verdict.Found)
            {
                return;
            }

            _sensitiveSource = result;
            AddButton(QuickAccessSlot.Sensitive, "Contains sensitive-looking text (" + verdict.Summary + ") - Blur?", GaldaVioIcon.Warning, null, false, OpenSensitiveInEditor);
            if (!AnyOperationInFlight)
            {
                ShowStatus("Sensitive-looking text - Blur?", false, false, false);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The card closed during detection.
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("quick-access-sensitive-text", exception);
        }
    }

    /// <summary>
    /// Without a stored analysis, the editor still opens, just without a redaction request.
    /// </summary>
    private void OpenSensitiveInEditor()
    {
        var source = _sensitiveSource;
        if (source is not null)
        {
            SensitiveRedactHandoff.Request(_capture.Frame, source);
        }

        Annotate();
    }

    /// <summary>
    /// Uses the last saved canvas preset, for example the third of three, or a default built from
    /// the frame size. It renders from the raw frame rather than the render graph, and a missing
    /// background image adds a note to the success message.
    /// </summary>
    private async void CopyBeautified()
    {
        if (AnyOperationInFlight)
        {
            return;
        }

        var presets = _settings.EditorCanvasPresets;
        var preset = presets != null && presets.Count > 0 ? presets[presets.Count - 1] : DefaultBeautifyPreset(_capture.Frame);
        _copyInFlight = true;
        SetSmartActionsEnabled(false);
        ShowStatus("Copying beautified…", false, true, false);
        var cancellation = _lifetime.Token;
        try
        {
            var recipe = CurrentRecipe();
            var frame = _capture.Frame;
            var (rendered, note) = await Task.Run(() => RenderBeautified(frame, preset, recipe, cancellation), cancellation);
            var png = await Task.Run(() => PngEncoder.Encode(rendered), cancellation);
            var publish = await ClipboardPublisher.PublishAsync(rendered, png, cancellation);
            if (_closing || IsDisposed)
            {
                return;
            }

            ShowStatus(
                publish.Published ? "Copied with “" + preset.Name + "”" + note : "Clipboard unavailable: " + publish.Message,
                !publish.Published,
                false,
                publish.Published);
            ResetAutoClose();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The card closed while copying.
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("quick-access-copy-beautified", exception);
            if (!_closing && !IsDisposed)
            {
                ShowStatus("Beautified copy failed; plain Copy still works", true, false, false);
            }
        }
        finally
        {
            _copyInFlight = false;
            if (!_closing && !IsDisposed)
            {
                SetSmartActionsEnabled(true);
            }
        }
    }

    /// <summary>
    /// Both sizes scale with the frame's shorter side. For 1920×1080, padding is round(86.4) = 86
    /// and the second style value is round(12.96) = 13. An empty frame counts as side 1, which
    /// clamps them to 32 and 8.
    /// </summary>
    private static CanvasStylePreset DefaultBeautifyPreset(AcquiredFrame frame)
    {
        var shortSide = Math.Max(1, Math.Min(frame.Width, frame.Height));
        var padding = Math.Clamp(Math.Round(shortSide * 0.08), 32d, 160d);
        var style = new CanvasVisualStyle(
            0d,
            Math.Clamp(Math.Round(shortSide * 0.012), 8d, 20d),
            padding,
            0d,
            null,
            null,
            default(CanvasBackgroundImageScaleMode),
            default(CanvasBackgroundImageAlignment),
            0d,
            false,
            96,
            24d,
            0d,
            10d,
            0,
            false,
            false,
            0,
            0,
            0,
            0)
        {
            BackgroundBuiltInId = BuiltInBackgrounds.All[1].Id,
            Lighting = SceneLightPresets.Create(SceneLightPreset.WindowLight, null),
        };
        return new CanvasStylePreset("default canvas", style, null);
    }

    /// <summary>
    /// The background is chosen by priority. A preset image path is loaded from disk; if the file
    /// is missing or unreadable, the image is cleared and a note is returned. Otherwise a built-in
    /// background id is resolved, and a leftover asset entry with no path is cleared. Only the
    /// listed I/O and format exceptions are absorbed. The style is applied to an editable document
    /// built from the frame, which is then composited.
    /// </summary>
    private static (RenderedFrame Rendered, string Note) RenderBeautified(AcquiredFrame frame, CanvasStylePreset preset, ExportRecipe recipe, CancellationToken cancellation)
    {
        var style = (preset.Style ?? CanvasVisualStyle.Default).Normalize();
        var note = string.Empty;
        if (!string.IsNullOrWhiteSpace(preset.BackgroundImagePath))
        {
            ImportedImageLayer? layer = null;
            try
            {
                layer = File.Exists(preset.BackgroundImagePath) ? ImportedImageLoader.LoadLayer(preset.BackgroundImagePath) : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or ArgumentException)
            {
                layer = null;
            }

            if (layer is not null)
            {
                style = style with
                {
                    BackgroundImageAssetEntryName = EditableProjectStore.GetBackgroundImageEntryName(),
                    BackgroundImagePng = layer.PngBytes,
                    BackgroundBuiltInId = null,
                };
            }
            else
            {
                style = style with { BackgroundImageAssetEntryName = null, BackgroundImagePng = Array.Empty<byte>() };
                note = " (background image missing)";
            }
        }
        else if (style.BackgroundBuiltInId != null)
        {
            style = BuiltInBackgrounds.Resolve(style);
        }
        else if (style.BackgroundImageAssetEntryName != null)
        {
            style = style with { BackgroundImageAssetEntryName = null, BackgroundImagePng = Array.Empty<byte>() };
        }

        // Last cancellation point before compositing starts.
        cancellation.ThrowIfCancellationRequested();
        return (AnnotationCompositor.Render(EditableProjectDocument.Create(frame) with { CanvasStyle = style }, recipe), note);
    }
}
