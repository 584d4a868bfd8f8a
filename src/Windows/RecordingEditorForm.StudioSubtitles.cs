/*
 * Edits the recording's subtitle track from the studio editor. Cue commands (split, merge, delete)
 * and the style, position, size, highlight, font and color controls each build a changed track and
 * pass it to ApplyStudioSubtitles or UpdateStudioSubtitles. A mouse drag on the preview moves the
 * subtitle block up or down and snaps it to guide lines. The drag runs in a fixed order:
 * TryBeginStudioSubtitlePreviewDrag opens a history gesture and records the start offset and
 * pointer, UpdateStudioSubtitlePreviewDrag moves the block from those values, and
 * EndStudioSubtitlePreviewDrag commits the gesture and clears the drag fields.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using System.Drawing;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    private void SplitSelectedStudioSubtitleCue()
    {
        RecordingSubtitleTrack? track = _state.Subtitles;
        RecordingSubtitleCue? target = track is null ? null : ResolveStudioSubtitleTargetCue();
        if (target is null)
        {
            return;
        }

        // The split time is the playhead when the cue is showing at it, otherwise the cue's
        // midpoint. For a cue starting at 10,000,000 with a duration of 4,000,000 (100 ns units),
        // a playhead outside it gives 12,000,000.
        long at = TryCurrentStudioSourceTimestamp(out long playhead) && target.IsVisibleAt(playhead)
            ? playhead
            : target.Start100Nanoseconds + target.Duration100Nanoseconds / 2L;
        (RecordingSubtitleTrack updated, Guid? newId) = track!.SplitCueAt(target.Id, at);
        // A null id means SplitCueAt created no new cue, so the returned track is dropped and only
        // the status text changes.
        if (newId is not { } createdId)
        {
            _status.Text = "This cue has a single word or is too short to split.";
            return;
        }

        ApplyStudioSubtitles(updated, "Cue split.");
        SelectStudioSubtitleCue(createdId, seek: false);
    }

    private void MergeSelectedStudioSubtitleCue()
    {
        RecordingSubtitleTrack? track = _state.Subtitles;
        RecordingSubtitleCue? target = track is null ? null : ResolveStudioSubtitleTargetCue();
        if (target is null)
        {
            return;
        }

        // An index at or past Count - 1 means the target is the last cue, so there is no next cue
        // for MergeWithNext.
        if (track!.IndexOf(target.Id) >= track.Cues.Count - 1)
        {
            _status.Text = "The last cue has nothing after it to merge with.";
            return;
        }

        ApplyStudioSubtitles(track.MergeWithNext(target.Id), "Cue merged with the next one.");
    }

    private void DeleteSelectedStudioSubtitleCue()
    {
        RecordingSubtitleTrack? track = _state.Subtitles;
        RecordingSubtitleCue? target = track is null ? null : ResolveStudioSubtitleTargetCue();
        if (target is null)
        {
            return;
        }

        // The index is read before removal so selection can move to the cue that takes its place.
        // If the last of 5 cues (index 4) is deleted, Clamp(4, 0, 3) selects the new last cue.
        int index = track!.IndexOf(target.Id);
        RecordingSubtitleTrack updated = track.RemoveCue(target.Id);
        ApplyStudioSubtitles(updated, "Subtitle deleted. Undo brings it back.");
        if (updated.Cues.Count > 0)
        {
            SelectStudioSubtitleCue(updated.Cues[Math.Clamp(index, 0, updated.Cues.Count - 1)].Id, seek: false);
        }
    }

    private void OnStudioSubtitleStyleChosen()
    {
        // While _updatingStudioEditors is set, control changes do not write back to the track.
        if (_updatingStudioEditors)
        {
            return;
        }

        string? id = _subtitleStyleGrid?.SelectedId;
        if (id is null)
        {
            return;
        }

        RecordingSubtitleStylePreset preset = RecordingSubtitleStylePresets.Resolve(id);
        // Zeroing the color overrides and clearing HighlightMode lets the preset's values apply.
        // ChooseStudioSubtitleColor treats a color whose alpha byte is 0 as "use the preset".
        UpdateStudioSubtitles(
            track => track with
            {
                StylePresetId = preset.Id,
                TextBgra = 0, BoxBgra = 0, HighlightBgra = 0, HighlightMode = null,
            },
            $"Subtitle style • {preset.Label}. Every cue uses it.");
    }

    private void OnStudioSubtitlePositionChosen()
    {
        if (_updatingStudioEditors || _subtitlePositionChips is not { SelectedIndex: >= 0 } row)
        {
            return;
        }

        // Index 1 maps to middle, 2 to top, and 0 or anything else to bottom. OffsetY is reset so
        // an earlier drag offset does not carry over to the new anchor.
        string anchor = row.SelectedIndex switch { 1 => "middle", 2 => "top", _ => "bottom" };
        UpdateStudioSubtitles(
            track => track with { Anchor = anchor, OffsetY = 0 },
            $"Subtitles sit at the {anchor}.");
    }

    private void OnStudioSubtitleSizeChanged(bool commit)
    {
        if (_updatingStudioEditors || _subtitleSizeSlider is null)
        {
            return;
        }

        // The first non-commit change opens a single history gesture, so a whole slider drag
        // becomes one undo step. The commit event closes that gesture after applying the final
        // value.
        if (!commit && !_subtitleSizeGestureOpen)
        {
            BeginRecordingEditHistoryGesture();
            _subtitleSizeGestureOpen = true;
        }

        int size = _subtitleSizeSlider.Value;
        _subtitleSizeValue.Text = $"{size}%";
        UpdateStudioSubtitles(track => track with { SizePercent = size }, $"Subtitle size {size}%.");
        if (commit && _subtitleSizeGestureOpen)
        {
            _subtitleSizeGestureOpen = false;
            CommitRecordingEditHistoryGesture();
        }
    }

    private void OnStudioSubtitleHighlightChosen()
    {
        if (_updatingStudioEditors || _subtitleHighlightChips is not { SelectedIndex: >= 0 } row)
        {
            return;
        }

        // Index 1 maps to color, 2 to pill, 3 to pop, and anything else to off.
        string mode = row.SelectedIndex switch { 1 => "color", 2 => "pill", 3 => "pop", _ => "off" };
        UpdateStudioSubtitles(
            track => track with { HighlightMode = mode },
            mode == "off" ? "Word highlight off." : $"The spoken word is highlighted ({mode}).");
    }

    private void OnStudioSubtitleFontChosen()
    {
        if (_updatingStudioEditors || _subtitleFontFamily is null)
        {
            return;
        }

        // Inter is stored as a null FontFamily, and any other font is stored by its normalized
        // name.
        string normalized = RecordingIntroScene.NormalizeFontFamilyName(GetChoiceText(_subtitleFontFamily));
        UpdateStudioSubtitles(
            track => track with
            {
                FontFamily = string.Equals(normalized, "Inter", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : normalized,
            },
            $"Subtitle font • {normalized}.");
    }

    private void ChooseStudioSubtitleColor(SubtitleColorSlot slot)
    {
        RecordingSubtitleTrack? track = _state.Subtitles;
        if (track is null)
        {
            return;
        }

        RecordingSubtitleStylePreset preset = RecordingSubtitleStylePresets.Resolve(track.StylePresetId);
        // Each slot uses the track's color when its alpha byte is nonzero, otherwise the preset's.
        // The box slot also falls back to a fixed dark color when the preset's box alpha is zero.
        uint current = slot switch
        {
            SubtitleColorSlot.Box => track.BoxBgra >> 24 != 0 ? track.BoxBgra : preset.BoxBgra >> 24 != 0 ? preset.BoxBgra : 0xC8101014u,
            SubtitleColorSlot.Highlight => track.HighlightBgra >> 24 != 0 ? track.HighlightBgra : preset.HighlightBgra,
            _ => track.TextBgra >> 24 != 0 ? track.TextBgra : preset.TextBgra,
        };
        // The dialog is given a fully opaque version of the color.
        Color drawing = DrawingColorFromBgra(current | 0xFF000000u);
        using EditorColorPickerDialog dialog = new(
            drawing,
            _theme,
            slot switch
            {
                SubtitleColorSlot.Box => "Choose subtitle box color",
                SubtitleColorSlot.Highlight => "Choose spoken-word highlight color",
                _ => "Choose subtitle text color",
            });

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The earlier alpha is kept but raised to at least 1, so the new color has a nonzero alpha
        // and counts as an override. A preset highlight with alpha 0 therefore comes back with
        // alpha 1.
        byte alpha = (byte)Math.Max(1u, current >> 24);
        uint color = BgraFromDrawingColor(dialog.SelectedColor, alpha);
        // Picking a highlight color while the resolved mode is off also switches the mode to
        // "color", so the chosen color shows up.
        UpdateStudioSubtitles(
            value => slot switch
            {
                SubtitleColorSlot.Box => value with { BoxBgra = color },
                SubtitleColorSlot.Highlight => value with
                {
                    HighlightBgra = color,
                    HighlightMode = value.ResolvedHighlightMode == "off" ? "color" : value.HighlightMode,
                },
                _ => value with { TextBgra = color },
            },
            "Subtitle color updated.");
    }

    /// <summary>
    /// The preview's frame size is used when it exists, otherwise the source size. The result is
    /// kept at least 1.
    /// </summary>
    private int PreviewFrameWidth => Math.Max(1, _preview.FrameSize?.Width ?? _source.Width);

    private int PreviewFrameHeight => Math.Max(1, _preview.FrameSize?.Height ?? _source.Height);

    /// <summary>
    /// Returns true only when there is a burned-in track, a current timestamp, a cue showing at
    /// that time and non-empty bounds. The cue can be set even when the result is false. Bounds are
    /// fractions of the frame.
    /// </summary>
    private bool TryGetVisibleStudioSubtitleBounds(out RectangleFNormalized bounds, out RecordingSubtitleCue? cue)
    {
        bounds = default;
        cue = null;
        RecordingSubtitleTrack? track = _state.BurnedInSubtitles;
        if (track is null || !TryCurrentStudioSourceTimestamp(out long timestamp))
        {
            return false;
        }

        cue = track.FindCueAt(timestamp);
        if (cue is null)
        {
            return false;
        }

        bounds = RecordingAuthoredPresentationRenderer.ResolveSubtitleBounds(PreviewFrameWidth, PreviewFrameHeight, timestamp, track);
        return !bounds.IsEmpty;
    }

    /// <summary>
    /// Starts dragging the subtitle block (select tool only) — a single drag is one undo step via
    /// the history gesture — and selects the hit cue. A double-click edits that cue's text instead.
    /// </summary>
    private bool TryBeginStudioSubtitlePreviewDrag(MouseEventArgs eventArgs)
    {
        // The point is mapped without clamping, so a click outside the frame falls outside the
        // bounds and is not treated as a hit.
        if (!_recordingEditingEnabled || _studioToolMode != RecordingEditorToolMode.Select
            || !TryGetVisibleStudioSubtitleBounds(out RectangleFNormalized bounds, out RecordingSubtitleCue? cue)
            || !TryMapPreviewPointToFrameNormalized(eventArgs.Location, clampToFrame: false, out double pointX, out double pointY, front: true)
            || pointX < bounds.X || pointX > bounds.X + bounds.Width
            || pointY < bounds.Y || pointY > bounds.Y + bounds.Height)
        {
            return false;
        }

        SelectStudioSubtitleCue(cue!.Id, seek: false);
        if (eventArgs.Clicks >= 2)
        {
            _subtitleCueList?.BeginEdit(cue.Id);
            return true;
        }

        // The starting offset and pointer Y are saved so each later move adds the pointer's change
        // to the original offset.
        BeginRecordingEditHistoryGesture();
        _subtitlePreviewDragging = true;
        _subtitleDragStartOffset = _state.Subtitles?.OffsetY ?? 0;
        _subtitleDragStartPointerY = pointY;
        // Mouse capture keeps move and up events coming to the preview even when the pointer
        // leaves it.
        _preview.Capture = true;
        _preview.Cursor = Cursors.SizeNS;
        _status.Text = "Drag the subtitles up or down. They snap to the safe-area guides.";
        _preview.Invalidate();
        return true;
    }

    private bool UpdateStudioSubtitlePreviewDrag(Point point)
    {
        // When no drag is active, this only changes the cursor while the Select tool hovers over
        // the block. It returns false everywhere else.
        if (!_subtitlePreviewDragging)
        {
            // Hint the drag affordance while hovering the block with the Select tool.
            if (_studioToolMode == RecordingEditorToolMode.Select
                && TryGetVisibleStudioSubtitleBounds(out RectangleFNormalized hoverBounds, out _)
                && TryMapPreviewPointToFrameNormalized(point, clampToFrame: false, out double hoverX, out double hoverY, front: true)
                && hoverX >= hoverBounds.X && hoverX <= hoverBounds.X + hoverBounds.Width
                && hoverY >= hoverBounds.Y && hoverY <= hoverBounds.Y + hoverBounds.Height)
            {
                _preview.Cursor = Cursors.SizeNS;
                return true;
            }

            return false;
        }

        // During a drag the point is clamped to the frame. A failed mapping still returns true, so
        // the drag stays active.
        if (!TryMapPreviewPointToFrameNormalized(point, clampToFrame: true, out _, out double pointY, front: true)
            || _state.Subtitles is not { } track)
        {
            return true;
        }

        // If the start offset is 0, the pointer started at 0.80 and is now at 0.70, the offset
        // becomes -0.10.
        double offset = _subtitleDragStartOffset + (pointY - _subtitleDragStartPointerY);
        _subtitleSnapGuide = null;

        // Snap so the block's bottom edge meets the 5%/10% guides, its top meets the top guides,
        // or its center meets 50% for a middle caption, at the moment the drag passes over it.
        if (TryCurrentStudioSourceTimestamp(out long timestamp))
        {
            RectangleFNormalized current = RecordingAuthoredPresentationRenderer.ResolveSubtitleBounds(
                PreviewFrameWidth, PreviewFrameHeight, timestamp, track);
            if (!current.IsEmpty)
            {
                // The resolved bounds already include the applied track.OffsetY, so only the
                // difference to the proposed offset moves them.
                double padding = offset - track.OffsetY;
                double top = current.Y + padding;
                double bottom = top + current.Height;
                double center = top + current.Height / 2d;
                (double Edge, double Guide)[] candidates =
                    [(bottom, 0.95d), (bottom, 0.90d), (top, 0.05d), (top, 0.10d), (center, 0.50d)];
                // The first candidate within SubtitleSnapDistance wins. For example, with top 0.86
                // and height 0.08 the bottom is 0.94, and snapping to 0.95 adds 0.01 to the
                // offset.
                foreach ((double edge, double guide) in candidates)
                {
                    if (Math.Abs(edge - guide) <= SubtitleSnapDistance)
                    {
                        offset += guide - edge;
                        _subtitleSnapGuide = guide;
                        break;
                    }
                }
            }
        }

        UpdateStudioSubtitles(
            value => value with { OffsetY = offset },
            string.Empty);
        _preview.Invalidate();
        return true;
    }

    private bool EndStudioSubtitlePreviewDrag(MouseEventArgs eventArgs)
    {
        if (!_subtitlePreviewDragging)
        {
            return false;
        }

        if (eventArgs.Button == MouseButtons.Left)
        {
            // A release with the left button applies the final pointer position once more before
            // the drag state is cleared.
            UpdateStudioSubtitlePreviewDrag(eventArgs.Location);
        }

        _subtitlePreviewDragging = false;
        _subtitleSnapGuide = null;
        _preview.Capture = false;
        // This closes the gesture opened when the drag began, so the whole drag is a single undo
        // step.
        CommitRecordingEditHistoryGesture();
        _preview.Invalidate();
        if (_state.Subtitles is { } track)
        {
            // The offset is shown as a percentage, with "+" added for values of zero or more, for
            // example 0.07 as about +7%.
            _status.Text = $"Subtitles positioned • {track.Anchor} {(track.OffsetY >= 0 ? "+" : string.Empty)}{track.OffsetY:P0}.";
        }

        return true;
    }

    private void DrawStudioSubtitlePreviewGuides(Graphics graphics)
    {
        if (_studioToolMode != RecordingEditorToolMode.Select || !TryGetStudioPreviewFrameBounds(out RectangleF frame))
        {
            return;
        }

        bool hasBounds = TryGetVisibleStudioSubtitleBounds(out RectangleFNormalized bounds, out RecordingSubtitleCue? cue);
        // Outside a drag, guides are drawn only when the cue showing now is the selected cue.
        if (!_subtitlePreviewDragging && (!hasBounds || cue!.Id != _selectedSubtitleCueId))
        {
            return;
        }

        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (_subtitlePreviewDragging)
        {
            // The 5%/10% safe-area insets.
            using Pen lower = new(Color.FromArgb(150, 255, 255, 255), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            using Pen upper = new(Color.FromArgb(170, _theme.Accent), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            DrawGuideRectangle(graphics, frame, 0.05f, lower);
            DrawGuideRectangle(graphics, frame, 0.10f, upper);
            if (_subtitleSnapGuide is { } snap)
            {
                using Pen snapPen = new(_theme.Accent, 2f);
                // The snap fraction is converted to preview pixels. With a frame top of 100, a
                // height of 400 and a snap of 0.95, the line is drawn at y 480.
                float y = frame.Top + (float)snap * frame.Height;
                graphics.DrawLine(snapPen, frame.Left, y, frame.Right, y);
            }
        }

        if (hasBounds && TryMapFrameNormalizedRectToPreview(bounds.X, bounds.Y, bounds.Width, bounds.Height, out RectangleF blockRect, front: true))
        {
            using Pen blockPen = new(_theme.Accent, 1.5f) { DashStyle = _subtitlePreviewDragging ? System.Drawing.Drawing2D.DashStyle.Solid : System.Drawing.Drawing2D.DashStyle.Dot };
            graphics.DrawRectangle(blockPen, blockRect.X, blockRect.Y, blockRect.Width, blockRect.Height);
        }
    }

    /// <summary>
    /// The inset is applied on both sides. An inset of 0.05 on a 1000-pixel-wide frame starts 50
    /// pixels in and leaves a width of 900.
    /// </summary>
    private static void DrawGuideRectangle(Graphics graphics, RectangleF frame, float inset, Pen pen)
    {
        graphics.DrawRectangle(
            pen,
            frame.Left + frame.Width * inset,
            frame.Top + frame.Height * inset,
            frame.Width * (1f - inset * 2f),
            frame.Height * (1f - inset * 2f));
    }
}
