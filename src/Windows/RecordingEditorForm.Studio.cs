/*
 * Handles the studio side of the recording editor: moving and recoloring the selected caption,
 * mapping stored enum values to and from choice-list indexes, packing colors into BGRA integers,
 * building inspector cards, switching tools, seeking the timeline and working out zoom phases and
 * frame-snapped durations. Caption edits all follow one order: call RecordRecordingEditMutation,
 * swap the caption into a fresh _state through WithCaptions, reselect it, refresh the inspector,
 * then queue a new preview. Timeline positions are counted in 100-nanosecond ticks, and source
 * times pass through SourceToProjectTimestamp or SourceEndToProjectTimestamp before seeking.
 * _status is checked for null in SetStudioToolMode and SetStudioMotionPlayback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Storage;
using Windows.Storage.Streams;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Moves the selected caption with the arrow keys while the Select tool is active and the
    /// preview host holds focus. Returning false lets other handlers take the key, so Ctrl and Alt
    /// combinations, other keys and a missing selection all pass through.
    /// </summary>
    private bool TryNudgeSelectedStudioCaption(KeyEventArgs eventArgs)
    {
        if (!_recordingEditingEnabled
            || _studioToolMode != RecordingEditorToolMode.Select
            || _studioPreviewHost?.ContainsFocus != true
            || eventArgs.Control
            || eventArgs.Alt
            || eventArgs.KeyCode is not (Keys.Left or Keys.Right or Keys.Up or Keys.Down)
            || _selectedCaptionId is not Guid captionId
            || _state.Captions.FirstOrDefault(item => item.Id == captionId) is not RecordingCaptionEdit caption)
        {
            return false;
        }
        // Caption X and Y are fractions of the frame, so a step is 0.5% of the frame, or 2% with
        // Shift held.
        double unit = eventArgs.Shift ? 0.02 : 0.005;
        double dx = eventArgs.KeyCode switch
        {
            Keys.Left => -unit,
            Keys.Right => unit,
            _ => 0.0
        };
        double dy = eventArgs.KeyCode switch
        {
            Keys.Up => -unit,
            Keys.Down => unit,
            _ => 0.0
        };
        // Each axis is clamped so the caption stays inside the frame, from 0 to 1 minus its size.
        // For example, X 0.88 with Width 0.1 has an upper bound of 0.9, so a Shift+Right step
        // lands on 0.9, not 0.9. Max(0, …) keeps the bound valid when a caption is wider or taller
        // than the frame.
        RecordingCaptionEdit updated = caption with
        {
            X = Math.Clamp(caption.X + dx, 0, Math.Max(0, 1 - caption.Width)),
            Y = Math.Clamp(caption.Y + dy, 0, Math.Max(0, 1 - caption.Height))
        };
        // A caption already pinned at an edge still reports the key as handled, but no edit is
        // recorded and the preview is not refreshed.
        if (updated.X == caption.X && updated.Y == caption.Y)
        {
            return true;
        }
        // Called before _state changes, so the mutation is recorded against the caption as it was
        // before the move.
        RecordRecordingEditMutation();
        _state = _state.WithCaptions(_state.Captions
            .Select(item => item.Id == captionId ? updated : item)
            .ToArray());
        _selectedCaptionId = captionId;
        RefreshStudioCaptionInspector();
        QueueStudioPreview();
        _preview.Invalidate();
        // P1 prints one decimal of a percentage; for example, 0.125 shows as 12.5%.
        _status.Text = $"Caption nudged • X {updated.X:P1} • Y {updated.Y:P1} • {(eventArgs.Shift ? "2%" : "0.5%")} step.";
        return true;
    }

    /// <summary>
    /// Opens the color picker for the selected caption's background or text color. Nothing changes
    /// when no caption is selected or the dialog is cancelled.
    /// </summary>
    private void ChooseSelectedStudioCaptionColor(bool background)
    {
        if (_selectedCaptionId is not Guid captionId
            || _state.Captions.FirstOrDefault(item => item.Id == captionId) is not RecordingCaptionEdit caption)
        {
            return;
        }
        uint current = background ? caption.BackgroundColorBgra : caption.TextColorBgra;
        using var dialog = new EditorColorPickerDialog(
            DrawingColorFromBgra(current),
            _theme,
            background ? "Choose caption background" : "Choose caption text color");
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The alpha byte comes from the existing color rather than the picker, so choosing a new
        // hue keeps the caption's transparency.
        byte alpha = (byte)((current >> 24) & 0xFF);
        uint selectedColor = BgraFromDrawingColor(dialog.SelectedColor, alpha);
        var updated = background
            ? caption with { BackgroundColorBgra = selectedColor }
            : caption with { TextColorBgra = selectedColor };
        RecordRecordingEditMutation();
        _state = _state.WithCaptions(_state.Captions
            .Select(item => item.Id == captionId ? updated : item)
            .ToArray());
        _selectedCaptionId = captionId;
        RefreshStudioCaptionInspector();
        QueueStudioPreview();
        _status.Text = background ? "Caption background color updated." : "Caption text color updated.";
    }

    /// <summary>
    /// After the pre-roll changes, project time no longer matches the same source frame. A
    /// preserved source timestamp is mapped back into project time so the playhead stays on the
    /// same frame. Without one, the current position is clamped to the new project length.
    /// </summary>
    private void RestoreStudioProjectPositionAfterPreRollChange(long? preservedSourceTimestamp)
    {
        if (preservedSourceTimestamp is long sourceTimestamp)
        {
            SeekStudioTimeline(SourceToProjectTimestamp(sourceTimestamp));
            return;
        }

        SeekStudioTimeline(Math.Min(CurrentStudioTimestamp(), ProjectDuration100Nanoseconds()));
    }

    /// <summary>
    /// Position of an intro animation in the intro choice list. KineticWords sits at index 0, and
    /// any value not listed here also maps to 0.
    /// </summary>
    private static int IntroAnimationChoiceIndex(RecordingPresentationAnimation animation) => animation switch
    {
        RecordingPresentationAnimation.FadeRise => 1,
        RecordingPresentationAnimation.Fade => 2,
        RecordingPresentationAnimation.ScaleFade => 3,
        RecordingPresentationAnimation.SlideLeft => 4,
        RecordingPresentationAnimation.None => 5,
        _ => 0
    };

    /// <summary>
    /// Reverses IntroAnimationChoiceIndex. Indexes outside 1 to 5 fall back to KineticWords.
    /// </summary>
    private static RecordingPresentationAnimation IntroAnimationFromChoiceIndex(int index) => index switch
    {
        1 => RecordingPresentationAnimation.FadeRise,
        2 => RecordingPresentationAnimation.Fade,
        3 => RecordingPresentationAnimation.ScaleFade,
        4 => RecordingPresentationAnimation.SlideLeft,
        5 => RecordingPresentationAnimation.None,
        _ => RecordingPresentationAnimation.KineticWords
    };

    /// <summary>
    /// The caption list orders its entries differently from the intro list and uses None at index
    /// 0, so the two mappings cannot be swapped.
    /// </summary>
    private static int CaptionAnimationChoiceIndex(RecordingPresentationAnimation animation) => animation switch
    {
        RecordingPresentationAnimation.Fade => 1,
        RecordingPresentationAnimation.FadeRise => 2,
        RecordingPresentationAnimation.SlideLeft => 3,
        RecordingPresentationAnimation.KineticWords => 4,
        RecordingPresentationAnimation.ScaleFade => 5,
        _ => 0
    };

    /// <summary>
    /// Indexes outside 1 to 5 give None, matching index 0.
    /// </summary>
    private static RecordingPresentationAnimation CaptionAnimationFromChoiceIndex(int index) => index switch
    {
        1 => RecordingPresentationAnimation.Fade,
        2 => RecordingPresentationAnimation.FadeRise,
        3 => RecordingPresentationAnimation.SlideLeft,
        4 => RecordingPresentationAnimation.KineticWords,
        5 => RecordingPresentationAnimation.ScaleFade,
        _ => RecordingPresentationAnimation.None
    };

    /// <summary>
    /// Center sits at index 1, which is also where every value other than Left and Right lands.
    /// </summary>
    private static int CaptionAlignmentChoiceIndex(RecordingCaptionAlignment alignment) => alignment switch
    {
        RecordingCaptionAlignment.Left => 0,
        RecordingCaptionAlignment.Right => 2,
        _ => 1
    };

    private static RecordingCaptionAlignment CaptionAlignmentFromChoiceIndex(int index) => index switch
    {
        0 => RecordingCaptionAlignment.Left,
        2 => RecordingCaptionAlignment.Right,
        _ => RecordingCaptionAlignment.Center
    };

    /// <summary>
    /// Button text is the label followed by the color as hex.
    /// </summary>
    private static string FormatStudioColorButton(string label, uint bgra)
        => $"{label} {FormatStudioColorValue(bgra)}";

    /// <summary>
    /// Prints only the red, green and blue bytes and drops alpha. For example, 0x80FF8000 gives
    /// "#FF8000".
    /// </summary>
    private static string FormatStudioColorValue(uint bgra)
        => $"#{(bgra >> 16) & 0xFF:X2}{(bgra >> 8) & 0xFF:X2}{bgra & 0xFF:X2}";

    /// <summary>
    /// Replaces the top byte, which holds alpha, and keeps the three color bytes.
    /// </summary>
    private static uint WithBgraAlpha(uint bgra, byte alpha)
        => (bgra & 0x00FFFFFF) | ((uint)alpha << 24);

    /// <summary>
    /// Unpacks the integer with alpha in bits 24–31, red in 16–23, green in 8–15 and blue in 0–7.
    /// </summary>
    private static System.Drawing.Color DrawingColorFromBgra(uint bgra)
        => System.Drawing.Color.FromArgb(
            alpha: (byte)((bgra >> 24) & 0xFF),
            red: (byte)((bgra >> 16) & 0xFF),
            green: (byte)((bgra >> 8) & 0xFF),
            blue: (byte)(bgra & 0xFF));

    /// <summary>
    /// Inverse of DrawingColorFromBgra. The alpha argument replaces color.A, so a color from the
    /// picker carries whatever alpha the caller supplies.
    /// </summary>
    private static uint BgraFromDrawingColor(System.Drawing.Color color, byte alpha)
        => ((uint)alpha << 24)
           | ((uint)color.R << 16)
           | ((uint)color.G << 8)
           | color.B;

    /// <summary>
    /// Linear and any value not listed map to index 0.
    /// </summary>
    private static int PresentationEasingChoiceIndex(RecordingPresentationEasing easing) => easing switch
    {
        RecordingPresentationEasing.EaseOutCubic => 1,
        RecordingPresentationEasing.EaseInOutCubic => 2,
        RecordingPresentationEasing.EaseInCubic => 3,
        _ => 0
    };

    /// <summary>
    /// Indexes outside 1 to 3 give Linear.
    /// </summary>
    private static RecordingPresentationEasing PresentationEasingFromChoiceIndex(int index) => index switch
    {
        1 => RecordingPresentationEasing.EaseOutCubic,
        2 => RecordingPresentationEasing.EaseInOutCubic,
        3 => RecordingPresentationEasing.EaseInCubic,
        _ => RecordingPresentationEasing.Linear
    };

    /// <summary>
    /// Builds a themed inspector card 288 wide with a bold heading. The heading starts at fixed
    /// offsets and is placed again in scaled pixels whenever the card resizes.
    /// </summary>
    private Panel CreateInspectorCard(string title, int height)
    {
        var card = new Panel { Width = 288, Height = height, BackColor = _theme.Card, Margin = StudioPad(0, 0, 0, StudioCaptionResizeHandleSize), Padding = Padding.Empty };
        RecordingThemeRoles.SetThemeRole(card, RecordingThemeRole.Card, null);
        var heading = new ModernTextLabel
        {
            Text = title,
            Left = 14,
            Top = StudioCaptionResizeHandleSize,
            Width = 260,
            Height = 24,
            ForeColor = _theme.Text,
            BackColor = _theme.Card,
            Font = AppTypography.CreateHeading(10.5f, System.Drawing.GraphicsUnit.Point),
            AutoEllipsis = true
        };
        RecordingThemeRoles.SetThemeRole(heading, RecordingThemeRole.Card, RecordingThemeRole.Text);
        card.Controls.Add(heading);
        // On each resize the heading width follows the card width, so long titles are cut off with
        // an ellipsis instead of spilling past the card.
        card.Resize += (_, _) =>
        {
            heading.Left = StudioPx(StudioInspectorHeadingXDip - StudioInspectorCardXDip);
            heading.Top = StudioPx(1);
            heading.Width = card.Width - StudioPx(StudioCaptionResizeHandleSize);
            heading.Height = StudioPx(24);
        };
        // Hands StudioMetrics a callback that sets the heading's left edge to 14 in scaled pixels.
        StudioMetrics(() => heading.Left = StudioPx(14));
        return card;
    }

    /// <summary>
    /// Shorthand overload that puts the caption at the default left offset of 14.
    /// </summary>
    private ModernTextLabel AddInspectorCaption(Panel card, string text, int top = 0, int width = 0)
        => AddInspectorCaption(card, text, 14, top, width);

    /// <summary>
    /// Adds a muted, ellipsized caption label to the card and returns it so the caller can move or
    /// retitle it later.
    /// </summary>
    private ModernTextLabel AddInspectorCaption(Panel card, string text, int left, int top, int width)
    {
        var label = new ModernTextLabel
        {
            Text = text,
            Left = left,
            Top = top,
            Width = width,
            Height = StudioPopoverBeakWidthDip,
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = AppTypography.CreateLabel(9f, System.Drawing.GraphicsUnit.Point),
            AutoEllipsis = true
        };
        RecordingThemeRoles.SetThemeRole(label, RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Docking is turned off and the control is anchored top-left, so the Left, Top and Width given
    /// here are the control's final placement on the card. Height is fixed at 30.
    /// </summary>
    private static void ConfigureInspectorNumberBox(ModernNumberBox control, int left, int top, int width)
    {
        control.Dock = DockStyle.None;
        control.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        control.Left = left;
        control.Top = top;
        control.Width = width;
        control.Height = 30;
    }

    /// <summary>
    /// Same placement rules as the number box, also 30 high.
    /// </summary>
    private static void ConfigureInspectorChoice(ModernChoice control, int left, int top, int width)
    {
        control.Dock = DockStyle.None;
        control.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        control.Left = left;
        control.Top = top;
        control.Width = width;
        control.Height = 30;
    }

    /// <summary>
    /// Same placement rules, but toggles are 28 high.
    /// </summary>
    private static void ConfigureInspectorToggle(ModernToggle control, int left, int top, int width)
    {
        control.Dock = DockStyle.None;
        control.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        control.Left = left;
        control.Top = top;
        control.Width = width;
        control.Height = 28;
    }

    /// <summary>
    /// Switches the active preview tool and resets the state that belongs to the old one.
    /// </summary>
    private void SetStudioToolMode(RecordingEditorToolMode mode)
    {
        // Leaving the Zoom tool ends any zoom-focus edit in progress, so it cannot carry over into
        // another tool.
        if (mode != RecordingEditorToolMode.Zoom)
        {
            EndStudioZoomFocusEdit();
        }
        _studioToolMode = mode;
        _preview.Cursor = mode is RecordingEditorToolMode.Select or RecordingEditorToolMode.Transition ? Cursors.Default : CrosshairCursor.For(_preview);
        // Clearing the start of any drag in progress keeps a gesture begun under the old tool from
        // finishing under the new one.
        _interactionStart = null;
        _preview.Invalidate();
        SyncSketchRows();
        RefreshStudioModeIndicator();
        // Cursor, sketch rows and mode indicator still update when _status is null; only the hint
        // text is skipped.
        if (_status is null) return;
        _status.Text = mode switch
        {
            RecordingEditorToolMode.Zoom => "Zoom: click on the video to add a zoom at the playhead, or to set the area of the zoom playing there.",
            RecordingEditorToolMode.Transition => "Transition: drag a tile onto a highlighted clip edge; drag a band to move it.",
            RecordingEditorToolMode.Draw => "Draw: drag on the video to add a " + _sketchDefaults.Shape.ToString().ToLowerInvariant() + " that draws itself on at the playhead.",
            RecordingEditorToolMode.Highlight => "Highlight: drag on the video to add a two-second highlight.",
            RecordingEditorToolMode.Blur => "Blur: drag on the video to add a two-second blur.",
            _ => BuildInitialStatus(_timelineAnalysis)
        };
    }

    /// <summary>
    /// Sends the playback flag to the position display, the status bar and the timeline; any of
    /// them that is null is skipped.
    /// </summary>
    private void SetStudioMotionPlayback(bool active)
    {
        _position?.SetPlayback(active);
        _status?.SetPlayback(active);
        if (_studioTimeline is not null)
        {
            _studioTimeline.MotionPlaybackActive = active;
        }
    }

    /// <summary>
    /// Moves the playhead to a project time clamped between 0 and the project duration.
    /// </summary>
    private void SeekStudioTimeline(long timestamp100Nanoseconds)
    {
        long duration = ProjectDuration100Nanoseconds();
        long clamped = Math.Clamp(timestamp100Nanoseconds, 0, duration);
        // RollNextChange is set only when paused and cleared right after SetStudioPosition, so it
        // covers just this one position change.
        _position.RollNextChange = !_playbackActive;
        SetStudioPosition(clamped);
        _position.RollNextChange = false;
        if (_playbackActive)
        {
            // While playing, the playback anchor is reset to the new position.
            SynchronizePlaybackAnchor(clamped);
        }
        // The preview frame is requested at most one tick before the end, since the duration
        // itself is past the last frame. For example, with a duration of 10,000,000, a seek to
        // 12,000,000 clamps to 10,000,000 and previews 9,999,999.
        QueuePreview(Math.Min(clamped, Math.Max(0, duration - 1)), cancelInFlight: true);
        RefreshStudioZoomToolHintForPlayhead();
    }

    /// <summary>
    /// Jumps to the nearest edit boundary before or after the playhead. Boundaries are collected in
    /// project time from the intro, pre-roll, trim, clips, camera segments, region effects,
    /// shortcut badges and captions.
    /// </summary>
    private void SeekStudioAdjacentEditBoundary(bool forward)
    {
        long sourceDuration = Math.Max(0, _source.Duration100Nanoseconds);
        long duration = Math.Max(0, ProjectDuration100Nanoseconds());
        long current = Math.Clamp(CurrentStudioTimestamp(), 0, duration);
        // The set removes duplicates, so edits that share a time count as one stop.
        var boundaries = new HashSet<long> { 0, duration };
        RecordingProjectTimeline projectTimeline = _state.ProjectTimeline;
        if (projectTimeline.IntroDuration > 0)
        {
            boundaries.Add(Math.Clamp(projectTimeline.IntroDuration, 0, duration));
        }
        if (projectTimeline.PreRollDuration > 0)
        {
            boundaries.Add(Math.Clamp(projectTimeline.PreRollDuration, 0, duration));
        }

        RecordingTrimRange trim = _state.Trim.Normalize(sourceDuration);
        // Exclusive end times use SourceEndToProjectTimestamp, while start times use
        // SourceToProjectTimestamp.
        boundaries.Add(SourceToProjectTimestamp(trim.Start100Nanoseconds));
        boundaries.Add(SourceEndToProjectTimestamp(trim.End100NanosecondsExclusive));
        foreach (RecordingVideoClip clip in _state.VideoClips)
        {
            boundaries.Add(SourceToProjectTimestamp(Math.Clamp(clip.Start100Nanoseconds, 0, sourceDuration)));
            boundaries.Add(SourceEndToProjectTimestamp(Math.Clamp(clip.End100NanosecondsExclusive, 0, sourceDuration)));
        }

        foreach (RecordingCameraSegment segment in _state.CameraTrack.BuildSegments(sourceDuration))
        {
            boundaries.Add(SourceToProjectTimestamp(Math.Clamp(segment.Start100Nanoseconds, 0, sourceDuration)));
            boundaries.Add(SourceToProjectTimestamp(Math.Clamp(segment.End100Nanoseconds, 0, sourceDuration)));
        }

        foreach (RecordingRegionEffect effect in _state.RegionEffects)
        {
            boundaries.Add(SourceToProjectTimestamp(Math.Clamp(effect.Start100Nanoseconds, 0, sourceDuration)));
            boundaries.Add(SourceToProjectTimestamp(Math.Clamp(effect.End100NanosecondsExclusive, 0, sourceDuration)));
        }

        foreach (RecordingShortcutBadgeEdit badge in _state.ShortcutBadges)
        {
            boundaries.Add(SourceToProjectTimestamp(Math.Clamp(badge.Start100Nanoseconds, 0, sourceDuration)));
            boundaries.Add(SourceToProjectTimestamp(Math.Clamp(badge.End100NanosecondsExclusive, 0, sourceDuration)));
        }

        foreach (RecordingCaptionEdit caption in _state.Captions)
        {
            boundaries.Add(SourceToProjectTimestamp(Math.Clamp(caption.Start100Nanoseconds, 0, sourceDuration)));
            boundaries.Add(SourceToProjectTimestamp(Math.Clamp(caption.End100NanosecondsExclusive, 0, sourceDuration)));
        }

        // Only boundaries strictly past the playhead count, with 0 and the duration as fallbacks.
        // For example, with stops {0, 2s, 5s, 10s} and the playhead at 5s, forward goes to 10s and
        // backward goes to 2s.
        long[] ordered = boundaries.OrderBy(value => value).ToArray();
        long destination = forward
            ? ordered.FirstOrDefault(value => value > current, duration)
            : ordered.LastOrDefault(value => value < current, 0);
        SeekStudioTimeline(destination);
        _status.Text = (forward ? "Next" : "Previous") + " edit boundary • " + FormatTime(destination) + ".";
    }

    /// <summary>
    /// Works out the zoom-in, hold and zoom-out times for the segment's primary keyframe. It
    /// returns false when that keyframe is not in the camera track.
    /// </summary>
    private bool TryResolveStudioZoomPhases(RecordingCameraSegment segment, out StudioZoomPhaseDescriptor phases)
    {
        phases = default;
        // Keyframes are sorted by media time, and ties keep their original order, so index
        // neighbours match the order used for handoff checks.
        var ordered = _state.CameraTrack.Keyframes
            .Select((keyframe, originalIndex) => (keyframe, originalIndex))
            .OrderBy(item => item.keyframe.MediaTime100Nanoseconds)
            .ThenBy(item => item.originalIndex)
            .ToArray();
        int primaryIndex = Array.FindIndex(ordered, item => item.keyframe.Id == segment.PrimaryKeyframeId);
        if (primaryIndex < 0)
        {
            return false;
        }
        RecordingCameraKeyframe[] keyframes = ordered.Select(item => item.keyframe).ToArray();
        RecordingCameraKeyframe primary = ordered[primaryIndex].keyframe;

        // By default the zoom-in runs from the primary keyframe for its effective transition
        // duration. For example, a primary at 1s with a 0.5s transition zooms in from 1s to 1.5s.
        RecordingCameraKeyframe start = primary;
        long inStart = primary.MediaTime100Nanoseconds;
        long inEnd = primary.MediaTime100Nanoseconds + primary.EffectiveTransitionDuration100Nanoseconds;
        bool startsHandoff = false;
        // When the previous keyframe hands off into this zoom, the zoom-in starts at that keyframe
        // and finishes at the primary keyframe.
        if (RecordingCameraTrack.IsZoomHandoff(keyframes, primaryIndex - 1))
        {
            start = keyframes[primaryIndex - 1];
            inStart = start.MediaTime100Nanoseconds;
            inEnd = primary.MediaTime100Nanoseconds;
            startsHandoff = true;
        }

        // A reset id that is not in the track gives the default tuple, whose keyframe is null, so
        // it is treated as no reset.
        RecordingCameraKeyframe? reset = segment.ResetKeyframeId is Guid resetId
            ? ordered.FirstOrDefault(item => item.keyframe.Id == resetId).keyframe
            : null;
        // With no reset, the zoom-out starts at whichever is later, the end of the zoom-in or the
        // end of the segment, and has zero length.
        long outStart = reset?.MediaTime100Nanoseconds ?? Math.Max(inEnd, segment.End100Nanoseconds);
        long outEnd = reset is null ? outStart : SafeStudioTransitionEnd(reset);
        bool resetStartsHandoff = false;
        if (reset is not null)
        {
            int resetIndex = Array.FindIndex(ordered, item => item.keyframe.Id == reset.Id);
            resetStartsHandoff = RecordingCameraTrack.IsZoomHandoff(keyframes, resetIndex);
            // When the reset keyframe itself begins a handoff, the zoom-out ends at the next
            // keyframe instead of at the end of the reset's own transition.
            if (resetStartsHandoff)
            {
                outEnd = keyframes[resetIndex + 1].MediaTime100Nanoseconds;
            }
        }
        // The times are forced into order: zoom-in lasts at least one tick, and each later time is
        // no earlier than the one before it.
        phases = new StudioZoomPhaseDescriptor(
            primary.Id,
            start.Id,
            reset?.Id,
            inStart,
            Math.Max(inStart + 1, inEnd),
            Math.Max(inEnd, outStart),
            Math.Max(outStart, outEnd),
            startsHandoff,
            resetStartsHandoff);
        return true;
    }

    /// <summary>
    /// Start is clamped to 0 and the duration to at least one tick. If adding them would overflow,
    /// the result stops at long.MaxValue.
    /// </summary>
    private static long SafeStudioTransitionEnd(RecordingCameraKeyframe keyframe)
    {
        long start = Math.Max(0, keyframe.MediaTime100Nanoseconds);
        long duration = Math.Max(1, keyframe.TransitionDuration100Nanoseconds);
        return start > long.MaxValue - duration ? long.MaxValue : start + duration;
    }

    /// <summary>
    /// Rounds a duration to the nearest whole number of frames, with a minimum of one frame. For
    /// example, with a frame of 333,333 ticks, 500,000 becomes 666,666 and 100,000 becomes 333,333.
    /// </summary>
    private long SnapStudioDuration(long duration100Nanoseconds, bool allowZero = false)
    {
        long frame = Math.Max(1, StudioFrameDuration100Nanoseconds());
        // With allowZero, anything up to half a frame becomes 0. For example, 100,000 against a
        // 333,333-tick frame gives 0.
        if (allowZero && duration100Nanoseconds <= frame / 2)
        {
            return 0;
        }
        long rounded = Math.Max(frame, duration100Nanoseconds);
        // Adding half a frame before the integer division rounds to the nearest frame. The
        // multiply is checked and throws OverflowException if it overflows, while the addition is
        // unchecked.
        return unchecked(checked(Math.Max(1, unchecked(rounded + frame / 2) / frame) * frame));
    }
}
