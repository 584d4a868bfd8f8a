/*
 * Holds the full set of edits made to one recording as an immutable record, and derives from them
 * what playback and export need: the project timeline, the stage background, the active intro and
 * subtitles with cut words removed. Changes go through the With methods, which return copies made
 * with `with` after normalizing their input by clamping, sorting, removing duplicates or
 * reassigning ids. The source duration is the bound that most time ranges are normalized against.
 * A timeline index of clips and transitions is stored alongside the clips and is rebuilt whenever
 * clips, clip order or transitions change. Subtitle projections are memoized in a static weak
 * table keyed on the track instance, so states that share a track also share its projection.
 */
namespace GaldaVio.Core;

/// <summary>
/// Source supplies the duration that trims, captions, badges, cuts and timestamps are clamped
/// against. The constructor does not normalize Trim, so readers such as OutroStart100Nanoseconds
/// and BuildSequenceSegments normalize it again.
/// </summary>
internal sealed record RecordingEditState(
    RecordingEditSourceInfo Source,
    RecordingTrimRange Trim,
    RecordingEditSaveIntent SaveIntent)
{
    public RecordingPostProcessingSettings PostProcessing { get; init; } = RecordingPostProcessingSettings.Default;

    public RecordingWebcamLayer Webcam { get; init; } = RecordingWebcamLayer.Default;

    public RecordingTemporalMotionBlurSettings MotionBlur { get; init; } = RecordingTemporalMotionBlurSettings.High48;

    public Tilt3DVideoSettings Tilt3D { get; init; } = Tilt3DVideoSettings.Off;

    public DeviceFrameSettings Device { get; init; } = DeviceFrameSettings.Off;

    public RecordingDeviceZoomFraming DeviceZoomFraming { get; init; } = RecordingDeviceZoomFraming.Default;

    /// <summary>
    /// True when either the device frame or Tilt 3D is on. WithTilt3D and WithDevice switch the
    /// other effect off, but init can still set both.
    /// </summary>
    public bool Uses3DStage => Device.Enabled || Tilt3D.Enabled;

    /// <summary>
    /// Like CaptionsInFront below, this depends only on whether the device frame is enabled.
    /// </summary>
    public bool ExportsAtSceneSize => Device.Enabled;

    public RecordingBackground StageBackground
    {
        get
        {
            // With no device frame, the stage shows the ordinary canvas background unchanged.
            if (!Device.Enabled) return Background;
            // The backdrop is looked up by the name stored in the device settings, and its Kind
            // picks the branch below.
            var backdrop = DeviceBackdrops.Resolve(Device.Backdrop);
            // Image and Custom backdrops become solid fills, with the top byte of the color forced
            // to 0xFF. Image takes the resolved backdrop's From color, and Custom takes the
            // device's own stored color. Linear and Radial keep a fixed base color and carry the
            // resolved backdrop as DeviceGradient. Any kind not listed falls back to the canvas
            // background.
            return backdrop.Kind switch
            {
                DeviceBackdropKind.Image => new RecordingBackground(
                    RecordingBackgroundKind.Solid, backdrop.From | 0xFF000000),
                DeviceBackdropKind.Custom => new RecordingBackground(
                    RecordingBackgroundKind.Solid, Device.BackdropBgra | 0xFF000000),
                DeviceBackdropKind.Linear or DeviceBackdropKind.Radial => new RecordingBackground(
                        RecordingBackgroundKind.Gradient, 0xFF1B1D24) { DeviceGradient = backdrop },
                DeviceBackdropKind.Transparent => RecordingBackground.Transparent,
                _ => Background,
            };
        }
    }

    public RecordingEditState WithoutStageBackground()
    {
        // Without a device there is no stage backdrop, so the canvas background
        // itself goes transparent; with a device only its backdrop is switched off.
        if (!Device.Enabled) return WithBackground(RecordingBackground.Transparent);
        // Going through WithDevice rather than a plain `with` normalizes the device settings again
        // and applies the Tilt 3D exclusivity check.
        return WithDevice(Device with { Backdrop = "none" });
    }

    /// <summary>
    /// With a device frame, zoom moves the camera only for the InsideDevice zoom style. Without
    /// one, the Tilt 3D CanvasZoom flag decides.
    /// </summary>
    public bool ZoomMovesCamera => Device.Enabled ? Device.Zooms == DeviceZoomStyle.InsideDevice : Tilt3D.CanvasZoom;

    public bool CaptionsInFront => Device.Enabled;

    /// <summary>Optional scene lighting over the video (no-op when off).</summary>
    public SceneLighting Lighting { get; init; } = SceneLighting.Off;

    public RecordingAudioEditSettings Audio { get; init; } = RecordingAudioEditSettings.Default;

    /// <summary>
    /// Defaults to true, and WithAudioIncluded stores the flag as given.
    /// </summary>
    public bool IncludeAudio { get; init; } = true;

    public RecordingCanvasEditSettings Canvas { get; init; } = RecordingCanvasEditSettings.Default;

    public RecordingBackground Background { get; init; } = RecordingBackground.Legacy;

    public RecordingResolutionPreset OutputResolution { get; init; } = RecordingResolutionPreset.Source;

    public RecordingQualityPreset OutputQuality { get; init; } = RecordingQualityPreset.High;

    /// <summary>
    /// Defaults to 60. WithOutputFrameRate clamps to 10–120, but a value set through init is not
    /// clamped.
    /// </summary>
    public int OutputFrameRate { get; init; } = 60;

    /// <summary>
    /// Source-time ranges removed from the output. WithRippleCuts also records each cut's end as a
    /// temporal history reset point.
    /// </summary>
    public IReadOnlyList<RecordingRippleCut> RippleCuts { get; init; } = Array.Empty<RecordingRippleCut>();

    public RecordingOutputAspect OutputAspect { get; init; } = RecordingOutputAspect.Source;

    /// <summary>
    /// WithHandledZoomSuggestions keeps this non-negative, distinct and ascending.
    /// </summary>
    public IReadOnlyList<long> HandledZoomSuggestions { get; init; } = Array.Empty<long>();

    /// <summary>
    /// Source-time points kept inside [0, source duration], distinct and ascending. They are fed by
    /// ripple cut ends and, once an explicit clip order exists, by clip starts.
    /// </summary>
    public IReadOnlyList<long> TemporalHistoryResetTimestamps100Nanoseconds { get; init; } = Array.Empty<long>();

    public RecordingCameraTrack CameraTrack { get; init; } = RecordingCameraTrack.Empty;

    /// <summary>
    /// One scene slot serves as either intro or outro. IsOutro decides whether ProjectTimeline
    /// counts its duration as pre-roll or as post-roll.
    /// </summary>
    public RecordingIntroScene? Intro { get; init; }

    /// <summary>Start of the persisted outro title in final project time. The outro
    /// lives at the end of the timeline, so this is the project's end minus its
    /// duration; returns <see langword="null"/> when there is no enabled outro.</summary>
    public long? OutroStart100Nanoseconds
    {
        get
        {
            // The timeline is built fresh on each read of ProjectTimeline, so it is kept in a
            // local and not rebuilt for the two uses below.
            var timeline = ProjectTimeline;
            // No enabled outro, or a zero-length one, gives a post-roll of 0 and therefore null.
            if (timeline.PostRollDuration <= 0) return null;
            // For example, if the trimmed range maps to a project duration of 200,000,000 and the
            // outro lasts 30,000,000, the outro starts at 170,000,000.
            var trim = Trim.Normalize(Source.Duration100Nanoseconds);
            return timeline.ProjectDurationForSourceRange(trim.Start100Nanoseconds, trim.End100NanosecondsExclusive)
                - timeline.PostRollDuration;
        }
    }

    /// <summary>The enabled intro, or <see langword="null"/>. An intro whose background
    /// comes from the video takes the current custom background, or the canvas
    /// background color when the background is the legacy one.</summary>
    public RecordingIntroScene? ActiveIntro
    {
        get
        {
            var intro = Intro;
            if (intro is null || !intro.IsEnabled)
            {
                return null;
            }

            if (intro.BackgroundSource != "video")
            {
                return intro;
            }

            // A non-legacy canvas background is copied into the returned intro as a custom
            // background. The stored Intro itself is never modified.
            if (!Background.IsLegacy)
            {
                return intro with { BackgroundSource = "custom", Background = Background };
            }

            // The legacy background has no concrete value to copy, so the intro drops its
            // background source and uses the canvas color instead.
            return intro with { BackgroundSource = null, Background = null, BackgroundColorBgra = Canvas.BackgroundColorBgra };
        }
    }

    public RecordingVideoStyleSnapshot? VideoStyle { get; init; }

    public IReadOnlyList<RecordingCaptionEdit> Captions { get; init; } = Array.Empty<RecordingCaptionEdit>();

    public IReadOnlyList<RecordingTransitionEdit> Transitions { get; init; } = Array.Empty<RecordingTransitionEdit>();

    public IReadOnlyList<RecordingRegionEffect> RegionEffects { get; init; } = Array.Empty<RecordingRegionEffect>();

    public IReadOnlyList<RecordingVideoClip> VideoClips { get; init; } = Array.Empty<RecordingVideoClip>();

    public RecordingTimelineIndex TimelineIndex { get; init; } = RecordingTimelineIndex.Empty;

    /// <summary>
    /// Null means clips play in source order, and ProjectTimeline then gets no explicit segments.
    /// WithVideoClipOrder and WithVideoClips keep a non-null order consistent with the current
    /// clips.
    /// </summary>
    public IReadOnlyList<Guid>? VideoClipOrder { get; init; }

    /// <summary>Video clips in explicit sequence order.</summary>
    public IReadOnlyList<RecordingVideoClip> SequencedVideoClips => EnsureTimelineIndex().SequencedClips;

    public RecordingTimelineBounds? TimelineSourceBounds { get; init; }

    public RecordingCursorEditSettings Cursor { get; init; } = RecordingCursorEditSettings.Hidden;

    public IReadOnlyList<RecordingTimelineCursorSample> CursorSamples { get; init; } = Array.Empty<RecordingTimelineCursorSample>();

    public IReadOnlyList<RecordingTimelineMouseButtonEvent> MouseClickEvents { get; init; } = Array.Empty<RecordingTimelineMouseButtonEvent>();

    public RecordingShortcutPresentationSettings ShortcutPresentation { get; init; } = RecordingShortcutPresentationSettings.Hidden;

    public IReadOnlyList<RecordingTimelineKeystrokeEvent> CommandKeyEvents { get; init; } = Array.Empty<RecordingTimelineKeystrokeEvent>();

    public IReadOnlyList<RecordingShortcutBadgeEdit> ShortcutBadges { get; init; } = Array.Empty<RecordingShortcutBadgeEdit>();

    public RecordingTimelineBakedPresentation? BakedPresentation { get; init; }

    /// <summary>
    /// Mirrors the camera track flag, which WithCameraTrackEnabled only allows when keyframes
    /// exist.
    /// </summary>
    public bool SmartZoomEnabled => CameraTrack.Enabled;

    /// <summary>
    /// When key events were supplied, this is the number of presses counted from them; otherwise it
    /// is the count passed to WithTimelineAnalysis, floored at 0.
    /// </summary>
    public int RetainedCommandKeyEventCount { get; init; }

    /// <summary>
    /// Built anew on every read. Pre-roll is an enabled non-outro intro's duration, floored at 0.
    /// The second argument is the longest PrimaryVideoEntrance transition, or 0 when there is none.
    /// For example, entrances of 5,000,000 and 8,000,000 give 8,000,000.
    /// </summary>
    public RecordingProjectTimeline ProjectTimeline => new(
        Intro is { IsEnabled: true, IsOutro: false } intro ? Math.Max(0, intro.Duration100Nanoseconds) : 0,
        Transitions.Where(item => item.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
            .Select(item => Math.Max(0, item.Duration100Nanoseconds)).DefaultIfEmpty(0).Max())
    {
        // An enabled outro adds post-roll, so an enabled intro contributes either pre-roll or
        // post-roll, never both.
        PostRollDuration = Intro is { IsEnabled: true, IsOutro: true } outro ? Math.Max(0, outro.Duration100Nanoseconds) : 0,
        Cuts = RippleCuts,
        Segments = VideoClipOrder is null ? null : BuildSequenceSegments(),
    };

    public static RecordingEditState Create(RecordingEditSourceInfo source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A new project starts as one clip spanning the whole source, with the index built once
        // and stored so that later reads do not rebuild it.
        var clips = new[] { RecordingVideoClip.Full(source.Duration100Nanoseconds) };
        var index = RecordingTimelineIndex.Create(source.Duration100Nanoseconds, clips);
        // The final WithBackground passes the legacy default through the same normalization used
        // for later background edits.
        return new RecordingEditState(
            source,
            RecordingTrimRange.Full(source.Duration100Nanoseconds),
            RecordingEditSaveIntent.KeepOriginal)
        {
            VideoClips = index.SortedClips,
            TimelineIndex = index,
        }.WithBackground(RecordingBackground.Legacy);
    }

    /// <summary>
    /// The requested range is normalized against the source duration before it is stored.
    /// </summary>
    public RecordingEditState WithTrim(long start100Nanoseconds, long end100NanosecondsExclusive)
    {
        return this with
        {
            Trim = new RecordingTrimRange(start100Nanoseconds, end100NanosecondsExclusive)
                .Normalize(Source.Duration100Nanoseconds),
        };
    }

    public RecordingEditState WithSaveIntent(RecordingEditSaveIntent intent)
    {
        return this with { SaveIntent = intent };
    }

    public RecordingEditState WithMotionBlur(RecordingTemporalMotionBlurSettings motionBlur)
    {
        return this with { MotionBlur = motionBlur.Normalize() };
    }

    /// <summary>
    /// A null argument means Off. When Tilt 3D is enabled while a device is on, only the device's
    /// Enabled flag is cleared and its other settings are kept. Turning Tilt 3D off leaves the
    /// device alone.
    /// </summary>
    public RecordingEditState WithTilt3D(Tilt3DVideoSettings tilt3D)
    {
        var normalized = (tilt3D ?? Tilt3DVideoSettings.Off).Normalize();
        var state = this with { Tilt3D = normalized };
        // The two 3D effects are mutually exclusive: turning Tilt 3D on turns the
        // device frame off.
        return state with { Device = normalized.Enabled && Device.Enabled ? Device with { Enabled = false } : Device };
    }

    /// <summary>
    /// A null argument means Off. When this enables a device while Tilt 3D is on, Tilt 3D is
    /// switched off by clearing the Enabled flag of its Base settings. All other tilt settings are
    /// kept.
    /// </summary>
    public RecordingEditState WithDevice(DeviceFrameSettings device)
    {
        var normalized = (device ?? DeviceFrameSettings.Off).Normalize();
        var state = this with { Device = normalized };
        // The same exclusivity from the device side: enabling the device turns Tilt 3D off.
        return state with { Tilt3D = normalized.Enabled && Tilt3D.Enabled ? Tilt3D with { Base = Tilt3D.Base with { Enabled = false } } : Tilt3D };
    }

    /// <summary>Picks a graphic. For a drawn device with a non-identity canvas, the
    /// canvas padding and corner radius are cleared so the frame becomes the edge.</summary>
    public RecordingEditState WithPickedDevice(DeviceFrameSettings device)
    {
        var state = WithDevice(device);
        // The canvas stays as it is when the device is off, when the catalog does not know the id
        // (which counts as not drawn), when the device is not drawn, or when the normalized canvas
        // is already the identity.
        if (!state.Device.Enabled || !(DeviceCatalog.Resolve(state.Device.DeviceId)?.Drawn ?? false)
            || state.Canvas.Normalize().IsIdentity)
        {
            return state;
        }

        // Only padding and corner radius are zeroed. WithCanvas then normalizes the result like
        // any other canvas edit.
        var canvas = state.Canvas;
        canvas = canvas with { PaddingPixels = 0, CornerRadiusPixels = 0 };
        return state.WithCanvas(canvas);
    }

    public RecordingEditState WithLighting(SceneLighting lighting)
    {
        return this with { Lighting = (lighting ?? SceneLighting.Off).Normalize() };
    }

    public RecordingEditState WithAudio(RecordingAudioEditSettings audio)
    {
        return this with { Audio = audio.Normalize() };
    }

    public RecordingEditState WithAudioIncluded(bool includeAudio)
    {
        return this with { IncludeAudio = includeAudio };
    }

    public RecordingEditState WithCanvas(RecordingCanvasEditSettings canvas)
    {
        return this with { Canvas = canvas.Normalize() };
    }

    public RecordingEditState WithBackground(RecordingBackground background)
    {
        // A null background falls back to the legacy one, and the value is normalized before it is
        // stored.
        return this with { Background = ApplyDebugBackgroundOverride((background ?? RecordingBackground.Legacy).Normalize()) };
    }

    private static RecordingBackground ApplyDebugBackgroundOverride(RecordingBackground background) => background;

    /// <summary>
    /// Enum values that are not defined, for example ones cast from arbitrary integers, fall back
    /// to Source resolution and High quality.
    /// </summary>
    public RecordingEditState WithVideoOutput(RecordingResolutionPreset resolution, RecordingQualityPreset quality)
    {
        return this with
        {
            OutputResolution = Enum.IsDefined(resolution) ? resolution : RecordingResolutionPreset.Source,
            OutputQuality = Enum.IsDefined(quality) ? quality : RecordingQualityPreset.High,
        };
    }

    public RecordingEditState WithRippleCuts(IEnumerable<RecordingRippleCut> cuts)
    {
        var normalized = RecordingRippleCut.Normalize(cuts, Source.Duration100Nanoseconds);
        // These are the ends of the cuts being replaced. The reset points they added earlier are
        // removed so that stale cut seams do not pile up.
        var previousEnds = RippleCuts.Select(cut => cut.End100NanosecondsExclusive).ToHashSet();
        // Example: old cuts end at 50 and 90, the resets are {10, 50, 90}, and the new cuts end at
        // 70. After filtering {10} remains, and {10, 70} goes on to be sorted and range-checked.
        var timestamps = TemporalHistoryResetTimestamps100Nanoseconds
            .Where(timestamp => !previousEnds.Contains(timestamp))
            .Concat(normalized.Select(cut => cut.End100NanosecondsExclusive))
            .ToArray();
        // RippleCuts must be set first, because WithTemporalHistoryResetTimestamps filters against
        // the source duration and replaces the whole list.
        return (this with { RippleCuts = normalized }).WithTemporalHistoryResetTimestamps(timestamps);
    }

    public RecordingEditState WithHandledZoomSuggestions(IEnumerable<long>? starts)
    {
        // Null clears the list. Negative starts are dropped and duplicates removed, and the rest
        // is sorted ascending.
        var next = this with { HandledZoomSuggestions = starts?.Where(start => start >= 0).Distinct().Order().ToArray() ?? [] };
        return next;
    }

    public RecordingEditState WithOutputAspect(RecordingOutputAspect aspect)
    {
        return this with { OutputAspect = Enum.IsDefined(aspect) ? aspect : RecordingOutputAspect.Source };
    }

    public RecordingEditState WithOutputFrameRate(int frameRate)
    {
        // For example, 144 becomes 120 and 5 becomes 10.
        return this with { OutputFrameRate = Math.Clamp(frameRate, 10, 120) };
    }

    /// <summary>
    /// Keeps points inside [0, duration], ends included, with no duplicates and in ascending order.
    /// With a duration of 100, {-1, 40, 40, 100, 120} becomes {40, 100}.
    /// </summary>
    public RecordingEditState WithTemporalHistoryResetTimestamps(IReadOnlyList<long> resetTimestamps100Nanoseconds)
    {
        ArgumentNullException.ThrowIfNull(resetTimestamps100Nanoseconds);
        return this with
        {
            TemporalHistoryResetTimestamps100Nanoseconds = resetTimestamps100Nanoseconds
                .Where(timestamp => timestamp >= 0 && timestamp <= Source.Duration100Nanoseconds)
                .Distinct()
                .OrderBy(timestamp => timestamp)
                .ToArray(),
        };
    }

    /// <summary>
    /// Replaces all data derived from analysis in one step. The camera track is rebuilt from the
    /// suggestions, dropping existing keyframes. Cursor settings are reset to defaults chosen by
    /// whether samples and clicks exist. Badges are rebuilt from the key events, so earlier badge
    /// edits are lost.
    /// </summary>
    public RecordingEditState WithTimelineAnalysis(
        IReadOnlyList<RecordingTimelineZoomKeyframe> smartZoomSuggestions,
        int retainedCommandKeyEventCount,
        RecordingTimelineBounds? timelineSourceBounds = null,
        IReadOnlyList<RecordingTimelineCursorSample>? cursorSamples = null,
        IReadOnlyList<RecordingTimelineMouseButtonEvent>? mouseClickEvents = null,
        RecordingTimelineBakedPresentation? bakedPresentation = null,
        RecordingTimelinePresentationIntentFlags presentationIntent = RecordingTimelinePresentationIntentFlags.None,
        IReadOnlyList<RecordingTimelineKeystrokeEvent>? commandKeyEvents = null)
    {
        ArgumentNullException.ThrowIfNull(smartZoomSuggestions);
        // Key events are normalized first, because the number of presses counted from them decides
        // whether shortcuts default to shown.
        var normalizedCommandKeyEvents = NormalizeCommandKeyEvents(commandKeyEvents);
        var retainedCommandKeyCount = RecordingKeystrokeComboBuilder.CountPresses(normalizedCommandKeyEvents);
        // Only the Enabled value of these defaults is used. The other shortcut presentation
        // settings already on this state are kept.
        var shortcutDefaults = RecordingShortcutPresentationSettings.CreateDefault(retainedCommandKeyCount > 0, bakedPresentation);
        var normalizedShortcutPresentation = ShortcutPresentation.Normalize() with { Enabled = shortcutDefaults.Enabled };
        // The badges are built with the presentation after its Enabled flag has been overridden,
        // so they match what is stored below.
        var normalizedShortcutBadges = MaterializeShortcutBadges(normalizedCommandKeyEvents, normalizedShortcutPresentation);
        // Cursor samples and click events are copied into new arrays, so later changes to the
        // caller's lists do not reach this state.
        var next = this with
        {
            CameraTrack = RecordingCameraTrack.FromTimelineSuggestions(
                smartZoomSuggestions,
                timelineSourceBounds,
                Source.Duration100Nanoseconds),
            RetainedCommandKeyEventCount = commandKeyEvents is null
                ? Math.Max(0, retainedCommandKeyEventCount)
                : retainedCommandKeyCount,
            TimelineSourceBounds = timelineSourceBounds,
            CursorSamples = cursorSamples?.ToArray() ?? Array.Empty<RecordingTimelineCursorSample>(),
            MouseClickEvents = mouseClickEvents?.ToArray() ?? Array.Empty<RecordingTimelineMouseButtonEvent>(),
            CommandKeyEvents = normalizedCommandKeyEvents,
            ShortcutBadges = normalizedShortcutBadges,
            BakedPresentation = bakedPresentation,
            Cursor = RecordingCursorEditSettings.CreateDefault(
                cursorSamples is not null && cursorSamples.Count > 0,
                mouseClickEvents is not null && mouseClickEvents.Count > 0,
                bakedPresentation,
                presentationIntent),
            ShortcutPresentation = normalizedShortcutPresentation,
        };
        return next;
    }

    public RecordingEditState WithCursor(RecordingCursorEditSettings cursor)
    {
        return this with { Cursor = cursor.Normalize() };
    }

    public RecordingEditState WithIntro(RecordingIntroScene? intro)
    {
        // Null clears the scene; otherwise it is normalized before it is stored.
        return this with { Intro = intro?.Normalize() };
    }

    public RecordingEditState WithVideoStyle(RecordingVideoStyleSnapshot? style)
    {
        return this with { VideoStyle = style?.Normalize() };
    }

    /// <summary>
    /// Each caption is clamped to the source. A repeated id gets a fresh Guid, and the first
    /// occurrence keeps its id. Order is by start, with input position breaking ties. For example,
    /// A(start 5), B(start 2, same id as A) and C(start 5) give B a new id and the order B, A, C.
    /// </summary>
    public RecordingEditState WithCaptions(IReadOnlyList<RecordingCaptionEdit> captions)
    {
        ArgumentNullException.ThrowIfNull(captions);
        var usedIds = new HashSet<Guid>();
        var normalizedCaptions = captions
            .Select((item, index) => (Item: item.Normalize(Source.Duration100Nanoseconds), Index: index))
            .Select(item =>
            {
                var normalized = item.Item;
                // HashSet.Add returns false for an id already seen, which is how duplicates are
                // detected. The replacement id is recorded too, so a later caption cannot reuse
                // it.
                if (!usedIds.Add(normalized.Id))
                {
                    normalized = normalized with { Id = Guid.NewGuid() };
                    usedIds.Add(normalized.Id);
                }

                return (Item: normalized, item.Index);
            })
            .OrderBy(item => item.Item.Start100Nanoseconds)
            .ThenBy(item => item.Index)
            .Select(item => item.Item)
            .ToArray();
        return this with { Captions = normalizedCaptions };
    }

    /// <summary>
    /// The stored list is taken from the index rather than from the argument, so Transitions and
    /// TimelineIndex always come from the same pass.
    /// </summary>
    public RecordingEditState WithTransitions(IReadOnlyList<RecordingTransitionEdit> transitions)
    {
        ArgumentNullException.ThrowIfNull(transitions);
        // EnsureTimelineIndex supplies an index even on a state that lacks one, so the transitions
        // are resolved against the current clips.
        var index = EnsureTimelineIndex().WithTransitions(transitions);
        return this with { Transitions = index.Transitions, TimelineIndex = index };
    }

    /// <summary>
    /// Resolves all supported transition boundaries on the current deterministic timeline.
    /// </summary>
    public IReadOnlyList<RecordingResolvedTransitionBoundary> ResolveTransitionBoundaries()
        => EnsureTimelineIndex().Boundaries;

    /// <summary>
    /// Resolves one transition edit to its boundary on the timeline. Unsupported
    /// transitions return <see langword="false"/>.
    /// </summary>
    public bool TryResolveTransitionBoundary(
        RecordingTransitionEdit transition,
        out RecordingResolvedTransitionBoundary boundary)
    {
        ArgumentNullException.ThrowIfNull(transition);
        // Unsupported transitions get the default boundary and false without the index being
        // consulted.
        if (!RecordingTransitionEdit.IsSupported(transition))
        {
            boundary = default;
            return false;
        }

        return EnsureTimelineIndex().TryResolveBoundary(transition, out boundary);
    }

    public bool TryResolveTransitionBoundary(
        RecordingTransitionBoundaryKind boundaryKind,
        Guid? targetClipId,
        out RecordingResolvedTransitionBoundary boundary)
        => EnsureTimelineIndex().TryResolveBoundary(boundaryKind, targetClipId, out boundary);

    public RecordingEditState WithTransitionBoundary(
        Guid transitionId,
        RecordingTransitionBoundaryKind boundaryKind,
        Guid? targetClipId)
    {
        // An empty id cannot match a transition, so the same instance is returned unchanged.
        if (transitionId == Guid.Empty)
        {
            return this;
        }

        var current = Transitions.FirstOrDefault(item => item.Id == transitionId);
        // An unknown transition or a boundary that cannot be resolved also returns this state
        // unchanged.
        if (current is null || !TryResolveTransitionBoundary(boundaryKind, targetClipId, out var boundary))
        {
            return this;
        }

        // The boundary is retargeted, and the duration is capped at the boundary's maximum. For
        // example, a duration of 10,000,000 against a maximum of 6,000,000 becomes 6,000,000.
        var normalized = current with
        {
            BoundaryKind = boundary.BoundaryKind,
            TargetClipId = boundary.TargetClipId,
            Duration100Nanoseconds = Math.Min(
                current.Duration100Nanoseconds,
                boundary.MaximumDuration100Nanoseconds),
        };
        // The edited transition is appended after the others, and WithTransitions reindexes the
        // whole set.
        return WithTransitions(Transitions.Where(item => item.Id != transitionId).Append(normalized).ToArray());
    }

    public RecordingTransitionEdit? ResolveTransitionAtBoundary(
        RecordingTransitionBoundaryKind boundaryKind,
        Guid? targetClipId)
        => EnsureTimelineIndex().ResolveTransitionAtBoundary(boundaryKind, targetClipId);

    public RecordingEditState WithShortcutPresentation(RecordingShortcutPresentationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var normalized = settings.Normalize();
        var previous = ShortcutPresentation.Normalize();
        var next = this with { ShortcutPresentation = normalized };
        // Badges are rewritten only when the visible duration changes, each clamped to the source.
        // Other presentation changes leave hand-edited badges as they are.
        if (normalized.VisibleDuration100Nanoseconds != previous.VisibleDuration100Nanoseconds)
        {
            next = next with
            {
                ShortcutBadges = ShortcutBadges
                    .Select(item => item.WithVisibleDuration(
                        normalized.VisibleDuration100Nanoseconds,
                        Source.Duration100Nanoseconds))
                    .ToArray(),
            };
        }

        return next;
    }

    /// <summary>
    /// Replacing the key events rebuilds every badge from them, discarding edits to the badges.
    /// </summary>
    public RecordingEditState WithCommandKeyEvents(IReadOnlyList<RecordingTimelineKeystrokeEvent> commandKeyEvents)
    {
        ArgumentNullException.ThrowIfNull(commandKeyEvents);
        var normalized = NormalizeCommandKeyEvents(commandKeyEvents);
        var retainedCommandKeyCount = RecordingKeystrokeComboBuilder.CountPresses(normalized);
        // This can switch the shortcut presentation off but never on. Enabled survives only if it
        // was already set and at least one press remains.
        return this with
        {
            CommandKeyEvents = normalized,
            ShortcutBadges = MaterializeShortcutBadges(normalized, ShortcutPresentation.Normalize()),
            RetainedCommandKeyEventCount = retainedCommandKeyCount,
            ShortcutPresentation = ShortcutPresentation with
            {
                Enabled = ShortcutPresentation.Enabled && retainedCommandKeyCount > 0,
            },
        };
    }

    /// <summary>
    /// Follows the same rules as WithCaptions: each badge is clamped to the source, a repeated id
    /// gets a fresh Guid, and order is by start with input position breaking ties.
    /// </summary>
    public RecordingEditState WithShortcutBadges(IReadOnlyList<RecordingShortcutBadgeEdit> shortcutBadges)
    {
        ArgumentNullException.ThrowIfNull(shortcutBadges);
        var usedIds = new HashSet<Guid>();
        var normalized = shortcutBadges
            .Select((item, index) => (Item: item.Normalize(Source.Duration100Nanoseconds), Index: index))
            .Select(item =>
            {
                var value = item.Item;
                if (!usedIds.Add(value.Id))
                {
                    value = value with { Id = Guid.NewGuid() };
                    usedIds.Add(value.Id);
                }

                return (Item: value, item.Index);
            })
            .OrderBy(item => item.Item.Start100Nanoseconds)
            .ThenBy(item => item.Index)
            .Select(item => item.Item)
            .ToArray();
        return this with { ShortcutBadges = normalized };
    }

    /// <summary>
    /// The current Enabled flag is kept and the keyframes are normalized against the source
    /// duration. An empty list therefore leaves an enabled track with no keyframes.
    /// </summary>
    public RecordingEditState WithCameraKeyframes(IReadOnlyList<RecordingCameraKeyframe> keyframes)
    {
        ArgumentNullException.ThrowIfNull(keyframes);
        return this with
        {
            CameraTrack = new RecordingCameraTrack(CameraTrack.Enabled, keyframes.ToArray())
                .Normalize(Source.Duration100Nanoseconds),
        };
    }

    /// <summary>
    /// Enabling needs at least one keyframe, so with zero keyframes the track stays off whatever is
    /// passed.
    /// </summary>
    public RecordingEditState WithCameraTrackEnabled(bool enabled)
    {
        return this with
        {
            CameraTrack = CameraTrack with { Enabled = enabled && CameraTrack.Keyframes.Count > 0 },
        };
    }

    public RecordingEditState WithRegionEffects(IReadOnlyList<RecordingRegionEffect> effects)
    {
        ArgumentNullException.ThrowIfNull(effects);
        // Effects whose normalized width or height is 0.001 or less are dropped, and the rest are
        // sorted by start. OrderBy keeps input order for equal starts.
        return this with
        {
            RegionEffects = effects.Select(item => item.Normalize(Source.Duration100Nanoseconds))
                .Where(item => item.Width > 0.001 && item.Height > 0.001)
                .OrderBy(item => item.Start100Nanoseconds)
                .ToArray(),
        };
    }

    public RecordingEditState WithVideoClips(IReadOnlyList<RecordingVideoClip> clips)
    {
        ArgumentNullException.ThrowIfNull(clips);
        // An existing order is reconciled with the new clips. Ids that no longer exist are dropped
        // and new clips are slotted in.
        var clipOrder = VideoClipOrder is null ? null : NormalizeClipOrder(VideoClipOrder, clips);
        var index = RecordingTimelineIndex.Create(Source.Duration100Nanoseconds, clips, clipOrder);
        var next = this with { VideoClips = index.SortedClips, VideoClipOrder = clipOrder, TimelineIndex = index };
        // The new index is stored before WithTransitions runs. EnsureTimelineIndex returns the
        // stored index, so transitions are re-resolved against the new clips and not the old ones.
        return next.WithTransitions(next.Transitions);
    }

    public RecordingEditState WithVideoClipOrder(IReadOnlyList<Guid>? order)
    {
        var normalizedOrder = order is null ? null : NormalizeClipOrder(order, VideoClips);
        // The order is set before calling WithVideoClips, which rebuilds the index with it and
        // normalizes it again against the same clips.
        var next = (this with { VideoClipOrder = normalizedOrder }).WithVideoClips(VideoClips);
        if (normalizedOrder is null)
        {
            return next;
        }

        // With an explicit order, each clip's source start is added as a reset point. Clearing the
        // order with null does not remove points added earlier.
        var seamTimestamps = next.VideoClips.Select(clip => clip.Start100Nanoseconds);
        return next.WithTemporalHistoryResetTimestamps(
            next.TemporalHistoryResetTimestamps100Nanoseconds.Concat(seamTimestamps).Distinct().ToArray());
    }

    private static Guid[] NormalizeClipOrder(IReadOnlyList<Guid> order, IReadOnlyList<RecordingVideoClip> clips)
    {
        var ids = clips.Select(clip => clip.Id).ToHashSet();
        // Ids in the order that exist among the clips are kept in order of first occurrence.
        // Unknown ids and repeats are dropped.
        var normalized = order.Where(ids.Contains).Distinct().ToList();
        // Missing clips are placed in source-start order. Each goes right after the clip ending
        // exactly where it starts, if that clip is already in the list, and otherwise at the end.
        // Because of this order, a clip inserted earlier in the loop can serve as the anchor for
        // the next one.
        foreach (var clip in clips.OrderBy(clip => clip.Start100Nanoseconds))
        {
            if (normalized.Contains(clip.Id))
            {
                continue;
            }

            var before = clips.FirstOrDefault(other => other.Id != clip.Id
                && other.End100NanosecondsExclusive == clip.Start100Nanoseconds);
            var anchor = before is null ? -1 : normalized.IndexOf(before.Id);
            // Example: the order is [C, A] and the clips are A[0,10), B[10,20) and C[20,30). B is
            // missing, and A ends at 10, its start, at index 1, so the result is [C, A, B].
            normalized.Insert(anchor < 0 ? normalized.Count : anchor + 1, clip.Id);
        }

        return normalized.ToArray();
    }

    /// <summary>
    /// Builds the source ranges that are played, clip by clip in sequence order. Each clip is
    /// intersected with the trim, and ripple cuts are carved out by walking the cuts in their
    /// stored order. For example, clip [0,100) with cuts [20,30) and [50,60) gives [0,20), [30,50)
    /// and [60,100).
    /// </summary>
    private RecordingProjectSegment[] BuildSequenceSegments()
    {
        var trim = Trim.Normalize(Source.Duration100Nanoseconds);
        var segments = new List<RecordingProjectSegment>();
        foreach (var clip in SequencedVideoClips)
        {
            var start = Math.Max(trim.Start100Nanoseconds, clip.Start100Nanoseconds);
            var end = Math.Min(trim.End100NanosecondsExclusive, clip.End100NanosecondsExclusive);
            foreach (var cut in RippleCuts)
            {
                // Once the cuts have consumed the whole clip, the remaining cuts cannot matter.
                if (end <= start)
                {
                    break;
                }

                // Cuts that lie wholly before or after the remaining range are skipped.
                if (cut.End100NanosecondsExclusive <= start || cut.Start100Nanoseconds >= end)
                {
                    continue;
                }

                // Whatever lies before the cut is emitted, and then start jumps past the cut's
                // end.
                if (cut.Start100Nanoseconds > start)
                {
                    segments.Add(new RecordingProjectSegment(start, cut.Start100Nanoseconds));
                }

                start = Math.Max(start, cut.End100NanosecondsExclusive);
            }

            // The tail after the last overlapping cut is emitted, unless nothing is left of it.
            if (end > start)
            {
                segments.Add(new RecordingProjectSegment(start, end));
            }
        }

        return segments.ToArray();
    }

    private RecordingTimelineIndex EnsureTimelineIndex()
    {
        // The stored index is used unless it is the Empty sentinel, compared by reference, while
        // clips exist.
        if (!ReferenceEquals(TimelineIndex, RecordingTimelineIndex.Empty) || VideoClips.Count == 0)
        {
            return TimelineIndex;
        }

        // The rebuilt index is returned but not stored, since this record cannot change itself. A
        // state without an index therefore rebuilds one on every call.
        return RecordingTimelineIndex.Create(
            Source.Duration100Nanoseconds,
            VideoClips,
            VideoClipOrder).WithTransitions(Transitions);
    }

    private RecordingTimelineKeystrokeEvent[] NormalizeCommandKeyEvents(
        IReadOnlyList<RecordingTimelineKeystrokeEvent>? commandKeyEvents)
    {
        // Keeps only key-down events inside [0, duration), sorted by time with Sequence breaking
        // ties. Null gives an empty array.
        return commandKeyEvents?
            .Where(item => item.State is RecordingTimelineKeyState.Down)
            .Where(item => item.ActiveTime100Nanoseconds >= 0
                && item.ActiveTime100Nanoseconds < Source.Duration100Nanoseconds)
            .OrderBy(item => item.ActiveTime100Nanoseconds)
            .ThenBy(item => item.Sequence)
            .ToArray()
            ?? Array.Empty<RecordingTimelineKeystrokeEvent>();
    }

    private RecordingShortcutBadgeEdit[] MaterializeShortcutBadges(
        IReadOnlyList<RecordingTimelineKeystrokeEvent> commandKeyEvents,
        RecordingShortcutPresentationSettings presentation)
    {
        return RecordingKeystrokeComboBuilder.Build(
            commandKeyEvents,
            presentation,
            Source.Duration100Nanoseconds);
    }

    /// <summary>
    /// Discards any user edits to the auto-detected shortcut badges and rebuilds them
    /// from the captured keystrokes with the current detection rules.
    /// </summary>
    public RecordingEditState WithShortcutBadgesRebuiltFromKeys()
        => this with { ShortcutBadges = MaterializeShortcutBadges(CommandKeyEvents, ShortcutPresentation.Normalize()) };

    /// <summary>Blur regions for redaction.</summary>
    public RecordingRedactionSet? Redaction { get; init; }

    /// <summary>Redaction only when it is active; otherwise <see langword="null"/>.</summary>
    public RecordingRedactionSet? ActiveRedaction
    {
        get
        {
            var redaction = Redaction;
            // Redaction that is present but not active reads as null, so callers only need a null
            // check.
            return redaction is null || !redaction.IsActive ? null : redaction;
        }
    }

    /// <summary>
    /// A null argument clears redaction; otherwise the set is normalized before it is stored.
    /// </summary>
    public RecordingEditState WithRedaction(RecordingRedactionSet redaction)
        => this with { Redaction = redaction?.Normalize() };

    /// <summary>Subtitle track with source-timeline cues; ripple cuts are applied by the
    /// projected views below, never here.</summary>
    public RecordingSubtitleTrack? Subtitles { get; init; }

    /// <summary>Subtitles only when they will actually burn in: a track with burn-in off
    /// or without cues yields <see langword="null"/>.</summary>
    public RecordingSubtitleTrack? BurnedInSubtitles
    {
        get
        {
            var track = Subtitles;
            // Burn-in needs the flag and at least one cue, and the cues shown are the ones left
            // after ripple cuts.
            return track is { BurnIn: true, Cues: { Count: > 0 } cues }
                ? WithoutCutWords(track)
                : null;
        }
    }

    /// <summary>The transcript with words cut by deleted footage removed, regardless of
    /// the burn-in flag. Null when there is no transcript.</summary>
    public RecordingSubtitleTrack? EditedSubtitles
    {
        get
        {
            var track = Subtitles;
            // Unlike BurnedInSubtitles, this ignores the burn-in flag, so the edited transcript is
            // available even when nothing is burned in.
            return track is { Cues.Count: > 0 } cues ? WithoutCutWords(track) : null;
        }
    }

    /// <summary>
    /// Transcript words survive iff their midpoint is not inside a ripple cut; a cue keeps
    /// its surviving words, and cues without words survive unless fully removed. Results
    /// are cached per track instance in <see cref="CutTracks"/> for the current cut list.
    /// </summary>
    private RecordingSubtitleTrack WithoutCutWords(RecordingSubtitleTrack track)
    {
        // Without cuts the original track instance is returned and nothing is cached.
        if (RippleCuts.Count == 0)
        {
            return track;
        }

        // A hit requires the cached cut list to be this state's RippleCuts instance.
        // WithRippleCuts always stores a new list, so every cut edit forces a fresh projection.
        if (CutTracks.TryGetValue(track, out var cached) && ReferenceEquals(cached.Cuts, RippleCuts))
        {
            return cached.Track;
        }

        // The timeline is built once and reused for every cue below, instead of being rebuilt on
        // each read of ProjectTimeline.
        var timeline = ProjectTimeline;
        var cues = new System.Collections.Generic.List<RecordingSubtitleCue>(track.Cues.Count);
        foreach (var cue in track.Cues)
        {
            if (cue.Words is not { Count: > 0 } words)
            {
                // A cue without word timings is dropped only when the removed time reaches its
                // full duration. For example, cue [100,200) with 60 removed is kept, while one
                // with 100 removed is dropped.
                if (timeline.Removed(cue.Start100Nanoseconds, cue.End100NanosecondsExclusive) < cue.Duration100Nanoseconds)
                {
                    cues.Add(cue);
                }

                continue;
            }

            // Each word is tested at the midpoint of its range, using integer division. A word
            // spanning [100,140) is tested at 120 and is dropped only if a cut covers 120.
            var surviving = words
                .Where(word => timeline.CutAt(
                    (word.Start100Nanoseconds + word.End100NanosecondsExclusive) / 2) is null)
                .ToArray();
            // If every word survives, the original cue instance is kept. If some do, the text is
            // rebuilt from the trimmed survivors joined by single spaces. If none do, the cue is
            // dropped.
            if (surviving.Length == words.Count)
            {
                cues.Add(cue);
            }
            else if (surviving.Length > 0)
            {
                cues.Add(cue with { Text = string.Join(' ', surviving.Select(word => word.Text.Trim())), Words = surviving });
            }
        }

        var presented = track with { Cues = cues };
        // AddOrUpdate replaces an older projection for the same track that was made under a
        // different cut list.
        CutTracks.AddOrUpdate(track, new CutTrack(RippleCuts, presented));
        return presented;
    }

    /// <summary>Memo of the cut projection: the exact cut list filtered against and
    /// the resulting track.</summary>
    private sealed record CutTrack(IReadOnlyList<RecordingRippleCut> Cuts, RecordingSubtitleTrack Track);

    /// <summary>Keyed on track identity, so states sharing a track share its projection.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<RecordingSubtitleTrack, CutTrack> CutTracks = new();

    /// <summary>
    /// The track is normalized against the source duration, and its cues stay in source time. Cut
    /// handling happens only in the projected views.
    /// </summary>
    public RecordingEditState WithSubtitles(RecordingSubtitleTrack? subtitles)
        => this with { Subtitles = subtitles?.Normalize(Source.Duration100Nanoseconds) };
}
