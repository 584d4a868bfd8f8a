/*
 * Runs screen captures one at a time and hands each captured frame to delivery. The single-display
 * entry points resolve a display (primary, under the cursor, or by 1-based index) and funnel into
 * CaptureDisplayAsync. The all-display path captures every display concurrently, composes the
 * frames into one image spanning the virtual desktop, then delivers it. Both paths share one
 * semaphore that is tried without waiting, so a second request made while a capture runs gets
 * capture-busy instead of queuing. Exceptions become failure results, with the HResult written as
 * eight hex digits, and most outcomes are recorded in the diagnostics journal.
 */
using System.Globalization;
using System.IO;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Imaging;
using GaldaVio.Windows;

namespace GaldaVio.App;

internal sealed class CaptureCoordinator : IDisposable
{
    private readonly IDisplayCapture _capture;
    private readonly CaptureDeliveryService _delivery;
    private readonly DiagnosticsJournal _diagnostics;
    /// <summary>
    /// With a count of one, this gate lets at most one capture run across the single-display and
    /// all-display paths.
    /// </summary>
    private readonly SemaphoreSlim _captureGate = new(1, 1);
    private bool _disposed;

    public CaptureCoordinator(IDisplayCapture capture, CaptureDeliveryService delivery,
        DiagnosticsJournal diagnostics)
    {
        _capture = capture;
        _delivery = delivery;
        _diagnostics = diagnostics;
    }

    public Task<CaptureResult> CapturePrimaryDisplayAsync(PostCaptureAction action,
        CancellationToken cancellation, Action<CapturePreview>? previewReady = null) =>
        CaptureDisplayAsync(DisplayEnumerator.GetPrimaryDisplay(), action, cancellation, previewReady);

    public Task<CaptureResult> CaptureSelectedDisplayAsync(PostCaptureAction action,
        CancellationToken cancellation, Action<CapturePreview>? previewReady = null) =>
        CaptureDisplayAsync(DisplayEnumerator.GetDisplayUnderCursor(), action, cancellation, previewReady);

    public Task<CaptureResult> CaptureDisplayByIndexAsync(int displayIndex, PostCaptureAction action,
        CancellationToken cancellation, Action<CapturePreview>? previewReady = null)
    {
        // Only display resolution is guarded here. Exceptions inside CaptureDisplayAsync surface
        // through its returned task, not this catch.
        try
        {
            var displays = DisplayEnumerator.GetDisplays();
            // The index is 1-based. With two displays, index 2 maps to displays[1], while 0 or 3
            // fail here and are recorded before returning.
            if (displayIndex < 1 || displayIndex > displays.Count)
            {
                var outOfRange = CaptureResult.Failure(
                    CaptureResultKind.DeliveryFailure,
                    $"Display {displayIndex} is not available. Windows currently reports {displays.Count} display(s).",
                    "display-index-out-of-range");
                _diagnostics.RecordCaptureResult(outOfRange);
                return Task.FromResult(outOfRange);
            }
            return CaptureDisplayAsync(displays[displayIndex - 1], action, cancellation, previewReady);
        }
        catch (Exception ex)
        {
            var failure = CaptureResult.Failure(CaptureResultKind.DeliveryFailure,
                "Windows could not resolve the requested display.",
                ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
            _diagnostics.RecordCaptureResult(failure);
            return Task.FromResult(failure);
        }
    }

    public async Task<CaptureResult> CaptureDisplayAsync(DisplayDescriptor display,
        PostCaptureAction action, CancellationToken cancellation,
        Action<CapturePreview>? previewReady = null)
    {
        // The flag is checked before the gate because Dispose disposes the semaphore. This early
        // return records nothing.
        if (_disposed)
            return CaptureResult.Failure(CaptureResultKind.DeliveryFailure, "GaldaVio Pro is shutting down.",
                "coordinator-disposed");
        // A zero timeout makes this a non-blocking try. On false the method returns before the
        // try, so the finally never releases a slot it did not take.
        if (!await _captureGate.WaitAsync(0, cancellation).ConfigureAwait(false))
            return CaptureResult.Failure(CaptureResultKind.DeliveryFailure,
                "A primary display capture is already running.", "capture-busy");
        try
        {
            return await CaptureDisplayCoreAsync(display, action, previewReady, cancellation)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            var cancelled = CaptureResult.Failure(CaptureResultKind.Cancelled, "Capture cancelled.", "cancelled");
            _diagnostics.RecordCaptureResult(cancelled);
            return cancelled;
        }
        catch (IOException ex)
        {
            var failure = CaptureResult.Failure(CaptureResultKind.DeliveryFailure,
                "The captured frame could not be saved.",
                ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
            _diagnostics.RecordCaptureResult(failure);
            return failure;
        }
        catch (UnauthorizedAccessException ex)
        {
            var failure = CaptureResult.Failure(CaptureResultKind.PermissionDenied,
                "Windows denied access to the configured capture folder.",
                ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
            _diagnostics.RecordCaptureResult(failure);
            return failure;
        }
        catch (Exception ex)
        {
            var failure = CaptureResult.Failure(CaptureResultKind.DeliveryFailure,
                "Capture failed before a complete Artifact was delivered.",
                ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
            _diagnostics.RecordCaptureResult(failure);
            return failure;
        }
        finally
        {
            _captureGate.Release();
        }
    }

    public async Task<CaptureResult> CaptureAllDisplaysAsync(PostCaptureAction action,
        CancellationToken cancellation, Action<CapturePreview>? previewReady = null)
    {
        if (_disposed)
            return CaptureResult.Failure(CaptureResultKind.DeliveryFailure, "GaldaVio Pro is shutting down.",
                "coordinator-disposed");
        if (!await _captureGate.WaitAsync(0, cancellation).ConfigureAwait(false))
            return CaptureResult.Failure(CaptureResultKind.DeliveryFailure,
                "A fullscreen capture is already running.", "capture-busy");
        try
        {
            var displays = DisplayEnumerator.GetDisplays();
            // The fan-out returns a failure for the first display, in enumeration order, that did
            // not yield a frame. Frames already gathered are then dropped.
            var (frames, failure) = await DisplayCaptureFanOut.CaptureAllAsync(
                _capture, displays, _diagnostics.RecordCaptureStarted, cancellation).ConfigureAwait(false);
            if (failure is not null)
            {
                _diagnostics.RecordCaptureResult(failure);
                return failure;
            }
            // If no valid selection can be built over the virtual desktop bounds, the throw lands
            // in the general catch below and is reported as a DeliveryFailure.
            var fullscreenSelection = SelectionMath.TryCreate(SelectionMath.GetVirtualDesktopBounds(displays), displays)
                ?? throw new InvalidDataException("The connected displays did not form a valid fullscreen Selection.");
            var fullscreen = SelectionCompositor.Compose(fullscreenSelection, frames);
            var result = await _delivery.DeliverAsync(fullscreen, action, cancellation, previewReady, true)
                .ConfigureAwait(false);
            _diagnostics.RecordCaptureResult(result);
            return result;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            var cancelled = CaptureResult.Failure(CaptureResultKind.Cancelled, "Capture cancelled.", "cancelled");
            _diagnostics.RecordCaptureResult(cancelled);
            return cancelled;
        }
        catch (Exception ex)
        {
            var failure = CaptureResult.Failure(CaptureResultKind.DeliveryFailure,
                "All-display capture failed before a complete Artifact was delivered.",
                ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
            _diagnostics.RecordCaptureResult(failure);
            return failure;
        }
        finally
        {
            _captureGate.Release();
        }
    }

    /// <summary>
    /// Records the start, captures the display, and passes a non-success or frameless result
    /// straight back after recording it. Only a real frame goes on to delivery. Exceptions
    /// propagate to CaptureDisplayAsync's handlers.
    /// </summary>
    private async Task<CaptureResult> CaptureDisplayCoreAsync(DisplayDescriptor display, PostCaptureAction action,
        Action<CapturePreview>? previewReady, CancellationToken cancellation)
    {
        _diagnostics.RecordCaptureStarted(display);
        var frame = await _capture.CaptureAsync(display, cancellation).ConfigureAwait(false);
        if (frame.Kind != CaptureResultKind.Success || frame.Frame is null)
        {
            _diagnostics.RecordCaptureResult(frame);
            return frame;
        }

        var result = await _delivery.DeliverAsync(frame.Frame, action, cancellation, previewReady, true).ConfigureAwait(false);
        _diagnostics.RecordCaptureResult(result);
        return result;
    }

    /// <summary>
    /// Repeat calls do nothing. The capture source is disposed only if it implements IDisposable.
    /// Delivery and diagnostics are not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _captureGate.Dispose();
        if (_capture is IDisposable disposable) disposable.Dispose();
    }
}

internal static class DisplayCaptureFanOut
{
    /// <summary>
    /// Starts a capture for every display before awaiting any of them, so they run concurrently.
    /// The start callback fires for each display just before its capture begins.
    /// </summary>
    public static async Task<(List<AcquiredFrame> Frames, CaptureResult? Failure)> CaptureAllAsync(
        IDisplayCapture capture, IReadOnlyList<DisplayDescriptor> displays, Action<DisplayDescriptor>? started,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(displays);
        // A cancelled token throws here, before any start callback fires.
        cancellation.ThrowIfCancellationRequested();

        var pending = new Task<CaptureResult>[displays.Count];
        for (var i = 0; i < displays.Count; i++)
        {
            started?.Invoke(displays[i]);
            pending[i] = capture.CaptureAsync(displays[i], cancellation);
        }

        // If any capture task faults or is cancelled, this await rethrows an exception from the
        // set, and no partial result is returned.
        await Task.WhenAll(pending).ConfigureAwait(false);
        var frames = new List<AcquiredFrame>(displays.Count);
        // Every task has completed successfully at this point, so Result does not block. Results
        // are walked in display order. If the second of three displays fails, one frame is
        // returned with the second display's result.
        foreach (var result in pending.Select(static t => t.Result!))
        {
            if (result.Kind != CaptureResultKind.Success || result.Frame is null)
                return (frames, result);
            frames.Add(result.Frame);
        }

        // An empty display list yields an empty frame list and no failure.
        return (frames, null);
    }
}
