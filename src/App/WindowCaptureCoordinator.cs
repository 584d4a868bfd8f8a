/*
 * Runs one window capture at a time. It takes one of two paths: list the eligible windows, capture
 * every display and let the user pick a window, or refresh a window the caller already knows. It
 * then captures that window, composes the image and hands it to the delivery service. Both public
 * entry points go through RunAsync, which admits a single capture through a gate and turns
 * cancellation and exceptions into failure results. Each path records its result in the
 * diagnostics journal before returning. Once Dispose has run, new calls return a shutting-down
 * failure instead of capturing.
 */
using System.Globalization;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Imaging;
using GaldaVio.Windows;

namespace GaldaVio.App;

internal sealed class WindowCaptureCoordinator : IDisposable
{
    private readonly IDisplayCapture _displayCapture;
    private readonly IWindowCapture _windowCapture;
    private readonly CaptureDeliveryService _delivery;
    private readonly DiagnosticsJournal _diagnostics;
    /// <summary>
    /// Capacity of one: a second capture that arrives while one is running is refused at once, not
    /// queued behind it.
    /// </summary>
    private readonly SemaphoreSlim _captureGate = new(1, 1);
    /// <summary>
    /// Set only by Dispose and checked by RunAsync before it touches the gate, which may already be
    /// disposed by then.
    /// </summary>
    private bool _disposed;

    public WindowCaptureCoordinator(
        IDisplayCapture displayCapture,
        IWindowCapture windowCapture,
        CaptureDeliveryService delivery,
        DiagnosticsJournal diagnostics)
    {
        _displayCapture = displayCapture;
        _windowCapture = windowCapture;
        _delivery = delivery;
        _diagnostics = diagnostics;
    }

    public async Task<CaptureResult> CaptureAsync(
        WindowCaptureOptions options,
        PostCaptureAction action,
        CancellationToken cancellation,
        Action<CapturePreview>? previewReady = null,
        bool animatedSelectorGlow = false) =>
        await RunAsync(
            () => CaptureCoreAsync(options, action, previewReady, animatedSelectorGlow, cancellation),
            cancellation).ConfigureAwait(false);

    public async Task<CaptureResult> CaptureKnownWindowAsync(
        WindowDescriptor window,
        WindowCaptureOptions options,
        PostCaptureAction action,
        CancellationToken cancellation,
        Action<CapturePreview>? previewReady = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        // The lambda runs inside RunAsync's try block, so the display and window refresh happen
        // only after the gate is taken. If TryRefresh fails, the original descriptor is captured
        // as given.
        return await RunAsync(() =>
        {
            var displays = DisplayEnumerator.GetDisplays();
            var current = WindowEnumerator.TryRefresh(window, displays, out var refreshed)
                ? refreshed
                : window;
            return CaptureWindowAsync(current, options, action, previewReady, cancellation);
        }, cancellation).ConfigureAwait(false);
    }

    private async Task<CaptureResult> RunAsync(
        Func<Task<CaptureResult>> capture,
        CancellationToken cancellation)
    {
        if (_disposed)
        {
            return CaptureResult.Failure(
                CaptureResultKind.PlatformFailure,
                "GaldaVio Pro is shutting down.",
                "window-coordinator-disposed");
        }
        // A zero timeout makes WaitAsync return false immediately while another capture holds the
        // gate. A token that is already cancelled throws here, before the try block, so the
        // finally never releases a slot that was not taken.
        if (!await _captureGate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return CaptureResult.Failure(
                CaptureResultKind.PlatformFailure,
                "A window capture is already running.",
                "window-capture-busy");
        }
        try
        {
            return await capture().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter maps only cancellation of this caller's token to Cancelled. An
            // OperationCanceledException from any other source falls through to the general catch
            // below.
            var cancelled = CaptureResult.Failure(
                CaptureResultKind.Cancelled,
                "Window capture cancelled.",
                "cancelled");
            _diagnostics.RecordCaptureResult(cancelled);
            return cancelled;
        }
        catch (IOException exception)
        {
            // The HResult is written as eight hex digits in two's complement, for example
            // -2147024864 becomes "80070020".
            var failure = CaptureResult.Failure(
                CaptureResultKind.PlatformFailure,
                "The selected window could not be saved.",
                exception.HResult.ToString("X8", CultureInfo.InvariantCulture));
            _diagnostics.RecordCaptureResult(failure);
            return failure;
        }
        catch (UnauthorizedAccessException exception)
        {
            var failure = CaptureResult.Failure(
                CaptureResultKind.DestinationUnavailable,
                "Windows denied access to the configured capture folder.",
                exception.HResult.ToString("X8", CultureInfo.InvariantCulture));
            _diagnostics.RecordCaptureResult(failure);
            return failure;
        }
        catch (InvalidDataException exception)
        {
            var failure = CaptureResult.Failure(
                CaptureResultKind.PlatformFailure,
                "The selected window changed shape before it could be presented safely.",
                CreateFailureDetail(exception));
            _diagnostics.RecordCaptureResult(failure);
            return failure;
        }
        catch (Exception exception)
        {
            var failure = CaptureResult.Failure(
                CaptureResultKind.PlatformFailure,
                "Window capture failed before a complete Artifact was delivered.",
                CreateFailureDetail(exception));
            _diagnostics.RecordCaptureResult(failure);
            return failure;
        }
        finally
        {
            // Runs on success and on every caught failure, so the single slot is always handed
            // back.
            _captureGate.Release();
        }
    }

    private async Task<CaptureResult> CaptureCoreAsync(
        WindowCaptureOptions options,
        PostCaptureAction action,
        Action<CapturePreview>? previewReady,
        bool animatedSelectorGlow,
        CancellationToken cancellation)
    {
        var displays = DisplayEnumerator.GetDisplays();
        // The checked conversion throws OverflowException instead of wrapping, and RunAsync's
        // general catch turns that into a failure result.
        var currentProcessId = checked((uint)Environment.ProcessId);
        var windows = WindowEnumerator.GetEligibleWindows(displays, currentProcessId);
        if (windows.Count == 0)
        {
            var empty = CaptureResult.Failure(CaptureResultKind.Unavailable,
                "No eligible visible windows were found on the connected displays.",
                "window-list-empty");
            _diagnostics.RecordCaptureResult(empty);
            return empty;
        }

        // The picker receives these frames, so every display is captured before any window is
        // chosen.
        var displayBatch = await CaptureDisplaysAsync(displays, cancellation).ConfigureAwait(false);
        // CaptureDisplaysAsync has already recorded this failure, so it is returned without
        // recording it twice.
        if (displayBatch.Failure is not null) return displayBatch.Failure;

        var pick = await NativeWindowPicker.PickAsync(
            displayBatch.Frames,
            windows,
            options,
            animatedSelectorGlow,
            cancellation).ConfigureAwait(false);
        // A null window counts as a cancellation whatever Kind says, so CaptureWindowAsync never
        // receives null.
        if (pick.Kind == SelectionPickResultKind.Cancelled || pick.Window is null)
        {
            var cancelled = CaptureResult.Failure(
                CaptureResultKind.Cancelled,
                pick.Message,
                "window-picker-cancelled");
            _diagnostics.RecordCaptureResult(cancelled);
            return cancelled;
        }

        // The picker's returned options are used, not the ones passed in.
        return await CaptureWindowAsync(
            pick.Window,
            pick.Options,
            action,
            previewReady,
            cancellation).ConfigureAwait(false);
    }

    private async Task<CaptureResult> CaptureWindowAsync(
        WindowDescriptor window,
        WindowCaptureOptions options,
        PostCaptureAction action,
        Action<CapturePreview>? previewReady,
        CancellationToken cancellation)
    {
        _diagnostics.RecordWindowCaptureStarted(window, options);
        var captured = await _windowCapture.CaptureWindowAsync(window, options, cancellation).ConfigureAwait(false);
        // A failed result, or a success without a frame, is recorded and returned unchanged.
        // Composition and delivery are skipped.
        if (captured.Kind != CaptureResultKind.Success || captured.Frame is null)
        {
            _diagnostics.RecordCaptureResult(captured);
            return captured;
        }
        // The raw frame is composed with the window and options before delivery, and delivery
        // applies the brand look.
        var composed = WindowImagePipeline.Compose(captured.Frame, window, options);
        var result = await _delivery.DeliverAsync(
            composed,
            action,
            cancellation,
            previewReady,
            applyBrandLook: true).ConfigureAwait(false);
        _diagnostics.RecordCaptureResult(result);
        return result;
    }

    private async Task<DisplayCaptureBatch> CaptureDisplaysAsync(
        IReadOnlyList<DisplayDescriptor> displays,
        CancellationToken cancellation)
    {
        // RecordCaptureStarted is passed in as a callback, so the fan-out logs each display
        // capture as it begins.
        var (frames, failure) = await DisplayCaptureFanOut.CaptureAllAsync(
            _displayCapture,
            displays,
            _diagnostics.RecordCaptureStarted,
            cancellation).ConfigureAwait(false);
        if (failure is not null) _diagnostics.RecordCaptureResult(failure);
        return new DisplayCaptureBatch(frames, failure);
    }

    private static string CreateFailureDetail(Exception exception)
    {
        // Long messages are cut to their first 160 characters, so a 300-character message keeps
        // 160. The detail has the form TypeName:HHHHHHHH:message.
        var message = exception.Message.Length > 160
            ? exception.Message[..160]
            : exception.Message;
        return
            $"{exception.GetType().Name}:{exception.HResult.ToString("X8", CultureInfo.InvariantCulture)}:{message}";
    }

    public void Dispose()
    {
        // Repeat calls return early, so the semaphore is disposed only once.
        if (_disposed) return;
        _disposed = true;
        _captureGate.Dispose();
    }

    /// <summary>
    /// Carries the acquired frames, or the failure that stopped the display fan-out, back to
    /// CaptureCoreAsync.
    /// </summary>
    private sealed record DisplayCaptureBatch(
        IReadOnlyList<AcquiredFrame> Frames,
        CaptureResult? Failure);
}
