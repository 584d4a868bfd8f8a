/*
 * Renders studio preview frames and keeps the undo and redo history for recording edits. A source
 * frame passes through up to three passes: source motion blur, the camera transform and the
 * authored presentation. Each pass writes into a per-kind scratch array from the render session.
 * Semantic overlays (aero bubble, captions, subtitles, cursor, shortcuts) then draw in place on
 * that buffer. StudioRenderBuffer.Exclusive records whether the pixels sit in a scratch array
 * rather than the caller's frame, and overlays copy the frame first when they do not. Gap frames
 * start from a backdrop instead of captured pixels. Edits push state snapshots onto the undo
 * stack, focus and timeline gestures fold many mutations into one undo step, and a revision
 * counter tracks unsaved changes.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Both branches pass auxiliary: true, which selects the Auxiliary* scratch kinds, so the
    /// outgoing buffer lands in different scratch arrays from the ones the non-auxiliary source
    /// pass fills for the same frame.
    /// </summary>
    private static StudioRenderBuffer ResolveStudioClipEntranceOutgoingBuffer(
        RecordingPreviewFrame frame,
        RecordingEditState state,
        RecordingVideoClip clip,
        RecordingBoundaryTransitionPlan transitionPlan,
        RecordingPreviewFrame? previousSourceFrame,
        StudioPreviewCameraContext cameraContext,
        RecordingCompositionRenderSession renderSession,
        CancellationToken cancellation)
    {
        // The outgoing side of a clip entrance is the previous source frame while it still belongs to
        // the outgoing clip. Without such a frame, the backdrop just before the clip starts is used.
        Guid? outgoingClipId = transitionPlan.Boundary.OutgoingClipId;
        // A null outgoing id, or an id that matches no clip, leaves outgoingClip null and goes
        // straight to the backdrop path.
        RecordingVideoClip? outgoingClip = outgoingClipId is { } id
            ? state.VideoClips.FirstOrDefault(item => item.Id == id)
            : null;
        if (outgoingClip is not null && previousSourceFrame is not null)
        {
            RecordingPreviewFrame? candidate = previousSourceFrame;
            // The candidate must have the current frame's exact geometry, because the transition
            // blends both buffers as Stride * Height bytes of one layout. It must also still fall
            // inside the outgoing clip, because after a seek the previous frame can come from
            // anywhere.
            if (candidate.Width == frame.Width && candidate.Height == frame.Height &&
                candidate.Stride == frame.Stride && outgoingClip.Contains(candidate.Timestamp100Nanoseconds))
            {
                // A null previous frame disables source motion blur, and renderCameraMotionBlur:
                // false makes the camera pass take the single-sample RenderCurrentFrame branch.
                return RenderStudioSourceBasePreview(candidate, state, null, cameraContext, renderSession, cancellation, renderCameraMotionBlur: false, auxiliary: true);
            }
        }

        // The probe is one tick before the clip starts, clamped at zero. A clip starting at
        // 5_000_000 probes 4_999_999, and a clip starting at 0 probes 0. Camera and region effects
        // are evaluated at that time.
        long rawBackgroundProbe = Math.Max(0L, clip.Start100Nanoseconds - 1);
        return RenderStudioBackgroundGapBase(
            frame with { Timestamp100Nanoseconds = rawBackgroundProbe },
            state,
            cameraContext,
            renderSession,
            auxiliary: true,
            cancellation);
    }

    /// <summary>
    /// Blends the outgoing and incoming pixels into a scratch array of the caller-chosen kind.
    /// Progress comes from the plan's elapsed time and effective transition. The result is marked
    /// exclusive because it never aliases the source frame's own pixels.
    /// </summary>
    private static StudioRenderBuffer ComposeStudioClipBoundaryTransition(
        RecordingPreviewFrame frame,
        StudioRenderBuffer outgoingBuffer,
        StudioRenderBuffer incomingBuffer,
        RecordingBoundaryTransitionPlan transitionPlan,
        RecordingCompositionRenderSession renderSession,
        RecordingCompositionScratchKind scratchKind,
        CancellationToken cancellation)
    {
        // The checked multiplication throws OverflowException for an oversized frame instead of
        // wrapping to a short buffer size.
        byte[] destination = renderSession.GetScratch(scratchKind, checked(frame.Stride * frame.Height));
        RecordingAuthoredPresentationRenderer.ComposeVideoBoundaryTransition(
            destination,
            outgoingBuffer.Pixels,
            incomingBuffer.Pixels,
            frame.Width,
            frame.Height,
            frame.Stride,
            transitionPlan.Elapsed100Nanoseconds,
            transitionPlan.EffectiveTransition,
            cancellation);
        return new StudioRenderBuffer(destination, Exclusive: true);
    }

    /// <summary>
    /// Builds one normal preview frame. It renders the source base, optionally prepares an aero
    /// bubble picture, and then draws the semantic overlays on top of the base.
    /// </summary>
    private static RecordingPreviewFrame RenderStudioPreview(
        RecordingPreviewFrame frame,
        RecordingEditState state,
        RecordingFrameCompositionPlan plan,
        RecordingPreviewFrame? previousSourceFrame,
        StudioPreviewCameraContext cameraContext,
        RecordingCompositionRenderSession renderSession,
        CancellationToken cancellation)
    {
        StudioRenderBuffer sourceBase = RenderStudioSourceBasePreview(
            frame,
            state,
            previousSourceFrame,
            cameraContext,
            renderSession,
            cancellation);
        // The bubble picture samples the unprocessed frame.BgraPixels, not sourceBase, so it sees
        // capture pixels without blur, camera or presentation. Its camera state is evaluated at
        // the same timestamp as the base, and its output size equals the frame size.
        AeroBubblePicture? aeroBubblePicture = plan.SemanticPresentation.RenderAeroBubble
            ? RecordingEditorPresentationRenderer.CreateAeroBubblePicture(
                state,
                frame.BgraPixels,
                frame.Width,
                frame.Height,
                frame.Stride,
                frame.Timestamp100Nanoseconds,
                cameraContext.Evaluate(frame.Timestamp100Nanoseconds),
                frame.Width,
                frame.Height,
                RecordingBackdrop.For(state),
                RecordingEditorPresentationRenderer.FlatLighting(state))
            : null;
        // The exclusive flag tells the overlay pass whether it may draw straight into
        // sourceBase.Pixels or must copy them first.
        return RenderStudioSemanticOverlays(
            frame with { BgraPixels = sourceBase.Pixels },
            state,
            plan.SemanticPresentation,
            cameraContext,
            renderSession,
            sourceBase.Exclusive,
            cancellation,
            aeroBubblePicture);
    }

    /// <summary>
    /// Chains up to three optional passes, each reading the previous result. When none runs, it
    /// returns the frame's own array with Exclusive false. Every pass that runs writes a fresh
    /// scratch array and sets Exclusive true. The auxiliary flag swaps each pass onto its
    /// Auxiliary* scratch kind.
    /// </summary>
    private static StudioRenderBuffer RenderStudioSourceBasePreview(
        RecordingPreviewFrame frame,
        RecordingEditState state,
        RecordingPreviewFrame? previousSourceFrame,
        StudioPreviewCameraContext cameraContext,
        RecordingCompositionRenderSession renderSession,
        CancellationToken cancellation,
        bool renderCameraMotionBlur = true,
        bool auxiliary = false)
    {
        // Starts from the caller's pixels, which this method does not own.
        byte[] sourceBase = frame.BgraPixels;
        bool exclusive = false;
        RecordingCompositionScratchKind motionKind = auxiliary
            ? RecordingCompositionScratchKind.AuxiliarySourceMotion
            : RecordingCompositionScratchKind.SourceMotion;
        RecordingCompositionScratchKind cameraKind = auxiliary
            ? RecordingCompositionScratchKind.AuxiliaryCamera
            : RecordingCompositionScratchKind.Camera;
        RecordingCompositionScratchKind authoredKind = auxiliary
            ? RecordingCompositionScratchKind.AuxiliaryPresentation
            : RecordingCompositionScratchKind.Presentation;
        // Motion blur blends in the previous frame only when CanUseStudioPreviewTemporalHistory
        // accepts it, so a seek, clip hop or reset never smears unrelated content into the frame.
        if (state.MotionBlur.Enabled &&
            CanUseStudioPreviewTemporalHistory(previousSourceFrame, frame, state))
        {
            byte[] destination = renderSession.GetScratch(motionKind, checked(frame.Stride * frame.Height));
            RecordingTemporalSampleRenderer.RenderRealtimePreviewSourceMotionBlur(
                destination,
                previousSourceFrame!.BgraPixels,
                frame.BgraPixels,
                frame.Width,
                frame.Height,
                frame.Stride,
                state.MotionBlur,
                cancellation);
            if (cameraContext.StreakSourceMotion)
            {
                // Streaks the per-pixel source motion over the shutter interval between the two frames.
                RecordingSourceMotionField.Apply(
                    destination,
                    previousSourceFrame!.BgraPixels,
                    frame.BgraPixels,
                    frame.Width,
                    frame.Height,
                    frame.Stride,
                    state.MotionBlur.ShutterFraction(
                        frame.Timestamp100Nanoseconds - previousSourceFrame!.Timestamp100Nanoseconds),
                    cancellation,
                    state.MotionBlur.Film);
            }
            // Later passes read the blurred pixels from here on.
            sourceBase = destination;
            exclusive = true;
        }

        // Evaluated even without an evaluator, because the presentation pass below also takes
        // cameraNow.
        RecordingZoomTransform cameraNow = cameraContext.Evaluate(frame.Timestamp100Nanoseconds);
        // A null evaluator skips the camera pass entirely and leaves sourceBase as it is.
        if (cameraContext.Evaluator is not null)
        {
            byte[] cameraBlurred = renderSession.GetScratch(cameraKind, checked(frame.Stride * frame.Height));
            if (renderCameraMotionBlur)
            {
                // The frame period clamps the output rate to 10–120. At 30 fps it is 10_000_000 /
                // 30 = 333_333 ticks, a rate of 240 clamps to 120 and gives 83_333, and a rate of
                // 0 clamps to 10 and gives 1_000_000. Math.Max keeps the period at least 1.
                RecordingTemporalSampleRenderer.RenderRealtimePreviewFrame(
                    cameraBlurred,
                    sourceBase,
                    frame.Width,
                    frame.Height,
                    frame.Stride,
                    frame.Timestamp100Nanoseconds,
                    Math.Max(1L, 10_000_000L / Math.Clamp(state.OutputFrameRate, 10, 120)),
                    state.MotionBlur,
                    cameraContext.Evaluator,
                    cameraNow,
                    cancellation);
            }
            else
            {
                // Applies the camera transform at the current timestamp only, with no temporal
                // samples.
                RecordingTemporalSampleRenderer.RenderCurrentFrame(
                    cameraBlurred,
                    sourceBase,
                    frame.Width,
                    frame.Height,
                    frame.Stride,
                    frame.Timestamp100Nanoseconds,
                    cameraContext.Evaluator,
                    cancellation);
            }
            sourceBase = cameraBlurred;
            exclusive = true;
        }

        // The presentation pass runs for any non-legacy background, a non-identity canvas, active
        // flat lighting, or a region effect visible at this timestamp. A legacy, identity, unlit
        // frame with no visible effect keeps its current buffer and exclusivity.
        if (!state.Background.IsLegacy ||
            !state.Canvas.IsIdentity ||
            RecordingEditorPresentationRenderer.FlatLighting(state) is not null ||
            state.RegionEffects.Any(effect => effect.IsVisibleAt(frame.Timestamp100Nanoseconds)))
        {
            byte[] composed = renderSession.GetScratch(authoredKind, checked(frame.Stride * frame.Height));
            RecordingEditorPresentationRenderer.Render(
                composed,
                sourceBase,
                frame.Width,
                frame.Height,
                frame.Stride,
                frame.Timestamp100Nanoseconds,
                state.Canvas,
                state.RegionEffects,
                cameraNow,
                state.Source.Width,
                state.Source.Height,
                RecordingBackdrop.For(state),
                cancellation,
                RecordingEditorPresentationRenderer.FlatLighting(state));
            // The composed frame becomes the base, and it is exclusive since it is a scratch
            // array.
            sourceBase = composed;
            exclusive = true;
        }

        return new StudioRenderBuffer(sourceBase, exclusive);
    }

    /// <summary>
    /// Draws the overlays in a fixed order, each over the earlier ones: aero bubble, captions,
    /// subtitles, cursor, then shortcuts. A frame whose plan has nothing to draw comes back
    /// unchanged, without taking a scratch array.
    /// </summary>
    private static RecordingPreviewFrame RenderStudioSemanticOverlays(
        RecordingPreviewFrame frame,
        RecordingEditState state,
        RecordingSemanticPresentationPlan semanticPlan,
        StudioPreviewCameraContext cameraContext,
        RecordingCompositionRenderSession renderSession,
        bool inputExclusive,
        CancellationToken cancellation,
        AeroBubblePicture? aeroBubblePicture = null)
    {
        // Overlays go directly into the input pixels unless the copy below replaces this array.
        byte[] pixelsOut = frame.BgraPixels;
        if (!semanticPlan.HasAny)
        {
            return frame;
        }

        // A non-exclusive input still belongs to the caller, possibly the decoded source frame. It
        // is copied into the SemanticPresentation scratch array so that drawing never changes it.
        if (!inputExclusive)
        {
            byte[] semanticBase = renderSession.GetScratch(
                RecordingCompositionScratchKind.SemanticPresentation,
                checked(frame.Stride * frame.Height));
            // Copies exactly Stride * Height bytes, so BgraPixels must be at least that long.
            frame.BgraPixels.AsSpan(0, checked(frame.Stride * frame.Height)).CopyTo(semanticBase);
            pixelsOut = semanticBase;
        }

        // The GPU frame wraps pixelsOut, and its using declaration keeps it alive until the method
        // returns, after every in-place pass.
        long timestamp = frame.Timestamp100Nanoseconds;
        using SkiaGpuFrame? gpu = SkiaGpu.BeginFrame(pixelsOut, frame.Width, frame.Height, frame.Stride, SKAlphaType.Unpremul, false);
        RecordingZoomTransform cameraNow = cameraContext.Evaluate(timestamp);
        // The cursor is prepared only when cursor or click rendering is requested and the plan has
        // valid source bounds. Otherwise it stays null and the cursor pass is skipped. It is
        // prepared before the bubble so the bubble renderer can receive its Draw delegate.
        RecordingCursorPresentationRenderer.Frame? cursorPresentation =
            (semanticPlan.RenderCursor || semanticPlan.RenderClicks) &&
            semanticPlan.SourceBounds is { IsValid: true } sourceBounds
                ? RecordingCursorPresentationRenderer.Prepare(
                    frame.Width,
                    frame.Height,
                    timestamp,
                    semanticPlan.CursorSettings,
                    state.CursorSamples,
                    state.MouseClickEvents,
                    sourceBounds,
                    cameraNow,
                    state.Canvas,
                    state.Source.Width,
                    state.Source.Height,
                    frame.Width,
                    frame.Height,
                    RecordingCursorHoverSync.GetReactionTimes(state.CursorSamples, state.Source.FilePath, sourceBounds, false, cancellation),
                    RecordingCursorLoopWindow.From(state),
                    state.MotionBlur,
                    state.OutputFrameRate,
                    cancellation)
                : null;
        AeroBubbleLens.Cutout? aeroBubbleCutout = default;
        // When the cursor draws anywhere, its Draw delegate is passed into the bubble renderer as
        // well; otherwise null is passed.
        if (semanticPlan.RenderAeroBubble)
        {
            // Renders the bubble in place and returns its cutout for the cursor pass below.
            aeroBubbleCutout = RecordingAeroBubbleRenderer.RenderInPlace(
                pixelsOut, frame.Width, frame.Height, frame.Stride,
                timestamp, state, cameraNow,
                state.Source.Width, state.Source.Height, frame.Width, frame.Height, false, aeroBubblePicture, cancellation,
                cursorPresentation is not null && cursorPresentation.DrawsAnywhere
                    ? cursorPresentation.Draw
                    : null);
        }

        // Captions and burned-in subtitles are both gated by the single RenderCaptions flag.
        if (semanticPlan.RenderCaptions)
        {
            RecordingAuthoredPresentationRenderer.RenderCaptionsInPlace(
                pixelsOut, frame.Width, frame.Height, frame.Stride,
                timestamp, state.Captions, cancellation);
            // Burned-in subtitles draw after the spoken captions.
            RecordingAuthoredPresentationRenderer.RenderSubtitlesInPlace(
                pixelsOut, frame.Width, frame.Height, frame.Stride,
                timestamp, state.BurnedInSubtitles, cancellation);
        }

        // The cursor lands above captions and below the shortcut overlay.
        cursorPresentation?.RenderInPlace(pixelsOut, frame.Stride, aeroBubbleCutout);
        // The last cancellation point before the shortcut pass, which draws on top of everything
        // else.
        cancellation.ThrowIfCancellationRequested();
        if (semanticPlan.RenderShortcuts)
        {
            RecordingShortcutPresentationRenderer.RenderInPlace(
                pixelsOut, frame.Width, frame.Height, frame.Stride,
                timestamp,
                state.ShortcutPresentation,
                state.ShortcutBadges,
                cancellation);
        }

        // pixelsOut is either the caller's exclusive buffer or the SemanticPresentation copy.
        return frame with { BgraPixels = pixelsOut };
    }

    /// <summary>
    /// Accepts the previous frame as motion-blur history only when four things hold. Both frames
    /// share geometry, time moved forward by at most a few frame periods, one clip holds both
    /// timestamps, and no history reset falls between them.
    /// </summary>
    private static bool CanUseStudioPreviewTemporalHistory(
        RecordingPreviewFrame? previous,
        RecordingPreviewFrame current,
        RecordingEditState state)
    {
        // A missing frame or any mismatch in width, height or stride rules out blending byte for
        // byte.
        if (previous is null ||
            previous.Width != current.Width ||
            previous.Height != current.Height ||
            previous.Stride != current.Stride)
        {
            return false;
        }

        long elapsed = current.Timestamp100Nanoseconds - previous.Timestamp100Nanoseconds;
        // Bounded generously to the frame period so playback jitter keeps the history while a
        // backward seek, pause, or clip hop breaks it.
        long frameDuration100Nanoseconds = Math.Max(1L, 10_000_000L / Math.Clamp(state.OutputFrameRate, 10, 120));
        // The threshold is the larger of 1_000_000 ticks and four frame periods. At 30 fps, 4 ×
        // 333_333 = 1_333_332 is used. At 60 fps, 4 × 166_666 = 666_664 is below the floor, so
        // 1_000_000 applies.
        long staleThreshold = Math.Max(
            1_000_000L,
            checked(frameDuration100Nanoseconds * 4L));
        // Zero or negative elapsed time, such as a repeated frame or a backward seek, rejects the
        // history just as a long jump does.
        if (elapsed <= 0L || elapsed > staleThreshold)
        {
            return false;
        }

        // Both timestamps must fall inside the same clip. Frames from two adjacent clips fail even
        // when they are close in time.
        if (!state.VideoClips.Any(clip => clip.Contains(previous.Timestamp100Nanoseconds) &&
            clip.Contains(current.Timestamp100Nanoseconds)))
        {
            return false;
        }

        // A reset in the half-open range (previous, current] breaks the history. A reset exactly
        // at current counts, and one exactly at previous does not.
        return !state.TemporalHistoryResetTimestamps100Nanoseconds.Any(reset =>
            reset > previous.Timestamp100Nanoseconds && reset <= current.Timestamp100Nanoseconds);
    }

    /// <summary>
    /// Renders a frame that falls outside every clip: a backdrop base with the semantic overlays on
    /// top, and no aero bubble picture.
    /// </summary>
    private static RecordingPreviewFrame RenderStudioBackgroundGap(
        RecordingPreviewFrame frame,
        RecordingEditState state,
        RecordingFrameCompositionPlan plan,
        StudioPreviewCameraContext cameraContext,
        RecordingCompositionRenderSession renderSession,
        CancellationToken cancellation)
    {
        StudioRenderBuffer background = RenderStudioBackgroundGapBase(frame, state, cameraContext, renderSession, false, cancellation);
        return RenderStudioSemanticOverlays(
            frame with { BgraPixels = background.Pixels },
            state,
            plan.SemanticPresentation,
            cameraContext,
            renderSession,
            background.Exclusive,
            cancellation);
    }

    /// <summary>
    /// Always fills a scratch array, so the result is always exclusive. The auxiliary flag chooses
    /// between the CameraGap and AuxiliaryCameraGap arrays, and between the two presentation
    /// arrays.
    /// </summary>
    private static StudioRenderBuffer RenderStudioBackgroundGapBase(
        RecordingPreviewFrame frame,
        RecordingEditState state,
        StudioPreviewCameraContext cameraContext,
        RecordingCompositionRenderSession renderSession,
        bool auxiliary,
        CancellationToken cancellation)
    {
        byte[] background = renderSession.GetScratch(
            auxiliary
                ? RecordingCompositionScratchKind.AuxiliaryCameraGap
                : RecordingCompositionScratchKind.CameraGap,
            checked(frame.Stride * frame.Height));
        FillStudioBackdrop(background, frame.Width, frame.Height, frame.Stride, state, cancellation);

        // The camera state is needed only by the region-effect pass below.
        RecordingZoomTransform cameraNow = cameraContext.Evaluate(frame.Timestamp100Nanoseconds);
        byte[] composed = background;
        // Without a visible region effect, the filled backdrop is returned as it is.
        if (state.RegionEffects.Any(effect => effect.IsVisibleAt(frame.Timestamp100Nanoseconds)))
        {
            byte[] authored = renderSession.GetScratch(
                auxiliary
                    ? RecordingCompositionScratchKind.AuxiliaryPresentation
                    : RecordingCompositionScratchKind.Presentation,
                checked(frame.Stride * frame.Height));
            // No flat lighting: the gap is the plain backdrop with no captured content to light.
            RecordingEditorPresentationRenderer.Render(
                authored,
                background,
                frame.Width,
                frame.Height,
                frame.Stride,
                frame.Timestamp100Nanoseconds,
                state.Canvas,
                state.RegionEffects,
                cameraNow,
                state.Source.Width,
                state.Source.Height,
                RecordingBackdrop.For(state, gapFrame: true),
                cancellation);
            composed = authored;
        }

        return new StudioRenderBuffer(composed, Exclusive: true);
    }

    /// <summary>
    /// A legacy background fills every pixel with the canvas colour. Any other background is drawn
    /// by the backdrop renderer.
    /// </summary>
    private static void FillStudioBackdrop(byte[] pixels, int width, int height, int stride, RecordingEditState state, CancellationToken cancellation)
    {
        if (state.Background.IsLegacy)
        {
            FillStudioBackground(pixels, width, height, stride, state.Canvas.BackgroundColorBgra, cancellation);
        }
        else
        {
            RecordingBackgroundRenderer.FillBackdropFrame(pixels, width, height, stride, state);
        }
    }

    /// <summary>
    /// Unpacks a BGRA-ordered word low byte first. For example, 0x80FF2010 gives blue 0x10, green
    /// 0x20, red 0xFF and alpha 0x80. Each row starts at y * stride, and padding bytes past width *
    /// 4 are left untouched.
    /// </summary>
    private static void FillStudioBackground(byte[] pixels, int width, int height, int stride, uint background, CancellationToken cancellation)
    {
        byte blue = (byte)(background & 0xffu);
        byte green = (byte)((background >> 8) & 0xffu);
        byte red = (byte)((background >> 16) & 0xffu);
        byte alpha = (byte)((background >> 24) & 0xffu);
        for (int y = 0; y < height; y++)
        {
            // Cancellation is checked once per row, not once per pixel.
            cancellation.ThrowIfCancellationRequested();
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                int offset = row + (x * 4);
                pixels[offset] = blue;
                pixels[offset + 1] = green;
                pixels[offset + 2] = red;
                pixels[offset + 3] = alpha;
            }
        }
    }

    /// <summary>
    /// Moves the timeline playhead and refreshes the gap preview surface for the new position.
    /// </summary>
    private void UpdateStudioTimelinePosition(long timestamp100Nanoseconds)
    {
        // The timeline control may be null, but the gap surface is still updated for the new
        // position.
        if (_studioTimeline is not null)
        {
            _studioTimeline.CurrentPosition100Nanoseconds = timestamp100Nanoseconds;
        }

        UpdateStudioGapPreviewSurface(timestamp100Nanoseconds);
    }

    /// <summary>
    /// A false cut is a timeline position that maps to a source time lying in no clip. The mute
    /// state is applied on every call. The preview surface changes only when the false-cut state
    /// flips.
    /// </summary>
    private void UpdateStudioGapPreviewSurface(long timestamp100Nanoseconds)
    {
        bool projectedFromSource = TryProjectToSourceTimestamp(timestamp100Nanoseconds, out long sourceTimestamp);
        // When the projection fails, the position counts as outside a false cut.
        bool insideFalseCut = projectedFromSource &&
            !_state.VideoClips.Any(clip => clip.Contains(sourceTimestamp));
        _mediaPlayback?.SetTimelineGapMuted(insideFalseCut);
        // Repeated calls inside the same state return here, so the bitmap teardown below runs once
        // per entry into a gap.
        if (insideFalseCut == _studioPreviewGapActive)
        {
            return;
        }

        _studioPreviewGapActive = insideFalseCut;
        // The backdrop colour and transparency checker are refreshed on both entry and exit.
        _preview.BackColor = ResolveStudioCanvasBackgroundColor(_state);
        RefreshPreviewTransparencyChecker();
        if (!insideFalseCut)
        {
            return;
        }

        // The bitmap is detached from the field and from the control before it is disposed, so the
        // control never paints a disposed image. The GPU frame is released and recycled in the
        // same step.
        Bitmap? sourceFrame = _previewBitmap;
        _previewBitmap = null;
        _previewTilt3D = null;
        _preview.Image = null;
        RecyclePreviewContent(_preview.ReleaseGpuFrame());
        sourceFrame?.Dispose();
        _preview.Invalidate();
    }

    /// <summary>
    /// Collapses the background into one opaque colour for the preview control. A solid background
    /// forces alpha to 0xff. A gradient uses its first stop with opaque alpha. Legacy keeps the
    /// canvas colour's own alpha, and any other kind gives black. For example, 0xff336699 gives A
    /// 255, R 0x33, G 0x66, B 0x99.
    /// </summary>
    private static Color ResolveStudioCanvasBackgroundColor(RecordingEditState state)
    {
        uint backgroundBgra = state.Background.Kind switch
        {
            RecordingBackgroundKind.Solid => state.Background.SolidBgra | 0xff000000u,
            RecordingBackgroundKind.Gradient => 0xff000000u |
                BackgroundGradientPresets.Find(state.Background.GradientId).Stops[0].Rgb,
            RecordingBackgroundKind.Legacy => state.Canvas.BackgroundColorBgra,
            _ => 0xff000000u
        };
        return Color.FromArgb(
            (int)((backgroundBgra >> 24) & 0xffu),
            (int)((backgroundBgra >> 16) & 0xffu),
            (int)((backgroundBgra >> 8) & 0xffu),
            (int)(backgroundBgra & 0xffu));
    }

    /// <summary>
    /// Captures the edit state with its selection, playhead, zoom-focus flags and revision, so a
    /// restore returns the revision number together with the content.
    /// </summary>
    private RecordingEditHistorySnapshot CaptureRecordingEditHistorySnapshot()
    {
        return new RecordingEditHistorySnapshot(
            _state,
            _studioSelection,
            CurrentStudioTimestamp(),
            _editingZoomFocus,
            _previewZoomDuringFocusEdit,
            _recordingEditRevision);
    }

    // ── Edit revision counter ──

    private bool HasUnsavedRecordingEdits()
    {
        // The check is equality, not ordering. Revisions come from a counter that only increases,
        // so any revision other than the persisted one counts as unsaved.
        return _recordingEditRevision != _recordingLastPersistedRevision;
    }

    private void MarkRecordingEditsPersisted()
    {
        _recordingLastPersistedRevision = _recordingEditRevision;
    }

    private void AdvanceRecordingEditRevision()
    {
        // Numbers are never reused. If revisions 1 and 2 exist, undo returns to 1, and a new edit
        // then takes 3, not 2, so it cannot match a saved or snapshotted revision by accident.
        _recordingEditRevision = ++_recordingNextEditRevision;
    }

    // While a gesture is open, only its first change advances the revision; the gesture commits one undo step.
    private void RecordRecordingEditMutation()
    {
        // During a restore the code assigns state and synchronizes editors itself, and any
        // mutation those steps report must not create history entries.
        if (_restoringRecordingHistory)
        {
            return;
        }

        StopStudioTransitionAudition(queueSavedPreview: false);
        QueueStudioLookChipsRefresh();
        // Inside a gesture no snapshot is pushed here, because the gesture's start snapshot
        // becomes the single undo entry when the gesture commits.
        if (_recordingHistoryGestureStart is not null)
        {
            if (!_recordingHistoryGestureDirty)
            {
                _recordingHistoryGestureDirty = true;
                AdvanceRecordingEditRevision();
                RefreshRecordingHistoryActions();
            }
            return;
        }

        // Outside a gesture, every mutation pushes one undo step and advances the revision. It
        // also clears redo, because the redo entries belong to a branch this edit has left.
        PushRecordingHistorySnapshot(_recordingUndo, CaptureRecordingEditHistorySnapshot());
        AdvanceRecordingEditRevision();
        _recordingRedo.Clear();
        RefreshRecordingHistoryActions();
    }

    // Focus on editors and mouse gestures on the timeline group their edits into a single undo step.
    private void BeginRecordingEditHistoryGesture()
    {
        // A nested begin is ignored, so the earliest snapshot stays as the gesture's start.
        if (_restoringRecordingHistory || _recordingHistoryGestureStart is not null)
        {
            return;
        }

        _recordingHistoryGestureStart = CaptureRecordingEditHistorySnapshot();
        _recordingHistoryGestureDirty = false;
    }

    private void CommitRecordingEditHistoryGesture()
    {
        // Runs even when no gesture is open.
        FlushPendingStudioCaptionRecomposition();
        RecordingEditHistorySnapshot? gestureStart = _recordingHistoryGestureStart;
        if (gestureStart is null)
        {
            return;
        }

        // A gesture without changes leaves no undo entry and keeps the redo stack.
        bool dirty = _recordingHistoryGestureDirty;
        _recordingHistoryGestureStart = null;
        if (dirty)
        {
            PushRecordingHistorySnapshot(_recordingUndo, gestureStart);
            _recordingRedo.Clear();
        }

        _recordingHistoryGestureDirty = false;
        RefreshRecordingHistoryActions();
    }

    /// <summary>
    /// Abandons the gesture without an undo entry. A dirty gesture is rolled back to its start
    /// snapshot, which also restores the start revision.
    /// </summary>
    private void CancelRecordingEditHistoryGesture()
    {
        RecordingEditHistorySnapshot? gestureStart = _recordingHistoryGestureStart;
        if (gestureStart is null)
        {
            return;
        }

        bool dirty = _recordingHistoryGestureDirty;
        _recordingHistoryGestureStart = null;
        _recordingHistoryGestureDirty = false;
        if (dirty)
        {
            RestoreRecordingEditHistorySnapshot(gestureStart);
        }

        RefreshRecordingHistoryActions();
    }

    /// <summary>
    /// Number boxes and text fields open a gesture on Enter and commit it on Leave. The timeline
    /// commits on a left mouse-up or when it loses capture; nothing here opens a timeline gesture.
    /// </summary>
    private void WireRecordingEditHistoryGestures()
    {
        foreach (ModernNumberBox numeric in GetRegionHistoryNumberBoxes()
            .Concat(GetCursorHistoryNumberBoxes())
            .Concat(GetAudioHistoryNumberBoxes())
            .Concat(GetTrimHistoryNumberBoxes())
            .Concat(GetCanvasHistoryNumberBoxes())
            .Concat(GetShortcutHistoryNumberBoxes())
            .Concat(GetTransitionHistoryNumberBoxes())
            .Concat(GetCaptionHistoryNumberBoxes())
            .Concat(GetIntroHistoryNumberBoxes())
            .Concat(GetZoomHistoryNumberBoxes()))
        {
            // Each getter may return null entries for editors that do not exist.
            if (numeric is null)
            {
                continue;
            }

            numeric.Enter += (_, _) => BeginRecordingEditHistoryGesture();
            numeric.Leave += (_, _) => CommitRecordingEditHistoryGesture();
        }

        foreach (ModernTextField? textField in new[] { _introHeadline, _introSubtitle, _introKicker, _introKeywordSelection, _captionText })
        {
            if (textField is null)
            {
                continue;
            }

            textField.Enter += (_, _) => BeginRecordingEditHistoryGesture();
            textField.Leave += (_, _) => CommitRecordingEditHistoryGesture();
        }

        if (_studioTimeline is not null)
        {
            _studioTimeline.MouseUp += (_, eventArgs) =>
            {
                if (eventArgs.Button == MouseButtons.Left)
                {
                    CommitRecordingEditHistoryGesture();
                }
            };
            // Both timeline events can fire for one drag. The second commit finds no open gesture
            // and only refreshes the history actions.
            _studioTimeline.MouseCaptureChanged += (_, _) =>
            {
                if (!_studioTimeline.Capture)
                {
                    CommitRecordingEditHistoryGesture();
                }
            };
        }

    }

    /// <summary>
    /// An open gesture is committed first, so its start snapshot is on the undo stack and becomes
    /// the step that is undone.
    /// </summary>
    private void UndoRecordingEdit()
    {
        CommitRecordingEditHistoryGesture();
        if (!_recordingEditingEnabled || _recordingUndo.Count == 0 || _restoringRecordingHistory)
        {
            return;
        }

        StopStudioTransitionAudition(queueSavedPreview: false);
        ClearStudioTransitionDraftState();
        StopPlayback(true);
        // The current state is captured before the restore replaces it, so redo can return to it.
        RecordingEditHistorySnapshot currentState = CaptureRecordingEditHistorySnapshot();
        RecordingEditHistorySnapshot previousState = _recordingUndo.Pop();
        PushRecordingHistorySnapshot(_recordingRedo, currentState);
        RestoreRecordingEditHistorySnapshot(previousState);
        _status.Text = "Undid the last recording edit. The original recording remains unchanged.";
        RefreshRecordingHistoryActions();
    }

    private void RedoRecordingEdit()
    {
        CommitRecordingEditHistoryGesture();
        if (!_recordingEditingEnabled || _recordingRedo.Count == 0 || _restoringRecordingHistory)
        {
            return;
        }

        StopStudioTransitionAudition(queueSavedPreview: false);
        ClearStudioTransitionDraftState();
        StopPlayback(true);
        // This mirrors undo: the current state goes onto the undo stack before the redo snapshot
        // is applied.
        RecordingEditHistorySnapshot currentState = CaptureRecordingEditHistorySnapshot();
        RecordingEditHistorySnapshot nextState = _recordingRedo.Pop();
        PushRecordingHistorySnapshot(_recordingUndo, currentState);
        RestoreRecordingEditHistorySnapshot(nextState);
        _status.Text = "Redid the recording edit. The original recording remains unchanged.";
        RefreshRecordingHistoryActions();
    }

    private void RestoreRecordingEditHistorySnapshot(RecordingEditHistorySnapshot snapshot)
    {
        // The source timestamp is captured before _state is swapped, for use in choosing the
        // restored playhead position below.
        long? previousSourceTimestamp = TryCurrentStudioSourceTimestamp(out long currentSourceTimestamp)
            ? currentSourceTimestamp
            : null;
        _restoringRecordingHistory = true;
        try
        {
            RecordingEditState liveState = _state;
            // Save intent, audio inclusion and the output resolution, quality and frame rate are
            // kept from the live state, so undo and redo leave these settings as they are.
            _state = snapshot.State with
            {
                SaveIntent = liveState.SaveIntent,
                IncludeAudio = liveState.IncludeAudio,
                OutputResolution = liveState.OutputResolution,
                OutputQuality = liveState.OutputQuality,
                OutputFrameRate = liveState.OutputFrameRate
            };
            // Restoring a snapshot restores its revision, so returning to the saved state clears the
            // unsaved-edits flag without a write.
            _recordingEditRevision = snapshot.EditRevision;

            RestoreStudioTimelineSelection(snapshot);
            RecordingCameraSegment? selectedZoom = GetSelectedStudioZoomSegment();
            lock (_previewSync)
            {
                // Zoom focus editing is restored only if the selected segment is manual. The focus
                // preview flag is then allowed only while focus editing is on. Both are written
                // under _previewSync.
                _editingZoomFocus = snapshot.EditingZoomFocus && selectedZoom?.IsManual == true;
                _previewZoomDuringFocusEdit = _editingZoomFocus && snapshot.PreviewZoomDuringFocusEdit;
            }

            // The flag is true while editors are pushed from the restored state, and the finally
            // clears it even if a synchronizer throws.
            _updatingStudioEditors = true;
            try
            {
                SynchronizeTrimEditors(_state.Trim.Start100Nanoseconds, _state.Trim.End100NanosecondsExclusive, _source.Duration100Nanoseconds);
                SynchronizeStudioMotionEditorsFromState();
                SynchronizeTilt3DVideoEditors();
                SynchronizeStudioAudioEditorsFromState();
                SynchronizeStudioCanvasEditorsFromState();
                SynchronizeStudioFilterEditors();
                SynchronizeStudioCursorEditorsFromState();
                SynchronizeStudioShortcutEditorsFromState();
                SynchronizeStudioZoomToggleFromState();
                SynchronizeStudioWebcamEditors();
            }
            finally
            {
                _updatingStudioEditors = false;
            }

            _mediaPlayback?.ApplyAudio(_state.Audio);
            UpdateStudioTimelineFromState();
            RefreshStudioZoomInspector();
            RefreshStudioRegionSummary();
            RefreshStudioShortcutInspector();
            RefreshStudioVideoStyleInspector();
            RefreshStudioIntroInspector();
            RefreshStudioCaptionInspector();
            RefreshStudioTransitionInspector();
            RefreshStudioPopoverAfterHistory();
            QueueStudioLookChipsRefresh();
            if (_editingZoomFocus)
            {
                SetStudioToolMode(RecordingEditorToolMode.Zoom);
            }
            // The restored playhead comes from the snapshot together with the source timestamp
            // captured before the restore.
            long restoredTimelineTimestamp = ResolveRecordingHistoryRestoreTimestamp(snapshot, previousSourceTimestamp);
            SetStudioPosition(restoredTimelineTimestamp);
            QueueStudioPreview();
        }
        finally
        {
            // Cleared in finally, so mutations are recorded again even if the restore throws.
            _restoringRecordingHistory = false;
        }
    }
}
