/*
 * Lets the user move and resize the Aero Bubble directly on the studio preview, and turns
 * automatic zoom suggestions into timeline ghosts that can be added or dismissed. A drag starts in
 * TryBeginStudioAeroBubbleDrag, runs through UpdateStudioAeroBubbleDrag and ends in
 * EndStudioAeroBubbleDrag or CancelStudioAeroBubbleDrag, all inside one edit-history gesture.
 * Those methods share the _aeroBubbleDrag fields, and a value of None means no drag is active.
 * Suggestions are planned once per clips, trim and sensitivity, turned into a cached camera track,
 * and grouped into runs. Runs already handled or overlapping an existing zoom are dropped before
 * they are shown or adopted.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    private bool TryLocateStudioAeroBubble(out AeroBubbleOnFrame? bubble, out RectangleF frame)
    {
        // Both outputs are reset first so every false return leaves them defined.
        bubble = null;
        frame = default;
        // The bubble magnifies wherever the camera is - the Zoom tool's whole world. The Focus panel shares the same
        // transform fields, but the bubble is never part of the freehand focus it retargets.
        if (!_recordingEditingEnabled || _editingZoomFocus || _studioToolMode is not (RecordingEditorToolMode.Select or RecordingEditorToolMode.Zoom)
            || !TryGetStudioPreviewFrameBounds(out frame) || frame.Width < 8f || frame.Height < 8f
            || !TryCurrentStudioSourceTimestamp(out long sourceTimestamp))
            return false;
        AeroBubbleOnFrame? located = RecordingAeroBubbleRenderer.Locate(
            _state, sourceTimestamp, ResolveStudioInteractionCameraTransform(sourceTimestamp),
            (int)Math.Round(frame.Width), (int)Math.Round(frame.Height));
        // The negated comparison also rejects a NaN opacity, so a bubble must be more than 5%
        // visible to be hit or drawn.
        if (located is null || !(located.Opacity > 0.05f))
            return false;
        bubble = located;
        return true;
    }

    /// <summary>
    /// The pointer is mapped into frame pixels without clamping. The comparisons below treat a
    /// reach of 1 as the bubble outline. The edge band is 9 frame pixels over the smaller radius,
    /// and that radius is held to at least 4. With a 90 px radius the band is 0.1, so a reach from
    /// 0.9 to 1.1 resizes. Resize is checked first, and a bubble with FollowCursor set can be
    /// resized but never moved.
    /// </summary>
    private StudioAeroBubbleDrag HitStudioAeroBubble(Point location, out AeroBubbleOnFrame? bubble, out SKPoint point)
    {
        point = default;
        if (!TryLocateStudioAeroBubble(out bubble, out RectangleF frame)
            || !TryMapPreviewPointToFrameNormalized(location, clampToFrame: false, out double normalizedX, out double normalizedY))
            return StudioAeroBubbleDrag.None;

        point = new SKPoint((float)(normalizedX * frame.Width), (float)(normalizedY * frame.Height));
        float reach = bubble!.Reach(point);
        float edge = 9f / Math.Max(4f, Math.Min(bubble.RadiusX, bubble.RadiusY));
        if (Math.Abs(reach - 1f) <= edge) return StudioAeroBubbleDrag.Resize;
        return reach < 1f && !bubble.Settings.FollowCursor ? StudioAeroBubbleDrag.Move : StudioAeroBubbleDrag.None;
    }

    /// <summary>
    /// Returns false without touching the cursor, so the caller keeps control of the cursor when
    /// the pointer is off the bubble.
    /// </summary>
    private bool UpdateStudioAeroBubbleCursor(Point location)
    {
        var part = HitStudioAeroBubble(location, out _, out _);
        if (part == StudioAeroBubbleDrag.None)
            return false;
        _preview.Cursor = part == StudioAeroBubbleDrag.Resize ? Cursors.SizeNWSE : Cursors.SizeAll;
        return true;
    }

    private bool TryBeginStudioAeroBubbleDrag(Point location)
    {
        StudioAeroBubbleDrag part = HitStudioAeroBubble(location, out AeroBubbleOnFrame? hit, out SKPoint point);
        if (part == StudioAeroBubbleDrag.None)
            return false;

        // A missing selected segment also counts as a change, so grabbing a bubble always leaves
        // its keyframe selected.
        bool changedSelection = GetSelectedStudioZoomSegment()?.PrimaryKeyframeId != hit!.PrimaryKeyframeId;
        if (changedSelection)
        {
            _selectedZoomKeyframeId = hit.PrimaryKeyframeId;
            if (_studioTimeline is not null)
                _studioTimeline.Selection = _studioSelection;
            RefreshStudioZoomInspector();
            ShowStudioSelectionInspector();
        }

        // The gesture opened here is committed in EndStudioAeroBubbleDrag or canceled in
        // CancelStudioAeroBubbleDrag. Every change during the drag therefore falls inside it.
        BeginRecordingEditHistoryGesture();
        _aeroBubbleDrag = part;
        _aeroBubbleDragKeyframeId = hit.PrimaryKeyframeId;
        // Keeping the offset between pointer and anchor lets a move hold the grab point instead of
        // snapping the anchor under the pointer.
        _aeroBubbleDragOffset = new SKPoint(point.X - hit.Anchor.X, point.Y - hit.Anchor.Y);
        _aeroBubbleDragStart = hit;
        // Resize divides by this value, and the 0.2 floor keeps that ratio bounded.
        _aeroBubbleDragStartReach = Math.Max(0.2f, hit.Reach(point));
        // Capture keeps move and release events coming while the pointer leaves the preview.
        _preview.Capture = true;
        _preview.Cursor = part == StudioAeroBubbleDrag.Resize ? Cursors.SizeNWSE : Cursors.SizeAll;
        _status.Text = part == StudioAeroBubbleDrag.Resize
            ? "Drag the edge to make the Aero Bubble bigger or smaller."
            : "Move the Aero Bubble onto the spot it should magnify.";
        return true;
    }

    /// <summary>
    /// Returns true whenever a drag is active, even when it skips the update. It skips if the
    /// keyframe is gone, no bubble is located, or the located bubble belongs to another keyframe.
    /// The pointer is clamped to the frame here, unlike during hit testing.
    /// </summary>
    private bool UpdateStudioAeroBubbleDrag(Point location)
    {
        if (_aeroBubbleDrag == StudioAeroBubbleDrag.None)
            return false;

        RecordingAeroBubbleSettings? settings = _state.CameraTrack.Keyframes
            .FirstOrDefault(item => item.Id == _aeroBubbleDragKeyframeId)?.AeroBubble;
        if (settings is null || !TryLocateStudioAeroBubble(out AeroBubbleOnFrame? located, out RectangleF frame)
            || located!.PrimaryKeyframeId != _aeroBubbleDragKeyframeId
            || !TryMapPreviewPointToFrameNormalized(location, clampToFrame: true, out double normalizedX, out double normalizedY))
            return true;

        var point = new SKPoint((float)(normalizedX * frame.Width), (float)(normalizedY * frame.Height));
        RecordingAeroBubbleSettings next;
        if (_aeroBubbleDrag == StudioAeroBubbleDrag.Resize && _aeroBubbleDragStart is not null)
        {
            double start = _aeroBubbleDragStart.Settings.ResolvedDiameter;
            // Reach is measured against the start snapshot, not the live bubble, so the scale does
            // not compound across move events. For example, a start diameter of 0.3, a start reach
            // of 1.0 and a current reach of 1.5 give 0.45 before Normalize.
            next = settings with { Diameter = start * _aeroBubbleDragStart.Reach(point) / _aeroBubbleDragStartReach };
        }
        else
        {
            (double spotX, double spotY) = located.SpotAt(new SKPoint(
                point.X - _aeroBubbleDragOffset.X, point.Y - _aeroBubbleDragOffset.Y));
            // The grab offset is removed before SpotAt converts the position, so the spot follows
            // the point where the bubble was grabbed.
            next = settings with { SpotX = spotX, SpotY = spotY };
        }

        next = next.Normalize();
        // Normalizing before the comparison means a move that changes nothing does not apply the
        // setting or repaint the preview.
        if (next != settings)
        {
            ApplyStudioAeroBubble(_aeroBubbleDragKeyframeId, next, true);
            _preview.Invalidate();
        }
        return true;
    }

    private bool EndStudioAeroBubbleDrag(MouseEventArgs eventArgs)
    {
        if (_aeroBubbleDrag == StudioAeroBubbleDrag.None
            || eventArgs.Button != MouseButtons.Left)
            return false;

        // The release point is applied first, so the last pointer position counts even if no move
        // event reported it.
        UpdateStudioAeroBubbleDrag(eventArgs.Location);
        // Read before the reset below, which clears the drag kind.
        bool resized = _aeroBubbleDrag == StudioAeroBubbleDrag.Resize;
        _aeroBubbleDrag = StudioAeroBubbleDrag.None;
        _aeroBubbleDragStart = null;
        _preview.Capture = false;
        CommitRecordingEditHistoryGesture();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        double? diameter = _state.CameraTrack.Keyframes.FirstOrDefault(item => item.Id == _aeroBubbleDragKeyframeId)?.AeroBubble?.ResolvedDiameter;
        // P0 shows the resolved diameter as a whole percent, so 0.25 reads as 25 percent. A move,
        // or a missing keyframe, reports only that the bubble moved.
        _status.Text = resized && diameter is { } size ? $"Aero Bubble size {size:P0}." : "Aero Bubble moved.";
        // The state is already cleared here, so the hover cursor reflects the bubble under the
        // release point.
        if (!UpdateStudioAeroBubbleCursor(eventArgs.Location))
            _preview.Cursor = Cursors.Default;
        return true;
    }

    private bool CancelStudioAeroBubbleDrag()
    {
        if (_aeroBubbleDrag == StudioAeroBubbleDrag.None)
            return false;
        _aeroBubbleDrag = StudioAeroBubbleDrag.None;
        _aeroBubbleDragStart = null;
        _preview.Capture = false;
        // Zoom mode returns to its crosshair cursor; every other tool gets the default one.
        _preview.Cursor = _studioToolMode == RecordingEditorToolMode.Zoom ? CrosshairCursor.For(_preview) : Cursors.Default;
        CancelRecordingEditHistoryGesture();
        // After the gesture is canceled, the timeline, inspector and preview are rebuilt from
        // _state.
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        QueueStudioPreview();
        _preview.Invalidate();
        _status.Text = "Aero Bubble change canceled.";
        return true;
    }

    private void DrawStudioAeroBubbleHandles(Graphics graphics)
    {
        // Handles appear only when playback is stopped and the visible bubble belongs to the
        // selected zoom segment.
        if (_playbackActive || !TryLocateStudioAeroBubble(out AeroBubbleOnFrame? bubble, out RectangleF frame)
            || GetSelectedStudioZoomSegment()?.PrimaryKeyframeId != bubble!.PrimaryKeyframeId)
            return;

        // Probe points 8 frame pixels from the center flip inward near the right or bottom edge,
        // so they stay inside the frame when mapped.
        float inwardX = bubble.Center.X + 8f <= frame.Width ? 8f : -8f;
        float inwardY = bubble.Center.Y + 8f <= frame.Height ? 8f : -8f;
        if (!TryMapFrameNormalizedPointToPreview(bubble.Center.X / frame.Width, bubble.Center.Y / frame.Height, out PointF center)
            || !TryMapFrameNormalizedPointToPreview((bubble.Center.X + inwardX) / frame.Width, bubble.Center.Y / frame.Height, out PointF inwardPoint)
            || !TryMapFrameNormalizedPointToPreview(bubble.Center.X / frame.Width, (bubble.Center.Y + inwardY) / frame.Height, out PointF inwardVertical))
            return;

        // The distance in the preview between center and probe, divided by 8, gives preview pixels
        // per frame pixel on each axis. If 8 frame pixels span 4 preview pixels, a RadiusX of 100
        // draws as 50.
        float radiusX = Math.Max(4f, MathF.Abs(inwardPoint.X - center.X) / 8f * bubble.RadiusX);
        float radiusY = Math.Max(4f, MathF.Abs(inwardVertical.Y - center.Y) / 8f * bubble.RadiusY);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var shadow = new Pen(Color.FromArgb(90, 0, 0, 0), 3f);
        using var outline = new Pen(Color.FromArgb(220, 255, 255, 255), 1.5f) { DashStyle = DashStyle.Dash };
        var outer = new RectangleF(center.X - radiusX, center.Y - radiusY, radiusX * 2f, radiusY * 2f);
        graphics.DrawEllipse(shadow, outer);
        graphics.DrawEllipse(outline, outer);

        // One handle marks both the size and, through its position, the resolved Aero Bubble direction.
        float directionX = bubble.Center.X + bubble.RadiusX * 0.7071f <= frame.Width ? 0.7071f : -0.7071f;
        float directionY = bubble.Center.Y + bubble.RadiusY * 0.7071f <= frame.Height ? 0.7071f : -0.7071f;
        // 0.7071 places the handle on the ellipse at 45 degrees on each axis. Each axis flips sign
        // when the handle would fall past the frame edge.
        var handlePoint = new PointF(center.X + radiusX * directionX, center.Y + radiusY * directionY);
        using var handleFill = new SolidBrush(_theme.Accent);
        using var handleEdge = new Pen(Color.White, 1.5f);
        // A 10 px accent dot centered on the handle point, ringed in white.
        graphics.FillEllipse(handleFill, handlePoint.X - 5f, handlePoint.Y - 5f, 10f, 10f);
        graphics.DrawEllipse(handleEdge, handlePoint.X - 5f, handlePoint.Y - 5f, 10f, 10f);
    }

    private IReadOnlyList<RecordingTimelineZoomKeyframe> BuildCurrentAutomaticStudioZoomSuggestions()
    {
        var key = (Clips: _state.VideoClips, _state.Trim, Sensitivity: _autoZoomSensitivity);
        // Clips are compared by reference, while trim and sensitivity are compared by value. A new
        // clips list with equal contents still triggers re-planning.
        if (_zoomSuggestionKey is { } cached &&
            ReferenceEquals(cached.Clips, key.Clips) &&
            cached.Trim == key.Trim &&
            cached.Sensitivity == key.Sensitivity)
            return _zoomSuggestionPlan!;

        _zoomSuggestionPlan = PlanAutomaticStudioZoomSuggestions();
        // Clearing the cached track makes CurrentStudioSuggestionTrack rebuild it from the new
        // plan.
        _zoomSuggestionTrack = null;
        _zoomSuggestionKey = key;
        return _zoomSuggestionPlan;
    }

    private RecordingCameraTrack CurrentStudioSuggestionTrack()
    {
        IReadOnlyList<RecordingTimelineZoomKeyframe> suggestions = BuildCurrentAutomaticStudioZoomSuggestions();
        // The track is built once per plan, and an empty plan gives RecordingCameraTrack.Empty.
        return _zoomSuggestionTrack ??= suggestions.Count == 0
            ? RecordingCameraTrack.Empty
            : RecordingCameraTrack.FromTimelineSuggestions(suggestions, _timelineAnalysis.SourceBounds, _source.Duration100Nanoseconds);
    }

    private (RecordingTimelineZoomSuggestion Suggestion, IReadOnlyList<RecordingCameraSegment> Segments)[] BuildStudioZoomSuggestionRuns()
    {
        if (!_recordingEditingEnabled)
            return [];

        long duration = _source.Duration100Nanoseconds;
        IReadOnlyList<RecordingCameraSegment> suggestedSegments = CurrentStudioSuggestionTrack().BuildSegments(duration);
        if (suggestedSegments.Count == 0)
            return [];

        // Consecutive segments join one run while the previous segment has no reset keyframe and
        // ends at or after the next one starts. Segments at 0 to 2 s and 2 to 5 s form one run
        // from 0 to 5 s, unless the first has a ResetKeyframeId.
        var runs = new List<List<RecordingCameraSegment>>();
        foreach (RecordingCameraSegment segment in suggestedSegments)
        {
            RecordingCameraSegment? previous = runs.Count > 0 ? runs[^1][^1] : null;
            if (previous is { ResetKeyframeId: null } && previous.End100Nanoseconds >= segment.Start100Nanoseconds)
                runs[^1].Add(segment);
            else
                runs.Add([segment]);
        }

        IReadOnlyList<RecordingCameraSegment> existing = _state.CameraTrack.BuildSegments(duration);
        IReadOnlyList<long> handled = _state.HandledZoomSuggestions;
        // A run is identified by its start time. It is dropped if that start is already handled or
        // if the run strictly overlaps any existing zoom, so a zoom that only touches its edge
        // does not hide it.
        return [.. runs
            .Select(run => (Suggestion: new RecordingTimelineZoomSuggestion(run[0].Start100Nanoseconds, run[^1].End100Nanoseconds), Segments: (IReadOnlyList<RecordingCameraSegment>)run))
            .Where(item => !handled.Contains(item.Suggestion.Start100Nanoseconds))
            .Where(item => !existing.Any(zoom =>
                zoom.Start100Nanoseconds < item.Suggestion.End100Nanoseconds &&
                zoom.End100Nanoseconds > item.Suggestion.Start100Nanoseconds))];
    }

    private RecordingTimelineZoomSuggestion[] BuildStudioZoomSuggestionGhosts() =>
        [.. BuildStudioZoomSuggestionRuns().Select(item => item.Suggestion)];

    /// <summary>
    /// Add accepts only the run starting at the requested time, and every other action takes all
    /// runs. Dismiss just marks those starts handled. Any other action appends the suggestion
    /// keyframes referenced by the accepted segments and turns the camera track on.
    /// </summary>
    private void OnStudioZoomSuggestionRequested(RecordingTimelineZoomSuggestionRequestedEventArgs request)
    {
        if (!_recordingEditingEnabled)
            return;

        var runs = BuildStudioZoomSuggestionRuns();
        var accepted = request.Action == RecordingTimelineZoomSuggestionAction.Add
            ? runs.Where(item => item.Suggestion.Start100Nanoseconds == request.Start100Nanoseconds).ToArray()
            : runs.ToArray();
        if (accepted.Length == 0)
            return;

        // The mutation is recorded before _state is replaced.
        RecordRecordingEditMutation();
        IEnumerable<long> handled = _state.HandledZoomSuggestions.Concat(accepted.Select(item => item.Suggestion.Start100Nanoseconds));
        if (request.Action == RecordingTimelineZoomSuggestionAction.Dismiss)
        {
            _state = _state.WithHandledZoomSuggestions(handled);
            UpdateStudioTimelineFromState();
            return;
        }

        var ids = accepted
            .SelectMany(item => item.Segments)
            .SelectMany(segment => segment.KeyframeIds)
            .ToHashSet();
        RecordingCameraKeyframe[] adopted = [.. CurrentStudioSuggestionTrack().Keyframes.Where(keyframe => ids.Contains(keyframe.Id))];
        _state = _state
            .WithCameraKeyframes([.. _state.CameraTrack.Keyframes.Concat(adopted)])
            .WithCameraTrackEnabled(true)
            .WithHandledZoomSuggestions(handled);
        // Only Add moves the selection, onto the first segment's primary keyframe.
        _selectedZoomKeyframeId = request.Action == RecordingTimelineZoomSuggestionAction.Add
            ? accepted[0].Segments[0].PrimaryKeyframeId
            : _selectedZoomKeyframeId;
        SynchronizeStudioZoomToggleFromState();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        if (request.Action == RecordingTimelineZoomSuggestionAction.Add)
            ShowStudioSelectionInspector();
        QueueStudioPreview();
    }

    public void UseAutoZoomPreferences(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _autoZoomSettings = settings;
        // An undefined sensitivity value falls back to Balanced. A different sensitivity changes
        // the suggestion cache key, so the next build plans again.
        _autoZoomSensitivity = Enum.IsDefined(settings.RecordingAutoZoomSensitivity)
            ? settings.RecordingAutoZoomSensitivity
            : RecordingAutoZoomSensitivity.Balanced;
        if (_autoZoomSensitivityChoice is not null)
            _autoZoomSensitivityChoice.SelectedIndex = (int)_autoZoomSensitivity;
        RefreshStudioZoomTrackInspector();
    }
}
