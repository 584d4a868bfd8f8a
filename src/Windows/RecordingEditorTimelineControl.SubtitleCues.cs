/*
 * Holds the subtitle cues shown in the timeline and the geometry and colours used to paint them.
 * ApplySubtitleSnapshot replaces the cues and drops any selection or drag whose cue has gone. Lane
 * and cue rectangles are derived from the layout and from source timestamps, and a cue being
 * dragged is placed by the private drag range instead of its stored timing. The events let the
 * owner learn of cue selection, retiming, edit and menu requests.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl
{
    public event EventHandler<RecordingTimelineSubtitleCueEventArgs>? SubtitleCueSelected;
    public event EventHandler<RecordingTimelineSubtitleCueEventArgs>? SubtitleCueRetimed;
    public event EventHandler<RecordingTimelineSubtitleCueEventArgs>? SubtitleCueEditRequested;
    public event EventHandler<RecordingTimelineSubtitleCueEventArgs>? SubtitleCueMenuRequested;

    /// <summary>Highlighted subtitle cue; changing it repaints the
    /// control.</summary>
    public Guid? SelectedSubtitleCueId
    {
        get => _selectedSubtitleCueId;
        set
        {
            // Setting the same value again does not repaint.
            if (_selectedSubtitleCueId == value) return;
            _selectedSubtitleCueId = value;
            Invalidate();
        }
    }

    /// <summary>
    /// The lane collapses to zero height, with no gap, when there are no cues.
    /// </summary>
    private int SubtitleLaneHeight => _subtitleCues.Length == 0 ? 0 : _trackHeight;
    private int SubtitleLaneSpan => SubtitleLaneHeight <= 0 ? 0 : SubtitleLaneHeight + LaneGap;

    private void ApplySubtitleSnapshot(IReadOnlyList<RecordingSubtitleCue> cues)
    {
        // Prefer the caller's array; other lists are copied once. Display-only
        // arrays are immutable.
        _subtitleCues = cues as RecordingSubtitleCue[] ?? [.. cues];
        // A selected or dragged cue that is missing from the new snapshot is dropped, so no state
        // refers to an id that no longer exists.
        if (_selectedSubtitleCueId is { } selected &&
            Array.FindIndex(_subtitleCues, cue => cue.Id == selected) < 0)
            _selectedSubtitleCueId = null;
        if (_subtitleDragId is { } dragging &&
            Array.FindIndex(_subtitleCues, cue => cue.Id == dragging) < 0)
            ResetSubtitleDrag();
    }

    /// <summary>
    /// The subtitle lane sits one gap below the zoom lane and spans the video lane's width.
    /// </summary>
    private RectangleF ResolveSubtitleLaneBounds(TimelineLayout layout) =>
        new(layout.VideoBounds.Left, layout.ZoomBounds.Bottom + LaneGap, layout.VideoBounds.Width, SubtitleLaneHeight);

    /// <summary>
    /// Cue rectangles are inset S(3) vertically and kept at least S(3) wide so very short cues stay
    /// visible.
    /// </summary>
    private RectangleF ResolveSubtitleCueBounds(RectangleF lane, long start, long end)
    {
        float left = SourceTimestampToPosition(start, lane), right = SourceTimestampToPosition(end, lane);
        return new RectangleF(
            left,
            lane.Top + S(3f),
            Math.Max(S(3f), right - left),
            Math.Max(1f, lane.Height - S(6f)));
    }

    /// <summary>Returns a private in-progress range without copying timing into
    /// the immutable session snapshot supplied by the owner.</summary>
    private (long Start, long End) ResolveSubtitleDisplayRange(RecordingSubtitleCue cue) =>
        _subtitleDragId == cue.Id && _subtitleDragMode != SubtitleDragMode.None
            ? (_subtitleDragStart, _subtitleDragEnd)
            : (cue.Start100Nanoseconds, cue.End100NanosecondsExclusive);

    /// <summary>
    /// The timeline counts as dark when the panel's bottom colour has a brightness below 0.45.
    /// </summary>
    private bool IsDarkTimeline => _theme.PanelBottom.GetBrightness() < 0.45f;

    /// <summary>
    /// In high contrast mode the caption and subtitle lanes use the shortcut lane colours instead
    /// of their own accents.
    /// </summary>
    private LanePalette ResolveCaptionLanePalette(TimelinePaintColors colors) =>
        SystemInformation.HighContrast
            ? new(colors.ShortcutLaneFill, colors.ShortcutLaneAccent, colors.ShortcutFill, colors.ShortcutText)
            : BuildPalette(IsDarkTimeline ? Color.FromArgb(244, 114, 182) : Color.FromArgb(219, 39, 119));

    private LanePalette ResolveSubtitleLanePalette(TimelinePaintColors colors) =>
        SystemInformation.HighContrast
            ? new(colors.ShortcutLaneFill, colors.ShortcutLaneAccent, colors.ShortcutFill, colors.ShortcutText)
            : BuildPalette(IsDarkTimeline ? Color.FromArgb(45, 212, 191) : Color.FromArgb(13, 148, 136));

    private LanePalette BuildPalette(Color accent)
    {
        // Mix the accent into the canvas; the dark theme uses a stronger mix
        // so the lane stays distinguishable from the background.
        bool dark = IsDarkTimeline;
        Color laneFill = BlendLaneColor(_theme.PanelBottom, accent, dark ? 0.10 : 0.08);
        Color fill = BlendLaneColor(_theme.PanelBottom, accent, dark ? 0.42 : 0.30);
        // Relative luminance of the fill, using Rec. 709 weights on the 0..255 channels; above
        // 0.55 the label text is dark, otherwise light.
        double luminance = (0.2126 * fill.R + 0.7152 * fill.G + 0.0722 * fill.B) / 255;
        return new(laneFill, accent, fill, luminance > 0.55
            ? Color.FromArgb(28, 24, 36) : Color.FromArgb(248, 246, 252));
    }
}
