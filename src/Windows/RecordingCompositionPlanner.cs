/*
 * Decides, for one project timestamp, which scene a rendered frame shows and which overlays come
 * with it. Resolve tests scenes in a fixed order (outro, intro, primary video entrance, gap,
 * retained clip), and every branch ends in CreatePlan. CreatePlan adds the cursor, click, caption,
 * shortcut and bubble flags, plus the device bypass flag. Clip transitions are timed against the
 * clip's own source range, while the primary entrance is timed against the timeline's intro and
 * pre-roll. The preview helpers map a project time back to a source time, falling back to the
 * first retained source moment inside the entrance window.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal static class RecordingCompositionPlanner
{
    /// <summary>
    /// The first matching branch returns, so moving a branch changes which scene wins where windows
    /// overlap; for example, the outro beats the intro even inside the intro range.
    /// </summary>
    public static RecordingFrameCompositionPlan Resolve(
        RecordingEditState state,
        long projectTimestamp100Nanoseconds,
        long? sourceTimestamp100Nanoseconds,
        RecordingRenderQualityPolicy qualityPolicy)
    {
        ArgumentNullException.ThrowIfNull(state);

        var timeline = state.ProjectTimeline;
        var introScene = state.ActiveIntro;
        // Outro is checked first, so once the project time reaches the outro start the outro wins
        // over every other scene. It reuses the Intro kind, and the intro timestamp is
        // rebased so the outro plays from zero, e.g. project 95s with outro at 90s gives 5s.
        if (state.OutroStart100Nanoseconds is { } outroStart &&
            projectTimestamp100Nanoseconds >= outroStart)
        {
            return CreatePlan(
                    state,
                    qualityPolicy,
                    RecordingCompositionSceneKind.Intro,
                    projectTimestamp100Nanoseconds,
                    null,
                    null,
                    null,
                    null) with
                {
                    IntroTimestamp100Nanoseconds = projectTimestamp100Nanoseconds - outroStart
                };
        }

        // The intro plays only when it has a positive duration, is not flagged as an outro, and
        // the project time lies in [0, IntroDuration); negative project times fall through to
        // later branches.
        if (introScene is not null &&
            introScene.Duration100Nanoseconds > 0 &&
            !introScene.IsOutro &&
            projectTimestamp100Nanoseconds >= 0 &&
            projectTimestamp100Nanoseconds < timeline.IntroDuration)
        {
            return CreatePlan(
                state,
                qualityPolicy,
                RecordingCompositionSceneKind.Intro,
                projectTimestamp100Nanoseconds,
                null,
                null,
                null,
                null);
        }

        // The primary entrance covers project times in [IntroDuration, PreRollDuration), after the
        // intro and before source playback starts.
        var entranceTransition = state.ResolveTransitionAtBoundary(
            RecordingTransitionBoundaryKind.PrimaryVideoEntrance,
            null);
        if (entranceTransition is { Duration100Nanoseconds: > 0 } &&
            timeline.EntranceTransitionDuration > 0 &&
            projectTimestamp100Nanoseconds >= timeline.IntroDuration &&
            projectTimestamp100Nanoseconds < timeline.PreRollDuration)
        {
            // Elapsed time is counted from the intro's end, e.g. intro 3s and project 3.5s gives
            // 0.5s into the entrance.
            var entranceElapsed = Math.Max(
                0,
                projectTimestamp100Nanoseconds - timeline.IntroDuration);
            // If the boundary cannot be resolved, a fallback PrimaryVideoEntrance boundary
            // spanning 0 to the entrance duration is built, so the frame still carries the
            // transition.
            var entranceBoundary = state.TryResolveTransitionBoundary(
                entranceTransition,
                out var resolvedEntranceBoundary)
                ? resolvedEntranceBoundary
                : new RecordingResolvedTransitionBoundary(
                    RecordingTransitionBoundaryKind.PrimaryVideoEntrance,
                    null,
                    null,
                    null,
                    0,
                    timeline.EntranceTransitionDuration);
            var entrance = new RecordingBoundaryTransitionPlan(
                entranceTransition,
                entranceBoundary,
                timeline.EntranceTransitionDuration,
                entranceElapsed);
            // The source timestamp may be null here, in which case FindActiveClip yields no clip.
            return CreatePlan(
                state,
                qualityPolicy,
                RecordingCompositionSceneKind.PrimaryVideoEntrance,
                projectTimestamp100Nanoseconds,
                sourceTimestamp100Nanoseconds,
                FindActiveClip(state, sourceTimestamp100Nanoseconds),
                entrance,
                null);
        }

        // A missing source time means this project time maps to no retained footage, so a gap is
        // drawn with no source.
        if (sourceTimestamp100Nanoseconds is not { } sourceTimestamp)
        {
            return CreatePlan(
                state,
                qualityPolicy,
                RecordingCompositionSceneKind.Gap,
                projectTimestamp100Nanoseconds,
                null,
                null,
                null,
                null);
        }

        var clip = FindActiveClip(state, sourceTimestamp);
        if (clip is null)
        {
            // The source time is kept on this gap plan so captions and the bubble can still
            // resolve against it even though no clip contains it.
            return CreatePlan(
                state,
                qualityPolicy,
                RecordingCompositionSceneKind.Gap,
                projectTimestamp100Nanoseconds,
                sourceTimestamp,
                null,
                null,
                null);
        }

        // Entrance and exit can both be active at once, e.g. a 1s clip with 0.8s transitions on
        // both ends at 0.5s lies in [0, 0.8) and [0.2, 1).
        var entranceClipPlan = ResolveClipTransitionPlan(
            state,
            clip,
            sourceTimestamp,
            RecordingTransitionBoundaryKind.VideoClipEntrance,
            transitionEndsAtBoundary: false);
        var exitClipPlan = ResolveClipTransitionPlan(
            state,
            clip,
            sourceTimestamp,
            RecordingTransitionBoundaryKind.VideoClipExit,
            transitionEndsAtBoundary: true);
        return CreatePlan(
            state,
            qualityPolicy,
            RecordingCompositionSceneKind.RetainedVideo,
            projectTimestamp100Nanoseconds,
            sourceTimestamp,
            clip,
            entranceClipPlan,
            exitClipPlan);
    }

    /// <summary>
    /// Unlike Resolve, this needs no source time from the caller; it asks the timeline to map the
    /// project time within [0, source duration].
    /// </summary>
    public static long? ResolvePreviewSourceTimestamp(
        RecordingEditState state,
        long projectTimestamp100Nanoseconds)
    {
        ArgumentNullException.ThrowIfNull(state);

        var timeline = state.ProjectTimeline;
        if (timeline.TryProjectToSource(
                projectTimestamp100Nanoseconds,
                0,
                state.Source.Duration100Nanoseconds,
                out var sourceTimestamp))
        {
            return sourceTimestamp;
        }

        // Outside the entrance window an unmapped project time has no preview source, so null is
        // returned.
        if (timeline.EntranceTransitionDuration <= 0 ||
            projectTimestamp100Nanoseconds < timeline.IntroDuration ||
            projectTimestamp100Nanoseconds >= timeline.PreRollDuration)
        {
            return null;
        }

        // During the entrance the preview shows the first retained source frame, since the
        // timeline has no mapping there yet.
        return ResolveFirstRetainedSourceTimestamp(state);
    }

    /// <summary>
    /// The first timeline segment's start wins when segments exist. Otherwise the earliest clip
    /// that overlaps the normalized trim is used, clamped to the trim start, e.g. trim 2s–10s and
    /// clip 1s–5s gives 2s. With no overlapping clip the trim start is returned.
    /// </summary>
    public static long ResolveFirstRetainedSourceTimestamp(RecordingEditState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var trim = state.Trim.Normalize(state.Source.Duration100Nanoseconds);
        var timelineSegments = state.ProjectTimeline.Segments;
        if (timelineSegments is { Count: > 0 })
        {
            return timelineSegments[0].Start100Nanoseconds;
        }

        return state.VideoClips
            .Where(clip =>
                clip.End100NanosecondsExclusive > trim.Start100Nanoseconds &&
                clip.Start100Nanoseconds < trim.End100NanosecondsExclusive)
            .OrderBy(clip => clip.Start100Nanoseconds)
            .Select(clip => Math.Max(trim.Start100Nanoseconds, clip.Start100Nanoseconds))
            .FirstOrDefault(trim.Start100Nanoseconds);
    }

    /// <summary>
    /// Returns a transition only when the resolved boundary really is a clip exit. If the lookup
    /// resolves to another boundary kind, null is returned, so that transition is not treated as
    /// this clip's exit.
    /// </summary>
    public static RecordingTransitionEdit? ResolveClipExitTransition(
        RecordingEditState state,
        Guid clipId)
    {
        ArgumentNullException.ThrowIfNull(state);

        return state.TryResolveTransitionBoundary(
            RecordingTransitionBoundaryKind.VideoClipExit,
            clipId,
            out var boundary) && boundary.BoundaryKind ==
                RecordingTransitionBoundaryKind.VideoClipExit
            ? state.ResolveTransitionAtBoundary(
                RecordingTransitionBoundaryKind.VideoClipExit,
                clipId)
            : null;
    }

    private static RecordingFrameCompositionPlan CreatePlan(
        RecordingEditState state,
        RecordingRenderQualityPolicy qualityPolicy,
        RecordingCompositionSceneKind sceneKind,
        long projectTimestamp100Nanoseconds,
        long? sourceTimestamp100Nanoseconds,
        RecordingVideoClip? activeClip,
        RecordingBoundaryTransitionPlan? entranceTransition,
        RecordingBoundaryTransitionPlan? exitTransition)
    {
        var semanticPresentation = ResolveSemanticPresentation(state, sourceTimestamp100Nanoseconds);
        // The bubble flag is computed apart from the baked-presentation rules, so it is set even
        // when no baked presentation exists.
        semanticPresentation = semanticPresentation with
        {
            RenderAeroBubble = RecordingAeroBubbleRenderer.IsActive(state, sourceTimestamp100Nanoseconds),
        };

        // Captions and shortcuts move to the front layer and their back flags are cleared, so each
        // is drawn in one layer only.
        if (state.CaptionsInFront)
        {
            semanticPresentation = semanticPresentation with
            {
                FrontCaptions = semanticPresentation.RenderCaptions,
                FrontShortcuts = semanticPresentation.RenderShortcuts,
                RenderCaptions = false,
                RenderShortcuts = false
            };
        }

        var plan = new RecordingFrameCompositionPlan(
            qualityPolicy,
            sceneKind,
            projectTimestamp100Nanoseconds,
            sourceTimestamp100Nanoseconds,
            activeClip,
            entranceTransition,
            exitTransition,
            semanticPresentation)
        {
            BypassesDevice = state.Device.Enabled &&
                sceneKind is RecordingCompositionSceneKind.Intro or
                    RecordingCompositionSceneKind.RetainedVideo
        };
        return plan;
    }

    private static RecordingVideoClip? FindActiveClip(
        RecordingEditState state,
        long? sourceTimestamp100Nanoseconds)
    {
        if (sourceTimestamp100Nanoseconds is not { } sourceTimestamp)
        {
            return null;
        }

        // When clips overlap, list order decides; the first clip containing the time is returned.
        return state.VideoClips.FirstOrDefault(clip => clip.Contains(sourceTimestamp));
    }

    private static RecordingBoundaryTransitionPlan? ResolveClipTransitionPlan(
        RecordingEditState state,
        RecordingVideoClip clip,
        long sourceTimestamp100Nanoseconds,
        RecordingTransitionBoundaryKind requestedBoundaryKind,
        bool transitionEndsAtBoundary)
    {
        // Exit lookups go through ResolveClipExitTransition so only boundaries that resolve as
        // true exits count.
        var transition = requestedBoundaryKind == RecordingTransitionBoundaryKind.VideoClipExit
            ? ResolveClipExitTransition(state, clip.Id)
            : state.ResolveTransitionAtBoundary(requestedBoundaryKind, clip.Id);
        if (transition is null ||
            !state.TryResolveTransitionBoundary(transition, out var boundary))
        {
            return null;
        }

        var clipDuration = Math.Max(
            0,
            clip.End100NanosecondsExclusive - clip.Start100Nanoseconds);
        var requestedDuration = Math.Max(0, transition.Duration100Nanoseconds);
        // The transition is clamped to the clip length, e.g. a 3s transition on a 2s clip runs 2s;
        // zero or negative requests yield no plan.
        var duration = Math.Min(requestedDuration, clipDuration);
        if (duration <= 0)
        {
            return null;
        }

        // Exit windows end at the clip end and entrance windows start at the clip start. For
        // example, a clip at 10s–14s with a 1s exit gives [13s, 14s), and source 13.25s is 0.25s
        // elapsed.
        var start = transitionEndsAtBoundary
            ? clip.End100NanosecondsExclusive - duration
            : clip.Start100Nanoseconds;
        var end = transitionEndsAtBoundary
            ? clip.End100NanosecondsExclusive
            : clip.Start100Nanoseconds + duration;
        if (sourceTimestamp100Nanoseconds < start || sourceTimestamp100Nanoseconds >= end)
        {
            return null;
        }

        var elapsed = sourceTimestamp100Nanoseconds - start;
        return new RecordingBoundaryTransitionPlan(
            transition,
            boundary,
            duration,
            elapsed);
    }

    private static RecordingSemanticPresentationPlan ResolveSemanticPresentation(
        RecordingEditState state,
        long? sourceTimestamp100Nanoseconds)
    {
        var cursorSettings = state.Cursor.Normalize();
        var bounds = state.TimelineSourceBounds;
        RecordingTimelineBakedPresentation baked;
        if (state.BakedPresentation is { } currentBaked)
        {
            baked = currentBaked;
        }
        else
        {
            // Without a baked presentation the cursor, click and shortcut flags are all false;
            // only captions can render.
            return new RecordingSemanticPresentationPlan(
                cursorSettings,
                bounds,
                CanRenderCaptions(state, sourceTimestamp100Nanoseconds),
                false,
                false,
                false);
        }
        // A baked cursor forces the style to Hidden, which also makes the cursor render flag below
        // false.
        if (baked.HasFlag(RecordingTimelineBakedPresentation.Cursor))
        {
            cursorSettings = cursorSettings with
            {
                Style = RecordingCursorStyle.Hidden
            };
        }
        if (baked.HasFlag(RecordingTimelineBakedPresentation.MouseClicks))
        {
            cursorSettings = cursorSettings with
            {
                ClickEffect = RecordingClickEffectStyle.None
            };
        }

        // Cursor and click overlays need valid source bounds and at least one sample or event;
        // null bounds count as invalid.
        var hasPublicBounds = bounds is { IsValid: true };
        return new RecordingSemanticPresentationPlan(
            cursorSettings,
            bounds,
            CanRenderCaptions(state, sourceTimestamp100Nanoseconds),
            cursorSettings.Style != RecordingCursorStyle.Hidden &&
                state.CursorSamples.Count > 0 &&
                hasPublicBounds,
            cursorSettings.ClickEffect != RecordingClickEffectStyle.None &&
                state.MouseClickEvents.Count > 0 &&
                hasPublicBounds,
            state.ShortcutPresentation.Enabled &&
                state.ShortcutBadges.Any(item => !item.Hidden) &&
                !baked.HasFlag(RecordingTimelineBakedPresentation.CommandKeys));
    }

    private static bool CanRenderCaptions(
        RecordingEditState state,
        long? sourceTimestamp100Nanoseconds)
    {
        // Without a source time no caption can match, so captions are off.
        if (sourceTimestamp100Nanoseconds is not { } sourceTimestamp)
        {
            return false;
        }

        if (state.Captions.Any(caption =>
                caption.IsVisibleAt(sourceTimestamp) &&
                !string.IsNullOrWhiteSpace(caption.Text)))
        {
            return true;
        }

        // Falls back to burned-in subtitle cues when no visible non-blank caption exists; a null
        // subtitle set gives false.
        return state.BurnedInSubtitles?.FindCueAt(sourceTimestamp) is not null;
    }
}
