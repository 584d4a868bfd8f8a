/*
 * Extends the annotation editor form with three related jobs. It gives screen readers a
 * description of the canvas and lets Tab move the selection between annotation objects. A
 * one-second timer drives autosave into a recovery session. It also restyles the canvas background
 * through Beautify, a logo-generated picture, the built-in picture grid and a brand-kit library
 * kept in settings. Autosave compares document and file-name references against snapshots of what
 * the last tick observed and what was last written, and queues a write only after the document has
 * stayed unchanged long enough. Background work checks request counters and the identity of the
 * original frame after each await, so stale results are dropped.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Sets the name and description on every call, but speaks only when the inspector title
    /// differs from the last one recorded. For example, 3 objects gives "3 objects. Tab and
    /// Shift+Tab move between them…", formatted with the invariant culture.
    /// </summary>
    private void SyncCanvasAccessibility(string inspectorTitle)
    {
        int objects = _document.Objects.Count;
        _canvas.AccessibleName = "Screenshot canvas, " + inspectorTitle;
        _canvas.AccessibleDescription = objects switch
        {
            0 => "No objects. Choose a tool to add one.",
            1 => "1 object. Tab selects it; arrow keys nudge the selection.",
            _ => objects.ToString(CultureInfo.InvariantCulture)
                + " objects. Tab and Shift+Tab move between them; arrow keys nudge the selection.",
        };
        // Repeated syncs with an unchanged title stay silent, so the screen reader does not
        // re-read the same title on every refresh.
        if (string.Equals(inspectorTitle, _announcedInspectorTitle, StringComparison.Ordinal))
        {
            return;
        }

        // The title is recorded even when the canvas lacks focus, so a change made while focus was
        // elsewhere is not announced later.
        _announcedInspectorTitle = inspectorTitle;
        if (_canvas.ContainsFocus)
        {
            AnnounceToScreenReader(inspectorTitle);
        }
    }

    /// <summary>
    /// Finds the object one step before or after the selection in document order. It reports
    /// nothing while there are no objects or while a gesture is in progress.
    /// </summary>
    private bool TryGetAdjacentCanvasObject(bool backward, out Guid id)
    {
        id = default;
        IReadOnlyList<AnnotationObject> objects = _document.Objects;
        if (objects.Count == 0 || _gestureStart is not null)
        {
            return false;
        }

        // A selected id that is not in the list leaves current at -1, which is handled the same as
        // having no selection.
        int current = -1;
        if (_editorState.SelectedId is Guid selected)
        {
            for (int index = 0; index < objects.Count; index++)
            {
                if (objects[index].Id == selected)
                {
                    current = index;
                    break;
                }
            }
        }

        // With no selection, backward picks the last object and forward picks the first. Otherwise
        // the index steps by one: selection at 2 of 5 going backward gives 1, and selection at 4
        // going forward gives 5, which is out of range.
        int target = current < 0 ? backward ? objects.Count - 1 : 0 : current + (backward ? -1 : 1);
        if (target < 0 || target >= objects.Count)
        {
            // End of the list: Tab keeps its normal path out of the canvas.
            return false;
        }

        id = objects[target].Id;
        return true;
    }

    /// <summary>Tab stays on the canvas while there is another object to select in that direction.</summary>
    private bool CanvasWantsTab(bool forward) => TryGetAdjacentCanvasObject(!forward, out _);

    /// <summary>
    /// Consumes only a plain or Shift+Tab while the canvas itself has focus; Shift moves backward.
    /// On success it selects the neighbouring object instead of the base image and refreshes the
    /// inspector, the layer styles and the canvas paint.
    /// </summary>
    private bool TrySelectAdjacentCanvasObject(KeyEventArgs eventArgs)
    {
        if (eventArgs.KeyCode != Keys.Tab
            || eventArgs.Control
            || eventArgs.Alt
            || !_canvas.Focused
            || !TryGetAdjacentCanvasObject(eventArgs.Shift, out Guid adjacent))
        {
            return false;
        }

        _editorState.SelectedId = adjacent;
        _editorState.BaseImageSelected = false;
        EnterSelectionMode();
        SyncInspector();
        RefreshLayerSelectionStyles();
        _canvas.Invalidate();
        return true;
    }

    /// <summary>
    /// Enables autosave only once; later calls return immediately. A restored recovery entry is
    /// adopted, and otherwise a fresh screenshot session is created.
    /// </summary>
    internal void EnableAutosave(EditorRecoveryEntry? restored = null)
    {
        if (_recovery is not null)
        {
            return;
        }

        _recovery = restored is null
            ? EditorRecoverySession.Create(EditorRecoveryKind.Screenshot)
            : EditorRecoverySession.Adopt(restored);
        // For a recovered document, its display name is restored and both written snapshots are
        // set to the current document. The first tick therefore treats it as already written.
        if (restored is not null)
        {
            if (!string.IsNullOrWhiteSpace(restored.Manifest.DisplayName))
            {
                _editorFileName = restored.Manifest.DisplayName;
                if (_fileNameLabel is not null)
                {
                    _fileNameLabel.Text = _editorFileName;
                }
            }

            _lastSavedEditorFileName = RecoveredBaselineName;
            // The first autosave of the recovered document repeats the disk state; skip it.
            _autosaveWrittenDocument = _document;
            _autosaveWrittenName = _editorFileName;
            RefreshHeaderDocumentState();
        }

        _autosaveObservedDocument = _document;
        _autosaveObservedName = _editorFileName;
        // Environment.TickCount64 is a monotonic millisecond count, so the idle interval cannot go
        // negative when the wall clock changes.
        _autosaveChangedAt = Environment.TickCount64;
        _autosaveTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _autosaveTimer.Tick += (_, _) => AutosaveTick();
        _autosaveTimer.Start();
        // EndAutosave stops the timer and discards the recovery session once the form has closed.
        FormClosed += (_, _) => EndAutosave();
    }

    /// <summary>
    /// Each tick compares the current document and name with the observed snapshot, then with the
    /// written snapshot, and only then checks the idle time. Change detection is by reference, so
    /// only edits that replace _document are seen. For example, an edit seen on one tick restarts
    /// the idle clock, and later ticks that see the same reference queue a write once
    /// AutosaveIdleMilliseconds has elapsed.
    /// </summary>
    private void AutosaveTick()
    {
        // Reads the session into a local once, so this tick works with a single session instance
        // throughout.
        EditorRecoverySession? recovery = _recovery;
        if (recovery is null || _closing || IsDisposed)
        {
            return;
        }

        EditableProjectDocument document = _document;
        string current = _editorFileName;
        if (!ReferenceEquals(document, _autosaveObservedDocument) || !string.Equals(current, _autosaveObservedName, StringComparison.Ordinal))
        {
            // The document changed since the last tick: no save yet, just observe.
            _autosaveObservedDocument = document;
            _autosaveObservedName = current;
            _autosaveChangedAt = Environment.TickCount64;
            return;
        }

        if (ReferenceEquals(document, _autosaveWrittenDocument) && string.Equals(current, _autosaveWrittenName, StringComparison.Ordinal))
        {
            // Everything written has settled. Undone back to the saved document: the
            // autosave is pure overhead again, so withdraw it (a redo re-enables it).
            if (recovery.HasFiles && !HasUnsavedEditorChanges())
            {
                recovery.DeleteFiles();
            }

            return;
        }

        // Still inside the idle window since the last observed change, so the write waits for a
        // later tick.
        if (Environment.TickCount64 - _autosaveChangedAt < AutosaveIdleMilliseconds)
        {
            return;
        }

        // The written snapshot is updated before deciding, so the next tick with the same document
        // falls into the settled branch instead of queueing again.
        _autosaveWrittenDocument = document;
        _autosaveWrittenName = current;
        if (!HasUnsavedEditorChanges())
        {
            // Every change since the last write/save was undone: keep the disk clean.
            if (recovery.HasFiles)
            {
                recovery.DeleteFiles();
            }

            return;
        }

        // The lambda captures this tick's document, so the queued write stores the version that
        // stayed idle even if _document is replaced before the write runs.
        recovery.QueueSave((path, cancellation) => WriteAutosaveAsync(document, path, cancellation), current, null);
    }

    /// <summary>
    /// Caches the PNG encoding of the original frame, keyed by the frame's reference. Writes that
    /// share the same frame reuse the bytes, and encoding happens again only after the original is
    /// replaced.
    /// </summary>
    private async Task WriteAutosaveAsync(EditableProjectDocument document, string path, CancellationToken cancellation)
    {
        if (!ReferenceEquals(_autosaveEncodedFrame, document.Original) || _autosaveEncodedOriginal is null)
        {
            _autosaveEncodedOriginal = PngEncoder.Encode(document.Original);
            _autosaveEncodedFrame = document.Original;
        }

        // ConfigureAwait(false) is fine here because nothing after the await touches the form.
        await EditableProjectStore.SaveAsync(document, path, _autosaveEncodedOriginal, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Tears down the timer, the recovery session and the encode cache. The null checks mean a
    /// second call does nothing.
    /// </summary>
    private void EndAutosave()
    {
        System.Windows.Forms.Timer? timer = _autosaveTimer;
        timer?.Stop();
        timer?.Dispose();
        _autosaveTimer = null;
        EditorRecoverySession? recovery = _recovery;
        recovery?.Discard();
        _recovery = null;

        _autosaveEncodedOriginal = null;
        _autosaveEncodedFrame = null;
    }

    /// <summary>
    /// The first press, when saved canvas presets exist, selects the first saved preset at index 1
    /// (index 0 is not a preset). Because the counter increments on every press that reaches this
    /// line, that path can happen only once. Later presses choose a random built-in background
    /// other than the current one.
    /// </summary>
    private void ApplyBeautify()
    {
        if (_syncingInspector || _closing) return;
        SelectCanvasVisualsContext();
        if (!_editorState.BaseImageSelected) return;
        if (_beautifyPresses++ == 0 && _settings.EditorCanvasPresets.Count > 0
            && _inspectorCanvasSavedPreset.Items.Count > 1)
        {
            // First press: the user's own saved canvas look is the obvious place to start.
            _inspectorCanvasSavedPreset.SelectedIndex = 1;
            return;
        }
        string? current = GetCanvasStyle().BackgroundBuiltInId;
        BuiltInBackground[] pool = BuiltInBackgrounds.All
            .Where(item => !string.Equals(item.Id, current, StringComparison.Ordinal)).ToArray();
        if (pool.Length == 0) return;
        BuiltInBackground pick = pool[_beautifyRandom.Next(pool.Length)];
        byte[]? bytes = BuiltInBackgrounds.TryGetImageBytes(pick.Id);
        if (bytes is null)
        {
            UpdateToolStatus("That built-in background is not available in this build.", announce: true);
            return;
        }
        ImagePixelRect crop = _document.CropBounds;
        // Inset and radius scale with the crop's short edge. A 1920×1080 crop gives inset
        // round(86.4)=86 and radius round(12.96)=13. A 300×200 crop gives 16 and 2.4, which clamp
        // up to 32 and 8.
        int shortEdge = Math.Max(1, Math.Min(crop.Width, crop.Height));
        double inset = Math.Clamp(Math.Round(shortEdge * 0.08), 32, 160);
        double radius = Math.Clamp(Math.Round(shortEdge * 0.012), 8, 20);
        // Bumping the request counter makes any logo-background generation still in flight discard
        // its result when it returns.
        _backgroundImageRequest++;
        _canvasBackgroundImageSourcePath = null;
        // Shadow is turned off, and existing lighting is kept only when it is enabled; otherwise
        // the spotlight preset is applied.
        ApplyInspectorCanvas(style => style with
        {
            BackgroundBuiltInId = pick.Id,
            BackgroundImageAssetEntryName = null,
            BackgroundImagePng = bytes,
            BackgroundImageScaleMode = CanvasBackgroundImageScaleMode.CoverReclaimBleed,
            InsetPixels = inset,
            CornerRadius = radius,
            Shadow = false,
            Lighting = style.Lighting.Enabled
                ? style.Lighting
                : SceneLightPresets.Create(SceneLightPreset.Spotlight, null),
        });
        SyncInspector();
        UpdateToolStatus("Beautified with " + pick.Name + ". Press Beautify again for another look.", announce: true);
    }

    /// <summary>
    /// Renders a background from the brand dialog's choice on a worker thread. As an async void
    /// handler, it catches every exception so that none escapes to the UI message loop.
    /// </summary>
    private async void GenerateInspectorCanvasBackgroundFromLogo()
    {
        if (_syncingInspector
            || !_editorState.BaseImageSelected)
        {
            return;
        }

        BrandBackgroundChoice? choice;
        using (var dialog = new BrandBackgroundDialog(_editorTheme))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            choice = dialog.Choice;
        }

        AcquiredFrame source = _document.Original;
        int request = ++_backgroundImageRequest;
        ImagePixelRect crop = _document.CropBounds;
        // The aspect ratio follows the crop, for example 1600×900 gives 1.777…; a zero-height crop
        // falls back to 1.6.
        double aspect = crop.Height > 0 ? (double)crop.Width / crop.Height : 1.6;
        UpdateToolStatus("Generating the background…", announce: true);
        try
        {
            byte[] bytes = await RunEditorWorkerAsync<byte[]>(() => choice!.RenderJpeg(aspect), false);
            // Drops the result if the form is closing, a newer background request started, or the
            // original frame was replaced while rendering.
            if (_closing || request != _backgroundImageRequest || !ReferenceEquals(source, _document.Original))
            {
                return;
            }

            _canvasBackgroundImageSourcePath = null;
            // An inset of zero or less becomes 25. The radius becomes 25 only when both inset and
            // radius were unset, so inset 0 with radius 10 gives inset 25 and radius 10.
            ApplyInspectorCanvas(style => style with
            {
                BackgroundImageAssetEntryName = EditableProjectStore.GetBackgroundImageEntryName(),
                BackgroundImagePng = bytes,
                BackgroundBuiltInId = null,
                BackgroundImageScaleMode = CanvasBackgroundImageScaleMode.CoverReclaimBleed,
                InsetPixels = style.InsetPixels <= 0 ? 25 : style.InsetPixels,
                CornerRadius = style.InsetPixels <= 0 && style.CornerRadius <= 0 ? 25 : style.CornerRadius,
            });
            SyncInspector();
            UpdateToolStatus("Background generated from your logo.", announce: true);
        }
        catch (Exception exception)
        {
            ReportEditorWorkFailure("brand-background", exception);
            if (!_closing)
            {
                EditorNoticeDialog.Show(this, exception.Message, "Background unavailable",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, _editorTheme);
            }
        }
    }

    /// <summary>
    /// Builds the brand-kit controls. The async handlers are started with their tasks discarded, so
    /// any errors are handled inside each method.
    /// </summary>
    private void BuildBrandKitInspector(FlowLayoutPanel flow)
    {
        _brandKitSection = AddInspectorSectionHeader(flow, "Brand kit");
        _brandKitChoice = new ModernChoice { Width = 236, AccessibleName = "Brand kit" };
        _brandKitChoice.SelectedIndexChanged += (_, _) => _ = ApplySelectedBrandKitAsync();
        flow.Controls.Add(_brandKitChoice);

        _brandKitSave = CreateInspectorActionButton("Save this look as a kit…");
        _brandKitSave.Click += (_, _) => _ = SaveBrandKitAsync();
        flow.Controls.Add(_brandKitSave);

        _brandKitRow = new FlowLayoutPanel
        {
            Width = 236,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(3, 0, 3, 0),
            Padding = Padding.Empty,
        };
        _brandKitImport = AddBrandKitRowButton("Import…", "Import a brand kit file",
            () => _ = ImportBrandKitAsync());
        _brandKitExport = AddBrandKitRowButton("Export…", "Export the selected brand kit to a file",
            () => _ = ExportBrandKitAsync());
        _brandKitDelete = AddBrandKitRowButton("Delete", "Delete the selected brand kit",
            DeleteSelectedBrandKit);
        flow.Controls.Add(_brandKitRow);

        // Rebuilds the kit list each time the form is activated, so the chooser reflects the
        // library as it stands in settings.
        Activated += (_, _) => RefreshBrandKitChoices();
        RefreshBrandKitChoices();
    }

    /// <summary>
    /// Must run after _brandKitRow exists. The first two buttons get a 4-pixel right margin and the
    /// third gets none, so 3×76+2×4=236 fits the row width exactly.
    /// </summary>
    private EditorVectorButton AddBrandKitRowButton(string text, string accessibleName, Action click)
    {
        EditorVectorButton button = CreateInspectorActionButton(text);
        button.Width = 76;
        button.Margin = new Padding(0, 0, _brandKitRow!.Controls.Count < 2 ? 4 : 0, 0);
        button.AccessibleName = accessibleName;
        button.Click += (_, _) => click();
        _brandKitRow.Controls.Add(button);
        return button;
    }

    private void SetBrandKitInspectorVisible(bool visible)
    {
        _brandKitSection!.Visible = visible;
        _brandKitChoice!.Visible = visible;
        _brandKitSave!.Visible = visible;
        _brandKitRow!.Visible = visible;
    }

    /// <summary>
    /// The chooser is enabled only when the library is non-empty. Export and Delete also require a
    /// real kit, not the prompt row.
    /// </summary>
    private void SyncBrandKitInspectorEnabled()
    {
        bool selected = _editorState.BaseImageSelected;
        bool kitSelected = SelectedBrandKit() is not null;
        _brandKitChoice!.Enabled = selected && _settings.BrandKitLibrary.Count > 0;
        _brandKitSave!.Enabled = selected;
        _brandKitImport!.Enabled = selected;
        _brandKitExport!.Enabled = selected && kitSelected;
        _brandKitDelete!.Enabled = selected && kitSelected;
    }

    /// <summary>
    /// Row 0 is the prompt text, so index 0 or below yields no kit, as does any item that is not a
    /// BrandKit.
    /// </summary>
    private BrandKit? SelectedBrandKit()
        => _brandKitChoice!.SelectedIndex <= 0 || _brandKitChoice.SelectedIndex >= _brandKitChoice.Items.Count
            ? null
            : _brandKitChoice.Items[_brandKitChoice.SelectedIndex] as BrandKit;

    /// <summary>
    /// With no id passed, the current selection is preserved across the rebuild. The library is
    /// copied under a lock on the settings object before the items are rebuilt.
    /// </summary>
    private void RefreshBrandKitChoices(string? selectId = null)
    {
        if (_brandKitChoice is null || _closing)
        {
            return;
        }

        selectId ??= SelectedBrandKit()?.Id;
        List<BrandKit> kits;
        lock (_settings)
        {
            kits = [.. _settings.BrandKitLibrary];
        }

        // Setting SelectedIndex raises SelectedIndexChanged. This flag stops
        // ApplySelectedBrandKitAsync from applying a kit while the list is rebuilt.
        _refreshingBrandKits = true;
        try
        {
            _brandKitChoice.Items.Clear();
            _brandKitChoice.Items.Add(kits.Count == 0 ? "No brand kits yet" : "Choose a brand kit…");
            foreach (BrandKit kit in kits)
            {
                _brandKitChoice.Items.Add(kit);
            }

            // No match gives FindIndex -1, which selects the prompt row at 0; a match at k selects
            // row k+1.
            int found = kits.FindIndex(kit => string.Equals(kit.Id, selectId, StringComparison.Ordinal));
            _brandKitChoice.SelectedIndex = found + 1;
        }
        finally
        {
            _refreshingBrandKits = false;
        }

        SyncBrandKitInspectorEnabled();
    }

    // Choosing a kit styles the open screenshot immediately (no Apply button).
    // Selecting the prompt row does nothing.
    private async Task ApplySelectedBrandKitAsync()
    {
        // Runs before the guards, so the Export and Delete buttons follow the selection even when
        // nothing is applied.
        SyncBrandKitInspectorEnabled();
        if (_refreshingBrandKits || _syncingInspector || !_editorState.BaseImageSelected
            || SelectedBrandKit() is not { } kit)
        {
            return;
        }

        int request = ++_brandKitRequest;
        AcquiredFrame source = _document.Original;
        AppPaths paths = new();
        byte[] png;
        try
        {
            // An unreadable picture file becomes an empty array. The kit is still applied, and the
            // status message then reports that its colour is used instead.
            png = await RunEditorWorkerAsync<byte[]>(() => BrandKits.LoadBackgroundPng(kit, paths, true), false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ReportEditorWorkFailure("brand-kit-image", exception);
            png = [];
        }

        // Same staleness rule as the logo background, but with its own counter: a newer kit choice
        // or a replaced original discards this result.
        if (_closing || IsDisposed || request != _brandKitRequest || !ReferenceEquals(source, _document.Original))
        {
            return;
        }

        _canvasBackgroundImageSourcePath = null;
        ApplyInspectorCanvas(current => BrandKits.ToScreenshot(kit, current, png));
        if (kit.FontFamily is { } font)
        {
            AnnotationTextDialog.PreferFontFamily(font);
        }

        QueuePreviewRender(commit: true);
        SyncInspector();
        bool motifMissing = png.Length == 0
            && kit.BackgroundKind is BrandKitBackgroundKind.Image;
        UpdateToolStatus(motifMissing
            ? "Applied brand kit “" + kit.Name + "”; its background picture is missing, so its colour is used."
            : "Applied brand kit “" + kit.Name + "”.", announce: true);
    }

    private async Task SaveBrandKitAsync()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected)
        {
            return;
        }

        string name;
        using (var dialog = new CanvasPresetNameDialog(_editorTheme, "Save brand kit", "Kit name"))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.PresetName))
            {
                return;
            }

            // Style and last font are read on the UI thread before the worker builds the kit from
            // them.
            name = BrandKit.CleanName(dialog.PresetName);
        }

        CanvasVisualStyle style = GetCanvasStyle();
        string? font = AnnotationTextDialog.LastFontFamily;
        AppPaths paths = new();
        try
        {
            BrandKit kit = await RunEditorWorkerAsync<BrandKit>(() => BrandKits.FromScreenshot(name, style, font, paths), false);
            if (_closing || IsDisposed)
            {
                return;
            }

            StoreBrandKit(kit, paths);
            UpdateToolStatus("Saved brand kit “" + kit.Name + "”. The video editor can apply it too.", announce: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ReportEditorWorkFailure("brand-kit-save", exception);
            if (!_closing)
            {
                EditorNoticeDialog.Show(this, exception.Message, "Brand kit not saved",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, _editorTheme);
            }
        }
    }

    // One place for storing a kit: overwrite a same-named one (and drop its old picture
    // when the picture is being replaced), then persist.
    private void StoreBrandKit(BrandKit kit, AppPaths paths)
    {
        BrandKit? replaced = null;
        SettingsGate.Mutate(_settings, settings =>
        {
            // Names match case-insensitively, so saving "Blue" over an existing "blue" replaces
            // that entry in place.
            int existing = settings.BrandKitLibrary.FindIndex(candidate =>
                string.Equals(candidate.Name, kit.Name, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
            {
                replaced = settings.BrandKitLibrary[existing];
                settings.BrandKitLibrary[existing] = kit;
            }
            else
            {
                settings.BrandKitLibrary.Add(kit);
            }

            settings.Normalize();
        });
        // The old picture is deleted only when its file name differs from the new kit's, so a
        // picture still in use is not removed.
        if (replaced is { } old && !string.Equals(old.ImageFileName, kit.ImageFileName, StringComparison.Ordinal))
        {
            _ = Task.Run(() => BrandKits.DeleteImage(old, paths));
        }

        QueueEditorSettingsSave();
        // Selects the stored kit; the refresh flag stops this from applying it.
        RefreshBrandKitChoices(kit.Id);
    }

    private async Task ImportBrandKitAsync()
    {
        string path;
        using (var dialog = new OpenFileDialog
        {
            Title = "Import brand kit",
            Filter = "GaldaVio brand kit (*.galdaviokit)|*.galdaviokit",
            CheckFileExists = true,
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            path = dialog.FileName;
        }

        AppPaths paths = new();
        try
        {
            BrandKit kit = await RunEditorWorkerAsync<BrandKit>(() => BrandKits.Import(path, paths), false);
            if (_closing || IsDisposed)
            {
                return;
            }

            StoreBrandKit(kit, paths);
            // Applies the imported kit explicitly, because the selection made by StoreBrandKit was
            // suppressed by the refresh flag.
            await ApplySelectedBrandKitAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Text.Json.JsonException or FormatException or NotSupportedException)
        {
            if (!_closing)
            {
                EditorNoticeDialog.Show(this, exception.Message, "Brand kit not imported",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, _editorTheme);
            }
        }
    }

    private async Task ExportBrandKitAsync()
    {
        if (SelectedBrandKit() is not { } kit)
        {
            return;
        }

        string path;
        using (var dialog = new SaveFileDialog
        {
            Title = "Export brand kit",
            Filter = "GaldaVio brand kit (*.galdaviokit)|*.galdaviokit",
            DefaultExt = ".galdaviokit".TrimStart('.'),
            AddExtension = true,
            OverwritePrompt = true,
            FileName = SafeKitFileName(kit.Name) + ".galdaviokit",
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            path = dialog.FileName;
        }

        AppPaths paths = new();
        try
        {
            await RunEditorWorkerAsync<bool>(() =>
            {
                BrandKits.Export(kit, path, paths);
                return true;
            }, false);
            if (!_closing)
            {
                UpdateToolStatus($"Exported brand kit “{kit.Name}” to {Path.GetFileName(path)}.", announce: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            if (!_closing)
            {
                EditorNoticeDialog.Show(this, exception.Message, "Brand kit not exported",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, _editorTheme);
            }
        }
    }

    // Removing only the library entry and its picture bytes: the screenshot being
    // edited keeps everything it already took from the kit.
    private void DeleteSelectedBrandKit()
    {
        if (SelectedBrandKit() is not { } kit)
        {
            return;
        }

        // Removes by Id, unlike StoreBrandKit which matches by name. The picture is deleted
        // afterwards on a background task.
        SettingsGate.Mutate(_settings, settings =>
        {
            settings.BrandKitLibrary.RemoveAll(candidate => string.Equals(candidate.Id, kit.Id, StringComparison.Ordinal));
            settings.Normalize();
        });
        AppPaths paths = new();
        _ = Task.Run(() => BrandKits.DeleteImage(kit, paths));
        QueueEditorSettingsSave();
        RefreshBrandKitChoices(string.Empty);
        UpdateToolStatus("Deleted brand kit “" + kit.Name + "”.", announce: true);
    }

    /// <summary>
    /// Replaces each invalid file-name character with '-' and trims, so "Red/Blue" becomes
    /// "Red-Blue". A name left blank or whitespace-only becomes "Brand kit".
    /// </summary>
    internal static string SafeKitFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string cleaned = new([.. name.Select(character => invalid.Contains(character) ? '-' : character)]);
        return string.IsNullOrWhiteSpace(cleaned) ? "Brand kit" : cleaned.Trim();
    }

    private void BuildCanvasBuiltInPictureGrid(FlowLayoutPanel flow)
    {
        _inspectorCanvasBuiltInPicturesLabel = AddInspectorLabel(flow, "Built-in pictures");
        _inspectorCanvasBuiltInPictures =
            BackgroundSwatchGrid.Create(false, "Canvas built-in background pictures");
        _inspectorCanvasBuiltInPictures.Width = 236;
        // Picking a tile applies the picture at once through ApplyCanvasBuiltInPicture.
        _inspectorCanvasBuiltInPictures.SelectedIndexChanged += (_, _) => ApplyCanvasBuiltInPicture();
        flow.Controls.Add(_inspectorCanvasBuiltInPictures);
    }

    private void SyncCanvasBuiltInPictureGrid(CanvasVisualStyle style)
    {
        _inspectorCanvasBuiltInPictures!.Enabled = _editorState.BaseImageSelected;
        // A tile is highlighted only when the style has a built-in id and picture bytes. A
        // generated or kit background clears the built-in id, so nothing is highlighted.
        _inspectorCanvasBuiltInPictures.SelectId(
            style.BackgroundBuiltInId is not { Length: > 0 } id || style.BackgroundImagePng.Length == 0
                ? null
                : BackgroundSwatchGrid.ImageTileId(id));
    }

    // Mirrors the capture window's built-in grid: apply the picked picture now.
    private void ApplyCanvasBuiltInPicture()
    {
        // Tiles whose id lacks the "image:" prefix are ignored here. For the rest, the prefix is
        // stripped to get the built-in id.
        if (_syncingInspector || !_editorState.BaseImageSelected
            || _inspectorCanvasBuiltInPictures!.SelectedId is not { } tileId
            || !tileId.StartsWith("image:", StringComparison.Ordinal))
        {
            return;
        }

        string id = tileId["image:".Length..];
        byte[]? bytes = BuiltInBackgrounds.TryGetImageBytes(id);
        if (bytes is null)
        {
            UpdateToolStatus("That built-in background is not available in this build.", announce: true);
            // Re-syncing puts the grid back to the tile that matches the style, since the pick was
            // not applied.
            SyncInspector();
            return;
        }

        // Invalidates any logo generation in flight, as Beautify does, and reuses the same inset
        // and radius defaults as the logo background.
        _backgroundImageRequest++;
        _canvasBackgroundImageSourcePath = null;
        ApplyInspectorCanvas(style => style with
        {
            BackgroundBuiltInId = id,
            BackgroundImageAssetEntryName = null,
            BackgroundImagePng = bytes,
            InsetPixels = style.InsetPixels <= 0 ? 25 : style.InsetPixels,
            CornerRadius = style.InsetPixels <= 0 && style.CornerRadius <= 0 ? 25 : style.CornerRadius,
        });
        SyncInspector();
        UpdateToolStatus("Background set to " + (BuiltInBackgrounds.Find(id)?.Name ?? "built-in picture") + ".", announce: true);
    }
}
