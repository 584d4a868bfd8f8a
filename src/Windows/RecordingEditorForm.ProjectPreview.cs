/*
 * Drives the recording editor's studio preview: picking, showing and deleting timed region effects
 * and video clips, converting between preview-control pixels and source-normalized coordinates,
 * and composing each preview frame. A click is mapped through letterboxing, tilt, canvas padding
 * and the camera transform into normalized source space, then hit-tested against effects visible
 * at the current timestamp. The result updates `_selectedRegionEffectId`, the inspector controls
 * and the status text. Camera transforms come from a small cache of zoom evaluators shared by
 * point mapping and frame rendering. A frame is drawn by resolving a composition plan, drawing the
 * intro, entrance, backdrop or clip content, then applying 3D tilt, the front layer, and webcam
 * plus post-processing last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    private void DeleteSelectedStudioRegion()
    {
        if (_selectedRegionEffectId is not { } id)
        {
            return;
        }

        // Called before `_state` is replaced, so whatever it records reflects the state as it was
        // before the delete.
        RecordRecordingEditMutation();
        // Drops every effect carrying the selected id. If none matches, the state is rebuilt with
        // the same items.
        _state = _state.WithRegionEffects(_state.RegionEffects.Where(item => item.Id != id).ToArray());
        _selectedRegionEffectId = null;
        UpdateStudioTimelineFromState();
        RefreshStudioRegionSummary();
        ShowStudioInspectorCard(_canvasInspectorCard);
        QueueStudioPreview();
        _status.Text = "Deleted. The original recording is unchanged.";
        OfferStatusUndo();
    }

    private void RefreshStudioRegionSummary()
    {
        // The inspector controls may still be null; in that case nothing is refreshed.
        if (_regionSummary == null || _deleteRegion == null ||
            _timedSelectionStart == null || _timedSelectionEnd == null)
        {
            return;
        }

        // A stale id that no longer matches any effect or clip resolves to null, and the inspector
        // then shows the empty-selection text.
        RecordingRegionEffect? selectedEffect = _selectedRegionEffectId is { } selectedEffectId
            ? _state.RegionEffects.FirstOrDefault(item => item.Id == selectedEffectId)
            : null;
        RecordingVideoClip? selectedClip = _selectedVideoClipId is { } selectedClipId
            ? _state.VideoClips.FirstOrDefault(item => item.Id == selectedClipId)
            : null;
        ApplyStudioTimedSelectionInspector(selectedEffect, selectedClip);
    }

    private void ApplyStudioTimedSelectionInspector(
        RecordingRegionEffect? selectedEffect,
        RecordingVideoClip? selectedClip)
    {
        if (_regionSummary == null || _deleteRegion == null ||
            _timedSelectionStart == null || _timedSelectionEnd == null)
        {
            return;
        }

        // When both an effect and a clip are selected, the effect's times win because its non-null
        // start and end short-circuit the `??`.
        long? start = selectedEffect?.Start100Nanoseconds ?? selectedClip?.Start100Nanoseconds;
        long? end = selectedEffect?.End100NanosecondsExclusive ?? selectedClip?.End100NanosecondsExclusive;
        bool hasTime = start.HasValue && end.HasValue;
        // Saves the flag and raises it while controls are written programmatically. The finally
        // block restores the earlier value, so a nested call leaves an outer caller's setting
        // intact.
        bool previousUpdating = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            _regionSummary.Text = BuildStudioTimedSelectionSummary(selectedEffect, selectedClip);
            _timedSelectionStart.Enabled = hasTime;
            _timedSelectionEnd.Enabled = hasTime;
            if (start.HasValue)
            {
                // Clamped to the control's own Minimum and Maximum, so an item reaching past the
                // editable span shows the nearest allowed value instead.
                _timedSelectionStart.Value = Math.Clamp(
                    TimestampToStudioSeconds(start.Value),
                    _timedSelectionStart.Minimum,
                    _timedSelectionStart.Maximum);
            }

            if (end.HasValue)
            {
                _timedSelectionEnd.Value = Math.Clamp(
                    TimestampToStudioSeconds(end.Value),
                    _timedSelectionEnd.Minimum,
                    _timedSelectionEnd.Maximum);
            }

            string itemName = StudioTimedItemName(selectedEffect, selectedClip);
            if (_regionCardHeading != null)
            {
                _regionCardHeading.Text = itemName;
            }

            _deleteRegion.Text = selectedEffect != null || selectedClip != null
                ? "Delete " + itemName.ToLowerInvariant()
                : "Delete";
            _deleteRegion.AccessibleName = selectedEffect != null || selectedClip != null
                ? "Delete the selected " + itemName.ToLowerInvariant()
                : "Delete the selected timeline item";
            // Effects can always be deleted here, but a clip only while at least two remain, so
            // the project never loses its last clip through this button.
            _deleteRegion.Enabled = selectedEffect != null || (selectedClip != null && _state.VideoClips.Count > 1);
        }
        finally
        {
            _updatingStudioEditors = previousUpdating;
        }

        // Runs after the flag is restored, so it sees the normal non-updating state.
        SyncSketchRows();
    }

    /// <summary>
    /// An effect is named by its sketch shape when it has a sketch, otherwise by its Kind. With no
    /// effect, the name is "Video clip" for a clip and "Timeline item" for nothing.
    /// </summary>
    private static string StudioTimedItemName(RecordingRegionEffect? effect, RecordingVideoClip? clip)
    {
        if (effect is null)
        {
            return clip is null ? "Timeline item" : "Video clip";
        }

        return effect.Sketch?.Shape.ToString() ?? effect.Kind.ToString();
    }

    private static string FormatStudioRange(long start100Nanoseconds, long end100Nanoseconds)
    {
        // Times are in 100 ns ticks, matching TimeSpan.TicksPerSecond. For example, a start of
        // 10,000,000 and an end of 35,000,000 give 25,000,000 / 10,000,000 = 2.5, shown as "2.5 s"
        // ("0.0##" keeps one to three decimals).
        long duration = end100Nanoseconds - start100Nanoseconds;
        return FormatTime(start100Nanoseconds) + " → " + FormatTime(end100Nanoseconds) + " · " +
            ((double)duration / TimeSpan.TicksPerSecond).ToString("0.0##") + " s";
    }

    private string BuildStudioTimedSelectionSummary(
        RecordingRegionEffect? selectedEffect,
        RecordingVideoClip? selectedClip)
    {
        // Precedence runs: selected effect range, then selected clip range, then a draw-mode hint,
        // then a count of existing timed effects.
        if (selectedEffect is not null)
        {
            return FormatStudioRange(
                selectedEffect.Start100Nanoseconds,
                selectedEffect.End100NanosecondsExclusive);
        }

        if (selectedClip is not null)
        {
            return FormatStudioRange(selectedClip.Start100Nanoseconds, selectedClip.End100NanosecondsExclusive);
        }

        if (_studioToolMode == RecordingEditorToolMode.Draw)
        {
            return "Drag on the video to draw. New shapes use the settings below.";
        }

        return _state.RegionEffects.Count == 0
            ? "Select a video clip or timed effect on the timeline."
            : _state.RegionEffects.Count + " timed effect(s) • select one on video or timeline";
    }

    private void SelectStudioRegionAtPreviewPoint(Point point)
    {
        // A click outside the mapped picture clears the effect selection. The timeline selection
        // is reassigned so its display stays in step.
        if (!TryMapPreviewPointToSourceNormalized(point, out double normalizedX, out double normalizedY))
        {
            _selectedRegionEffectId = null;
            if (_studioTimeline is not null)
            {
                _studioTimeline.Selection = _studioSelection;
            }

            RefreshStudioRegionSummary();
            return;
        }

        // Without a current source timestamp (for example, in a gap with no source video),
        // visibility cannot be tested, so the selection is cleared the same way.
        if (!TryCurrentStudioSourceTimestamp(out long timestamp))
        {
            _selectedRegionEffectId = null;
            if (_studioTimeline is not null)
            {
                _studioTimeline.Selection = _studioSelection;
            }

            RefreshStudioRegionSummary();
            return;
        }

        // Scans from the end of RegionEffects, so where visible effects overlap the point, the one
        // latest in the list is picked. Bounds are inclusive on all four edges in normalized 0..1
        // space.
        RecordingRegionEffect? effect = _state.RegionEffects
            .Reverse()
            .FirstOrDefault(effect => effect.IsVisibleAt(timestamp) &&
                normalizedX >= effect.X && normalizedX <= effect.X + effect.Width &&
                normalizedY >= effect.Y && normalizedY <= effect.Y + effect.Height);
        _selectedRegionEffectId = effect?.Id;
        if (_studioTimeline is not null)
        {
            _studioTimeline.Selection = _studioSelection;
        }
        RefreshStudioRegionSummary();
        if (effect != null)
        {
            // Picking an effect clears any zoom keyframe or clip selection, so only one kind of
            // item is selected at a time.
            _selectedZoomKeyframeId = null;
            _selectedVideoClipId = null;
            RefreshStudioZoomInspector();
            ShowStudioSelectionInspector();
        }
        else
        {
            ShowStudioInspectorCard(_canvasInspectorCard);
        }
        // Repaints so the preview can draw the new selection state.
        _preview.Invalidate();
        _status.Text = effect == null
            ? "No timed effect at this point and playhead position."
            : effect.Kind + " selected • " + FormatTime(effect.Start100Nanoseconds) + " → " +
                FormatTime(effect.End100NanosecondsExclusive) + ".";
    }

    /// <summary>
    /// Rejects points outside the visible picture or padding, since clampToContent is false.
    /// </summary>
    private bool TryMapPreviewPointToSourceNormalized(Point point, out double normalizedX, out double normalizedY)
        => TryMapPreviewPointToSourceNormalized(point, clampToContent: false, out normalizedX, out normalizedY);

    /// <summary>
    /// Inverse of TryMapSourceNormalizedPointToPreview. The point is undone through the letterbox,
    /// the 3D tilt, the canvas padding and finally the camera zoom. With clampToContent set, points
    /// off the picture are pinned to its edge instead of rejected, which lets drags run past the
    /// border.
    /// </summary>
    private bool TryMapPreviewPointToSourceNormalized(
        Point point,
        bool clampToContent,
        out double normalizedX,
        out double normalizedY)
    {
        normalizedX = 0;
        normalizedY = 0;
        // Widths and heights of at least 1 keep the divisions below finite even with an empty
        // source.
        int sourceWidth = Math.Max(1, _source.Width);
        int sourceHeight = Math.Max(1, _source.Height);
        if (_preview.ClientSize.Width <= 0 || _preview.ClientSize.Height <= 0)
        {
            return false;
        }

        // Fit-inside scale. For a 1000×500 preview of a 1920×1080 source, scale = min(0.521,
        // 0.463) = 0.463, the image is 888.9×500, left = 55.6 and top = 0.
        double scale = Math.Min(
            _preview.ClientSize.Width / (double)sourceWidth,
            _preview.ClientSize.Height / (double)sourceHeight);
        double imageWidth = sourceWidth * scale;
        double imageHeight = sourceHeight * scale;
        double left = (_preview.ClientSize.Width - imageWidth) / 2.0;
        double top = (_preview.ClientSize.Height - imageHeight) / 2.0;
        if (!clampToContent &&
            (point.X < left || point.X > left + imageWidth || point.Y < top || point.Y > top + imageHeight))
        {
            return false;
        }

        // In clamp mode, a point on the letterbox bars is moved onto the nearest picture edge
        // before mapping.
        double sampleX = clampToContent ? Math.Clamp(point.X, left, left + imageWidth) : point.X;
        double sampleY = clampToContent ? Math.Clamp(point.Y, top, top + imageHeight) : point.Y;
        double renderedX = (sampleX - left) / scale;
        double renderedY = (sampleY - top) / scale;
        // Tilt is undone in normalized rendered space. If the point cannot be untilted, the whole
        // mapping fails.
        double untiltedX = renderedX / sourceWidth;
        double untiltedY = renderedY / sourceHeight;
        if (!TryUntiltPreviewNormalized(ref untiltedX, ref untiltedY))
        {
            return false;
        }

        renderedX = untiltedX * sourceWidth;
        renderedY = untiltedY * sourceHeight;
        // Padding is capped at a third of the shorter source side (360 px for 1080 high). This
        // must stay identical to the computation in TryMapSourceNormalizedPointToPreview, or the
        // two mappings stop being inverses.
        int plateMaxPadding = Math.Max(0, Math.Min(sourceWidth, sourceHeight) / 3);
        int padding = Math.Clamp(_state.Canvas.PaddingPixels, 0, plateMaxPadding);
        double contentWidth = Math.Max(1.0, sourceWidth - padding * 2.0);
        double contentHeight = Math.Max(1.0, sourceHeight - padding * 2.0);
        // Without clamping, clicks landing on the padding border around the content are rejected.
        if (!clampToContent &&
            (renderedX < padding || renderedX > padding + contentWidth || renderedY < padding || renderedY > padding + contentHeight))
        {
            return false;
        }

        renderedX = Math.Clamp(renderedX, padding, padding + contentWidth);
        renderedY = Math.Clamp(renderedY, padding, padding + contentHeight);
        // Stretches the padded content back to full source size. With 60 px padding on 1920×1080,
        // content is 1800×960, and a rendered x of 960 maps to (960 − 60) / 1800 × 1920 = 960.
        double sourceX = (renderedX - padding) / contentWidth * sourceWidth;
        double sourceY = (renderedY - padding) / contentHeight * sourceHeight;
        // Uses the interaction camera, which is the identity while a zoom focus is being edited
        // without zoom preview.
        var camera = ResolveStudioInteractionCameraTransform(CurrentStudioSourceTimestampOrStart());
        // Undoes the zoom around the camera centre. With Scale 2 and CenterX 1440, a view x of 960
        // maps to 1440 and a view x of 0 maps to 1440 − 960 / 2 = 960.
        double globalSourceX = camera.CenterX + (sourceX - sourceWidth / 2.0) / camera.Scale;
        double globalSourceY = camera.CenterY + (sourceY - sourceHeight / 2.0) / camera.Scale;
        // The final clamp keeps results inside 0..1, even at the edges after camera inversion.
        normalizedX = Math.Clamp(globalSourceX / sourceWidth, 0, 1);
        normalizedY = Math.Clamp(globalSourceY / sourceHeight, 0, 1);
        return true;
    }

    /// <summary>
    /// Applies the forward chain in the reverse order of TryMapSourceNormalizedPointToPreview:
    /// camera zoom, padding, tilt, letterbox. Inputs are clamped to 0..1 rather than rejected, so
    /// only a zero-size preview or a failed tilt returns false.
    /// </summary>
    private bool TryMapSourceNormalizedPointToPreview(double normalizedX, double normalizedY, out PointF point)
    {
        point = default;
        int sourceWidth = Math.Max(1, _source.Width);
        int sourceHeight = Math.Max(1, _source.Height);
        if (_preview.ClientSize.Width <= 0 || _preview.ClientSize.Height <= 0)
        {
            return false;
        }

        double scale = Math.Min(
            _preview.ClientSize.Width / (double)sourceWidth,
            _preview.ClientSize.Height / (double)sourceHeight);
        double imageWidth = sourceWidth * scale;
        double imageHeight = sourceHeight * scale;
        double left = (_preview.ClientSize.Width - imageWidth) / 2.0;
        double top = (_preview.ClientSize.Height - imageHeight) / 2.0;
        int plateMaxPadding = Math.Max(0, Math.Min(sourceWidth, sourceHeight) / 3);
        int padding = Math.Clamp(_state.Canvas.PaddingPixels, 0, plateMaxPadding);
        double contentWidth = Math.Max(1.0, sourceWidth - padding * 2.0);
        double contentHeight = Math.Max(1.0, sourceHeight - padding * 2.0);

        var camera = ResolveStudioInteractionCameraTransform(CurrentStudioSourceTimestampOrStart());
        double globalSourceX = Math.Clamp(normalizedX, 0, 1) * sourceWidth;
        double globalSourceY = Math.Clamp(normalizedY, 0, 1) * sourceHeight;
        // Forward zoom. With Scale 2 and CenterX 1440 on a 1920-wide source, a global x of 1440
        // lands at the view centre, 960.
        double sourceX = (globalSourceX - camera.CenterX) * camera.Scale + sourceWidth / 2.0;
        double sourceY = (globalSourceY - camera.CenterY) * camera.Scale + sourceHeight / 2.0;
        // Places the view point inside the padded content rectangle and expresses it as a fraction
        // of the full source, which is the space the tilt works in.
        double renderedNormalizedX = (padding + sourceX / sourceWidth * contentWidth) / sourceWidth;
        double renderedNormalizedY = (padding + sourceY / sourceHeight * contentHeight) / sourceHeight;
        if (!TryTiltPreviewNormalized(ref renderedNormalizedX, ref renderedNormalizedY))
        {
            return false;
        }

        // Undoes the normalization and applies the letterbox scale and offset to reach preview
        // pixels.
        double sampleX = renderedNormalizedX * sourceWidth;
        double sampleY = renderedNormalizedY * sourceHeight;
        point = new PointF((float)(left + sampleX * scale), (float)(top + sampleY * scale));
        return true;
    }

    /// <summary>
    /// Falls back to an identity transform (scale 1, centred) for a zero-size source or when no
    /// evaluator applies.
    /// </summary>
    private RecordingZoomTransform ResolveStudioCameraTransform(long timestamp100Nanoseconds)
    {
        if (_source.Width <= 0 || _source.Height <= 0)
        {
            return new RecordingZoomTransform(1.0, _source.Width / 2.0, _source.Height / 2.0);
        }

        return ResolveStudioCameraEvaluator(_state, _source.Width, _source.Height)?.Evaluate(timestamp100Nanoseconds)
            ?? new RecordingZoomTransform(1.0, _source.Width / 2.0, _source.Height / 2.0);
    }

    /// <summary>
    /// Returns null when the camera track is disabled, has no keyframes, or the size is not
    /// positive. Otherwise it returns a cached evaluator whose inputs match by reference and value.
    /// </summary>
    private RecordingZoomTransformEvaluator? ResolveStudioCameraEvaluator(
        RecordingEditState state,
        int width,
        int height)
    {
        if (!state.CameraTrack.Enabled ||
            state.CameraTrack.Keyframes.Count == 0 ||
            width <= 0 ||
            height <= 0)
        {
            return null;
        }

        IReadOnlyList<RecordingCameraKeyframe> keyframes = state.CameraTrack.Keyframes;
        // Cache access and evaluator creation both happen under `_studioCameraEvaluatorCacheSync`,
        // so concurrent callers see a consistent list.
        lock (_studioCameraEvaluatorCacheSync)
        {
            foreach (StudioCameraEvaluatorCacheEntry cached in _studioCameraEvaluatorCache)
            {
                // Keyframes, clips and reset timestamps are matched by reference, so an edit that
                // produces new list instances misses the cache. Size, ZoomMovesCamera and device
                // state are compared by value.
                if (ReferenceEquals(cached.Keyframes, keyframes) &&
                    ReferenceEquals(cached.VideoClips, state.VideoClips) &&
                    ReferenceEquals(
                        cached.TemporalHistoryResetTimestamps100Nanoseconds,
                        state.TemporalHistoryResetTimestamps100Nanoseconds) &&
                    cached.Width == width &&
                    cached.Height == height &&
                    cached.SuppressContentZoom == state.ZoomMovesCamera &&
                    cached.OnDevice == state.Device.Enabled)
                {
                    return cached.Evaluator;
                }
            }

            var evaluator = RecordingZoomTransformEvaluator.ForState(state, width, height);
            // Holds at most four entries. The oldest-added one at index 0 is evicted, and hits do
            // not reorder entries.
            if (_studioCameraEvaluatorCache.Count >= 4)
            {
                _studioCameraEvaluatorCache.RemoveAt(0);
            }

            _studioCameraEvaluatorCache.Add(new StudioCameraEvaluatorCacheEntry(
                keyframes,
                state.VideoClips,
                state.TemporalHistoryResetTimestamps100Nanoseconds,
                width,
                height,
                state.ZoomMovesCamera,
                state.Device.Enabled,
                evaluator));
            return evaluator;
        }
    }

    /// <summary>
    /// Bundles the evaluator, frame size and an optional borrowed render session for one render
    /// pass. StreakSourceMotion defaults to false.
    /// </summary>
    private StudioPreviewCameraContext CreateStudioPreviewCameraContext(
        RecordingEditState state,
        int width,
        int height,
        RecordingCompositionRenderSession? renderSession,
        bool streakSourceMotion = false)
    {
        return new StudioPreviewCameraContext(
            ResolveStudioCameraEvaluator(state, width, height),
            width,
            height,
            renderSession)
        {
            StreakSourceMotion = streakSourceMotion
        };
    }

    private RecordingZoomTransform ResolveStudioInteractionCameraTransform(long timestamp100Nanoseconds)
    {
        // While a zoom focus is being edited without zoom preview, interaction maps to the
        // unzoomed source.
        if (_editingZoomFocus && !_previewZoomDuringFocusEdit)
        {
            return new RecordingZoomTransform(1.0, _source.Width / 2.0, _source.Height / 2.0);
        }

        return ResolveStudioCameraTransform(timestamp100Nanoseconds);
    }

    private static RecordingPreviewFrame RenderStudioProjectPreview(
        RecordingPreviewFrame frame,
        RecordingEditState state,
        long projectTimestamp100Nanoseconds,
        long? sourceTimestamp100Nanoseconds,
        RecordingPreviewFrame? previousSourceFrame,
        StudioPreviewCameraContext cameraContext,
        CancellationToken cancellation)
    {
        // A session carried by the camera context is reused as is. Otherwise a ResponsivePreview
        // session is created for this call and disposed when the method returns.
        RecordingCompositionRenderSession? borrowedSession = cameraContext.RenderSession;
        if (borrowedSession is not null)
        {
            return RenderStudioProjectPreviewCore(
                frame,
                state,
                projectTimestamp100Nanoseconds,
                sourceTimestamp100Nanoseconds,
                previousSourceFrame,
                cameraContext,
                borrowedSession,
                cancellation);
        }

        using var ownedSession = new RecordingCompositionRenderSession(RecordingRenderQualityPolicy.ResponsivePreview);
        return RenderStudioProjectPreviewCore(
            frame,
            state,
            projectTimestamp100Nanoseconds,
            sourceTimestamp100Nanoseconds,
            previousSourceFrame,
            cameraContext,
            ownedSession,
            cancellation);
    }

    /// <summary>
    /// Composes the base frame, then applies 3D tilt and draws the front layer onto the tilted
    /// pixels when the plan goes through the device stage. Webcam and post-processing come last,
    /// over whichever pixel buffer results.
    /// </summary>
    private static RecordingPreviewFrame RenderStudioProjectPreviewCore(
        RecordingPreviewFrame frame,
        RecordingEditState state,
        long projectTimestamp100Nanoseconds,
        long? sourceTimestamp100Nanoseconds,
        RecordingPreviewFrame? previousSourceFrame,
        StudioPreviewCameraContext cameraContext,
        RecordingCompositionRenderSession renderSession,
        CancellationToken cancellation)
    {
        RecordingPreviewFrame withoutWebcam = RenderStudioProjectPreviewUnfiltered(
            frame,
            state,
            projectTimestamp100Nanoseconds,
            sourceTimestamp100Nanoseconds,
            previousSourceFrame,
            cameraContext,
            renderSession,
            cancellation);
        byte[] withoutWebcamPixels = withoutWebcam.BgraPixels;
        Matrix4x4? tiltPlateToOutput = null;
        if (state.Uses3DStage)
        {
            RecordingFrameCompositionPlan plan = RecordingCompositionPlanner.Resolve(
                state,
                projectTimestamp100Nanoseconds,
                sourceTimestamp100Nanoseconds,
                RecordingRenderQualityPolicy.ResponsivePreview);
            // Plans that bypass the device apply tilt and the front layer themselves in
            // RenderStudioProjectPreviewUnfiltered, so they are skipped here to avoid doing it
            // twice.
            if (!plan.BypassesDevice)
            {
                withoutWebcamPixels = renderSession.ApplyTilt3D(
                    withoutWebcam.BgraPixels,
                    withoutWebcam.Width,
                    withoutWebcam.Height,
                    withoutWebcam.Stride,
                    projectTimestamp100Nanoseconds,
                    plan.SourceTimestamp100Nanoseconds,
                    state,
                    cameraContext.Evaluator);
                // Kept on the returned frame as Tilt3DPlateToOutput.
                tiltPlateToOutput = renderSession.LastTilt3DPlateToOutput;
                RecordingSemanticPresentationPlan semantic = plan.SemanticPresentation;
                if (semantic.HasFront &&
                    plan.SourceTimestamp100Nanoseconds is { } tiltSourceTimestamp)
                {
                    // If ApplyTilt3D handed back the input array itself, the pixels are first
                    // copied into the Tilt3D scratch buffer. Drawing the front in place therefore
                    // never writes into the unfiltered frame's buffer.
                    if (ReferenceEquals(withoutWebcamPixels, withoutWebcam.BgraPixels))
                    {
                        // checked makes an oversized stride × height throw OverflowException
                        // instead of wrapping to a wrong length.
                        int tiltBytes = checked(withoutWebcam.Stride * withoutWebcam.Height);
                        byte[] tiltedScratch = renderSession.GetScratch(
                            RecordingCompositionScratchKind.Tilt3D,
                            tiltBytes);
                        withoutWebcamPixels.AsSpan(0, tiltBytes).CopyTo(tiltedScratch);
                        withoutWebcamPixels = tiltedScratch;
                    }

                    RecordingCompositionRenderSession.RenderFrontInPlace(
                        withoutWebcamPixels,
                        withoutWebcam.Width,
                        withoutWebcam.Height,
                        withoutWebcam.Stride,
                        tiltSourceTimestamp,
                        state,
                        plan.SemanticPresentation,
                        cancellation);
                }
            }
        }

        // The plan is resolved again with the same arguments, only to get a source timestamp for
        // the webcam. When the webcam is hidden, null is passed.
        long? cameraTimestamp = state.Webcam.Visible
            ? RecordingCompositionPlanner.Resolve(
                state,
                projectTimestamp100Nanoseconds,
                sourceTimestamp100Nanoseconds,
                RecordingRenderQualityPolicy.ResponsivePreview).SourceTimestamp100Nanoseconds
            : null;
        // The record copy keeps the unfiltered frame's size, stride and timestamp, replacing only
        // the tilt matrix and pixels.
        return withoutWebcam with
        {
            Tilt3DPlateToOutput = tiltPlateToOutput,
            BgraPixels = renderSession.ApplyWebcamAndPostProcessing(
                withoutWebcamPixels,
                withoutWebcam.Width,
                withoutWebcam.Height,
                withoutWebcam.Stride,
                projectTimestamp100Nanoseconds,
                cameraTimestamp,
                state,
                suppressWebcam: false,
                cancellation)
        };
    }

    /// <summary>
    /// Dispatches on the plan's scene. Intro draws the authored intro. PrimaryVideoEntrance blends
    /// from the intro or backdrop into the first content. A missing source timestamp gives a plain
    /// backdrop. RetainedVideo with a transition goes through RenderStudioClipBoundaryTransition,
    /// and other RetainedVideo or gap scenes render directly.
    /// </summary>
    private static RecordingPreviewFrame RenderStudioProjectPreviewUnfiltered(
        RecordingPreviewFrame frame,
        RecordingEditState state,
        long projectTimestamp100Nanoseconds,
        long? sourceTimestamp100Nanoseconds,
        RecordingPreviewFrame? previousSourceFrame,
        StudioPreviewCameraContext cameraContext,
        RecordingCompositionRenderSession renderSession,
        CancellationToken cancellation)
    {
        RecordingFrameCompositionPlan plan = RecordingCompositionPlanner.Resolve(
            state,
            projectTimestamp100Nanoseconds,
            sourceTimestamp100Nanoseconds,
            RecordingRenderQualityPolicy.ResponsivePreview);
        int byteCount = checked(frame.Stride * frame.Height);
        // Only an active intro with a positive duration is drawn. A zero-length intro falls
        // through to the other cases.
        if (plan.SceneKind == RecordingCompositionSceneKind.Intro &&
            state.ActiveIntro is { } intro &&
            intro.Duration100Nanoseconds > 0)
        {
            byte[] introOutput = renderSession.GetScratch(RecordingCompositionScratchKind.Intro, byteCount);
            RecordingAuthoredPresentationRenderer.RenderIntroFrameWithDecodedLogo(
                introOutput,
                frame.Width,
                frame.Height,
                frame.Stride,
                plan.IntroTimestamp100Nanoseconds,
                intro,
                renderSession.ResolveIntroLogo(intro.LogoPng),
                cancellation: cancellation);
            return frame with
            {
                Timestamp100Nanoseconds = projectTimestamp100Nanoseconds,
                BgraPixels = introOutput
            };
        }

        if (plan.SceneKind == RecordingCompositionSceneKind.PrimaryVideoEntrance &&
            plan.EntranceTransition is { } entrance)
        {
            // GetValueOrDefault gives 0 when the planner supplied no source timestamp.
            long sourceTime = plan.SourceTimestamp100Nanoseconds.GetValueOrDefault();
            RecordingPreviewFrame sourceFrame = frame with { Timestamp100Nanoseconds = sourceTime };
            // The incoming side is the active clip, rendered without a previous frame and with
            // camera motion blur into auxiliary buffers, or the background gap when no clip is
            // active.
            StudioRenderBuffer incoming = plan.ActiveClip is not null
                ? RenderStudioSourceBasePreview(
                    sourceFrame,
                    state,
                    previousSourceFrame: null,
                    cameraContext,
                    renderSession,
                    cancellation,
                    renderCameraMotionBlur: true,
                    auxiliary: true)
                : RenderStudioBackgroundGapBase(
                    sourceFrame,
                    state,
                    cameraContext,
                    renderSession,
                    auxiliary: true,
                    cancellation);
            byte[] outgoing = renderSession.GetScratch(
                RecordingCompositionScratchKind.AuxiliaryBackground,
                byteCount);
            // The outgoing side is the intro's last frame (duration − 1, never below 0) when a
            // non-outro intro exists, otherwise the plain backdrop.
            if (state.ActiveIntro is { } entranceIntro &&
                entranceIntro.Duration100Nanoseconds > 0 &&
                !entranceIntro.IsOutro)
            {
                RecordingAuthoredPresentationRenderer.RenderIntroFrameWithDecodedLogo(
                    outgoing,
                    frame.Width,
                    frame.Height,
                    frame.Stride,
                    Math.Max(0, entranceIntro.Duration100Nanoseconds - 1),
                    entranceIntro,
                    renderSession.ResolveIntroLogo(entranceIntro.LogoPng),
                    cancellation);
            }
            else
            {
                FillStudioBackdrop(outgoing, frame.Width, frame.Height, frame.Stride, state, cancellation);
            }

            byte[] inputPixels = incoming.Pixels;
            // When the plan bypasses the device stage, overlays and tilt are applied to the
            // incoming pixels before the blend, and the front layer after it. Otherwise overlays
            // come after the blend, and tilt is left to RenderStudioProjectPreviewCore.
            if (plan.BypassesDevice)
            {
                RecordingPreviewFrame inputForFront = RenderStudioSemanticOverlays(
                    sourceFrame with { BgraPixels = incoming.Pixels },
                    state,
                    plan.SemanticPresentation,
                    cameraContext,
                    renderSession,
                    incoming.Exclusive,
                    cancellation);
                inputPixels = renderSession.ApplyTilt3D(
                    inputForFront.BgraPixels,
                    frame.Width,
                    frame.Height,
                    frame.Stride,
                    projectTimestamp100Nanoseconds,
                    sourceTime,
                    state,
                    cameraContext.Evaluator);
            }

            byte[] transitioned = renderSession.GetScratch(
                RecordingCompositionScratchKind.Transition,
                byteCount);
            RecordingAuthoredPresentationRenderer.ComposeVideoBoundaryTransition(
                transitioned,
                outgoing,
                inputPixels,
                frame.Width,
                frame.Height,
                frame.Stride,
                entrance.Elapsed100Nanoseconds,
                entrance.EffectiveTransition,
                cancellation);
            if (plan.BypassesDevice)
            {
                RecordingCompositionRenderSession.RenderFrontInPlace(
                    transitioned,
                    frame.Width,
                    frame.Height,
                    frame.Stride,
                    sourceTime,
                    state,
                    plan.SemanticPresentation,
                    cancellation);
                return sourceFrame with
                {
                    Timestamp100Nanoseconds = projectTimestamp100Nanoseconds,
                    BgraPixels = transitioned
                };
            }

            RecordingPreviewFrame overlaid = RenderStudioSemanticOverlays(
                sourceFrame with { BgraPixels = transitioned },
                state,
                plan.SemanticPresentation,
                cameraContext,
                renderSession,
                inputExclusive: true,
                cancellation) with { Timestamp100Nanoseconds = projectTimestamp100Nanoseconds };
            return overlaid;
        }

        // With no source timestamp to show, the frame is only the canvas backdrop at project time.
        if (plan.SourceTimestamp100Nanoseconds is not { } timestamp)
        {
            byte[] background = renderSession.GetScratch(RecordingCompositionScratchKind.Background, byteCount);
            FillStudioBackdrop(background, frame.Width, frame.Height, frame.Stride, state, cancellation);
            return frame with { Timestamp100Nanoseconds = projectTimestamp100Nanoseconds, BgraPixels = background };
        }

        RecordingPreviewFrame sourceRequest = frame with { Timestamp100Nanoseconds = timestamp };
        // Retained video with an entrance or exit transition needs the boundary blend. Plain
        // retained video and gaps render directly below.
        if (plan.SceneKind == RecordingCompositionSceneKind.RetainedVideo &&
            (plan.EntranceTransition is not null || plan.ExitTransition is not null))
        {
            return RenderStudioClipBoundaryTransition(
                sourceRequest,
                state,
                plan,
                previousSourceFrame,
                cameraContext,
                renderSession,
                cancellation);
        }

        return plan.SceneKind == RecordingCompositionSceneKind.RetainedVideo
            ? RenderStudioPreview(
                sourceRequest,
                state,
                plan,
                previousSourceFrame,
                cameraContext,
                renderSession,
                cancellation)
            : RenderStudioBackgroundGap(
                sourceRequest,
                state,
                plan,
                cameraContext,
                renderSession,
                cancellation);
    }

    /// <summary>
    /// Returns the frame untouched when there is no active clip or source timestamp. Otherwise it
    /// renders the clip and blends any entrance transition into it, then any exit transition out of
    /// it toward the background at the clip's end. Semantic overlays are drawn last.
    /// </summary>
    private static RecordingPreviewFrame RenderStudioClipBoundaryTransition(
        RecordingPreviewFrame frame,
        RecordingEditState state,
        RecordingFrameCompositionPlan plan,
        RecordingPreviewFrame? previousSourceFrame,
        StudioPreviewCameraContext cameraContext,
        RecordingCompositionRenderSession renderSession,
        CancellationToken cancellation,
        bool renderCameraMotionBlur = true)
    {
        if (plan.ActiveClip is null ||
            plan.SourceTimestamp100Nanoseconds is not { } sourceTimestamp)
        {
            return frame;
        }

        StudioRenderBuffer incoming = RenderStudioSourceBasePreview(
            frame,
            state,
            previousSourceFrame,
            cameraContext,
            renderSession,
            cancellation,
            renderCameraMotionBlur,
            auxiliary: false);
        // An entrance blends from an outgoing buffer resolved for this clip into the freshly
        // rendered clip.
        if (plan.EntranceTransition is { } entrance)
        {
            StudioRenderBuffer outgoing = ResolveStudioClipEntranceOutgoingBuffer(
                frame,
                state,
                plan.ActiveClip,
                entrance,
                previousSourceFrame,
                cameraContext,
                renderSession,
                cancellation);
            incoming = ComposeStudioClipBoundaryTransition(
                frame,
                outgoing,
                incoming,
                entrance,
                renderSession,
                RecordingCompositionScratchKind.Transition,
                cancellation);
        }

        // An exit blends the current result toward a background gap rendered at the clip's
        // exclusive end time.
        if (plan.ExitTransition is { } exit)
        {
            StudioRenderBuffer outgoing = RenderStudioBackgroundGapBase(
                frame with { Timestamp100Nanoseconds = plan.ActiveClip.End100NanosecondsExclusive },
                state,
                cameraContext,
                renderSession,
                auxiliary: true,
                cancellation);
            // When an entrance already ran, its result sits in the Transition scratch and is this
            // blend's input, so the output goes to AuxiliaryBackground to avoid writing over its
            // own source.
            incoming = ComposeStudioClipBoundaryTransition(
                frame,
                incoming,
                outgoing,
                exit,
                renderSession,
                plan.EntranceTransition is null
                    ? RecordingCompositionScratchKind.Transition
                    : RecordingCompositionScratchKind.AuxiliaryBackground,
                cancellation);
        }

        // Overlays are drawn at the source timestamp, then the frame is restamped with the plan's
        // project timestamp.
        RecordingPreviewFrame composited = RenderStudioSemanticOverlays(
            frame with { Timestamp100Nanoseconds = sourceTimestamp, BgraPixels = incoming.Pixels },
            state,
            plan.SemanticPresentation,
            cameraContext,
            renderSession,
            inputExclusive: incoming.Exclusive,
            cancellation) with { Timestamp100Nanoseconds = plan.ProjectTimestamp100Nanoseconds };
        return composited;
    }
}
