/*
 * Runs a scrolling-capture session in a small topmost window on its own STA thread and reports the
 * outcome through a task. RunAsync starts the thread, runs the form's message loop there, and
 * returns the task of a TaskCompletionSource. The form settles that source once, through Decide,
 * its closing handler or the host's fallback, and the first result set wins. Each capture step
 * hides the form, calls the supplied capture delegate with a token linked to the caller's,
 * rebuilds the session snapshot from the returned step, and refreshes the progress and status
 * labels. Automatic mode repeats steps in a loop of at most 200 passes, stopping on completion, a
 * limit, a failure or cancellation.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal static class ScrollingCaptureHost
{
    /// <summary>
    /// Returns at once; the returned task completes only when the form settles it or its message
    /// loop ends.
    /// </summary>
    public static Task<ScrollingCaptureDecision> RunAsync(
        StitchSessionSnapshot initial,
        AppSettings settings,
        StitchDirection direction,
        bool automatic,
        Func<CancellationToken, Task<StitchStepResult>> captureNext,
        Func<CancellationToken, Task<StitchStepResult>>? automaticStep,
        string? automaticFallbackReason,
        CancellationToken cancellation)
    {
        // Asynchronous continuations stop an awaiting caller from running inline on the form's
        // thread inside TrySetResult, for example in the middle of Decide before Close runs.
        var completion = new TaskCompletionSource<ScrollingCaptureDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                using var form = new ScrollingCaptureForm(
                    initial,
                    settings,
                    direction,
                    automatic,
                    captureNext,
                    automaticStep,
                    automaticFallbackReason,
                    completion,
                    cancellation);
                // Blocks this thread until the form closes.
                Application.Run(form);
                // A message loop that ends without any decision still settles the task, so an
                // awaiting caller can never wait forever.
                if (!completion.Task.IsCompleted)
                {
                    completion.TrySetResult(ScrollingCaptureDecision.Cancelled);
                }
            }
            catch (Exception exception)
            {
                // Failures while building or running the form fault the returned task instead of
                // being lost on this thread.
                completion.TrySetException(exception);
            }
        })
        {
            // A background thread does not keep the process alive if the application exits while
            // the window is open.
            IsBackground = true,
            Name = "GaldaVio Scrolling Capture"
        };
        // WinForms windows need a single-threaded apartment, and it must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}

internal sealed class ScrollingCaptureForm : ModernChromeForm
{
    private readonly Func<CancellationToken, Task<StitchStepResult>> _captureNext;
    private readonly Func<CancellationToken, Task<StitchStepResult>>? _automaticStep;
    private readonly StitchDirection _direction;
    private readonly bool _automaticRequested;
    private readonly string? _automaticFallbackReason;
    /// <summary>
    /// Linked to the caller's token, so either the caller or CancelCapture can stop an in-flight
    /// delay or capture; _cancellation is its token and is passed to every wait and capture call.
    /// </summary>
    private readonly CancellationTokenSource _captureCancellation;
    private readonly CancellationToken _cancellation;
    private readonly TaskCompletionSource<ScrollingCaptureDecision> _completion;
    private readonly EditorThemePalette _theme;
    private readonly Label _progress;
    private readonly Label _status;
    private Color _statusColor;
    private UiAnimation? _statusFade;
    /// <summary>
    /// Height the progress label currently shows and the start point of the count animation; zero
    /// means nothing has been shown yet.
    /// </summary>
    private int _shownOutputHeight;
    private UiAnimation? _heightCount;
    private readonly CompositionBusyIndicator _stepBusy;
    private readonly Button _captureButton;
    private readonly Button _finishButton;
    private readonly CancellationTokenRegistration _externalCancellationRegistration;
    /// <summary>
    /// Replaced after each step that returns a result.
    /// </summary>
    private StitchSessionSnapshot _snapshot;
    /// <summary>
    /// Set for the whole of a capture step; it blocks overlapping steps and makes Finish a no-op
    /// meanwhile.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Tells a Close issued by Decide apart from the user closing the window, which FormClosing
    /// treats as cancellation.
    /// </summary>
    private bool _closingFromDecision;
    /// <summary>
    /// Once set, SetButtonsEnabled keeps Capture next disabled for the rest of the session.
    /// </summary>
    private bool _resourceLimitReached;
    /// <summary>
    /// While set, Capture next stays disabled but Finish can still be enabled.
    /// </summary>
    private bool _autoRunning;

    public ScrollingCaptureForm(
        StitchSessionSnapshot initial,
        AppSettings settings,
        StitchDirection direction,
        bool automatic,
        Func<CancellationToken, Task<StitchStepResult>> captureNext,
        Func<CancellationToken, Task<StitchStepResult>>? automaticStep,
        string? automaticFallbackReason,
        TaskCompletionSource<ScrollingCaptureDecision> completion,
        CancellationToken cancellation)
    {
        _snapshot = initial;
        _captureNext = captureNext;
        _automaticStep = automaticStep;
        _direction = direction;
        _automaticRequested = automatic;
        _automaticFallbackReason = automaticFallbackReason;
        _captureCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        _cancellation = _captureCancellation.Token;
        _completion = completion;
        _theme = EditorThemePalette.Resolve(settings.EditorTheme);

        Text = "GaldaVio Pro — Scrolling Capture";
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(470, 236);
        KeyPreview = true;
        Font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Pixel, UiFontRole.Body);
        BackColor = _theme.PanelBottom;
        ForeColor = _theme.Text;
        AccessibleName = "Scrolling capture controls";

        var modeName = direction == StitchDirection.Vertical ? "vertical" : "horizontal";
        var guidanceText = direction == StitchDirection.Vertical
            ? "Scroll the selected app downward, then choose Capture next. Use smaller scroll steps when alignment is uncertain."
            : "Scroll the selected app to the right, then choose Capture next. Use smaller scroll steps when alignment is uncertain.";

        var title = new ModernTextLabel
        {
            Left = 18,
            Top = 16,
            Width = 434,
            Height = 28,
            Text = (automatic ? "Automatic" : "Manual") + " " + modeName + " scrolling capture",
            Font = AppTypography.CreateDisplay(11f, UiFontWeight.SemiBold, GraphicsUnit.Pixel),
            ForeColor = _theme.Text,
            BackColor = _theme.PanelBottom
        };
        Controls.Add(title);

        var guidance = new ModernTextLabel
        {
            Left = 18,
            Top = 48,
            Width = 434,
            Height = 42,
            Text = automatic
                ? "GaldaVio will best-effort scroll the selected app and capture each displaced viewport. You can cancel at any time."
                : guidanceText,
            ForeColor = _theme.MutedText,
            BackColor = _theme.PanelBottom
        };
        Controls.Add(guidance);

        // Measures the guidance text at 420 px and grows the label and the window by any overflow.
        // For example, a measured height of 58 gives 60 with the margin, so the label grows by 18
        // to 60, the window to 254, and every control below shifts down 18.
        var extraGuidanceHeight = 0;
        using (var measureBitmap = new Bitmap(1, 1))
        using (var measure = Graphics.FromImage(measureBitmap))
        {
            var measured = (int)Math.Ceiling(measure.MeasureString(
                guidance.Text, guidance.Font, 420).Height) + 2;
            extraGuidanceHeight = Math.Max(0, measured - guidance.Height);
            guidance.Height += extraGuidanceHeight;
        }
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + extraGuidanceHeight);

        _progress = new ModernTextLabel
        {
            Left = 18,
            Top = 96 + extraGuidanceHeight,
            Width = 434,
            Height = 26,
            ForeColor = _theme.Text,
            BackColor = _theme.PanelBottom
        };
        Controls.Add(_progress);

        _stepBusy = new CompositionBusyIndicator(
            _theme,
            CompositionBusyVariant.Spinner)
        {
            Left = 434,
            Top = 100 + extraGuidanceHeight,
            Size = new Size(18, 18),
            Visible = false,
            AccessibleName = "Capturing viewport"
        };
        Controls.Add(_stepBusy);

        _status = new ModernTextLabel
        {
            Left = 18,
            Top = 124 + extraGuidanceHeight,
            Width = 434,
            Height = 42,
            ForeColor = _theme.MutedText,
            BackColor = _theme.PanelBottom,
            Text = automatic
                ? "First viewport captured. Preparing guarded automatic scrolling…"
                : "First viewport captured. Scroll the source, then capture the next viewport."
        };
        Controls.Add(_status);
        // _statusColor holds the target colour; every text change fades the label in toward it.
        _statusColor = _status.ForeColor;
        _status.TextChanged += (_, _) => FadeInStatus();

        var captureWidth = ModernFitTip.ButtonWidth("Capture next", 128, 32);
        var finishWidth = ModernFitTip.ButtonWidth("Finish", 72, 32);
        var cancelWidth = ModernFitTip.ButtonWidth("Cancel", 70, 32);
        _captureButton = CreateButton("Capture next", 18, 184 + extraGuidanceHeight, captureWidth);
        _captureButton.AccessibleName = "Capture next scrolling viewport";
        // ConfigureAwait(true) keeps the rest of the step on the form's thread, where it updates
        // controls.
        _captureButton.Click += async (_, _) => await CaptureNextAsync().ConfigureAwait(true);
        Controls.Add(_captureButton);
        // Finish and Cancel are right-aligned to x = 452, with an 8 px gap between them.
        _finishButton = CreateButton("Finish", 452 - cancelWidth - 8 - finishWidth, 184 + extraGuidanceHeight, finishWidth);
        _finishButton.AccessibleName = "Finish scrolling capture";
        _finishButton.Click += (_, _) => Finish();
        Controls.Add(_finishButton);

        var cancel = CreateButton("Cancel", 452 - cancelWidth, 184 + extraGuidanceHeight, cancelWidth);
        cancel.AccessibleName = "Cancel scrolling capture";
        cancel.Click += (_, _) => Decide(ScrollingCaptureDecision.Cancelled);
        Controls.Add(cancel);

        // Enter captures the next viewport and Escape cancels.
        AcceptButton = _captureButton;
        CancelButton = cancel;
        UpdateProgress();
        // KeyPreview lets the form see Ctrl+Enter whatever control has focus; marking the key
        // handled keeps it from going on to that control.
        KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.Control && eventArgs.KeyCode == Keys.Enter)
            {
                Finish();
                eventArgs.Handled = true;
                eventArgs.SuppressKeyPress = true;
            }
        };
        // Closing the window any other way than through Decide counts as cancellation and stops
        // any capture still running.
        FormClosing += (_, eventArgs) =>
        {
            if (!_closingFromDecision && !_completion.Task.IsCompleted)
            {
                CancelCapture();
                _completion.TrySetResult(ScrollingCaptureDecision.Cancelled);
            }
        };
        // An automatic run starts only once the window is shown. A token already cancelled here
        // closes the window at once, because the BeginInvoke from CancelFromToken fails while no
        // handle exists.
        Shown += async (_, _) =>
        {
            EnsureTopMost();
            if (_cancellation.IsCancellationRequested)
            {
                Decide(ScrollingCaptureDecision.Cancelled);
                return;
            }
            if (_automaticRequested)
            {
                await RunAutomaticAsync().ConfigureAwait(true);
            }
        };
        // Register calls CancelFromToken immediately if the caller's token is already cancelled,
        // and otherwise on whichever thread cancels it.
        _externalCancellationRegistration = cancellation.Register(CancelFromToken);
        DpiLayout.ApplyToBuiltForm(this);
        ApplyModernChrome(_theme, Text);
        EnableGlassContent();
        DpiLayout.ClampToWorkingArea(this);
        PositionOnCurrentScreen();
    }

    protected override void OnHandleCreated(EventArgs eventArgs)
    {
        base.OnHandleCreated(eventArgs);
        // Keep the scrolling-capture controls out of every screen capture.
        ScreenCaptureExclusion.TryApplyAlwaysExcludedApplicationWindow(Handle);
        EnsureTopMost();
    }

    /// <summary>
    /// Swallows ObjectDisposedException, so cancelling after the source has been disposed is
    /// harmless.
    /// </summary>
    private void CancelCapture()
    {
        try
        {
            _captureCancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The registration is removed first so the caller's token can no longer call back into
            // a form being disposed.
            _externalCancellationRegistration.Dispose();
            CancelCapture();
            _captureCancellation.Dispose();
        }
        base.Dispose(disposing);
    }

    private ModernActionButton CreateButton(string text, int left, int top, int width)
    {
        // The flag is true only for texts containing "Finish", compared without regard to case.
        return new ModernActionButton(
            _theme,
            text.Contains("Finish", StringComparison.OrdinalIgnoreCase))
        {
            Left = left,
            Top = top,
            Width = width,
            Height = 34,
            Text = text
        };
    }

    private async Task CaptureNextAsync()
    {
        await CaptureStepAsync(_captureNext, automaticStep: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns the step result, or null when the step is skipped (busy, cancelled or already
    /// settled), when the form is disposed or cancelled during the capture, or when the capture
    /// throws. The automatic loop stops on null.
    /// </summary>
    private async Task<StitchStepResult?> CaptureStepAsync(
        Func<CancellationToken, Task<StitchStepResult>> capture,
        bool automaticStep)
    {
        if (_busy || _cancellation.IsCancellationRequested || _completion.Task.IsCompleted)
        {
            return null;
        }
        _busy = true;
        SetButtonsEnabled(false);
        _stepBusy.Visible = true;
        _status.Text = automaticStep
            ? "Auto-scrolling and capturing the same physical region…"
            : "Capturing the same physical region…";
        StitchStepResult? capturedStep = null;
        try
        {
            // The window is hidden for the capture, and the 120 ms delay gives the hide time to
            // take effect before the delegate runs.
            Hide();
            await Task.Delay(120, _cancellation).ConfigureAwait(true);
            var step = await capture(_cancellation).ConfigureAwait(true);
            if (IsDisposed || _cancellation.IsCancellationRequested)
            {
                return null;
            }
            capturedStep = step;
            // The memory budget and maximum dimension carry over from the previous snapshot; every
            // other field comes from the step.
            _snapshot = new StitchSessionSnapshot(
                step.AcceptedFrames,
                step.IgnoredFrames,
                step.OutputWidth,
                step.OutputHeight,
                _snapshot.MemoryBudgetMegabytes,
                _snapshot.MaximumDimension,
                step.DisplacementPixels,
                step.MatchDifference,
                step.StaticHeaderRows,
                step.StaticFooterRows,
                step.StaticLeftColumns,
                step.StaticRightColumns);
            _status.Text = step.Message;
            // Only accepted steps use the normal text colour; ignored, failed or limited steps are
            // muted.
            SetStatusColor(step.Kind == StitchStepKind.Accepted ? _theme.Text : _theme.MutedText);
            UpdateProgress();
            // The flag makes the disabled Capture next button survive the SetButtonsEnabled(true)
            // in the finally block.
            if (step.Kind == StitchStepKind.ResourceLimit)
            {
                _resourceLimitReached = true;
                _captureButton.Enabled = false;
            }
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            Decide(ScrollingCaptureDecision.Cancelled);
            return null;
        }
        catch (Exception exception)
        {
            // A failed capture leaves the session open: the message is shown and the window
            // returns so the user can retry, finish or cancel.
            _status.Text = "The next viewport could not be captured: " + exception.Message;
            SetStatusColor(_theme.MutedText);
        }
        finally
        {
            if (!IsDisposed)
            {
                _stepBusy.Visible = false;
            }
            // The window is restored only while the session is still undecided; once settled,
            // _busy stays true and Finish stays a no-op.
            if (!IsDisposed && !_completion.Task.IsCompleted)
            {
                Show();
                EnsureTopMost();
                if (!automaticStep)
                {
                    // Only manual steps take the focus, so automatic passes do not activate the
                    // window after each capture.
                    Activate();
                }
                _busy = false;
                SetButtonsEnabled(true);
            }
        }
        return capturedStep;
    }

    /// <summary>
    /// Reasserts topmost order through SetWindowPos without moving, resizing or activating; before
    /// the handle exists it does nothing.
    /// </summary>
    private void EnsureTopMost()
    {
        if (!IsHandleCreated)
        {
            return;
        }
        TopMost = true;
        _ = NativeMethods.SetWindowPos(Handle, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
    }

    private async Task RunAutomaticAsync()
    {
        // Without an automatic step delegate, the session stays in manual mode and the status
        // shows the fallback reason if one was given.
        if (_automaticStep is null)
        {
            _status.Text = string.IsNullOrWhiteSpace(_automaticFallbackReason)
                ? "Automatic scrolling is unavailable for this source. Continue manually."
                : "Automatic scrolling is unavailable: " + _automaticFallbackReason + " Continue manually.";
            SetStatusColor(_theme.MutedText);
            return;
        }

        _autoRunning = true;
        // With _autoRunning set, this enables only Finish, so the user can end the run between
        // steps.
        SetButtonsEnabled(true);
        try
        {
            for (var stepIndex = 0; stepIndex < 200 && !_cancellation.IsCancellationRequested; stepIndex++)
            {
                var step = await CaptureStepAsync(_automaticStep, automaticStep: true).ConfigureAwait(true);
                // Null covers skipped, failed and cancelled steps, and every one of them ends the
                // loop.
                if (step is null || _completion.Task.IsCompleted)
                {
                    return;
                }
                switch (step.Kind)
                {
                    case StitchStepKind.Accepted:
                        // Give the source a moment to settle before the next pass.
                        await Task.Delay(140, _cancellation).ConfigureAwait(true);
                        break;
                    case StitchStepKind.IgnoredNearDuplicate when step.AcceptedFrames >= 2:
                        // The viewport did not move after at least one displaced
                        // step: the whole content is captured. Finish cleanly.
                        _status.Text = "No further displacement was detected. Finishing the stitched Artifact.";
                        await Task.Delay(180, _cancellation).ConfigureAwait(true);
                        Decide(ScrollingCaptureDecision.Finished);
                        return;
                    // A limit reached with at least two accepted frames finishes the partial
                    // result; with fewer, it falls to the default branch.
                    case StitchStepKind.ResourceLimit when step.AcceptedFrames >= 2:
                        _status.Text = "The configured Stitch Session limit was reached. Finishing the partial Artifact safely.";
                        await Task.Delay(180, _cancellation).ConfigureAwait(true);
                        Decide(ScrollingCaptureDecision.Finished);
                        return;
                    default:
                        // Any other outcome pauses automation and leaves the session to manual
                        // control. For example, an IgnoredNearDuplicate with only the first frame
                        // accepted shows the "did not move" message.
                        _status.Text = step.Kind switch
                        {
                            StitchStepKind.IgnoredNearDuplicate =>
                                "Automatic scrolling did not move the source. Continue manually or Cancel.",
                            StitchStepKind.AlignmentFailed =>
                                step.Message + " Automatic capture paused; continue manually.",
                            StitchStepKind.ResourceLimit => step.Message,
                            _ => step.Message
                        };
                        return;
                }
            }
            // Reached when all 200 passes ran, or when the loop condition saw cancellation.
            if (!_completion.Task.IsCompleted)
            {
                _status.Text = "Automatic scrolling reached its 200-step safety bound. Continue manually or Finish.";
            }
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            Decide(ScrollingCaptureDecision.Cancelled);
        }
        finally
        {
            // Clearing the flag before re-enabling lets Capture next become clickable again,
            // unless the resource limit was reached.
            _autoRunning = false;
            if (!IsDisposed && !_completion.Task.IsCompleted)
            {
                SetButtonsEnabled(true);
            }
        }
    }

    private void SetButtonsEnabled(bool enabled)
    {
        // Capture next also needs no reached limit and no automatic run; Finish depends only on
        // the argument.
        _captureButton.Enabled = enabled && !_resourceLimitReached && !_autoRunning;
        _finishButton.Enabled = enabled;
    }

    private void UpdateProgress()
    {
        // The closure captures frames, width and the displacement suffix, so an animation uses the
        // values from its own update.
        var match = _snapshot.LastDisplacementPixels is { } displacementPixels
            ? $" • last +{displacementPixels:N0} px"
            : string.Empty;
        var frames = _snapshot.AcceptedFrames;
        var width = _snapshot.OutputWidth;
        var from = _shownOutputHeight;
        var to = _snapshot.OutputHeight;

        void ShowHeight(int height)
        {
            _shownOutputHeight = height;
            _progress.Text = $"{frames} viewport(s) • {width:N0} × {height:N0} px{match}";
        }

        // Any earlier count animation is cancelled so two animations never write the label at
        // once.
        _heightCount?.Cancel();
        _heightCount = null;
        // Counts up over 220 ms only from a height already shown; the first update, an unchanged
        // height or disabled motion jumps straight to the new value. For example, going from 1,200
        // to 1,800 px shows the in-between heights.
        if (!UiMotion.Enabled || from <= 0 || from == to)
        {
            ShowHeight(to);
            return;
        }
        ShowHeight(from);
        _heightCount = UiAnimation.Run(_progress, 220, MotionEasing.Calm,
            amount => ShowHeight((int)MathF.Round(UiMotion.Lerp(from, to, amount))),
            () => ShowHeight(to));
    }

    /// <summary>
    /// During a fade only the target is stored; each fade tick reads _statusColor, so a colour set
    /// just after the text change is still the one reached.
    /// </summary>
    private void SetStatusColor(Color color)
    {
        _statusColor = color;
        if (_statusFade is null)
        {
            _status.ForeColor = color;
        }
    }

    private void FadeInStatus()
    {
        _statusFade?.Cancel();
        _statusFade = null;
        if (!UiMotion.Enabled)
        {
            _status.ForeColor = _statusColor;
            return;
        }
        // The text starts in the background colour, so it is invisible, and blends to the target
        // over 200 ms; the completion callback sets the exact final colour.
        var background = _status.BackColor;
        _status.ForeColor = background;
        _statusFade = UiAnimation.Run(_status, 200, MotionEasing.Standard, amount =>
        {
            _status.ForeColor = UiMotion.Blend(background, _statusColor, amount);
        }, () =>
        {
            _statusFade = null;
            _status.ForeColor = _statusColor;
        });
    }

    private void Finish()
    {
        if (_busy)
        {
            return;
        }
        // Two accepted frames means the first viewport plus at least one displaced one.
        if (_snapshot.AcceptedFrames < 2)
        {
            _status.Text = "Capture at least one displaced viewport before finishing, or Cancel to discard the session.";
            return;
        }
        Decide(ScrollingCaptureDecision.Finished);
    }

    /// <summary>
    /// A cancellation stops any in-flight capture first. Only the call that actually sets the
    /// result closes the window; later calls do nothing.
    /// </summary>
    private void Decide(ScrollingCaptureDecision decision)
    {
        if (decision == ScrollingCaptureDecision.Cancelled)
        {
            CancelCapture();
        }
        if (_completion.TrySetResult(decision))
        {
            _closingFromDecision = true;
            Close();
        }
    }

    /// <summary>
    /// Can run on any thread, so it posts Decide to the form's thread. BeginInvoke throws
    /// InvalidOperationException when no handle exists; the Shown handler covers that case.
    /// </summary>
    private void CancelFromToken()
    {
        if (IsDisposed)
        {
            return;
        }
        try
        {
            BeginInvoke(() => Decide(ScrollingCaptureDecision.Cancelled));
        }
        catch (InvalidOperationException)
        {
            // The form is already closing.
        }
    }

    /// <summary>
    /// Places the window 18 px from the bottom-right of the working area on the screen under the
    /// cursor. For example, a 1920 × 1040 area at the origin and a 470 × 236 window give (1432,
    /// 786); Math.Max keeps an oversized window at the left and top edges.
    /// </summary>
    private void PositionOnCurrentScreen()
    {
        var cursor = Cursor.Position;
        var display = Screen.FromPoint(cursor).WorkingArea;
        Location = new Point(
            Math.Max(display.Left, display.Right - Width - 18),
            Math.Max(display.Top, display.Bottom - Height - 18));
    }
}
