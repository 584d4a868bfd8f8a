/*
 * Builds the Intro inspector card: it creates every editor control, registers a declarative table
 * of layout rows, and then connects the editors to the intro model. Each row pairs the controls it
 * owns with a predicate over the current intro and with a layout action. The intro is null when
 * the project has none. Some predicates also read form state: the more-styles state,
 * `_introGalleryIds` and `_introTimingDetailsOpen`. The two toggle buttons change that state and
 * then call `RefreshStudioIntroInspectorExtras`, so rows appear or disappear without rebuilding
 * anything. The order of steps matters: controls first, then rows, then change handlers, and
 * `RefreshStudioIntroInspector` runs last.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Returns the finished card and also stores it in `_introCard`. Every child is created at
    /// position 0,0 or with only a width or height, because placement comes from the row table
    /// registered near the end and not from the constructors.
    /// </summary>
    private Panel BuildIntroInspectorCard()
    {
        Panel card = CreateInspectorCard("Intro", 934);
        _introCard = card;

        // One button serves both add and remove through `ToggleStudioIntro`. The row table shows
        // it alone when there is no intro, and next to the enabled toggle once an intro exists.
        _introAddRemove = new ModernActionButton(_theme, accent: false) { Height = 32, Text = "Add intro", AccessibleName = "Add or remove the project-start intro" };
        _introAddRemove.Click += (_, _) => ToggleStudioIntro();
        card.Controls.Add(_introAddRemove);

        // Starts checked. Its accessible text describes "off" as keeping the intro settings while
        // skipping the intro in preview and export, which is separate from removing it with the
        // button above.
        _introEnabledToggle = new ModernToggle
        {
            Height = 32,
            Text = "Intro on",
            Checked = true,
            BackColor = _theme.Card,
            ForeColor = _theme.Text,
            Font = AppTypography.CreateCommand(9f, GraphicsUnit.Point),
            TrackOffColor = _theme.Button,
            TrackOnColor = _theme.AccentFill,
            FocusBorderColor = _theme.FocusRing,
            ThumbColor = _theme.AccentText,
            AccessibleName = "Intro on. Off keeps the intro settings but skips it in preview and export"
        };
        // Passes the new checked state straight through on every change. This handler does not
        // check `_updatingStudioEditors`, unlike the placement chips below.
        _introEnabledToggle.CheckedChanged += (_, _) => SetStudioIntroEnabled(_introEnabledToggle.Checked);
        card.Controls.Add(_introEnabledToggle);

        // The caption and gallery arrays are parallel and indexed by group, one slot per entry in
        // `IntroGalleryGroupNames`. The row table later makes one row per index from
        // `galleryCaptions.Length`.
        var galleryCaptions = new ModernTextLabel[IntroGalleryGroupNames.Length];
        _introGalleries = new ModernSwatchGrid[IntroGalleryGroupNames.Length];
        for (int group = 0; group < IntroGalleryGroupNames.Length; group++)
        {
            galleryCaptions[group] = AddInspectorCaption(card, IntroGalleryGroupNames[group]);
            _introGalleries[group] = CreateIntroGallery(card, group);
        }
        // Records the style library version as the galleries are built, before
        // `WatchIntroStyleLibrary` starts watching.
        _introStyleLibraryVersion = IntroStyleLibrary.Version;
        WatchIntroStyleLibrary();

        _introScreensButton = new ModernActionButton(_theme, accent: false)
        {
            Height = 30,
            Text = "Retake recording frames",
            AccessibleName = "Take the intro screens again from the current recording and trim"
        };
        _introScreensButton.Click += (_, _) => RetakeStudioIntroScreens();
        card.Controls.Add(_introScreensButton);

        _introMoreStylesButton = new ModernActionButton(_theme, accent: false)
        {
            Height = 30,
            Text = "More styles ▸",
            AccessibleName = "Show or hide more intro styles"
        };
        // Unlike the timing-details toggle, this handler does not negate `_introMoreStylesOpen`
        // itself. It stores the opposite of what `IntroMoreStylesVisible` currently reports, so
        // one click always flips what is shown. It then re-evaluates the extra rows.
        _introMoreStylesButton.Click += (_, _) =>
        {
            _introMoreStylesOpen = !IntroMoreStylesVisible(_state.Intro);
            RefreshStudioIntroInspectorExtras();
        };
        card.Controls.Add(_introMoreStylesButton);

        ModernTextLabel placementCaption = AddInspectorCaption(card, "Plays");
        // Index 0 means before the video and index 1 means after it. The handler passes
        // `SelectedIndex == 1` to `PlaceStudioTitleCard`, so choosing "After video" sends true.
        _introPlacementChips = new ModernChipRow
        {
            Width = StudioExportCardMinWidthDip,
            AccessibleName = "Play the title card before the video (intro) or after it (outro)"
        };
        _introPlacementChips.SetItems(["Before video", "After video"]);
        RecordingThemeRoles.SetThemeRole(_introPlacementChips, RecordingThemeRole.Card);
        _introPlacementChips.ApplyTheme(_theme, _theme.Card);
        _introPlacementChips.SelectedIndexChanged += (_, _) =>
        {
            // Selection changes that happen while `_updatingStudioEditors` is set are ignored, so
            // only changes made with that flag clear move the title card.
            if (!_updatingStudioEditors)
            {
                PlaceStudioTitleCard(_introPlacementChips.SelectedIndex == 1);
            }
        };
        card.Controls.Add(_introPlacementChips);

        _introLogoImport = new ModernActionButton(_theme, accent: false)
        {
            Height = 32,
            Text = "Choose logo…",
            AccessibleName = "Choose PNG logo for the intro"
        };
        _introLogoImport.Click += (_, _) => ImportStudioIntroLogo();
        card.Controls.Add(_introLogoImport);
        // A badge next to the logo button. Both share one pair row that appears only when the
        // resolved style reports `UsesLogo`.
        _introLogoRequirement = new ModernTextLabel
        {
            Height = 32,
            Text = "Requires logo",
            ForeColor = _theme.Text,
            BackColor = _theme.Badge,
            Font = CreateRecordingSecondaryFont(),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true,
            AccessibleName = "Intro preset requires a logo"
        };
        RecordingThemeRoles.SetThemeRole(_introLogoRequirement, RecordingThemeRole.Badge, RecordingThemeRole.Text);
        card.Controls.Add(_introLogoRequirement);

        ModernTextLabel headlineCaption = AddInspectorCaption(card, "Headline");
        // Headline and subtitle rows show for any intro. The kicker field shows only when the
        // resolved style uses the "kicker" slot.
        _introHeadline = CreateStudioTextField(0, 0, StudioExportCardMinWidthDip, "Intro headline", "Headline");
        card.Controls.Add(_introHeadline);

        ModernTextLabel subtitleCaption = AddInspectorCaption(card, "Subtitle");
        _introSubtitle = CreateStudioTextField(0, 0, StudioExportCardMinWidthDip, "Intro subtitle", "Optional subtitle");
        card.Controls.Add(_introSubtitle);

        ModernTextLabel kickerCaption = AddInspectorCaption(card, "Kicker");
        _introKicker = CreateStudioTextField(0, 0, StudioExportCardMinWidthDip, "Intro editorial kicker", "Optional section kicker");
        card.Controls.Add(_introKicker);

        ModernTextLabel keywordCaption = AddInspectorCaption(card, "Keyword");
        ModernTextLabel occurrenceCaption = AddInspectorCaption(card, "Occurrence");
        // Narrower than the other text fields (180) because it shares a pair row with the
        // occurrence box. That row shows only when the style uses the "keyword" slot.
        _introKeywordSelection = CreateStudioTextField(0, 0, 180, "Intro spotlight keyword", "Keyword");
        card.Controls.Add(_introKeywordSelection);
        _introKeywordOccurrence = CreateNumberBox(_theme, 0, 0, 70);
        ConfigureInspectorNumberBox(_introKeywordOccurrence, 0, 0, 70);
        // The limits are assigned after `ConfigureInspectorNumberBox`, so they override any limits
        // that call sets. The box accepts whole numbers from 1 up to `RecordingHistoryLimit`, one
        // step at a time.
        _introKeywordOccurrence.Minimum = 1;
        _introKeywordOccurrence.Maximum = RecordingHistoryLimit;
        _introKeywordOccurrence.DecimalPlaces = 0;
        _introKeywordOccurrence.Increment = 1;
        _introKeywordOccurrence.AccessibleName = "Intro spotlight keyword occurrence";
        card.Controls.Add(_introKeywordOccurrence);
        // Note that shares the keyword row's visibility rule and sits under the keyword row.
        _introKeywordStatus = CreateIntroNote(card, 36, "Keyword Spotlight selection");

        ModernTextLabel fontCaption = AddInspectorCaption(card, "Font");
        _introFontFamily = CreateChoice(_theme, 0, 0, StudioExportCardMinWidthDip, "Intro font family");
        _introFontFamily.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        // Font names come from `BuildStudioIntroFontFamilies`. Changing the selection is reported
        // as a Content change.
        _introFontFamily.Items.AddRange(BuildStudioIntroFontFamilies());
        card.Controls.Add(_introFontFamily);

        ModernTextLabel sizeCaption = AddInspectorCaption(card, "Text size %");
        _introTextSize = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(_introTextSize, 0, 0, 124);
        // Text size is limited to 25–400 percent in steps of 5. For example, stepping up from 100
        // gives 105.
        _introTextSize.Minimum = 25;
        _introTextSize.Maximum = 400;
        _introTextSize.Increment = 5;
        _introTextSize.AccessibleName = "Intro text size percent";
        card.Controls.Add(_introTextSize);

        // A second "Text size %" caption exists because `_introTextSize` appears in two rows. The
        // pair row with text motion has a predicate that always returns false. The size box is
        // therefore laid out by the single row, with this caption, whenever an intro exists.
        ModernTextLabel sizeOnlyCaption = AddInspectorCaption(card, "Text size %");

        ModernTextLabel motionCaption = AddInspectorCaption(card, "Text motion");
        // Six motion choices. No row with a true predicate places this box, but its selection
        // changes are still reported as Content changes.
        _introAnimation = CreateChoice(_theme, 0, 0, 128, "Intro text motion");
        _introAnimation.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _introAnimation.Items.AddRange([
            "Kinetic words",
            "Fade rise",
            "Fade",
            "Scale fade",
            "Slide left",
            "None"]);
        card.Controls.Add(_introAnimation);
        _introDuration = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(_introDuration, 0, 0, 124);
        // A seconds value from 0.25 to 15 with two decimals and steps of 0.05. The box is hidden
        // and belongs to no row, yet its `ValueChanged` still reports a Duration change.
        _introDuration.Minimum = 0.25M;
        _introDuration.Maximum = 15;
        _introDuration.DecimalPlaces = 2;
        _introDuration.Increment = 0.05M;
        _introDuration.AccessibleName = "Intro duration seconds";
        _introDuration.Visible = false;
        card.Controls.Add(_introDuration);

        ModernTextLabel lengthCaption = AddInspectorCaption(card, "Length");
        // The slider's range starts at 20 and ends at `IntroLengthSliderMaximum`. The readout
        // label to its right shows the length in seconds.
        _introLengthSlider = new ModernSlider
        {
            Height = 28,
            Minimum = 20,
            Maximum = IntroLengthSliderMaximum,
            BackColor = _theme.Card,
            TrackColor = _theme.BorderControl,
            FillColor = _theme.AccentIndicator,
            ThumbColor = _theme.Text,
            FocusRingColor = _theme.FocusRing,
            AccessibleName = "Intro length"
        };
        // `ValueChanged` passes `!IsDragging`. While the thumb is being dragged, each step reports
        // false; a change made without dragging reports true. When a drag ends, `DragCompleted`
        // reports true once more, so the final value of a drag is always reported with true.
        _introLengthSlider.ValueChanged += (_, _) => OnStudioIntroLengthSliderChanged(!_introLengthSlider.IsDragging);
        _introLengthSlider.DragCompleted += (_, _) => OnStudioIntroLengthSliderChanged(true);
        card.Controls.Add(_introLengthSlider);
        // "2.50 s" is only the initial text. The label fills the trailing slot of the length row,
        // which is why that row is given a larger height argument (52) than the standard rows
        // (28).
        _introLengthValue = new ModernTextLabel
        {
            Height = 28,
            Text = "2.50 s",
            ForeColor = _theme.Text,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            TextAlign = ContentAlignment.MiddleRight,
            AutoEllipsis = false
        };
        RecordingThemeRoles.SetThemeRole(_introLengthValue, RecordingThemeRole.Card, RecordingThemeRole.Text);
        card.Controls.Add(_introLengthValue);

        ModernTextLabel paceCaption = AddInspectorCaption(card, "Pace");
        _introPaceChips = new ModernChipRow
        {
            Width = StudioExportCardMinWidthDip,
            AccessibleName = "Intro pace: how quickly the text enters and leaves"
        };
        // Three pace choices. Every selection change calls `OnStudioIntroPaceChanged`, with no
        // `_updatingStudioEditors` check here.
        _introPaceChips.SetItems(["Snappy", "Normal", "Relaxed"]);
        RecordingThemeRoles.SetThemeRole(_introPaceChips, RecordingThemeRole.Card);
        _introPaceChips.ApplyTheme(_theme, _theme.Card);
        _introPaceChips.SelectedIndexChanged += (_, _) => OnStudioIntroPaceChanged();
        card.Controls.Add(_introPaceChips);

        _introTimingDetailsButton = new ModernActionButton(_theme, accent: false)
        {
            Height = 30,
            Text = "Timing details ▸",
            AccessibleName = "Show or hide the precise In, Hold and Out timing"
        };
        _introTimingDetailsButton.Click += (_, _) =>
        {
            // Negates its own flag. The In/Hold/Out row and the timing note read this flag
            // directly in their predicates, so they appear only while it is set and an intro
            // exists.
            _introTimingDetailsOpen = !_introTimingDetailsOpen;
            RefreshStudioIntroInspectorExtras();
        };
        card.Controls.Add(_introTimingDetailsButton);

        ModernTextLabel introInCaption = AddInspectorCaption(card, "In (s)");
        ModernTextLabel introHoldCaption = AddInspectorCaption(card, "Hold (s)");
        ModernTextLabel introOutCaption = AddInspectorCaption(card, "Out (s)");
        // Each timing box reports its own change kind (Entrance, Hold or Exit) rather than
        // Content, so `UpdateStudioIntroFromEditors` can tell which phase was edited.
        _introEntranceDuration = CreateIntroTimingBox(78, MinimumCinematicZoomHold100Nanoseconds, 70000000L, "Intro entrance duration seconds");
        _introHoldDuration = CreateIntroTimingBox(78, MediaPlaybackClockMaximumDrift100Nanoseconds, 100000000L, "Intro readable hold duration seconds");
        _introExitDuration = CreateIntroTimingBox(84, TranscriptPauseKeep100Nanoseconds, DefaultRegionDuration100Nanoseconds, "Intro exit duration seconds");
        card.Controls.Add(_introEntranceDuration);
        card.Controls.Add(_introHoldDuration);
        card.Controls.Add(_introExitDuration);
        // Taller note (52) under the timing boxes. It shares their visibility rule.
        _introTimingStatus = CreateIntroNote(card, 52, "Timing and safe-area fit");

        ModernTextLabel backgroundCaption = AddInspectorCaption(card, "Background");
        _introBackgroundSource = CreateChoice(_theme, 0, 0, StudioExportCardMinWidthDip, "Intro background");
        _introBackgroundSource.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        // Choices come from `IntroBackgroundSourceItems`. Changing the choice calls
        // `OnStudioIntroBackgroundSourceChanged`.
        _introBackgroundSource.Items.AddRange(IntroBackgroundSourceItems);
        _introBackgroundSource.SelectedIndexChanged += (_, _) => OnStudioIntroBackgroundSourceChanged();
        card.Controls.Add(_introBackgroundSource);
        // A swatch grid that includes gradients. Its row shows only when the intro's resolved
        // render background is a gradient or an image.
        _introBackgroundSwatches = BackgroundSwatchGrid.Create(includeGradients: true, accessibleName: "Intro background gradients and built-in pictures");
        _introBackgroundSwatches.Width = StudioExportCardMinWidthDip;
        RecordingThemeRoles.SetThemeRole(_introBackgroundSwatches, RecordingThemeRole.Card);
        _introBackgroundSwatches.ApplyTheme(_theme, _theme.Card);
        _introBackgroundSwatches.SelectedIndexChanged += (_, _) => OnStudioIntroBackgroundSwatchChosen();
        // When the grid's size changes, the row layout is applied again at the card's current
        // width so the rows below it move. While `_introRowLayout` is still null, the call is
        // skipped.
        _introBackgroundSwatches.SizeChanged += (_, _) => _introRowLayout?.Apply(card.Width);
        card.Controls.Add(_introBackgroundSwatches);
        // The plain color button's row requires `BackgroundSource` to be null, so it hides as soon
        // as any source is set.
        _introBackgroundColor = new ModernActionButton(_theme, accent: false)
        {
            Height = 32,
            Text = "Color",
            AccessibleName = "Choose intro background color"
        };
        _introBackgroundColor.Click += (_, _) => ChooseStudioIntroBackgroundColor();
        card.Controls.Add(_introBackgroundColor);
        _introBackgroundImageButton = new ModernActionButton(_theme, accent: false)
        {
            Height = 32,
            Text = "Choose image…",
            AccessibleName = "Choose an intro background image"
        };
        // The handler is an async lambda that awaits the image chooser. Its row shows only when
        // the resolved render background is an image.
        _introBackgroundImageButton.Click += async (_, _) => await ChooseStudioIntroBackgroundImageAsync();
        card.Controls.Add(_introBackgroundImageButton);

        ModernTextLabel textColorCaption = AddInspectorCaption(card, "Text color");
        _introTextColor = new ModernActionButton(_theme, accent: false)
        {
            Height = 32,
            Text = "Auto",
            AccessibleName = "Choose intro text color"
        };
        _introTextColor.Click += (_, _) => ChooseStudioIntroTextColor();
        card.Controls.Add(_introTextColor);
        _introTextColorAuto = new ModernActionButton(_theme, accent: false)
        {
            Height = 32,
            Text = "Reset",
            AccessibleName = "Use automatic text contrast for the intro"
        };
        // Reset writes 0 into `TextColorBgra`. Its status text calls this state "automatic
        // contrast", which matches the main button's initial "Auto" label.
        _introTextColorAuto.Click += (_, _) => SetStudioIntro(intro => intro with { TextColorBgra = 0 }, "Intro text color • automatic contrast.");
        card.Controls.Add(_introTextColorAuto);

        _introAccentColor = new ModernActionButton(_theme, accent: false)
        {
            Height = 32,
            Text = "Accent · Auto",
            AccessibleName = "Choose accent color for designed Intro presets"
        };
        // The accent button is shown for any intro. Its accessible text ties it to designed
        // presets.
        _introAccentColor.Click += (_, _) => ChooseStudioIntroAccentColor();
        card.Controls.Add(_introAccentColor);

        _introLogoStatus = CreateIntroNote(card, 24, "No logo");
        // Fixed help note. Its row predicate always returns true, so it shows even when there is
        // no intro.
        ModernTextLabel help = CreateIntroNote(card, 20, "Drag the title card on the timeline to move it before or after the video. The original recording is never changed.");

        // Row table. Each entry pairs the controls it owns with a visibility predicate over the
        // current intro and a layout action, and entries are passed to `RegisterIntroRows` in list
        // order. Gallery rows capture their own `group` index: group 0 always shows, and later
        // groups need more styles visible plus a non-empty `_introGalleryIds` entry at that index.
        // For example, with three groups and `_introGalleryIds` of length 2, group 2 stays hidden
        // even while more styles are open. The screens button needs a style that `UsesScreens` or
        // `UsesVideo`.
        List<IntroInspectorRow> rows =
        [
            new(
                [_introAddRemove],
                static intro => intro is null,
                rows => rows.AddRow(null, _introAddRemove, 0, null, -1, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [_introAddRemove, _introEnabledToggle],
                static intro => intro is not null,
                rows => rows.AddPairRow(
                    null,
                    _introAddRemove,
                    null,
                    _introEnabledToggle,
                    -1,
                    StudioPopoverBeakWidthDip,
                    0,
                    0,
                    8,
                    0,
                    false,
                    false)),
            new(
                [placementCaption, _introPlacementChips],
                static intro => intro is not null,
                rows => rows.AddRow(placementCaption, _introPlacementChips, 0, null, 12, StudioPopoverBeakWidthDip, 28, -1, false)),
            .. Enumerable.Range(0, galleryCaptions.Length).Select(group => new IntroInspectorRow(
                [galleryCaptions[group], _introGalleries[group]],
                intro => group == 0 || (IntroMoreStylesVisible(intro) && group < _introGalleryIds.Length && _introGalleryIds[group].Length > 0),
                rows => rows.AddRow(galleryCaptions[group], _introGalleries[group], 0, null, group == 0 ? 12 : 8, StudioPopoverBeakWidthDip, 28, -1, false))),
            new(
                [_introMoreStylesButton],
                static _ => true,
                rows => rows.AddRow(null, _introMoreStylesButton, 150, null, 8, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [_introLogoImport, _introLogoRequirement],
                static intro => intro is not null && intro.ResolveStyle().UsesLogo,
                rows => rows.AddPairRow(
                    null,
                    _introLogoImport,
                    null,
                    _introLogoRequirement,
                    12,
                    StudioPopoverBeakWidthDip,
                    0,
                    0,
                    8,
                    0,
                    false,
                    false)),
            new(
                [_introLogoStatus],
                static intro => intro is not null && intro.ResolveStyle().UsesLogo,
                rows => rows.AddNote(_introLogoStatus, 6, 20)),
            new(
                [_introScreensButton],
                static intro => intro?.ResolveStyle() is { } style && (style.UsesScreens || style.UsesVideo),
                rows => rows.AddRow(null, _introScreensButton, 0, null, 12, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [headlineCaption, _introHeadline],
                static intro => intro is not null,
                rows => rows.AddRow(headlineCaption, _introHeadline, 0, null, 14, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [subtitleCaption, _introSubtitle],
                static intro => intro is not null,
                rows => rows.AddRow(subtitleCaption, _introSubtitle, 0, null, StudioCaptionResizeHandleSize, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [kickerCaption, _introKicker],
                static intro => intro?.ResolveStyle().UsesSlot("kicker") ?? false,
                rows => rows.AddRow(kickerCaption, _introKicker, 0, null, StudioCaptionResizeHandleSize, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [keywordCaption, _introKeywordSelection, occurrenceCaption, _introKeywordOccurrence],
                static intro => intro?.ResolveStyle().UsesSlot("keyword") ?? false,
                rows => rows.AddPairRow(
                    keywordCaption,
                    _introKeywordSelection,
                    occurrenceCaption,
                    _introKeywordOccurrence,
                    StudioCaptionResizeHandleSize,
                    StudioPopoverBeakWidthDip,
                    158,
                    90,
                    8,
                    158,
                    true,
                    false)),
            new(
                [_introKeywordStatus],
                static intro => intro?.ResolveStyle().UsesSlot("keyword") ?? false,
                rows => rows.AddNote(_introKeywordStatus, 6, 20)),
            new(
                [fontCaption, _introFontFamily],
                static intro => intro is not null,
                rows => rows.AddRow(fontCaption, _introFontFamily, 0, null, StudioCaptionResizeHandleSize, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [sizeCaption, _introTextSize, motionCaption, _introAnimation],
                static _ => false,
                rows => rows.AddPairRow(
                    sizeCaption,
                    _introTextSize,
                    motionCaption,
                    _introAnimation,
                    StudioCaptionResizeHandleSize,
                    StudioPopoverBeakWidthDip,
                    0,
                    156,
                    8,
                    96,
                    false,
                    false)),
            new(
                [sizeOnlyCaption, _introTextSize],
                static intro => intro is not null,
                rows => rows.AddRow(sizeOnlyCaption, _introTextSize, 124, null, StudioCaptionResizeHandleSize, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [lengthCaption, _introLengthSlider, _introLengthValue],
                static intro => intro is not null,
                rows => rows.AddRow(lengthCaption, _introLengthSlider, 0, _introLengthValue, 14, StudioPopoverBeakWidthDip, 52, -1, false)),
            new(
                [paceCaption, _introPaceChips],
                static intro => intro is not null,
                rows => rows.AddRow(paceCaption, _introPaceChips, 0, null, 8, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [_introTimingDetailsButton],
                static intro => intro is not null,
                rows => rows.AddRow(null, _introTimingDetailsButton, 150, null, 8, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [introInCaption, introHoldCaption, introOutCaption, _introEntranceDuration, _introHoldDuration, _introExitDuration],
                intro => intro is not null && _introTimingDetailsOpen,
                rows => rows.AddEvenRow(
                    [_introEntranceDuration, _introHoldDuration, _introExitDuration],
                    8,
                    8,
                    [introInCaption, introHoldCaption, introOutCaption],
                    StudioPopoverBeakWidthDip)),
            new(
                [_introTimingStatus],
                intro => intro is not null && _introTimingDetailsOpen,
                rows => rows.AddNote(_introTimingStatus, 6, 36)),
            new(
                [backgroundCaption, _introBackgroundSource],
                static intro => intro is not null,
                rows => rows.AddRow(backgroundCaption, _introBackgroundSource, 0, null, 14, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [_introBackgroundColor],
                static intro => intro is not null && intro.BackgroundSource is null,
                rows => rows.AddRow(null, _introBackgroundColor, 0, null, 8, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [_introBackgroundSwatches],
                static intro => intro?.ResolveRenderBackground()?.Kind is RecordingBackgroundKind.Gradient or RecordingBackgroundKind.Image,
                rows => rows.AddRow(null, _introBackgroundSwatches, 0, null, 8, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [_introBackgroundImageButton],
                static intro => intro?.ResolveRenderBackground()?.Kind == RecordingBackgroundKind.Image,
                rows => rows.AddRow(null, _introBackgroundImageButton, 0, null, 8, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [textColorCaption, _introTextColor, _introTextColorAuto],
                static intro => intro is not null,
                rows => rows.AddPairRow(
                    textColorCaption,
                    _introTextColor,
                    null,
                    _introTextColorAuto,
                    StudioCaptionResizeHandleSize,
                    StudioPopoverBeakWidthDip,
                    0,
                    72,
                    8,
                    0,
                    false,
                    false)),
            new(
                [_introAccentColor],
                static intro => intro is not null,
                rows => rows.AddRow(null, _introAccentColor, 0, null, StudioCaptionResizeHandleSize, StudioPopoverBeakWidthDip, 28, -1, false)),
            new(
                [help],
                static _ => true,
                rows => rows.AddNote(help, 12, 20))
        ];

        // The rows are registered before any editor change handler is attached and before the
        // first refresh, so the refresh can apply row visibility to a complete table.
        RegisterIntroRows(rows.ToArray());

        // Attaching these handlers only now means that the Minimum, Maximum and item changes made
        // during setup above cannot trigger `UpdateStudioIntroFromEditors`. The text, font, size,
        // keyword and motion editors all report Content; the duration and timing boxes report
        // their own change kinds.
        _introHeadline.TextChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Content);
        _introSubtitle.TextChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Content);
        _introKicker.TextChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Content);
        _introKeywordSelection.TextChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Content);
        _introKeywordOccurrence.ValueChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Content);
        _introFontFamily.SelectedIndexChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Content);
        _introTextSize.ValueChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Content);
        _introDuration.ValueChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Duration);
        _introEntranceDuration.ValueChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Entrance);
        _introHoldDuration.ValueChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Hold);
        _introExitDuration.ValueChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Exit);
        _introAnimation.SelectedIndexChanged += (_, _) => UpdateStudioIntroFromEditors(StudioIntroEditorChange.Content);
        // Note heights are fixed by their rows, but any text change on these four notes relays out
        // all inspector cards. Updated status text therefore leads to a fresh layout pass.
        foreach (ModernTextLabel label in new[] { help, _introLogoStatus, _introTimingStatus, _introKeywordStatus })
        {
            label.TextChanged += (_, _) => RelayoutStudioInspectorCards();
        }
        // `_introThumbnails` is released together with the card. The null-conditional call skips
        // disposal if the thumbnails were never created.
        card.Disposed += (_, _) => _introThumbnails?.Dispose();
        // Runs once at the end, after the rows and handlers exist, so what it sets acts on a fully
        // built card.
        RefreshStudioIntroInspector();
        return card;
    }

}
