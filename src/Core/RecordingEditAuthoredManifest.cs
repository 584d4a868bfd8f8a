/*
 * Holds an edited recording's authored settings as one immutable record that System.Text.Json can
 * read and write. The positional members are always written. The init-only properties are optional
 * extras: null or default ones are left out of the JSON, and ones missing from the JSON keep their
 * initializer value or null.
 */
using System;
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

internal sealed record RecordingEditAuthoredManifest(
    RecordingTrimRange Trim,
    RecordingTemporalMotionBlurSettings MotionBlur,
    RecordingAudioEditSettings Audio,
    bool IncludeAudio,
    RecordingCanvasEditSettings Canvas,
    RecordingResolutionPreset OutputResolution,
    RecordingQualityPreset OutputQuality,
    int OutputFrameRate,
    RecordingCameraTrack CameraTrack,
    RecordingEditIntroManifest Intro,
    RecordingVideoStyleSnapshot VideoStyle,
    RecordingCaptionEdit[] Captions,
    RecordingTransitionEdit[] Transitions,
    RecordingRegionEffect[] RegionEffects,
    RecordingVideoClip[] VideoClips,
    RecordingCursorEditSettings Cursor,
    RecordingShortcutPresentationSettings ShortcutPresentation,
    RecordingShortcutBadgeEdit[] ShortcutBadges)
{
    /// <summary>
    /// If the JSON has no value for this, the Default initializer is kept.
    /// </summary>
    public RecordingPostProcessingSettings PostProcessing { get; init; } = RecordingPostProcessingSettings.Default;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecordingWebcamLayer? Webcam { get; init; }

    public Tilt3DVideoSettings Tilt3D { get; init; } = Tilt3DVideoSettings.Off;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DeviceFrameSettings? Device { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SceneLighting? Lighting { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecordingBackground? Background { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecordingSubtitleTrack? Subtitles { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecordingRedactionSet? Redaction { get; init; }

    /// <summary>
    /// This is skipped only when it equals default(RecordingOutputAspect), so any other value is
    /// always written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public RecordingOutputAspect OutputAspect { get; init; }

    /// <summary>
    /// This is omitted only when null. An empty array is still written as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? HandledZoomSuggestions { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecordingRippleCut[]? RippleCuts { get; init; }

    /// <summary>
    /// Like the other nullable arrays, this is left out of the JSON only when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid[]? VideoClipOrder { get; init; }
}
