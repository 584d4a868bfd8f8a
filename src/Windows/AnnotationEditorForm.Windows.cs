/*
 * Builds the editor's popup menus and runs its clipboard copy, header file rename, unsaved-change
 * tracking and close sequence. Settings changes go through SettingsGate.Mutate on the shared
 * _settings and are saved later by debounce timers. Slow work runs through RunEditorWorkerAsync,
 * and each await is followed by a _closing check so results are dropped once shutdown begins.
 * Unsaved state is found by comparing the current Snapshot and file name with the baseline stored
 * by MarkEditorProjectSaved or ResetEditorSavedBaseline. Closing takes two passes: the first
 * cancels the close, prompts, cancels lifetimes and drains workers, then calls Close again with
 * _editorCloseReady set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Rebuilds the whole menu each time it opens, so the checked output-scale and theme items
    /// reflect the values current at that moment.
    /// </summary>
    private void ShowGaldaVioMenu(Control anchor)
    {
        var menu = _galdaVioMenu;
        // The same ContextMenuStrip instance is reused for every opening, so its previous items
        // are cleared before the new ones are added.
        ClearContextMenu(menu);
        var editorMenu = new ToolStripMenuItem("Editor");
        GaldaVioMenuStyle.SetIcon(editorMenu, GaldaVioIcon.Tools);
        AddMenuCommand(editorMenu, "Undo", GaldaVioIcon.Undo, "Ctrl+Z", Undo);
        AddMenuCommand(editorMenu, "Redo", GaldaVioIcon.Redo, "Ctrl+Y", Redo);
        editorMenu.DropDownItems.Add(new ToolStripSeparator());
        AddMenuCommand(editorMenu, "Copy object", GaldaVioIcon.Copy, "Ctrl+C", CopyObject);
        AddMenuCommand(editorMenu, "Paste object", GaldaVioIcon.Paste, "Ctrl+V", PasteObject);
        AddMenuCommand(editorMenu, "Delete selected", GaldaVioIcon.Delete, "Delete", DeleteSelected);
        editorMenu.DropDownItems.Add(new ToolStripSeparator());
        AddMenuCommand(editorMenu, "Bring forward", GaldaVioIcon.BringForward, null, BringForward);
        AddMenuCommand(editorMenu, "Send backward", GaldaVioIcon.SendBackward, null, SendBackward);
        editorMenu.DropDownItems.Add(new ToolStripSeparator());
        AddMenuCommand(editorMenu, "Add image layer…", GaldaVioIcon.Image, null, AddImageLayer);
        AddMenuCommand(editorMenu, "Presentation mode", GaldaVioIcon.Maximize, "F11", TogglePresentationMode);
        menu.Items.Add(editorMenu);

        var projectMenu = new ToolStripMenuItem("Project");
        GaldaVioMenuStyle.SetIcon(projectMenu, GaldaVioIcon.Folder);
        AddMenuCommand(projectMenu, "Open project…", GaldaVioIcon.Folder, null, OpenProject);
        AddMenuCommand(projectMenu, "Save project…", GaldaVioIcon.Save, null, SaveProject);
        projectMenu.DropDownItems.Add(new ToolStripSeparator());
        AddMenuCommand(projectMenu, "Import image…", GaldaVioIcon.Image, null, ImportImage);
        AddMenuCommand(projectMenu, "Import from clipboard", GaldaVioIcon.Paste, null, ImportBaseImageFromClipboard);
        projectMenu.DropDownItems.Add(new ToolStripSeparator());
        var scaleMenu = new ToolStripMenuItem("Output scale");
        GaldaVioMenuStyle.SetIcon(scaleMenu, GaldaVioIcon.Zoom);
        // The index is mapped in AddOutputScaleMenuItem: 1 selects ExportScale.TwoX and any other
        // value selects OneX.
        AddOutputScaleMenuItem(scaleMenu, "1× source", 0);
        AddOutputScaleMenuItem(scaleMenu, "2× upscale", 1);
        projectMenu.DropDownItems.Add(scaleMenu);
        menu.Items.Add(projectMenu);

        var settingsMenu = new ToolStripMenuItem("Settings");
        GaldaVioMenuStyle.SetIcon(settingsMenu, GaldaVioIcon.Visuals);
        var appearanceMenu = new ToolStripMenuItem("Appearance");
        GaldaVioMenuStyle.SetIcon(appearanceMenu, GaldaVioIcon.Palette);
        AddThemeMenuItem(appearanceMenu, "Light", EditorThemePreference.Light);
        AddThemeMenuItem(appearanceMenu, "Dark", EditorThemePreference.Dark);
        AddThemeMenuItem(appearanceMenu, "System", EditorThemePreference.System);
        settingsMenu.DropDownItems.Add(appearanceMenu);
        AddMenuCommand(settingsMenu, "Open settings…", GaldaVioIcon.Visuals, null, OpenSettingsFromEditor);
        menu.Items.Add(settingsMenu);
        menu.Items.Add(new ToolStripSeparator());
        var exitEditor = menu.Items.Add("Exit GaldaVio editor", null, (_, _) => Close());
        GaldaVioMenuStyle.SetDestructive(exitEditor, GaldaVioIcon.Close);
        ThemeGaldaVioMenu(menu);
        // The position is in the anchor's coordinates, so the menu opens 4 pixels below the
        // anchor's bottom edge, aligned with its left edge.
        menu.Show(anchor, new Point(0, anchor.Height + 4));
    }

    /// <summary>
    /// The shortcut string only sets ShortcutKeyDisplayString, which is display text in WinForms,
    /// so no key is bound here. A null shortcut leaves the item without that text.
    /// </summary>
    private static void AddMenuCommand(ToolStripMenuItem parent, string text, GaldaVioIcon icon, string? shortcut, Action action)
    {
        var item = new ToolStripMenuItem(text);
        if (shortcut is not null)
        {
            item.ShortcutKeyDisplayString = shortcut;
        }
        GaldaVioMenuStyle.SetIcon(item, icon);
        item.Click += (_, _) => action();
        parent.DropDownItems.Add(item);
    }

    private void ThemeGaldaVioMenu(ContextMenuStrip menu)
    {
        // The font is created on first use and kept in the field, so later menu openings reuse the
        // same instance.
        _editorChoiceFont ??= AppTypography.CreateChoice(9F);
        GaldaVioMenuStyle.Apply(menu, _editorTheme, _editorChoiceFont);
    }

    /// <summary>
    /// A click updates the live editor state and the stored settings together, re-queues a preview
    /// render and restarts the debounced settings save.
    /// </summary>
    private void AddOutputScaleMenuItem(ToolStripMenuItem parent, string text, int selectedIndex)
    {
        var scale = selectedIndex == 1 ? ExportScale.TwoX : ExportScale.OneX;
        var item = new ToolStripMenuItem(text) { Checked = _editorState.OutputScale == scale };
        item.Click += (_, _) =>
        {
            _editorState.OutputScale = scale;
            SettingsGate.Mutate(_settings, settings => settings.ExportScale = scale);
            QueuePreviewRender(false);
            QueueEditorSettingsSave();
        };
        parent.DropDownItems.Add(item);
    }

    private void AddThemeMenuItem(ToolStripMenuItem parent, string text, EditorThemePreference preference)
    {
        // The check mark compares against the stored preference, so "System" is checked when
        // System was chosen, not whichever concrete theme it resolved to.
        var item = new ToolStripMenuItem(text) { Checked = _settings.EditorTheme == preference };
        item.Click += (_, _) =>
        {
            SettingsGate.Mutate(_settings, settings => settings.EditorTheme = preference);
            // Settings are changed before ApplyEditorTheme so that the reapplied theme sees the
            // new preference.
            ApplyEditorTheme();
            QueueEditorSettingsSave();
        };
        parent.DropDownItems.Add(item);
    }

    /// <summary>
    /// The method is async void, so every exception must be caught here. It relaunches the running
    /// executable with the "open-settings" argument on a worker. If ProcessPath is null or blank,
    /// it does nothing and reports nothing.
    /// </summary>
    private async void OpenSettingsFromEditor()
    {
        try
        {
            var executable = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(executable))
                await RunEditorWorkerAsync(() =>
                {
                    using Process? process = Process.Start(new ProcessStartInfo(executable, "open-settings") { UseShellExecute = true });
                    return true;
                });
        }
        catch (Exception e)
        {
            ReportEditorWorkFailure("open-settings", e);
            if (_closing) return;
            // Status is updated only while the form is not closing, because controls may already
            // be shut down.
            UpdateToolStatus("Settings unavailable: " + e.Message, true);
        }
    }

    /// <summary>
    /// Works like OpenSettingsFromEditor but passes "all-in-one" to a new process of the same
    /// executable. Failures are reported as new-capture failures.
    /// </summary>
    private async void RequestNewCapture()
    {
        try
        {
            var executable = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(executable))
                await RunEditorWorkerAsync(() =>
                {
                    using Process? process = Process.Start(new ProcessStartInfo(executable, "all-in-one") { UseShellExecute = true });
                    return true;
                });
        }
        catch (Exception e)
        {
            ReportEditorWorkFailure("new-capture", e);
            if (_closing) return;
            UpdateToolStatus("New capture unavailable: " + e.Message, true);
        }
    }

    /// <summary>
    /// Replaces the current document with the clipboard image as a new project. Empty or unreadable
    /// clipboards only produce a status message.
    /// </summary>
    private async void ImportBaseImageFromClipboard()
    {
        try
        {
            if (!Clipboard.ContainsImage())
            {
                UpdateToolStatus("Clipboard does not contain an image.", true);
                return;
            }

            // The await below sits inside this using scope, so the image is not disposed until the
            // worker has finished encoding it.
            using var image = Clipboard.GetImage();
            if (image is null)
            {
                UpdateToolStatus("Clipboard image data could not be read.", true);
                return;
            }
            // Each import takes a new request number. If another document request starts while
            // this one is loading, the numbers no longer match and this older result is discarded.
            var request = ++_documentRequest;
            var document = await RunEditorWorkerAsync(() => ImportedImageLoader.Load(EncodeClipboardImage(image), "Clipboard image"));
            if (_closing || request != _documentRequest) return;
            _document = document;
            _canvasBackgroundImageSourcePath = null;
            // Undo and redo entries refer to the replaced document, so both stacks are cleared.
            _editorState.Undo.Clear();
            _editorState.Redo.Clear();
            _editorState.SelectedId = null;
            _editorState.BaseImageSelected = true;
            EnterSelectionMode();
            SyncInspector();
            QueuePreviewRender();
            // Resetting the baseline with renameFromSource makes the fresh import count as
            // unchanged. It also gives the import a name derived from its source, with zoom and
            // pan reset.
            ResetEditorSavedBaseline(renameFromSource: true);
            UpdateToolStatus("Clipboard image imported as a new editable project.", true);
        }
        catch (Exception e)
        {
            ReportEditorWorkFailure("clipboard-or-save", e);
            if (_closing) return;
            EditorNoticeDialog.Show(this, e.Message, "Clipboard import unavailable",
                MessageBoxButtons.OK, MessageBoxIcon.Warning, _editorTheme);
        }
    }

    /// <summary>
    /// Returns true when the copy may proceed. The check is skipped when the warning is off or the
    /// user already answered for this exact frame object. Reference equality means a newly imported
    /// document prompts again.
    /// </summary>
    private async Task<bool> ConfirmSensitiveBeforeCopyAsync()
    {
        var frame = _document.Original;
        if (!_settings.WarnBeforeCopyingSensitiveData || ReferenceEquals(_sensitiveCopyAcknowledgedFor, frame)) return true;
        var cancellation = _redactionLifetime.Token;
        // OCR is started only while the cached task is null, so repeated copies share one
        // recognition run. It is cancelled through _redactionLifetime.
        _redactionOcr ??= Task.Run(() => RecognizeRedactionTextAsync(frame, cancellation), cancellation);
        var scan = await SensitiveCopyGuard.ScanAsync(_redactionOcr, frame, cancellation);
        if (_closing) return false;
        // A null scan result lets the copy proceed and marks the frame as acknowledged.
        if (scan is not null)
        {
            var choice = SensitiveCopyGuard.Prompt(this, _editorTheme, scan.Verdict);
            if (choice == SensitiveChoice.Cancel) return false;
            // Choosing Redact acknowledges the frame and runs smart redaction, but returns false
            // so the copy stops and the user can see the redacted result first.
            if (choice == SensitiveChoice.Redact) { _sensitiveCopyAcknowledgedFor = frame; await RunSmartRedactAsync(); return false; }
        }
        _sensitiveCopyAcknowledgedFor = frame;
        return true;
    }

    /// <summary>
    /// The disabled button doubles as a re-entry guard: a second invocation while a copy is running
    /// returns at the Enabled check. The finally block restores the button on every exit path,
    /// including early returns, unless the form was disposed.
    /// </summary>
    private async Task CopyCompositeAndCloseAsync()
    {
        if (_closing || !_copyCompositeButton.Enabled || !ConfirmPrivacyFlattening()) return;
        try
        {
            _copyCompositeButton.Enabled = false;
            _copyCompositeButton.Text = "Copying…";
            if (!await ConfirmSensitiveBeforeCopyAsync()) return;
            // The recipe starts from the saved export settings and then forces PNG, the editor's
            // current output scale and the Original render variant.
            var recipe = ExportRecipe.FromSettings(_settings) with
            {
                Format = ExportImageFormat.Png,
                Scale = _editorState.OutputScale,
                RenderVariant = RenderVariant.Original,
                RasterUpscaleBackend = _editorUpscaleBackend
            };
            // The document is captured before the await, so the render uses the document as it was
            // when the copy began even if _document is replaced meanwhile.
            var document = _document;
            var rendered = await RunEditorWorkerAsync(() => _renderSession.Render(document, recipe));
            if (_closing) return;
            var png = await RunEditorWorkerAsync(() => PngEncoder.Encode(rendered));
            if (_closing) return;
            // Clipboard publishing runs through the STA helper because the Windows clipboard
            // requires a single-threaded apartment.
            var result = await RunEditorStaOperationAsync(() =>
                ClipboardPublisher.PublishAsync(rendered, png, _editorLifetime.Token));
            if (_closing) return;
            if (!result.Published)
            {
                EditorNoticeDialog.Show(this, result.Message, "Clipboard unavailable",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, _editorTheme);
                return;
            }
            _copyCompositeButton.Text = "Copied";
            AnnounceToScreenReader("Image copied to the clipboard");
            // Setting _allowEditorClose lets the closing handler skip the unsaved-changes prompt,
            // since the image was just copied out.
            _allowEditorClose = true;
            await ShowEditorSuccessAsync();
            if (!IsDisposed) Close();
        }
        catch (Exception e)
        {
            ReportEditorWorkFailure("clipboard-or-save", e);
            if (_closing) return;
            EditorNoticeDialog.Show(this, e.Message, "Copy unavailable",
                MessageBoxButtons.OK, MessageBoxIcon.Warning, _editorTheme);
        }
        finally
        {
            if (!IsDisposed)
            {
                _copyCompositeButton.Enabled = true;
                _copyCompositeButton.Text = "Copy & Close";
            }
        }
    }

    private void BeginRenameEditorFile()
    {
        _fileNameEditor.Text = _editorFileName;
        UpdateFileNameControlWidth();
        _fileNameLabel.Visible = false;
        _fileNameEditor.Visible = true;
        _fileNameEditor.Focus();
        _fileNameEditor.SelectAll();
    }

    /// <summary>
    /// Enter commits the rename, and Escape restores the previous name and hides the editor.
    /// SuppressKeyPress stops either key from reaching the text box as input.
    /// </summary>
    private void FileNameEditorKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.KeyCode == Keys.Enter)
        {
            CommitEditorFileRename();
            eventArgs.SuppressKeyPress = true;
        }
        else if (eventArgs.KeyCode == Keys.Escape)
        {
            _fileNameEditor.Visible = false;
            _fileNameLabel.Visible = true;
            _fileNameEditor.Text = _editorFileName;
            eventArgs.SuppressKeyPress = true;
        }
    }

    private void CommitEditorFileRename()
    {
        // Returns early when the editor is already hidden, so a repeated commit does nothing.
        if (!_fileNameEditor.Visible) return;
        var sanitized = SanitizeFriendlyFileName(_fileNameEditor.Text);
        // An empty result after sanitizing keeps the previous name instead of clearing it.
        if (!string.IsNullOrWhiteSpace(sanitized)) _editorFileName = sanitized;
        _fileNameLabel.Text = _editorFileName;
        _fileNameEditor.Visible = false;
        _fileNameLabel.Visible = true;
        UpdateFileNameControlWidth();
        RefreshHeaderDocumentState();
    }

    /// <summary>
    /// Trims the text, drops every character Path.GetInvalidFileNameChars reports, and caps the
    /// length at _legacyInspectorBuiltDpi, trimming again after cutting. For example, "  a:b*c  "
    /// becomes "abc" on Windows.
    /// </summary>
    private static string SanitizeFriendlyFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(value.Trim().Where(character => !invalid.Contains(character)).ToArray());
        return clean.Length <= _legacyInspectorBuiltDpi ? clean : clean[.._legacyInspectorBuiltDpi].Trim();
    }

    /// <summary>
    /// The name is taken from the captured window's process name, then from an imported file's
    /// name, and finally falls back to "Screenshot".
    /// </summary>
    private string CreateInitialEditorFileName()
    {
        var source = _document.Original.Window?.ProcessName;
        if (string.IsNullOrWhiteSpace(source) &&
            _document.Original.CaptureAdapter == "imported-image")
        {
            // Surface the imported file's actual name rather than the generic "Screenshot" default.
            source = Path.GetFileNameWithoutExtension(_document.Original.Source.DeviceName);
        }
        if (string.IsNullOrWhiteSpace(source)) source = "Screenshot";
        // The time uses a hyphen instead of a colon because a colon is invalid in Windows file
        // names. The name still contains an em dash and a space.
        return $"{source} — {DateTime.Now:yyyy-MM-dd HH-mm}";
    }

    private void MarkEditorProjectSaved()
    {
        _lastSavedEditorSnapshot = Snapshot();
        _lastSavedEditorFileName = _editorFileName;
        RefreshHeaderDocumentState();
    }

    /// <summary>
    /// The null check on the label lets this run before the header controls exist.
    /// </summary>
    private void ResetEditorSavedBaseline(bool renameFromSource)
    {
        if (renameFromSource)
        {
            _editorFileName = CreateInitialEditorFileName();
            if (_fileNameLabel is not null) _fileNameLabel.Text = _editorFileName;
        }
        // The baseline covers both the snapshot and the file name, because HasUnsavedEditorChanges
        // compares both.
        _lastSavedEditorSnapshot = Snapshot();
        _lastSavedEditorFileName = _editorFileName;
        _canvasZoom = 1.0;
        _canvasPanOffset = PointF.Empty;
        RefreshHeaderDocumentState();
    }

    private void RefreshHeaderHistoryState()
    {
        if (_undoHeaderButton is not null) _undoHeaderButton.Enabled = _editorState.Undo.Count > 0;
        if (_redoHeaderButton is not null) _redoHeaderButton.Enabled = _editorState.Redo.Count > 0;
    }

    /// <summary>
    /// The width is recalculated only when the badge's visibility actually flips, but the badge is
    /// repainted on every call.
    /// </summary>
    private void RefreshHeaderDocumentState()
    {
        if (_documentStateBadge is null) return;
        var unsaved = HasUnsavedEditorChanges();
        if (_documentStateBadge.Visible != unsaved)
        {
            _documentStateBadge.Visible = unsaved;
            UpdateFileNameControlWidth();
        }
        _documentStateBadge.Invalidate();
    }

    private void ShowHeaderPresetMenu(Control anchor)
    {
        ClearContextMenu(_headerPresetMenu);
        // Each preset gets one menu item in list order.
        for (var index = 0; index < _settings.EditorCanvasPresets.Count; index++)
        {
            // The loop variable of a for statement is shared across iterations, so it is copied
            // for each click handler to capture its own index.
            var capturedIndex = index;
            var item = new ToolStripMenuItem(_settings.EditorCanvasPresets[index].Name);
            GaldaVioMenuStyle.SetIcon(item, GaldaVioIcon.Canvas);
            item.Click += (_, _) =>
            {
                SelectCanvasVisualsContext();
                // The combo's entries are offset by one from the preset list, so preset 0 selects
                // combo index 1.
                _inspectorCanvasSavedPreset.SelectedIndex = capturedIndex + 1;
            };
            _headerPresetMenu.Items.Add(item);
        }
        if (_headerPresetMenu.Items.Count > 0) _headerPresetMenu.Items.Add(new ToolStripSeparator());
        var save = _headerPresetMenu.Items.Add("Save current canvas as preset…", null, (_, _) =>
        {
            SelectCanvasVisualsContext();
            SaveCurrentCanvasPreset();
        });
        GaldaVioMenuStyle.SetIcon(save, GaldaVioIcon.Plus);
        ThemeContextMenu(_headerPresetMenu);
        _headerPresetMenu.Show(anchor, new Point(0, anchor.Height));
    }

    private void ShowHeaderOverflowMenu(Control anchor)
    {
        ClearContextMenu(_headerOverflowMenu);
        // Below EditorCompactHeaderThreshold the overflow menu also carries Copy & Close and
        // Beautify.
        if (ClientSize.Width < EditorCompactHeaderThreshold)
        {
            // In ToolStrip text "&&" shows a single ampersand, so AccessibleName is set separately
            // to the plain text for screen readers.
            var primaryCopy = _headerOverflowMenu.Items.Add("Copy && Close", null, async (_, _) => await CopyCompositeAndCloseAsync());
            primaryCopy.AccessibleName = "Copy & Close";
            GaldaVioMenuStyle.SetIcon(primaryCopy, GaldaVioIcon.Copy);
            var beautify = _headerOverflowMenu.Items.Add("Beautify", null, (_, _) => ApplyBeautify());
            GaldaVioMenuStyle.SetIcon(beautify, GaldaVioIcon.MagicWand);
            _headerOverflowMenu.Items.Add(new ToolStripSeparator());
        }
        // BeginInvoke posts the call to the message queue, so the preset menu opens after this
        // click handling has returned.
        var canvasPresets = _headerOverflowMenu.Items.Add("Canvas presets…", null, (_, _) => BeginInvoke(new Action(() => ShowHeaderPresetMenu(anchor))));
        GaldaVioMenuStyle.SetIcon(canvasPresets, GaldaVioIcon.Canvas);
        var save = _headerOverflowMenu.Items.Add("Save project…", null, (_, _) => SaveProject());
        GaldaVioMenuStyle.SetIcon(save, GaldaVioIcon.Save);
        _headerOverflowMenu.Items.Add(new ToolStripSeparator());
        var document = _headerOverflowMenu.Items.Add("Document menu…", null, (_, _) => ShowGaldaVioMenu(anchor));
        GaldaVioMenuStyle.SetIcon(document, GaldaVioIcon.AppMenu);
        ThemeContextMenu(_headerOverflowMenu);
        _headerOverflowMenu.Show(anchor, new Point(0, anchor.Height));
    }

    /// <summary>
    /// Ordinal comparison means a change in letter case alone counts as unsaved.
    /// </summary>
    private bool HasUnsavedEditorChanges()
        => !SnapshotsEqual(_lastSavedEditorSnapshot, Snapshot()) ||
           !string.Equals(_lastSavedEditorFileName, _editorFileName, StringComparison.Ordinal);

    /// <summary>
    /// The first pass cancels the close and does the cleanup. Once _editorCloseReady is set, Close
    /// runs again and passes straight through. _editorClosePending drops further close requests
    /// while a pass is running.
    /// </summary>
    private async void HandleModernEditorClosing(object? sender, FormClosingEventArgs eventArgs)
    {
        if (_editorCloseReady) return;
        eventArgs.Cancel = true;
        if (_editorClosePending) return;
        _editorClosePending = true;
        try
        {
            // The prompt is skipped after a successful copy, when the user suppressed it, or when
            // nothing changed. Choosing No continues to close without saving.
            if (!_allowEditorClose && !_settings.SuppressUnsavedEditorPrompt && HasUnsavedEditorChanges())
            {
                using var dialog = new UnsavedEditorDialog(_editorTheme);
                var choice = EditorDialogChrome.ShowOverOwner(dialog, this);
                if (choice == DialogResult.Cancel) return;
                // "Don't ask again" is stored for both Yes and No.
                if (dialog.DontAskAgain) SettingsGate.Mutate(_settings, settings => settings.SuppressUnsavedEditorPrompt = true);
                // A cancelled or failed save, or changes that remain unsaved after saving, abort
                // the close and keep the form open.
                if (choice == DialogResult.Yes &&
                    (!await SaveProjectForCloseAsync() || HasUnsavedEditorChanges())) return;
            }
            _closing = true;
            Enabled = false;
            // Lifetimes are cancelled before draining, so running worker jobs can stop early
            // instead of holding up the close.
            _editorLifetime.Cancel();
            _redactionLifetime.Cancel();
            PersistSessionUsageAndSettings();
            await DrainEditorWorkersAsync();
            await _editorSettingsWrite;
            _editorCloseReady = true;
            if (!IsDisposed) Close();
        }
        catch (Exception e)
        {
            // On failure _editorCloseReady stays false, so the form stays open, and the finally
            // clears the pending flag so closing can be tried again.
            ReportEditorWorkFailure("close", e);
        }
        finally { _editorClosePending = false; }
    }

    /// <summary>
    /// Returns false when the dialog is cancelled or saving throws, which makes the closing handler
    /// keep the form open.
    /// </summary>
    private async Task<bool> SaveProjectForCloseAsync()
    {
        using var dialog = new SaveFileDialog
        {
            AutoUpgradeEnabled = true,
            Filter = "GaldaVio Editable Project (*.galdavio)|*.galdavio",
            DefaultExt = "galdavio",
            AddExtension = true,
            FileName = SanitizeFriendlyFileName(_editorFileName) + ".galdavio",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        try
        {
            UpdateToolStatus("Saving Editable Project…", true);
            await SaveEditorDocumentAsync(dialog.FileName);
            UpdateToolStatus("Editable Project saved.", true);
            return true;
        }
        catch (Exception e)
        {
            ReportEditorWorkFailure("clipboard-or-save", e);
            if (_closing) return false;
            EditorNoticeDialog.Show(this, e.Message, "Project save unavailable",
                MessageBoxButtons.OK, MessageBoxIcon.Warning, _editorTheme);
            return false;
        }
    }

    private void PersistSessionUsageAndSettings()
    {
        // Tool usage is appended at most once per editor session and never for imported images.
        // The history keeps only the last 20 entries.
        if (!_sessionUsagePersisted && !string.Equals(_document.Original.CaptureAdapter, "imported-image", StringComparison.OrdinalIgnoreCase))
        {
            var entry = _editorState.ToolUsage.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value,
                StringComparer.OrdinalIgnoreCase);
            SettingsGate.Mutate(_settings, settings => settings.EditorToolUsageHistory =
                settings.EditorToolUsageHistory.Append(entry).TakeLast(20).ToList());
            _sessionUsagePersisted = true;
        }
        // A settings write is queued on every call, even when usage was not recorded this time.
        QueueSettingsWriteAsync();
    }

    private void QueueEditorSettingsSave()
    {
        // Restarting the timer debounces saves: several changes within one interval produce a
        // single save after the last change.
        _editorSettingsSaveTimer.Stop();
        _editorSettingsSaveTimer.Start();
    }

    private void QueueCanvasPresentationCommit()
    {
        // Uses the same stop-and-start debounce as the settings save, so rapid canvas changes lead
        // to one commit.
        _canvasPresentationCommitTimer.Stop();
        _canvasPresentationCommitTimer.Start();
    }
}
