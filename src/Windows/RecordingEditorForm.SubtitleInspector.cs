/*
 * Builds the subtitles section of the recording editor's inspector card. It creates each control,
 * adds it to the card, stores it in a form field and wires its events to the studio subtitle
 * handlers. It then returns the rows that decide which controls show and how they are laid out.
 * Each CaptionCardRow pairs a set of controls with a predicate over a context (HasCues, MoreOpen)
 * and a layout callback. Change handlers check _updatingStudioEditors, so changes made while that
 * flag is set are not written back into the track. Three helpers create the section label, plain
 * buttons and chip rows, and each adds its control to the card before returning it.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;
using SkiaSharp;
namespace GaldaVio.Windows;
internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Every control is added to the card here whatever the state, and the returned rows are in
    /// display order. _subtitleGenerate appears in two rows with opposite predicates. With no cues
    /// it sits near the top, and once cues exist it moves to the bottom of the section.
    /// </summary>
    private IReadOnlyList<CaptionCardRow> BuildSubtitleInspectorRows(Panel card)
    {
        _subtitleSectionLabel = CreateCaptionSectionLabel(card, "SUBTITLES");
        _subtitleGenerate = new ModernActionButton(_theme, accent: true) { Height = 36, Text = "Generate captions", AccessibleName = "Generate subtitles from the recording's speech on this computer" };
        // ConfigureAwait(true) resumes on the captured WinForms context, so the generation code
        // can touch controls after its awaits.
        _subtitleGenerate.Click += async (_, _) => await GenerateStudioSubtitlesAsync().ConfigureAwait(true);
        card.Controls.Add(_subtitleGenerate);
        // This note, the Generate button and the Import/Type pair form the empty state; all their
        // rows require !HasCues.
        _subtitleEmptyNote = CreateIntroNote(card, 20, "Automatic captions are not available in this build yet. Import an SRT/VTT file or type captions instead.");
        _subtitleImport = CreateSubtitleButton(card, "Import SRT/VTT…", "Import subtitles from an SRT or WebVTT file", ImportStudioSubtitlesAsync);
        // Synchronous actions are wrapped to return Task.CompletedTask so they fit
        // CreateSubtitleButton's Func<Task> parameter.
        _subtitleType = CreateSubtitleButton(card, "Type captions", "Start typing subtitles at the playhead", () => { TypeStudioSubtitles(); return Task.CompletedTask; });
        var styleCaption = AddInspectorCaption(card, "Style");
        // Style presets are shown as rendered tiles; 720f / 1280f gives the tile aspect 0.5625.
        _subtitleStyleGrid = new ModernSwatchGrid
        {
            Width = StudioExportCardMinWidthDip,
            AccessibleName = "Subtitle styles",
            MinimumTileDip = 78,
            MaximumTileDip = 112,
            TileAspect = 720f / 1280f,
            ShowLabels = true,
        };
        // Each preset becomes a swatch with its Id, an accessible text of "Label. Description" and
        // a visible Label. The order of RecordingSubtitleStylePresets.All sets the indices that
        // SelectedIndexChanged reports.
        _subtitleStyleGrid.SetItems(RecordingSubtitleStylePresets.All.Select(preset =>
            new SwatchItem(preset.Id, $"{preset.Label}. {preset.Description}", preset.Label)));
        RecordingThemeRoles.SetThemeRole(_subtitleStyleGrid, RecordingThemeRole.Card);
        _subtitleStyleGrid.ApplyTheme(_theme, _theme.Card);
        // The tile cache draws each style through RenderSubtitleStyleTile.
        _subtitleStyleTiles = new SwatchBitmapTiles(_subtitleStyleGrid, RenderSubtitleStyleTile);
        // A local copy is captured so the Disposed handler and the painter use this instance even
        // if the field is later reassigned.
        var styleTiles = _subtitleStyleTiles;
        _subtitleStyleGrid.Disposed += (_, _) => styleTiles.Dispose();
        _subtitleStyleGrid.TilePainter = (graphics, art, index, _) => styleTiles.Paint(graphics, art, index);
        _subtitleStyleGrid.SelectedIndexChanged += (_, _) => OnStudioSubtitleStyleChosen();
        // Tile size and so the grid's height can change with its width, so the caption rows are
        // re-laid at the card width. The null-conditional skips this while _captionRowLayout is
        // unset.
        _subtitleStyleGrid.SizeChanged += (_, _) => _captionRowLayout?.Apply(card.Width);
        card.Controls.Add(_subtitleStyleGrid);
        // The caption describes editing gestures that the cue list handles through the events
        // attached in WireStudioSubtitleCueList.
        var cuesCaption = AddInspectorCaption(card, "Cues · double-click to edit, Enter splits");
        _subtitleCueList = new RecordingSubtitleCueList { Height = 196 };
        _subtitleCueList.ApplyTheme(_theme);
        WireStudioSubtitleCueList(_subtitleCueList);
        card.Controls.Add(_subtitleCueList);
        // The four cue buttons share one AddEvenRow, so they split the row width equally.
        _subtitleAddCue = CreateSubtitleButton(card, "Add", "Add a subtitle cue at the playhead", () => { AddStudioSubtitleCueAtPlayhead(); return Task.CompletedTask; });
        _subtitleSplitCue = CreateSubtitleButton(card, "Split", "Split the selected cue at the playhead", () => { SplitSelectedStudioSubtitleCue(); return Task.CompletedTask; });
        _subtitleMergeCue = CreateSubtitleButton(card, "Merge", "Merge the selected cue with the next one", () => { MergeSelectedStudioSubtitleCue(); return Task.CompletedTask; });
        _subtitleDeleteCue = CreateSubtitleButton(card, "Delete", "Delete the selected cue", () => { DeleteSelectedStudioSubtitleCue(); return Task.CompletedTask; });
        var positionCaption = AddInspectorCaption(card, "Position · drag it on the video");
        // Chip indices follow the argument order: 0 Bottom, 1 Middle, 2 Top.
        _subtitlePositionChips = CreateSubtitleChips(card, "Subtitle position", "Bottom", "Middle", "Top");
        _subtitlePositionChips.SelectedIndexChanged += (_, _) => OnStudioSubtitlePositionChosen();
        var sizeCaption = AddInspectorCaption(card, "Size");
        // The slider value is a percentage from 50 to 250. It starts at 100, which matches the
        // initial "100%" text of _subtitleSizeValue.
        _subtitleSizeSlider = new ModernSlider
        {
            Height = 28,
            Minimum = 50,
            Maximum = 250,
            Value = 100,
            BackColor = _theme.Card,
            TrackColor = _theme.BorderControl,
            FillColor = _theme.AccentIndicator,
            ThumbColor = _theme.Text,
            FocusRingColor = _theme.FocusRing,
            AccessibleName = "Subtitle size"
        };
        // During a drag, ValueChanged passes false because IsDragging is true, and DragCompleted
        // then sends true once. Keyboard or click changes pass true at once.
        _subtitleSizeSlider.ValueChanged += (_, _) => OnStudioSubtitleSizeChanged(!_subtitleSizeSlider.IsDragging);
        _subtitleSizeSlider.DragCompleted += (_, _) => OnStudioSubtitleSizeChanged(true);
        card.Controls.Add(_subtitleSizeSlider);
        _subtitleSizeValue = new ModernTextLabel { Height = 28, Text = "100%", ForeColor = _theme.Text, BackColor = _theme.Card, Font = CreateRecordingSecondaryFont(), TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = false };
        RecordingThemeRoles.SetThemeRole(_subtitleSizeValue, RecordingThemeRole.Card, RecordingThemeRole.Text);
        card.Controls.Add(_subtitleSizeValue);
        var highlightCaption = AddInspectorCaption(card, "Word highlight");
        // Chip order 0 Off, 1 Color, 2 Pill, 3 Pop is the index that
        // OnStudioSubtitleHighlightChosen receives.
        _subtitleHighlightChips = CreateSubtitleChips(card, "Spoken word highlight", "Off", "Color", "Pill", "Pop");
        _subtitleHighlightChips.SelectedIndexChanged += (_, _) => OnStudioSubtitleHighlightChosen();
        _subtitleMoreButton = new ModernActionButton(_theme, accent: false) { Height = 30, Text = "More style options ▸", AccessibleName = "Show or hide font, color and line options for subtitles" };
        _subtitleMoreButton.Click += (_, _) =>
        {
            // Flipping _subtitleMoreOpen and refreshing shows or hides every row whose predicate
            // includes context.MoreOpen (font, colors, lines, length, burn-in).
            _subtitleMoreOpen = !_subtitleMoreOpen;
            RefreshStudioSubtitlesInspector();
        };
        card.Controls.Add(_subtitleMoreButton);
        var fontCaption = AddInspectorCaption(card, "Font");
        // The font list reuses the intro editor's family list, so both editors offer the same
        // fonts.
        _subtitleFontFamily = CreateChoice(_theme, 0, 0, StudioExportCardMinWidthDip, "Subtitle font family");
        _subtitleFontFamily.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _subtitleFontFamily.Items.AddRange(BuildStudioIntroFontFamilies());
        _subtitleFontFamily.SelectedIndexChanged += (_, _) => OnStudioSubtitleFontChosen();
        card.Controls.Add(_subtitleFontFamily);
        var colorsCaption = AddInspectorCaption(card, "Colors");
        // Each color button opens a chooser for one SubtitleColorSlot, so the three slots are set
        // independently.
        _subtitleTextColor = CreateSubtitleButton(card, "Text", "Choose subtitle text color", () => { ChooseStudioSubtitleColor(SubtitleColorSlot.Text); return Task.CompletedTask; });
        _subtitleBoxColor = CreateSubtitleButton(card, "Box", "Choose subtitle box color", () => { ChooseStudioSubtitleColor(SubtitleColorSlot.Box); return Task.CompletedTask; });
        _subtitleHighlightColor = CreateSubtitleButton(card, "Highlight", "Choose spoken-word highlight color", () => { ChooseStudioSubtitleColor(SubtitleColorSlot.Highlight); return Task.CompletedTask; });
        // Reset zeroes all three colour fields in one UpdateStudioSubtitles call. The button ties
        // zero to "the style's own colors".
        _subtitleResetColors = CreateSubtitleButton(card, "Reset", "Use the style's own colors", () => { UpdateStudioSubtitles(track => track with { TextBgra = 0, BoxBgra = 0, HighlightBgra = 0 }, "Subtitle colors reset to the style."); return Task.CompletedTask; });
        var linesCaption = AddInspectorCaption(card, "Lines per cue");
        _subtitleLinesChips = CreateSubtitleChips(card, "Maximum lines per subtitle", "1 line", "2 lines", "3 lines");
        _subtitleLinesChips.SelectedIndexChanged += (_, _) =>
        {
            // Skips changes made while _updatingStudioEditors is set, and a cleared selection
            // (-1).
            if (_updatingStudioEditors || _subtitleLinesChips.SelectedIndex < 0)
            {
                return;
            }
            // Chip index 0–2 maps to 1–3 lines. For example, index 1 gives lines = 2 and the
            // message "at most 2 lines", while index 0 drops the plural "s".
            int lines = _subtitleLinesChips.SelectedIndex + 1;
            UpdateStudioSubtitles(
                track => track with { MaxLines = lines },
                $"Subtitles use at most {lines} line{(lines == 1 ? string.Empty : "s")}.");
        };
        var lengthCaption = AddInspectorCaption(card, "Line length");
        _subtitleLineLengthChips = CreateSubtitleChips(card, "Characters per subtitle line", "Short", "Normal", "Wide");
        _subtitleLineLengthChips.SelectedIndexChanged += (_, _) =>
        {
            // Same guard as the lines chips: refresh-driven changes and an empty selection write
            // nothing.
            if (_updatingStudioEditors || _subtitleLineLengthChips.SelectedIndex < 0)
            {
                return;
            }
            // SubtitleLineLengths is indexed by chip position, so it needs at least three entries
            // in Short, Normal, Wide order.
            int characters = SubtitleLineLengths[_subtitleLineLengthChips.SelectedIndex];
            UpdateStudioSubtitles(
                track => track with { MaxCharsPerLine = characters },
                $"Subtitle lines wrap at about {characters} characters.");
        };
        // Checked starts true, so burn-in is on until refresh code sets the track's value.
        _subtitleBurnIn = new ModernToggle
        {
            Height = 32,
            Text = "Burn into the video",
            Checked = true,
            BackColor = _theme.Card,
            ForeColor = _theme.Text,
            Font = AppTypography.CreateCommand(9),
            TrackOffColor = _theme.Button,
            TrackOnColor = _theme.AccentFill,
            FocusBorderColor = _theme.FocusRing,
            ThumbColor = _theme.AccentText,
            AccessibleName = "Burn subtitles into the preview and exported video. Off keeps them for the .srt only"
        };
        _subtitleBurnIn.CheckedChanged += (_, _) =>
        {
            // Changes made while _updatingStudioEditors is set are ignored, so they don't write
            // back into the track.
            if (_updatingStudioEditors) { return; }
            // Checked is read into a local, so the track update uses the state at the time of the
            // change.
            bool on = _subtitleBurnIn.Checked;
            UpdateStudioSubtitles(track => track with { BurnIn = on },
                on ? "Subtitles are burned into the video." : "Subtitles hidden in the video; the .srt still has them.");
        };
        card.Controls.Add(_subtitleBurnIn);
        // The vtt flag picks the output format: false writes SubRip and true writes WebVTT.
        _subtitleExportSrt = CreateSubtitleButton(card, "Save .srt…", "Save the subtitles as a SubRip file", () => ExportStudioSubtitlesAsync(vtt: false));
        _subtitleExportVtt = CreateSubtitleButton(card, "Save .vtt…", "Save the subtitles as a WebVTT file", () => ExportStudioSubtitlesAsync(vtt: true));
        // Re-import uses the same handler as the empty-state Import button. It is labelled as
        // replacing the current cues.
        _subtitleReimport = CreateSubtitleButton(card, "Import…", "Replace the subtitles with an SRT or WebVTT file", ImportStudioSubtitlesAsync);
        _subtitleRemoveAll = CreateSubtitleButton(card, "Delete all", "Delete every subtitle cue", () =>
        {
            // Passing null to ApplyStudioSubtitles deletes every cue. The status text promises
            // undo, and OfferStatusUndo exposes it right after.
            ApplyStudioSubtitles(null, "Subtitles deleted. Undo brings them back.");
            OfferStatusUndo();
            return Task.CompletedTask;
        });
        // The status note starts empty. Its row shows only while _subtitleStatus.Text is
        // non-empty, so setting the text elsewhere makes it appear on the next layout.
        _subtitleStatus = CreateIntroNote(card, 20, string.Empty);
        // The transcript rows from BuildStudioTranscriptRows are spread between the cue buttons
        // and the position row, keeping their own order and predicates.
        return
        [
            new CaptionCardRow(new Control[] { _subtitleSectionLabel }, _ => true, rows => rows.AddNote(_subtitleSectionLabel, 4, 18)),
            new CaptionCardRow(new Control[] { _subtitleGenerate }, context => !context.HasCues,
                rows => rows.AddRow(null, _subtitleGenerate, 0, null, 6, 18, 28, -1, false)),
            new CaptionCardRow(new Control[] { _subtitleEmptyNote }, context => !context.HasCues, rows => rows.AddNote(_subtitleEmptyNote, 6, 20)),
            new CaptionCardRow(new Control[] { _subtitleImport, _subtitleType }, context => !context.HasCues,
                rows => rows.AddPairRow(null, _subtitleImport, null, _subtitleType, 8, 18, 0, 0, 8, 0, false, false)),
            new CaptionCardRow(new Control[] { styleCaption, _subtitleStyleGrid }, context => context.HasCues,
                rows => rows.AddRow(styleCaption, _subtitleStyleGrid, 0, null, 8, 18, 28, -1, false)),
            new CaptionCardRow(new Control[] { cuesCaption, _subtitleCueList }, context => context.HasCues,
                rows => rows.AddRow(cuesCaption, _subtitleCueList, 0, null, 12, 18, 28, -1, false)),
            new CaptionCardRow(new Control[] { _subtitleAddCue, _subtitleSplitCue, _subtitleMergeCue, _subtitleDeleteCue }, context => context.HasCues,
                rows => rows.AddEvenRow(new Control[] { _subtitleAddCue, _subtitleSplitCue, _subtitleMergeCue, _subtitleDeleteCue }, 6, 6, null, 18)),
            .. BuildStudioTranscriptRows(card),
            new CaptionCardRow(new Control[] { positionCaption, _subtitlePositionChips }, context => context.HasCues,
                rows => rows.AddRow(positionCaption, _subtitlePositionChips, 0, null, 12, 18, 28, -1, false)),
            new CaptionCardRow(new Control[] { sizeCaption, _subtitleSizeSlider, _subtitleSizeValue }, context => context.HasCues,
                rows => rows.AddRow(sizeCaption, _subtitleSizeSlider, 0, _subtitleSizeValue, 10, 18, 44, -1, false)),
            new CaptionCardRow(new Control[] { highlightCaption, _subtitleHighlightChips }, context => context.HasCues,
                rows => rows.AddRow(highlightCaption, _subtitleHighlightChips, 0, null, 8, 18, 28, -1, false)),
            new CaptionCardRow(new Control[] { _subtitleMoreButton }, context => context.HasCues,
                rows => rows.AddRow(null, _subtitleMoreButton, 190, null, 10, 18, 28, -1, false)),
            new CaptionCardRow(new Control[] { fontCaption, _subtitleFontFamily }, context => context.HasCues && context.MoreOpen,
                rows => rows.AddRow(fontCaption, _subtitleFontFamily, 0, null, 8, 18, 28, -1, false)),
            new CaptionCardRow(new Control[] { colorsCaption, _subtitleTextColor, _subtitleBoxColor }, context => context.HasCues && context.MoreOpen,
                rows => rows.AddPairRow(colorsCaption, _subtitleTextColor, null, _subtitleBoxColor, 8, 18, 0, 0, 8, 0, false, false)),
            new CaptionCardRow(new Control[] { _subtitleHighlightColor, _subtitleResetColors }, context => context.HasCues && context.MoreOpen,
                rows => rows.AddPairRow(null, _subtitleHighlightColor, null, _subtitleResetColors, 6, 18, 0, 0, 8, 0, false, false)),
            new CaptionCardRow(new Control[] { linesCaption, _subtitleLinesChips }, context => context.HasCues && context.MoreOpen,
                rows => rows.AddRow(linesCaption, _subtitleLinesChips, 0, null, 8, 18, 28, -1, false)),
            new CaptionCardRow(new Control[] { lengthCaption, _subtitleLineLengthChips }, context => context.HasCues && context.MoreOpen,
                rows => rows.AddRow(lengthCaption, _subtitleLineLengthChips, 0, null, 8, 18, 28, -1, false)),
            new CaptionCardRow(new Control[] { _subtitleBurnIn }, context => context.HasCues && context.MoreOpen,
                rows => rows.AddRow(null, _subtitleBurnIn, 0, null, 8, 18, 28, -1, false)),
            new CaptionCardRow(new Control[] { _subtitleExportSrt, _subtitleExportVtt }, context => context.HasCues,
                rows => rows.AddPairRow(null, _subtitleExportSrt, null, _subtitleExportVtt, 12, 18, 0, 0, 8, 0, false, false)),
            new CaptionCardRow(new Control[] { _subtitleReimport, _subtitleRemoveAll }, context => context.HasCues,
                rows => rows.AddPairRow(null, _subtitleReimport, null, _subtitleRemoveAll, 6, 18, 0, 0, 8, 0, false, false)),
            new CaptionCardRow(new Control[] { _subtitleGenerate }, context => context.HasCues,
                rows => rows.AddRow(null, _subtitleGenerate, 0, null, 6, 18, 28, -1, false)),
            new CaptionCardRow(new Control[] { _subtitleStatus }, context => _subtitleStatus.Text.Length > 0,
                rows => rows.AddNote(_subtitleStatus, 6, 20))
        ];
    }

    /// <summary>
    /// Creates the section heading as an overline label in muted text. SetThemeRole records the
    /// card and muted-text roles that RecordingThemeRoles uses to colour it, and the label is added
    /// to the card before it is returned.
    /// </summary>
    private ModernTextLabel CreateCaptionSectionLabel(Panel card, string text)
    {
        var label = new ModernTextLabel
        {
            Height = StudioPopoverBeakWidthDip,
            Text = text,
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = AppTypography.CreateOverline(),
            AutoEllipsis = true
        };
        RecordingThemeRoles.SetThemeRole(label, RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Creates a non-accent button of height 32. Its Click awaits the given action on the UI
    /// context, and its tooltip text equals its accessible name, so both describe the same action.
    /// </summary>
    private ModernActionButton CreateSubtitleButton(Panel card, string text, string accessibleName, Func<Task> action)
    {
        var button = new ModernActionButton(_theme, accent: false)
        {
            Height = 32,
            Text = text,
            AccessibleName = accessibleName
        };
        // ConfigureAwait(true) keeps the action's continuation on the UI thread, which the
        // subtitle handlers need to update controls.
        button.Click += async (_, _) => await action().ConfigureAwait(true);
        card.Controls.Add(button);
        EnsureStudioToolTip().SetToolTip(button, accessibleName);
        return button;
    }

    /// <summary>
    /// Creates a chip row at the minimum card width with the given items. The order of items sets
    /// the indices that each row's SelectedIndexChanged handler reads.
    /// </summary>
    private ModernChipRow CreateSubtitleChips(Panel card, string accessibleName, params string[] items)
    {
        var row = new ModernChipRow { Width = StudioExportCardMinWidthDip, AccessibleName = accessibleName };
        row.SetItems(items);
        // SetThemeRole records the card role for RecordingThemeRoles, and ApplyTheme colours the
        // row against the card background.
        RecordingThemeRoles.SetThemeRole(row, RecordingThemeRole.Card);
        row.ApplyTheme(_theme, _theme.Card);
        card.Controls.Add(row);
        return row;
    }
}
