/*
 * Gathers the recording's duration and frame duration in 100-nanosecond units, the project
 * timeline, intro scene, edit lists, timeline index and optional selection into one immutable
 * record. As a record it compares by value, but its list members compare by reference, so two
 * snapshots built from separate lists with equal contents are unequal.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed record RecordingEditorTimelineSnapshot(
    long Duration100Nanoseconds,
    long FrameDuration100Nanoseconds,
    RecordingProjectTimeline ProjectTimeline,
    RecordingIntroScene IntroScene,
    IReadOnlyList<RecordingCaptionEdit> Captions,
    IReadOnlyList<RecordingTransitionEdit> Transitions,
    RecordingTimelineIndex TimelineIndex,
    IReadOnlyList<RecordingCameraKeyframe> ZoomKeyframes,
    IReadOnlyList<RecordingShortcutBadgeEdit> ShortcutBadges,
    IReadOnlyList<RecordingRegionEffect> RegionEffects,
    IReadOnlyList<RecordingVideoClip> VideoClips,
    RecordingEditorSelection? Selection)
{
    /// <summary>
    /// Subtitle cues and zoom suggestions default to empty arrays, so readers can iterate them even
    /// when an initializer omits them.
    /// </summary>
    public IReadOnlyList<RecordingSubtitleCue> SubtitleCues { get; init; } = Array.Empty<RecordingSubtitleCue>();

    public IReadOnlyList<RecordingTimelineZoomSuggestion> ZoomSuggestions { get; init; } =
        Array.Empty<RecordingTimelineZoomSuggestion>();

    /// <summary>
    /// Webcam and Audio have no initializer and hold their type's default value unless set at
    /// creation.
    /// </summary>
    public RecordingTimelineWebcamLane Webcam { get; init; }

    public RecordingTimelineAudioLane Audio { get; init; }
}
