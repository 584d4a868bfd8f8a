/*
 * Drives the inspector for key-combo badges and builds the sketch inspector rows, all reading from
 * and writing to the immutable _state snapshot. Badge edits follow one path: record a history
 * mutation, replace _state with a copy in which only the badge with the matching id differs, then
 * refresh the timeline, the inspector and the preview. While controls are being filled from state,
 * _updatingStudioEditors is set, so their change handlers return early instead of writing the same
 * values back. In the sketch rows each slider drives its number box, and only the number box
 * writes the style through UpdateSketch.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Returns null when nothing is selected or when the selected id no longer matches any badge in
    /// _state.
    /// </summary>
    private RecordingShortcutBadgeEdit? GetSelectedStudioShortcutBadge()
    {
        if (_selectedShortcutBadgeId is not Guid id)
        {
            return null;
        }
        return _state.ShortcutBadges.FirstOrDefault(item => item.Id == id);
    }

    /// <summary>
    /// Returns early until all four per-badge controls exist. The suppression flag is saved and
    /// restored rather than cleared, so a call made during an outer synchronization leaves
    /// suppression on; without it, setting Checked and Value below would fire the change handlers
    /// and write into _state.
    /// </summary>
    private void RefreshStudioShortcutInspector()
    {
        if (_shortcutSelection is null || _shortcutBadgeEnabled is null
            || _shortcutStart is null || _shortcutEnd is null)
        {
            return;
        }
        if (_shortcutAvailability is not null)
        {
            _shortcutAvailability.Text = GetStudioShortcutAvailabilityMessage();
        }
        var badge = GetSelectedStudioShortcutBadge();
        // The per-badge editors unlock only when recording editing is on, the presentation is
        // editable and a badge is selected.
        bool enabled = _recordingEditingEnabled && CanEditStudioShortcutPresentation() && badge is not null;
        bool previousSuppression = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            if (badge is null)
            {
                // The message tells an empty badge list apart from a list in which nothing is
                // selected.
                _shortcutSelection.Text = _state.ShortcutBadges.Count == 0
                    ? "No key combos to edit."
                    : "Select a key combo in the timeline.";
                _shortcutBadgeEnabled.Checked = false;
                _shortcutBadgeEnabled.Enabled = false;
                _shortcutStart.Enabled = false;
                _shortcutEnd.Enabled = false;
            }
            else
            {
                _shortcutSelection.Text = FormatStudioShortcutLabel(badge)
                    + " • " + (badge.Hidden ? "Hidden" : "Shown");
                _shortcutBadgeEnabled.Checked = !badge.Hidden;
                _shortcutBadgeEnabled.Enabled = enabled;
                _shortcutStart.Enabled = enabled;
                _shortcutEnd.Enabled = enabled;
                // Clamping to the box range shows an out-of-range timestamp at the nearest bound
                // instead of assigning it raw.
                _shortcutStart.Value = Math.Clamp(
                    TimestampToStudioSeconds(badge.Start100Nanoseconds),
                    _shortcutStart.Minimum,
                    _shortcutStart.Maximum);
                _shortcutEnd.Value = Math.Clamp(
                    TimestampToStudioSeconds(badge.End100NanosecondsExclusive),
                    _shortcutEnd.Minimum,
                    _shortcutEnd.Maximum);
            }
        }
        finally
        {
            _updatingStudioEditors = previousSuppression;
        }
    }

    private static string FormatStudioShortcutLabel(RecordingShortcutBadgeEdit badge)
        => RecordingShortcutPresentationRenderer.FormatKeyLabel(badge);

    private void UpdateSelectedStudioShortcutVisibilityFromEditor()
    {
        // Ignores events raised while the editors are filled or history is being restored. The
        // checkbox means "shown", so hidden is its inverse.
        if (_updatingStudioEditors || _restoringRecordingHistory
            || _shortcutBadgeEnabled is null
            || GetSelectedStudioShortcutBadge() is not { } selected)
        {
            return;
        }
        bool hidden = !_shortcutBadgeEnabled.Checked;
        // An unchanged value returns before RecordRecordingEditMutation, so no empty history step
        // is recorded.
        if (selected.Hidden == hidden)
        {
            return;
        }

        // Called while the old badge list is still current, before _state is replaced.
        RecordRecordingEditMutation();
        // Rebuilds the badge array with only the selected id changed through a record
        // with-expression; every other badge keeps its instance.
        _state = _state.WithShortcutBadges(
            _state.ShortcutBadges.Select(item => item.Id == selected.Id
                ? item with { Hidden = hidden }
                : item).ToArray());
        UpdateStudioTimelineFromState();
        RefreshStudioShortcutInspector();
        QueueStudioPreview();
        _status.Text = hidden
            ? FormatStudioShortcutLabel(selected) + " hidden from preview and export. Its recorded keys are unchanged."
            : FormatStudioShortcutLabel(selected) + " restored to preview and export.";
    }

    /// <summary>
    /// Both boxes are converted and passed on; the edge decides which requested timestamp
    /// ApplyStudioShortcutRange uses.
    /// </summary>
    private void UpdateSelectedStudioShortcutTimingFromEditors(RecordingTimelineRangeEdge edge)
    {
        if (_updatingStudioEditors || _shortcutStart is null || _shortcutEnd is null
            || GetSelectedStudioShortcutBadge() is not { } selected)
        {
            return;
        }
        ApplyStudioShortcutRange(
            selected.Id,
            edge,
            StudioSecondsToTimestamp(_shortcutStart.Value),
            StudioSecondsToTimestamp(_shortcutEnd.Value));
    }

    /// <summary>
    /// Clamps a requested range against the source length. Move keeps the badge length and is not
    /// frame-snapped, while Start and End snap to a frame and keep at least one frame of length.
    /// Any other edge value leaves both times unchanged and takes the early return. For example,
    /// with a 10 s source (100,000,000 ticks) and a 2 s badge, a Move to a requested 9 s pins start
    /// at 8 s and end at 10 s.
    /// </summary>
    private void ApplyStudioShortcutRange(
        Guid badgeId,
        RecordingTimelineRangeEdge edge,
        long requestedStart100Nanoseconds,
        long requestedEnd100Nanoseconds)
    {
        var badge = _state.ShortcutBadges.FirstOrDefault(item => item.Id == badgeId);
        if (badge is null)
        {
            return;
        }
        // The duration is floored at 1, and the minimum length is one frame capped at the
        // duration, so the clamp bounds below stay ordered on very short sources.
        long duration = Math.Max(1L, _source.Duration100Nanoseconds);
        long minimumDuration = Math.Min(StudioFrameDuration100Nanoseconds(), duration);
        long start = badge.Start100Nanoseconds;
        long end = badge.End100NanosecondsExclusive;
        if (edge == RecordingTimelineRangeEdge.Move)
        {
            // A zero-length badge moves as if it were one tick long.
            long clipDuration = Math.Max(1L, end - start);
            // The upper bound is floored at 0 because Math.Clamp throws when min exceeds max. A
            // badge longer than the source is then pinned at 0 and its end cut at the duration.
            start = Math.Clamp(requestedStart100Nanoseconds, 0L, Math.Max(0L, duration - clipDuration));
            end = Math.Min(duration, start + clipDuration);
        }
        else if (edge == RecordingTimelineRangeEdge.Start)
        {
            long snapped = SnapStudioTimestampToFrame(requestedStart100Nanoseconds);
            // The start can move at most to one frame before the end, so the badge never reaches
            // zero length; Max(0, …) keeps the bounds ordered when the end is under one frame.
            start = Math.Clamp(snapped, 0L, Math.Max(0L, end - minimumDuration));
        }
        else if (edge == RecordingTimelineRangeEdge.End)
        {
            long snapped = SnapStudioTimestampToFrame(requestedEnd100Nanoseconds);
            // The lower bound is capped at the duration so it never passes the upper bound, which
            // would make Math.Clamp throw.
            end = Math.Clamp(snapped, Math.Min(duration, start + minimumDuration), duration);
        }
        // Even without a change the inspector is refreshed, so number boxes holding a clamped-away
        // request snap back to the badge's real times.
        if (start == badge.Start100Nanoseconds && end == badge.End100NanosecondsExclusive)
        {
            RefreshStudioShortcutInspector();
            return;
        }

        RecordRecordingEditMutation();
        _state = _state.WithShortcutBadges(_state.ShortcutBadges
            .Select(item => item.Id == badgeId
                ? item with { Start100Nanoseconds = start, End100NanosecondsExclusive = end }
                : item)
            .ToArray());
        // Selecting the badge clears every other selection kind, so only one timeline item is
        // selected at a time.
        _selectedShortcutBadgeId = badgeId;
        _selectedZoomKeyframeId = null;
        _selectedRegionEffectId = null;
        _selectedVideoClipId = null;
        UpdateStudioTimelineFromState();
        RefreshStudioShortcutInspector();
        ShowStudioSelectionInspector();
        QueueStudioPreview();
        // The label comes from the pre-edit badge; the times shown are the clamped results.
        _status.Text = $"{FormatStudioShortcutLabel(badge)} timing updated • {FormatTime(start)} → {FormatTime(end)}.";
    }

    /// <summary>
    /// The indices follow the order of the position choices. Unknown anchors map to 4, the same
    /// BottomCenter fallback as the reverse mapping, so a round trip lands on BottomCenter.
    /// </summary>
    private static int ShortcutAnchorChoiceIndex(RecordingOverlayAnchor anchor) => anchor switch
    {
        RecordingOverlayAnchor.TopLeft => 0,
        RecordingOverlayAnchor.TopCenter => 1,
        RecordingOverlayAnchor.TopRight => 2,
        RecordingOverlayAnchor.BottomLeft => 3,
        RecordingOverlayAnchor.BottomCenter => 4,
        RecordingOverlayAnchor.BottomRight => 5,
        _ => 4
    };

    /// <summary>
    /// Index 4 and any out-of-range index, including -1, give BottomCenter.
    /// </summary>
    private static RecordingOverlayAnchor ShortcutAnchorFromChoiceIndex(int index) => index switch
    {
        0 => RecordingOverlayAnchor.TopLeft,
        1 => RecordingOverlayAnchor.TopCenter,
        2 => RecordingOverlayAnchor.TopRight,
        3 => RecordingOverlayAnchor.BottomLeft,
        5 => RecordingOverlayAnchor.BottomRight,
        _ => RecordingOverlayAnchor.BottomCenter
    };

    /// <summary>
    /// Returns fractional X,Y positions in the 0 to 1 range; unlisted anchors fall back to bottom
    /// center.
    /// </summary>
    private static (double X, double Y) ShortcutAnchorPosition(RecordingOverlayAnchor anchor)
        => anchor switch
        {
            RecordingOverlayAnchor.TopLeft => (0.05, 0.06),
            RecordingOverlayAnchor.TopCenter => (0.5, 0.06),
            RecordingOverlayAnchor.TopRight => (0.95, 0.06),
            RecordingOverlayAnchor.BottomLeft => (0.05, 0.92),
            RecordingOverlayAnchor.BottomRight => (0.95, 0.92),
            _ => (0.5, 0.92)
        };

    /// <summary>
    /// Presentation controls need editing to be enabled and the presentation to be editable; the
    /// three per-badge controls also need a selected badge. Null entries are skipped, so this can
    /// run before the controls are created.
    /// </summary>
    private void SetStudioShortcutEditorsEnabled(bool editingEnabled)
    {
        bool available = editingEnabled && CanEditStudioShortcutPresentation();
        foreach (var control in new Control?[]
        {
            _shortcutEnabled, _shortcutStyleGrid, _shortcutAnimationChips, _shortcutPosition,
            _shortcutSizeSlider, _shortcutHoldSlider, _shortcutSingleKeys, _shortcutModifierOnly, _shortcutRebuild
        })
        {
            if (control is not null)
            {
                control.Enabled = available;
            }
        }
        bool selected = available && GetSelectedStudioShortcutBadge() is not null;
        if (_shortcutBadgeEnabled is not null)
        {
            _shortcutBadgeEnabled.Enabled = selected;
        }
        if (_shortcutStart is not null)
        {
            _shortcutStart.Enabled = selected;
        }
        if (_shortcutEnd is not null)
        {
            _shortcutEnd.Enabled = selected;
        }
    }

    private void SynchronizeStudioShortcutEditorsFromState()
    {
        // The presentation is normalized before any value is copied into a control.
        var presentation = _state.ShortcutPresentation.Normalize();
        bool previousSuppression = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            if (_shortcutEnabled is not null)
            {
                _shortcutEnabled.Checked = presentation.Enabled;
            }
            _shortcutStyleGrid?.SelectId(RecordingKeycapStyles.Resolve(presentation.KeycapStyle));
            if (_shortcutAnimationChips is not null)
            {
                // IndexOf returns -1 when the resolved animation is not in All, and Math.Max turns
                // that into the first chip.
                _shortcutAnimationChips.SelectedIndex = Math.Max(0,
                    RecordingKeystrokeAnimations.All.ToList().IndexOf(
                        RecordingKeystrokeAnimations.Resolve(presentation.Animation)));
            }
            if (_shortcutPosition is not null)
            {
                _shortcutPosition.SelectedIndex = ShortcutAnchorChoiceIndex(presentation.Anchor);
            }
            if (_shortcutSizeSlider is not null)
            {
                _shortcutSizeSlider.Value = Math.Clamp(presentation.SizePercent,
                    _shortcutSizeSlider.Minimum, _shortcutSizeSlider.Maximum);
            }
            if (_shortcutHoldSlider is not null)
            {
                // The hold slider counts twentieths of a second: 1.5 s is 15,000,000 ticks, times
                // 20 over 10,000,000, giving 30 steps.
                int visibleSteps = (int)Math.Round(presentation.VisibleDuration100Nanoseconds * 20.0 / TimeSpan.TicksPerSecond);
                _shortcutHoldSlider.Value = Math.Clamp(visibleSteps,
                    _shortcutHoldSlider.Minimum, _shortcutHoldSlider.Maximum);
            }
            if (_shortcutSingleKeys is not null)
            {
                // An unset option shows as unchecked.
                _shortcutSingleKeys.Checked = presentation.ShowSingleKeys ?? false;
            }
            if (_shortcutModifierOnly is not null)
            {
                _shortcutModifierOnly.Checked = presentation.ShowModifierOnlyCombos ?? false;
            }
            UpdateShortcutSliderLabels();
        }
        finally
        {
            _updatingStudioEditors = previousSuppression;
        }
        // Runs after the flag is restored; it suppresses change events on its own.
        RefreshStudioShortcutInspector();
    }

    private IEnumerable<ModernNumberBox> GetShortcutHistoryNumberBoxes()
        => [_shortcutStart, _shortcutEnd];

    /// <summary>
    /// Returns null for an unknown style index or a tile under 8 px on either side. The buffer gets
    /// a gradient background first: blue rises from left to right (x = width - 1 gives 178), green
    /// rises from top to bottom, and red is strongest at the top right. The keycap sample is then
    /// drawn over it.
    /// </summary>
    private static SkiaSharp.SKBitmap? RenderShortcutStyleTile(int index, int width, int height)
    {
        if (index < 0 || index >= RecordingKeycapStyles.All.Count || width < 8 || height < 8)
        {
            return null;
        }
        int stride = width * 4;
        byte[] bgra = new byte[stride * height];
        for (int y = 0; y < height; y++)
        {
            // Math.Max keeps the divisor at least 1.
            float vertical = (float)y / Math.Max(1, height - 1);
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                float horizontal = (float)x / Math.Max(1, width - 1);
                bgra[row + x * 4] = (byte)(118 + 60 * horizontal);
                bgra[row + x * 4 + 1] = (byte)(78 + 34 * vertical);
                bgra[row + x * 4 + 2] = (byte)(58 + 70 * horizontal * (1 - vertical));
                // Every background pixel is opaque, so its bytes read the same as straight or
                // premultiplied color.
                bgra[row + x * 4 + 3] = 255;
            }
        }
        RecordingShortcutPresentationRenderer.RenderStyleSample(
            bgra, width, height, stride,
            RecordingKeycapStyles.All[index].Id, pressed: false);
        var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(
            width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        // Copies the whole width * 4 * height buffer into the bitmap's pixel memory in one block.
        System.Runtime.InteropServices.Marshal.Copy(
            bgra, 0, bitmap.GetPixels(), bgra.Length);
        return bitmap;
    }

    /// <summary>
    /// Only effects that carry a sketch count here, while SelectedPreviewRegionEffect below returns
    /// the selected effect of any kind.
    /// </summary>
    private RecordingRegionEffect? SelectedSketchEffect()
    {
        if (_selectedRegionEffectId is not Guid id)
        {
            return null;
        }
        return _state.RegionEffects.FirstOrDefault(item => item.Id == id && item.Sketch is not null);
    }

    private RecordingRegionEffect? SelectedPreviewRegionEffect()
    {
        if (_selectedRegionEffectId is not Guid id)
        {
            return null;
        }
        return _state.RegionEffects.FirstOrDefault(item => item.Id == id);
    }

    private void AddSketchRows(Panel card, InspectorRowLayout rows)
    {
        // Chip groups: shape choice here, pen style and exit animation below.
        var shapeCaption = AddInspectorCaption(card, "Shape", 0, 0);
        // The chip index indexes SketchShapes, so the label order must match that array's order;
        // the same holds for the pen and exit chips.
        _sketchShape = NewSketchChips("Sketch shape",
            ["Circle", "Arrow", "Underline", "Box", "Check", "Cross", "Highlight", "Freehand"]);
        _sketchShape.SelectedIndexChanged += (_, _) => OnSketchChip(_sketchShape, index =>
            ChooseSketchShape(SketchShapes[index]));
        card.Controls.Add(_sketchShape);
        AddSketchRow(rows, shapeCaption, _sketchShape, 14);
        var penCaption = AddInspectorCaption(card, "Pen", 0, 0);
        _sketchPen = NewSketchChips("Sketch pen", ["Marker", "Fine", "Highlighter"]);
        _sketchPen.SelectedIndexChanged += (_, _) => OnSketchChip(_sketchPen,
            index => UpdateSketch(style => style with { Pen = SketchPens[index] }));
        card.Controls.Add(_sketchPen);
        AddSketchRow(rows, penCaption, _sketchPen, 8);
        // Color and Redraw share one row.
        _sketchColor = new ModernActionButton(_theme) { Height = 32, Text = "Color", AccessibleName = "Choose sketch color" };
        _sketchColor.Click += (_, _) => ChooseSketchColor();
        _sketchRedraw = new ModernActionButton(_theme) { Height = 32, Text = "Redraw", AccessibleName = "Redraw the sketch with new strokes" };
        // Redraw only assigns a fresh random seed.
        _sketchRedraw.Click += (_, _) => UpdateSketch(style => style with { Seed = Random.Shared.Next() });
        card.Controls.Add(_sketchColor);
        card.Controls.Add(_sketchRedraw);
        rows.AddEvenRow([_sketchColor, _sketchRedraw], StudioCaptionResizeHandleSize, 6,
            null, StudioPopoverBeakWidthDip);
        _sketchRowControls.Add(_sketchColor);
        // Slider and number pairs, each reading and writing one SketchStyle value.
        _sketchRows =
        [
            new("Thickness", 1M, StudioTimelineBarHeightDip, 1M, 0,
                style => style.Thickness, (style, value) => style with { Thickness = value }),
            new("Roughness %", 0M, 200M, 5M, 0,
                style => style.Roughness * 100, (style, value) => style with { Roughness = value / 100 }),
            new("Draw-in (s)", 0M, 3M, 0.05M, 2,
                style => style.DrawIn100Nanoseconds / (double)TimeSpan.TicksPerSecond,
                (style, value) => style with { DrawIn100Nanoseconds = (long)Math.Round(value * TimeSpan.TicksPerSecond) }),
            new("Exit (s)", 0M, 3M, 0.05M, 2,
                style => style.Exit100Nanoseconds / (double)TimeSpan.TicksPerSecond,
                (style, value) => style with { Exit100Nanoseconds = (long)Math.Round(value * TimeSpan.TicksPerSecond) })
        ];
        foreach (var row in _sketchRows)
        {
            AddSketchSliderRow(card, rows, row);
            // The label prefix places the Exit chips directly after the Draw-in row.
            if (row.Label.StartsWith("Draw-in", StringComparison.Ordinal))
            {
                // Exit chips follow the draw-in row.
                var exitCaption = AddInspectorCaption(card, "Exit", 0, 0);
                _sketchExit = NewSketchChips("Sketch exit", ["Fade", "Erase", "Cut"]);
                _sketchExit.SelectedIndexChanged += (_, _) => OnSketchChip(_sketchExit,
                    index => UpdateSketch(style => style with { Exit = SketchExits[index] }));
                card.Controls.Add(_sketchExit);
                AddSketchRow(rows, exitCaption, _sketchExit, 8);
            }
        }
        // Each toggle writes one boolean of the sketch style.
        _sketchBoil = NewTilt3DToggle("Boil", "Sketch lines re-wobble while on screen");
        _sketchBoil.CheckedChanged += (_, _) => OnSketchToggle(_sketchBoil,
            on => UpdateSketch(style => style with { Boil = on }));
        _sketchWavy = NewTilt3DToggle("Wavy", "Wavy underline");
        _sketchWavy.CheckedChanged += (_, _) => OnSketchToggle(_sketchWavy,
            on => UpdateSketch(style => style with { Wavy = on }));
        _sketchDouble = NewTilt3DToggle("Double line", "Underline twice");
        _sketchDouble.CheckedChanged += (_, _) => OnSketchToggle(_sketchDouble,
            on => UpdateSketch(style => style with { DoublePass = on }));
        foreach (var toggle in new[] { _sketchBoil, _sketchWavy, _sketchDouble })
        {
            card.Controls.Add(toggle);
            AddSketchRow(rows, null, toggle, 8);
        }
    }

    private ModernChipRow NewSketchChips(string accessibleName, string[] items)
    {
        var chips = new ModernChipRow { Width = StudioExportCardMinWidthDip, AccessibleName = accessibleName };
        RecordingThemeRoles.SetThemeRole(chips, RecordingThemeRole.Card);
        chips.SetItems(items);
        chips.ApplyTheme(_theme, _theme.Card);
        return chips;
    }

    /// <summary>
    /// Every row control is added to _sketchRowControls.
    /// </summary>
    private void AddSketchRow(InspectorRowLayout rows, ModernTextLabel? caption, Control control,
        int gapBeforeDip)
    {
        rows.AddRow(caption, control, 0, null, gapBeforeDip, FilterCaptionHeightDip, 28);
        _sketchRowControls.Add(control);
    }

    /// <summary>
    /// Adds a captioned row holding a slider and its number box. Both edit the same
    /// <see cref="SketchStyle"/> value, and their edits are recorded as history gestures.
    /// </summary>
    private void AddSketchSliderRow(Panel card, InspectorRowLayout rows, SketchRow row)
    {
        var caption = AddInspectorCaption(card, row.Label, 0, 0);
        var host = new Panel
        {
            Width = StudioExportCardMinWidthDip, Height = 32, BackColor = _theme.Card
        };
        RecordingThemeRoles.SetThemeRole(host, RecordingThemeRole.Card);
        var number = CreateNumberBox(_theme, 186, 0, 74);
        number.Dock = DockStyle.Right;
        number.Minimum = row.Minimum;
        number.Maximum = row.Maximum;
        number.Increment = row.Increment;
        number.DecimalPlaces = row.Decimals;
        // The box starts at the default style's value, clamped into the row range.
        number.Value = Math.Clamp((decimal)row.Read(SketchStyle.Default), row.Minimum, row.Maximum);
        number.AccessibleName = "Sketch " + row.Label;
        // The slider works in whole steps from zero. For Roughness, (200 - 0) / 5 gives 40 steps,
        // and slider value 12 maps to 0 + 12 * 5 = 60 %. The Math.Max floor keeps at least one
        // step.
        var slider = new ModernSlider
        {
            Dock = DockStyle.Fill,
            Minimum = 0,
            Maximum = Math.Max(1, (int)Math.Round((row.Maximum - row.Minimum) / row.Increment)),
            BackColor = _theme.Card,
            TrackColor = _theme.BorderControl,
            FillColor = _theme.AccentIndicator,
            ThumbColor = _theme.Text,
            FocusRingColor = _theme.FocusRing,
            AccessibleName = "Sketch " + row.Label + " slider"
        };
        // Focus entering the box opens a history gesture and leaving it commits the gesture, so
        // typed changes collapse into one undo step.
        number.Enter += (_, _) => BeginRecordingEditHistoryGesture();
        number.Leave += (_, _) => CommitRecordingEditHistoryGesture();
        number.ValueChanged += (_, _) =>
        {
            if (_updatingStudioEditors)
            {
                return;
            }
            UpdateSketch(style => row.Write(style, (double)number.Value));
        };
        // Losing mouse capture ends a drag, which closes the gesture.
        slider.MouseCaptureChanged += (_, _) =>
        {
            if (!slider.Capture)
            {
                CommitRecordingEditHistoryGesture();
            }
        };
        slider.ValueChanged += (_, _) =>
        {
            if (_updatingStudioEditors)
            {
                return;
            }
            // Only a drag with capture opens a gesture; keyboard moves on the slider do not.
            if (slider.Capture)
            {
                BeginRecordingEditHistoryGesture();
            }
            // The slider never writes the style itself. Setting number.Value fires the box's
            // ValueChanged, which calls UpdateSketch, so both controls share one write path.
            number.Value = Math.Clamp(row.Minimum + slider.Value * row.Increment, row.Minimum, row.Maximum);
        };
        // The slider is added before the box, so WinForms docks the right-docked box first and the
        // filling slider takes the remaining width.
        host.Controls.Add(slider);
        host.Controls.Add(number);
        card.Controls.Add(host);
        AddSketchRow(rows, caption, host, 8);
        // The row keeps references to its controls once they are built.
        row.Number = number;
        row.Slider = slider;
        row.Host = host;
        row.Caption = caption;
    }

    private void OnSketchChip(ModernChipRow chips, Action<int> apply)
    {
        // SelectedIndex below 0 means no chip is selected, so there is nothing to apply.
        if (_updatingStudioEditors || chips is null || chips.SelectedIndex < 0)
        {
            return;
        }
        // Committing first keeps any open slider or number gesture separate from this discrete
        // change in history.
        CommitRecordingEditHistoryGesture();
        apply(chips.SelectedIndex);
    }

    private void OnSketchToggle(ModernToggle toggle, Action<bool> apply)
    {
        if (_updatingStudioEditors || toggle is null)
        {
            return;
        }
        // As with the chips, an open gesture is committed before the toggle's value is applied.
        CommitRecordingEditHistoryGesture();
        apply(toggle.Checked);
    }
}
