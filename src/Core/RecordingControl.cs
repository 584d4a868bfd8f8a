using System.Diagnostics;

namespace GaldaVio.Core;

/// <summary>
/// One session's micro-state: start/pause/mute/require/stop. An inactive component: it holds the
/// schedule, it starts nothing.
///
/// The clock matters: time is counted while NOT paused (Stopwatch + subtracting the paused portion),
/// so the MM:SS of a plan shows the actually recorded time and does not include the pause.
/// </summary>
internal sealed class RecordingControl
{
    /// <summary>
    /// Runs from Start onward and never stops or resets, so pause spans are measured as offsets on
    /// this one clock.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private readonly object _sync = new();
    private TimeSpan _pausedDuration;
    private TimeSpan _pauseStarted;
    private bool _stopRequested;
    private bool _discardRequested;
    private bool _discardAllowed = true;
    private bool _paused;
    private bool _microphoneMuted;
    private Func<bool>? _persistDiscardRequest;
    private readonly bool _mouseClicksInitiallyEnabled;
    private readonly bool _keystrokesInitiallyEnabled;
    private bool _mouseClicksEnabled;
    private bool _keystrokesEnabled;

    public RecordingControl(RecordingOverlayOptions? overlayOptions = null)
    {
        var options = (overlayOptions ?? RecordingOverlayOptions.Disabled).Normalize();
        _mouseClicksInitiallyEnabled = options.ShowMouseClicks;
        _keystrokesInitiallyEnabled = options.ShowKeystrokes;
        _mouseClicksEnabled = _mouseClicksInitiallyEnabled;
        _keystrokesEnabled = _keystrokesInitiallyEnabled;
    }

    public event Action? InputClockChanged;
    public event Action? MouseClicksDisabled;
    public event Action? KeystrokesDisabled;

    /// <summary>
    /// The pipeline commit point and discard query. Commit persists an operator-requested discard
    /// before its first cleanup side effect; failure preserves the active session.
    /// </summary>
    public void ConfigureDiscardPersistence(Func<bool> persistDiscardRequest)
    {
        ArgumentNullException.ThrowIfNull(persistDiscardRequest);
        lock (_sync)
        {
            // Configuration is rejected once the clock runs, so a discard can never find the
            // persistence callback changing mid-session.
            if (_clock.IsRunning || _persistDiscardRequest is not null)
                throw new InvalidOperationException("Discard persistence must be configured exactly once before recording starts.");
            _persistDiscardRequest = persistDiscardRequest;
        }
    }

    public void Start()
    {
        // The second call is a no-op and does not restart the clock, but InputClockChanged still
        // fires.
        lock (_sync) { if (!_clock.IsRunning) _clock.Start(); } // idempotent
        InputClockChanged?.Invoke();
    }

    public void RequestStop()
    {
        // Handlers are captured under the lock and invoked after it, so a subscriber that calls
        // back into this class cannot deadlock or observe half-updated state.
        Action? clicksDisabled = null;
        Action? keystrokesDisabled = null;
        lock (_sync)
        {
            _stopRequested = true;
            // Stopping forces the microphone muted; ToggleMicrophoneMute refuses to change it
            // afterwards.
            _microphoneMuted = true;
            if (_mouseClicksEnabled)
            {
                _mouseClicksEnabled = false;
                clicksDisabled = MouseClicksDisabled;
            }
            if (_keystrokesEnabled)
            {
                _keystrokesEnabled = false;
                keystrokesDisabled = KeystrokesDisabled;
            }
        }
        InputClockChanged?.Invoke();
        clicksDisabled?.Invoke();
        keystrokesDisabled?.Invoke();
    }

    /// <summary>
    /// Atomically requests a discard for the active pre-commit session. The terminal context write
    /// runs under the same lock as pipeline commit, so cancellation cannot become a successful final.
    /// </summary>
    public bool RequestDiscard()
    {
        Action? clicksDisabled = null;
        Action? keystrokesDisabled = null;
        lock (_sync)
        {
            // A repeated discard returns true without persisting again or re-raising events.
            if (_discardRequested)
                return true;
            // The persist callback runs inside the lock, so it cannot interleave with
            // TryBeginFinalPromotion; if it returns false, no state changes and the session keeps
            // running.
            if (!_discardAllowed || _persistDiscardRequest is null || !_persistDiscardRequest())
                return false;

            _discardRequested = true;
            _stopRequested = true;
            _microphoneMuted = true;
            if (_mouseClicksEnabled)
            {
                _mouseClicksEnabled = false;
                clicksDisabled = MouseClicksDisabled;
            }
            if (_keystrokesEnabled)
            {
                _keystrokesEnabled = false;
                keystrokesDisabled = KeystrokesDisabled;
            }
        }

        InputClockChanged?.Invoke();
        clicksDisabled?.Invoke();
        keystrokesDisabled?.Invoke();
        return true;
    }

    /// <summary>
    /// Atomically closes finalization to discard requests before the first durable-output side
    /// effect. False means discard won the race and owns source/temporary cleanup.
    /// </summary>
    public bool TryBeginFinalPromotion()
    {
        lock (_sync)
        {
            if (_discardRequested)
                return false;
            // From here RequestDiscard returns false, so only one of discard and final promotion
            // can win.
            _discardAllowed = false;
            return true;
        }
    }

    public void TogglePause()
    {
        lock (_sync)
        {
            if (_stopRequested || !_clock.IsRunning)
                return; // after a stop, pausing has no sense + the clock must not resume
            if (_paused)
            {
                // Adds the just-ended pause span; e.g. paused at 10 s and resumed at 14 s adds 4
                // s.
                _pausedDuration += _clock.Elapsed - _pauseStarted;
                _paused = false;
            }
            else
            {
                // Records the clock offset where the pause began; ActiveElapsed subtracts time
                // since then while paused.
                _pauseStarted = _clock.Elapsed;
                _paused = true;
            }
        }
        InputClockChanged?.Invoke();
    }

    public void ToggleMicrophoneMute()
    {
        lock (_sync)
        {
            if (_stopRequested)
                return;
            _microphoneMuted = !_microphoneMuted;
        }
    }

    public void DisableMouseClicks()
    {
        Action? disabled = null;
        lock (_sync)
        {
            if (!_mouseClicksEnabled)
                return;
            _mouseClicksEnabled = false;
            disabled = MouseClicksDisabled;
        }
        disabled?.Invoke();
    }

    public void DisableKeystrokes()
    {
        Action? disabled = null;
        lock (_sync)
        {
            if (!_keystrokesEnabled)
                return;
            _keystrokesEnabled = false;
            disabled = KeystrokesDisabled;
        }
        disabled?.Invoke();
    }

    public bool StopRequested { get { lock (_sync) return _stopRequested; } }
    public bool DiscardRequested { get { lock (_sync) return _discardRequested; } }
    public bool CanDiscard { get { lock (_sync) return _discardAllowed && !_discardRequested; } }
    public bool IsPaused { get { lock (_sync) return _paused; } }
    public bool MicrophoneMuted { get { lock (_sync) return _microphoneMuted; } }
    public bool MouseClicksInitiallyEnabled => _mouseClicksInitiallyEnabled;
    public bool KeystrokesInitiallyEnabled => _keystrokesInitiallyEnabled;
    public bool MouseClicksEnabled { get { lock (_sync) return _mouseClicksEnabled; } }
    public bool KeystrokesEnabled { get { lock (_sync) return _keystrokesEnabled; } }

    public TimeSpan ActiveElapsed
    {
        // Active = elapsed minus finished pauses minus the open pause; e.g. 60 s elapsed, 5 s
        // paused before, paused since 50 s gives 45 s. Clamped so the result is never negative.
        get { lock (_sync) { var active = _clock.Elapsed - _pausedDuration; if (_paused) active -= _clock.Elapsed - _pauseStarted; return active < TimeSpan.Zero ? TimeSpan.Zero : active; } }
    }

    public RecordingOverlayClockSnapshot GetInputClockSnapshot()
    {
        // The nested lock inside ActiveElapsed re-enters, which is allowed because Monitor locks
        // are reentrant. Ticking is false once a stop is requested even though the clock keeps
        // running.
        lock (_sync)
            return new RecordingOverlayClockSnapshot(ActiveElapsed, _clock.IsRunning && !_paused && !_stopRequested);
    }

    /// <summary>Human-readable automation notes, if any.</summary>
    public string? AutomationNote { get; set; }
}

/// <summary>
/// Fields are in blue, green, red, alpha order; the byte layout is BGRA, not RGBA.
/// </summary>
internal readonly record struct RecordingOverlayColor(byte Blue, byte Green, byte Red, byte Alpha)
{
    public static RecordingOverlayColor Accent { get; } = new(0xFF, 0xA8, 0x47, 0xE8);
    public static RecordingOverlayColor BadgeBackground { get; } = new(0x18, 0x18, 0x18, 0xD8);
    public static RecordingOverlayColor BadgeForeground { get; } = new(0xFF, 0xFF, 0xFF, 0xFF);
}
