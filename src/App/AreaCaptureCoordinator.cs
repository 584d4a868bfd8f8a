/*
 * Runs area captures one at a time. Each public entry first takes a non-blocking gate, then
 * captures the displays: all of them, or only those that requested bounds touch. The native picker
 * chooses the region unless the bounds or the saved selection supply it, the chosen displays may
 * be captured again, and the selection is composed into a single frame. The photo path hands that
 * frame to the delivery service, or to WindowCaptureHandler when a whole window was picked, while
 * AcquireFrameAsync returns the frame itself. Configure may run on another thread and swaps
 * settings under a lock that each capture reads once. A purpose switch made in the picker is
 * parked in a field and raised only after the gate is released.
 */
using System.Globalization;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Imaging;
using GaldaVio.Windows;

namespace GaldaVio.App;

internal sealed class AreaCaptureCoordinator : IDisposable
{
    /// <summary>
    /// Count of one. WaitAsync(0) never queues, so a second capture that starts while one runs
    /// fails at once with "area-capture-busy" instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _captureGate = new(1, 1);
    /// <summary>
    /// Guards the two interaction settings so that a capture reads a matching pair even while
    /// Configure replaces them.
    /// </summary>
    private readonly object _interactionSettingsGate = new();
    private readonly IDisplayCapture _capture;
    private readonly CaptureDeliveryService _delivery;
    private readonly SelectionStore _selectionStore;
    private readonly DiagnosticsJournal _diagnostics;
    /// <summary>
    /// Written by ResolvePickAsync during a capture and cleared by RaiseHandOff, so each hand-off
    /// is raised at most once.
    /// </summary>
    private AreaHandOff? _pendingHandOff;
    private AreaPickerOptions _pickerOptions = AreaPickerOptions.Default;
    private bool _freezeScreenDuringSelection = true;
    private bool _disposed;

    public AreaCaptureCoordinator(
        IDisplayCapture capture,
        CaptureDeliveryService delivery,
        SelectionStore selectionStore,
        DiagnosticsJournal diagnostics)
    {
        _capture = capture;
        _delivery = delivery;
        _selectionStore = selectionStore;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// For photo captures where the picker returned a whole window, this handler is called in place
    /// of composing and delivering a crop. IsWholeTargetPick also requires it to be non-null before
    /// a Photo pick counts as a whole window.
    /// </summary>
    public Func<WindowDescriptor, PostCaptureAction, Action<CapturePreview>?, CancellationToken, Task<CaptureResult>>? WindowCaptureHandler { get; set; }
    /// <summary>
    /// Called after the gate is released. While it is null, hand-offs are cleared and dropped.
    /// </summary>
    public Action<AreaHandOff>? HandOffRequested { get; set; }

    /// <summary>
    /// New values apply from the next snapshot in AcquireFrameCoreAsync. A capture that has already
    /// taken its snapshot keeps the old values.
    /// </summary>
    public void Configure(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_interactionSettingsGate)
        {
            _pickerOptions = AreaPickerOptions.FromSettings(settings);
            _freezeScreenDuringSelection = settings.FreezeScreenDuringAreaSelection;
        }
    }

    /// <summary>
    /// When previous is true, the saved selection is recomposed from fresh display frames and the
    /// picker is not shown.
    /// </summary>
    public async Task<CaptureResult> CaptureAsync(
        bool previous,
        PostCaptureAction action,
        CancellationToken cancellation,
        Action<CapturePreview>? previewReady = null,
        bool animatedSelectorGlow = false)
        => await CaptureAsync(previous, action, requestedBounds: null, previewReady, animatedSelectorGlow, cancellation)
            .ConfigureAwait(false);

    /// <summary>
    /// Fixed bounds bypass both the picker and the saved selection. They must lie within the
    /// current virtual desktop, or the capture fails with "external-region-out-of-bounds".
    /// </summary>
    public async Task<CaptureResult> CaptureRegionAsync(
        DesktopPhysicalRect bounds,
        PostCaptureAction action,
        CancellationToken cancellation,
        Action<CapturePreview>? previewReady = null)
        => await CaptureAsync(previous: false, action, bounds, previewReady, animatedSelectorGlow: false, cancellation)
            .ConfigureAwait(false);

    /// <summary>
    /// Capture physical bounds already chosen by an external deterministic client and return the exact frames
    /// without inventing a second limited output. Bounds are DPI-scale-independent and may cross many monitors.
    /// </summary>
    public async Task<AreaFrameResult> AcquireFrameAsync(
        DesktopPhysicalRect? requestedBounds,
        CancellationToken cancellation,
        AreaPickerPurpose purpose = AreaPickerPurpose.Pixels,
        int timerSeconds = 0)
    {
        if (_disposed)
        {
            return AreaFrameResult.Failure(
                CaptureResultKind.InternalError,
                "GaldaVio Pro is shutting down.",
                "area-coordinator-disposed");
        }

        // This wait runs before the try, so a token that is already cancelled throws to the caller
        // instead of becoming a Cancelled result.
        if (!await _captureGate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return AreaFrameResult.Failure(
                CaptureResultKind.InternalError,
                "An area capture is already running.",
                "area-capture-busy");
        }

        try
        {
            // persistSelection is false, so frames taken here never overwrite the selection that
            // previous-area repeats use.
            return await AcquireFrameCoreAsync(
                    previous: false, requestedBounds, persistSelection: false, animatedSelectorGlow: false, purpose, timerSeconds, cancellation)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return AreaFrameResult.Failure(CaptureResultKind.Cancelled, "Area capture cancelled.", "cancelled");
        }
        catch (Exception exception)
        {
            return AreaFrameResult.Failure(
                CaptureResultKind.InternalError,
                "Area capture failed before OCR could inspect the selected pixels.",
                CreateFailureDetail(exception));
        }
        finally
        {
            // The gate is released before the hand-off is raised, so a capture started by the
            // handler finds the gate free.
            _captureGate.Release();
            RaiseHandOff();
        }
    }

    /// <summary>
    /// Area output can compose pixels from one or more monitors into a deterministic rectangular
    /// artifact. When a requested recapture is unsafe because the rectangle changed after persistence,
    /// the failure is still the shared typed CaptureResult used by photo, OCR, scan, and built-in clients.
    /// </summary>
    private async Task<CaptureResult> CaptureAsync(
        bool previous,
        PostCaptureAction action,
        DesktopPhysicalRect? requestedBounds,
        Action<CapturePreview>? previewReady,
        bool animatedSelectorGlow,
        CancellationToken cancellation)
    {
        if (_disposed)
        {
            return CaptureResult.Failure(CaptureResultKind.InternalError, "GaldaVio Pro is shutting down.", "area-coordinator-disposed");
        }

        if (!await _captureGate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return CaptureResult.Failure(CaptureResultKind.InternalError, "An area capture is already running.", "area-capture-busy");
        }

        try
        {
            return await CaptureCoreAsync(previous, action, requestedBounds, previewReady, animatedSelectorGlow, cancellation)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            CaptureResult result = CaptureResult.Failure(CaptureResultKind.Cancelled, "Area capture cancelled.", "cancelled");
            _diagnostics.RecordCaptureResult(result);
            return result;
        }
        catch (IOException exception)
        {
            // The detail code is the HResult as eight uppercase hex digits; for example,
            // -2146232800 formats as "80131620".
            CaptureResult result = CaptureResult.Failure(
                CaptureResultKind.InternalError,
                "The selected area could not be saved.",
                exception.HResult.ToString("X8", CultureInfo.InvariantCulture));
            _diagnostics.RecordCaptureResult(result);
            return result;
        }
        catch (UnauthorizedAccessException exception)
        {
            CaptureResult result = CaptureResult.Failure(
                CaptureResultKind.PermissionDenied,
                "Windows denied access to the configured capture folder.",
                exception.HResult.ToString("X8", CultureInfo.InvariantCulture));
            _diagnostics.RecordCaptureResult(result);
            return result;
        }
        catch (Exception exception)
        {
            CaptureResult result = CaptureResult.Failure(
                CaptureResultKind.InternalError,
                "Area capture failed before a complete Artifact was delivered.",
                CreateFailureDetail(exception));
            _diagnostics.RecordCaptureResult(result);
            return result;
        }
        finally
        {
            _captureGate.Release();
            RaiseHandOff();
        }
    }

    private void RaiseHandOff()
    {
        // Reads and clears the field in one atomic step, so a hand-off cannot be raised twice.
        AreaHandOff? handOff = Interlocked.Exchange(ref _pendingHandOff, null);
        if (handOff is not null)
        {
            HandOffRequested?.Invoke(handOff);
        }
    }


    private async Task<CaptureResult> CaptureCoreAsync(
        bool previous,
        PostCaptureAction action,
        DesktopPhysicalRect? requestedBounds,
        Action<CapturePreview>? previewReady,
        bool animatedSelectorGlow,
        CancellationToken cancellation)
    {
        AreaFrameResult result = await AcquireFrameCoreAsync(
                previous, requestedBounds, persistSelection: true, animatedSelectorGlow, AreaPickerPurpose.Photo, timerSeconds: 0, cancellation)
            .ConfigureAwait(false);
        // This runs before the Kind check, so a whole-window pick reaches the handler. Without a
        // handler, control continues to the frame path below.
        if (result.PickedWindow is { } picked && WindowCaptureHandler is { } windowCapture)
        {
            return await windowCapture(picked, action, previewReady, cancellation).ConfigureAwait(false);
        }

        if (result.Kind != CaptureResultKind.Succeeded || result.Frame is null)
        {
            // Acquisition failures are turned into the shared CaptureResult shape and recorded
            // here.
            CaptureResult failure = CaptureResult.Failure(result.Kind, result.Message, result.DetailCode);
            _diagnostics.RecordCaptureResult(failure);
            return failure;
        }

        CaptureResult captured = await _delivery.DeliverAsync(
                result.Frame,
                action,
                cancellation,
                previewReady,
                applyBrandLook: true)
            .ConfigureAwait(false);
        _diagnostics.RecordCaptureResult(captured);
        return captured;
    }

    private async Task<AreaFrameResult> AcquireFrameCoreAsync(
        bool previous,
        DesktopPhysicalRect? requestedBounds,
        bool persistSelection,
        bool animatedSelectorGlow,
        AreaPickerPurpose purpose,
        int timerSeconds,
        CancellationToken cancellation)
    {
        // Displays are enumerated fresh for each capture, so the bounds check and the saved
        // selection use the current monitor layout.
        IReadOnlyList<DisplayDescriptor> displays = DisplayEnumerator.GetDisplays();
        AreaFrameResult? boundsFailure = CheckRequestedBounds(requestedBounds, displays);
        if (boundsFailure is not null)
        {
            return boundsFailure;
        }
        // Load gets the current displays, and a null result is reported as
        // "previous-area-missing".
        Selection? savedSelection = previous ? _selectionStore.Load(displays) : null;
        if (previous && savedSelection is null)
        {
            return AreaFrameResult.Failure(
                CaptureResultKind.InternalError,
                "There is no previous area to repeat yet. Capture an area first.",
                "previous-area-missing");
        }

        // With external bounds, only displays that overlap them by a positive area are captured. A
        // rectangle that only touches a monitor's edge intersects with zero width, so that monitor
        // is skipped.
        IReadOnlyList<DisplayDescriptor> displaysToCapture = requestedBounds is { } requested
            ? [.. displays.Where(
                display => display.PhysicalBounds.Intersect(requested) is { Width: > 0, Height: > 0 })]
            : displays;
        DisplayCaptureBatch batch = await CaptureDisplaysAsync(displaysToCapture, cancellation).ConfigureAwait(false);
        if (batch.Failure is not null)
        {
            return AreaFrameResult.Failure(
                batch.Failure.Kind,
                batch.Failure.Message,
                batch.Failure.DetailCode);
        }

        AreaPickerOptions pickerOptions;
        bool freezeScreenDuringSelection;
        // Copies the settings under the lock so that the rest of this run uses one consistent
        // pair.
        lock (_interactionSettingsGate)
        {
            pickerOptions = _pickerOptions;
            freezeScreenDuringSelection = _freezeScreenDuringSelection;
        }

        Selection? selection = savedSelection;
        // With freezing off, the chosen displays are captured again after picking, so the output
        // shows the screen as it was at commit rather than when the picker opened.
        bool liveOnCommit = !freezeScreenDuringSelection;
        int? dockTimer = null;
        if (requestedBounds is { } externalBounds)
        {
            // TryCreate may return null, which the empty-selection check below reports.
            selection = SelectionMath.TryCreate(externalBounds, displays);
        }
        else if (!previous)
        {
            // The picker is drawn over the frames just captured. With freezing on, the composed
            // output therefore matches what the user saw.
            SelectionPickResult picked = await NativeAreaPicker
                .PickAsync(
                    batch.Frames,
                    animatedSelectorGlow,
                    pickerOptions with { Purpose = purpose, TimerSeconds = timerSeconds },
                    cancellation)
                .ConfigureAwait(false);

            // A non-null result ends the run: the user cancelled, a hand-off happened, the
            // countdown was cancelled, or a whole target was picked.
            AreaFrameResult? pickFailure = await ResolvePickAsync(picked, purpose, cancellation).ConfigureAwait(false);
            if (pickFailure is not null)
            {
                return pickFailure;
            }

            // Only picker runs carry a timer value into the result.
            dockTimer = picked.TimerSeconds;
            // A self-timer captures when it fires, so the area must be protected from screen churn
            // for that whole delay regardless of the live-on-capture preference.
            liveOnCommit |= purpose == AreaPickerPurpose.Photo
                && picked.TimerSeconds is > 0;
            selection = picked.Selection;
        }

        if (selection is null)
        {
            return AreaFrameResult.Failure(
                CaptureResultKind.InternalError,
                "The selected area did not contain any display pixels.",
                "area-selection-empty");
        }

        IReadOnlyList<AcquiredFrame> framesForCompose = batch.Frames;
        // The second capture only happens for interactive picks. External bounds and repeats
        // compose from the first batch.
        if (!requestedBounds.HasValue && !previous && liveOnCommit)
        {
            // Removes duplicate displays by device name, ignoring case, so a selection with
            // several slices on one monitor captures that monitor once.
            DisplayDescriptor[] selectedDisplays = selection.Slices
                .Select(slice => slice.Display)
                .GroupBy(display => display.DeviceName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            DisplayCaptureBatch latest = await CaptureDisplaysAsync(selectedDisplays, cancellation).ConfigureAwait(false);
            if (latest.Failure is not null)
            {
                return AreaFrameResult.Failure(
                    latest.Failure.Kind,
                    "The selected area changed before live-on-commit capture could complete. " + latest.Failure.Message,
                    latest.Failure.DetailCode ?? "area-live-recapture-failed");
            }

            framesForCompose = latest.Frames;
        }

        // Uses the second batch when one was taken, which covers only the selected displays.
        AcquiredFrame composed = SelectionCompositor.Compose(selection, framesForCompose);
        if (persistSelection)
        {
            // A failed save does not fail the capture. It is only recorded in diagnostics.
            bool saved = _selectionStore.Save(selection);
            _diagnostics.RecordSelectionPersistence(selection, saved);
        }

        // TimerSeconds stays null unless the picker ran.
        return AreaFrameResult.Succeeded(composed, selection) with { TimerSeconds = dockTimer };
    }

    /// <summary>
    /// Applies a picker hand-off and the self-timer, returning a non-null failure when the capture
    /// must not proceed (a hand-off in progress, or a countdown the user cancelled). A hand-off
    /// always runs first, even if the picker also started a countdown before the purpose change.
    /// </summary>
    private async Task<AreaFrameResult?> ResolvePickAsync(
        SelectionPickResult picked,
        AreaPickerPurpose purpose,
        CancellationToken cancellation)
    {
        // Cancellation is checked first, so a cancelled pick never queues a hand-off or starts a
        // countdown.
        if (picked.Kind == SelectionPickResultKind.Cancelled)
        {
            return AreaFrameResult.Failure(CaptureResultKind.Cancelled, picked.Message, "area-picker-cancelled");
        }

        // A hand-off happens only when the picker returned a purpose other than the requested one
        // and the request is not Pixels. Pixels requests ignore the switch and continue as a crop.
        if (picked.Purpose is { } heldPurpose && heldPurpose != purpose && purpose != AreaPickerPurpose.Pixels)
        {
            _pendingHandOff = new AreaHandOff(
                heldPurpose,
                picked.Selection,
                picked.Window,
                picked.Display,
                picked.TimerSeconds ?? 0);
            // Reported as Cancelled to the current caller. The new purpose is raised through
            // HandOffRequested after the gate is released.
            return AreaFrameResult.Failure(
                CaptureResultKind.Cancelled,
                heldPurpose == AreaPickerPurpose.Video ? "Switched to a recording." : "Switched to a photo.",
                "area-picker-handoff");
        }

        // The countdown runs only for Photo with a positive timer, and a false result means the
        // user stopped it. Because such runs force liveOnCommit, the second capture happens after
        // the countdown ends.
        if (purpose == AreaPickerPurpose.Photo && picked.TimerSeconds is { } countdown && countdown > 0
            && !await NativeTrayWindow.ShowCountdownAsync(countdown, cancellation).ConfigureAwait(false))
        {
            return AreaFrameResult.Failure(CaptureResultKind.Cancelled, "Self-timer capture cancelled.", "timer-cancelled");
        }

        // A whole-target pick returns a Picked result, and null tells the caller to continue with
        // an ordinary crop.
        return IsWholeTargetPick(picked, purpose)
            ? AreaFrameResult.Picked(picked.Window, picked.Display, picked.Selection) with { TimerSeconds = picked.TimerSeconds }
            : null;
    }

    private static AreaFrameResult? CheckRequestedBounds(
        DesktopPhysicalRect? requestedBounds,
        IReadOnlyList<DisplayDescriptor> displays)
    {
        // Without requested bounds there is nothing to check.
        if (requestedBounds is not { } bounds)
        {
            return null;
        }

        DesktopPhysicalRect desktop = SelectionMath.GetVirtualDesktopBounds(displays);
        // Requires a positive size and full containment. For example, with a desktop from 0,0 to
        // 3840×1080, bounds at Left 3800 with Width 100 end at 3900, which is past 3840, so the
        // check fails.
        if (bounds.Width > 0
            && bounds.Height > 0
            && bounds.Left >= desktop.Left
            && bounds.Top >= desktop.Top
            && bounds.Right <= desktop.Right
            && bounds.Bottom <= desktop.Bottom)
        {
            return null;
        }

        return AreaFrameResult.Failure(
            CaptureResultKind.InternalError,
            $"Requested region {bounds.Left},{bounds.Top} {bounds.Width}×{bounds.Height} is outside the current virtual desktop {desktop.Left},{desktop.Top} {desktop.Width}×{desktop.Height}.",
            "external-region-out-of-bounds");
    }

    /// <summary>
    /// Whole-target picks end the run outright — the client activates that window or screen itself.
    /// Spanning pick-adjust-pick areas, or a pick whose mode did not match the held purpose, are
    /// ordinary crops.
    /// </summary>
    private bool IsWholeTargetPick(SelectionPickResult picked, AreaPickerPurpose purpose) => purpose switch
    {
        AreaPickerPurpose.Photo => picked.Window is not null && WindowCaptureHandler is not null,
        AreaPickerPurpose.Video => picked.Window is not null || picked.Display is not null,
        _ => false,
    };


    /// <summary>
    /// Display capture failures are recorded here for both entry points. On the AcquireFrameAsync
    /// path this is the only failure that gets recorded.
    /// </summary>
    private async Task<DisplayCaptureBatch> CaptureDisplaysAsync(
        IReadOnlyList<DisplayDescriptor> displays,
        CancellationToken cancellation)
    {
        // RecordCaptureStarted is passed as a callback for the fan-out to invoke.
        var (frames, failure) = await DisplayCaptureFanOut
            .CaptureAllAsync(_capture, displays, _diagnostics.RecordCaptureStarted, cancellation)
            .ConfigureAwait(false);
        if (failure is not null)
        {
            _diagnostics.RecordCaptureResult(failure);
        }

        return new DisplayCaptureBatch(frames, failure);
    }

    private static string CreateFailureDetail(Exception exception)
    {
        // Cuts the message to 160 characters, giving details such as
        // "InvalidOperationException:80131509:" followed by that message.
        string message = exception.Message.Length <= 160 ? exception.Message : exception.Message[..160];
        return $"{exception.GetType().Name}:{exception.HResult.ToString("X8", CultureInfo.InvariantCulture)}:{message}";
    }

    /// <summary>
    /// Holds the captured frames together with an optional failure, and callers check Failure
    /// before using Frames.
    /// </summary>
    private sealed record DisplayCaptureBatch(
        IReadOnlyList<AcquiredFrame> Frames,
        CaptureResult? Failure);

    public void Dispose()
    {
        // Calling Dispose twice does nothing. After disposal, captures return the
        // "area-coordinator-disposed" failure before touching the gate.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _captureGate.Dispose();
    }
}
