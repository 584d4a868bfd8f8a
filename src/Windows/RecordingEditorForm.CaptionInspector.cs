/*
 * Builds and maintains the Captions inspector card, which shows subtitle rows first and then the
 * editors for free-placed text boxes. Each row is registered in _captionRows with its controls, a
 * visibility predicate over the CaptionCardContext that ResolveCaptionCardContext computes, and a
 * layout action. Editor change events write into the selected caption through
 * UpdateSelectedStudioCaptionFromEditors. The _updatingStudioEditors flag is raised whenever code
 * sets editor values itself, so those changes do not feed back as user edits. The Motion chips
 * turn a speed choice into entrance and exit durations, and refreshing sets the chip back from the
 * caption's resolved durations.
 */
using System.Drawing;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    // Caption card (supplemental text) inspector.
    private Panel BuildCaptionInspectorCard()
    {
        var card = CreateInspectorCard("Captions", 850);
        _captionCard = card;

        // Subtitle rows are built first and added to _captionRows before the text-box rows, so
        // they sit at the top of the card.
        var subtitleRows = BuildSubtitleInspectorRows(card);

        var textBoxesLabel = CreateCaptionSectionLabel(card, "TEXT BOXES");
        _captionAdd = new ModernActionButton(_theme) { Text = "Add text box", Height = 32, AccessibleName = "Add an animated text box at the playhead" };
        _captionAdd.Click += (_, _) => AddStudioCaptionAtCurrentTime();
        card.Controls.Add(_captionAdd);
        _captionRemove = new ModernActionButton(_theme) { Text = "Delete text box", Height = 32, AccessibleName = "Delete the selected text box" };
        _captionRemove.Click += (_, _) => DeleteSelectedStudioCaption();
        card.Controls.Add(_captionRemove);
        // The selection note has a fixed height and AutoEllipsis, so long status text is cut off
        // rather than changing the row height.
        _captionSelection = new ModernTextLabel { Height = FilterCaptionHeightDip, Text = "Select a text box in the timeline.", ForeColor = _theme.MutedText, BackColor = _theme.Card, Font = CreateRecordingSecondaryFont(), AutoEllipsis = true };
        RecordingThemeRoles.SetThemeRole(_captionSelection, RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(_captionSelection);
        var textCaption = AddInspectorCaption(card, "Text");
        _captionText = CreateStudioTextField(0, 0, StudioExportCardMinWidthDip, "Selected text box text", "Your title");
        card.Controls.Add(_captionText);
        var startCaption = AddInspectorCaption(card, "Start");
        var endCaption = AddInspectorCaption(card, "End");
        // Clamped to at least 0.001 s so the start and end editors always get a positive upper
        // bound. For example, a source whose duration is 0 ticks still gives a range of 0 to
        // 0.001.
        var sourceDurationSeconds = Math.Max(0.001m, TimestampToStudioSeconds(_source.Duration100Nanoseconds));
        _captionStart = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(_captionStart, 0, 0, 124);
        ConfigureCaptionTimeEditor(_captionStart, sourceDurationSeconds, "Selected text box start timecode");
        card.Controls.Add(_captionStart);
        _captionEnd = CreateNumberBox(_theme, 0, 0, 128);
        ConfigureInspectorNumberBox(_captionEnd, 0, 0, 128);
        ConfigureCaptionTimeEditor(_captionEnd, sourceDurationSeconds, "Selected text box end timecode");
        card.Controls.Add(_captionEnd);
        var xCaption = AddInspectorCaption(card, "X %");
        var yCaption = AddInspectorCaption(card, "Y %");
        _captionX = CreatePercentEditor(0, 0, 124, "Selected text box horizontal position percent");
        _captionY = CreatePercentEditor(0, 0, 128, "Selected text box vertical position percent");
        card.Controls.Add(_captionX);
        card.Controls.Add(_captionY);
        var widthCaption = AddInspectorCaption(card, "Width %");
        var heightCaption = AddInspectorCaption(card, "Height %");
        _captionWidth = CreatePercentEditor(0, 0, 124, "Selected text box width percent");
        _captionHeight = CreatePercentEditor(0, 0, 128, "Selected text box height percent");
        card.Controls.Add(_captionWidth);
        card.Controls.Add(_captionHeight);
        var sizeCaption = AddInspectorCaption(card, "Text size %");
        var animationCaption = AddInspectorCaption(card, "Animation");
        _captionFontSize = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(_captionFontSize, 0, 0, 124);
        // Text size is a percentage limited to 25–400 in steps of 5, so the box cannot shrink text
        // to nothing or blow it up without limit.
        _captionFontSize.Minimum = 25m;
        _captionFontSize.Maximum = 400m;
        _captionFontSize.Increment = 5m;
        _captionFontSize.AccessibleName = "Selected text box text size percent";
        card.Controls.Add(_captionFontSize);
        _captionAnimation = CreateChoice(_theme, 0, 0, 128, "Selected text box animation");
        _captionAnimation.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        // The animation names are read back by index elsewhere, so reordering this list changes
        // which animation an index picks.
        _captionAnimation.Items.AddRange(["None", "Fade", "Fade rise", "Slide left", "Kinetic words", "Scale fade"]);
        card.Controls.Add(_captionAnimation);
        var familyCaption = AddInspectorCaption(card, "Font family");
        _captionFontFamily = CreateChoice(_theme, 0, 0, StudioExportCardMinWidthDip, "Selected text box font family");
        _captionFontFamily.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _captionFontFamily.Items.AddRange(BuildStudioIntroFontFamilies());
        card.Controls.Add(_captionFontFamily);
        var alignmentCaption = AddInspectorCaption(card, "Alignment");
        var easingCaption = AddInspectorCaption(card, "Easing");
        _captionAlignment = CreateChoice(_theme, 0, 0, 124, "Selected text box text alignment");
        _captionAlignment.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _captionAlignment.Items.AddRange(["Left", "Center", "Right"]);
        card.Controls.Add(_captionAlignment);
        _captionEasing = CreateChoice(_theme, 0, 0, 128, "Selected text box easing");
        _captionEasing.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _captionEasing.Items.AddRange(["Linear", "Ease out", "Ease in/out", "Ease in"]);
        card.Controls.Add(_captionEasing);
        var textColorCaption = AddInspectorCaption(card, "Text color");
        var backgroundCaption = AddInspectorCaption(card, "Background");
        _captionTextColor = new ModernActionButton(_theme) { Text = "Text color", Height = 32, AccessibleName = "Choose selected text box text color" };
        _captionBackgroundColor = new ModernActionButton(_theme) { Text = "Background", Height = 32, AccessibleName = "Choose selected text box background color" };
        card.Controls.Add(_captionTextColor);
        card.Controls.Add(_captionBackgroundColor);
        var opacityCaption = AddInspectorCaption(card, "Background opacity %");
        _captionBackgroundOpacity = CreateNumberBox(_theme, 0, 0, StudioExportCardMinWidthDip);
        ConfigureInspectorNumberBox(_captionBackgroundOpacity, 0, 0, StudioExportCardMinWidthDip);
        // Opacity is a whole percentage from 0 to 100 in steps of 5.
        _captionBackgroundOpacity.Minimum = 0m;
        _captionBackgroundOpacity.Maximum = 100m;
        _captionBackgroundOpacity.Increment = 5m;
        _captionBackgroundOpacity.AccessibleName = "Selected text box background opacity percent";
        card.Controls.Add(_captionBackgroundOpacity);
        var treatmentCaption = AddInspectorCaption(card, "Treatment");
        var accentCaption = AddInspectorCaption(card, "Accent rule");
        _captionTreatment = CreateChoice(_theme, 0, 0, 124, "Selected text box lower-third treatment");
        _captionTreatment.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _captionTreatment.Items.AddRange(["Classic", "Minimal", "Accent rule", "Soft panel"]);
        card.Controls.Add(_captionTreatment);
        _captionAccentColor = new ModernActionButton(_theme) { Text = "Accent", Height = 32, AccessibleName = "Choose selected Accent rule color" };
        _captionAccentColor.Click += (_, _) => ChooseSelectedStudioCaptionAccentColor();
        card.Controls.Add(_captionAccentColor);
        _captionEnterDuration = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(_captionEnterDuration, 0, 0, 124);
        // The entrance duration is limited to 0.4–0.6 s, the same band that the Motion chips map
        // back onto during refresh. The step converts IntroLengthStepMilliseconds to seconds.
        _captionEnterDuration.Minimum = 0.4m;
        _captionEnterDuration.Maximum = 0.6m;
        _captionEnterDuration.DecimalPlaces = 3;
        _captionEnterDuration.Increment = IntroLengthStepMilliseconds / 1000m;
        _captionEnterDuration.AccessibleName = "Selected lower-third entrance duration seconds";
        // Hidden and absent from every row descriptor, so the user can only change it through the
        // Motion chips. Its ValueChanged event still writes to the caption.
        _captionEnterDuration.Visible = false;
        card.Controls.Add(_captionEnterDuration);
        _captionExitDuration = CreateNumberBox(_theme, 0, 0, 128);
        ConfigureInspectorNumberBox(_captionExitDuration, 0, 0, 128);
        // The exit duration is limited to 0.2–0.35 s and is hidden in the same way as the entrance
        // duration.
        _captionExitDuration.Minimum = 0.2m;
        _captionExitDuration.Maximum = 0.35m;
        _captionExitDuration.DecimalPlaces = 3;
        _captionExitDuration.Increment = IntroLengthStepMilliseconds / 1000m;
        _captionExitDuration.AccessibleName = "Selected lower-third exit duration seconds";
        _captionExitDuration.Visible = false;
        card.Controls.Add(_captionExitDuration);
        // Entrance+exit speed chips for the selected lower-third.
        var motionCaption = AddInspectorCaption(card, "Motion");
        // The three chip positions are indexes into CaptionMotionPresets in
        // OnStudioCaptionMotionChosen.
        _captionMotionChips = CreateSubtitleChips(card, "Text box entrance and exit speed", ["Quick", "Normal", "Relaxed"]);
        _captionMotionChips.SelectedIndexChanged += (_, _) => OnStudioCaptionMotionChosen();
        var help = CreateIntroNote(card, 36, "Text boxes are free-placed titles and lower thirds. Drag one on the video to move it; drag its corner handle to resize.");

        // Cleared before refilling so that building the card again does not leave duplicate rows
        // from an earlier build.
        _captionRows.Clear();
        _captionRows.AddRange(subtitleRows);
        // Each entry lists its controls, a predicate that decides visibility from the current
        // context, and the layout call for the row. The order here is the top-to-bottom order on
        // the card. Only the Motion row depends on LowerThirdSelected, and the rest of the rows
        // for the selected box depend on CaptionSelected.
        _captionRows.AddRange(
        [
            new([textBoxesLabel], _ => true, rows => rows.AddNote(textBoxesLabel, 20, 18)),
            new([_captionAdd!, _captionRemove!], _ => true, rows => rows.AddPairRow(null, _captionAdd!, null, _captionRemove!, 6, 18)),
            new([_captionSelection!], _ => true, rows => rows.AddNote(_captionSelection!, 8, FilterCaptionHeightDip)),
            new([textCaption, _captionText], c => c.CaptionSelected, rows => rows.AddRow(textCaption, _captionText!, 0, null, 6, 18)),
            new([startCaption, _captionStart, endCaption, _captionEnd], c => c.CaptionSelected, rows => rows.AddPairRow(startCaption, _captionStart, endCaption, _captionEnd, 10, 18)),
            new([xCaption, _captionX, yCaption, _captionY], c => c.CaptionSelected, rows => rows.AddPairRow(xCaption, _captionX, yCaption, _captionY, 12, 18)),
            new([widthCaption, _captionWidth, heightCaption, _captionHeight], c => c.CaptionSelected, rows => rows.AddPairRow(widthCaption, _captionWidth, heightCaption, _captionHeight, 12, 18)),
            new([sizeCaption, _captionFontSize, animationCaption, _captionAnimation], c => c.CaptionSelected, rows => rows.AddPairRow(sizeCaption, _captionFontSize, animationCaption, _captionAnimation, 12, 18)),
            new([motionCaption, _captionMotionChips], c => c.LowerThirdSelected, rows => rows.AddRow(motionCaption, _captionMotionChips, 0, null, 8, 18)),
            new([familyCaption, _captionFontFamily], c => c.CaptionSelected, rows => rows.AddRow(familyCaption, _captionFontFamily, 0, null, 6, 18)),
            new([alignmentCaption, _captionAlignment, easingCaption, _captionEasing], c => c.CaptionSelected, rows => rows.AddPairRow(alignmentCaption, _captionAlignment, easingCaption, _captionEasing, 6, 18)),
            new([textColorCaption, _captionTextColor, backgroundCaption, _captionBackgroundColor], c => c.CaptionSelected, rows => rows.AddPairRow(textColorCaption, _captionTextColor, backgroundCaption, _captionBackgroundColor, 6, 18)),
            new([opacityCaption, _captionBackgroundOpacity], c => c.CaptionSelected, rows => rows.AddRow(opacityCaption, _captionBackgroundOpacity, 0, null, 10, 18)),
            new([treatmentCaption, _captionTreatment, accentCaption, _captionAccentColor], c => c.CaptionSelected, rows => rows.AddPairRow(treatmentCaption, _captionTreatment, accentCaption, _captionAccentColor, 12, 18)),
            new([help], _ => true, rows => rows.AddNote(help, 12, 36))
        ]);

        // The notes and subtitle status text can change while the card is open, so each text
        // change triggers a new layout of the inspector cards.
        foreach (var note in new[] { help, _captionSelection!, _subtitleStatus!, _subtitleEmptyNote! })
        {
            note.TextChanged += (_, _) => RelayoutStudioInspectorCards();
        }
        // Text edits use their own handler, while every numeric and choice editor below goes
        // through the shared UpdateSelectedStudioCaptionFromEditors path.
        _captionText.TextChanged += (_, _) => UpdateSelectedStudioCaptionTextFromEditor();
        _captionStart.ValueChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionEnd.ValueChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionX.ValueChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionY.ValueChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionWidth.ValueChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionHeight.ValueChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionFontSize.ValueChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionFontFamily.SelectedIndexChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionAlignment.SelectedIndexChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionAnimation.SelectedIndexChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionEasing.SelectedIndexChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionBackgroundOpacity.ValueChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionTreatment.SelectedIndexChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionEnterDuration.ValueChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        _captionExitDuration.ValueChanged += (_, _) => UpdateSelectedStudioCaptionFromEditors();
        // The boolean chooses the target. false picks the text color and true picks the background
        // color.
        _captionTextColor.Click += (_, _) => ChooseSelectedStudioCaptionColor(false);
        _captionBackgroundColor.Click += (_, _) => ChooseSelectedStudioCaptionColor(true);
        // The timer tick flushes any caption recomposition that is still pending.
        _captionTextRecompositionTimer.Tick += (_, _) => FlushPendingStudioCaptionRecomposition();
        // Editors are filled from the current state before row visibility is applied for the first
        // time.
        RefreshStudioCaptionInspector();
        ApplyCaptionCardRowVisibility(true);
        return card;
    }

    /// <summary>
    /// Builds the flags that the row predicates read. A selected id that no longer matches any
    /// caption gives a null caption, so the text-box rows hide instead of showing stale values.
    /// </summary>
    private CaptionCardContext ResolveCaptionCardContext()
    {
        var caption = _selectedCaptionId is { } captionId
            ? _state.Captions.FirstOrDefault(item => item.Id == captionId)
            : null;
        // False both when Subtitles is null and when it has no cues.
        var hasSubtitleCues = _state.Subtitles?.Cues is { Count: > 0 };
        // The arguments are positional: subtitle cues present, the _subtitleMoreOpen flag, a
        // caption selected, and a selected caption whose treatment is not Legacy.
        return new CaptionCardContext(
            hasSubtitleCues,
            _subtitleMoreOpen,
            caption is not null,
            caption is not null && caption.Treatment != RecordingCaptionTreatment.Legacy);
    }

    /// <summary>
    /// Turns a Motion chip choice into entrance and exit durations for the selected lower third.
    /// </summary>
    private void OnStudioCaptionMotionChosen()
    {
        // Exits during code-driven updates, such as the refresh that sets the chip index, so a
        // refresh does not write back to the caption. It also exits when no chip is selected or
        // the duration editors are not built yet.
        if (_updatingStudioEditors || _captionMotionChips is not { SelectedIndex: >= 0 and var captionMotionIndex }
            || _captionEnterDuration is null || _captionExitDuration is null)
        {
            return;
        }

        var (enter, exit) = CaptionMotionPresets[captionMotionIndex];
        // Setting the two durations would otherwise fire two separate updates, and the first one
        // would see a new entrance with the old exit. The flag silences both, and the previous
        // value is restored afterward.
        var wasUpdating = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            _captionEnterDuration.Value = enter;
            _captionExitDuration.Value = exit;
        }
        finally
        {
            _updatingStudioEditors = wasUpdating;
        }

        // One update then applies both durations together.
        UpdateSelectedStudioCaptionFromEditors();
    }

    /// <summary>
    /// Refreshes the subtitle section and the Motion chips, then applies row visibility again.
    /// </summary>
    private void RefreshStudioCaptionCardExtras()
    {
        // A subtitle cue selection is dropped when another studio item or a text box is selected,
        // so the subtitle section does not keep acting on a cue the user has moved away from.
        if (_selectedSubtitleCueId is not null && (_studioSelection is not null || _selectedCaptionId is not null))
        {
            _selectedSubtitleCueId = null;
        }

        RefreshStudioSubtitlesInspector();
        // The chips are synced only for an existing caption whose treatment is not Legacy.
        // Otherwise the chips keep their last index, and their row is hidden by the
        // LowerThirdSelected predicate.
        if (_captionMotionChips is not null && _selectedCaptionId is { } motionCaptionId)
        {
            var caption = _state.Captions.FirstOrDefault(item => item.Id == motionCaptionId);
            if (caption is not null && caption.Treatment != RecordingCaptionTreatment.Legacy)
            {
                var wasUpdating = _updatingStudioEditors;
                // Guards the SelectedIndex change below so that OnStudioCaptionMotionChosen
                // returns early and does not rewrite the caption's durations.
                _updatingStudioEditors = true;
                try
                {
                    var (enter, _) = caption.ResolvePhaseDurations();
                    // Durations are in 100-ns ticks, so dividing by 10,000,000 gives seconds.
                    var enterSec = enter / 10_000_000m;
                    // The chip is picked by where the entrance time falls against the midpoints
                    // 0.45 and 0.55. For example, 4,000,000 ticks is 0.4 s and picks Quick (0),
                    // 5,000,000 is 0.5 s and picks Normal (1), and 6,000,000 is 0.6 s and picks
                    // Relaxed (2).
                    _captionMotionChips.SelectedIndex = enterSec <= 0.45m ? 0
                        : enterSec >= 0.55m ? 2
                        : 1;
                }
                finally
                {
                    _updatingStudioEditors = wasUpdating;
                }
            }
        }

        // Applied after the selection and chip updates so the visible rows match the context as it
        // now stands.
        ApplyCaptionCardRowVisibility(false);
    }

    // When adding a parameterized tunable to the Captions card, extend this set so
    // undo captures the new NumericUpDown in one place.
    private IEnumerable<ModernNumberBox> GetCaptionHistoryNumberBoxes() => new[]
    {
        _captionStart!, _captionEnd!, _captionX!, _captionY!, _captionWidth!, _captionHeight!,
        _captionFontSize!, _captionBackgroundOpacity!, _captionEnterDuration!, _captionExitDuration!
    };
}
