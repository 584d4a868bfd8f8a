/*
 * Stores one recording's authored edits and replays them onto a freshly loaded edit state. ApplyTo
 * first checks that the fresh state's source matches the stored Source, and throws if it does not.
 * It then copies each authored value onto that state through its With methods and one with
 * expression. AuthoredState carries the values, and its init-only properties fall back to defaults
 * when they are not set.
 */
namespace GaldaVio.Core;

internal sealed class RecordingEditProjectDocument
{
    /// <summary>
    /// Holds the authored values replayed by ApplyTo; the record is only read here.
    /// </summary>
    private readonly AuthoredState _authored;

    internal RecordingEditProjectDocument(
        RecordingEditSourceInfo source,
        AuthoredState authored)
    {
        // Both arguments are required, so a document can never exist without a source to check
        // against or values to apply.
        Source = source ?? throw new ArgumentNullException(nameof(source));
        _authored = authored ?? throw new ArgumentNullException(nameof(authored));
    }

    public RecordingEditSourceInfo Source { get; }

    /// <summary>
    /// Returns the state built by the chain; freshSourceState itself is passed in only as the
    /// starting point of that chain.
    /// </summary>
    public RecordingEditState ApplyTo(RecordingEditState freshSourceState)
    {
        ArgumentNullException.ThrowIfNull(freshSourceState);
        // Validation runs before any With call, so a mismatched source fails before any value is
        // applied.
        ValidateFreshSource(freshSourceState.Source);
        // PostProcessing and Webcam are set by a with expression on the intermediate result, and
        // the later With calls (Tilt3D through VideoClipOrder) continue from that copy.
        return (freshSourceState
                .WithTrim(
                    _authored.Trim.Start100Nanoseconds,
                    _authored.Trim.End100NanosecondsExclusive)
                .WithMotionBlur(_authored.MotionBlur)
                .WithAudio(_authored.Audio)
                .WithAudioIncluded(_authored.IncludeAudio)
                .WithCanvas(_authored.Canvas)
                .WithVideoOutput(
                    _authored.OutputResolution,
                    _authored.OutputQuality)
                .WithOutputFrameRate(_authored.OutputFrameRate)
                .WithCameraKeyframes(_authored.CameraTrack.Keyframes)
                .WithCameraTrackEnabled(_authored.CameraTrack.Enabled)
                .WithIntro(_authored.Intro)
                .WithVideoStyle(_authored.VideoStyle)
                .WithCaptions(_authored.Captions)
                .WithRegionEffects(_authored.RegionEffects)
                .WithVideoClips(_authored.VideoClips)
                .WithTransitions(_authored.Transitions)
                .WithCursor(_authored.Cursor)
                .WithShortcutPresentation(_authored.ShortcutPresentation)
                .WithShortcutBadges(_authored.ShortcutBadges) with
            {
                PostProcessing = _authored.PostProcessing,
                Webcam = _authored.Webcam
            })
            .WithTilt3D(_authored.Tilt3D)
            .WithDevice(_authored.Device)
            .WithLighting(_authored.Lighting)
            .WithBackground(_authored.Background)
            .WithSubtitles(_authored.Subtitles)
            .WithRedaction(_authored.Redaction)
            .WithOutputAspect(_authored.OutputAspect)
            .WithHandledZoomSuggestions(_authored.HandledZoomSuggestions)
            .WithRippleCuts(_authored.RippleCuts)
            .WithVideoClipOrder(_authored.VideoClipOrder);
    }

    /// <summary>
    /// Treats two sources as the same recording when four things match: their full paths, compared
    /// case-insensitively, their byte sizes and their pixel width and height.
    /// </summary>
    private void ValidateFreshSource(RecordingEditSourceInfo source)
    {
        // GetFullPath resolves relative paths against the current directory, so a relative path
        // and its absolute form compare equal.
        var sourcePath = Path.GetFullPath(source.FilePath);
        var expectedPath = Path.GetFullPath(Source.FilePath);
        if (!string.Equals(
                sourcePath,
                expectedPath,
                StringComparison.OrdinalIgnoreCase) ||
            source.FileSizeBytes != Source.FileSizeBytes ||
            source.Width != Source.Width ||
            source.Height != Source.Height)
        {
            // A path that differs only in letter case still passes this check, but a different
            // size or dimension fails it.
            throw new InvalidDataException(
                "Recording edit project cannot be applied to a different recording source.");
        }
    }

    /// <summary>
    /// The positional parameters must all be supplied, while the init-only properties below may be
    /// omitted.
    /// </summary>
    internal sealed record AuthoredState(
        RecordingTrimRange Trim,
        RecordingTemporalMotionBlurSettings MotionBlur,
        RecordingAudioEditSettings Audio,
        bool IncludeAudio,
        RecordingCanvasEditSettings Canvas,
        RecordingResolutionPreset OutputResolution,
        RecordingQualityPreset OutputQuality,
        int OutputFrameRate,
        RecordingCameraTrack CameraTrack,
        RecordingIntroScene Intro,
        RecordingVideoStyleSnapshot VideoStyle,
        IReadOnlyList<RecordingCaptionEdit> Captions,
        IReadOnlyList<RecordingTransitionEdit> Transitions,
        IReadOnlyList<RecordingRegionEffect> RegionEffects,
        IReadOnlyList<RecordingVideoClip> VideoClips,
        RecordingCursorEditSettings Cursor,
        RecordingShortcutPresentationSettings ShortcutPresentation,
        IReadOnlyList<RecordingShortcutBadgeEdit> ShortcutBadges)
    {
        /// <summary>
        /// When an initializer leaves these out, the default, Off or Legacy values shown here are
        /// applied.
        /// </summary>
        public RecordingPostProcessingSettings PostProcessing { get; init; } =
            RecordingPostProcessingSettings.Default;

        public RecordingWebcamLayer Webcam { get; init; } =
            RecordingWebcamLayer.Default;

        public Tilt3DVideoSettings Tilt3D { get; init; } =
            Tilt3DVideoSettings.Off;

        public DeviceFrameSettings Device { get; init; } =
            DeviceFrameSettings.Off;

        public SceneLighting Lighting { get; init; } = SceneLighting.Off;

        public RecordingBackground Background { get; init; } =
            RecordingBackground.Legacy;

        /// <summary>
        /// Subtitles and Redaction default to null, and ApplyTo passes them on unchanged.
        /// </summary>
        public RecordingSubtitleTrack? Subtitles { get; init; }

        public RecordingRedactionSet? Redaction { get; init; }

        /// <summary>
        /// Without an initializer this holds the default value of RecordingOutputAspect.
        /// </summary>
        public RecordingOutputAspect OutputAspect { get; init; }

        /// <summary>
        /// These lists default to empty arrays rather than null.
        /// </summary>
        public IReadOnlyList<long> HandledZoomSuggestions { get; init; } =
            Array.Empty<long>();

        public IReadOnlyList<RecordingRippleCut> RippleCuts { get; init; } =
            Array.Empty<RecordingRippleCut>();

        public IReadOnlyList<Guid> VideoClipOrder { get; init; }
    }
}
