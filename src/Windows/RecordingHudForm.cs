/*
 * A topmost recording control panel that shows status, elapsed time and the captured source, and
 * whose buttons forward pause, stop, discard and per-recording toggles to a RecordingControl. A
 * 200 ms timer polls that control through UpdateState, which refreshes every label and button and,
 * for window sources, follows the recorded window when it moves. Every fifth UpdateState call the
 * form reapplies its capture exclusion and topmost placement. Placement comes from
 * RecordingHudPlacement using the recording bounds and monitor working areas; once the user drags
 * the panel, automatic placement gives way to clamping inside a working area. Close requests are
 * cancelled until Complete sets _completing.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed class RecordingHudForm : ModernChromeForm
{
    /// <summary>
    /// Handle of the most recently created HUD window, published in OnHandleCreated and read
    /// through LiveHandle; Volatile and Interlocked are used because readers may be on other
    /// threads.
    /// </summary>
    private static nint s_liveHandle;

    private readonly RecordingControl _control;
    /// <summary>
    /// Not readonly: TrackRecordedWindow replaces it whenever the recorded window's live bounds
    /// change.
    /// </summary>
    private DesktopPhysicalRect _recordingBounds;
    private readonly RecordingSourceKind _sourceKind;
    private readonly nint _targetWindowHandle;
    /// <summary>
    /// Updated by ResolveTargetWorkingArea whenever a monitor lookup succeeds, so later lookups
    /// fall back to the last good monitor.
    /// </summary>
    private nint _targetMonitorHandle;
    /// <summary>
    /// Stays Empty until the first successful PositionHud; OnLocationChanged skips clamping while
    /// it is empty, so moves during construction are left alone.
    /// </summary>
    private Rectangle _targetWorkingArea;
    private readonly EditorThemePalette _theme;
    private readonly ModernTextLabel _statusLabel;
    private readonly ModernTextLabel _sourceLabel;
    /// <summary>
    /// Kept so the source label can return to this text after an automation note clears.
    /// </summary>
    private readonly string _sourceText;
    private readonly RecordingPulseDot _statusDot;
    private readonly Label _elapsedLabel;
    private readonly ModernActionButton? _microphoneButton;
    private readonly ModernActionButton? _mouseClicksButton;
    private readonly ModernActionButton? _keystrokesButton;
    private readonly ModernActionButton _pauseButton;
    private readonly ModernActionButton _stopButton;
    private readonly ModernActionButton _discardButton;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Set once by Complete; until then the FormClosing handler cancels every close request.
    /// </summary>
    private bool _completing;
    /// <summary>
    /// True only while SetHudLocation assigns Location, so OnLocationChanged can tell programmatic
    /// moves from user moves.
    /// </summary>
    private bool _positioningHud;
    /// <summary>
    /// True between OnResizeBegin and OnResizeEnd, which in WinForms bracket a user drag-move as
    /// well as a resize.
    /// </summary>
    private bool _userMoving;
    /// <summary>
    /// Latched when the user drags the HUD; it suppresses automatic repositioning until the
    /// recorded window moves under the HUD again.
    /// </summary>
    private bool _userPlaced;
    private IntPtr _ownHandle;
    /// <summary>
    /// Counts UpdateState calls, including ones triggered by button clicks, to space out the
    /// window-policy refresh.
    /// </summary>
    private int _windowPolicyRefreshTicks;
    private UiAnimation? _fade;
    private UiAnimation? _glide;

    /// <summary>
    /// Display overload: passes zero window and monitor handles, so ResolveTargetWorkingArea falls
    /// back to the screen containing the recording bounds.
    /// </summary>
    public RecordingHudForm(
        RecordingControl control,
        string sourceLabel,
        DesktopPhysicalRect recordingBounds,
        EditorThemePreference editorTheme,
        bool microphoneEnabled)
        : this(
        control,
        sourceLabel,
        recordingBounds,
        RecordingSourceKind.Display,
        IntPtr.Zero,
        IntPtr.Zero,
        editorTheme,
        microphoneEnabled)
    {
    }

    /// <summary>
    /// Keeps a native handle only for Window sources; other kinds get zero, which disables window
    /// tracking.
    /// </summary>
    internal RecordingHudForm(
        RecordingControl control,
        RecordingSource source,
        EditorThemePreference editorTheme,
        bool microphoneEnabled)
        : this(
        control,
        source.DisplayLabel,
        source.PhysicalBounds,
        source.Kind,
        source.Kind == RecordingSourceKind.Window ? source.NativeHandle : IntPtr.Zero,
        ResolveInitialTargetMonitor(source),
        editorTheme,
        microphoneEnabled)
    {
    }

    private RecordingHudForm(
        RecordingControl control,
        string sourceLabel,
        DesktopPhysicalRect recordingBounds,
        RecordingSourceKind sourceKind,
        IntPtr targetWindowHandle,
        IntPtr targetMonitorHandle,
        EditorThemePreference editorTheme,
        bool microphoneEnabled)
    {
        _control = control;
        _recordingBounds = recordingBounds;
        _sourceKind = sourceKind;
        _targetWindowHandle = targetWindowHandle;
        _targetMonitorHandle = targetMonitorHandle;
        _theme = EditorThemePalette.Resolve(editorTheme);
        Text = "GaldaVio Pro recording";
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = _theme.PanelBottom;
        ForeColor = _theme.Text;
        Font = AppTypography.Create(9F, UiFontWeight.Regular, role: UiFontRole.Body);

        // Each toggle button is sized for the wider of its two captions, so its width never
        // changes when the text flips.
        int microphoneButtonWidth = Math.Max(
            ModernFitTip.ButtonWidth("Mic on", 82, 24),
            ModernFitTip.ButtonWidth("Mic muted", 82, 24));
        int mouseButtonWidth = Math.Max(
            ModernFitTip.ButtonWidth("Clicks on", 82, 24),
            ModernFitTip.ButtonWidth("Clicks off", 82, 24));
        int keystrokeButtonWidth = Math.Max(
            ModernFitTip.ButtonWidth("Keys on", 82, 24),
            ModernFitTip.ButtonWidth("Keys off", 82, 24));
        int pauseButtonWidth = Math.Max(
            ModernFitTip.ButtonWidth("Pause", 104, 56),
            ModernFitTip.ButtonWidth("Resume", 104, 56));
        int stopButtonWidth = ModernFitTip.ButtonWidth("Stop", 112, 56);
        int discardButtonWidth = ModernFitTip.ButtonWidth("Discard", 92, 56);
        // Extra width the three main buttons need beyond their base widths of 104, 112 and 92. For
        // example, if Pause measures 110 and the others match their base, growth is 6 and the
        // client width becomes 782.
        int controlButtonGrowth = (pauseButtonWidth - 104) +
            (stopButtonWidth - 112) + (discardButtonWidth - 92);
        ClientSize = new Size(776 + controlButtonGrowth, 108);

        // Built once, for example "Display 1 • 1920 × 1080", and shown again whenever no
        // automation note is set.
        _sourceText = $"{sourceLabel} • {recordingBounds.Width} × {recordingBounds.Height}";
        // AutoEllipsis truncates long source names inside the fixed 306-pixel width instead of
        // overlapping the buttons.
        ModernTextLabel sourceSizeLabel = new() { AutoEllipsis = true };
        {
            sourceSizeLabel.Text = _sourceText;
            sourceSizeLabel.Left = 16;
            sourceSizeLabel.Top = 44;
            sourceSizeLabel.Width = 306;
            sourceSizeLabel.Height = 20;
            sourceSizeLabel.ForeColor = _theme.MutedText;
            sourceSizeLabel.BackColor = _theme.PanelBottom;
            sourceSizeLabel.Font = AppTypography.Create(8.25F, UiFontWeight.Regular, role: UiFontRole.Body);
        }
        _sourceLabel = sourceSizeLabel;

        ModernTextLabel statusLabel = new()
        {
            Text = "Recording",
            Left = 34,
            Top = 12,
            Width = 172,
            Height = 24,
            ForeColor = _theme.StatusDanger,
            BackColor = _theme.PanelBottom,
            Font = AppTypography.Create(9F, UiFontWeight.SemiBold, role: UiFontRole.Body),
            AccessibleName = "Recording status: Recording"
        };
        _statusLabel = statusLabel;
        _statusDot = new RecordingPulseDot(_theme.PanelBottom)
        {
            Left = 16,
            Top = 12,
            Width = 14,
            Height = 24,
            TabStop = false
        };
        // Starts in the active look, a pulsing danger-colored dot, matching the initial
        // "Recording" text.
        _statusDot.SetState(_theme.StatusDanger, pulsing: true);

        _elapsedLabel = new ModernTextLabel
        {
            Text = "00:00",
            Left = 214,
            Top = 12,
            Width = 96,
            Height = 24,
            ForeColor = _theme.Text,
            BackColor = _theme.PanelBottom,
            Font = AppTypography.Create(10F, UiFontWeight.SemiBold, role: UiFontRole.Body),
            AccessibleName = "Recording elapsed time 00:00"
        };

        // Running x position for the optional buttons on the lower row (Top 58); each button
        // present adds its width plus a 6-pixel gap, so absent buttons leave no hole.
        int mouseLeft = 340;
        if (microphoneEnabled)
        {
            _microphoneButton = new ModernActionButton(_theme, accent: false)
            {
                Text = "Mic on",
                Left = mouseLeft,
                Top = 58,
                Width = microphoneButtonWidth,
                Height = 32,
                TabIndex = 3,
                AccessibleName = "Mute microphone"
            };
            // The state is refreshed right after the toggle, so the caption updates without
            // waiting for the next timer tick.
            _microphoneButton.Click += delegate
            {
                _control.ToggleMicrophoneMute();
                UpdateState();
            };
            mouseLeft += microphoneButtonWidth + 6;
        }

        // This button exists only if click rings were on at start, because the control exposes
        // only a one-way disable.
        if (_control.MouseClicksInitiallyEnabled)
        {
            _mouseClicksButton = new ModernActionButton(_theme, accent: false)
            {
                Text = "Clicks on",
                Left = mouseLeft,
                Top = 58,
                Width = mouseButtonWidth,
                Height = 32,
                TabIndex = 4,
                AccessibleName = "Disable mouse click rings for this recording"
            };
            _mouseClicksButton.Click += delegate
            {
                _control.DisableMouseClicks();
                UpdateState();
            };
            mouseLeft += mouseButtonWidth + 6;
        }

        if (_control.KeystrokesInitiallyEnabled)
        {
            _keystrokesButton = new ModernActionButton(_theme, accent: false)
            {
                Text = "Keys on",
                Left = mouseLeft,
                Top = 58,
                Width = keystrokeButtonWidth,
                Height = 32,
                TabIndex = 5,
                AccessibleName = "Stop retaining command-key shortcuts for this recording"
            };
            _keystrokesButton.Click += delegate
            {
                _control.DisableKeystrokes();
                UpdateState();
            };
            mouseLeft += keystrokeButtonWidth + 6;
        }

        // Pause, Stop and Discard sit on the top row, each starting 8 pixels after the previous
        // one; their tab order (0 to 2) comes before the optional buttons (3 to 5).
        _pauseButton = new ModernActionButton(_theme, accent: false)
        {
            Text = "Pause",
            Icon = GaldaVioIcon.Pause,
            Left = 358,
            Top = 10,
            Width = pauseButtonWidth,
            Height = 36,
            TabIndex = 0,
            AccessibleName = "Pause recording"
        };
        _stopButton = new ModernActionButton(_theme, accent: false)
        {
            Text = "Stop",
            Icon = GaldaVioIcon.Stop,
            Left = 358 + pauseButtonWidth + 8,
            Top = 10,
            Width = stopButtonWidth,
            Height = 36,
            TabIndex = 1,
            AccessibleName = "Stop recording",
            ForeColor = _theme.StatusDanger
        };
        _discardButton = new ModernActionButton(_theme, accent: false)
        {
            Text = "Discard",
            Icon = GaldaVioIcon.Delete,
            Left = 358 + pauseButtonWidth + 8 + stopButtonWidth + 8,
            Top = 10,
            Width = discardButtonWidth,
            Height = 36,
            TabIndex = 2,
            AccessibleName = "Discard current recording",
            ForeColor = _theme.StatusDanger
        };
        _pauseButton.Click += delegate
        {
            _control.TogglePause();
            UpdateState();
        };
        _stopButton.Click += delegate
        {
            RequestStopFromHud();
        };
        _discardButton.Click += delegate
        {
            RequestDiscardFromHud();
        };

        Controls.Add(_statusDot);
        Controls.Add(_statusLabel);
        Controls.Add(sourceSizeLabel);
        Controls.Add(_elapsedLabel);
        if (_microphoneButton is not null) Controls.Add(_microphoneButton);
        if (_mouseClicksButton is not null) Controls.Add(_mouseClicksButton);
        if (_keystrokesButton is not null) Controls.Add(_keystrokesButton);
        Controls.Add(_pauseButton);
        Controls.Add(_stopButton);
        Controls.Add(_discardButton);
        // DPI scaling runs after every control is added, so the fixed pixel layout above is scaled
        // as a whole before clamping and the first placement.
        DpiLayout.ApplyToBuiltForm(this, null);
        ApplyModernChrome(_theme, "Recording controls", closeButton: false);
        EnableGlassContent();
        DpiLayout.ClampToWorkingArea(this, null);
        DisableCloseAffordanceDuringRecording();
        PositionHud();

        // The 200 ms tick drives UpdateState, so the window-policy refresh runs about once a
        // second.
        _timer = new System.Windows.Forms.Timer { Interval = 200 };
        _timer.Tick += delegate
        {
            UpdateState();
        };
        _timer.Start();
        // When fading, the form starts fully transparent and fades in after it is shown; otherwise
        // it appears fully opaque at once.
        bool fades = UiMotion.Enabled && !AeroGlass.SkipsOpacityFade(this);
        Opacity = fades ? 0 : 1;
        // Placement is computed again once the form is shown, because size and DPI may have
        // changed since the constructor ran.
        Shown += delegate
        {
            PositionHud();
            EnsureRecordingHudWindowPolicy();
            if (fades) FadeTo(1, 200);
        };
        // Close requests, such as Alt+F4, are cancelled while recording and the topmost policy is
        // reapplied; only the close that follows Complete goes through.
        FormClosing += delegate(object? _, FormClosingEventArgs eventArgs)
        {
            if (!_completing)
            {
                eventArgs.Cancel = true;
                EnsureRecordingHudWindowPolicy();
            }
        };
    }

    /// <summary>
    /// Searches the whole control tree for the first chrome button named "Close", disables it and
    /// removes it from tab order; if none is found, nothing changes.
    /// </summary>
    private void DisableCloseAffordanceDuringRecording()
    {
        ModernChromeButton? close = Descendants(this)
            .OfType<ModernChromeButton>()
            .FirstOrDefault(control =>
                string.Equals(control.AccessibleName, "Close", StringComparison.Ordinal));
        if (close is null) return;

        close.Enabled = false;
        close.TabStop = false;
        close.AccessibleDescription =
            "Recording controls remain visible until the recording finishes.";
    }

    /// <summary>
    /// Depth-first, pre-order walk: each child is yielded before its own descendants.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Idempotent finish. It stops the timer so UpdateState no longer runs, then closes at once if
    /// the form is hidden or fades are off, or after a 120 ms fade-out otherwise. _completing is
    /// set first so the FormClosing handler lets the close through.
    /// </summary>
    public void Complete()
    {
        if (_completing) return;
        _completing = true;
        _timer.Stop();
        if (!Visible || !UiMotion.Enabled || AeroGlass.SkipsOpacityFade(this))
        {
            Close();
            return;
        }
        FadeTo(0, 120, Close);
    }

    /// <summary>
    /// Cancels any running fade and interpolates from the current opacity, so reversing mid-fade
    /// has no jump; for example, from 0 to 1 at progress 0.5 gives 0.5.
    /// </summary>
    private void FadeTo(double target, int durationMs, Action? completed = null)
    {
        _fade?.Cancel();
        double from = Opacity;
        _fade = UiAnimation.Run(this, durationMs, MotionEasing.Standard, progress =>
        {
            if (IsDisposed) return;
            Opacity = from + (target - from) * progress;
        }, completed);
    }
    internal static IntPtr LiveHandle => Volatile.Read(ref s_liveHandle);

    /// <summary>
    /// Reads the extended window style and tests the topmost bit.
    /// </summary>
    internal static bool IsTopmost(IntPtr handle) =>
        (NativeMethods.GetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE).ToInt64() &
            NativeMethods.WS_EX_TOPMOST) != 0;

    /// <summary>
    /// Publishes the handle and applies capture exclusion and topmost as soon as the native window
    /// exists, before it is first shown.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        _ownHandle = Handle;
        Volatile.Write(ref s_liveHandle, _ownHandle);
        EnsureRecordingHudWindowPolicy();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Clears the shared handle only if it still holds this form's handle, so a newer HUD's
        // published handle is not wiped.
        Interlocked.CompareExchange(ref s_liveHandle, IntPtr.Zero, _ownHandle);
        base.OnHandleDestroyed(e);
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        if (IsDisposed || !IsHandleCreated) return;
        // Posted with BeginInvoke so it runs after this handler and the base DPI rescaling return.
        // A HUD the user is dragging or has placed is only clamped; otherwise placement is
        // recomputed.
        BeginInvoke(new Action(() =>
        {
            if (_userMoving || _userPlaced) ClampHudToWorkingArea();
            else PositionHud();
        }));
    }

    protected override void OnResizeBegin(EventArgs e)
    {
        base.OnResizeBegin(e);
        _userMoving = true;
        // Any glide in progress is cancelled so the animation does not fight the user's drag.
        _glide?.Cancel();
    }

    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        _userMoving = false;
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        // Reacts only to moves not made by SetHudLocation, after the first placement, and when the
        // form is not minimized or maximized.
        if (!_positioningHud && !_targetWorkingArea.IsEmpty &&
            WindowState == FormWindowState.Normal)
        {
            // A drag sets _userPlaced and it stays set; programmatic-free moves outside a drag
            // leave it unchanged.
            _userPlaced |= _userMoving;
            ClampHudToWorkingArea();
        }
    }

    /// <summary>
    /// Runs on every timer tick and after each button action. It follows the recorded window first,
    /// so placement uses current bounds, then refreshes text, icons and enabled states from the
    /// control.
    /// </summary>
    private void UpdateState()
    {
        TrackRecordedWindow();
        // Counter reaches 5 roughly every second at the 200 ms interval, then resets.
        if (++_windowPolicyRefreshTicks >= 5)
        {
            _windowPolicyRefreshTicks = 0;
            EnsureRecordingHudWindowPolicy();
        }
        UpdateElapsedLabel();
        UpdateStatusLabel();
        // While paused the button offers Resume with the Record icon; the icon is assigned only
        // when it differs.
        _pauseButton.Text = _control.IsPaused ? "Resume" : "Pause";
        GaldaVioIcon desired = _control.IsPaused ? GaldaVioIcon.Record : GaldaVioIcon.Pause;
        if (_pauseButton.Icon != desired) _pauseButton.Icon = desired;
        _pauseButton.AccessibleName = _control.IsPaused ? "Resume recording" : "Pause recording";
        // Pause and Stop lock once a stop is requested; Discard follows CanDiscard separately, so
        // it can stay available while finishing.
        _pauseButton.Enabled = !_control.StopRequested;
        _stopButton.Enabled = !_control.StopRequested;
        _stopButton.Text = "Stop";
        _stopButton.AccessibleName = _control.StopRequested ? "Finishing recording" : "Stop recording";
        _discardButton.Enabled = _control.CanDiscard;
        UpdateOptionalButtons();
    }

    /// <summary>
    /// Click and key buttons stay disabled once turned off, because their disable is one-way. The
    /// microphone button stays enabled for muting and unmuting until a stop is requested.
    /// </summary>
    private void UpdateOptionalButtons()
    {
        if (_microphoneButton is not null)
        {
            _microphoneButton.Text = _control.MicrophoneMuted ? "Mic muted" : "Mic on";
            _microphoneButton.AccessibleName = _control.MicrophoneMuted
                ? "Unmute microphone"
                : "Mute microphone";
        }
        if (_mouseClicksButton is not null)
        {
            _mouseClicksButton.Text = _control.MouseClicksEnabled ? "Clicks on" : "Clicks off";
            _mouseClicksButton.AccessibleName = _control.MouseClicksEnabled
                ? "Disable mouse click rings for this recording"
                : "Mouse click rings disabled for this recording";
            _mouseClicksButton.Enabled = !_control.StopRequested && _control.MouseClicksEnabled;
        }
        if (_keystrokesButton is not null)
        {
            _keystrokesButton.Text = _control.KeystrokesEnabled ? "Keys on" : "Keys off";
            _keystrokesButton.AccessibleName = _control.KeystrokesEnabled
                ? "Stop retaining command-key shortcuts for this recording"
                : "Command-key shortcut retention disabled for this recording";
            _keystrokesButton.Enabled = !_control.StopRequested && _control.KeystrokesEnabled;
        }
        if (_microphoneButton is not null && _control.StopRequested)
        {
            _microphoneButton.Enabled = false;
        }
    }

    private void UpdateElapsedLabel()
    {
        TimeSpan active = _control.ActiveElapsed;
        // Uses total minutes, so long recordings keep counting past 59; for example, 1 h 15 min 5
        // s shows "75:05".
        string text = $"{(int)active.TotalMinutes:00}:{active.Seconds:00}";
        // Skips the update when the text is unchanged, so the label and its accessible name are
        // not reset five times a second.
        if (string.Equals(_elapsedLabel.Text, text, StringComparison.Ordinal)) return;
        _elapsedLabel.Text = text;
        _elapsedLabel.AccessibleName = "Recording elapsed time " + text;
    }

    private void UpdateStatusLabel()
    {
        // Priority is discard, then stop, then paused, then recording; a discard request wins even
        // if a stop was also requested.
        string statusText = _control.DiscardRequested
            ? "Discarding recording…"
            : _control.StopRequested
                ? "Finishing recording…"
                : _control.IsPaused ? "Paused" : "Recording";
        if (!string.Equals(_statusLabel.Text, statusText, StringComparison.Ordinal))
        {
            _statusLabel.Text = statusText;
            _statusLabel.AccessibleName = "Recording status: " + statusText;
        }

        Color statusColor = _control.DiscardRequested
            ? _theme.StatusDanger
            : _control.StopRequested
                ? _theme.MutedText
                : _control.IsPaused ? _theme.StatusWarning : _theme.StatusDanger;
        _statusLabel.ForeColor = statusColor;

        // An automation note replaces the source text and shows in warning color; the color is
        // changed only when the text changes.
        string? automationNote = _control.AutomationNote;
        string sourceText = automationNote ?? _sourceText;
        if (!string.Equals(_sourceLabel.Text, sourceText, StringComparison.Ordinal))
        {
            _sourceLabel.Text = sourceText;
            _sourceLabel.AccessibleName = sourceText;
            _sourceLabel.ForeColor = automationNote is null
                ? _theme.MutedText
                : _theme.StatusWarning;
        }

        // The dot pulses only while actively recording; paused or finalizing states hold it
        // steady.
        bool finalizing = _control.StopRequested || _control.DiscardRequested;
        _statusDot.SetState(statusColor, pulsing: !finalizing && !_control.IsPaused);
    }

    private void PositionHud() => PositionHud(glide: false);

    private void PositionHud(bool glide)
    {
        // Zero or negative recording bounds give no meaningful anchor, so the HUD stays where it
        // is.
        if (_recordingBounds.Width <= 0 || _recordingBounds.Height <= 0) return;
        RecordingHudPlacementResult placement = RecordingHudPlacement.Calculate(
            ToRectangle(_recordingBounds),
            Size,
            CollectWorkingAreas());
        // Remembered so OnLocationChanged knows a placement has happened before it starts
        // clamping.
        _targetWorkingArea = placement.WorkingArea;
        MoveHud(placement.Bounds.Location, glide);
    }

    /// <summary>
    /// Returns the target working area first. Display sources use only that area; other sources add
    /// every other monitor's working area that differs from the target, giving the placement more
    /// candidates.
    /// </summary>
    private Rectangle[] CollectWorkingAreas()
    {
        Rectangle target = ResolveTargetWorkingArea();
        if (_sourceKind == RecordingSourceKind.Display) return [target];
        List<Rectangle> areas = [target];
        var callback = new NativeMethods.MonitorEnumProc(
            (IntPtr monitor, IntPtr _, ref NativeMethods.PhysicalRectNative _, IntPtr _) =>
            {
                if (TryGetMonitorWorkingArea(monitor, out Rectangle area) &&
                    area != target)
                {
                    areas.Add(area);
                }
                return true;
            });
        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
        // Keeps the managed callback delegate reachable until the native enumeration, which calls
        // it synchronously, has returned.
        GC.KeepAlive(callback);
        return [.. areas];
    }

    /// <summary>
    /// Cancels any previous glide, then either jumps, when not gliding or hidden, or animates over
    /// 200 ms. For example, from (100,100) to (300,200) at progress 0.25, it sets (150,125).
    /// </summary>
    private void MoveHud(Point location, bool glide)
    {
        _glide?.Cancel();
        _glide = null;
        if (Location == location) return;
        if (!glide || !Visible)
        {
            SetHudLocation(location);
            return;
        }

        Point from = Location;
        _glide = UiAnimation.Run(this, 200, MotionEasing.Standard, progress =>
        {
            if (IsDisposed) return;
            SetHudLocation(new Point(
                from.X + (int)Math.Round((location.X - from.X) * progress),
                from.Y + (int)Math.Round((location.Y - from.Y) * progress)));
        });
    }

    /// <summary>
    /// The flag is cleared in finally so an exception cannot leave OnLocationChanged permanently
    /// ignoring moves.
    /// </summary>
    private void SetHudLocation(Point location)
    {
        _positioningHud = true;
        try
        {
            Location = location;
        }
        finally
        {
            _positioningHud = false;
        }
    }

    private void TrackRecordedWindow()
    {
        // Bails out for non-window sources, during a user drag, or when the window is gone,
        // minimized, has no readable bounds, or has not moved.
        if (_sourceKind != RecordingSourceKind.Window || _userMoving ||
            _targetWindowHandle == IntPtr.Zero ||
            !NativeMethods.IsWindow(_targetWindowHandle) ||
            NativeMethods.IsIconic(_targetWindowHandle) ||
            !RecordingScopeOverlayContext.TryGetLiveWindowBounds(
                _targetWindowHandle,
                out var bounds) ||
            bounds == _recordingBounds)
        {
            return;
        }

        _recordingBounds = bounds;

        // If the user parked the HUD away from the window's new bounds, the user's spot is kept.
        // If the window now overlaps the HUD, the latch is cleared and the HUD glides to a
        // computed spot.
        if (_userPlaced && !Bounds.IntersectsWith(ToRectangle(bounds))) return;

        _userPlaced = false;
        PositionHud(glide: true);
    }

    private static Rectangle ToRectangle(DesktopPhysicalRect bounds)
        => Rectangle.FromLTRB(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);

    private Rectangle ResolveTargetWorkingArea()
    {
        // For a live recorded window, the monitor it is on now wins, so the HUD follows it across
        // displays; otherwise the stored monitor is used.
        IntPtr targetMonitor = _sourceKind == RecordingSourceKind.Window &&
            _targetWindowHandle != IntPtr.Zero && NativeMethods.IsWindow(_targetWindowHandle)
                ? NativeMethods.MonitorFromWindow(_targetWindowHandle, NativeMethods.MONITOR_DEFAULTTONEAREST)
                : _targetMonitorHandle;

        if (TryGetMonitorWorkingArea(targetMonitor, out Rectangle workingArea))
        {
            _targetMonitorHandle = targetMonitor;
            return workingArea;
        }

        // Fallback when the monitor lookup fails: the working area of the screen containing the
        // recording bounds.
        return Screen.FromRectangle(Rectangle.FromLTRB(
            _recordingBounds.Left,
            _recordingBounds.Top,
            _recordingBounds.Right,
            _recordingBounds.Bottom)).WorkingArea;
    }

    private void ClampHudToWorkingArea()
    {
        if (Width <= 0 || Height <= 0) return;

        IntPtr monitor;
        // During a drag, the monitor under the cursor decides, so the HUD can be dragged onto
        // another display. Otherwise the monitor nearest the HUD's own rectangle is used.
        if (_userMoving && NativeMethods.GetCursorPos(out NativeMethods.Point cursor))
        {
            monitor = NativeMethods.MonitorFromPoint(
                cursor,
                NativeMethods.MONITOR_DEFAULTTONEAREST);
        }
        else
        {
            var bounds = new NativeMethods.PhysicalRectNative
            {
                Left = Left,
                Top = Top,
                Right = Right,
                Bottom = Bottom
            };
            monitor = NativeMethods.MonitorFromRect(
                ref bounds,
                NativeMethods.MONITOR_DEFAULTTONEAREST);
        }
        if (!TryGetMonitorWorkingArea(monitor, out Rectangle area)) return;

        int margin = 12;
        // The 12-pixel margin applies on an axis only if the HUD still fits with it there;
        // otherwise it may touch the edges.
        int horizontalMargin = area.Width >= Width + margin * 2 ? margin : 0;
        int verticalMargin = area.Height >= Height + margin * 2 ? margin : 0;
        int minimumX = area.Left + horizontalMargin;
        int minimumY = area.Top + verticalMargin;
        // Max keeps the range valid when the HUD is larger than the area; it then pins to the
        // minimum. For example, area width 1920 with Width 800 gives minimum 12 and maximum 1108,
        // so Left 1500 clamps to 1108.
        int maximumX = Math.Max(minimumX, area.Right - horizontalMargin - Width);
        int maximumY = Math.Max(minimumY, area.Bottom - verticalMargin - Height);
        Point safe = new(Math.Clamp(Left, minimumX, maximumX), Math.Clamp(Top, minimumY, maximumY));
        if (Location != safe) SetHudLocation(safe);
    }

    private void EnsureRecordingHudWindowPolicy()
    {
        if (IsDisposed || !IsHandleCreated) return;

        // Capture exclusion is reapplied on every call, not only when topmost is lost.
        ScreenCaptureExclusion.TryApplyAlwaysExcludedApplicationWindow(Handle);

        // SetWindowPos is skipped when the window is already topmost and nothing visible overlaps
        // it from above.
        if (IsTopmost(Handle) && !IsCoveredFromAbove(Handle)) return;

        // SWP_NOACTIVATE re-raises the HUD without taking focus from the app being recorded.
        NativeMethods.SetWindowPos(Handle, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Walks up the z-order from the HUD through at most 512 windows. It returns true on the first
    /// visible, non-cloaked window whose rectangle overlaps the HUD, and also when the HUD's own
    /// rectangle cannot be read, so the caller reasserts topmost.
    /// </summary>
    private static bool IsCoveredFromAbove(IntPtr handle)
    {
        if (!NativeMethods.GetWindowRect(handle, out NativeMethods.PhysicalRectNative bounds))
            return true;

        Rectangle rectangle = Rectangle.FromLTRB(
            bounds.Left,
            bounds.Top,
            bounds.Right,
            bounds.Bottom);

        IntPtr above = NativeMethods.GetWindow(handle, NativeMethods.GW_HWND_PREV);
        for (int step = 0;
             above != IntPtr.Zero && step < 512;
             above = NativeMethods.GetWindow(above, NativeMethods.GW_HWND_PREV), step++)
        {
            if (!NativeMethods.IsWindowVisible(above) || IsCloaked(above)) continue;
            if (!NativeMethods.GetWindowRect(above, out NativeMethods.PhysicalRectNative cover))
                continue;

            Rectangle coverRect = Rectangle.FromLTRB(
                cover.Left,
                cover.Top,
                cover.Right,
                cover.Bottom);
            if (coverRect.IntersectsWith(rectangle)) return true;
        }
        return false;
    }

    /// <summary>
    /// A window counts as cloaked only when the DWM query succeeds and reports a nonzero value; a
    /// failed query counts as not cloaked.
    /// </summary>
    private static bool IsCloaked(IntPtr handle) =>
        NativeMethods.DwmGetWindowAttribute(
            handle,
            NativeMethods.DWMWA_CLOAKED,
            out uint cloaked,
            sizeof(uint)) == NativeMethods.S_OK &&
        cloaked != 0;

    private static IntPtr ResolveInitialTargetMonitor(RecordingSource source)
    {
        // A window source uses the monitor nearest its window, when that lookup returns one.
        if (source.Kind == RecordingSourceKind.Window && source.NativeHandle != IntPtr.Zero)
        {
            IntPtr windowMonitor = NativeMethods.MonitorFromWindow(
                source.NativeHandle,
                NativeMethods.MONITOR_DEFAULTTONEAREST);
            if (windowMonitor != IntPtr.Zero) return windowMonitor;
        }
        // For an area spanning displays, the monitor of the slice with the largest destination
        // area is chosen; for example, a 1920×1080 slice on B beats an 800×600 slice on A. It
        // falls back to the source display.
        if (source.Kind == RecordingSourceKind.Area &&
            source.AreaSelection?.Slices.Count > 0)
        {
            return source.AreaSelection.Slices
                .OrderByDescending(slice => slice.DestinationBounds.Width *
                    slice.DestinationBounds.Height)
                .Select(slice => slice.Display.MonitorHandle)
                .FirstOrDefault(source.Display.MonitorHandle);
        }
        return source.Display.MonitorHandle;
    }

    /// <summary>
    /// Returns false with Rectangle.Empty for a zero handle, a failed GetMonitorInfo call, or a
    /// working area without positive size.
    /// </summary>
    private static bool TryGetMonitorWorkingArea(IntPtr monitor, out Rectangle workingArea)
    {
        workingArea = Rectangle.Empty;
        if (monitor == IntPtr.Zero) return false;

        var info = new NativeMethods.MonitorInfoEx
        {
            Size = Marshal.SizeOf<NativeMethods.MonitorInfoEx>(),
            DeviceName = string.Empty
        };
        if (!NativeMethods.GetMonitorInfo(monitor, ref info)) return false;

        workingArea = Rectangle.FromLTRB(
            info.Work.Left,
            info.Work.Top,
            info.Work.Right,
            info.Work.Bottom);
        return workingArea.Width > 0 && workingArea.Height > 0;
    }

    /// <summary>
    /// Locks the controls immediately after the request rather than waiting for UpdateState, so a
    /// second click cannot repeat the action; Discard stays governed by CanDiscard.
    /// </summary>
    private void RequestStopFromHud()
    {
        _control.RequestStop();
        _pauseButton.Enabled = false;
        if (_microphoneButton is not null) _microphoneButton.Enabled = false;
        if (_mouseClicksButton is not null) _mouseClicksButton.Enabled = false;
        if (_keystrokesButton is not null) _keystrokesButton.Enabled = false;
        _stopButton.Enabled = false;
        UpdateState();
    }

    private void RequestDiscardFromHud()
    {
        // Confirmation defaults to No (Button2), so pressing Enter does not discard.
        DialogResult result = AppDialog.Show(
            this,
            _theme,
            "Discard recording",
            "Discard the current recording? The recording and its edit timeline will not be kept.",
            MessageBoxButtons.YesNo,
            AppDialogKind.Warning,
            MessageBoxDefaultButton.Button2);
        if (result != DialogResult.Yes) return;

        // When the control refuses the discard, the HUD shows a steady warning "Finishing" state
        // and disables Discard; later UpdateState calls set these again from the control's state.
        if (!_control.RequestDiscard())
        {
            _discardButton.Enabled = false;
            _statusLabel.Text = "Finishing recording…";
            _statusLabel.AccessibleName = "Recording status: Finishing recording";
            _statusLabel.ForeColor = _theme.StatusWarning;
            _statusDot.SetState(_theme.StatusWarning, pulsing: false);
            return;
        }

        _pauseButton.Enabled = false;
        if (_microphoneButton is not null) _microphoneButton.Enabled = false;
        if (_mouseClicksButton is not null) _mouseClicksButton.Enabled = false;
        if (_keystrokesButton is not null) _keystrokesButton.Enabled = false;
        _stopButton.Enabled = false;
        _discardButton.Enabled = false;
        UpdateState();
    }

    /// <summary>
    /// Animations are cancelled and the timer disposed so no callback touches the form after
    /// disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _fade?.Cancel();
            _glide?.Cancel();
            _timer.Dispose();
        }

        base.Dispose(disposing);
    }
}
