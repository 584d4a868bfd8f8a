using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using GaldaVio.Core;
using GaldaVio.Windows;

namespace GaldaVio.Automation;

/// <summary>
/// Running steps: perform drives a window or area to set up what is captured next, and a
/// recording runs its script against the take's clock while the camera, sketches and captions are
/// booked on the plan.
/// </summary>
internal sealed partial class AutomationService : IDisposable
{
    /// <summary>
    /// The steps of a perform request (or a capture's "before" steps) against their window, area
    /// or display, once the user has allowed the mouse and keyboard.
    /// </summary>
    private async Task<AutomationPerformResult> PerformCoreAsync(
        AutomationRequest request, JsonElement parameters, JsonElement[] steps, CancellationToken cancellation)
    {
        if (steps.Length == 0)
        {
            throw new AutomationAbortException("bad-steps", "perform needs steps: the moves, clicks and typing to do.");
        }

        if (steps.Length > MaximumVideoSteps)
        {
            throw new AutomationAbortException("bad-steps", $"perform takes at most {MaximumVideoSteps} steps.");
        }

        var target = ResolveVideoTarget(parameters);
        EnsureDriveAllowed(await EnsureDriveApprovedAsync(request, target.Label, steps.Length, null).ConfigureAwait(false));
        target = await PrepareVideoTargetAsync(target, cancellation).ConfigureAwait(false);
        var input = new AutomationInput(target.Bounds, ReadSpeed(parameters));
        // Nothing is recorded, so the plan only keeps the steps' own bookings honest.
        var plan = new MotionPlan(target.Bounds, ReadColor(parameters, "color"));
        var clock = Stopwatch.StartNew();
        var ran = await RunStepsAsync(steps, input, plan, target.Bounds, () => clock.Elapsed.Ticks, null, cancellation).ConfigureAwait(false);
        return new AutomationPerformResult(
            ran,
            Rect(target.Bounds),
            target.Window is null ? null : Describe(target.Window, DisplayEnumerator.GetDisplays()));
    }

    /// <summary>
    /// The script of a take, timed by the recording's own clock. A stop (the user's, a step that
    /// cannot be done, or the take ending first) throws the take away before it is reported.
    /// </summary>
    private async Task<List<AutomationVideoStep>> RunScriptAsync(
        JsonElement[] steps,
        JsonElement parameters,
        VideoTarget target,
        RecordingControl control,
        Task<RecordingResult> recording,
        MotionPlan plan,
        string rawPath,
        CancellationToken cancellation)
    {
        var input = new AutomationInput(target.Bounds, ReadSpeed(parameters));
        long Now() => control.ActiveElapsed.Ticks;
        try
        {
            var ran = await RunStepsAsync(steps, input, plan, target.Bounds, Now, recording, cancellation).ConfigureAwait(false);
            plan.Finish(Now());
            return ran;
        }
        catch (Exception) when (!recording.IsCompleted || recording.IsCompletedSuccessfully)
        {
            control.RequestDiscard();
            try
            {
                var discarded = await recording.ConfigureAwait(false);
                TryDeleteRecording(string.IsNullOrWhiteSpace(discarded.FilePath) ? rawPath : discarded.FilePath, discarded.TimelinePath);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or OperationCanceledException)
            {
                TryDeleteRecording(rawPath, null);
            }

            throw;
        }
    }

    private async Task<List<AutomationVideoStep>> RunStepsAsync(
        JsonElement[] steps,
        AutomationInput input,
        MotionPlan plan,
        DesktopPhysicalRect bounds,
        Func<long> now,
        Task<RecordingResult>? recording,
        CancellationToken cancellation)
    {
        var ran = new List<AutomationVideoStep>(steps.Length);
        for (var index = 0; index < steps.Length; index++)
        {
            if (recording is { IsCompleted: true })
            {
                throw new AutomationAbortException("record-failed", $"The recording ended before step {index + 1}: it reached its time limit or failed. Raise maxSeconds or split the demo.") { Drove = input.Drove };
            }

            plan.Expect(steps[index]);
            try
            {
                ran.Add(await RunMotionStepAsync(steps[index], index + 1, input, plan, bounds, now, cancellation).ConfigureAwait(false));
            }
            catch (AutomationAbortException abort) when (!abort.Drove && input.Drove)
            {
                throw new AutomationAbortException(abort.Code, $"Step {index + 1}: {abort.Message}") { Drove = true };
            }
        }

        return ran;
    }

    private Task<RecordingResult> RecordTakeAsync(
        RecordingSource source, RecordingOptions options, AppSettings settings, VideoOutput output, RecordingControl control, CancellationToken cancellation) =>
        _recordingCoordinator.RecordSourceAsync(source, options, control, output.RawPath, settings.EditorTheme, cancellation);

    /// <summary>
    /// A text or picture target of a walkthrough step, with the point it was recorded at (in
    /// desktop pixels) to hover over and fall back on.
    /// </summary>
    private static JsonObject Scoped(JsonObject target, WalkthroughPoint? at, WindowDescriptor window)
    {
        if (at is { } point)
        {
            target["x"] = window.CaptureBounds.Left + point.X;
            target["y"] = window.CaptureBounds.Top + point.Y;
        }

        return target;
    }

    /// <summary>A walkthrough point, relative to its window, as a point target in desktop pixels; null without one.</summary>
    private static JsonObject? Target(WalkthroughPoint? at, WindowDescriptor window) => at is { } point
        ? new JsonObject { ["x"] = window.CaptureBounds.Left + point.X, ["y"] = window.CaptureBounds.Top + point.Y }
        : null;

    private sealed partial class MotionPlan
    {
        private (JsonElement Step, string Action)? _pendingSketch;

        /// <summary>The step about to run, whose sketch is drawn when the step reaches its target.</summary>
        public void Expect(JsonElement step) => _pendingSketch = (step, ReadStepAction(step));

        /// <summary>Books the running step's sketch at the moment it is drawn, once; null when it has none.</summary>
        public string? TakeSketch(AutomationFindMatch? target, long at)
        {
            if (_pendingSketch is not { } pending)
            {
                return null;
            }

            _pendingSketch = null;
            return BookSketch(pending.Step, pending.Action, target, at);
        }
    }
}
