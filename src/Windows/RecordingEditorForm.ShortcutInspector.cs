/*
 * Builds two inspector cards for the recording editor and handles edits to how recorded key
 * presses appear. The first card edits the selected timeline item: start and end timecode boxes
 * plus a Delete button. The second card edits keycap badges: style, animation, position, size,
 * hold time, which keys to show, and the timing of the selected combo. Each builder creates its
 * controls, registers them with an InspectorRowLayout in display order, applies the layout, and
 * only then attaches change handlers. Presentation edits all go through
 * ApplyStudioShortcutPresentation, which records an undo step, replaces _state, and refreshes the
 * timeline, the inspector and the preview. Slider drags are grouped into one history gesture, and
 * the renderer's static reduced-motion flag follows MotionPolicy while the card exists.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;
using GaldaVio.Windows;
using WinFormsFileDialog = System.Windows.Forms.FileDialog;
using CaptionExportVocabulary = GaldaVio.Core.RecordingCaptionEdit;
using SkBitmap = SkiaSharp.SKBitmap;
using SkCanvas = SkiaSharp.SKCanvas;
using SkColor = SkiaSharp.SKColor;
using SkColorChannel = SkiaSharp.SKColorChannel;
using SkColorType = SkiaSharp.SKColorType;
using SkFilterMode = SkiaSharp.SKFilterMode;
using SkFont = SkiaSharp.SKFont;
using SkFontStyle = SkiaSharp.SKFontStyle;
using SkImage = SkiaSharp.SKImage;
using SkImageFilter = SkiaSharp.SKImageFilter;
using SkMatrix = SkiaSharp.SKMatrix;
using SkMipmapMode = SkiaSharp.SKMipmapMode;
using SkPaint = SkiaSharp.SKPaint;
using SkPath = SkiaSharp.SKPath;
using SkPathFillType = SkiaSharp.SKPathFillType;
using SkPoint = SkiaSharp.SKPoint;
using SkRect = SkiaSharp.SKRect;
using WinFormsButton = System.Windows.Forms.Button;
using WinFormsCheckBox = System.Windows.Forms.CheckBox;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsColor = System.Drawing.Color;
using WinFormsComboBox = System.Windows.Forms.ComboBox;
using WinFormsCursor = System.Windows.Forms.Cursor;
using WinFormsCursors = System.Windows.Forms.Cursors;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsDragDropEffects = System.Windows.Forms.DragDropEffects;
using WinFormsDragEventArgs = System.Windows.Forms.DragEventArgs;
using WinFormsFix = System.Windows.Forms.Control;
using WinFormsFont = System.Drawing.Font;
using WinFormsGraphics = System.Drawing.Graphics;
using WinFormsHatchBrush = System.Drawing.Drawing2D.HatchBrush;
using WinFormsKeyEventArgs = System.Windows.Forms.KeyEventArgs;
using WinFormsKeyEventHandler = System.Windows.Forms.KeyEventHandler;
using WinFormsKeys = System.Windows.Forms.Keys;
using WinFormsLabel = System.Windows.Forms.Label;
using WinFormsLinearGradientBrush = System.Drawing.Drawing2D.LinearGradientBrush;
using WinFormsLinearGradientMode = System.Drawing.Drawing2D.LinearGradientMode;
using WinFormsListView = System.Windows.Forms.ListView;
using WinFormsListViewItem = System.Windows.Forms.ListViewItem;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinFormsMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormsMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WinFormsMessageBoxOptions = System.Windows.Forms.MessageBoxOptions;
using WinFormsMouseEventArgs = System.Windows.Forms.MouseEventArgs;
using WinFormsNumericUpDown = System.Windows.Forms.NumericUpDown;
using WinFormsOpenFileDialog = System.Windows.Forms.OpenFileDialog;
using WinFormsPaintEventArgs = System.Windows.Forms.PaintEventArgs;
using WinFormsPoint = System.Drawing.Point;
using WinFormsPointF = System.Drawing.PointF;
using WinFormsQueryContinueDragEventArgs = System.Windows.Forms.QueryContinueDragEventArgs;
using WinFormsRadioButton = System.Windows.Forms.RadioButton;
using WinFormsRectangle = System.Drawing.Rectangle;
using WinFormsRectangleF = System.Drawing.RectangleF;
using WinFormsSaveFileDialog = System.Windows.Forms.SaveFileDialog;
using WinFormsScrollOrientation = System.Windows.Forms.ScrollOrientation;
using WinFormsSystemSounds = System.Media.SystemSounds;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    private Panel BuildRegionInspectorCard()
    {
        var card = CreateInspectorCard("Timeline item", height: 178);
        // Takes the first ModernTextLabel on the card. It runs before _regionSummary is added, so
        // it can only find a label that CreateInspectorCard already placed there.
        _regionCardHeading = card.Controls.OfType<ModernTextLabel>().FirstOrDefault();
        var rows = new InspectorRowLayout(
            card, StudioTimelineBarHeightDip, 14, FilterCaptionHeightDip, 14);
        _regionRowLayout = rows;

        // A one-line summary of the selected item. Its height matches the 24 passed to AddNote
        // below.
        _regionSummary = new ModernTextLabel
        {
            Height = 24,
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont()
        };
        RecordingThemeRoles.SetThemeRole(_regionSummary,
            RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(_regionSummary);

        // Converts the source duration from 100-ns ticks to seconds, rounded to the boxes' three
        // decimals. For example, 123,456,789 ticks gives 12.3456789, which becomes 12.346. The
        // 0.001 floor keeps Maximum above Minimum even for a zero-length source.
        var maxSeconds = Math.Max(
            0.001m,
            decimal.Round(
                _source.Duration100Nanoseconds / 10_000_000m,
                3,
                MidpointRounding.AwayFromZero));
        var startLabel = AddInspectorCaption(card, "Start");
        var endLabel = AddInspectorCaption(card, "End");
        _timedSelectionStart = CreateNumberBox(_theme, 0, 0, 124);
        ConfigureInspectorNumberBox(_timedSelectionStart, 0, 0, 124);
        _timedSelectionStart.Minimum = 0m;
        _timedSelectionStart.Maximum = maxSeconds;
        _timedSelectionStart.DecimalPlaces = 3;
        // The boxes hold seconds, so dividing by 1000 turns the millisecond step into a step in
        // seconds.
        _timedSelectionStart.Increment = IntroLengthStepMilliseconds / 1000m;
        // The value stays in decimal seconds. The formatter and parser only change how it is shown
        // and typed, as studio timecode.
        _timedSelectionStart.TextFormatter = FormatStudioTimecode;
        _timedSelectionStart.TextParser = ParseStudioTimecode;
        _timedSelectionStart.AccessibleName = "Selected timeline item start timecode";
        card.Controls.Add(_timedSelectionStart);
        _timedSelectionEnd = CreateNumberBox(_theme, 0, 0, 128);
        ConfigureInspectorNumberBox(_timedSelectionEnd, 0, 0, 128);
        _timedSelectionEnd.Minimum = 0m;
        _timedSelectionEnd.Maximum = maxSeconds;
        _timedSelectionEnd.DecimalPlaces = 3;
        _timedSelectionEnd.Increment = IntroLengthStepMilliseconds / 1000m;
        _timedSelectionEnd.TextFormatter = FormatStudioTimecode;
        _timedSelectionEnd.TextParser = ParseStudioTimecode;
        _timedSelectionEnd.AccessibleName = "Selected timeline item end timecode";
        card.Controls.Add(_timedSelectionEnd);
        _deleteRegion = new ModernActionButton(_theme)
        {
            Text = "Delete",
            Height = 30,
            AccessibleName = "Delete the selected timeline item"
        };
        // The lambda calls DeleteSelectedStudioTimelineItem at click time, so it acts on whatever
        // item is selected then.
        _deleteRegion.Click += (_, _) => DeleteSelectedStudioTimelineItem();
        card.Controls.Add(_deleteRegion);

        // Rows stack in the order they are added: summary, the start/end pair, Delete, then the
        // sketch rows.
        rows.AddNote(_regionSummary, 0, 24);
        rows.AddPairRow(
            startLabel, _timedSelectionStart,
            endLabel, _timedSelectionEnd,
            2, StudioPopoverBeakWidthDip, 0, 0, 8, 0, false, false);
        rows.AddRow(null, _deleteRegion, 0, null,
            12, StudioPopoverBeakWidthDip, 28, -1, false);
        AddSketchRows(card, rows);
        rows.Apply(card.Width);
        // Recomputes the layout whenever the summary text changes, so rows below it are
        // repositioned.
        _regionSummary.TextChanged += (_, _) => rows.Apply(card.Width);
        // These handlers are attached after Minimum, Maximum and the formatters are set, so
        // configuring the boxes does not trigger a range update.
        _timedSelectionStart.ValueChanged += (_, _) =>
            UpdateSelectedStudioTimedRangeFromEditors(RecordingTimelineRangeEdge.Start);
        _timedSelectionEnd.ValueChanged += (_, _) =>
            UpdateSelectedStudioTimedRangeFromEditors(RecordingTimelineRangeEdge.End);
        return card;
    }

    /// <summary>
    /// Returns the two region timecode boxes as one sequence, start first, then end.
    /// </summary>
    private IEnumerable<ModernNumberBox> GetRegionHistoryNumberBoxes()
    {
        return new[] { _timedSelectionStart, _timedSelectionEnd };
    }

    private Panel BuildShortcutInspectorCard()
    {
        var card = CreateInspectorCard("Key presses", height: 466);
        var rows = new InspectorRowLayout(
            card, StudioTimelineBarHeightDip, 14, 28, 14);
        _shortcutRowLayout = rows;

        // Pushes the current motion setting into the renderer before subscribing, so the first
        // preview already uses the right motion level.
        SyncShortcutReducedMotion();
        MotionPolicy.Changed += OnShortcutMotionPolicyChanged;
        // MotionPolicy.Changed is reached through the type name. Unsubscribing when the card is
        // disposed stops the event from calling into this form after it is gone.
        card.Disposed += (_, _) => MotionPolicy.Changed -=
            OnShortcutMotionPolicyChanged;

        _shortcutEnabled = CreateToggle(_theme, "Show key presses", 0, 0, 220);
        // The initial value is set before CheckedChanged is wired at the end of the builder, so
        // loading it records no edit.
        _shortcutEnabled.Checked = _state.ShortcutPresentation.Enabled;
        _shortcutEnabled.AccessibleName =
            "Show recorded hotkeys as animated keycaps in preview and export";
        card.Controls.Add(_shortcutEnabled);

        var styleLabel = AddInspectorCaption(card, "Keycap style");
        _shortcutStyleGrid = new ModernSwatchGrid
        {
            Width = StudioExportCardMinWidthDip,
            AccessibleName = "Keycap styles",
            MinimumTileDip = 78,
            MaximumTileDip = 112,
            TileAspect = 0.5625f,
            ShowLabels = true,
        };
        // Tiles follow the order of RecordingKeycapStyles.All. OnStudioShortcutStyleChosen indexes
        // All with the grid's SelectedIndex, so the two orders must stay the same.
        _shortcutStyleGrid.SetItems(RecordingKeycapStyles.All
            .Select(style => new SwatchItem(
                style.Id, $"{style.DisplayName}. {style.Description}", style.DisplayName)));
        RecordingThemeRoles.SetThemeRole(_shortcutStyleGrid, RecordingThemeRole.Card);
        _shortcutStyleGrid.ApplyTheme(_theme, _theme.Card);
        _shortcutStyleTiles = new SwatchBitmapTiles(_shortcutStyleGrid,
            RenderShortcutStyleTile);
        // Copies the field into a local so the dispose and paint lambdas always use this instance,
        // even if the field is later reassigned.
        var shortcutStyleTiles = _shortcutStyleTiles;
        _shortcutStyleGrid.Disposed += (_, _) => shortcutStyleTiles.Dispose();
        _shortcutStyleGrid.TilePainter = (graphics, art, index, _) =>
            shortcutStyleTiles.Paint(graphics, art, index);
        // Re-applies the card layout when the grid resizes, so the rows below move with it.
        _shortcutStyleGrid.SizeChanged += (_, _) => _shortcutRowLayout?.Apply(card.Width);
        card.Controls.Add(_shortcutStyleGrid);

        var animationLabel = AddInspectorCaption(card, "Animation");
        _shortcutAnimationChips = new ModernChipRow
        {
            Width = StudioExportCardMinWidthDip,
            AccessibleName = "Key combo animation"
        };
        // OnStudioShortcutAnimationChosen maps chips by position into
        // RecordingKeystrokeAnimations.All, so these labels must stay in that list's order.
        _shortcutAnimationChips.SetItems(new[] { "Pop", "Slide", "Fade" });
        RecordingThemeRoles.SetThemeRole(_shortcutAnimationChips, RecordingThemeRole.Card);
        _shortcutAnimationChips.ApplyTheme(_theme, _theme.Card);
        card.Controls.Add(_shortcutAnimationChips);

        var positionLabel = AddInspectorCaption(card, "Position");
        _shortcutPosition = CreateChoice(
            _theme, 0, 0, StudioExportCardMinWidthDip, "Key combo position");
        _shortcutPosition.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        // The order matters: ShortcutAnchorFromChoiceIndex turns the selected index into an
        // anchor.
        _shortcutPosition.Items.AddRange(new object[]
        {
            "Top left", "Top center", "Top right",
            "Bottom left", "Bottom center", "Bottom right"
        });
        card.Controls.Add(_shortcutPosition);

        var sizeLabel = AddInspectorCaption(card, "Size");
        // The slider value is used directly as SizePercent, up to 200.
        _shortcutSizeSlider = CreateShortcutSlider(
            card,
            IntroLengthStepMilliseconds,
            200,
            "Key combo size percent");
        _shortcutSizeValue = CreateShortcutValueLabel(card);

        var holdLabel = AddInspectorCaption(card, "Hold after the last press");
        // The hold slider counts twentieths of a second: ticks × 20 ÷ ticks-per-second, truncated
        // to int. For example, 15,000,000 ticks (1.5 s) gives 30.
        _shortcutHoldSlider = CreateShortcutSlider(
            card,
            (int)(RecordingShortcutPresentationSettings.MinimumVisibleDuration100Nanoseconds
                * 20L / TimeSpan.TicksPerSecond),
            (int)(RecordingShortcutPresentationSettings.MaximumVisibleDuration100Nanoseconds
                * 20L / TimeSpan.TicksPerSecond),
            "Seconds a key combo stays on screen after its last press");
        _shortcutHoldValue = CreateShortcutValueLabel(card);

        _shortcutSingleKeys = CreateToggle(
            _theme, "Show single keys", 0, 0, StudioExportCardMinWidthDip);
        _shortcutSingleKeys.AccessibleName =
            "Also show command keys pressed without a modifier, such as Enter, Esc, arrows and F-keys";
        card.Controls.Add(_shortcutSingleKeys);
        _shortcutModifierOnly = CreateToggle(
            _theme, "Show lone modifiers", 0, 0, StudioExportCardMinWidthDip);
        _shortcutModifierOnly.AccessibleName = "Also show modifier keys pressed on their own";
        card.Controls.Add(_shortcutModifierOnly);

        _shortcutRebuild = new ModernActionButton(_theme)
        {
            Text = "Rebuild from recorded keys",
            Height = 32,
            AccessibleName =
                "Regenerate the key combo badges from the recorded key presses. " +
                "Manual retiming is replaced; Undo restores it"
        };
        _shortcutRebuild.Click += (_, _) => RebuildStudioShortcutBadges();
        card.Controls.Add(_shortcutRebuild);
        // The tooltip reuses the accessible name, so it carries the warning that manual retiming
        // is replaced.
        EnsureStudioToolTip().SetToolTip(_shortcutRebuild, _shortcutRebuild.AccessibleName);

        _shortcutPrivacy = CreateIntroNote(
            card, 20,
            "Privacy: only shortcuts and command keys (Ctrl/Win combos, Enter, Esc, arrows, F-keys) " +
            "are recorded. Typed text is never recorded.");
        // The availability text depends on the recording metadata. Its length varies, so a change
        // triggers a relayout of the inspector cards.
        _shortcutAvailability = CreateIntroNote(
            card, 20, GetStudioShortcutAvailabilityMessage());
        _shortcutAvailability.TextChanged += (_, _) => RelayoutStudioInspectorCards();

        var selectionLabel = AddInspectorCaption(card, "Selected combo");
        _shortcutSelection = new ModernTextLabel
        {
            Height = FilterCaptionHeightDip,
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AutoEllipsis = true,
            Text = "Select a key combo in the timeline."
        };
        RecordingThemeRoles.SetThemeRole(_shortcutSelection,
            RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(_shortcutSelection);
        // Starts disabled, like the two time boxes below, until the editors are synchronized with
        // a selected combo.
        _shortcutBadgeEnabled = CreateToggle(
            _theme, "Show selected combo", 0, 0, 220);
        _shortcutBadgeEnabled.Enabled = false;
        _shortcutBadgeEnabled.AccessibleName = "Show selected key combo in preview and export";
        card.Controls.Add(_shortcutBadgeEnabled);
        var shortcutStartLabel = AddInspectorCaption(card, "Start");
        var shortcutEndLabel = AddInspectorCaption(card, "End");
        _shortcutStart = CreateShortcutTimeBox(
            card, "Selected key combo start time seconds");
        _shortcutEnd = CreateShortcutTimeBox(
            card, "Selected key combo end time seconds");

        // Rows stack in this order, top to bottom. Notes and the pair row share the same layout
        // pass.
        rows.AddRow(null, _shortcutEnabled, 0, null,
            -1, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddRow(styleLabel, _shortcutStyleGrid, 0, null,
            8, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddRow(animationLabel, _shortcutAnimationChips, 0, null,
            StudioCaptionResizeHandleSize, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddRow(positionLabel, _shortcutPosition, 0, null,
            StudioCaptionResizeHandleSize, 20, 28, -1, false);
        rows.AddRow(sizeLabel, _shortcutSizeSlider, 0, _shortcutSizeValue,
            StudioCaptionResizeHandleSize, StudioPopoverBeakWidthDip, 48, -1, false);
        rows.AddRow(holdLabel, _shortcutHoldSlider, 0, _shortcutHoldValue,
            8, StudioPopoverBeakWidthDip, 48, -1, false);
        rows.AddRow(null, _shortcutSingleKeys, 0, null,
            8, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddRow(null, _shortcutModifierOnly, 0, null,
            2, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddRow(null, _shortcutRebuild, 0, null,
            8, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddNote(_shortcutPrivacy, StudioCaptionResizeHandleSize, 20);
        rows.AddNote(_shortcutAvailability, 6, 20);
        rows.AddRow(selectionLabel, _shortcutSelection, 0, null,
            12, FilterCaptionHeightDip, 28, -1, false);
        rows.AddRow(null, _shortcutBadgeEnabled, 0, null,
            4, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddPairRow(
            shortcutStartLabel, _shortcutStart,
            shortcutEndLabel, _shortcutEnd,
            2, 20, 112, 112, 8, 0, false, false);
        rows.Apply(card.Width);

        // The selection text changes with the selected combo, so the cards are laid out again when
        // it does.
        _shortcutSelection.TextChanged += (_, _) => RelayoutStudioInspectorCards();

        // Editors are filled from state before any change handler is attached, so filling them
        // cannot trigger an edit or an undo step.
        SynchronizeStudioShortcutEditorsFromState();
        SetStudioShortcutEditorsEnabled(_recordingEditingEnabled);

        _shortcutEnabled.CheckedChanged += (_, _) => ApplyStudioShortcutPresentation(
            settings => settings with { Enabled = _shortcutEnabled.Checked },
            _shortcutEnabled.Checked
                ? "Key presses shown in preview and export."
                : "Key presses hidden. The recorded keys stay editable.");
        _shortcutStyleGrid.SelectedIndexChanged += (_, _) => OnStudioShortcutStyleChosen();
        _shortcutAnimationChips.SelectedIndexChanged += (_, _) => OnStudioShortcutAnimationChosen();
        _shortcutPosition.SelectedIndexChanged += (_, _) => OnStudioShortcutPositionChosen();
        // While the thumb is being dragged, moves pass commit false and extend one gesture. A
        // change made without dragging, such as from the keyboard, commits right away.
        _shortcutSizeSlider.ValueChanged += (_, _) =>
            OnStudioShortcutSliderChanged(!_shortcutSizeSlider.IsDragging);
        _shortcutSizeSlider.DragCompleted += (_, _) => OnStudioShortcutSliderChanged(commit: true);
        _shortcutHoldSlider.ValueChanged += (_, _) =>
            OnStudioShortcutSliderChanged(!_shortcutHoldSlider.IsDragging);
        _shortcutHoldSlider.DragCompleted += (_, _) => OnStudioShortcutSliderChanged(commit: true);
        // These filters change which combos exist, so they pass rebuild: true. The badges are
        // regenerated from the recorded keys, which discards manual retiming.
        _shortcutSingleKeys.CheckedChanged += (_, _) => ApplyStudioShortcutPresentation(
            settings => settings with { ShowSingleKeys = _shortcutSingleKeys.Checked },
            _shortcutSingleKeys.Checked
                ? "Single command keys (Enter, Esc, arrows, F-keys) are shown too."
                : "Only key combos are shown.",
            rebuild: true);
        _shortcutModifierOnly.CheckedChanged += (_, _) => ApplyStudioShortcutPresentation(
            settings => settings with { ShowModifierOnlyCombos = _shortcutModifierOnly.Checked },
            _shortcutModifierOnly.Checked
                ? "Modifiers pressed on their own are shown too."
                : "Lone modifier presses are hidden.",
            rebuild: true);
        _shortcutBadgeEnabled.CheckedChanged += (_, _) =>
            UpdateSelectedStudioShortcutVisibilityFromEditor();
        _shortcutStart.ValueChanged += (_, _) =>
            UpdateSelectedStudioShortcutTimingFromEditors(RecordingTimelineRangeEdge.Start);
        _shortcutEnd.ValueChanged += (_, _) =>
            UpdateSelectedStudioShortcutTimingFromEditors(RecordingTimelineRangeEdge.End);
        return card;
    }

    private ModernSlider CreateShortcutSlider(
        Panel card,
        int minimum,
        int maximum,
        string accessibleName)
    {
        // Object initializers run in order, so Minimum and Maximum are set before Value. Value
        // therefore starts at the minimum.
        var slider = new ModernSlider
        {
            Height = 28,
            Minimum = minimum,
            Maximum = maximum,
            Value = minimum,
            BackColor = _theme.Card,
            TrackColor = _theme.BorderControl,
            FillColor = _theme.AccentIndicator,
            ThumbColor = _theme.Text,
            FocusRingColor = _theme.FocusRing,
            AccessibleName = accessibleName
        };
        card.Controls.Add(slider);
        return slider;
    }

    private ModernTextLabel CreateShortcutValueLabel(Panel card)
    {
        // A right-aligned readout beside a slider. Ellipsis is off so the whole value always
        // shows.
        var label = new ModernTextLabel
        {
            Height = 28,
            ForeColor = _theme.Text,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            TextAlign = ContentAlignment.MiddleRight,
            AutoEllipsis = false
        };
        RecordingThemeRoles.SetThemeRole(label, RecordingThemeRole.Card, RecordingThemeRole.Text);
        card.Controls.Add(label);
        return label;
    }

    private ModernNumberBox CreateShortcutTimeBox(Panel card, string accessibleName)
    {
        // Same seconds-and-timecode setup as the region boxes, with a fixed 0.01 s step. It starts
        // disabled until a combo is selected.
        var box = CreateNumberBox(_theme, 0, 0, 112);
        ConfigureInspectorNumberBox(box, 0, 0, 112);
        box.Minimum = 0m;
        // Uses TimestampToStudioSeconds for the duration, with the same 0.001 floor so Maximum
        // never falls to Minimum.
        box.Maximum = Math.Max(
            0.001m,
            TimestampToStudioSeconds(_source.Duration100Nanoseconds));
        box.DecimalPlaces = 3;
        box.Increment = 0.01m;
        box.TextFormatter = FormatStudioTimecode;
        box.TextParser = ParseStudioTimecode;
        box.Enabled = false;
        box.AccessibleName = accessibleName;
        card.Controls.Add(box);
        return box;
    }

    // ------------------------------ recording shortcuts

    /// <summary>
    /// Key presses can be restyled only when they were recorded as a separate
    /// layer that is not burned into the original recording.
    /// </summary>
    private bool CanEditStudioShortcutPresentation()
    {
        // All three conditions must hold: there are recorded key events, the recording declares
        // which layers are baked, and command keys are not among them. A null BakedPresentation,
        // meaning older metadata, always makes the layer read-only.
        return _timelineAnalysis.CommandKeyEvents.Count > 0
            && _timelineAnalysis.BakedPresentation is { } baked
            && !baked.HasFlag(RecordingTimelineBakedPresentation.CommandKeys);
    }

    /// <summary>
    /// Checks run in the same order as CanEditStudioShortcutPresentation. Missing metadata is
    /// reported first, and is split by whether any events exist. Baked keys come next, then an
    /// empty event list. Only an editable layer reaches the press and badge counts.
    /// </summary>
    private string GetStudioShortcutAvailabilityMessage()
    {
        if (_timelineAnalysis.BakedPresentation is null)
        {
            return _timelineAnalysis.CommandKeyEvents.Count == 0
                ? "No key presses were recorded. To capture hotkeys in future "
                  + "recordings, turn on Settings › Recording › “Record command-key "
                  + "shortcuts as an editable layer”."
                : "This recording's metadata is too old to prove a clean key layer, "
                  + "so key presses can't be added.";
        }
        if (_timelineAnalysis.BakedPresentation.Value
            .HasFlag(RecordingTimelineBakedPresentation.CommandKeys))
        {
            return "Key badges are already burned into this original recording, so "
                + "they can't be restyled.";
        }
        if (_timelineAnalysis.CommandKeyEvents.Count == 0)
        {
            return "No key presses were recorded. To capture hotkeys in future "
                + "recordings, turn on Settings › Recording › “Record command-key "
                + "shortcuts as an editable layer”.";
        }
        // Presses are counted by RecordingKeystrokeComboBuilder, not taken as the raw number of
        // events.
        var presses = RecordingKeystrokeComboBuilder.CountPresses(
            _timelineAnalysis.CommandKeyEvents);
        return $"{CountText(presses, "key press", "key presses")} recorded, shown as "
            + $"{CountText(_state.ShortcutBadges.Count, "badge", "badges")}. "
            + "Drag or resize badges on the timeline.";
    }

    /// <summary>
    /// Apply a shortcut-presentation edit as an undoable change, then refresh the
    /// timeline, the inspector and the preview.
    /// </summary>
    private void ApplyStudioShortcutPresentation(
        Func<RecordingShortcutPresentationSettings,
            RecordingShortcutPresentationSettings> update,
        string status,
        bool rebuild = false)
    {
        // Skips edits raised while editors are being filled from state or while history is being
        // restored, so those updates do not create new undo steps. It also skips when the layer is
        // read-only.
        if (_updatingStudioEditors || _restoringRecordingHistory
            || !CanEditStudioShortcutPresentation())
        {
            return;
        }
        // Both sides are normalized, so a change that normalizes back to the current settings is
        // treated as no edit and records no history.
        var before = _state.ShortcutPresentation.Normalize();
        var after = update(before).Normalize();
        if (Equals(after, before))
        {
            return;
        }
        // Called before _state is replaced, so it runs while the state still holds the settings
        // from before this edit.
        RecordRecordingEditMutation();
        _state = _state.WithShortcutPresentation(after);
        if (rebuild)
        {
            // Rebuilding from the recorded keys replaces manual retiming.
            _state = _state.WithShortcutBadgesRebuiltFromKeys();
            // Rebuilt badges replace the old ones, so a remembered selection id could point at a
            // badge that no longer exists.
            _selectedShortcutBadgeId = null;
        }
        // The timeline updates first, then the inspector reads the new state, then a preview
        // render is queued.
        UpdateStudioTimelineFromState();
        RefreshStudioShortcutInspector();
        QueueStudioPreview();
        _status.Text = status;
    }

    private void OnStudioShortcutStyleChosen()
    {
        var grid = _shortcutStyleGrid;
        // Guards against no selection and against an index outside the style list.
        if (grid is null || grid.SelectedIndex < 0
            || grid.SelectedIndex >= RecordingKeycapStyles.All.Count)
        {
            return;
        }
        var style = RecordingKeycapStyles.All[grid.SelectedIndex];
        // Choosing a style also sets Enabled to true, so picking a keycap turns badges on.
        ApplyStudioShortcutPresentation(
            settings => settings with { KeycapStyle = style.Id, Enabled = true },
            $"Keycaps: {style.DisplayName}.");
    }

    private void OnStudioShortcutAnimationChosen()
    {
        var chips = _shortcutAnimationChips;
        if (chips is null || chips.SelectedIndex < 0)
        {
            return;
        }
        var all = RecordingKeystrokeAnimations.All;
        // Clamps the chip index to the list. With three animations, an index of 5 becomes 2.
        var animation = all[Math.Clamp(chips.SelectedIndex, 0, all.Count - 1)];
        // Reduced motion renders combos with a fade; say so instead of letting the
        // chosen animation silently never play.
        var motionNote = RecordingShortcutPresentationRenderer.ReducedMotion
            && animation != "fade"
                ? " Reduced motion is on, so combos fade."
                : string.Empty;
        ApplyStudioShortcutPresentation(
            settings => settings with { Animation = animation },
            $"Key combo animation: {chips.Items[chips.SelectedIndex]}." + motionNote);
    }

    private void OnStudioShortcutPositionChosen()
    {
        if (_shortcutPosition is null)
        {
            return;
        }
        // The anchor's preset coordinates are written together with the anchor in one edit, so
        // position and anchor stay consistent.
        var anchor = ShortcutAnchorFromChoiceIndex(_shortcutPosition.SelectedIndex);
        var (positionX, positionY) = ShortcutAnchorPosition(anchor);
        ApplyStudioShortcutPresentation(
            settings => settings with { Anchor = anchor, PositionX = positionX, PositionY = positionY },
            $"Key combos: {GetChoiceText(_shortcutPosition)}.");
    }

    private void OnStudioShortcutSliderChanged(bool commit)
    {
        // Ignores slider events raised while editors are being filled, and events that arrive
        // before both sliders exist.
        if (_updatingStudioEditors || _shortcutSizeSlider is null || _shortcutHoldSlider is null)
        {
            return;
        }
        // ONE undo step per drag: the first movement opens a history gesture and
        // the release commits it.
        if (!commit && !_shortcutSliderGestureOpen)
        {
            // Opening the gesture here means the intermediate Apply calls during the drag fall
            // inside one history step.
            BeginRecordingEditHistoryGesture();
            _shortcutSliderGestureOpen = true;
        }
        var sizePercent = _shortcutSizeSlider.Value;
        // Converts twentieths of a second back to ticks. For example, 30 × 10,000,000 ÷ 20 gives
        // 15,000,000 ticks, which is 1.5 s.
        var holdTicks = _shortcutHoldSlider.Value * TimeSpan.TicksPerSecond / 20L;
        // The labels update even if the apply call below turns out to be a no-op.
        UpdateShortcutSliderLabels();
        // Both sliders are read every time, so one handler serves either slider.
        ApplyStudioShortcutPresentation(
            settings => settings with
            {
                SizePercent = sizePercent,
                VisibleDuration100Nanoseconds = holdTicks
            },
            $"Key combos: {sizePercent}% • hold {holdTicks / (double)TimeSpan.TicksPerSecond:0.00} s.");
        // Closes the gesture only if this drag opened one. A keyboard change arrives with commit
        // true and no open gesture, so its Apply call records its own single step.
        if (commit && _shortcutSliderGestureOpen)
        {
            _shortcutSliderGestureOpen = false;
            CommitRecordingEditHistoryGesture();
        }
    }

    private void UpdateShortcutSliderLabels()
    {
        if (_shortcutSizeValue is not null && _shortcutSizeSlider is not null)
        {
            _shortcutSizeValue.Text = $"{_shortcutSizeSlider.Value}%";
        }
        if (_shortcutHoldValue is not null && _shortcutHoldSlider is not null)
        {
            // Shows twentieths as seconds. For example, 30 ÷ 20 shows as "1.50 s".
            _shortcutHoldValue.Text =
                $"{_shortcutHoldSlider.Value / 20d:0.00} s";
        }
    }

    /// <summary>
    /// Regenerates the key combo badges from the recorded key presses, replacing
    /// manual retiming. History-tracked, so Undo restores the edited badges.
    /// </summary>
    private void RebuildStudioShortcutBadges()
    {
        // Unlike ApplyStudioShortcutPresentation, this method has no _updatingStudioEditors guard.
        // It is only wired to the button click.
        if (_restoringRecordingHistory || !CanEditStudioShortcutPresentation())
        {
            return;
        }
        RecordRecordingEditMutation();
        _state = _state.WithShortcutBadgesRebuiltFromKeys();
        // The old badge ids are gone after the rebuild, so the selection is cleared.
        _selectedShortcutBadgeId = null;
        UpdateStudioTimelineFromState();
        RefreshStudioShortcutInspector();
        QueueStudioPreview();
        // Counts are read after the rebuild, so the status reports the new badge total.
        _status.Text =
            $"Rebuilt {_state.ShortcutBadges.Count} key combo(s) from "
            + $"{RecordingKeystrokeComboBuilder.CountPresses(_state.CommandKeyEvents)}"
            + " recorded key press(es). Undo restores your edits.";
    }

    /// <summary>Track reduced-motion changes while the editor is open.</summary>
    private void OnShortcutMotionPolicyChanged(object? sender, EventArgs e)
    {
        // The renderer flag is static, so it is updated right away. The preview is re-queued so
        // the new motion level shows.
        SyncShortcutReducedMotion();
        // Re-render the preview under the new motion level.
        if (IsHandleCreated && !IsDisposed)
        {
            // The call is posted through BeginInvoke, which needs a created window handle. That is
            // why it checks IsHandleCreated and IsDisposed first.
            BeginInvoke(new Action(QueueStudioPreview));
        }
    }

    /// <summary>
    /// Turns on the keycap renderer's reduced motion when animations are off or
    /// the user's animation preference asks for less motion.
    /// </summary>
    private static void SyncShortcutReducedMotion()
    {
        // Motion is reduced when the global level is Off or the user's preference is Reduced or
        // Off. The result is stored on the renderer type, so it applies to every keycap render.
        var reduced = MotionPolicy.Level == MotionLevel.Off
            || MotionPolicy.Preference is AnimationPreference.Reduced
                or AnimationPreference.Off;
        RecordingShortcutPresentationRenderer.ReducedMotion = reduced;
    }
}
