/*
 * Handles the quick style bar and the smart-redaction controls of the annotation editor. Colour
 * picks recolour the quick-style objects and keep a recent-colours list. They coordinate undo with
 * an open colour drag through _quickColorEditBefore. Text cells open one popup at a time (font,
 * face, size or effect); while a popup is open the in-progress text edit is held, and it is
 * refocused when the popup closes. Every text change goes through ApplyQuickTextChange, which
 * gathers replacements by Id and optionally refits each box. Smart redact captures its inputs up
 * front, then recognizes text and builds covers off the UI thread, discarding results if the
 * capture changed meanwhile.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Stores the colour as the editor default and in settings, then recolours every quick-style
    /// object that supports a colour. When continuous is true, the recent list, the undo snapshot
    /// and the inspector sync are skipped, and only the bar's swatch follows the colour. A later
    /// non-continuous call settles the change and closes any open drag step through
    /// CommitQuickColorEdit.
    /// </summary>
    void ApplyQuickColor(uint color, bool continuous)
    {
        _editorState.DefaultColorBgra = color;
        SettingsGate.Mutate(_settings, settings =>
        {
            settings.EditorAnnotationColorBgra = color;
            // The recent list is most-recent-first, without duplicates, and capped at six: with
            // [A,B,C,D,E,F], picking D gives [D,A,B,C,E,F], and picking G inserts it and trims F
            // to give [G,A,B,C,D,E].
            if (!continuous)
            {
                settings.EditorRecentAnnotationColors.Remove(color);
                settings.EditorRecentAnnotationColors.Insert(0, color);
                if (settings.EditorRecentAnnotationColors.Count > 6)
                    settings.EditorRecentAnnotationColors.RemoveRange(6, settings.EditorRecentAnnotationColors.Count - 6);
            }
        });
        QueueEditorSettingsSave();
        // Replacements are keyed by Id so ReplaceObjects swaps them in one pass; objects whose
        // recoloured copy compares equal are left out, so a no-op pick records no undo.
        Dictionary<Guid, AnnotationObject> replacements = [];
        foreach (AnnotationObject item in QuickStyleObjects())
        {
            if (!SupportsQuickColor(item)) continue;
            AnnotationObject changed = SetPrimaryColor(item, color);
            if (changed != item) replacements[item.Id] = changed;
        }
        if (replacements.Count > 0)
        {
            // During a text edit no undo step is recorded here, and the text edit's own render is
            // queued instead of the preview.
            if (TextEditActive)
            {
                ReplaceObjects(replacements);
                QueueTextEditRender();
                _canvas.Invalidate();
            }
            else
            {
                // Continuous steps and an open drag leave the undo step to
                // CommitQuickColorEdit.
                EditorSnapshot? before = continuous || _quickColorEditBefore is not null ? null : Snapshot();
                // The snapshot was taken before the swap, so the recorded step restores the
                // previous colours.
                ReplaceObjects(replacements);
                if (before is { } taken) RecordUndo(taken);
                QueuePreviewRender(!continuous);
            }
        }
        if (continuous)
        {
            // The settled colour records one undo step below.
            _quickStyleBar?.SetColor(ToDrawingColor(color));
        }
        else
        {
            // If no drag was open this returns false, and the undo step recorded above is the only
            // one.
            CommitQuickColorEdit();
            SyncInspector();
        }
    }

    /// <summary>Closes the drag's undo step; false when no drag was open.</summary>
    bool CommitQuickColorEdit()
    {
        // The field is cleared before recording so a second call cannot record the same step.
        // Nothing is recorded during a text edit or when the document snapshot is unchanged since
        // the drag began.
        if (_quickColorEditBefore is not { } before) return false;
        _quickColorEditBefore = null;
        if (!TextEditActive && !SnapshotsEqual(before, Snapshot())) RecordUndo(before);
        return true;
    }

    /// <summary>
    /// The conditional binds looser than ??: a null primary gives null, a text primary is returned
    /// as is, and any other primary falls back to the first text among the objects.
    /// </summary>
    static TextAnnotation? QuickStyleText(
        List<AnnotationObject> objects,
        AnnotationObject? primary) => primary is null ? null : primary as TextAnnotation ??
        objects.OfType<TextAnnotation>().FirstOrDefault();

    TextAnnotation? QuickStyleText()
    {
        List<AnnotationObject> objects = QuickStyleObjects();
        // The primary is the selected object, else the first quick-style object; an empty list
        // yields null without calling GetSelected.
        return QuickStyleText(objects, objects.Count == 0 ? null : GetSelected() ?? objects[0]);
    }

    /// <summary>
    /// A blank family reads as "Inter", the one family in which BuildQuickTextState lets an effect
    /// preset take over the font cells.
    /// </summary>
    static string QuickTextFamily(TextAnnotation text)
    => string.IsNullOrWhiteSpace(text.FontFamily) ? "Inter" : text.FontFamily;

    /// <summary>
    /// With a resolved preset in the default family, the font and face cells show placeholder
    /// labels and the family value is null. The size is formatted with at most one decimal, so 14
    /// shows "14" and 14.5 shows "14.5".
    /// </summary>
    QuickTextState BuildQuickTextState(TextAnnotation text)
    {
        string family = QuickTextFamily(text);
        TextEffectPreset? preset = TextEffectPresets.Resolve(text.EffectPresetId);
        // Effects only apply in the default family.
        bool effect = preset is not null &&
            string.Equals(family, "Inter", StringComparison.OrdinalIgnoreCase);
        bool italic = text.FontStyle == TextFontStyle.Italic;
        // An in-flight query labels with the estimate and refreshes the bar
        // when done.
        Task<TextFontFace[]> faces = TextFontFaces.Load(family);
        // Before the faces finish loading, the label comes from the weight and italic flag alone,
        // and a one-time refresh is scheduled for when the load ends.
        string faceLabel = faces.IsCompletedSuccessfully
            ? TextFontFaces.Nearest(faces.Result, text.FontWeight, italic).Label
            : TextFontFaces.Name(text.FontWeight, italic);
        if (!faces.IsCompletedSuccessfully) RefreshQuickStyleBarWhenLoaded(family, faces);
        return new QuickTextState(
            effect ? "Effect font" : family,
            effect ? null : family,
            effect ? "Effect style" : faceLabel,
            !effect,
            text.FontSizePixels.ToString("0.#", CultureInfo.CurrentCulture),
            preset?.Label ?? "Effects",
            preset is not null);
    }

    void RefreshQuickStyleBarWhenLoaded(string family, Task<TextFontFace[]> faces)
    {
        // _quickFacesPending lets only one continuation wait per family, however often the state
        // is rebuilt during the load; the entry is removed on the UI thread.
        if (!_quickFacesPending.Add(family)) return;
        // The continuation runs however the task ends, then marshals to the UI thread. BeginInvoke
        // throws InvalidOperationException when the form has no window handle, and that case is
        // swallowed.
        _ = faces.ContinueWith(_ =>
        {
            try
            {
                BeginInvoke(() =>
                {
                    _quickFacesPending.Remove(family);
                    if (!_closing && !IsDisposed) RefreshQuickStyleBar();
                });
            }
            catch (InvalidOperationException) { }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// The text cursor must survive input that takes the keyboard elsewhere
    /// (opening or picking inside a bar popup) and be restored the moment
    /// that input ends.
    /// </summary>
    void HoldQuickTextEdit()
    {
        // Only marks the hold while a text edit is active, so ReleaseQuickTextEdit does nothing
        // for popups opened outside editing.
        if (TextEditActive) _quickStyleHoldsTextEdit = true;
    }

    void ReleaseQuickTextEdit()
    {
        // The flag is cleared first, so each hold is released at most once even if several close
        // paths call this.
        if (!_quickStyleHoldsTextEdit) return;
        _quickStyleHoldsTextEdit = false;
        // Only focus the editor that is still being typed in.
        if (TextEditActive && _textEditBox is { } editBox)
        {
            editBox.Focus();
            RestartTextCaret();
            InvalidateTextEdit();
        }
    }

    /// <summary>
    /// True for 300 ms after the same cell's popup closed, measured on the monotonic 64-bit tick
    /// count. ShowQuickTextPopup then ignores the request, so a popup is not reopened from that
    /// cell right after closing.
    /// </summary>
    bool QuickPopupJustClosed(QuickCell cell) =>
        _quickPopupClosedCell == (int)cell && Environment.TickCount64 - _quickPopupClosedAt < 300;

    void NoteQuickPopupClosed(QuickCell cell)
    {
        _quickPopupClosedCell = (int)cell;
        _quickPopupClosedAt = Environment.TickCount64;
    }

    void ShowQuickTextPopup(QuickCell cell)
    {
        // With no text among the quick-style objects, no popup opens.
        if (QuickPopupJustClosed(cell) || QuickStyleText() is not { } text) return;
        switch (cell)
        {
            case QuickCell.Font:
                // The font and face popups are started without awaiting; each one re-checks the
                // form and bar after its own await.
                _ = ShowQuickFontPopupAsync(text);
                break;
            case QuickCell.Face:
                _ = ShowQuickFacePopupAsync(text);
                break;
            case QuickCell.FontSize:
                ShowQuickFontSizePopup(text);
                break;
            case QuickCell.Effect:
                ShowQuickEffectPopup(text);
                break;
        }
    }

    /// <summary>
    /// Takes ownership of the popup. It is disposed at once if the form is closing or the bar is
    /// gone. Any open text or colour popup is closed first, so at most one is open.
    /// </summary>
    void OpenQuickTextPopup(QuickPopup popup, QuickCell cell)
    {
        if (_closing || IsDisposed || _quickStyleBar is not { } bar)
        {
            popup.Dispose();
            return;
        }
        _quickTextPopup?.Close();
        _quickColorPopup?.Close();
        _quickTextPopup = popup;
        HoldQuickTextEdit();
        bar.OpenCell = (int)cell;
        popup.Closed += (_, _) =>
        {
            // The popup clears the shared field only while it is still the current popup, so
            // closing an older popup cannot clear a newer one.
            if (ReferenceEquals(_quickTextPopup, popup)) _quickTextPopup = null;
            if (bar.OpenCell == (int)cell) bar.OpenCell = -1;
            NoteQuickPopupClosed(cell);
            ReleaseQuickTextEdit();
            // Disposal is deferred until after the popup's own Closed handler has returned.
            BeginInvoke(popup.Dispose);
        };
        EditorPopupMotion.Attach(popup);
        Rectangle bounds = bar.CellBounds((int)cell);
        // The popup is placed under the cell's left edge, with a 6-unit gap scaled by
        // ScaleEditorMetric.
        popup.Show(bar, new Point(bounds.Left, bar.Height + ScaleEditorMetric(6)));
    }

    async Task ShowQuickFontPopupAsync(TextAnnotation text)
    {
        string family = QuickTextFamily(text);
        string[] catalogFamilies;
        try
        {
            // If the installed-font query fails, the list still offers the body family so the
            // popup can open.
            catalogFamilies = await EditorFontPickerDialog.InstalledFamilies();
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("quick-font-catalog", exception);
            catalogFamilies = [AppTypography.BodyFamilyName];
        }
        // The form may have closed, or the bar may be gone, while the catalog loaded, so nothing
        // is built in that case.
        if (_closing || IsDisposed || _quickStyleBar is not { } bar) return;
        List<QuickListItem> items = [.. catalogFamilies.Select(name => new QuickListItem(
            name, name, false, UiFontWeight.Regular, name))];
        // The comparison is ordinal and case-sensitive; a family missing from the catalog gives
        // index -1, so no row is highlighted.
        QuickListView list = new(_editorTheme, bar.DeviceDpi, items, items.FindIndex(item =>
            string.Equals((string)item.Value, family, StringComparison.Ordinal)),
            widthDip: 196, visibleRows: 10, name: "Font family",
            searchHint: "Type a font", custom: null);
        QuickPopup popup = new(_editorTheme, list, bar.DeviceDpi, "Choose font");
        list.ItemChosen += item =>
        {
            ApplyQuickFont((string)item.Value);
            popup.Close();
        };
        OpenQuickTextPopup(popup, QuickCell.Font);
    }

    async Task ShowQuickFacePopupAsync(TextAnnotation text)
    {
        string family = QuickTextFamily(text);
        TextFontFace[] faces;
        try
        {
            faces = await TextFontFaces.Load(family);
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("quick-font-faces", exception);
            // A reader that cannot answer still offers the conventional
            // four faces.
            faces = [new(400, false), new(400, true), new(700, false), new(700, true)];
        }
        if (_closing || IsDisposed || _quickStyleBar is not { } bar) return;
        // Highlight the exact face, else the nearest one.
        TextFontFace current = TextFontFaces.Nearest(
            faces, text.FontWeight, text.FontStyle == TextFontStyle.Italic);
        List<QuickListItem> items = [.. faces.Select(face => new QuickListItem(
            face.Label, face, false, QuickLabelWeight(face.Weight), null))];
        QuickListView list = new(_editorTheme, bar.DeviceDpi, items, Array.IndexOf(faces, current),
            widthDip: 196, visibleRows: 10, name: family + " styles", searchHint: null,
            custom: null);
        QuickPopup popup = new(_editorTheme, list, bar.DeviceDpi, "Choose font style");
        list.ItemChosen += item =>
        {
            ApplyQuickFace((TextFontFace)item.Value);
            popup.Close();
        };
        OpenQuickTextPopup(popup, QuickCell.Face);
    }

    /// <summary>Preview label weight for a face.</summary>
    static UiFontWeight QuickLabelWeight(int weight)
    => weight <= 550 ? weight <= 450 ? UiFontWeight.Regular : UiFontWeight.Medium
        : weight <= 650 ? UiFontWeight.SemiBold : UiFontWeight.Bold;

    void ShowQuickFontSizePopup(TextAnnotation text)
    {
        if (_quickStyleBar is not { } bar) return;
        // Each standard size is stored as a double in the item value, the type the chosen handler
        // casts back to.
        List<QuickListItem> items = QuickFontSizes
            .Select(size => new QuickListItem(size.ToString(CultureInfo.CurrentCulture), (double)size,
                false, UiFontWeight.Medium, null)).ToList();
        // A tolerance of 0.05 px means 12.04 highlights 12, but 12.5 highlights nothing.
        int highlight = items.FindIndex(item =>
            Math.Abs((double)item.Value - text.FontSizePixels) < 0.05);
        // Typed queries are parsed in the current culture; values from 8 to 320 become a custom
        // item labelled with " px", and anything else adds no item. When no size matched exactly,
        // the nearest standard size is highlighted instead.
        QuickListView list = new(_editorTheme, bar.DeviceDpi, items, highlight,
            widthDip: 128, visibleRows: 10, name: "Font sizes",
            searchHint: "Type a size",
            custom: query => double.TryParse(query, NumberStyles.Float, CultureInfo.CurrentCulture, out double size)
                && size is >= 8 and <= 320
                ? new QuickListItem(size.ToString("0.#", CultureInfo.CurrentCulture) + " px", size,
                    false, UiFontWeight.Medium, null)
                : null,
            // An off-scale size highlights the nearest standard size.
            nearest: highlight < 0 ? QuickNearestSizeIndex(text.FontSizePixels) : -1);
        QuickPopup popup = new(_editorTheme, list, bar.DeviceDpi, "Choose font size");
        list.ItemChosen += item =>
        {
            ApplyQuickFontSize((double)item.Value);
            popup.Close();
        };
        OpenQuickTextPopup(popup, QuickCell.FontSize);
    }

    /// <summary>
    /// The strict comparison keeps the earlier index on a tie: if the neighbours are 12 and 14, a
    /// size of 13 picks 12.
    /// </summary>
    static int QuickNearestSizeIndex(double size)
    {
        int best = 0;
        for (int index = 1; index < QuickFontSizes.Length; index++)
        {
            if (Math.Abs(QuickFontSizes[index] - size) <
                Math.Abs(QuickFontSizes[best] - size)) best = index;
        }
        return best;
    }

    void ShowQuickEffectPopup(TextAnnotation text)
    {
        if (_quickStyleBar is not { } bar) return;
        // An id that TextEffectPresets cannot resolve passes null, so no effect is highlighted.
        QuickEffectGrid portrait = new(_editorTheme, bar.DeviceDpi,
            TextEffectPresets.Resolve(text.EffectPresetId)?.Id);
        QuickPopup popup = new(_editorTheme, portrait, bar.DeviceDpi, "Choose text effect");
        portrait.EffectChosen += id =>
        {
            ApplyQuickEffect(id);
            popup.Close();
        };
        OpenQuickTextPopup(popup, QuickCell.Effect);
    }

    /// <summary>Applies the change to every selected text.</summary>
    void ApplyQuickTextChange(Func<TextAnnotation, TextAnnotation> change, bool refit)
    {
        // Non-text objects are skipped. A change that returns the text unchanged compares equal
        // and is dropped, so an empty result commits no edit.
        Dictionary<Guid, AnnotationObject> replacements = [];
        foreach (AnnotationObject source in QuickStyleObjects())
        {
            if (source is not TextAnnotation text) continue;
            TextAnnotation changed = change(text);
            // The refit compares the changed text with the original, not with an earlier refit.
            if (refit) changed = RefitQuickText(text, changed);
            if (changed != text) replacements[text.Id] = changed;
        }
        CommitQuickStyleReplacements(replacements);
    }

    /// <summary>
    /// A box that held its text on unwrapped lines takes the new text's
    /// width; a narrower, wrapping box keeps its width.
    /// </summary>
    TextAnnotation RefitQuickText(TextAnnotation before, TextAnnotation after)
    {
        // A text being typed in is fitted by the editor. Otherwise the box counts as unwrapped
        // when its width is at least its measured unconstrained width minus 2. For example, a box
        // of width 200 with a natural width of 199 takes the new natural width, such as 240, while
        // a box of width 120 holding a 300-wide line keeps 120 and only its height is remeasured.
        // Left and top never move.
        if (after == before) return after;
        // While the mark is being typed in, the editor fits it.
        if (TextEditActive && after.Id == _textEditId) return FitTextBlock(after);
        AnnotationRect bounds = before.Bounds;
        double target = bounds.Width >= AnnotationCompositor.MeasureTextBlock(before, null).Width - 2
            ? AnnotationCompositor.MeasureTextBlock(after, null).Width
            : bounds.Width;
        double height = AnnotationCompositor.MeasureTextBlock(after, target).Height;
        return after with { Rect = new AnnotationRect(bounds.Left, bounds.Top, target, height) };
    }

    void ApplyQuickFont(string family)
    {
        // Records the family as preferred and starts loading its faces; the returned task is not
        // awaited here.
        AnnotationTextDialog.PreferFontFamily(family);
        TextFontFaces.Load(family);
        ApplyQuickTextChange(text => text.FontFamily == family
            ? text
            : text with { FontFamily = family }, refit: true);
    }

    void ApplyQuickFace(TextFontFace face)
    {
        // A face sets both the weight and the italic style, so picking "Bold" on italic text also
        // clears the italic.
        TextFontStyle style = face.Italic ? TextFontStyle.Italic : TextFontStyle.Normal;
        ApplyQuickTextChange(text => text.FontWeight == face.Weight && text.FontStyle == style
            ? text
            : text with { FontWeight = face.Weight, FontStyle = style }, refit: true);
    }

    void ApplyQuickFontSize(double size)
    {
        // The clamped size also becomes the text tool's default. refit is false because
        // FitEditedText already fits the scaled text.
        double clamped = ClampToolSize(EditorTool.Text, size);
        SetToolDefaultSize(EditorTool.Text, clamped);
        // A picked size rescales the text and refits its box.
        ApplyQuickTextChange(text => (TextAnnotation)FitEditedText(ScaleTextToSize(text, clamped)), refit: false);
    }

    /// <summary>
    /// Re-picking the preset already resolved leaves the text untouched. Switching presets resets
    /// EffectParameters to null, so the old preset's parameters are not carried to the new one.
    /// </summary>
    void ApplyQuickEffect(string presetId) => ApplyQuickTextChange(text =>
        string.Equals(TextEffectPresets.Resolve(text.EffectPresetId)?.Id, presetId, StringComparison.Ordinal)
            ? text
            : text with { EffectPresetId = presetId, EffectParameters = null }, refit: false);

    void AddSmartRedactButton(FlowLayoutPanel flow)
    {
        _smartRedactButton = CreateRailButton(null, "Smart redact", "");
        _smartRedactButton.Icon = GaldaVioIcon.SmartRedact;
        _smartRedactButton.IconOnly = true;
        SetRailHelp(_smartRedactButton, "Smart redact",
            "Find and cover sensitive text locally, then review each detection.");
        // With no area passed, the run covers the whole image.
        _smartRedactButton.Click += async (_, _) => await RunSmartRedactAsync();
        flow.Controls.Add(_smartRedactButton);
        AeroGlass.EnsureForegroundLayer(_smartRedactButton);
    }

    void BuildRedactionInspector(FlowLayoutPanel flow)
    {
        _redactionPaddingLabel = AddInspectorLabel(flow, "Redaction padding (source px)");
        _redactionPadding = CreateInspectorNumber(0, 32, 2, 1, 0);
        _redactionPadding.AccessibleName = "Redaction padding in source pixels";
        // Each change of the padding value starts an asynchronous padding update.
        _redactionPadding.ValueChanged += async (_, _) => await ApplyRedactionPaddingAsync();
        flow.Controls.Add(_redactionPadding);
        _redactionStartColor = CreateRedactionAction("Fill color", () => ChooseRedactionColor(false));
        _redactionEndColor = CreateRedactionAction("End color", () => ChooseRedactionColor(true));
        flow.Controls.Add(_redactionStartColor);
        flow.Controls.Add(_redactionEndColor);
        _redactionGradientVertical = new ModernToggle { Text = "Vertical gradient", Width = 236, Height = 32 };
        _redactionGradientVertical.CheckedChanged += (_, _) => ApplyRedactionGradientDirection();
        flow.Controls.Add(_redactionGradientVertical);
        _redactionApplyKind = CreateRedactionAction("Apply fill to all of this kind", async () => await ApplyRedactionKindAsync());
        flow.Controls.Add(_redactionApplyKind);
        // The review panel is created hidden with zero-height content and grows and shrinks with
        // its children.
        _redactionReviewPanel = new FlowLayoutPanel
        {
            Width = 236, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false,
            Margin = new Padding(0, 12, 0, 0)
        };
        flow.Controls.Add(_redactionReviewPanel);
        // Glass layers are registered after every child is added, because the walk only visits
        // controls that exist at this point.
        RegisterRedactionGlass(flow);
    }

    EditorVectorButton CreateRedactionAction(string text, Action action)
    {
        EditorVectorButton button = new()
        {
            Text = text, Width = 236, Height = 32,
            Radius = 7, Cursor = Cursors.Hand, AccessibleName = text,
            Font = _inspectorActionFont ?? Font
        };
        // The button only invokes the action; async actions are started without awaiting.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Panels get a background layer. Text boxes, combo boxes, numeric and list boxes get none, and
    /// every other control gets a foreground layer. Children of every control are still visited,
    /// including the excluded kinds.
    /// </summary>
    static void RegisterRedactionGlass(Control root)
    {
        foreach (Control child in root.Controls)
        {
            if (child is Panel) AeroGlass.EnsureBackgroundLayer(child);
            else if (child is not TextBoxBase and not ComboBox and not NumericUpDown and not ListBox)
                AeroGlass.EnsureForegroundLayer(child);
            RegisterRedactionGlass(child);
        }
    }

    async Task RunSmartRedactAsync(ImagePixelRect? area = null)
    {
        // Only one run at a time; an empty area is rejected, and a null area means the whole
        // image.
        if (_redactionBusy || _closing || (area is { IsEmpty: true })) return;
        SetRedactionBusy(true);
        UpdateRedactionStatus(area is null
            ? "Smart redact: recognizing sensitive text locally…"
            : "Redact area: recognizing text locally…");
        // The fill mode, padding, frame, document, seed and token are captured before the first
        // await, so edits during the run do not change this run's inputs.
        PrivacyMode mode = _editorState.DefaultRedactionFillMode;
        int padding = _redactionDefaultPadding;
        AcquiredFrame frame = _document.Original;
        EditableProjectDocument document = _document;
        PrivacyAnnotation seed = CreateRedactionSeed(mode, padding);
        CancellationToken cancellation = _redactionLifetime.Token;
        try
        {
            // Pixels are built off the UI thread, then text is read and the batch is built on a
            // worker with the same token.
            RedactionPixels pixels = await Task.Run(() => CreateRedactionPixels(document), cancellation);
            CapturedTextAnalysisResult[] readings = await ReadRedactionTextAsync(pixels, cancellation);
            cancellation.ThrowIfCancellationRequested();
            RedactionBatch batch = await Task.Run(
                () => BuildRedactionBatch(pixels, readings, area, seed, cancellation), cancellation);
            cancellation.ThrowIfCancellationRequested();
            // A superseded capture never returns a stale batch to the editor.
            if (!ReferenceEquals(frame, _document.Original)) return;
            // The flag passed tells the batch whether it came from a whole-image run or from an
            // area.
            ApplyRedactionBatch(batch, area is null);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            ReportEditorWorkFailure("redaction", exception);
            // Only a faulted OCR is discarded; others stay reusable.
            if (_redactionOcr?.IsFaulted == true) _redactionOcr = null;
            if (_redactionOtherOcr?.IsFaulted == true) _redactionOtherOcr = null;
            if (!_closing) UpdateRedactionStatus(
                "Smart redact could not complete. No covers were added; try again or use a manual privacy cover.");
        }
        finally { if (!_closing) SetRedactionBusy(false); }
    }

    /// <summary>
    /// Without image layers, the original frame is returned at offset 0,0. Otherwise the region is
    /// the union of the canvas and each layer's floored and ceiled bounds: an 800x600 canvas with a
    /// layer spanning x from -50 to 300 gives left -50 and right 800.
    /// </summary>
    static RedactionPixels CreateRedactionPixels(EditableProjectDocument document)
    {
        AcquiredFrame source = document.Original;
        AnnotationObject[] images = [.. document.Objects.Where(item => item is ImageLayerAnnotation)];
        if (images.Length == 0) return new(source, 0, 0);
        int left = 0, top = 0, right = source.Width, bottom = source.Height;
        foreach (AnnotationObject image in images)
        {
            AnnotationRect bounds = image.Bounds.Normalize();
            left = Math.Min(left, (int)Math.Floor(bounds.X));
            top = Math.Min(top, (int)Math.Floor(bounds.Y));
            right = Math.Max(right, (int)Math.Ceiling(bounds.Right));
            bottom = Math.Max(bottom, (int)Math.Ceiling(bounds.Bottom));
        }
        // Only the image layers are rendered over that region, and the result is wrapped as a
        // frame carrying the source's format and colour metadata. The crop's left and top are
        // returned beside it as the frame's position in document coordinates.
        RenderedPreviewRegion rendered = AnnotationCompositor.RenderPreviewRegion(
            document with { Objects = images }, new ImagePixelRect(left, top, right, bottom));
        ImagePixelRect crop = rendered.CropBounds;
        return new(new(rendered.BgraPixels.ToArray(), crop.Width, crop.Height,
            source.Source, source.PixelFormat, source.ColorSpace, source.AlphaMode, false, 0, null,
            captureAdapter: source.CaptureAdapter), crop.Left, crop.Top);
    }
}
