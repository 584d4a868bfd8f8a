/*
 * Declares the small immutable value types the timeline control works with: keyframes tagged with
 * their list position, zoom segments over a time span, accessible-item keys and entries, gaps, and
 * effect row layouts, with times in 100-nanosecond ticks.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;
using WinFormsTextFormatFlags = System.Windows.Forms.TextFormatFlags;
using WinFormsTextRenderer = System.Windows.Forms.TextRenderer;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    private readonly partial record struct TrackRowTops;

    /// <summary>
    /// Keeps each keyframe's position in its source list alongside the keyframe itself.
    /// </summary>
    private readonly record struct IndexedKeyframe(int OriginalIndex, RecordingCameraKeyframe Keyframe);

    private readonly record struct ZoomSegment(
        Guid PrimaryKeyframeId,
        int PrimaryKeyframeIndex,
        long Start100Nanoseconds,
        long End100Nanoseconds,
        double Scale,
        bool IsManual,
        IReadOnlyList<IndexedKeyframe> Keyframes)
    {
        /// <summary>
        /// Repeats the keyframe lookup on every read.
        /// </summary>
        public bool IsAeroBubble => AeroBubble is not null;

        public RecordingAeroBubbleSettings? AeroBubble
        {
            get
            {
                // Copied to a local because a lambda inside a struct cannot capture this.
                var primary = PrimaryKeyframeId;
                // With no match, FirstOrDefault yields a default item whose Keyframe is null, so
                // the result is null.
                return Keyframes.FirstOrDefault(item => item.Keyframe.Id == primary).Keyframe?.AeroBubble?.Normalize();
            }
        }
    }

    /// <summary>
    /// Value equality on Kind and Id lets this act as a lookup key.
    /// </summary>
    private readonly record struct TimelineAccessibleItemKey(RecordingEditorSelectionKind Kind, Guid Id);

    private readonly record struct TimelineAccessibleItem(
        TimelineAccessibleItemKey Key,
        long Start100Nanoseconds,
        long End100Nanoseconds,
        string Name);

    private readonly record struct TimelineGap(long Start100Nanoseconds, long End100Nanoseconds);

    private readonly record struct EffectRowLayout(
        RecordingRegionEffect Effect,
        RectangleF HeaderBounds,
        RectangleF LaneBounds);
}
