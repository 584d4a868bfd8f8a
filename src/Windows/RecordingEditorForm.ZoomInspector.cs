/*
 * Builds the Zoom inspector card of the recording editor and keeps its controls in fields so the
 * rest of the form can fill them from, and write them back to, the selected zoom. Every control is
 * added to the card first, then registered in reading order with an InspectorRowLayout in a main
 * section, a "more" section and a group of rows with no section. BuildStudioZoomMainPage supplies
 * the amount slider, the mode and speed chips and a footer with the More button, while
 * BuildStudioZoomHeader puts a time-range label beside the card heading. Most value-change
 * handlers are attached only after ranges and default selections are set, so building the card
 * does not run the zoom update methods.
 */
namespace GaldaVio.Windows;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GaldaVio.Core;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Creates the card, stores it and its row layout in _zoomCard and _zoomRowLayout, and returns
    /// the card ready to be shown on its main section.
    /// </summary>
    private System.Windows.Forms.Panel BuildZoomInspectorCard()
    {
        var card = CreateInspectorCard("Zoom", 420);
        var rows = new InspectorRowLayout(card, StudioTimelineBarHeightDip, 14, 12, 14);
        // Stored early because the 3D-look grid's SizeChanged handler reads _zoomRowLayout, and
        // the null-conditional there covers any call made before it is set.
        _zoomRowLayout = rows;
        _zoomCard = card;
        // Must run before _zoomSelection or any other ModernTextLabel is added, since the header
        // takes the card's first ModernTextLabel as its heading.
        BuildStudioZoomHeader(card);

        _zoomSelection = new ModernTextLabel
        {
            Height = 24,
            Text = "Select a zoom in the timeline.",
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AutoEllipsis = true
        };
        _zoomSelection.SetThemeRole(RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(_zoomSelection);

        var styleCaption = AddInspectorCaption(card, "Type");
        // Chip index 0 is the camera zoom and index 1 is the Aero Bubble.
        _zoomStyle = CreateZoomChips("Play the selected zoom as a camera zoom or as an Aero Bubble", "Zoom", "Aero Bubble");
        _zoomStyle.SelectedIndexChanged += (_, _) => UpdateSelectedStudioZoomStyle();
        card.Controls.Add(_zoomStyle);

        var bubbleFollowCaption = AddInspectorCaption(card, "Bubble follows");
        _zoomBubbleFollow = CreateZoomChips("What the Aero Bubble follows", "Cursor", "Fixed spot");
        // Only index 0 ("Cursor") sets FollowCursor to true; the with expression leaves every
        // other bubble setting as it was.
        _zoomBubbleFollow.SelectedIndexChanged +=
            (_, _) => UpdateSelectedStudioAeroBubble(bubble => bubble with { FollowCursor = _zoomBubbleFollow.SelectedIndex == 0 });
        card.Controls.Add(_zoomBubbleFollow);

        var bubbleSizeCaption = AddInspectorCaption(card, "Bubble size");
        // Whole-number values from 12 to 150, shown as a percentage in _zoomBubbleSizeValue; the
        // starting 30 matches that label's "30%".
        _zoomBubbleSize = new ModernSlider
        {
            Height = 28,
            Minimum = 12,
            Maximum = 150,
            Value = 30,
            BackColor = _theme.Card,
            TrackColor = _theme.BorderControl,
            FillColor = _theme.AccentIndicator,
            ThumbColor = _theme.Text,
            FocusRingColor = _theme.FocusRing,
            AccessibleName = "Aero Bubble size, as a share of the video's height"
        };
        // The flag is false while the thumb is being dragged and true for any other change;
        // DragCompleted then sends one more call with true when the drag ends.
        _zoomBubbleSize.ValueChanged += (_, _) => OnStudioAeroBubbleSizeChanged(!_zoomBubbleSize.IsDragging);
        _zoomBubbleSize.DragCompleted += (_, _) => OnStudioAeroBubbleSizeChanged(true);
        card.Controls.Add(_zoomBubbleSize);
        _zoomBubbleSizeValue = new ModernTextLabel
        {
            Height = 28,
            Text = "30%",
            ForeColor = _theme.Text,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            TextAlign = System.Drawing.ContentAlignment.MiddleRight,
            AutoEllipsis = false
        };
        _zoomBubbleSizeValue.SetThemeRole(RecordingThemeRole.Card, RecordingThemeRole.Text);
        card.Controls.Add(_zoomBubbleSizeValue);

        _zoomBubbleSizeReset = new ModernActionButton(_theme, false)
        {
            Height = 28,
            Text = "Reset",
            Quiet = true,
            AccessibleName = "Reset the Aero Bubble to its usual size"
        };
        // Resets only Diameter to the default settings' value; follow mode and the other bubble
        // fields are kept.
        _zoomBubbleSizeReset.Click +=
            (_, _) => UpdateSelectedStudioAeroBubble(
                bubble => bubble with { Diameter = RecordingAeroBubbleSettings.Default.Diameter });
        card.Controls.Add(_zoomBubbleSizeReset);

        // Converts the source length from 100-nanosecond units to seconds, rounded to 3 places,
        // and never below 0.001 so the boxes' Maximum is never zero. Example: 12,345,678,900 units
        // gives 1234.56789 s, stored as 1234.568; a zero-length source gives 0.001.
        var duration = Math.Max(0.001M, decimal.Round(_source.Duration100Nanoseconds / 10000000M, 3, MidpointRounding.AwayFromZero));
        var startCaption = AddInspectorCaption(card, "Start");
        var endCaption = AddInspectorCaption(card, "End");
        _zoomStart = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(_zoomStart, 0, 0, 124);
        _zoomStart.Minimum = 0;
        _zoomStart.Maximum = duration;
        _zoomStart.DecimalPlaces = 3;
        // The step is held in milliseconds, so dividing by 1000 turns it into seconds, the unit of
        // these boxes.
        _zoomStart.Increment = IntroLengthStepMilliseconds / 1000M;
        // The value stays in seconds with 3 decimals; only its display and typed input go through
        // the timecode formatter and parser.
        _zoomStart.TextFormatter = FormatStudioTimecode;
        _zoomStart.TextParser = ParseStudioTimecode;
        _zoomStart.AccessibleName = "Selected zoom start timecode";
        card.Controls.Add(_zoomStart);

        _zoomEnd = CreateNumberBox(_theme, 0, 0, 128);
        ConfigureInspectorNumberBox(_zoomEnd, 0, 0, 128);
        _zoomEnd.Minimum = 0;
        _zoomEnd.Maximum = duration;
        _zoomEnd.DecimalPlaces = 3;
        _zoomEnd.Increment = IntroLengthStepMilliseconds / 1000M;
        _zoomEnd.TextFormatter = FormatStudioTimecode;
        _zoomEnd.TextParser = ParseStudioTimecode;
        _zoomEnd.AccessibleName = "Selected zoom end timecode";
        card.Controls.Add(_zoomEnd);

        var detailsCaption = AddInspectorCaption(card, "Zoom amount");
        var modeCaption = AddInspectorCaption(card, "Mode");
        _zoomAmount = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(_zoomAmount, 0, 0, 124);
        // Same 1.05x to 4.00x range as the main-page slider, but in 0.05 steps here rather than
        // the slider's 0.01.
        _zoomAmount.Minimum = 1.05M;
        _zoomAmount.Maximum = 4M;
        _zoomAmount.DecimalPlaces = 2;
        _zoomAmount.Increment = 0.05M;
        _zoomAmount.AccessibleName = "Selected zoom amount";
        card.Controls.Add(_zoomAmount);

        _zoomMode = CreateChoice(_theme, 0, 0, 128, "Selected zoom mode");
        _zoomMode.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
        _zoomMode.Items.AddRange(["Automatic", "Manual"]);
        // Set before the handler is attached further down, so this default does not update the
        // selected zoom.
        _zoomMode.SelectedIndex = 0;
        card.Controls.Add(_zoomMode);

        var easingCaption = AddInspectorCaption(card, "Easing");
        _zoomEasing = CreateChoice(_theme, 0, 0, 124, "Selected zoom easing");
        _zoomEasing.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
        _zoomEasing.Items.AddRange(["Linear", "Ease out", "Ease in/out"]);
        _zoomEasing.SelectedIndex = 2;
        card.Controls.Add(_zoomEasing);

        var speedCaption = AddInspectorCaption(card, "Zoom speed");
        // Speed, transition and device-target choices start with no selection; they are filled
        // only when a zoom is shown.
        _zoomSpeed = CreateChoice(_theme, 0, 0, StudioExportCardMinWidthDip, "Selected zoom in and out speed");
        _zoomSpeed.Items.AddRange(["Slow · cinematic", "Medium · balanced", "Fast · energetic"]);
        card.Controls.Add(_zoomSpeed);

        var cutTransitionCaption = AddInspectorCaption(card, "From previous zoom");
        _zoomCutTransition = CreateChoice(_theme, 0, 0, StudioExportCardMinWidthDip, "Transition into the selected zoom from the zoom before it");
        _zoomCutTransition.Items.AddRange(["Smooth", "Instant"]);
        card.Controls.Add(_zoomCutTransition);

        var deviceTargetCaption = AddInspectorCaption(card, "Zoom on");
        _zoomDeviceTarget = CreateChoice(_theme, 0, 0, StudioExportCardMinWidthDip, "What the selected zoom frames when the video is on a device");
        _zoomDeviceTarget.Items.AddRange(["The device", "The screen"]);
        card.Controls.Add(_zoomDeviceTarget);

        var inCaption = AddInspectorCaption(card, "In (s)");
        var holdCaption = AddInspectorCaption(card, "Hold (s)");
        var outCaption = AddInspectorCaption(card, "Out (s)");
        _zoomInDuration = CreateNumberBox(_theme, 0, 0, 78);
        ConfigureInspectorNumberBox(_zoomInDuration, 0, 0, 78);
        // In must last at least 0.001 s and at most 2 s, while Hold (0 to 60 s) and Out (0 to 2 s)
        // may be zero.
        _zoomInDuration.Minimum = 0.001M;
        _zoomInDuration.Maximum = 2M;
        _zoomInDuration.DecimalPlaces = 3;
        _zoomInDuration.Increment = IntroLengthStepMilliseconds / 1000M;
        _zoomInDuration.AccessibleName = "Selected zoom in duration seconds";
        card.Controls.Add(_zoomInDuration);
        _zoomHoldDuration = CreateNumberBox(_theme, 0, 0, 78);
        ConfigureInspectorNumberBox(_zoomHoldDuration, 0, 0, 78);
        _zoomHoldDuration.Minimum = 0M;
        _zoomHoldDuration.Maximum = 60M;
        _zoomHoldDuration.DecimalPlaces = 3;
        _zoomHoldDuration.Increment = IntroLengthStepMilliseconds / 1000M;
        _zoomHoldDuration.AccessibleName = "Selected zoom hold duration seconds";
        card.Controls.Add(_zoomHoldDuration);
        _zoomOutDuration = CreateNumberBox(_theme, 0, 0, 84);
        ConfigureInspectorNumberBox(_zoomOutDuration, 0, 0, 84);
        _zoomOutDuration.Minimum = 0M;
        _zoomOutDuration.Maximum = 2M;
        _zoomOutDuration.DecimalPlaces = 3;
        _zoomOutDuration.Increment = IntroLengthStepMilliseconds / 1000M;
        _zoomOutDuration.AccessibleName = "Selected zoom out duration seconds";
        card.Controls.Add(_zoomOutDuration);
        _zoomPhaseReadout = new ModernTextLabel
        {
            Height = 24,
            Text = "In → Hold → Out",
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AutoEllipsis = true
        };
        _zoomPhaseReadout.SetThemeRole(RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(_zoomPhaseReadout);

        _replayZoom = new ModernActionButton(_theme, false)
        {
            Height = 34,
            Text = "Replay zoom",
            AccessibleName = "Replay the complete selected zoom"
        };
        _replayZoom.Click += (_, _) => ReplaySelectedStudioZoom();
        card.Controls.Add(_replayZoom);

        _editZoomFocus = new ModernActionButton(_theme, false)
        {
            Height = 30,
            Text = "Edit area",
            AccessibleName = "Edit the zoom's area on the video"
        };
        _editZoomFocus.Click += (_, _) => EditSelectedStudioZoomFocus(true);
        card.Controls.Add(_editZoomFocus);

        // Starts hidden and is also marked hidden in the row layout below, so both the control and
        // its row begin out of view.
        _previewZoomFocus = new ModernActionButton(_theme, false)
        {
            Height = 34,
            Text = "Preview zoom",
            AccessibleName = "Preview selected zoom while editing its focus",
            Visible = false
        };
        _previewZoomFocus.Click += (_, _) => ToggleSelectedStudioZoomPreview();
        card.Controls.Add(_previewZoomFocus);

        _deleteZoom = new ModernActionButton(_theme, false)
        {
            Height = 34,
            Text = "Delete zoom",
            AccessibleName = "Delete the selected zoom"
        };
        _deleteZoom.Click += (_, _) => DeleteSelectedStudioZoom();
        card.Controls.Add(_deleteZoom);

        var tilt3DLookCaption = AddInspectorCaption(card, "3D look · this zoom");
        _zoomTilt3DLook = Tilt3DPresetSwatchGrid.Create(ZoomTilt3DLooks, "3D look of the selected zoom");
        _zoomTilt3DLook.Width = StudioExportCardMinWidthDip;
        _zoomTilt3DLook.SetThemeRole(RecordingThemeRole.Card);
        _zoomTilt3DLook.ApplyTheme(_theme, _theme.Card);
        _zoomTilt3DLook.SelectedIndexChanged += (_, _) => UpdateSelectedStudioZoomTilt3DLook();
        // The grid's height can change with its contents, so the whole layout is re-applied to
        // move the rows below it.
        _zoomTilt3DLook.SizeChanged += (_, _) => _zoomRowLayout?.Apply(card.Width);
        card.Controls.Add(_zoomTilt3DLook);

        _zoomHelp = new ModernTextLabel
        {
            Height = 50,
            Text = ZoomHelpText,
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AutoEllipsis = true
        };
        _zoomHelp.SetThemeRole(RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(_zoomHelp);

        // Returns the amount slider with its value label, the mode and speed chips, their
        // captions, and the footer holding the More button.
        var main = BuildStudioZoomMainPage(card);
        var back = new ModernActionButton(_theme, false)
        {
            Height = 28,
            Text = "Back",
            Icon = GaldaVioIcon.ChevronLeft,
            Quiet = true,
            AccessibleName = "Back to the zoom's main settings"
        };
        // Passes main.More as the control to focus, so leaving the More section lands on the
        // button that opened it.
        back.Click += (_, _) => ShowStudioZoomSection(StudioZoomSectionMain, main.More);
        card.Controls.Add(back);

        // "More ›" on the main page answers back; both flow through ShowStudioZoomSection,
        // which is what makes each hand its focus to where the user just came from.
        main.More.Click += (_, _) => ShowStudioZoomSection(StudioZoomSectionMore, back);

        // Rows are added in reading order and the layout derives every position from the
        // card's real width, so no control position is hard-coded here.
        rows.BeginSection(StudioZoomSectionMain);
        // Main section rows: zoom type, the three Aero Bubble rows, amount, mode, speed, the
        // preview button and the footer.
        rows.AddRow(styleCaption, _zoomStyle, 0, null, 2);
        rows.AddRow(bubbleFollowCaption, _zoomBubbleFollow);
        // The bubble size and amount rows are given the same arguments, so their sliders and
        // trailing value labels line up.
        rows.AddRow(bubbleSizeCaption, _zoomBubbleSize, 0, _zoomBubbleSizeValue, StudioCaptionResizeHandleSize, StudioPopoverBeakWidthDip, StudioLookBarHeight);
        rows.AddRow(null, _zoomBubbleSizeReset, 88, null, 6, StudioPopoverBeakWidthDip, 28);
        rows.AddRow(main.AmountCaption, main.Amount, 0, main.AmountValue, StudioCaptionResizeHandleSize, StudioPopoverBeakWidthDip, StudioLookBarHeight);
        rows.AddRow(main.ModeCaption, main.Mode);
        rows.AddRow(main.SpeedCaption, main.Speed);
        rows.AddRow(null, _previewZoomFocus, 124);
        rows.AddRow(null, main.Footer);

        rows.BeginSection(StudioZoomSectionMore);
        // The More section opens with its Back button, followed by the start/end timecodes and the
        // easing and transition choices.
        rows.AddRow(null, back, 88, null, 0);
        rows.AddPairRow(
            startCaption, _zoomStart,
            endCaption, _zoomEnd,
            gapBeforeDip: 6,
            columnGapDip: 8);
        rows.AddPairRow(
            easingCaption, _zoomEasing,
            cutTransitionCaption, _zoomCutTransition,
            columnGapDip: 8);
        rows.AddRow(deviceTargetCaption, _zoomDeviceTarget);
        // In, Hold and Out share one row in equal columns, each above its caption in the same
        // order.
        rows.AddEvenRow(
            [_zoomInDuration, _zoomHoldDuration, _zoomOutDuration],
            12,
            8,
            [inCaption, holdCaption, outCaption]);
        rows.AddNote(_zoomPhaseReadout, 6, 24);
        rows.AddRow(tilt3DLookCaption, _zoomTilt3DLook, 0, null, 12, FilterCaptionHeightDip);
        rows.AddRow(null, _replayZoom, 0, null, 12);
        rows.AddNote(_zoomHelp, 6, 50);

        // Rows registered with no section name: the selection text, the numeric amount with the
        // mode dropdown, the speed dropdown and the delete button.
        rows.BeginSection(null);
        rows.AddNote(_zoomSelection, 0, 24);
        rows.AddPairRow(
            detailsCaption, _zoomAmount,
            modeCaption, _zoomMode,
            gapBeforeDip: -1,
            columnGapDip: 8);
        rows.AddRow(speedCaption, _zoomSpeed, 0, null, -1);
        rows.AddRow(null, _deleteZoom, 0, null, -1);

        // The rows returned by AeroBubbleRows and the preview row start hidden; ShowOnlySection
        // then picks the main section.
        foreach (var bubble in AeroBubbleRows()) rows.SetHidden(bubble, true);
        rows.SetHidden(_previewZoomFocus, true);

        rows.ShowOnlySection(StudioZoomSectionMain);
        // First layout at the card's current width; later calls come from the grid resize and
        // readout text handlers.
        rows.Apply(card.Width);
        // A new phase readout text re-runs the layout at the card's current width.
        _zoomPhaseReadout.TextChanged += (_, _) => rows.Apply(card.Width);

        // Start and End share one update method and pass which edge of the range was edited.
        _zoomStart.ValueChanged += (_, _) => UpdateSelectedStudioZoomTimingFromEditors(RecordingTimelineRangeEdge.Start);
        _zoomEnd.ValueChanged += (_, _) => UpdateSelectedStudioZoomTimingFromEditors(RecordingTimelineRangeEdge.End);
        _zoomAmount.ValueChanged += (_, _) => UpdateSelectedStudioZoomAmountFromEditor();
        _zoomMode.SelectedIndexChanged += (_, _) => UpdateSelectedStudioZoomFromEditors();
        _zoomEasing.SelectedIndexChanged += (_, _) => UpdateSelectedStudioZoomFromEditors();
        _zoomSpeed.SelectedIndexChanged += (_, _) => UpdateSelectedStudioZoomSpeedFromEditor();
        _zoomCutTransition.SelectedIndexChanged += (_, _) => UpdateSelectedStudioZoomCutTransition();
        _zoomDeviceTarget.SelectedIndexChanged += (_, _) => UpdateSelectedStudioZoomDeviceTarget();
        // The three phase boxes share one update method and pass which phase changed.
        _zoomInDuration.ValueChanged += (_, _) => UpdateSelectedStudioZoomPhaseFromEditor(StudioZoomPhase.In);
        _zoomHoldDuration.ValueChanged += (_, _) => UpdateSelectedStudioZoomPhaseFromEditor(StudioZoomPhase.Hold);
        _zoomOutDuration.ValueChanged += (_, _) => UpdateSelectedStudioZoomPhaseFromEditor(StudioZoomPhase.Out);
        // Called last, once every control, the main page and the layout exist.
        WireStudioZoomMainPage();
        return card;
    }

    // ----- Small helpers -------------------------------------------------------------

    private void BuildStudioZoomHeader(System.Windows.Forms.Panel card)
    {
        // The null-forgiving operator means no check is made; the heading is whatever
        // ModernTextLabel the card held first.
        _zoomHeading = card.Controls.OfType<ModernTextLabel>().FirstOrDefault()!;
        var range = new ModernTextLabel
        {
            Height = 24,
            Text = string.Empty,
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            TextAlign = System.Drawing.ContentAlignment.MiddleRight,
            AutoEllipsis = false,
            AccessibleName = "Zoom time range"
        };
        _zoomRange = range;
        range.SetThemeRole(RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(range);
        // Raised to the top of the card's z-order so the range label draws above any control it
        // overlaps.
        range.BringToFront();

        void PlaceHeader()
        {
            // Skips placement while the card is 24 units wide or narrower, e.g. before it has been
            // given a real size.
            if (card.Width <= 24)
            {
                return;
            }
            // Lays the heading and the range label on one line, the range right-aligned 12 units
            // from the edge and the heading keeping at least StudioZoomRangeHeaderLeadingMinimum
            // of width.
            RecordingTypography.PlaceHeaderTrailing(
                _zoomHeading,
                range,
                card.Width,
                padding: CardPadding,
                rightInset: 12,
                minimumLeadingWidth: StudioZoomRangeHeaderLeadingMinimum);
        }

        // Placement is re-run through StudioMetrics on every resize and once now, so the header
        // also fits the starting width.
        card.Resize += (_, _) => StudioMetrics(PlaceHeader);
        StudioMetrics(PlaceHeader);
    }

    /// <summary>
    /// Builds the controls of the card's main page and returns them together; the caller adds them
    /// as rows to the main section.
    /// </summary>
    private StudioZoomMainPage BuildStudioZoomMainPage(System.Windows.Forms.Panel card)
    {
        var amountCaption = AddInspectorCaption(card, "Amount");
        // Integer slider values are hundredths of the zoom factor: 105 is 1.05x, 400 is 4.00x, and
        // the default 165 is the 1.65x shown in amountValue.
        var amount = _zoomAmountSlider = new ModernSlider
        {
            Height = 28,
            // 1.05x-4.00x, 0.01x steps.
            Minimum = 105,
            Maximum = 400,
            Value = 165,
            BackColor = _theme.Card,
            TrackColor = _theme.BorderControl,
            FillColor = _theme.AccentIndicator,
            ThumbColor = _theme.Text,
            FocusRingColor = _theme.FocusRing,
            AccessibleName = "Zoom amount"
        };
        // Same drag pattern as the bubble size slider: false mid-drag, then true once
        // DragCompleted fires.
        amount.ValueChanged += (_, _) => OnStudioZoomAmountSliderChanged(!amount.IsDragging);
        amount.DragCompleted += (_, _) => OnStudioZoomAmountSliderChanged(true);
        card.Controls.Add(amount);
        var amountValue = _zoomAmountValue = new ModernTextLabel
        {
            Height = 28,
            Text = FormatStudioZoomAmount(1.65M),
            ForeColor = _theme.Text,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            TextAlign = System.Drawing.ContentAlignment.MiddleRight,
            AutoEllipsis = false
        };
        amountValue.SetThemeRole(RecordingThemeRole.Card, RecordingThemeRole.Text);
        card.Controls.Add(amountValue);

        var modeCaption = AddInspectorCaption(card, "Mode");
        var mode = _zoomModeChips = CreateZoomChips("Zoom mode", "Automatic", "Manual");
        card.Controls.Add(mode);
        var speedCaption = AddInspectorCaption(card, "Speed");
        var speed = _zoomSpeedChips = CreateZoomChips("How fast the camera zooms in and out", "Slow", "Medium", "Fast");
        // Starts on Medium, the second of the three speed chips.
        speed.SelectedIndex = 1;
        card.Controls.Add(speed);

        // The footer and its More button come back as a pair; More is kept in the returned page so
        // the Back button can focus it.
        var (footer, more) = BuildStudioZoomFooter(card);
        return new StudioZoomMainPage(
            amountCaption, amount, amountValue, modeCaption, mode, speedCaption, speed,
            footer, more);
    }
}
