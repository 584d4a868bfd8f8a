/*
 * Builds the webcam inspector rows of the recording editor and applies their edits. Every row's
 * control writes a modified copy of `_state.Webcam` through `SetStudioWebcam`, which normalizes it
 * and keeps a cornered layer on its corner, then records an undo mutation, stores it, and
 * refreshes the editors, the timeline and the preview. `SynchronizeStudioWebcamEditors` pushes the
 * stored layer back into every control under the `_updatingStudioEditors` guard, so those writes
 * are ignored rather than echoed. The preview also lets the webcam be grabbed and dragged: a hit
 * test starts a drag with an offset and one history gesture, each move clamps the center, and
 * release commits. The timeline's webcam lane is derived from the same layer and its placement
 * plan.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Adds the LUT preset choice, the import and remove buttons, the LUT label and the strength
    /// row, registering them in `_webcamOwnLutRows` so `UpdateStudioWebcamRows` can hide them
    /// together when the look is not `Own`.
    /// </summary>
    private void AddWebcamOwnLutRows(Panel card)
    {
        // The item order is relied on elsewhere: 0 is None, 1 is Imported LUT, and 2 onward are
        // the presets in `RecordingLutPresets.All` order, so preset i sits at index i + 2.
        _webcamLutPreset = AddWebcamChoice(card, "Webcam LUT", 8,
            [
                "None",
                "Imported LUT",
                .. RecordingLutPresets.All.Select(preset => preset.Name)
            ],
            SelectStudioWebcamLutPreset);
        _webcamOwnLutRows.Add(_webcamLutPreset);

        var importLut = AddFilterButton(card, "Import LUT…", () => ImportStudioWebcamLut());
        importLut.AccessibleName = "Import a LUT for the webcam";
        var removeLut = AddFilterButton(card, "Remove LUT",
            () => SetStudioWebcam(_state.Webcam with { LutCube = null, LutName = string.Empty }));
        removeLut.AccessibleName = "Remove the webcam's LUT";
        _webcamRowLayout!.AddEvenRow([importLut, removeLut], gapBeforeDip: 8);
        _webcamOwnLutRows.Add(importLut);

        _webcamLutName = AddWebcamNote(card, StudioWebcamLutLabel(), 6, 20);
        _webcamOwnLutRows.Add(_webcamLutName);
        _webcamOwnLutRows.Add(AddWebcamNumber(card, "LUT strength %", 6, 0, 100,
            layer => layer.LutAmount, (layer, value) => layer with { LutAmount = value }));
    }

    /// <summary>
    /// Creates a themed toggle row whose change handler passes the current layer and the new
    /// checked state to `write`; during synchronization, `SetStudioWebcam` drops the resulting
    /// write.
    /// </summary>
    private ModernToggle AddWebcamToggle(Panel card,
        string text,
        string accessibleName,
        int gapBeforeDip,
        Func<RecordingWebcamLayer, bool, RecordingWebcamLayer> write)
    {
        var toggle = new ModernToggle
        {
            Height = 30,
            Text = text,
            BackColor = _theme.Card,
            ForeColor = _theme.Text,
            Font = AppTypography.CreateCommand(9.0f),
            TrackOffColor = _theme.Button,
            TrackOnColor = _theme.AccentFill,
            FocusBorderColor = _theme.FocusRing,
            ThumbColor = _theme.AccentText,
            AccessibleName = accessibleName
        };
        // `_state.Webcam` is read when the event fires, not when the toggle is built, so the write
        // lands on top of any edits made since.
        toggle.CheckedChanged += (_, _) => SetStudioWebcam(write(_state.Webcam, toggle.Checked));
        card.Controls.Add(toggle);
        _webcamRowLayout!.AddRow(null, toggle, gapBeforeDip: gapBeforeDip);
        return toggle;
    }

    /// <summary>
    /// The accessible name lower-cases the label; for example, "Shape" becomes "Webcam shape".
    /// </summary>
    private ModernChoice AddWebcamChoice(Panel card, string label, int gapBeforeDip, string[] items, Action changed)
    {
        var caption = AddInspectorCaption(card, label, 0, 0);
        var choice = CreateChoice(_theme, 0, 0, StudioExportCardMinWidthDip, "Webcam " + label.ToLowerInvariant());
        choice.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        choice.Items.AddRange(items);
        choice.SelectedIndexChanged += (_, _) => changed();
        card.Controls.Add(choice);
        _webcamRowLayout!.AddRow(caption, choice, gapBeforeDip: gapBeforeDip,
            captionMinimumHeightDip: FilterCaptionHeightDip);
        return choice;
    }

    /// <summary>
    /// Pairs a slider and a number box on the same integer field of the layer. Both start from the
    /// clamped current value and are registered with `read`, so synchronization can refresh them
    /// later.
    /// </summary>
    private Panel AddWebcamNumber(Panel card,
        string label,
        int gapBeforeDip,
        int minimum,
        int maximum,
        Func<RecordingWebcamLayer, int> read,
        Func<RecordingWebcamLayer, int, RecordingWebcamLayer> write)
    {
        var caption = AddInspectorCaption(card, label, 0, 0);
        var control = new Panel
        {
            Width = StudioExportCardMinWidthDip,
            Height = 32,
            BackColor = _theme.Card
        };
        RecordingThemeRoles.SetThemeRole(control, RecordingThemeRole.Card);
        var number = CreateNumberBox(_theme, 186, 0, 74);
        number.Dock = DockStyle.Right;
        number.Minimum = minimum;
        number.Maximum = maximum;
        // The clamp keeps an out-of-range layer value from throwing when assigned; for example,
        // 140 with a 0..100 range shows as 100.
        number.Value = Math.Clamp(read(_state.Webcam), minimum, maximum);
        number.AccessibleName = "Webcam " + label;
        // Focus entry and exit bracket the box's value changes in one edit-history gesture.
        number.Enter += (_, _) => BeginRecordingEditHistoryGesture();
        number.Leave += (_, _) => CommitRecordingEditHistoryGesture();
        number.ValueChanged += (_, _) => SetStudioWebcam(write(_state.Webcam, (int)number.Value));
        var slider = new ModernSlider
        {
            Dock = DockStyle.Fill,
            Minimum = minimum,
            Maximum = maximum,
            Value = Math.Clamp(read(_state.Webcam), minimum, maximum),
            BackColor = _theme.Card,
            TrackColor = _theme.BorderControl,
            FillColor = _theme.AccentIndicator,
            ThumbColor = _theme.Text,
            FocusRingColor = _theme.FocusRing,
            AccessibleName = "Webcam " + label + " slider"
        };
        // A slider drag begins its gesture on the first captured value change and commits it when
        // mouse capture is released. Keyboard changes happen without capture, so they start no
        // gesture here.
        slider.MouseCaptureChanged += (_, _) =>
        {
            if (!slider.Capture) CommitRecordingEditHistoryGesture();
        };
        slider.ValueChanged += (_, _) =>
        {
            // The `_updatingStudioEditors` check stops synchronization from opening a gesture when
            // it sets the slider's value.
            if (slider.Capture && !_updatingStudioEditors) BeginRecordingEditHistoryGesture();
            SetStudioWebcam(write(_state.Webcam, slider.Value));
        };
        // The slider is added before the number box because WinForms docks in reverse order of the
        // collection, so the right-docked box is placed first and the Fill slider takes the
        // remaining width.
        control.Controls.Add(slider);
        control.Controls.Add(number);
        card.Controls.Add(control);
        _webcamRowLayout!.AddRow(caption, control, gapBeforeDip: gapBeforeDip,
            captionMinimumHeightDip: FilterCaptionHeightDip);
        // These lists are what `SynchronizeStudioWebcamEditors` walks to push state back into the
        // controls.
        _webcamNumbers.Add((number, read));
        _webcamSliders.Add((slider, read));
        return control;
    }

    private ModernTextLabel AddWebcamNote(Panel card, string text, int gapBeforeDip, int height)
    {
        var note = new ModernTextLabel
        {
            Text = text,
            Height = height,
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AccessibleName = text
        };
        RecordingThemeRoles.SetThemeRole(
            note,
            RecordingThemeRole.Card,
            RecordingThemeRole.MutedText);
        card.Controls.Add(note);
        _webcamRowLayout!.AddNote(note, gapBeforeDip, height);
        return note;
    }

    private void SetStudioWebcam(RecordingWebcamLayer layer)
    {
        // Edits are ignored while controls are being synchronized, while history is being
        // restored, or while editing is disabled, so none of those paths records a mutation.
        if (_updatingStudioEditors || _restoringRecordingHistory || !_recordingEditingEnabled)
        {
            return;
        }

        // Normalization runs before the equality check, so an edit that normalizes back to the
        // stored layer is a no-op with no undo entry.
        layer = KeepStudioWebcamCorner(layer.Normalize());
        if (layer == _state.Webcam)
        {
            return;
        }

        // Visibility, hidden ranges, and any input of the auto-corner
        // placement change what the timeline draws, so only those redraw it.
        var previous = _state.Webcam;
        // For example, changing only `Size` with auto-corner off on both layers skips the timeline
        // redraw, but with auto-corner on in either layer it redraws. The collections are compared
        // by reference, so a new list with equal contents still counts as a change.
        var layoutChanged = layer.Visible != previous.Visible
            || !ReferenceEquals(layer.HiddenRanges, previous.HiddenRanges)
            || ((layer.AutoCorner || previous.AutoCorner)
                && (layer.AutoCorner != previous.AutoCorner
                    || !ReferenceEquals(layer.CornerPins, previous.CornerPins)
                    || layer.Size != previous.Size
                    || layer.Shape != previous.Shape
                    || layer.CenterX != previous.CenterX
                    || layer.CenterY != previous.CenterY));

        // This runs while `_state` still holds the previous layer.
        RecordRecordingEditMutation();
        _state = _state with { Webcam = layer };
        SynchronizeStudioWebcamEditors();
        if (layoutChanged)
        {
            UpdateStudioTimelineFromState();
        }
        QueueStudioPreview();
        // During a drag the status text is left alone; `EndStudioWebcamDrag` sets its own message
        // when the drag finishes.
        if (!_draggingWebcam)
        {
            _status.Text = layer.Visible
                ? "Webcam updated · original recording unchanged."
                : "Webcam hidden.";
        }
    }

    // A size or shape edit that leaves the center alone keeps a layer that
    // sits on a corner anchored to that same corner.
    private RecordingWebcamLayer KeepStudioWebcamCorner(RecordingWebcamLayer layer)
    {
        var current = _state.Webcam;
        // Applies only when the center is unchanged and the size or shape differs; a move, or an
        // edit touching neither, passes through.
        if (layer.CenterX != current.CenterX || layer.CenterY != current.CenterY
            || (layer.Size == current.Size && layer.Shape == current.Shape))
        {
            return layer;
        }

        // `current` is the layer before the edit, so a layer that sat on a corner is re-anchored
        // with its new size or shape.
        var corner = StudioWebcamCornerIndex(current);
        if (corner > 3)
        {
            return layer;
        }

        var frame = StudioWebcamFrameSize();
        // Index 0 or 2 sets the first flag, and index 0 or 1 sets the second. This matches
        // `WithStudioWebcamAutoCorner`, where the flags are true for a center at or past 0.5 on
        // each axis.
        return layer.AtCorner(corner == 0 || corner == 2, corner <= 1, frame.Width, frame.Height);
    }

    // The frame rectangle the webcam would be drawn at right now — the same
    // effective-position resolution the renderer applies, so the preview,
    // hit-testing, and drag offsets agree with the exported frame.
    private RecordingWebcamRect StudioWebcamBoundsNow(RectangleF frame)
    {
        // Rounding to whole pixels matches the integer sizes the planner and `Bounds` take.
        var width = (int)Math.Round(frame.Width);
        var height = (int)Math.Round(frame.Height);
        // When a timestamp is known, the planner's resolved layer for that moment is used, which
        // may be moved by auto-corner. Otherwise the stored layer is used as it is.
        var layer = TryCurrentStudioSourceTimestamp(out var at)
            ? RecordingWebcamPlacementPlanner.At(_state, _state.Webcam.Normalize(), at, width, height)
                .Layer
            : _state.Webcam;
        return layer.Bounds(width, height);
    }

    private RecordingWebcamLayer WithStudioWebcamAutoCorner(RecordingWebcamLayer layer, bool on)
    {
        if (!on)
        {
            // Turning auto-corner off leaves the position where it is.
            return layer with { AutoCorner = false };
        }

        // Turning it on keeps a layer already on a corner there and otherwise
        // snaps it to the corner of the quadrant its center is in.
        if (StudioWebcamCornerIndex(layer) <= 3)
        {
            return layer with { AutoCorner = true };
        }

        var frame = StudioWebcamFrameSize();
        return layer.AtCorner(layer.CenterX >= 0.5, layer.CenterY >= 0.5, frame.Width, frame.Height)
            with
            {
                AutoCorner = true
            };
    }

    private Size StudioWebcamFrameSize()
    {
        // A frame of 1 pixel or less on either side counts as missing. The source fallback is at
        // least 2×2, so a 0×0 source gives 2×2 and the aspect division in `StudioWebcamLane` never
        // divides by zero.
        var frame = _preview.FrameSize ?? Size.Empty;
        return frame.Width > 1 && frame.Height > 1
            ? frame
            // Source size fallback when the preview has no frame yet.
            : new Size(Math.Max(2, _source.Width), Math.Max(2, _source.Height));
    }

    private void SelectStudioWebcamCorner()
    {
        if (_updatingStudioEditors)
        {
            return;
        }

        // A missing control gives -1. Both that and index 4 (custom) resync the editors, which
        // restores the position choice to the layer's real corner index instead of moving the
        // webcam.
        var corner = _webcamPosition?.SelectedIndex ?? -1;
        if (corner is < 0 or > 3)
        {
            SynchronizeStudioWebcamEditors();
            return;
        }

        var frame = StudioWebcamFrameSize();
        SetStudioWebcam(_state.Webcam.AtCorner(
            corner == 0 || corner == 2,
            corner is 0 or 1,
            frame.Width,
            frame.Height));
    }

    // 0..3 when the layer is on a corner, else 4 — the middle/custom row of
    // the position choice.
    private int StudioWebcamCornerIndex() => StudioWebcamCornerIndex(_state.Webcam);

    /// <summary>
    /// The planner's `CornerOf` is tried first, and a negative result means no exact corner was
    /// found.
    /// </summary>
    private int StudioWebcamCornerIndex(RecordingWebcamLayer layer)
    {
        var frame = StudioWebcamFrameSize();
        var corner = RecordingWebcamPlacementPlanner.CornerOf(layer, frame.Width, frame.Height);
        if (corner >= 0)
        {
            return corner;
        }

        // Also treat a center within 0.002 of a corner position as on that
        // corner.
        for (var i = 0; i < 4; i++)
        {
            // Each candidate corner is rebuilt with `AtCorner` and compared by center. For
            // example, a center 0.001 off the snapped position on both axes still returns that
            // index.
            var snapped = layer.AtCorner(i == 0 || i == 2, i <= 1, frame.Width, frame.Height);
            if (Math.Abs(snapped.CenterX - layer.CenterX) < 0.002
                && Math.Abs(snapped.CenterY - layer.CenterY) < 0.002)
            {
                return i;
            }
        }

        return 4;
    }

    private void SelectStudioWebcamLutPreset()
    {
        if (_updatingStudioEditors)
        {
            return;
        }

        // Index 1, Imported LUT, carries no cube of its own, so selecting it falls through to the
        // resync below and restores the index matching the layer.
        var choice = _webcamLutPreset?.SelectedIndex ?? -1;
        if (choice == 0)
        {
            SetStudioWebcam(_state.Webcam with { LutCube = null, LutName = string.Empty });
            return;
        }

        // The bounds check guards against a selection beyond the current preset list.
        if (choice >= 2 && choice - 2 < RecordingLutPresets.All.Count)
        {
            var preset = RecordingLutPresets.All[choice - 2];
            SetStudioWebcam(_state.Webcam with { LutCube = preset.Cube, LutName = preset.Name });
            return;
        }

        SynchronizeStudioWebcamEditors();
    }

    private int StudioWebcamLutPresetIndex()
    {
        var layer = _state.Webcam;
        if (layer.LutCube == null)
        {
            return 0;
        }

        // A preset matches only when both the name and the cube compare equal. Any other cube,
        // such as an imported one, maps to index 1.
        for (var i = 0; i < RecordingLutPresets.All.Count; i++)
        {
            var preset = RecordingLutPresets.All[i];
            if (layer.LutName == preset.Name && layer.LutCube == preset.Cube)
            {
                return i + 2;
            }
        }

        return 1;
    }

    private string StudioWebcamLutLabel()
    {
        return _state.Webcam.LutCube is not null
            ? "Embedded: " + _state.Webcam.LutName
            : "No LUT selected";
    }

    /// <summary>
    /// This is `async void` so it can be called from a button handler. A cancelled pick returns
    /// null and leaves the layer unchanged.
    /// </summary>
    private async void ImportStudioWebcamLut()
    {
        var imported = await PickStudioLutAsync();
        if (imported is { } lut)
        {
            SetStudioWebcam(_state.Webcam with { LutCube = lut.Cube, LutName = lut.Name });
        }
    }

    private void ChooseStudioWebcamBorderColor()
    {
        using var dialog = new EditorColorPickerDialog(
            DrawingColorFromBgra(_state.Webcam.BorderColorBgra),
            _theme,
            "Choose webcam border color");
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The chosen color is stored fully opaque. A border width of zero is raised to 4 so the
        // new color actually shows.
        var layer = _state.Webcam with { BorderColorBgra = BgraFromDrawingColor(dialog.SelectedColor, 255) };
        SetStudioWebcam(layer.BorderWidth <= 0 ? layer with { BorderWidth = 4 } : layer);
    }

    private void ResetStudioWebcam()
    {
        // Any gesture still open, such as one from a focused number box, is committed first, so
        // the reset is not merged into it.
        CommitRecordingEditHistoryGesture();
        SetStudioWebcam(RecordingWebcamLayer.Default);
    }

    private void SynchronizeStudioWebcamEditors()
    {
        if (_webcamInspectorCard is null)
        {
            return;
        }

        // The previous flag is restored instead of cleared, so a nested call cannot drop an outer
        // caller's guard.
        var previous = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            var layer = _state.Webcam;
            foreach (var pair in _webcamNumbers)
            {
                pair.Editor.Value = Math.Clamp(pair.Read(layer), pair.Editor.Minimum, pair.Editor.Maximum);
            }

            foreach (var pair in _webcamSliders)
            {
                pair.Slider.Value = Math.Clamp(pair.Read(layer), pair.Slider.Minimum, pair.Slider.Maximum);
            }

            _webcamVisible.Checked = layer.Visible;
            _webcamMirror.Checked = layer.Mirror;
            _webcamShape.SelectedIndex = (int)layer.Shape;
            // `StudioWebcamCornerIndex` returns 4 off-corner, which selects the custom row.
            _webcamPosition.SelectedIndex = StudioWebcamCornerIndex();
            // A custom middle position can't be "auto": the toggle only shows
            // on while the layer sits on a corner.
            _webcamAutoCorner.Checked = layer.AutoCorner && StudioWebcamCornerIndex() <= 3;
            _webcamLook.SelectedIndex = (int)layer.Look;
            _webcamLutPreset.SelectedIndex = StudioWebcamLutPresetIndex();
            _webcamLutName.Text = StudioWebcamLutLabel();
            _webcamLutName.AccessibleName = _webcamLutName.Text;
        }
        finally
        {
            _updatingStudioEditors = previous;
        }

        // This runs after the guard is lifted. It re-lays out only if the set of shown rows
        // actually changed.
        UpdateStudioWebcamRows(relayout: true);
    }

    private void UpdateStudioWebcamRows(bool relayout)
    {
        // The tuple is compared with the one last applied, so the rows are hidden or shown and the
        // cards re-laid out only when the shape or look moves across a boundary.
        var rows = (
            RoundnessRelevant: _state.Webcam.Shape != RecordingWebcamShape.Circle,
            OwnLut: _state.Webcam.Look == RecordingWebcamLook.Own);
        if (_webcamRowLayout is null || _webcamRowsShown == rows)
        {
            return;
        }

        _webcamRowsShown = rows;
        _webcamRowLayout!.SetHidden(_webcamRoundnessRow, !rows.RoundnessRelevant);
        foreach (var control in _webcamOwnLutRows)
        {
            _webcamRowLayout.SetHidden(control, !rows.OwnLut);
        }

        if (relayout)
        {
            RelayoutStudioInspectorCards();
        }
    }

    private void SetStudioWebcamEnabled(bool enabled)
    {
        if (_webcamInspectorCard is not null)
        {
            _webcamInspectorCard.Enabled = enabled;
        }
    }

    // The webcam is draggable straight off the preview, so a press on it
    // starts a move instead of a seek. Hit testing covers the frame's true
    // silhouette: the circle's round mask, so its corners aren't clickable.
    private bool TryHitStudioWebcam(Point location)
    {
        // No hit while the card does not exist, the webcam is hidden, editing is off, or the
        // preview has no frame rectangle.
        if (_webcamInspectorCard is null || !_state.Webcam.Visible || !_recordingEditingEnabled
            || !TryGetStudioPreviewFrameBounds(out var frame))
        {
            return false;
        }

        // A webcam faded out at the current moment can't be grabbed.
        if (TryCurrentStudioSourceTimestamp(out var at0) && _state.Webcam.OpacityAt(at0) <= 0)
        {
            return false;
        }

        // `dx` and `dy` are the press position relative to the webcam's center, in preview pixels,
        // measured against where it is drawn at this moment.
        var bounds = StudioWebcamBoundsNow(frame);
        var dx = location.X - frame.Left - bounds.CenterX;
        var dy = location.Y - frame.Top - bounds.CenterY;
        if (Math.Abs(dx) > bounds.Width / 2.0 || Math.Abs(dy) > bounds.Height / 2.0)
        {
            return false;
        }

        // For a circle, half the height is the radius. For example, with 200×200 bounds a press at
        // dx = dy = 80 passes the box test, but 12800 > 10000, so it misses.
        var radius = bounds.Height / 2.0;
        return _state.Webcam.Shape != RecordingWebcamShape.Circle || dx * dx + dy * dy <= radius * radius;
    }

    private bool TryBeginStudioWebcamDrag(Point location)
    {
        if (!TryHitStudioWebcam(location) || !TryGetStudioPreviewFrameBounds(out var frame))
        {
            return false;
        }

        var bounds = StudioWebcamBoundsNow(frame);
        // The grab point is stored as a fraction of the frame. For example, a press 30 px right of
        // center in a 1000 px wide frame gives 0.03, which keeps that point under the cursor while
        // moving.
        _webcamDragOffset = new PointF(
            (float)((location.X - frame.Left - bounds.CenterX) / frame.Width),
            (float)((location.Y - frame.Top - bounds.CenterY) / frame.Height));
        // All the moves of one drag share a single undoable snapshot.
        BeginRecordingEditHistoryGesture();
        _draggingWebcam = true;
        // Capturing the preview keeps move and release events arriving even when the cursor leaves
        // it.
        _preview.Capture = true;
        _preview.Cursor = Cursors.SizeAll;
        ShowStudioInspectorCard(_webcamInspectorCard);
        _status.Text = "Move the webcam anywhere on the video.";
        return true;
    }

    private void UpdateStudioWebcamDrag(Point location)
    {
        if (!TryGetStudioPreviewFrameBounds(out var frame))
        {
            return;
        }

        // The clamp keeps the whole frame on the video. Dragging frees the
        // position from auto-corner.
        var halfWidth = _state.Webcam.Bounds(
            (int)Math.Round(frame.Width),
            (int)Math.Round(frame.Height)).Width / 2.0 / frame.Width;
        var halfHeight = _state.Webcam.Bounds(
            (int)Math.Round(frame.Width),
            (int)Math.Round(frame.Height)).Height / 2.0 / frame.Height;
        var centerX = Math.Clamp(
            (location.X - frame.Left) / frame.Width - _webcamDragOffset.X,
            halfWidth,
            1.0 - halfWidth);
        var centerY = Math.Clamp(
            (location.Y - frame.Top) / frame.Height - _webcamDragOffset.Y,
            halfHeight,
            1.0 - halfHeight);
        SetStudioWebcam(_state.Webcam with { CenterX = centerX, CenterY = centerY, AutoCorner = false });
    }

    private bool EndStudioWebcamDrag(MouseEventArgs eventArgs)
    {
        // Only a left-button release ends the drag; other buttons leave it running.
        if (!_draggingWebcam || eventArgs.Button != MouseButtons.Left)
        {
            return false;
        }

        // The final position is applied while `_draggingWebcam` is still true, so the generic
        // status text is not shown before "Webcam moved."
        UpdateStudioWebcamDrag(eventArgs.Location);
        _draggingWebcam = false;
        _preview.Capture = false;
        CommitRecordingEditHistoryGesture();
        SynchronizeStudioWebcamEditors();
        _status.Text = "Webcam moved.";
        return true;
    }

    // The timeline's webcam lane shows the layer's visibility and hidden
    // ranges; with auto-corner on, the placement plan's stretches show where
    // the planner moves the webcam. No lane without a webcam track.
    private RecordingTimelineWebcamLane? StudioWebcamLane()
    {
        // The existence check is cached in a nullable flag, so the file is probed only while the
        // flag is unset.
        _studioHasWebcamTrack ??= RecordingWebcamFrameSource.Exists(_source.FilePath);
        if (_studioHasWebcamTrack != true)
        {
            return null;
        }

        var webcam = _state.Webcam.Normalize();
        var lane = new RecordingTimelineWebcamLane(webcam.Visible, webcam.HiddenRanges);
        if (webcam.Visible)
        {
            var frame = StudioWebcamFrameSize();
            // The plan is requested only with auto-corner on, using the frame's width-to-height
            // ratio, and its stretches are built from the layer's corner pins.
            var plan = webcam.AutoCorner
                ? RecordingWebcamPlacementPlanner.PlanFor(
                    _state, webcam, (double)frame.Width / frame.Height)
                : null;
            if (plan is not null)
            {
                lane = lane with { Stretches = [.. plan.Stretches(webcam.CornerPins)] };
            }
        }

        return lane;
    }

    // Makes sure the webcam lane is shown, then opens its track popover.
    private void SelectStudioWebcamLane()
    {
        // With no timeline, only the popover opens.
        _studioTimeline?.EnsureWebcamLaneVisible();
        OpenStudioTrackPopover(RecordingTimelineTrackAction.Webcam);
    }

    // The audio lane gets the audio track menu; every other lane the webcam's.
    private void OnStudioLaneMenuRequested(RecordingTimelineLaneMenuRequestedEventArgs request)
    {
        if (request.Lane == RecordingTimelinePartLane.Audio)
        {
            ShowStudioAudioTrackMenu(request);
            return;
        }

        ShowStudioWebcamTrackMenu(request);
    }
}
