/*
 * Turns a list of camera keyframes into a zoom transform (scale plus a center in pixels) for any
 * media timestamp. Keyframes are sorted and cut into continuity segments by clip edges, history
 * resets and discontinuous keyframes, and adjacent zoom handoffs are stretched to meet each other.
 * The constructor then precomputes each keyframe's start and target transform in index order. At
 * query time a binary search finds the active keyframe, its transition is eased linearly,
 * cinematically or with a Hermite spline for linked handoffs, and the result is Gaussian-smoothed
 * over nearby samples without crossing a segment boundary.
 */
using Vortice.Mathematics;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal sealed class RecordingZoomTransformEvaluator
{
    private const int CameraSmoothingTaps = 6;
    private const double CameraSmoothingSigmaSeconds = 0.1;

    private static readonly long CameraSmoothingStep = TimeSpan.FromMilliseconds(40).Ticks;
    /// <summary>
    /// Gaussian weights for 13 taps spaced 40 ms apart (±240 ms) with sigma 0.1 s; tap 1 is 0.04 s,
    /// giving exp(-0.08) ≈ 0.923, while tap 6 at 0.24 s gives exp(-2.88) ≈ 0.056. Index tap + 6
    /// maps tap -6 to slot 0.
    /// </summary>
    private static readonly double[] CameraSmoothingWeights = Enumerable.Range(-6, 13)
        .Select(tap =>
        {
            double seconds = tap * CameraSmoothingStep / 10_000_000.0;
            return Math.Exp(-0.5 * seconds * seconds / (0.1 * 0.1));
        })
        .ToArray();

    /// <summary>
    /// Sorted by media time; entries may be rewritten by LinkZoomHandoffs during construction.
    /// </summary>
    private readonly RecordingCameraKeyframe[] _keyframes;
    /// <summary>
    /// Distinct non-negative timestamps in ascending order; the sort is required by the binary
    /// search in IsContinuityBoundary and the early break in ClampSampleTimestamp.
    /// </summary>
    private readonly long[] _continuityBoundaries100Nanoseconds;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Per keyframe, the transform its transition starts from, parallel to _keyframes.
    /// </summary>
    private readonly RecordingZoomTransform[] _transitionStarts;
    /// <summary>
    /// Per keyframe, the transform its transition moves toward, parallel to _keyframes.
    /// </summary>
    private readonly RecordingZoomTransform[] _transitionTargets;

    /// <summary>
    /// Evaluator with no clips and no reset timestamps, so only discontinuous keyframes create
    /// boundaries.
    /// </summary>
    public RecordingZoomTransformEvaluator(
        IReadOnlyList<RecordingCameraKeyframe> keyframes,
        int width,
        int height)
        : this(
            keyframes,
            width,
            height,
            Array.Empty<RecordingVideoClip>(),
            Array.Empty<long>())
    {
    }

    /// <summary>
    /// A non-positive width or height throws; null lists throw before any work is done.
    /// </summary>
    public RecordingZoomTransformEvaluator(
        IReadOnlyList<RecordingCameraKeyframe> keyframes,
        int width,
        int height,
        IReadOnlyList<RecordingVideoClip> videoClips,
        IReadOnlyList<long> temporalHistoryResetTimestamps100Nanoseconds)
    {
        ArgumentNullException.ThrowIfNull(keyframes);
        ArgumentNullException.ThrowIfNull(videoClips);
        ArgumentNullException.ThrowIfNull(temporalHistoryResetTimestamps100Nanoseconds);
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        // OrderBy is a stable sort, so keyframes sharing a time keep their input order.
        _keyframes = keyframes
            .OrderBy(item => item.MediaTime100Nanoseconds)
            .ToArray();
        _continuityBoundaries100Nanoseconds = BuildContinuityBoundaries(
            _keyframes,
            videoClips,
            temporalHistoryResetTimestamps100Nanoseconds);
        // Must run before the loop below, because ResolveTransitionTarget compares each transition
        // end with the next keyframe's time.
        LinkZoomHandoffs();
        _width = width;
        _height = height;
        _transitionStarts = new RecordingZoomTransform[_keyframes.Length];
        _transitionTargets = new RecordingZoomTransform[_keyframes.Length];
        // Index order matters: the start for index reads _transitionStarts and _transitionTargets
        // of index - 1, which were filled in the previous iteration.
        for (int index = 0; index < _keyframes.Length; index++)
        {
            var keyframe = _keyframes[index];
            // An instant cut starts at its own target, so no motion plays; the first keyframe or
            // one on a boundary starts from full frame; otherwise the camera continues from
            // wherever the previous transition had reached at this keyframe's time.
            _transitionStarts[index] = index > 0
                && keyframe.IsInstantZoomCut
                ? ResolveTarget(keyframe)
                : index == 0 || IsContinuityBoundary(keyframe.MediaTime100Nanoseconds)
                ? Identity
                : EvaluateKeyframeTransition(index - 1, keyframe.MediaTime100Nanoseconds);
            _transitionTargets[index] = ResolveTransitionTarget(index);
        }
    }

    /// <summary>
    /// For each handoff pair with no boundary between them, sets the first keyframe's duration to
    /// the exact gap, e.g. a keyframe at 1 s with a 0.5 s transition followed by one at 2 s gets 1
    /// s, so the motion arrives exactly when the next one begins.
    /// </summary>
    private void LinkZoomHandoffs()
    {
        for (int index = 0; index + 1 < _keyframes.Length; index++)
        {
            var current = _keyframes[index];
            long next = _keyframes[index + 1].MediaTime100Nanoseconds;
            if (RecordingCameraTrack.IsZoomHandoff(_keyframes, index)
                && SafeTransitionEnd(current) != next
                && !HasContinuityBoundary(current.MediaTime100Nanoseconds, next))
            {
                // The keyframe is replaced with a copy, so the caller's input list is not
                // modified.
                _keyframes[index] = current with
                {
                    TransitionDuration100Nanoseconds =
                        next - current.MediaTime100Nanoseconds
                };
            }
        }
    }

    /// <summary>
    /// When set, Evaluate returns full frame instead of the smoothed camera.
    /// </summary>
    public bool SuppressContentZoom { get; init; }

    /// <summary>
    /// Second evaluator built from scene keyframes; this class only sets it in ForState and never
    /// reads it.
    /// </summary>
    public RecordingZoomTransformEvaluator? Scene { get; init; }

    /// <summary>
    /// With the device enabled, the track's keyframes are split in two and the scene part gets its
    /// own evaluator, created only when that part is non-empty; both evaluators share the same
    /// clips and reset timestamps.
    /// </summary>
    public static RecordingZoomTransformEvaluator ForState(
        RecordingEditState state,
        int width,
        int height)
    {
        ArgumentNullException.ThrowIfNull(state);
        var keyframes = state.CameraTrack.Keyframes;
        var sceneKeyframes = Array.Empty<RecordingCameraKeyframe>()
            as IReadOnlyList<RecordingCameraKeyframe>;
        if (state.Device.Enabled)
            RecordingCameraTrack.SplitDeviceZooms(
                keyframes,
                out keyframes,
                out sceneKeyframes);

        return new RecordingZoomTransformEvaluator(
            keyframes,
            width,
            height,
            state.VideoClips,
            state.TemporalHistoryResetTimestamps100Nanoseconds)
        {
            SuppressContentZoom = state.ZoomMovesCamera,
            Scene = sceneKeyframes.Count == 0
                ? null
                : new RecordingZoomTransformEvaluator(
                    sceneKeyframes,
                    width,
                    height,
                    state.VideoClips,
                    state.TemporalHistoryResetTimestamps100Nanoseconds)
        };
    }

    public int Width => _width;
    public int Height => _height;

    public RecordingZoomTransform Evaluate(long timestamp100Nanoseconds)
        => SuppressContentZoom
            ? Identity
            : EvaluateSmoothedCamera(timestamp100Nanoseconds);

    /// <summary>
    /// Empty keyframes give full frame; otherwise 13 camera samples around the timestamp are
    /// blended with the Gaussian weights.
    /// </summary>
    public RecordingZoomTransform EvaluateSmoothedCamera(long timestamp100Nanoseconds)
    {
        if (_keyframes.Length == 0)
            return Identity;

        double totalWeight = 0;
        double totalReciprocalScale = 0;
        double totalCenterX = 0;
        double totalCenterY = 0;
        for (int tap = -6; tap <= 6; tap++)
        {
            double weight = CameraSmoothingWeights[tap + 6];
            // Samples are kept at or above zero and then inside the continuity segment containing
            // the timestamp, so smoothing never blends poses from across a cut.
            long requestedTimestamp = Math.Max(
                0,
                timestamp100Nanoseconds + tap * CameraSmoothingStep);
            long sampleTimestamp = ClampSampleTimestamp(
                timestamp100Nanoseconds,
                requestedTimestamp);
            var sample = EvaluateCamera(sampleTimestamp);
            totalWeight += weight;
            // Scale is averaged harmonically, through 1/scale: equal-weight samples of 1 and 2
            // give 1 / 0.75 ≈ 1.33 rather than 1.5, which averages visible extent.
            totalReciprocalScale += weight / Math.Max(1, sample.Scale);
            totalCenterX += weight * sample.CenterX;
            totalCenterY += weight * sample.CenterY;
        }

        double scale = Math.Clamp(totalWeight / totalReciprocalScale, 1, 4);
        // Results within a millionth of 1 snap to the exact full-frame transform.
        if (scale <= 1.000001)
            return Identity;
        return new RecordingZoomTransform(
            scale,
            totalCenterX / totalWeight,
            totalCenterY / totalWeight);
    }

    /// <summary>
    /// Upper-bound binary search: left ends at the first keyframe later than the timestamp, so left
    /// - 1 is the last keyframe at or before it, and among equal times the last one wins. Before
    /// the first keyframe, or with none, the result is full frame.
    /// </summary>
    public RecordingZoomTransform EvaluateCamera(long timestamp100Nanoseconds)
    {
        int left = 0;
        int right = _keyframes.Length;
        while (left < right)
        {
            // The unsigned shift keeps the midpoint correct even if left + right exceeds
            // int.MaxValue.
            int mid = (left + right) >>> 1;
            if (_keyframes[mid].MediaTime100Nanoseconds <= timestamp100Nanoseconds)
                left = mid + 1;
            else
                right = mid;
        }
        return left == 0
            ? Identity
            : EvaluateKeyframeTransition(left - 1, timestamp100Nanoseconds);
    }

    /// <summary>
    /// Uses the precomputed start and target with a duration of at least one tick so the progress
    /// division cannot hit zero.
    /// </summary>
    private RecordingZoomTransform EvaluateKeyframeTransition(
        int index,
        long timestamp100Nanoseconds)
    {
        var keyframe = _keyframes[index];
        return EvaluateTransition(
            _transitionStarts[index],
            _transitionTargets[index],
            keyframe.MediaTime100Nanoseconds,
            Math.Max(1, keyframe.EffectiveTransitionDuration100Nanoseconds),
            keyframe.Easing,
            keyframe.Speed,
            keyframe.MotionSemantics,
            index,
            timestamp100Nanoseconds);
    }

    /// <summary>
    /// minimum is the last boundary at or before the anchor (or 0), maximum the first boundary
    /// after it; the upper side is exclusive. With boundaries {0, 50 000 000} and anchor 49 000
    /// 000, a sample at 51 000 000 becomes 49 999 999.
    /// </summary>
    public long ClampSampleTimestamp(
        long anchorTimestamp100Nanoseconds,
        long sampleTimestamp100Nanoseconds)
    {
        long minimum = 0;
        long maximum = long.MaxValue;
        foreach (long boundary in _continuityBoundaries100Nanoseconds)
        {
            if (boundary <= anchorTimestamp100Nanoseconds)
            {
                minimum = Math.Max(minimum, boundary);
                continue;
            }
            maximum = boundary;
            break;
        }
        // Without a later boundary there is no upper limit; otherwise maximum - 1 is kept no lower
        // than minimum.
        long safeMaximum = maximum == long.MaxValue
            ? long.MaxValue
            : Math.Max(minimum, maximum - 1);
        return Math.Clamp(
            sampleTimestamp100Nanoseconds,
            minimum,
            safeMaximum);
    }

    private RecordingZoomTransform EvaluateTransition(
        RecordingZoomTransform from,
        RecordingZoomTransform to,
        long startTime100Nanoseconds,
        long duration100Nanoseconds,
        RecordingCameraEasing easing,
        RecordingMotionSpeed speed,
        RecordingCameraMotionSemantics semantics,
        int keyframeIndex,
        long timestamp100Nanoseconds)
    {
        // Progress is 0 before the start, 1 after the end and the elapsed fraction in between.
        double amount = Math.Clamp(
            Math.Max(0, timestamp100Nanoseconds - startTime100Nanoseconds)
                / (double)Math.Max(1, duration100Nanoseconds),
            0,
            1);
        // Cinematic ease-in-out uses either the linked Hermite path or the shared motion profile
        // in normalized 0–1 coordinates, then converts back to pixels.
        if (semantics == RecordingCameraMotionSemantics.Cinematic
            && easing == RecordingCameraEasing.EaseInOutCubic)
        {
            if (keyframeIndex >= 0
                && _keyframes[keyframeIndex].Continuity == RecordingCameraContinuity.LinkedHandoff)
            {
                return EvaluateLinkedCinematicTransition(
                    keyframeIndex,
                    from,
                    to,
                    duration100Nanoseconds,
                    amount);
            }

            var pose = RecordingCameraMotionProfiles.EvaluateCinematicPose(
                new RecordingCameraMotionPose(
                    from.CenterX / _width,
                    from.CenterY / _height,
                    from.Scale),
                new RecordingCameraMotionPose(
                    to.CenterX / _width,
                    to.CenterY / _height,
                    to.Scale),
                amount,
                speed);
            return new RecordingZoomTransform(
                pose.Scale,
                pose.FocusX * _width,
                pose.FocusY * _height);
        }
        double progress = ApplyEasing(amount, easing, speed, semantics);
        // Cinematic moves interpolate 1/scale: from 1 to 4 at progress 0.5 gives 1 / 0.625 = 1.6
        // instead of the linear 2.5.
        double scale = semantics == RecordingCameraMotionSemantics.Cinematic
            ? 1.0 / Lerp(
                1.0 / Math.Max(1, from.Scale),
                1.0 / Math.Max(1, to.Scale),
                progress)
            : Lerp(from.Scale, to.Scale, progress);
        double centerX = Lerp(from.CenterX, to.CenterX, progress);
        double centerY = Lerp(from.CenterY, to.CenterY, progress);
        // Non-cinematic results keep the interpolated center unclamped.
        if (semantics != RecordingCameraMotionSemantics.Cinematic)
            return new RecordingZoomTransform(scale, centerX, centerY);

        // Cinematic results keep the visible window inside the frame: at scale 2 on a 1920-wide
        // frame the center stays within 480–1440.
        double halfWidth = _width / (2.0 * Math.Max(1, scale));
        double halfHeight = _height / (2.0 * Math.Max(1, scale));
        return new RecordingZoomTransform(
            scale,
            Math.Clamp(centerX, halfWidth, _width - halfWidth),
            Math.Clamp(centerY, halfHeight, _height - halfHeight));
    }

    /// <summary>
    /// Spline for a chain of linked handoffs: zero tangents give ease-in and ease-out at the ends,
    /// while a linked neighbor on either side supplies a tangent so the speed carries through the
    /// joint.
    /// </summary>
    private RecordingZoomTransform EvaluateLinkedCinematicTransition(
        int keyframeIndex,
        RecordingZoomTransform from,
        RecordingZoomTransform to,
        long duration100Nanoseconds,
        double normalizedProgress)
    {
        var fromPose = ToNormalizedPose(from);
        var toPose = ToNormalizedPose(to);
        var fromTangent = new RecordingCameraMotionPose(0, 0, 0);
        var toTangent = new RecordingCameraMotionPose(0, 0, 0);
        if (TryResolvePreviousLinkedNeighbor(
                keyframeIndex,
                out var previousPose,
                out long previousDuration100Nanoseconds))
        {
            // Tangents are scaled by this segment's share of the combined time; with 1 s before
            // and 1 s here the ratio is 0.5, so a previous focus 0.2 and target 0.8 give a start
            // tangent of 0.3.
            double combinedDuration = Math.Max(
                1,
                previousDuration100Nanoseconds + (double)duration100Nanoseconds);
            double ratio = duration100Nanoseconds / combinedDuration;
            fromTangent = BuildPoseTangent(previousPose, toPose, ratio);
        }
        if (TryResolveNextLinkedNeighbor(
                keyframeIndex,
                out var nextPose,
                out long nextDuration100Nanoseconds))
        {
            double combinedDuration = Math.Max(
                1,
                duration100Nanoseconds + (double)nextDuration100Nanoseconds);
            double ratio = duration100Nanoseconds / combinedDuration;
            toTangent = BuildPoseTangent(fromPose, nextPose, ratio);
        }

        double u = Math.Clamp(normalizedProgress, 0, 1);
        double focusX = Hermite(fromPose.FocusX, toPose.FocusX, fromTangent.FocusX, toTangent.FocusX, u);
        double focusY = Hermite(fromPose.FocusY, toPose.FocusY, fromTangent.FocusY, toTangent.FocusY, u);
        // Scale is splined as camera height, 1/scale, matching the tangents from BuildPoseTangent.
        double cameraHeight = Hermite(
            1.0 / Math.Clamp(fromPose.Scale, 1, 4),
            1.0 / Math.Clamp(toPose.Scale, 1, 4),
            fromTangent.Scale,
            toTangent.Scale,
            u);
        // Spline overshoot is bounded by keeping the height at least 0.25 and the resulting scale
        // within 1–4.
        double scale = Math.Clamp(1.0 / Math.Max(0.25, cameraHeight), 1, 4);
        // Half the visible fraction, the same on both axes in normalized units; at scale 2 the
        // focus is held within 0.25–0.75.
        double halfVisibleWidth = 1.0 / (2.0 * scale);
        return new RecordingZoomTransform(
            scale,
            Math.Clamp(focusX, halfVisibleWidth, 1 - halfVisibleWidth) * _width,
            Math.Clamp(focusY, halfVisibleWidth, 1 - halfVisibleWidth) * _height);
    }

    /// <summary>
    /// Full frame: scale 1 centered on the frame, built anew on each access.
    /// </summary>
    private RecordingZoomTransform Identity => new(1, _width / 2.0, _height / 2.0);

    /// <summary>
    /// A non-finite scale counts as 1 and scale is clamped to 1–4; near-1 scale or an AeroBubble
    /// gives full frame. Otherwise focus is clamped to 0–1 and then moved so the window fits: at
    /// scale 2 on 1920 pixels, focus 0.1 (192) becomes 480.
    /// </summary>
    private RecordingZoomTransform ResolveTarget(RecordingCameraKeyframe keyframe)
    {
        double scale = double.IsFinite(keyframe.Scale)
            ? Math.Clamp(keyframe.Scale, 1, 4)
            : 1;
        if (scale <= 1.000001 || keyframe.AeroBubble is not null)
            return Identity;

        double centerX = Math.Clamp(keyframe.FocusX, 0, 1) * _width;
        double centerY = Math.Clamp(keyframe.FocusY, 0, 1) * _height;
        double halfWidth = _width / (2.0 * scale);
        double halfHeight = _height / (2.0 * scale);
        centerX = Math.Clamp(centerX, halfWidth, _width - halfWidth);
        centerY = Math.Clamp(centerY, halfHeight, _height - halfHeight);
        return new RecordingZoomTransform(scale, centerX, centerY);
    }

    private RecordingZoomTransform ResolveTransitionTarget(int keyframeIndex)
    {
        var keyframe = _keyframes[keyframeIndex];
        var own = ResolveTarget(keyframe);
        // Only a full-frame keyframe can redirect; a zoomed keyframe, a break, a discontinuous
        // keyframe or the last keyframe keeps its own target.
        if (!own.IsIdentity(_width, _height)
            || keyframe.TimelineBreakBefore
            || keyframe.Continuity == RecordingCameraContinuity.Discontinuous
            || keyframeIndex + 1 >= _keyframes.Length)
        {
            return own;
        }

        // If the next keyframe is itself zoomed and this transition ends exactly at its time with
        // no boundary in between, the move heads straight to the next zoom, so the camera does not
        // pass through full frame between two zooms.
        var next = _keyframes[keyframeIndex + 1];
        var nextTarget = ResolveTarget(next);
        if (next.TimelineBreakBefore
            || next.Continuity == RecordingCameraContinuity.Discontinuous
            || nextTarget.IsIdentity(_width, _height))
        {
            return own;
        }

        // End time computed as in SafeTransitionEnd, saturating at long.MaxValue.
        long duration100Nanoseconds = Math.Max(1, keyframe.TransitionDuration100Nanoseconds);
        long transitionEnd100Nanoseconds = keyframe.MediaTime100Nanoseconds
            > long.MaxValue - duration100Nanoseconds
            ? long.MaxValue
            : keyframe.MediaTime100Nanoseconds + duration100Nanoseconds;
        if (transitionEnd100Nanoseconds != next.MediaTime100Nanoseconds
            || HasContinuityBoundary(
                keyframe.MediaTime100Nanoseconds,
                transitionEnd100Nanoseconds))
        {
            return own;
        }

        return nextTarget;
    }

    /// <summary>
    /// Searches backward for a linked handoff whose transition ends exactly at this keyframe and
    /// whose target is a zoom, then uses the nearest earlier keyframe with a zoomed own target as
    /// the pose before it. The first such handoff ends the search, returning false if no earlier
    /// zoom exists.
    /// </summary>
    private bool TryResolvePreviousLinkedNeighbor(
        int keyframeIndex,
        out RecordingCameraMotionPose pose,
        out long duration100Nanoseconds)
    {
        pose = default;
        duration100Nanoseconds = 0;
        long keyframeTime100Nanoseconds = _keyframes[keyframeIndex].MediaTime100Nanoseconds;
        for (int index = keyframeIndex - 1; index >= 0; index--)
        {
            var candidate = _keyframes[index];
            if (candidate.Continuity != RecordingCameraContinuity.LinkedHandoff
                || SafeTransitionEnd(candidate) != keyframeTime100Nanoseconds)
                continue;

            // A handoff that resolves to full frame is skipped and the search continues further
            // back.
            if (ResolveTransitionTarget(index).IsIdentity(_width, _height))
                continue;
            for (int previousIndex = index - 1; previousIndex >= 0; previousIndex--)
            {
                var previousTarget = ResolveTarget(_keyframes[previousIndex]);
                if (previousTarget.IsIdentity(_width, _height))
                    continue;
                pose = ToNormalizedPose(previousTarget);
                duration100Nanoseconds = Math.Max(1, candidate.TransitionDuration100Nanoseconds);
                return true;
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// Keyframes are sorted, so the scan stops once past this transition's end; the first linked
    /// handoff starting exactly at the end provides the pose, and one aiming at full frame yields
    /// false.
    /// </summary>
    private bool TryResolveNextLinkedNeighbor(
        int keyframeIndex,
        out RecordingCameraMotionPose pose,
        out long duration100Nanoseconds)
    {
        pose = default;
        duration100Nanoseconds = 0;
        long keyframeEnd100Nanoseconds = SafeTransitionEnd(_keyframes[keyframeIndex]);
        for (int index = keyframeIndex + 1; index < _keyframes.Length; index++)
        {
            var candidate = _keyframes[index];
            if (candidate.MediaTime100Nanoseconds > keyframeEnd100Nanoseconds)
                return false;
            if (candidate.MediaTime100Nanoseconds != keyframeEnd100Nanoseconds
                || candidate.Continuity != RecordingCameraContinuity.LinkedHandoff)
                continue;

            var nextTarget = ResolveTransitionTarget(index);
            if (nextTarget.IsIdentity(_width, _height))
                return false;
            pose = ToNormalizedPose(nextTarget);
            duration100Nanoseconds = Math.Max(1, candidate.TransitionDuration100Nanoseconds);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Difference between two poses times a factor; the scale component is taken in 1/scale,
    /// clamped to 1–4, to match the camera-height spline.
    /// </summary>
    private static RecordingCameraMotionPose BuildPoseTangent(
        RecordingCameraMotionPose from,
        RecordingCameraMotionPose to,
        double scale)
    {
        return new RecordingCameraMotionPose(
            (to.FocusX - from.FocusX) * scale,
            (to.FocusY - from.FocusY) * scale,
            (1.0 / Math.Clamp(to.Scale, 1, 4) - 1.0 / Math.Clamp(from.Scale, 1, 4)) * scale);
    }

    /// <summary>
    /// Pixel center to 0–1 fractions of the frame, keeping the scale.
    /// </summary>
    private RecordingCameraMotionPose ToNormalizedPose(RecordingZoomTransform transform)
        => new(
            transform.CenterX / _width,
            transform.CenterY / _height,
            transform.Scale);

    /// <summary>
    /// Inclusive on both ends, scanning every boundary.
    /// </summary>
    private bool HasContinuityBoundary(long start100Nanoseconds, long end100Nanoseconds)
        => _continuityBoundaries100Nanoseconds.Any(boundary =>
            boundary >= start100Nanoseconds && boundary <= end100Nanoseconds);

    /// <summary>
    /// Relies on the ascending order of _continuityBoundaries100Nanoseconds.
    /// </summary>
    private bool IsContinuityBoundary(long timestamp100Nanoseconds)
        => Array.BinarySearch(
            _continuityBoundaries100Nanoseconds,
            timestamp100Nanoseconds) >= 0;

    /// <summary>
    /// Start plus a duration of at least one tick, saturating at long.MaxValue instead of
    /// overflowing.
    /// </summary>
    private static long SafeTransitionEnd(RecordingCameraKeyframe keyframe)
    {
        long duration100Nanoseconds = Math.Max(
            1,
            keyframe.TransitionDuration100Nanoseconds);
        return keyframe.MediaTime100Nanoseconds
            > long.MaxValue - duration100Nanoseconds
            ? long.MaxValue
            : keyframe.MediaTime100Nanoseconds + duration100Nanoseconds;
    }

    /// <summary>
    /// Negative reset timestamps are dropped while clip edges and discontinuous keyframe times are
    /// clamped to 0; the set removes duplicates before sorting.
    /// </summary>
    private static long[] BuildContinuityBoundaries(
        IReadOnlyList<RecordingCameraKeyframe> keyframes,
        IReadOnlyList<RecordingVideoClip> videoClips,
        IReadOnlyList<long> resetTimestamps100Nanoseconds)
    {
        var boundaries = new HashSet<long>(
            resetTimestamps100Nanoseconds.Where(timestamp => timestamp >= 0));
        foreach (var clip in videoClips)
        {
            boundaries.Add(Math.Max(0, clip.Start100Nanoseconds));
            boundaries.Add(Math.Max(0, clip.End100NanosecondsExclusive));
        }
        foreach (var keyframe in keyframes)
        {
            if (keyframe.Continuity == RecordingCameraContinuity.Discontinuous)
                boundaries.Add(Math.Max(0, keyframe.MediaTime100Nanoseconds));
        }
        return boundaries.OrderBy(timestamp => timestamp).ToArray();
    }

    /// <summary>
    /// Cubic Hermite in u clamped to 0–1: u = 0 gives from, u = 1 gives to, and at u = 0.5 the four
    /// basis weights are 0.5, 0.125, 0.5 and -0.125. Tangents are in units per whole segment.
    /// </summary>
    private static double Hermite(
        double from,
        double to,
        double fromTangent,
        double toTangent,
        double amount)
    {
        double u = Math.Clamp(amount, 0, 1);
        double u2 = u * u;
        double u3 = u2 * u;
        return (2 * u3 - 3 * u2 + 1) * from
            + (u3 - 2 * u2 + u) * fromTangent
            + (-2 * u3 + 3 * u2) * to
            + (u3 - u2) * toTangent;
    }

    /// <summary>
    /// Clamps progress to 0–1 and maps it through the chosen curve; unknown easings stay linear.
    /// </summary>
    private static double ApplyEasing(
        double value,
        RecordingCameraEasing easing,
        RecordingMotionSpeed speed,
        RecordingCameraMotionSemantics semantics)
    {
        value = Math.Clamp(value, 0, 1);
        if (easing == RecordingCameraEasing.EaseInOutCubic
            && semantics == RecordingCameraMotionSemantics.Cinematic)
            return RecordingCameraMotionProfiles.EvaluateCinematicProgress(value, speed);

        // Slow ease-in-out uses 6u⁵ - 15u⁴ + 10u³, e.g. 0.25 maps to about 0.104 instead of the
        // cubic 0.0625.
        if (easing == RecordingCameraEasing.EaseInOutCubic
            && speed == RecordingMotionSpeed.Slow)
            return value * value * value
                * (value * (value * 6 - 15) + 10);

        // EaseOutCubic at 0.5 gives 0.875; EaseInOutCubic uses 4u³ below 0.5 and mirrors it above.
        return easing switch
        {
            RecordingCameraEasing.EaseOutCubic => 1 - Math.Pow(1 - value, 3),
            RecordingCameraEasing.EaseInOutCubic => value < 0.5
                ? 4 * value * value * value
                : 1 - Math.Pow(-2 * value + 2, 3) / 2,
            _ => value
        };
    }

    /// <summary>
    /// Unclamped; amounts outside 0–1 extrapolate.
    /// </summary>
    private static double Lerp(double from, double to, double amount)
        => from + (to - from) * amount;
}
