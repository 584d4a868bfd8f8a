/*
 * Brand kits in the recording editor's Canvas inspector are listed in a dropdown, applied to the
 * recording, saved from it, imported, exported and deleted, with file work on the thread pool and
 * a check after each await that the form is still open and editing is still on. The dropdown is
 * filled from a locked snapshot of the shared settings library, and every library change goes
 * through UpdateBrandKitSettings, which either saves asynchronously or changes and normalizes the
 * settings in memory. The card's padding and corner-radius boxes write into _state, while
 * _updatingStudioEditors and _refreshingVideoBrandKits stop the code's own UI updates from being
 * taken as user edits.
 */
using GaldaVio.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Index 0 is always a placeholder, so kit i sits at index i + 1. A null selectId keeps the
    /// current selection; any non-null id skips that fallback.
    /// </summary>
    private void RefreshVideoBrandKitChoices(string? selectId = null)
    {
        // The combo box exists only once the card is built, and nothing is refilled while the form
        // closes.
        if (_videoBrandKitChoice is null || _closing)
        {
            return;
        }

        selectId ??= SelectedVideoBrandKit()?.Id;

        BrandKit[] presets;
        // Copying under the lock gives the loop a stable array while other code may change the
        // library.
        lock (_brandKitSettings)
        {
            presets = _brandKitSettings.BrandKitLibrary.ToArray();
        }

        // ApplySelectedVideoBrandKitAsync returns early while this flag is set, so clearing and
        // refilling the items does not apply a kit.
        _refreshingVideoBrandKits = true;
        try
        {
            _videoBrandKitChoice.Items.Clear();
            _videoBrandKitChoice.Items.Add(presets.Length == 0 ? "No brand kits yet" : "Choose a brand kit…");
            foreach (var preset in presets)
            {
                _videoBrandKitChoice.Items.Add(preset);
            }

            // FindIndex gives -1 for no match, which lands on the placeholder at 0; a match at
            // presets[2] selects index 3.
            _videoBrandKitChoice.SelectedIndex = Array.FindIndex(
                presets,
                candidate => string.Equals(candidate.Id, selectId, StringComparison.Ordinal)) + 1;
        }
        finally
        {
            _refreshingVideoBrandKits = false;
        }

        // Kit count and selection may both have changed, so button states are recomputed.
        SyncVideoBrandKitButtons();
    }

    /// <summary>
    /// Each control may still be null before the card is built. Choice, save and import need only
    /// editing to be on (choice also needs at least one kit); export and delete also need a
    /// selected kit.
    /// </summary>
    private void SyncVideoBrandKitButtons()
    {
        var available = _recordingEditingEnabled;
        var hasSelection = SelectedVideoBrandKit() is not null;
        if (_videoBrandKitChoice is not null)
        {
            _videoBrandKitChoice.Enabled = available
                && _brandKitSettings.BrandKitLibrary.Count > 0;
        }
        if (_videoBrandKitSave is not null)
        {
            _videoBrandKitSave.Enabled = available;
        }
        if (_videoBrandKitImport is not null)
        {
            _videoBrandKitImport.Enabled = available;
        }
        if (_videoBrandKitExport is not null)
        {
            _videoBrandKitExport.Enabled = available && hasSelection;
        }
        if (_videoBrandKitDelete is not null)
        {
            _videoBrandKitDelete.Enabled = available && hasSelection;
        }
    }

    /// <summary>
    /// Applies the selected kit's canvas, background, and caption colours to the recording as one undoable edit.
    /// </summary>
    private async Task ApplySelectedVideoBrandKitAsync()
    {
        // Buttons are synced first, so they match the new selection even when the apply returns
        // early.
        SyncVideoBrandKitButtons();
        // Selection changes caused by refilling the dropdown or by pushing state into the editors
        // are ignored, which keeps an apply from starting another.
        if (_refreshingVideoBrandKits
            || _updatingStudioEditors
            || !_recordingEditingEnabled
            || SelectedVideoBrandKit() is not { } preset)
        {
            return;
        }

        // Each call takes a new id; after the await, a call whose id is no longer the latest drops
        // its result, so quick successive picks apply only the last kit.
        var requestId = ++_videoBrandKitRequest;
        var paths = new AppPaths();
        byte[] background;
        try
        {
            // A cancelled editor lifetime token ends the apply with no change to the recording.
            background = await Task.Run(
                () => BrandKits.LoadBackgroundPng(preset, paths, false),
                _editorLifetime.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            UiWorkJournal.Report("recording-brand-kit-image", exception);
            background = [];
        }
        // The form may have closed, editing may have been turned off, or a newer pick may have
        // started while the picture loaded.
        if (_closing
            || IsDisposed
            || requestId != _videoBrandKitRequest
            || !_recordingEditingEnabled)
        {
            return;
        }

        // Called before _state is replaced, in the same order UpdateStudioCanvasFromEditors uses.
        RecordRecordingEditMutation();
        _state = BrandKits.ToRecording(preset, _state, background);
        // Caption colours are replaced only when the kit defines them; otherwise the previous
        // colours stay.
        if (BrandKits.CaptionColorsOf(preset) is { } captionColors)
        {
            _brandCaptionColors = captionColors;
        }
        // UpdateStudioCanvasFromEditors returns while this flag is set, so writing the new values
        // into the boxes records no second edit; finally clears it even if syncing throws.
        _updatingStudioEditors = true;
        try
        {
            SynchronizeStudioCanvasEditorsFromState();
        }
        finally
        {
            _updatingStudioEditors = false;
        }
        RefreshStudioIntroInspector();
        RefreshStudioCaptionInspector();

        // An empty picture with a gradient background means the load failed or found nothing, and
        // the status text says the colour is used instead.
        var noPicture = background.Length == 0
            && preset.BackgroundKind is BrandKitBackgroundKind.Gradient;
        AfterStudioBackgroundChanged(
            noPicture
                ? $"Applied brand kit “{preset.Name}”; its background picture is missing, so its colour is used"
                : $"Applied brand kit “{preset.Name}”");
    }

    /// <summary>
    /// The name comes from a dialog and is passed through BrandKit.CleanName; blank names and
    /// cancel end without saving.
    /// </summary>
    private async Task SaveVideoBrandKitAsync()
    {
        if (!_recordingEditingEnabled)
        {
            return;
        }
        string name;
        using (var dialog = new CanvasPresetNameDialog(_theme, "Save brand kit", "Kit name"))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.PresetName))
            {
                return;
            }
            name = BrandKit.CleanName(dialog.PresetName);
        }

        // _state is copied to a local so the background task builds the kit from the recording as
        // it was when saving began.
        var state = _state;
        var paths = new AppPaths();
        try
        {
            var preset = await Task.Run(() => BrandKits.FromRecording(name, state, paths), _editorLifetime.Token)
                .ConfigureAwait(true);
            if (_closing || IsDisposed)
            {
                return;
            }

            // Storing happens back on the UI thread, and only if the form is still open.
            StoreVideoBrandKit(preset, paths);
            _status.Text = $"Saved brand kit “{preset.Name}”. The screenshot editor can apply it too.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            UiWorkJournal.Report("recording-brand-kit-save", exception);
            if (!_closing)
            {
                _status.Text = $"The brand kit could not be saved: {exception.Message}";
            }
        }
    }

    /// <summary>
    /// Stores a video kit, replacing one of the same name, and deletes the replaced kit's image when it differs.
    /// </summary>
    private void StoreVideoBrandKit(BrandKit preset, AppPaths paths)
    {
        BrandKit? replaced = null;
        // Names match case-insensitively, so "Blue" replaces an existing "blue" at the same
        // position instead of adding a second kit.
        UpdateBrandKitSettings(settings =>
        {
            var index = settings.BrandKitLibrary.FindIndex(candidate =>
                string.Equals(candidate.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                replaced = settings.BrandKitLibrary[index];
                settings.BrandKitLibrary[index] = preset;
            }
            else
            {
                settings.BrandKitLibrary.Add(preset);
            }
        });

        // The old image is deleted only when the new kit uses a different file name, so a
        // replacement that reuses the same file keeps it; the delete is not awaited.
        if (replaced is { } old && !string.Equals(old.ImageFileName, preset.ImageFileName, StringComparison.Ordinal))
        {
            _ = Task.Run(() => BrandKits.DeleteImage(old, paths));
        }
        // Selecting the stored kit's id lets a later ApplySelectedVideoBrandKitAsync pick it up,
        // as import relies on.
        RefreshVideoBrandKitChoices(preset.Id);
    }

    private void UpdateBrandKitSettings(Action<AppSettings> mutate)
    {
        // When persisting, the update is started and not awaited; ObserveBrandKitSaveAsync logs
        // its expected failures.
        if (_brandKitsPersist)
        {
            _ = ObserveBrandKitSaveAsync(SettingsGate.UpdateAsync(_brandKitSettings, mutate));
            return;
        }
        // Without persistence the library is changed in memory and Normalize runs right after the
        // caller's change.
        SettingsGate.Mutate(_brandKitSettings, settings =>
        {
            mutate(settings);
            settings.Normalize();
        });
    }

    /// <summary>
    /// Only I/O, access and invalid-operation failures are caught and logged here; other exception
    /// types are not caught.
    /// </summary>
    private static async Task ObserveBrandKitSaveAsync(Task save)
    {
        try
        {
            await save.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            UiWorkJournal.Report("recording-brand-kit-settings", exception);
        }
    }

    /// <summary>
    /// The chosen file is imported on the thread pool, stored like a saved kit, then applied at
    /// once.
    /// </summary>
    private async Task ImportVideoBrandKitAsync()
    {
        if (!_recordingEditingEnabled)
        {
            return;
        }
        using var dialog = new OpenFileDialog
        {
            Title = "Import brand kit",
            Filter = "GaldaVio brand kit (*.galdaviokit)|*.galdaviokit",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var path = dialog.FileName;
        var paths = new AppPaths();
        try
        {
            var preset = await Task.Run(() => BrandKits.Import(path, paths), _editorLifetime.Token)
                .ConfigureAwait(true);
            if (_closing || IsDisposed)
            {
                return;
            }
            // StoreVideoBrandKit selects the imported kit in the dropdown, so the following apply
            // uses it.
            StoreVideoBrandKit(preset, paths);
            await ApplySelectedVideoBrandKitAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Text.Json.JsonException or FormatException or NotSupportedException)
        {
            if (!_closing)
            {
                _status.Text = $"Brand kit not imported: {exception.Message}";
            }
        }
    }

    private async Task ExportVideoBrandKitAsync()
    {
        if (SelectedVideoBrandKit() is not { } preset)
        {
            return;
        }
        // The suggested file name is the kit name made file-safe by
        // AnnotationEditorForm.SafeKitFileName plus the kit extension.
        using var dialog = new SaveFileDialog
        {
            Title = "Export brand kit",
            Filter = "GaldaVio brand kit (*.galdaviokit)|*.galdaviokit",
            DefaultExt = ".galdaviokit".TrimStart('.'),
            AddExtension = true,
            OverwritePrompt = true,
            FileName = AnnotationEditorForm.SafeKitFileName(preset.Name) + ".galdaviokit",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var path = dialog.FileName;
        var paths = new AppPaths();
        try
        {
            // A cancelled lifetime token ends the export silently; I/O and access failures are
            // shown in the status bar.
            await Task.Run(() => BrandKits.Export(preset, path, paths), _editorLifetime.Token)
                .ConfigureAwait(true);
            if (!_closing)
            {
                _status.Text = $"Exported brand kit “{preset.Name}” to {Path.GetFileName(path)}.";
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            if (!_closing)
            {
                _status.Text = $"Brand kit not exported: {exception.Message}";
            }
        }
    }

    private void DeleteSelectedVideoBrandKit()
    {
        if (SelectedVideoBrandKit() is not { } preset)
        {
            return;
        }
        // Kits are removed by id, not by name, and the image delete runs in the background without
        // being awaited.
        UpdateBrandKitSettings(settings => settings.BrandKitLibrary.RemoveAll(candidate =>
            string.Equals(candidate.Id, preset.Id, StringComparison.Ordinal)));
        var paths = new AppPaths();
        _ = Task.Run(() => BrandKits.DeleteImage(preset, paths));
        // A non-null id skips the fallback to the current selection, which is the kit just
        // deleted.
        RefreshVideoBrandKitChoices(string.Empty);
        _status.Text = $"Deleted brand kit “{preset.Name}”.";
    }

    private Panel BuildCanvasInspectorCard()
    {
        // Rows are added section by section and laid out once by Apply after all sections are
        // filled.
        var card = CreateInspectorCard("Canvas", 440);
        var rows = new InspectorRowLayout(card, 42, 14, 16, 14);
        _canvasRowLayout = rows;

        rows.BeginSection(StudioCanvasSectionBrand);
        AddBrandKitRows(card, rows);

        rows.BeginSection(StudioCanvasSectionShape);
        AddOutputShapeRows(card, rows);

        rows.BeginSection(StudioCanvasSectionFrame);
        var padding = AddInspectorCaption(card, "Padding (px)", 0, 0);
        // Padding and corner radius both run from 0 to 240 in steps of 4 and start from the
        // current canvas values.
        _canvasPadding = CreateNumberBox(_theme, 0, 0, 124);
        _canvasPadding.Minimum = 0;
        _canvasPadding.Maximum = 240;
        _canvasPadding.Increment = 4;
        _canvasPadding.Value = _state.Canvas.PaddingPixels;
        _canvasPadding.AccessibleName = "Video canvas padding pixels";
        card.Controls.Add(_canvasPadding);

        var corners = AddInspectorCaption(card, "Corner radius", 0, 0);
        _canvasCornerRadius = CreateNumberBox(_theme, 0, 0, 128);
        _canvasCornerRadius.Minimum = 0;
        _canvasCornerRadius.Maximum = 240;
        _canvasCornerRadius.Increment = 4;
        _canvasCornerRadius.Value = _state.Canvas.CornerRadiusPixels;
        _canvasCornerRadius.AccessibleName = "Video rounded corner radius pixels";
        card.Controls.Add(_canvasCornerRadius);
        rows.AddPairRow(padding, _canvasPadding, corners, _canvasCornerRadius, 16, 20, 124, 128, 8, 0, false, false);

        rows.BeginSection(StudioCanvasSectionBackground);
        AddBackgroundPickerRows(card, rows);

        rows.BeginSection(StudioCanvasSectionLight);
        AddLightingRows(card, rows);

        rows.BeginSection(null);
        rows.Apply(card.Width);

        // Handlers are attached only after the initial values are set, so building the card
        // records no edit.
        _canvasPadding.ValueChanged += (_, _) => UpdateStudioCanvasFromEditors();
        _canvasCornerRadius.ValueChanged += (_, _) => UpdateStudioCanvasFromEditors();
        _canvasBackground.SelectedIndexChanged += (_, _) => OnStudioBackgroundColorChanged();
        SynchronizeStudioBackgroundEditors();
        return card;
    }

    /// <summary>
    /// The background is taken from the current canvas unchanged and the decimal box values are
    /// cast to int; padding 24 and radius 12 give "Canvas: 24px padding • 12px corners."
    /// </summary>
    private void UpdateStudioCanvasFromEditors()
    {
        if (_updatingStudioEditors
            || _canvasPadding is null
            || _canvasCornerRadius is null
            || _canvasBackground is null)
        {
            return;
        }

        RecordRecordingEditMutation();
        _state = _state.WithCanvas(new RecordingCanvasEditSettings(
            (int)_canvasPadding.Value,
            _state.Canvas.Background,
            (int)_canvasCornerRadius.Value));
        QueueStudioPreview();
        _status.Text = $"Canvas: {_state.Canvas.PaddingPixels}px padding • "
            + $"{_state.Canvas.CornerRadiusPixels}px corners.";
    }

    /// <summary>
    /// SyncVideoBrandKitButtons reads _recordingEditingEnabled, not the enabled argument, so the
    /// brand-kit buttons follow that field.
    /// </summary>
    private void SetStudioCanvasEditorsEnabled(bool enabled)
    {
        if (_canvasPadding is not null)
        {
            _canvasPadding.Enabled = enabled;
        }
        if (_canvasCornerRadius is not null)
        {
            _canvasCornerRadius.Enabled = enabled;
        }
        if (_canvasBackground is not null)
        {
            _canvasBackground.Enabled = enabled;
        }
        SetStudioBackgroundEditorsEnabled(enabled);
        SetVideoLightEditorsEnabled(enabled);
        SyncVideoBrandKitButtons();
    }

    /// <summary>
    /// Setting Value fires ValueChanged, so callers wrap this in _updatingStudioEditors, as
    /// ApplySelectedVideoBrandKitAsync does, to avoid recording an edit.
    /// </summary>
    private void SynchronizeStudioCanvasEditorsFromState()
    {
        if (_canvasPadding is not null)
        {
            _canvasPadding.Value = _state.Canvas.PaddingPixels;
        }
        if (_canvasCornerRadius is not null)
        {
            _canvasCornerRadius.Value = _state.Canvas.CornerRadiusPixels;
        }
        SynchronizeStudioBackgroundEditors();
        SynchronizeVideoLightEditors();
    }

    /// <summary>
    /// Returns the padding and corner-radius boxes, which are null until BuildCanvasInspectorCard
    /// has run.
    /// </summary>
    private IEnumerable<ModernNumberBox> GetCanvasHistoryNumberBoxes()
    {
        return
        [
            _canvasPadding,
            _canvasCornerRadius,
        ];
    }
}
