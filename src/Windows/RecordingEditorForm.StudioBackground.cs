/*
 * Keeps an idle-timed recovery copy of recording edits, and runs the Studio controls that pick the
 * video background, the Beautify button and popover, and the brand-kit rows. Each background
 * control's event builds a RecordingBackground, which SetStudioBackground applies to the shared
 * _state before AfterStudioBackgroundChanged re-points the editors and queues a preview. Code that
 * sets controls to match the state raises _updatingStudioEditors first, so the handlers those
 * control changes fire return at once instead of editing the state again. The autosave tick works
 * from _recordingEditRevision alone: a revision must stay unchanged for an idle period before one
 * save of it is queued on the recovery session. The image import and logo generation share the
 * _backgroundImagePicking flag, so only one of them runs at a time.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using System.Diagnostics;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// A revision must stay unchanged for this long (10 s) before the tick queues a save of it.
    /// </summary>
    private const long RecordingAutosaveIdleMilliseconds = 10_000;
    /// <summary>
    /// Stopped and disposed by EndRecordingAutosave, which also nulls it.
    /// </summary>
    private System.Windows.Forms.Timer? _recordingAutosaveTimer;
    /// <summary>
    /// Null means autosave is off: the tick returns at once while it is null.
    /// </summary>
    private EditorRecoverySession? _recordingRecovery;
    /// <summary>
    /// The edit revision the previous tick saw; a different current revision means an edit happened
    /// since then.
    /// </summary>
    private long _recordingAutosaveObservedRevision;
    /// <summary>
    /// Environment.TickCount64 at the moment the observed revision last changed, which starts the
    /// idle window.
    /// </summary>
    private long _recordingAutosaveChangedAt;
    /// <summary>
    /// The revision last queued for saving, or last found to have no unsaved edits, so the same
    /// revision is never queued twice.
    /// </summary>
    private long _recordingAutosaveWrittenRevision;

    /// <summary>
    /// Example: an edit moves the revision from 4 to 5; the next tick sees 5 ≠ 4, records the time
    /// and returns; later ticks at revision 5 wait until 10,000 ms have passed, queue one save and
    /// set the written revision to 5, so further ticks skip it.
    /// </summary>
    private void RecordingAutosaveTick()
    {
        var session = _recordingRecovery;
        if (session is null || _closing || IsDisposed)
            return;

        var revision = _recordingEditRevision;
        // A changed revision restarts the idle window, so a burst of edits is saved once after it
        // ends rather than in the middle.
        if (revision != _recordingAutosaveObservedRevision)
        {
            _recordingAutosaveObservedRevision = revision;
            _recordingAutosaveChangedAt = Environment.TickCount64;
            return;
        }

        // With nothing unsaved, leftover recovery files are deleted, and this revision counts as
        // written so no save of it follows.
        if (!HasUnsavedRecordingEdits())
        {
            if (session.HasFiles)
                session.DeleteFiles();
            _recordingAutosaveWrittenRevision = revision;
            return;
        }

        // The 64-bit tick count keeps the subtraction from wrapping in practice.
        if (revision == _recordingAutosaveWrittenRevision ||
            Environment.TickCount64 - _recordingAutosaveChangedAt < RecordingAutosaveIdleMilliseconds)
            return;

        // Marked before queuing, so a tick that runs while the save is still pending does not
        // queue the same revision again.
        _recordingAutosaveWrittenRevision = revision;
        // The lambda captures this local, not the field, so the deferred save writes the state as
        // of this tick even if _state is replaced later.
        var state = _state;
        // The recovery name comes from the project file, or from the source recording when no
        // project path is set yet.
        var projectName = Path.GetFileNameWithoutExtension(_recordingProjectPath ?? _source.FilePath);
        session.QueueSave(
            (path, cancellation) => RecordingEditProjectStore.SaveAsync(state, path, cancellation),
            projectName,
            _recordingProjectPath);
    }

    private void EndRecordingAutosave()
    {
        _recordingAutosaveTimer?.Stop();
        _recordingAutosaveTimer?.Dispose();
        _recordingAutosaveTimer = null;
        _recordingRecovery?.Discard();
        _recordingRecovery = null;
    }

    // ── Studio: choosing the video's background ────────────────────────────

    private void AddBackgroundPickerRows(System.Windows.Forms.Panel card, InspectorRowLayout rows)
    {
        var backgroundCaption = AddInspectorCaption(card, "Background", 0, 0);
        // The combo's item order matters: OnStudioBackgroundColorChanged and
        // SynchronizeStudioBackgroundEditors treat 0–3 as canvas presets, 4 as solid, 5 as
        // transparent, 6 as gradient and 7 as image.
        _canvasBackground = CreateChoice(_theme, 0, 0, StudioExportCardMinWidthDip, "Video background color");
        _canvasBackground.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        _canvasBackground.Items.AddRange(BackgroundColorItems);
        card.Controls.Add(_canvasBackground);
        rows.AddRow(backgroundCaption, _canvasBackground, 0, null, 6, StudioPopoverBeakWidthDip, 28, -1, false);

        var swatchesCaption = AddInspectorCaption(card, "Gradients and pictures", 0, 0);
        _backgroundSwatches = BackgroundSwatchGrid.Create(includeGradients: true, "Video background gradients and built-in pictures");
        _backgroundSwatches.Width = StudioExportCardMinWidthDip;
        RecordingThemeRoles.SetThemeRole(_backgroundSwatches, RecordingThemeRole.Card);
        _backgroundSwatches.ApplyTheme(_theme, _theme.Card);
        _backgroundSwatches.SelectedIndexChanged += (_, _) => OnStudioBackgroundSwatchChosen();
        
        // Re-applies the row layout whenever the grid changes size, so the rows below it move with
        // it.
        _backgroundSwatches.SizeChanged += (_, _) => rows.Apply(card.Width);
        card.Controls.Add(_backgroundSwatches);
        rows.AddRow(swatchesCaption, _backgroundSwatches, 0, null, 8, StudioPopoverBeakWidthDip, 28, -1, false);

        var imageCaption = AddInspectorCaption(card, "Image", 0, 0);
        _backgroundImageButton = new ModernActionButton(_theme, false) { Height = 32 };
        _backgroundImageButton.Text = "Choose image…";
        _backgroundImageButton.AccessibleName = "Choose video background image";
        // The click awaits the chooser, whose own try/catch reports failures in the status text.
        _backgroundImageButton.Click += async (_, _) => await ChooseStudioBackgroundImageAsync();
        card.Controls.Add(_backgroundImageButton);
        rows.AddRow(imageCaption, _backgroundImageButton, 0, null, 8, StudioPopoverBeakWidthDip, 28, -1, false);

        var brandCaption = AddInspectorCaption(card, "From logo", 0, 0);
        _backgroundLogoButton = new ModernActionButton(_theme, false) { Height = 32 };
        _backgroundLogoButton.Text = "Generate from logo…";
        _backgroundLogoButton.AccessibleName = "Generate video background from your logo";
        _backgroundLogoButton.Click += async (_, _) => await GenerateStudioBackgroundFromLogoAsync();
        card.Controls.Add(_backgroundLogoButton);
        rows.AddRow(brandCaption, _backgroundLogoButton, 0, null, 8, StudioPopoverBeakWidthDip, 28, -1, false);

        var imageModeCaption = AddInspectorCaption(card, "Image fit", 0, 0);
        // The selected index is cast straight to CanvasBackgroundImageScaleMode, so the item order
        // must match that enum; the align combo below works the same way with
        // CanvasBackgroundImageAlignment.
        _backgroundImageScale = CreateChoice(_theme, 0, 0, 124, "Video background image scale");
        _backgroundImageScale.Items.AddRange(BackgroundScaleItems);
        _backgroundImageScale.SelectedIndex = 0;
        card.Controls.Add(_backgroundImageScale);
        var alignCaption = AddInspectorCaption(card, "Align", 0, 0);
        _backgroundImageAlign = CreateChoice(_theme, 0, 0, 124, "Video background image alignment");
        _backgroundImageAlign.Items.AddRange(BackgroundAlignItems);
        _backgroundImageAlign.SelectedIndex = 0;
        card.Controls.Add(_backgroundImageAlign);
        rows.AddPairRow(imageModeCaption, _backgroundImageScale, alignCaption, _backgroundImageAlign, 8, StudioPopoverBeakWidthDip, 124, 124, 8, 0, false, false);
        // These handlers are attached after SelectedIndex was set to 0, so that first selection
        // does not call UpdateStudioBackgroundImageMode.
        _backgroundImageScale.SelectedIndexChanged += (_, _) => UpdateStudioBackgroundImageMode();
        _backgroundImageAlign.SelectedIndexChanged += (_, _) => UpdateStudioBackgroundImageMode();
    }

    /// <summary>
    /// Swatch ids carry a prefix: "gradient:&lt;id&gt;" becomes a gradient background and
    /// "image:&lt;id&gt;" a built-in picture; any other id is ignored.
    /// </summary>
    private void OnStudioBackgroundSwatchChosen()
    {
        // Selections made by SynchronizeStudioBackgroundEditors arrive here with the guard up and
        // are ignored.
        if (_updatingStudioEditors || _backgroundSwatches?.SelectedId is not { } id)
            return;

        if (id.StartsWith("gradient:", StringComparison.Ordinal))
        {
            // The range slice strips the prefix, so "gradient:aurora" stores the gradient id
            // "aurora".
            SetStudioBackground(new RecordingBackground(
                RecordingBackgroundKind.Gradient,
                0xFF1B1D24,
                id["gradient:".Length..],
                default,
                default), "Gradient background");
            return;
        }

        if (!id.StartsWith("image:", StringComparison.Ordinal))
            return;

        var builtInId = id["image:".Length..];
        var imageBytes = BuiltInBackgrounds.TryGetImageBytes(builtInId);
        // With no bytes for that id, the status explains why, and the resync returns the grid to
        // the tile that matches the current state.
        if (imageBytes is null)
        {
            _status.Text = "That built-in background is not available in this build.";
            SynchronizeStudioBackgroundEditors();
            return;
        }

        // A built-in picture takes the current fit and align choices; Math.Max turns a -1 (no
        // selection) into the enum's first value, and the status falls back to "Built-in" when
        // Find returns null.
        SetStudioBackground(new RecordingBackground(
            RecordingBackgroundKind.Image,
            0xFF1B1D24,
            "aurora",
            (CanvasBackgroundImageScaleMode)Math.Max(0, _backgroundImageScale?.SelectedIndex ?? 0),
            (CanvasBackgroundImageAlignment)Math.Max(0, _backgroundImageAlign?.SelectedIndex ?? 0))
        {
            BuiltInId = builtInId,
            ImagePng = imageBytes
        }, $"{BuiltInBackgrounds.Find(builtInId)?.Name ?? "Built-in"} background");
    }

    private void OnStudioBackgroundColorChanged()
    {
        if (_updatingStudioEditors || _canvasBackground is null)
            return;

        var choice = _canvasBackground.SelectedIndex;
        // Presets 0–3 skip SetStudioBackground: the index becomes the canvas preset, the
        // background resets to Legacy, and the padding defaults there are not applied.
        if (choice is >= 0 and <= 3)
        {
            var preset = (RecordingCanvasBackgroundPreset)choice;
            RecordRecordingEditMutation();
            _state = _state
                .WithCanvas(_state.Canvas with { Background = preset })
                .WithBackground(RecordingBackground.Legacy);
            // The status reuses the combo's item text, e.g. choice 2 shows "<item 2 text>
            // background".
            AfterStudioBackgroundChanged($"{BackgroundColorItems[choice]} background");
            return;
        }

        if (choice == 4)
        {
            ChooseStudioSolidBackground();
            return;
        }

        if (choice == 5)
        {
            SetStudioBackground(RecordingBackground.Transparent, "Transparent background");
            return;
        }

        // Gradient and image only act when the kind actually changes, so picking the same entry
        // again keeps the current gradient or picture.
        if (choice == 6 && _state.Background.Kind != RecordingBackgroundKind.Gradient)
        {
            SetStudioBackground(new RecordingBackground(
                RecordingBackgroundKind.Gradient,
                0xFF1B1D24,
                "aurora",
                default,
                default), "Gradient background");
        }
        else if (choice == 7 && _state.Background.Kind != RecordingBackgroundKind.Image)
        {
            SynchronizeStudioBackgroundEditors(); // put the combo back until a picture is chosen
            // The import runs without being awaited; the method reports its own errors.
            _ = ChooseStudioBackgroundImageAsync();
        }
    }

    private void ChooseStudioSolidBackground()
    {
        // The dialog opens on the current solid color, or on the canvas color when the background
        // is not solid.
        using var picker = new EditorColorPickerDialog(DrawingColorFromBgra(
            _state.Background.Kind == RecordingBackgroundKind.Solid
                ? _state.Background.SolidBgra
                : _state.Canvas.BackgroundColorBgra), _theme, "Choose video background color");
        if (picker.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
        {
            // On cancel the combo, which already shows "solid", is set back to the real background
            // kind.
            SynchronizeStudioBackgroundEditors();
            return;
        }

        SetStudioBackground(
            new RecordingBackground(
                RecordingBackgroundKind.Solid,
                BgraFromDrawingColor(picker.SelectedColor, 255),
                "aurora",
                default,
                default),
            "Solid background");
    }

    private async Task ChooseStudioBackgroundImageAsync()
    {
        // The flag is shared with the logo generator, so a second pick or a generation cannot
        // start while one is preparing.
        if (_backgroundImagePicking || !_recordingEditingEnabled)
            return;
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Choose video background image",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
            return;
        // Raised only after the dialog returns OK, so cancelling leaves nothing to reset.
        _backgroundImagePicking = true;
        _status.Text = "Preparing the background image…";
        try
        {
            var path = dialog.FileName;
            // Encoding runs on a worker thread; ConfigureAwait(true) resumes on the UI thread so
            // the controls below can be touched, and cancelling the editor's lifetime token ends
            // up in the empty OperationCanceledException catch.
            var (png, error) = await Task.Run(() =>
            {
                var encoded = RecordingBackground.TryEncodeImportedImage(path, out var message);
                return (encoded, message);
            }, _editorLifetime.Token).ConfigureAwait(true);
            // The window may have closed while the image was being encoded.
            if (_closing || IsDisposed)
                return;
            if (png is null)
            {
                // Uses the encoder's own message when it gave one.
                _status.Text = error ?? "That image could not be used as a background.";
                return;
            }

            SetStudioBackground(new RecordingBackground(
                RecordingBackgroundKind.Image,
                0xFF1B1D24,
                "aurora",
                (CanvasBackgroundImageScaleMode)Math.Max(0, _backgroundImageScale?.SelectedIndex ?? 0),
                (CanvasBackgroundImageAlignment)Math.Max(0, _backgroundImageAlign?.SelectedIndex ?? 0))
            {
                ImagePng = png
            }, "Image background");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            UiWorkJournal.Report("recording-background-image", ex);
            if (!_closing && !IsDisposed)
                _status.Text = "The background image could not be loaded: " + ex.Message;
        }
        finally
        {
            _backgroundImagePicking = false;
        }
    }

    /// <summary>
    /// Fit and align only rewrite the background while it is an image; for other kinds the combos
    /// just keep their values for the next image.
    /// </summary>
    private void UpdateStudioBackgroundImageMode()
    {
        if (_updatingStudioEditors ||
            _state.Background.Kind != RecordingBackgroundKind.Image ||
            _backgroundImageScale is null || _backgroundImageAlign is null)
            return;

        // The with-expression keeps the image bytes and built-in id and only replaces scale and
        // alignment.
        SetStudioBackground(_state.Background with
        {
            ImageScale = (CanvasBackgroundImageScaleMode)Math.Max(0, _backgroundImageScale.SelectedIndex),
            ImageAlignment = (CanvasBackgroundImageAlignment)Math.Max(0, _backgroundImageAlign.SelectedIndex)
        }, "Background image fit");
    }

    /// <summary>
    /// The shared path for every background change: it returns while editors are being synced,
    /// history is being restored or editing is off, and otherwise calls RecordRecordingEditMutation
    /// before _state is replaced.
    /// </summary>
    private void SetStudioBackground(RecordingBackground background, string description)
    {
        if (_updatingStudioEditors || _restoringRecordingHistory || !_recordingEditingEnabled)
            return;

        RecordRecordingEditMutation();
        _state = _state.WithBackground(background);

        // Changing the look of the video most likely wants the padded frame of a
        // presentation video too, unless the padding was set deliberately.
        if (background.Kind is RecordingBackgroundKind.Gradient or RecordingBackgroundKind.Image)
        {
            var canvas = _state.Canvas;
            // Example: padding 0 and radius 0 become 25 and 25; padding 10 with radius 0 is left
            // alone.
            if (canvas.PaddingPixels == 0 && canvas.CornerRadiusPixels == 0)
            {
                _state = _state.WithCanvas(_state.Canvas with
                {
                    PaddingPixels = 25,
                    CornerRadiusPixels = 25
                });
                // Padding changed outside the canvas editors, so they are re-pointed at the state.
                SynchronizeStudioCanvasEditorsFromState();
            }
        }

        AfterStudioBackgroundChanged(description);
    }

    /// <summary>
    /// Example: a transparent background shows "Transparent background. MP4 export flattens
    /// transparent areas over black."; opaque and legacy backgrounds just end with a period.
    /// </summary>
    private void AfterStudioBackgroundChanged(string description)
    {
        SynchronizeStudioBackgroundEditors();
        RefreshPreviewTransparencyChecker();
        if (_tilt3DBackgroundLink is not null)
            _tilt3DBackgroundLink.Text = GetTilt3DBackgroundLinkText();
        QueueStudioPreview();
        _status.Text = description +
            (_state.Background.IsOpaque || _state.Background.IsLegacy
                ? "."
                : ". MP4 export flattens transparent areas over black.");
    }

    private void SynchronizeStudioBackgroundEditors()
    {
        // The previous guard value is restored rather than cleared, so a call nested in
        // SynchronizeStudioEditorsAfterBulkEdit keeps the guard up for the rest of that bulk sync.
        var previous = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            var background = _state.Background;
            if (_canvasBackground is not null)
            {
                // The reverse of the combo mapping: Legacy returns its preset index 0–3, and the
                // default arm gives 7 for Image and any other kind.
                _canvasBackground.SelectedIndex = background.Kind switch
                {
                    RecordingBackgroundKind.Solid => 4,
                    RecordingBackgroundKind.Transparent => 5,
                    RecordingBackgroundKind.Legacy => (int)_state.Canvas.Background,
                    RecordingBackgroundKind.Gradient => 6,
                    _ => 7
                };
            }
            // The gradient tile is chosen by the Id that BackgroundGradientPresets.Find returns,
            // not by the stored GradientId directly; an image only matches a tile when it has a
            // built-in id.
            _backgroundSwatches?.SelectId(background.Kind switch
            {
                RecordingBackgroundKind.Gradient => BackgroundSwatchGrid.GradientTileId(
                    BackgroundGradientPresets.Find(background.GradientId).Id),
                RecordingBackgroundKind.Image when background.BuiltInId is { Length: > 0 } builtIn =>
                    BackgroundSwatchGrid.ImageTileId(builtIn),
                _ => null // transparent/solid/custom: nothing in the grid matches
            });
            if (_backgroundImageScale is not null)
                _backgroundImageScale.SelectedIndex = (int)background.ImageScale;
            if (_backgroundImageAlign is not null)
                _backgroundImageAlign.SelectedIndex = (int)background.ImageAlignment;
            if (_backgroundImageButton is not null)
            {
                _backgroundImageButton.Text = background.Kind == RecordingBackgroundKind.Image
                    ? "Replace image…"
                    : "Choose image…";
            }
        }
        finally
        {
            _updatingStudioEditors = previous;
        }
    }

    private void SetStudioBackgroundEditorsEnabled(bool enabled)
    {
        if (_backgroundSwatches is not null) _backgroundSwatches.Enabled = enabled;
        if (_backgroundImageButton is not null) _backgroundImageButton.Enabled = enabled;
        if (_backgroundLogoButton is not null) _backgroundLogoButton.Enabled = enabled;
        if (_backgroundImageScale is not null) _backgroundImageScale.Enabled = enabled;
        if (_backgroundImageAlign is not null) _backgroundImageAlign.Enabled = enabled;
    }

    /// <summary>
    /// The button sits in a host panel themed as ShellBottom; the panel, not the button, is
    /// returned to the caller.
    /// </summary>
    private System.Windows.Forms.Panel BuildStudioBeautifyButton()
    {
        var button = new ModernActionButton(_theme, false)
        {
            Text = "Beautify",
            Icon = GaldaVioIcon.MagicWand,
            Height = 32,
            Width = ModernFitTip.ButtonWidth("Beautify", 104, StudioLookBarHeight),
            Margin = System.Windows.Forms.Padding.Empty,
            AccessibleName = "Beautify the video",
            AccessibleDescription = "One click: 3D camera, a fresh background, rounded corners, a bigger cursor, cinematic motion and the best motion blur."
        };
        button.Click += (_, _) => ToggleStudioBeautifyPopover();
        EnsureStudioToolTip().SetToolTip(button, "Beautify — 3D camera, background, rounded corners, big cursor, cinematic motion");
        _beautifyButton = button;
        // The DIP width is kept apart so each StudioMetrics callback scales from it and not from
        // the already scaled button.Width, which would compound.
        var buttonWidthDip = button.Width;
        var host = new System.Windows.Forms.Panel
        {
            Width = button.Width,
            Height = button.Height,
            BackColor = _theme.ShellBottom,
            Margin = System.Windows.Forms.Padding.Empty,
            Padding = System.Windows.Forms.Padding.Empty
        };
        RecordingThemeRoles.SetThemeRole(host, RecordingThemeRole.ShellBottom);
        host.Controls.Add(button);
        // Scale the host with the shell metrics so deferred scaling doesn't
        // strand the button at device pixels in a DIP-sized host.
        StudioMetrics(() =>
        {
            button.Height = StudioPx(32);
            button.Width = StudioPx(buttonWidthDip);
            host.Size = button.Size;
        });
        button.Location = System.Drawing.Point.Empty;
        return host;
    }

    /// <summary>
    /// A click on an open popover closes it; otherwise any old popover is disposed and a new one is
    /// built from the current _beautifyOptions, with a callback that stores option changes back.
    /// </summary>
    private void ToggleStudioBeautifyPopover()
    {
        if (_beautifyButton is not { } button)
            return;
        if (_beautifyPopover is { IsDisposed: false } popover && popover.Visible)
        {
            popover.Close();
            return;
        }

        _beautifyPopover?.Dispose();
        popover = new BeautifyPopover(
            _theme,
            button.DeviceDpi,
            _beautifyOptions,
            _recordingEditingEnabled,
            options => _beautifyOptions = options,
            ApplyStudioBeautify,
            OpenStudioBeautifySettings);
        _beautifyPopover = popover;
        EditorPopupMotion.Attach(popover);
        // Right edges line up (x = button width − popover width), with a gap of 6 DIP scaled to
        // the DPI and at least 4 px: 6 px at 96 DPI, 9 px at 144 DPI.
        popover.Show(button, new System.Drawing.Point(
            button.Width - popover.PreferredWidth,
            button.Height + Math.Max(4, 6 * button.DeviceDpi / 96)));
    }

    private void OpenStudioBeautifySettings(string which)
    {
        if (_beautifyButton is not { } button)
            return;
        System.Windows.Forms.Panel? card;
        // The brand section opens the canvas card on its brand section; any other value refreshes
        // and opens the video style card.
        if (which == StudioCanvasSectionBrand)
        {
            card = _canvasInspectorCard;
            if (card is not null)
                ShowStudioCanvasSection(StudioCanvasSectionBrand);
        }
        else
        {
            RefreshStudioVideoStyleInspector();
            card = _styleInspectorCard;
        }
        if (card is null)
            return;
        OpenStudioPopover([card], StudioControlAnchor(button),
            StudioPopoverPlacement.Below, which, button, false);
    }

    /// <summary>
    /// One undoable gesture: the chosen finishing touches applied on top of whatever
    /// is already set, with the dependent editors refreshed once at the end.
    /// </summary>
    private string ApplyStudioBeautify(BeautifyOptions options)
    {
        // Returns the message the popover shows, and changes nothing when no option is on.
        if (!options.Any)
            return "Switch on at least one option.";
        if (!_recordingEditingEnabled || _restoringRecordingHistory)
            return "Editing is unavailable right now.";
        // Both calls run before _state changes, so the whole apply follows any earlier edit in the
        // history.
        CommitRecordingEditHistoryGesture();
        RecordRecordingEditMutation();
        var next = RecordingBeautify.Apply(
            _state,
            options,
            _source.Width,
            _source.Height,
            _timelineAnalysis,
            _beautifyRandom,
            out var applied);
        _state = next;
        // The existing comment holds; this flag is only set when the 3D option is on.
        if (options.ThreeD)
            _tilt3DZoomTargetChosen = true; // the cinematic zoom already matches the tilt
        SynchronizeStudioEditorsAfterBulkEdit();
        // Example: applied = ["3D camera", "background"] gives "Beautified: 3D camera,
        // background."; only the status line adds the Ctrl+Z hint.
        var description = applied.Count == 0
            ? "Nothing to change."
            : "Beautified: " + string.Join(", ", applied) + ".";
        _status.Text = description + " Ctrl+Z undoes it.";
        return description;
    }

    /// <summary>
    /// Re-point every studio editor at the (possibly much changed) state after a
    /// bulk edit, under the reentrancy guard, then preview once.
    /// </summary>
    private void SynchronizeStudioEditorsAfterBulkEdit()
    {
        var previous = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            SynchronizeStudioMotionEditorsFromState();
            SynchronizeTilt3DVideoEditors();
            SynchronizeStudioCanvasEditorsFromState();
            SynchronizeStudioCursorEditorsFromState();
            SynchronizeStudioZoomToggleFromState();
            SynchronizeStudioBackgroundEditors();
        }
        finally
        {
            _updatingStudioEditors = previous;
        }
        // These refreshes run after the guard is restored, and the preview is queued once for the
        // whole bulk edit.
        RefreshPreviewTransparencyChecker();
        if (_tilt3DBackgroundLink is not null)
            _tilt3DBackgroundLink.Text = GetTilt3DBackgroundLinkText();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        QueueStudioPreview();
    }

    /// <summary>
    /// Background built from the client's own brand — their exact palette — so the
    /// video's backdrop is recognisably theirs.
    /// </summary>
    private async Task GenerateStudioBackgroundFromLogoAsync()
    {
        if (_backgroundImagePicking || !_recordingEditingEnabled)
            return;
        BrandBackgroundChoice choice;
        // The dialog is disposed before the slow render starts; only its Choice is kept.
        using (var dialog = new BrandBackgroundDialog(_theme))
        {
            if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                return;
            choice = dialog.Choice;
        }
        _backgroundImagePicking = true;
        _status.Text = "Generating the background…";
        try
        {
            // Rendered on a worker thread at a 16:9 aspect ratio; the JPEG bytes go into ImagePng.
            var jpeg = await Task.Run(() => choice.RenderJpeg(16.0 / 9.0), _editorLifetime.Token)
                .ConfigureAwait(true);
            if (_closing || IsDisposed)
                return;
            // The generated picture uses the default scale mode and the current align choice.
            SetStudioBackground(
                new RecordingBackground(
                    RecordingBackgroundKind.Image,
                    0xFF1B1D24,
                    "aurora",
                    default,
                    (CanvasBackgroundImageAlignment)Math.Max(0, _backgroundImageAlign?.SelectedIndex ?? 0))
                { ImagePng = jpeg },
                "Background generated from your logo");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            UiWorkJournal.Report("recording-brand-background", ex);
            if (!_closing && !IsDisposed)
                _status.Text = "The background could not be generated: " + ex.Message;
        }
        finally
        {
            _backgroundImagePicking = false;
        }
    }

    // ── Studio: brand kits ─────────────────────────────────────────────────

    /// <summary>
    /// Hand over the settings instance that holds the persisted brand-kit library.
    /// </summary>
    public void UseBrandKitLibrary(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _brandKitSettings = settings;
        _brandKitsPersist = true;
        RefreshVideoBrandKitChoices(null);
    }

    private void AddBrandKitRows(System.Windows.Forms.Panel card, InspectorRowLayout rows)
    {
        var brandKitCaption = AddInspectorCaption(card, "Brand kit", 0, 0);
        _videoBrandKitChoice = CreateChoice(_theme, 0, 0, StudioExportCardMinWidthDip, "Brand kit");
        _videoBrandKitChoice.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        // The handler's task is not awaited.
        _videoBrandKitChoice.SelectedIndexChanged += (_, _) => ApplySelectedVideoBrandKitAsync();
        card.Controls.Add(_videoBrandKitChoice);
        rows.AddRow(brandKitCaption, _videoBrandKitChoice, 0, null, 0, StudioPopoverBeakWidthDip, 28, -1, false);
        _videoBrandKitSave = CreateBrandKitButton(card, "Save this look as a kit…", "Save this video's look as a brand kit", () => SaveVideoBrandKitAsync());
        rows.AddRow(null, _videoBrandKitSave, 0, null, 8, StudioPopoverBeakWidthDip, 28, -1, false);
        _videoBrandKitImport = CreateBrandKitButton(card, "Import…", "Import a brand kit file", () => ImportVideoBrandKitAsync());
        _videoBrandKitExport = CreateBrandKitButton(card, "Export…", "Export the selected brand kit to a file", () => ExportVideoBrandKitAsync());
        _videoBrandKitDelete = CreateBrandKitButton(card, "Delete", "Delete the selected brand kit", DeleteSelectedVideoBrandKit);
        rows.AddEvenRow([_videoBrandKitImport, _videoBrandKitExport, _videoBrandKitDelete], 6, 6, null, StudioPopoverBeakWidthDip);
        // Refresh the dropdown whenever the window is activated.
        Activated += (_, _) => RefreshVideoBrandKitChoices(null);
        RefreshVideoBrandKitChoices(null);
    }

    private ModernActionButton CreateBrandKitButton(System.Windows.Forms.Panel card, string text, string accessibleName, Action click)
    {
        var button = new ModernActionButton(_theme, false) { Height = 32 };
        button.Text = text;
        button.AccessibleName = accessibleName;
        button.Click += (_, _) => click();
        card.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// The kit chosen in the dropdown (item 0 is a placeholder).
    /// </summary>
    private BrandKit? SelectedVideoBrandKit()
    {
        // Returns null when nothing past the placeholder is selected, when the index is out of
        // range, or when the item is not a BrandKit.
        if (_videoBrandKitChoice is not { } choice || choice.SelectedIndex <= 0 || choice.SelectedIndex >= choice.Items.Count)
            return null;
        return choice.Items[choice.SelectedIndex] as BrandKit;
    }
}
