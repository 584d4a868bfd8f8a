/*
 * Runs at most one screen recording at a time. Each public entry point tries a single-permit gate
 * without waiting, then resolves a recording source: the display under the cursor, an area or
 * window from the area picker, or a window from the window picker. It hands that source to
 * RecordSelectedAsync. That method writes an interruption-recovery journal, can overlap a
 * countdown with recorder warm-up, shows the scope overlay and HUD, and awaits the graphics
 * session. Afterwards it either cleans up a discarded session or clears the journal. Cancellation
 * and unexpected exceptions become failure results instead of propagating, and the gate is
 * released on every path that took it.
 */
using GaldaVio.Automation;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Windows;
using System.Globalization;

namespace GaldaVio.App;

internal sealed class RecordingCoordinator : IDisposable
{
    private readonly IDisplayCapture _displayCapture;
    private readonly AreaCaptureCoordinator _areaCoordinator;
    private readonly AppPaths _paths;
    private readonly DiagnosticsJournal? _diagnostics;
    /// <summary>
    /// Single-permit semaphore that serialises sessions. It is always waited on with a zero
    /// timeout, so a second request fails at once with "recording-busy" instead of queuing behind
    /// the running one.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set by Dispose, which also disposes the gate. RecordAsync and RecordSourceAsync check it
    /// first and return a shutting-down failure before touching the semaphore.
    /// </summary>
    private bool _disposed;

    public RecordingCoordinator(
        IDisplayCapture displayCapture,
        AreaCaptureCoordinator areaCoordinator,
        AppPaths paths,
        DiagnosticsJournal? diagnostics = null)
    {
        _displayCapture = displayCapture;
        _areaCoordinator = areaCoordinator;
        _paths = paths;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Uses presetSource when given and skips the picker; otherwise the picker for kind runs.
    /// requestedBounds only matters for the Area kind, where it seeds the area picker.
    /// </summary>
    public async Task<RecordingResult> RecordAsync(
        RecordingSourceKind kind,
        RecordingOptions options,
        DesktopPhysicalRect? requestedBounds,
        int countdownSeconds,
        EditorThemePreference editorTheme,
        CancellationToken cancellation,
        RecordingSource? presetSource = null)
    {
        if (_disposed)
        {
            return RecordingResult.Failure(CaptureResultKind.Failed, "GaldaVio Pro is shutting down.", "recording-coordinator-disposed");
        }
        // WaitAsync with a zero timeout returns false immediately while another session holds the
        // permit. The try/finally that releases the permit only starts after a successful wait, so
        // the busy path never releases a permit it does not own.
        if (!await _gate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return RecordingResult.Failure(CaptureResultKind.Failed, "A recording session is already running.", "recording-busy");
        }
        try
        {
            var selection = presetSource is not null
                ? SourceSelection.Selected(presetSource)
                : await SelectSourceAsync(kind, requestedBounds, countdownSeconds, cancellation).ConfigureAwait(false);
            if (selection.Result is not null)
            {
                // A failed or cancelled pick returns the picker's own result. No output path is
                // created and nothing is recorded.
                return selection.Result;
            }
            // The chosen picker doubles as the countdown: a timer set there wins;
            // otherwise the recording keeps its configured pre-roll.
            var effectiveCountdown = selection.CountdownSeconds ?? countdownSeconds;
            // The output path is built only here, after a source was chosen. The countdown is
            // clamped: 0 or a negative value gives no countdown, 5 stays 5, and 90 becomes 60.
            return await RecordSelectedAsync(
                selection.Source!,
                options,
                new RecordingControl(options.OverlayOptions),
                CreateOutputPath(),
                editorTheme,
                cancellation,
                effectiveCountdown > 0 ? Math.Clamp(effectiveCountdown, 1, 60) : 0).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Reached only when the caller's own token is cancelled. A cancellation exception
            // raised for any other token falls through to the general catch and is reported as a
            // start failure.
            return RecordingResult.Failure(CaptureResultKind.Cancelled, "Recording cancelled.", "recording-cancelled");
        }
        catch (Exception exception)
        {
            // Any other exception, including one from the pickers, is folded into a single "could
            // not be started" result whose detail carries the exception's type, HRESULT and
            // message.
            return StartFailure(exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records a caller-supplied source silently at a caller-supplied path: no countdown,
    /// no picker, no Save As.
    /// </summary>
    public async Task<RecordingResult> RecordSourceAsync(
        RecordingSource source,
        RecordingOptions options,
        RecordingControl control,
        string outputPath,
        EditorThemePreference editorTheme,
        CancellationToken cancellation)
    {
        if (_disposed)
        {
            return RecordingResult.Failure(CaptureResultKind.Failed, "GaldaVio Pro is shutting down.", "recording-coordinator-disposed");
        }
        if (!await _gate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return RecordingResult.Failure(CaptureResultKind.Failed, "A recording session is already running.", "recording-busy");
        }
        try
        {
            // Resolving to a full path first gives a relative outputPath a concrete parent folder,
            // which is created before the session writes its journal and file.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(outputPath))!);
            // No countdown argument is passed, so RecordSelectedAsync starts capture straight away
            // without a start gate.
            return await RecordSelectedAsync(source, options, control, outputPath, editorTheme, cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return RecordingResult.Failure(CaptureResultKind.Cancelled, "Recording cancelled.", "recording-cancelled");
        }
        catch (Exception exception)
        {
            return StartFailure(exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Bounded rehearsal for the wizard: shows the real recording HUD while
    /// <paramref name="watch"/> observes the recording control. The caller's watcher ends
    /// the rehearsal by requesting stop once the task is done; the clip is produced and kept.
    /// </summary>
    public async Task<(RecordingResult Result, WindowDescriptor? Window, DesktopPhysicalRect CapturedPixels)> RehearseAsync(
        RecordingOptions options,
        int countdownSeconds,
        EditorThemePreference editorTheme,
        Func<RecordingControl, IDisposable> watch,
        CancellationToken cancellation)
    {
        // Same fail-fast gate as the other entry points. Every failure tuple carries a null window
        // and a default rectangle.
        if (!await _gate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return (RecordingResult.Failure(CaptureResultKind.Failed, "A recording session is already running.", "recording-busy"), null, default);
        }
        try
        {
            // A rehearsal always starts from the window picker; the area picker later refines the
            // recorded region.
            SourceSelection selection = await SelectWindowAsync(cancellation).ConfigureAwait(false);
            if (selection.Result is not null)
            {
                return (selection.Result, null, default);
            }

            // A selection from SelectWindowAsync without a Result always carries a window
            // descriptor, so both dereferences hold here.
            var target = selection.Source!.Window!;

            // Foreground the task window before opening the countdown.
            GaldaVio.Automation.AutomationInput.BringToFront(target.Handle);

            // Clamped like RecordAsync, for example 0 gives none and 90 gives 60. Here the
            // countdown runs before the area picker, and the recording itself gets no further
            // countdown.
            var effectiveCountdown = countdownSeconds > 0 ? Math.Clamp(countdownSeconds, 1, 60) : 0;
            if (effectiveCountdown > 0 &&
                !await NativeTrayWindow.ShowCountdownAsync(effectiveCountdown, cancellation).ConfigureAwait(false))
            {
                return (RecordingResult.Failure(CaptureResultKind.Cancelled, "Rehearsal countdown cancelled.", "recording-countdown-cancelled"), null, default);
            }

            // The window's full capture bounds, clamped to its own display's physical bounds.
            DesktopPhysicalRect capturedPixels =
                target.CaptureBounds.Intersect(target.Display.PhysicalBounds);

            // Area phase: the stage bounds are refined in the area picker and then recorded live.
            SourceSelection area = await SelectAreaAsync(capturedPixels, cancellation, 0).ConfigureAwait(false);
            // The area picker was opened without a countdown, and any timer chosen in it is
            // ignored here. A failed or cancelled area pick ends the rehearsal without recording.
            if (area.Result is not null)
            {
                return (area.Result, null, default);
            }

            // One control instance goes to both the watcher and the recorder, so the watcher's
            // stop request reaches the running session.
            RecordingControl control = new(options.OverlayOptions)
            {
                AutomationNote = "Rehearsing · do the task once, then press Stop"
            };
            using IDisposable _ = watch(control);
            // The watcher subscription stays alive through the whole recording and is disposed
            // when this method leaves, even if recording throws.
            RecordingResult result = await RecordSelectedAsync(area.Source!, options, control, CreateOutputPath(), editorTheme, cancellation).ConfigureAwait(false);
            // Returns the bounds actually recorded from the area pick, not the earlier
            // window-derived capturedPixels.
            return (result, target, area.Source!.PhysicalBounds);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return (RecordingResult.Failure(CaptureResultKind.Cancelled, "Rehearsal cancelled.", "recording-cancelled"), null, default);
        }
        catch (Exception exception)
        {
            return (StartFailure(exception), null, default);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Picks a recording area without opening any recorder surface. The caller records
    /// the returned source itself.
    /// </summary>
    public async Task<(RecordingSource? Source, RecordingResult Result)> ResolveAreaSourceAsync(
        DesktopPhysicalRect bounds, CancellationToken cancellation)
    {
        // Takes neither the gate nor a countdown and shows no recorder surfaces; it only runs the
        // area picker.
        SourceSelection selection = await SelectAreaAsync(bounds, cancellation).ConfigureAwait(false);
        // On success Source is set and Result is null. On failure Source is null and Result holds
        // the reason, so callers should test Source first.
        return (selection.Source, selection.Result!);
    }

    private static RecordingResult StartFailure(Exception exception)
    {
        // Caps the message at 180 characters; a 250-character message keeps only its first 180.
        static string trim(string value) => value.Length <= 180 ? value : value[..180];
        var detail =
            $"recording-coordinator:{exception.GetType().Name}:{exception.HResult.ToString("X8", CultureInfo.InvariantCulture)}:{trim(exception.Message)}";
        return RecordingResult.Failure(
            CaptureResultKind.Failed,
            "Recording could not be started.",
            detail);
    }

    private async Task<RecordingResult> RecordSelectedAsync(
        RecordingSource source,
        RecordingOptions options,
        RecordingControl control,
        string outputPath,
        EditorThemePreference editorTheme,
        CancellationToken cancellation,
        int countdownSeconds = 0)
    {
        // Declared outside the outer try so that the outer finally disposes them even when they
        // were shown inside the inner block and something later threw.
        RecordingHudHost? hud = null;
        RecordingScopeOverlayHost? scope = null;
        try
        {
            // The environment scope spans the whole session, including journal cleanup in the
            // inner finally.
            using var recordingEnvironment = RecordingEnvironmentScope.Enter(_paths, options);

            var expectedPartialPath = RecordingRecoveryManager.GetExpectedPartialPath(_paths, outputPath);
            var journalWrite = RecordingRecoveryManager.TryWriteJournal(_paths, outputPath, expectedPartialPath);
            // The journal must exist before any capture or UI starts. Without it an interrupted
            // recording could not be recovered, so the session is refused.
            if (!journalWrite.Succeeded || journalWrite.Journal is null)
            {
                return RecordingResult.Failure(
                    CaptureResultKind.Failed,
                    "Recording could not start because its interruption-recovery journal could not be created safely.",
                    journalWrite.DetailCode ?? "recording-recovery-journal-write-failed");
            }
            // A discard requested through the control is also persisted against this journal's
            // session id.
            control.ConfigureDiscardPersistence(() => RecordingRecoveryManager.TryMarkDiscardRequested(
                _paths,
                journalWrite.Journal.SessionId));
            // A start gate exists only when a countdown is wanted. Asynchronous continuations keep
            // TrySetResult from running the recorder's continuation inline on this thread.
            TaskCompletionSource<bool>? startGate = countdownSeconds > 0
                ? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)
                : null;
            Task<RecordingResult>? recording = null;
            try
            {
                if (startGate is not null)
                {
                    // Begin resource warm-up, but hold the first media sample until the
                    // visible countdown finishes.
                    recording = GraphicsRecordingSession.RecordAsync(
                        source, options, control, outputPath, cancellation, _diagnostics, startGate.Task);
                    // If the countdown is cancelled, this returns early. The inner finally then
                    // fails the gate and waits for the warm-up task before the journal is handled.
                    if (!await NativeTrayWindow.ShowCountdownAsync(countdownSeconds, cancellation).ConfigureAwait(false))
                    {
                        return RecordingResult.Failure(
                            CaptureResultKind.Cancelled,
                            "Recording countdown cancelled.",
                            "recording-countdown-cancelled");
                    }
                    // The session may already have ended during the countdown, for example when
                    // warm-up failed. Its result is returned without showing the overlay or HUD.
                    if (recording.IsCompleted)
                    {
                        return await recording.ConfigureAwait(false);
                    }
                }

                // Overlay and HUD appear before the gate opens, so they are visible when the first
                // sample is taken.
                scope = RecordingScopeOverlayHost.Show(source);

                hud = RecordingHudHost.Show(control, source, editorTheme, options.AudioOptions.IncludeMicrophone);
                // Releases the warm-up session's first sample. It does nothing when there is no
                // countdown gate.
                startGate?.TrySetResult(true);
                // Starts the session only on the no-countdown path; with a countdown, the warm-up
                // task started above is reused.
                recording ??= GraphicsRecordingSession.RecordAsync(source, options, control, outputPath, cancellation, _diagnostics);
                var result = await recording.ConfigureAwait(false);
                // A discard overrides whatever the session returned, including a success.
                return control.DiscardRequested
                    ? RecordingResult.Failure(CaptureResultKind.Cancelled, "Recording discarded.", "recording-discarded")
                    : result;
            }
            finally
            {
                // TrySetResult(false) only succeeds if the gate was never opened, that is, after a
                // cancelled countdown or an exception before the HUD step. The warm-up task is
                // then awaited so it finishes before the journal is touched. Only cancellation
                // from it is swallowed; other exceptions propagate.
                if (startGate is not null && startGate.TrySetResult(false) && recording is not null)
                {
                    try
                    {
                        await recording.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Countdown/startup cancellation deliberately prevented capture.
                    }
                }
                // Runs on success, failure and cancellation alike. A discarded session's files are
                // cleaned up; otherwise the journal is cleared.
                if (control.DiscardRequested)
                {
                    RecordingRecoveryManager.TryCleanupDiscardedSession(_paths, journalWrite.Journal.SessionId);
                }
                else
                {
                    RecordingRecoveryManager.TryClearJournal(_paths, journalWrite.Journal.SessionId);
                }
            }
        }
        finally
        {
            // Surfaces are removed only after the journal has been handled and the environment
            // scope has ended.
            hud?.Dispose();
            scope?.Dispose();
        }
    }

    private async Task<SourceSelection> SelectSourceAsync(
        RecordingSourceKind kind,
        DesktopPhysicalRect? requestedBounds,
        int countdownSeconds,
        CancellationToken cancellation)
    {
        // Display needs no picker. Area forwards the countdown so the picker can offer its timer.
        // Window ignores countdownSeconds. Any other kind yields an Unsupported failure.
        return kind switch
        {
            RecordingSourceKind.Display => SourceSelection.Selected(CreateDisplaySource()),
            RecordingSourceKind.Area => await SelectAreaAsync(
                requestedBounds, cancellation, countdownSeconds).ConfigureAwait(false),
            RecordingSourceKind.Window => await SelectWindowAsync(cancellation).ConfigureAwait(false),
            _ => SourceSelection.Failed(RecordingResult.Failure(CaptureResultKind.Unsupported, "This recording source is not supported.", "recording-source-unsupported"))
        };
    }

    private static RecordingSource CreateDisplaySource()
    {
        // Uses the display under the cursor at the moment the recording is requested.
        DisplayDescriptor display = DisplayEnumerator.GetDisplayUnderCursor();
        return new RecordingSource(RecordingSourceKind.Display, display, display.MonitorHandle, display.PhysicalBounds, null, null);
    }

    /// <summary>
    /// Maps a picked window, display or area selection to a recording source. A window wins
    /// over a display, a display over a selection; null means the pick yielded no usable target.
    /// </summary>
    public static RecordingSource? SourceForPick(WindowDescriptor? window, DisplayDescriptor? display, Selection? selection)
    {
        // For example, a pick with both a window and a display yields a Window source at the
        // window's capture bounds.
        if (window is not null)
        {
            return new RecordingSource(RecordingSourceKind.Window, window.Display, window.Handle, window.CaptureBounds, window, null);
        }
        if (display is not null)
        {
            return new RecordingSource(RecordingSourceKind.Display, display, display.MonitorHandle, display.PhysicalBounds, null, null);
        }
        if (selection is null || selection.Slices.Count == 0)
        {
            return null;
        }
        // The first slice's display becomes the primary display. The bounds are the whole
        // selection's bounds, even when it spans several displays.
        DisplayDescriptor primary = selection.Slices[0].Display;
        return new RecordingSource(RecordingSourceKind.Area, primary, primary.MonitorHandle, selection.Bounds, null, selection);
    }

    private async Task<SourceSelection> SelectAreaAsync(
        DesktopPhysicalRect? requestedBounds,
        CancellationToken cancellation,
        int countdownSeconds = 0)
    {
        // The countdown is forwarded so the picker can let the user set its timer.
        var areaFrame = await _areaCoordinator.AcquireFrameAsync(
            requestedBounds, cancellation, AreaPickerPurpose.Video, countdownSeconds).ConfigureAwait(false);
        if (areaFrame.Kind == CaptureResultKind.Success)
        {
            // A window or display clicked in the area picker wins over a dragged area and keeps
            // the picker's timer.
            RecordingSource? pickSource = SourceForPick(areaFrame.PickedWindow, areaFrame.PickedDisplay, null);
            if (pickSource is not null)
            {
                return SourceSelection.Selected(pickSource) with { CountdownSeconds = areaFrame.TimerSeconds };
            }
        }
        // A success that carries neither a pick nor a frame is also turned into a failure. The
        // message depends on whether the kind is Cancelled.
        if (areaFrame.Kind != CaptureResultKind.Success || areaFrame.Frame is null)
        {
            return SourceSelection.Failed(RecordingResult.Failure(
                areaFrame.Kind,
                areaFrame.Kind == CaptureResultKind.Cancelled
                    ? "Recording area selection cancelled."
                    : "The recording area could not be selected safely.",
                areaFrame.DetailCode));
        }
        Selection? balloonSelection = areaFrame.Selection;
        // Area recording needs the per-display slices; without them no primary display can be
        // chosen.
        if (balloonSelection is null || balloonSelection.Slices.Count == 0)
        {
            return SourceSelection.Failed(RecordingResult.Failure(CaptureResultKind.Failed, "The recording area selection did not retain its physical display topology.", "recording-area-selection-metadata-missing"));
        }
        var source = SourceForPick(null, null, balloonSelection);
        // SourceForPick cannot return null here because the slices were checked above.
        return SourceSelection.Selected(source!) with { CountdownSeconds = areaFrame.TimerSeconds };
    }

    private async Task<SourceSelection> SelectWindowAsync(CancellationToken cancellation)
    {
        var displays = DisplayEnumerator.GetDisplays();
        // Receives this process's id; the checked cast would throw instead of wrapping on a
        // negative id.
        var windows = WindowEnumerator.GetEligibleWindows(displays, checked((uint)Environment.ProcessId));
        if (windows.Count == 0)
        {
            return SourceSelection.Failed(RecordingResult.Failure(CaptureResultKind.Unsupported, "No eligible visible windows were found on the connected displays.", "recording-window-list-empty"));
        }
        // Fan the per-display captures out in parallel: window picking needs
        // every display's frame.
        var (frames, failure) = await DisplayCaptureFanOut.CaptureAllAsync(
            _displayCapture, displays, started: null, cancellation).ConfigureAwait(false);
        // One failed display capture aborts the whole window pick, because the picker needs every
        // display's frame.
        if (failure is not null)
        {
            return SourceSelection.Failed(RecordingResult.Failure(failure.Kind, failure.Message, failure.DetailCode));
        }
        // Frames are non-null here because no failure was reported.
        WindowPickResult windowPick = await NativeWindowPicker.PickAsync(
            frames!, windows, WindowCaptureOptions.ExtendedFrame, cancellation).ConfigureAwait(false);
        // A picker result without a window counts as a cancellation, whatever its kind.
        if (windowPick.Kind == SelectionPickResultKind.Cancelled || windowPick.Window is null)
        {
            return SourceSelection.Failed(RecordingResult.Failure(CaptureResultKind.Cancelled, windowPick.Message, "recording-window-picker-cancelled"));
        }
        return SourceSelection.Selected(new RecordingSource(RecordingSourceKind.Window, windowPick.Window.Display, windowPick.Window.Handle, windowPick.Window.CaptureBounds, windowPick.Window, null));
    }

    private string CreateOutputPath()
    {
        Directory.CreateDirectory(_paths.OutputDirectory);
        // Local time at one-second resolution. A second recording in the same second collides, for
        // example with "GaldaVio Recording 2024-01-01 10-00-00.mp4", and takes " (2)".
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
        var path = Path.Combine(_paths.OutputDirectory, $"GaldaVio Recording {stamp}.mp4");
        if (!File.Exists(path))
        {
            return path;
        }
        // Tries suffixes 2 through 999. If all of them exist, a GUID suffix makes the name unique
        // without checking.
        for (var suffix = 2; suffix < 1000; suffix++)
        {
            path = Path.Combine(_paths.OutputDirectory, $"GaldaVio Recording {stamp} ({suffix}).mp4");
            if (!File.Exists(path))
            {
                return path;
            }
        }
        return Path.Combine(_paths.OutputDirectory, $"GaldaVio Recording {stamp} {Guid.NewGuid():N}.mp4");
    }

    /// <summary>
    /// Safe to call twice. It does not wait for a running session; later calls to RecordAsync or
    /// RecordSourceAsync return the shutting-down failure.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _gate.Dispose();
    }

    /// <summary>
    /// The outcome of picking a recording source: either a source or a failure result.
    /// </summary>
    private sealed record SourceSelection(RecordingSource? Source, RecordingResult? Result)
    {
        /// <summary>
        /// A timer set inside the kind's picker; it doubles as the recording countdown.
        /// Null when none was chosen (or no picker ran), in which case the configured
        /// pre-roll countdown applies.
        /// </summary>
        public int? CountdownSeconds { get; init; }

        /// <summary>
        /// Success: a source with no result, and CountdownSeconds stays null unless set with
        /// "with".
        /// </summary>
        public static SourceSelection Selected(RecordingSource source) => new(source, null);
        /// <summary>
        /// Failure: no source, only the result that explains why.
        /// </summary>
        public static SourceSelection Failed(RecordingResult result) => new(null, result);
    }
}
