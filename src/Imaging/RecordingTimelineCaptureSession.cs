/*
 * Records timeline metadata for one recording into a spool in the recording's directory, then
 * publishes it beside the recording as the full recording path plus ".galdavio-timeline". Create
 * returns one of three sessions: disabled with no spool, failed at startup with no spool, or live.
 * On a live session, SetMediaTimelineOrigin must run first to open segment 0. Boundaries, overlay
 * events and cursor samples all reach the spool through Append under one lock, and the first write
 * failure stops further writes. Complete, Discard and Dispose each take the spool with an atomic
 * exchange, so only the first of them closes it and renames or deletes the file.
 */
using System;
using System.IO;
using System.Threading;
using GaldaVio.Core;
using GaldaVio.Diagnostics;

namespace GaldaVio.Imaging;

/// <summary>
/// Transactional visual-timeline metadata capture for one encoder pass.
/// </summary>
/// <remarks>
/// Metadata failures never fail media capture. Any event arriving through a callback
/// after <see cref="Complete"/> returns null is dropped by the disposed spool gate.
/// </remarks>
internal sealed class RecordingTimelineCaptureSession : IDisposable
{
    /// <summary>
    /// Serializes appends, completion, discard and dispose, so the counters, flags and spool are
    /// read and changed by one caller at a time.
    /// </summary>
    private readonly object _sync = new();
    private readonly string _finalPath;
    private readonly DiagnosticsJournal? _diagnostics;
    /// <summary>
    /// Set only when the write failure was a RecordingTimelineSpoolLimitException; in that case
    /// Complete still publishes the truncated spool instead of deleting it.
    /// </summary>
    private bool _budgetReached;
    private int _clickCount;
    private int _cursorCount;
    private int _keyCount;
    private int _keyUpCount;
    private int _scrollCount;
    /// <summary>
    /// -1 means the origin has not been set. SetMediaTimelineOrigin moves it to 0 once, and each
    /// later boundary increments it.
    /// </summary>
    private int _segmentIndex = -1;
    private int _windowCount;
    private readonly RecordingTimelineBakedPresentation _bakedPresentation;
    private readonly RecordingTimelinePresentationIntentFlags _presentationIntent;
    private RecordingTimelineSpool? _spool;
    /// <summary>
    /// Holds the first failure reason. Once set, AppendCore writes nothing more and IsEnabled
    /// reports false.
    /// </summary>
    private string? _failureDetailCode;
    private bool _completed;
    private bool _discarded;
    private bool _disposed;
    private RecordingTimelineCaptureSession(
        string finalPath,
        RecordingTimelineSpool? spool,
        string? failureDetailCode,
        RecordingTimelineBakedPresentation bakedPresentation,
        RecordingTimelinePresentationIntentFlags presentationIntent,
        DiagnosticsJournal? diagnostics = null)
    {
        _finalPath = finalPath;
        _diagnostics = diagnostics;
        _spool = spool;
        _failureDetailCode = failureDetailCode;
        _bakedPresentation = bakedPresentation;
        _presentationIntent = presentationIntent;
    }

    public string? FailureDetailCode => _failureDetailCode;

    /// <summary>
    /// Discard also sets _completed, so a discarded session reports false here as well.
    /// </summary>
    public bool IsEnabled => _spool is not null && _failureDetailCode is null && !_completed && !_disposed;

    public static RecordingTimelineCaptureSession Create(
        string recordingPath,
        DesktopPhysicalRect sourceBounds,
        bool enabled,
        RecordingTimelineBakedPresentation bakedPresentation,
        RecordingTimelinePresentationIntentFlags presentationIntent,
        DiagnosticsJournal? diagnostics = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordingPath);
        // Normalizing first makes the sibling path absolute and lets GetDirectoryName find a
        // parent for a relative path such as "rec.mp4".
        var normalizedRecordingPath = Path.GetFullPath(recordingPath);
        var finalPath = normalizedRecordingPath + ".galdavio-timeline";
        // With no spool and no failure code, every append returns early and Complete returns null.
        if (!enabled)
        {
            return new RecordingTimelineCaptureSession(
                finalPath,
                spool: null,
                failureDetailCode: null,
                bakedPresentation,
                presentationIntent,
                diagnostics: diagnostics);
        }

        try
        {
            var descriptor = new RecordingTimelineDescriptor(
                new RecordingTimelineBounds(sourceBounds.Left, sourceBounds.Top, sourceBounds.Right, sourceBounds.Bottom),
                10_000_000);
            // If the path has no parent directory, the InvalidOperationException thrown here is
            // caught by the metadata filter below, so startup degrades instead of throwing.
            var spool = RecordingTimelineSpool.Create(
                Path.GetDirectoryName(normalizedRecordingPath)
                ?? throw new InvalidOperationException("The recording output path does not have a parent directory."),
                descriptor,
                67_108_864L,
                500_000);
            return new RecordingTimelineCaptureSession(
                finalPath,
                spool,
                failureDetailCode: null,
                bakedPresentation,
                presentationIntent,
                diagnostics: diagnostics);
        }
        catch (Exception exception) when (IsMetadataFailure(exception))
        {
            // Only the exception types in IsMetadataFailure are caught here; any other exception
            // propagates out of Create.
            diagnostics?.RecordRecordingInput("recording-timeline-startup-failed", count: 0, nativeError: exception.HResult);
            return new RecordingTimelineCaptureSession(
                finalPath,
                spool: null,
                failureDetailCode: "recording-timeline-startup-failed",
                bakedPresentation,
                presentationIntent,
                diagnostics: diagnostics);
        }
    }

    /// <summary>
    /// Optional final media-clock origin observer. Invoked with the exact origin before the first frame may begin.
    /// </summary>
    public Action<long>? MediaTimelineOriginObserver { get; set; }

    public void SetMediaTimelineOrigin(long activeTime100Nanoseconds)
    {
        // Only the call that swaps -1 to 0 continues, so a repeated origin writes nothing.
        if (Interlocked.CompareExchange(ref _segmentIndex, 0, -1) != -1)
        {
            return;
        }

        // A negative time is clamped, so -5 becomes 0, and that clamped value is also what the
        // observer sees.
        var origin = Math.Max(0, activeTime100Nanoseconds);
        // The observer runs before the four origin records are appended and outside _sync. The
        // records then go in this order: clock anchor, segment-0 start boundary, presentation
        // state, intent.
        MediaTimelineOriginObserver?.Invoke(origin);
        Append(new RecordingTimelineMediaClockAnchor(origin, 0));
        Append(new RecordingTimelineSegmentBoundary(origin, 0, RecordingTimelineSegmentReason.RecordingStart));
        Append(new RecordingTimelineMasterPresentationState(origin, _bakedPresentation));
        Append(new RecordingTimelinePresentationIntent(origin, _presentationIntent));
    }

    public void AppendSegmentBoundary(long activeTime100Nanoseconds, RecordingTimelineSegmentReason reason)
    {
        // The start boundary exists only as part of the origin records, so passing RecordingStart
        // here throws instead of writing a second start.
        if (reason == RecordingTimelineSegmentReason.RecordingStart)
        {
            throw new ArgumentOutOfRangeException(nameof(reason), "Recording start is emitted with the media timeline origin.");
        }

        // Boundaries arriving before the origin are dropped, which keeps every index relative to
        // segment 0.
        if (Volatile.Read(ref _segmentIndex) < 0)
        {
            return;
        }

        // Increment returns the new value, so the first boundary after the origin gets index 1,
        // the next gets 2.
        var segmentIndex = Interlocked.Increment(ref _segmentIndex);
        Append(new RecordingTimelineSegmentBoundary(Math.Max(0, activeTime100Nanoseconds), segmentIndex, reason));
    }

    public void AppendOverlayEvent(RecordingOverlayEvent overlayEvent)
    {
        // Each supported kind maps to one record with its elapsed ticks clamped to zero. A click
        // is stored only as a button-down, typing activity as a down keystroke with a fixed
        // virtual key and no modifiers, and any other kind yields null and is skipped.
        RecordingTimelineEvent? timelineEvent = overlayEvent.Kind switch
        {
            RecordingOverlayEventKind.MouseClick => new RecordingTimelineMouseButtonEvent(
                Math.Max(0, overlayEvent.ActiveElapsed.Ticks),
                overlayEvent.DesktopX,
                overlayEvent.DesktopY,
                overlayEvent.MouseButton,
                RecordingTimelineButtonState.Down),
            RecordingOverlayEventKind.Keystroke => new RecordingTimelineKeystrokeEvent(
                Math.Max(0, overlayEvent.ActiveElapsed.Ticks),
                overlayEvent.VirtualKey,
                overlayEvent.Modifiers,
                overlayEvent.IsKeyUp ? RecordingTimelineKeyState.Up : RecordingTimelineKeyState.Down),
            RecordingOverlayEventKind.TypingActivity => new RecordingTimelineKeystrokeEvent(
                Math.Max(0, overlayEvent.ActiveElapsed.Ticks),
                VirtualKey: 0x0000_FFFF,
                RecordingOverlayKeyModifiers.None,
                RecordingTimelineKeyState.Down),
            RecordingOverlayEventKind.Scroll => new RecordingTimelineScrollEvent(
                Math.Max(0, overlayEvent.ActiveElapsed.Ticks),
                overlayEvent.DesktopX,
                overlayEvent.DesktopY,
                overlayEvent.WheelDelta,
                overlayEvent.Horizontal,
                overlayEvent.Area),
            RecordingOverlayEventKind.ForegroundWindow => new RecordingTimelineForegroundWindowEvent(
                Math.Max(0, overlayEvent.ActiveElapsed.Ticks),
                overlayEvent.Area,
                overlayEvent.App),
            _ => null
        };
        if (timelineEvent is not null)
        {
            Append(timelineEvent);
        }
    }

    public void AppendCursorSample(
        long activeTime100Nanoseconds,
        int desktopX,
        int desktopY,
        RecordingTimelineCursorShape shape,
        bool isVisible)
    {
        Append(new RecordingTimelineCursorSample(Math.Max(0, activeTime100Nanoseconds), desktopX, desktopY, shape, isVisible));
    }

    /// <summary>
    /// Finalizes the spool and returns its normalized sibling path, or null after metadata degradation.
    /// </summary>
    public string? Complete()
    {
        lock (_sync)
        {
            return CompleteCore();
        }
    }

    private string? CompleteCore()
    {
        // Calling Complete after Dispose throws rather than returning a path.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_discarded)
        {
            return null;
        }

        // On a repeat call, the final path is returned only if the file exists and the session
        // either never failed or failed only on the budget. After a write or finalize failure it
        // returns null.
        if (_completed)
        {
            return _failureDetailCode is null || _budgetReached
                ? (File.Exists(_finalPath) ? _finalPath : null)
                : null;
        }

        _completed = true;
        // Emptying the field here means a later Discard or Dispose finds no spool and leaves the
        // published file alone.
        var spool = Interlocked.Exchange(ref _spool, null);
        if (spool is null)
        {
            // A disabled or startup-failed session ends here with null.
            return null;
        }

        var active = spool.Path;
        try
        {
            // The counters are logged after BeginRead and before the spool is disposed. The "zero"
            // codes flag a run with no clicks or no cursor samples, and "missing" flags key downs
            // with no key up.
            spool.BeginRead();
            _diagnostics?.RecordRecordingInput(
                _clickCount == 0 ? "timeline-zero-click-events" : "timeline-click-events",
                _clickCount,
                0);
            _diagnostics?.RecordRecordingInput(
                _cursorCount == 0 ? "timeline-zero-cursor-samples" : "timeline-cursor-samples",
                _cursorCount,
                0);
            _diagnostics?.RecordRecordingInput("timeline-command-key-events", _keyCount, 0);
            _diagnostics?.RecordRecordingInput(
                _keyCount > 0 && _keyUpCount == 0 ? "timeline-command-key-ups-missing" : "timeline-command-key-up-events",
                _keyUpCount,
                0);
            _diagnostics?.RecordRecordingInput("timeline-scroll-events", _scrollCount, 0);
            _diagnostics?.RecordRecordingInput("timeline-foreground-window-events", _windowCount, 0);
            spool.Dispose();
            // A non-budget write failure drops the partial spool. A budget failure keeps what was
            // written before the limit.
            if (_failureDetailCode is not null && !_budgetReached)
            {
                TryDelete(active);
                return null;
            }

            // overwrite replaces any file already at the sibling path.
            File.Move(active, _finalPath, overwrite: true);
            return _finalPath;
        }
        catch (Exception exception) when (IsMetadataFailure(exception))
        {
            // Setting this code also makes a later Complete return null through the repeat branch.
            _failureDetailCode = "recording-timeline-finalize-failed";
            _diagnostics?.RecordRecordingInput(_failureDetailCode, count: 0, nativeError: exception.HResult);
            spool.Dispose();
            TryDelete(active);
            return null;
        }
    }

    /// <summary>
    /// Makes all later events and completion attempts no-ops, then disposes and deletes the private active spool.
    /// </summary>
    public bool Discard()
    {
        lock (_sync)
        {
            return DiscardCore();
        }
    }

    /// <summary>
    /// Returns true when no spool file is left, including when there was no spool at all. Returns
    /// false only when deletion failed or the file still exists afterwards.
    /// </summary>
    private bool DiscardCore()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_discarded)
        {
            return true;
        }

        _discarded = true;
        // Setting _completed as well makes AppendCore, IsEnabled and a later Complete treat the
        // session as finished; Complete then returns null through the _discarded check.
        _completed = true;
        var spool = Interlocked.Exchange(ref _spool, null);
        if (spool is null)
        {
            return true;
        }

        var active = spool.Path;
        spool.Dispose();
        return TryDeleteVerified(active);
    }

    private void Append(RecordingTimelineEvent timelineEvent)
    {
        lock (_sync)
        {
            AppendCore(timelineEvent);
        }
    }

    private void AppendCore(RecordingTimelineEvent timelineEvent)
    {
        // Disposed, completed and failed sessions all drop the event silently, and nothing is
        // written to diagnostics.
        if (_disposed || _completed || _failureDetailCode is not null)
        {
            return;
        }

        var spool = _spool;
        if (spool is null)
        {
            return;
        }

        try
        {
            // Counters change only after the spool accepts the event, so an event whose write
            // failed is never counted.
            spool.Append(timelineEvent);
            switch (timelineEvent)
            {
                case RecordingTimelineMouseButtonEvent:
                    _clickCount++;
                    break;
                case RecordingTimelineCursorSample:
                    _cursorCount++;
                    break;
                // Case order matters. Typing activity is matched first and counted nowhere,
                // key-ups go to _keyUpCount, and only the remaining downs reach _keyCount.
                case RecordingTimelineKeystrokeEvent { IsTypingActivity: true }:
                    break;
                case RecordingTimelineKeystrokeEvent { State: RecordingTimelineKeyState.Up }:
                    _keyUpCount++;
                    break;
                case RecordingTimelineKeystrokeEvent:
                    _keyCount++;
                    break;
                case RecordingTimelineScrollEvent:
                    _scrollCount++;
                    break;
                case RecordingTimelineForegroundWindowEvent:
                    _windowCount++;
                    break;
            }
        }
        catch (Exception exception) when (IsMetadataFailure(exception))
        {
            // Only the first failure reaches this catch, because the failure code it sets stops
            // every later append.
            _budgetReached = exception is RecordingTimelineSpoolLimitException;
            _failureDetailCode = _budgetReached
                ? "recording-timeline-budget-reached"
                : "recording-timeline-write-failed";
            // The spool's EventCount at the moment of failure is logged as the count.
            _diagnostics?.RecordRecordingInput(_failureDetailCode, count: spool.EventCount, nativeError: exception.HResult);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            DisposeCore();
        }
    }

    private void DisposeCore()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        var spool = Interlocked.Exchange(ref _spool, null);
        if (spool is null)
        {
            return;
        }

        var active = spool.Path;
        spool.Dispose();
        // A session disposed before Complete or Discard loses its active spool file, and a failed
        // delete is ignored.
        if (!_completed)
        {
            TryDelete(active);
        }
    }

    /// <summary>
    /// These are the exception types treated as metadata failures that degrade the timeline. Any
    /// other exception type propagates to the caller.
    /// </summary>
    private static bool IsMetadataFailure(Exception exception) => exception is IOException or UnauthorizedAccessException
        or InvalidDataException or ArgumentException or InvalidOperationException or OverflowException;

    /// <summary>
    /// A delete that fails with an IO or access error is ignored, leaving the file in place without
    /// reporting it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Unlike TryDelete, this reports success only when the file is confirmed gone after the
    /// attempt.
    /// </summary>
    private static bool TryDeleteVerified(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return !File.Exists(path);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
