/*
 * Runs one scrolling stitch session at a time. It captures a first frame and builds a frame
 * normalizer and an oriented stitch session from it, then hands a per-frame capture delegate (and,
 * when requested and available, an automatic-scroll delegate) to the scrolling host. If the host
 * does not cancel, it builds the stitched artifact and delivers it. Every later frame goes through
 * the same pipeline: a capture plan is prepared from the current display set, the area is
 * acquired, normalized to the session scale and appended, with each stage journaled. A semaphore
 * shared by all calls refuses a second session while one is running rather than queueing it.
 */
using System.Diagnostics;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Imaging;
using GaldaVio.Windows;

namespace GaldaVio.App;

/// <summary>
/// Each outcome of a call is returned as a result value, and the return paths of the core method
/// and its handlers journal that result before returning, so callers never see an exception from
/// the session itself.
/// </summary>
internal sealed class ScrollingCaptureCoordinator : IDisposable
{
    private readonly AreaCaptureCoordinator _areaCoordinator;
    private readonly CaptureDeliveryService _delivery;
    private readonly DiagnosticsJournal _diagnostics;
    /// <summary>
    /// Count of one used as a non-blocking try-lock; it is taken in CaptureAsync and released only
    /// in that method's finally block.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);
    private bool _disposed;

    public ScrollingCaptureCoordinator(
        AreaCaptureCoordinator areaCoordinator,
        CaptureDeliveryService delivery,
        DiagnosticsJournal diagnostics)
    {
        _areaCoordinator = areaCoordinator;
        _delivery = delivery;
        _diagnostics = diagnostics;
    }

    public async Task<CaptureResult> CaptureAsync(
        DesktopPhysicalRect? requestedBounds,
        PostCaptureAction action,
        AppSettings settings,
        StitchDirection direction,
        bool automatic,
        CancellationToken cancellation,
        Action<CapturePreview>? previewReady = null)
    {
        // A disposed coordinator answers with a failure result instead of touching the already
        // disposed semaphore.
        if (_disposed) return CaptureResult.Failure(CaptureResultKind.DeliveryFailed, "GaldaVio Pro is shutting down.", "stitch-coordinator-disposed");
        // A zero timeout means a busy gate returns the "already running" failure at once. If the
        // token is already cancelled, the wait throws before the try block, so the exception
        // reaches the caller and the gate, never taken, is not released.
        if (!await _sessionGate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return CaptureResult.Failure(CaptureResultKind.DeliveryFailed, "A scrolling Stitch Session is already running.", "stitch-session-busy");
        }

        try
        {
            return await CaptureCoreAsync(requestedBounds, action, settings, direction, automatic, previewReady, cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            var cancelled = CaptureResult.Failure(CaptureResultKind.Cancelled, "Scrolling capture cancelled.", "stitch-cancelled");
            _diagnostics.RecordCaptureResult(cancelled);
            return cancelled;
        }
        catch (Exception exception)
        {
            // The detail code is the exception type name, a colon and the HResult as eight
            // uppercase hex digits, so an HResult of 1 gives "...:00000001" and negative values
            // appear in two's-complement form.
            var failure = CaptureResult.Failure(CaptureResultKind.DeliveryFailed, "Scrolling capture failed before a complete Artifact was delivered.", exception.GetType().Name + ":" + exception.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture));
            _diagnostics.RecordCaptureResult(failure);
            return failure;
        }
        finally
        {
            // Runs on every path that entered the try, including cancellation and failure, so a
            // later session can start.
            _sessionGate.Release();
        }
    }

    private async Task<CaptureResult> CaptureCoreAsync(
        DesktopPhysicalRect? requestedBounds,
        PostCaptureAction action,
        AppSettings settings,
        StitchDirection direction,
        bool automatic,
        Action<CapturePreview>? previewReady,
        CancellationToken cancellation)
    {
        // Enumerate the displays before acquiring the first frame.
        var displaysBeforeFirstCapture = DisplayEnumerator.GetDisplays();

        // A null requested bounds is passed through unchanged to the area coordinator.
        var firstFrame = await _areaCoordinator.AcquireFrameAsync(requestedBounds, cancellation).ConfigureAwait(false);
        if (firstFrame.Kind != CaptureResultKind.Success || firstFrame.Frame is null)
        {
            var result = CaptureResult.Failure(firstFrame.Kind, firstFrame.Message, firstFrame.DetailCode);
            _diagnostics.RecordCaptureResult(result);
            return result;
        }

        // The normalizer receives the display list from both before and after the first capture,
        // plus the memory budget. A false return or a null normalizer ends the call before any
        // stitch session exists.
        var displaysAfterFirstCapture = DisplayEnumerator.GetDisplays();
        if (!StitchFrameNormalizer.TryCreate(
            firstFrame.Frame,
            displaysBeforeFirstCapture,
            displaysAfterFirstCapture,
            settings.ScrollingMemoryBudgetMegabytes,
            out var frameNormalizer,
            out var compatibilityMessage,
            out var compatibilityDetail) ||
            frameNormalizer is null)
        {
            var result = CaptureResult.Failure(GetNormalizerFailureKind(compatibilityDetail), compatibilityMessage, compatibilityDetail);
            // No session scale exists yet, so the first frame's scale metadata is journaled on
            // both sides of the failed compatibility record.
            _diagnostics.RecordStitchScaleCompatibility("session-start", firstFrame.Frame.CaptureScaleMetadata, firstFrame.Frame.CaptureScaleMetadata, false, compatibilityDetail);
            _diagnostics.RecordCaptureResult(result);
            return result;
        }

        OrientedStitchSession session;
        // Only InvalidDataException from the session constructor is treated as a resource limit;
        // any other exception reaches the general handler in CaptureAsync as a delivery failure.
        try
        {
            session = new OrientedStitchSession(
                firstFrame.Frame,
                direction,
                settings.ScrollingMemoryBudgetMegabytes,
                settings.ScrollingMaximumDimension);
        }
        catch (InvalidDataException exception)
        {
            var result = CaptureResult.Failure(CaptureResultKind.ResourceLimit, exception.Message, "stitch-initial-resource-limit");
            _diagnostics.RecordCaptureResult(result);
            return result;
        }

        // The first frame's captured bounds are the target for native scroll automation and the
        // reference that TryPrepareAutomaticScroll compares each new plan against.
        var bounds = firstFrame.Frame.CapturedBounds;
        // Timing covers the interactive session only; delivery happens after the stopwatch stops,
        // and the elapsed value is handed to BuildFrame.
        var stopwatch = Stopwatch.StartNew();
        _diagnostics.RecordStitchStarted(
            bounds,
            direction,
            automatic,
            session.Snapshot,
            frameNormalizer.CaptureScaleMetadata,
            frameNormalizer.DisplayCount,
            frameNormalizer.PolicyLabel);
        _diagnostics.RecordStitchScaleCompatibility(
            "session-start",
            frameNormalizer.CaptureScaleMetadata,
            firstFrame.Frame.CaptureScaleMetadata,
            true,
            "stitch-session-scale-identity");

        // Stays null when automatic mode is off or automation cannot be created; in the latter
        // case the reason is passed to the host instead.
        Func<CancellationToken, Task<StitchStepResult>>? automaticAdvance = null;
        string? automaticUnavailableMessage = null;
        if (automatic)
        {
            if (NativeScrollAutomation.TryCreate(bounds, direction, out var scrollAutomation, out var unavailableMessage) &&
                scrollAutomation is not null)
            {
                // One automatic step. It checks the viewport mapping and the scroll position,
                // sends a native scroll, then waits 260 ms and captures. If nothing is appended it
                // retries after 240, 360 and 480 ms, so the last retry comes 1340 ms after the
                // scroll. It checks the position again, and only when no attempt failed alignment
                // does it try a fallback scroll with one more capture after 320 ms.
                automaticAdvance = async captureCancellation =>
                {
                    // The mapping is checked before any scroll message is sent, so a remapped
                    // viewport never receives another native scroll.
                    if (!TryPrepareAutomaticScroll(frameNormalizer, bounds, out var preAdvanceMessage))
                        return BlockedAutomaticAdvance(StitchStepKind.AlignmentFailed, preAdvanceMessage);

                    if (scrollAutomation.TryGetPosition(out var position))
                    {
                        _diagnostics.RecordStitchScrollPosition("before-advance", direction, position.Position, position.Minimum, position.RawMaximum, position.EffectiveMaximum, position.PageSize, position.IsAtEnd);
                        // Reaching the native end is reported as IgnoredNearDuplicate with a
                        // boundary message rather than as an alignment failure.
                        if (position.IsAtEnd)
                            return BlockedAutomaticAdvance(StitchStepKind.IgnoredNearDuplicate, "The selected source reached its native scroll boundary.");
                    }

                    if (!scrollAutomation.TryAdvance())
                    {
                        return BlockedAutomaticAdvance(StitchStepKind.AlignmentFailed, "Automatic scrolling is no longer available for the selected source. Continue manually.");
                    }

                    await Task.Delay(260, captureCancellation).ConfigureAwait(false);
                    var automatic = await CaptureNormalizedFrameAsync(session, frameNormalizer, captureCancellation).ConfigureAwait(false);
                    // Only an appended frame or a resource limit ends the step early; any other
                    // kind leads to the settle retries.
                    if (automatic.Kind is StitchStepKind.Appended or StitchStepKind.ResourceLimit)
                        return automatic;

                    var lastAutomatic = automatic;
                    // Remembers whether any attempt failed alignment, because that decides below
                    // between reporting a failure and trying the fallback scroll.
                    var sawAlignmentFailure = automatic.Kind == StitchStepKind.AlignmentFailed;
                    foreach (var delayMilliseconds in new[] { 240, 360, 480 })
                    {
                        await Task.Delay(delayMilliseconds, captureCancellation).ConfigureAwait(false);
                        lastAutomatic = await CaptureNormalizedFrameAsync(session, frameNormalizer, captureCancellation).ConfigureAwait(false);
                        if (lastAutomatic.Kind is StitchStepKind.Appended or StitchStepKind.ResourceLimit)
                            return lastAutomatic;

                        sawAlignmentFailure |= lastAutomatic.Kind == StitchStepKind.AlignmentFailed;
                    }

                    if (scrollAutomation.TryGetPosition(out var settledPosition))
                    {
                        _diagnostics.RecordStitchScrollPosition("after-settle", direction, settledPosition.Position, settledPosition.Minimum, settledPosition.RawMaximum, settledPosition.EffectiveMaximum, settledPosition.PageSize, settledPosition.IsAtEnd);
                        if (settledPosition.IsAtEnd)
                            return BlockedAutomaticAdvance(StitchStepKind.IgnoredNearDuplicate, "The selected source reached its native scroll boundary.");
                    }

                    if (sawAlignmentFailure)
                    {
                        // The last attempt's own alignment failure is returned as is; otherwise a
                        // synthesized failure with the unchanged snapshot counts is returned.
                        return lastAutomatic.Kind == StitchStepKind.AlignmentFailed
                            ? lastAutomatic
                            : BlockedAutomaticAdvance(StitchStepKind.AlignmentFailed, "The source moved, but the settled viewport could not be aligned confidently. Continue manually.");
                    }

                    // Reached only when the attempts produced neither an append, a resource limit
                    // nor an alignment failure.
                    if (!scrollAutomation.TryFallbackAdvance())
                    {
                        return BlockedAutomaticAdvance(StitchStepKind.AlignmentFailed, "Automatic scrolling did not move the selected source. Continue manually.");
                    }

                    await Task.Delay(320, captureCancellation).ConfigureAwait(false);
                    var fallback = await CaptureNormalizedFrameAsync(session, frameNormalizer, captureCancellation).ConfigureAwait(false);
                    if (fallback.Kind is StitchStepKind.Appended or StitchStepKind.ResourceLimit)
                        return fallback;

                    if (scrollAutomation.TryGetPosition(out var fallbackPosition))
                    {
                        _diagnostics.RecordStitchScrollPosition("after-fallback", direction, fallbackPosition.Position, fallbackPosition.Minimum, fallbackPosition.RawMaximum, fallbackPosition.EffectiveMaximum, fallbackPosition.PageSize, fallbackPosition.IsAtEnd);
                        if (fallbackPosition.IsAtEnd)
                            return BlockedAutomaticAdvance(StitchStepKind.IgnoredNearDuplicate, "The selected source reached its native scroll boundary.");
                    }

                    // A non-aligning fallback capture is returned as is; any other non-append kind
                    // becomes a synthesized alignment failure.
                    return fallback.Kind == StitchStepKind.AlignmentFailed
                        ? fallback
                        : BlockedAutomaticAdvance(StitchStepKind.AlignmentFailed, "Automatic scrolling did not produce a measurable displaced viewport. Continue manually.");
                };
            }
            else
            {
                automaticUnavailableMessage = unavailableMessage;
            }
        }

        // The host drives the session through the manual capture delegate and the optional
        // automatic one. Only a Cancelled decision skips building the artifact; every other
        // decision goes on to build and deliver.
        var scrollDecision = await ScrollingCaptureHost.RunAsync(
            session.Snapshot,
            settings,
            direction,
            automatic,
            async captureCancellation => await CaptureNormalizedFrameAsync(session, frameNormalizer, captureCancellation).ConfigureAwait(false),
            automaticAdvance,
            automaticUnavailableMessage,
            cancellation).ConfigureAwait(false);
        stopwatch.Stop();

        if (scrollDecision == ScrollingCaptureDecision.Cancelled)
        {
            var cancelled = CaptureResult.Failure(CaptureResultKind.Cancelled, "Scrolling capture cancelled.", "stitch-user-cancelled");
            _diagnostics.RecordStitchFinished(session.Snapshot, cancelled.Kind, cancelled.DetailCode);
            _diagnostics.RecordCaptureResult(cancelled);
            return cancelled;
        }

        var artifact = session.BuildFrame(stopwatch.ElapsedMilliseconds);
        // The delivery result is what the caller gets, and the session finish is journaled with
        // its kind and detail code.
        var delivery = await _delivery.DeliverAsync(artifact, action, cancellation, previewReady, true).ConfigureAwait(false);
        _diagnostics.RecordStitchFinished(session.Snapshot, delivery.Kind, delivery.DetailCode);
        _diagnostics.RecordCaptureResult(delivery);
        return delivery;

        // Reports a blocked automatic step by copying the current snapshot unchanged, without
        // journaling. It differs from RecordCompatibilityFailure only in not recording the step.
        StitchStepResult BlockedAutomaticAdvance(StitchStepKind kind, string message)
        {
            var snapshot = session.Snapshot;
            return new StitchStepResult(
                kind,
                message,
                snapshot.AcceptedFrames,
                snapshot.IgnoredFrames,
                snapshot.OutputWidth,
                snapshot.OutputHeight,
                snapshot.LastDisplacementPixels,
                snapshot.LastMatchDifference,
                snapshot.StaticHeaderRows,
                snapshot.StaticFooterRows,
                snapshot.StaticLeftColumns,
                snapshot.StaticRightColumns);
        }
    }

    /// <summary>
    /// Any detail code containing "mixed-dpi" maps to PermissionRequired. A null code makes the
    /// conditional access yield null, which is not true, so it maps to CaptureFailed.
    /// </summary>
    private static CaptureResultKind GetNormalizerFailureKind(string? detailCode) =>
        detailCode?.Contains("mixed-dpi", StringComparison.Ordinal) == true
            ? CaptureResultKind.PermissionRequired
            : CaptureResultKind.CaptureFailed;


    /// <summary>
    /// Allows an automatic scroll only when a fresh plan for the current displays keeps the
    /// original bounds and needs no resampling. The cadence detail is discarded, and the message is
    /// empty on success.
    /// </summary>
    private static bool TryPrepareAutomaticScroll(
        StitchFrameNormalizer frameNormalizer,
        DesktopPhysicalRect originalBounds,
        out string message)
    {
        if (!frameNormalizer.TryPrepareCapture(
            DisplayEnumerator.GetDisplays(),
            out var plan,
            out var preparationMessage,
            out _))
        {
            message = preparationMessage + " Automatic scrolling paused; continue manually.";
            return false;
        }

        if (plan.CaptureBounds != originalBounds || plan.RequiresResample)
        {
            message = "The display scale/topology remapped this Stitch Session viewport or one of its display-local slices. Automatic scrolling paused before sending another native scroll message; continue manually so GaldaVio can reacquire and normalize the remapped viewport safely.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Captures and appends one frame: a plan is prepared from the current displays, the plan's
    /// bounds are acquired, the frame is normalized against the displays enumerated after the
    /// capture, and it is appended to the session. Preparation or normalization failures return an
    /// alignment failure with the snapshot counts unchanged.
    /// </summary>
    private async Task<StitchStepResult> CaptureNormalizedFrameAsync(
        OrientedStitchSession session,
        StitchFrameNormalizer frameNormalizer,
        CancellationToken cancellation)
    {
        var currentDisplays = DisplayEnumerator.GetDisplays();
        if (!frameNormalizer.TryPrepareCapture(
            currentDisplays,
            out var capturePlan,
            out var preparationMessage,
            out var cadenceDetail))
        {
            _diagnostics.RecordStitchScaleCompatibility(
                "before-capture",
                frameNormalizer.CaptureScaleMetadata,
                null,
                false,
                cadenceDetail);
            return RecordCompatibilityFailure(session, preparationMessage);
        }

        _diagnostics.RecordStitchScaleCompatibility(
            "before-capture",
            frameNormalizer.CaptureScaleMetadata,
            capturePlan.SourceCaptureScaleMetadata,
            true,
            cadenceDetail);

        var nextFrame = await _areaCoordinator.AcquireFrameAsync(
            capturePlan.CaptureBounds,
            cancellation).ConfigureAwait(false);
        // A cancelled acquisition is rethrown so it unwinds through the host to the handler in
        // CaptureAsync instead of being counted as an ignored frame.
        if (nextFrame.Kind == CaptureResultKind.Cancelled)
            throw new OperationCanceledException(cancellation);

        // A failed acquisition leaves the session untouched. The returned result reports one more
        // ignored frame than the snapshot, with no displacement, no match difference and zero
        // static rows or columns.
        if (nextFrame.Kind != CaptureResultKind.Success || nextFrame.Frame is null)
        {
            var snapshot = session.Snapshot;
            var ignored = new StitchStepResult(
                StitchStepKind.AlignmentFailed,
                nextFrame.Message,
                snapshot.AcceptedFrames,
                snapshot.IgnoredFrames + 1,
                snapshot.OutputWidth,
                snapshot.OutputHeight,
                null,
                null,
                0,
                0,
                0,
                0);
            _diagnostics.RecordStitchStep(ignored);
            return ignored;
        }

        // Displays are enumerated again because the layout may change between planning and
        // acquiring.
        var nextDisplays = DisplayEnumerator.GetDisplays();
        if (!frameNormalizer.TryNormalizeFrame(
            nextFrame.Frame,
            capturePlan,
            nextDisplays,
            out var normalizedFrame,
            out var normalization,
            out var normalizationMessage,
            out var normalizationDetail) ||
            normalizedFrame is null)
        {
            _diagnostics.RecordStitchScaleCompatibility(
                "after-capture",
                frameNormalizer.CaptureScaleMetadata,
                nextFrame.Frame.CaptureScaleMetadata,
                false,
                normalizationDetail);
            return RecordCompatibilityFailure(session, normalizationMessage);
        }

        _diagnostics.RecordStitchScaleCompatibility(
            "after-capture",
            frameNormalizer.CaptureScaleMetadata,
            nextFrame.Frame.CaptureScaleMetadata,
            true,
            normalizationDetail);
        _diagnostics.RecordStitchScaleNormalization(
            normalization.Mode,
            normalization.SourceScale,
            normalization.SessionScale,
            normalization.SourceDpiX,
            normalization.SourceDpiY,
            normalization.SessionDpiX,
            normalization.SessionDpiY,
            normalization.SourceWidth,
            normalization.SourceHeight,
            normalization.NormalizedWidth,
            normalization.NormalizedHeight,
            capturePlan.CaptureBounds,
            normalizationDetail);

        // The session decides the step kind; that result is both journaled and returned to the
        // host or to the automatic step.
        var result = session.TryAppend(normalizedFrame);
        _diagnostics.RecordStitchStep(result);
        return result;
    }

    /// <summary>
    /// Used when the display scale or topology blocks a capture; it journals and returns an
    /// alignment failure that keeps the snapshot's counts and its last match data.
    /// </summary>
    private StitchStepResult RecordCompatibilityFailure(
        OrientedStitchSession session,
        string message)
    {
        var snapshot = session.Snapshot;
        var result = new StitchStepResult(
            StitchStepKind.AlignmentFailed,
            message,
            snapshot.AcceptedFrames,
            snapshot.IgnoredFrames,
            snapshot.OutputWidth,
            snapshot.OutputHeight,
            snapshot.LastDisplacementPixels,
            snapshot.LastMatchDifference,
            snapshot.StaticHeaderRows,
            snapshot.StaticFooterRows,
            snapshot.StaticLeftColumns,
            snapshot.StaticRightColumns);
        _diagnostics.RecordStitchStep(result);
        return result;
    }

    /// <summary>
    /// Repeated calls are no-ops. After the first call, CaptureAsync returns its shutdown failure
    /// without touching the semaphore.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _sessionGate.Dispose();
    }
}
