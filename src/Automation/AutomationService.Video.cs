/*
 * Handles a record_video automation request. It works out where the finished video and its side
 * files go and what area of the desktop to record, then checks a window target again just before
 * recording. It runs each scripted step against the live screen and exports the recording through
 * the editor's exporter. ResolveVideoOutput and ResolveVideoTarget read the request parameters
 * into VideoOutput and VideoTarget. PrepareVideoTargetAsync and ResolveRecordingSourceAsync turn a
 * VideoTarget into a RecordingSource. RunMotionStepAsync dispatches each step and books its zoom,
 * caption and sketch on the shared MotionPlan, using timestamps from the supplied clock. Every
 * refusal is raised as an AutomationAbortException carrying a short code such as bad-path or
 * bad-step.
 */
using System.Collections.Generic;
using System.Linq;

namespace GaldaVio.Automation;

internal sealed partial class AutomationService
{
    // Turns a record_video request into where the file goes, and refuses a
    // bad "device" request before a frame exists.
    private VideoOutput ResolveVideoOutput(
        System.Text.Json.JsonElement parameters
    )
    {
        // Only the error from AutomationDevice.Read is used here, and the value it reads is
        // dropped. A bad device therefore aborts with bad-device before format or path are even
        // looked at.
        string? deviceError;
        AutomationDevice.Read(parameters, out deviceError);
        if (deviceError is not null)
        {
            throw new AutomationAbortException("bad-device", deviceError);
        }
        // A missing format means mp4. The value is trimmed and lowercased, so " GIF " becomes
        // "gif". This same lowercase string is later used as the file extension that gets
        // appended.
        string format = (ReadString(parameters, "format") ?? "mp4")
            .Trim()
            .ToLowerInvariant();
        // Only the three known formats map to a container; any other string aborts with bad-format
        // before a path is built.
        GaldaVio.Windows.RecordingExportContainer container = format switch
        {
            "mp4" => GaldaVio.Windows.RecordingExportContainer.Mp4,
            "gif" => GaldaVio.Windows.RecordingExportContainer.Gif,
            "webm" => GaldaVio.Windows.RecordingExportContainer.Webm,
            _ => throw new AutomationAbortException(
                "bad-format",
                "format must be mp4, gif or webm."),
        };
        // The optional codec string is handed to WithCodec together with the container, and the
        // container that comes back replaces the one chosen above. A missing codec passes null.
        container = GaldaVio.Windows.RecordingExportContainers.WithCodec(
            container,
            ReadString(parameters, "codec"));

        string? folder = ReadString(parameters, "folder");
        string? name = ReadString(parameters, "name");
        string? path = ReadString(parameters, "path");
        string resolved;
        try
        {
            // An explicit path wins and is used as given. Otherwise the folder (or the output
            // directory when the folder is blank) is combined with the name, falling back to
            // "GaldaVio_" plus the local time formatted as yyyyMMdd_HHmmss. Only the name goes
            // through SanitizeFileName; folder and path do not.
            string chosen = string.IsNullOrWhiteSpace(path)
                ? System.IO.Path.Combine(
                    string.IsNullOrWhiteSpace(folder) ? _paths.OutputDirectory : folder,
                    SanitizeFileName(
                        string.IsNullOrWhiteSpace(name)
                            ? "GaldaVio_" +
                                System.DateTime.Now.ToString(
                                    "yyyyMMdd_HHmmss",
                                    System.Globalization.CultureInfo.InvariantCulture)
                            : name))
                : path!;
            // GetFullPath makes a relative path absolute against the process's current directory.
            // The exceptions caught below are the ones it and Path.Combine raise for malformed
            // input, and they all become bad-path.
            resolved = System.IO.Path.GetFullPath(chosen);
        }
        catch (System.Exception error) when (
            error is System.ArgumentException
                or System.NotSupportedException
                or System.IO.PathTooLongException
        )
        {
            throw new AutomationAbortException(
                "bad-path",
                "The output path is not a valid Windows path.");
        }
        // The comparison ignores case, so "demo.MP4" is kept as it is and "demo" becomes
        // "demo.mp4". A path ending in another extension is not replaced: "demo.gif" with format
        // mp4 becomes "demo.gif.mp4".
        if (!resolved.EndsWith("." + format, System.StringComparison.OrdinalIgnoreCase))
        {
            resolved += "." + format;
        }
        // This is a plain prefix test on the full path. With the system folder at "C:\Windows",
        // the path "C:\Windows\Temp\a.mp4" is refused. The check is skipped when the folder lookup
        // returns an empty string.
        string windows = System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.Windows);
        if (!string.IsNullOrEmpty(windows) &&
            resolved.StartsWith(windows, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new AutomationAbortException(
                "bad-path",
                "GaldaVio Pro does not write into the Windows folder.");
        }
        // The stem names the sibling files. For example, "D:\out\demo.mp4" gives "D:\out\demo
        // (source).mp4" and "D:\out\demo.galdavio-video".
        string stem = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(resolved)!,
            System.IO.Path.GetFileNameWithoutExtension(resolved));
        // The raw recording goes to the output folder under a unique name and
        // is only the source the finished file is exported from.
        string raw = System.IO.Path.Combine(
            _paths.OutputDirectory,
            "GaldaVio Recording automation " + System.Guid.NewGuid().ToString("N") + ".mp4");

        // ReadBool is tri-state here. Only an explicit "project": false drops the source copy path
        // (null); a missing value or true both keep it as the stem plus " (source).mp4".
        System.Nullable<bool> keep = ReadBool(parameters, "project");
        return new VideoOutput(
            resolved,
            stem,
            raw,
            keep == false ? null : stem + " (source).mp4",
            format,
            container);
    }

    // What to record. Precedence is the one for one-shot captures: window,
    // then an explicit region, then the display called, by default the
    // primary one.
    private static VideoTarget ResolveVideoTarget(System.Text.Json.JsonElement parameters)
    {
        // The displays are read once and serve both the window lookup and the display choice
        // below.
        System.Collections.Generic.IReadOnlyList<GaldaVio.Core.DisplayDescriptor> displays =
            GaldaVio.Windows.DisplayEnumerator.GetDisplays();
        // A handle or a non-blank title selects the window branch even when region or display
        // parameters are also present.
        if (ReadLong(parameters, "handle") is not null ||
            !string.IsNullOrWhiteSpace(ReadString(parameters, "title")))
        {
            // The unchecked cast keeps the conversion from throwing in a checked context. The id
            // is passed to GetEligibleWindows along with the displays.
            uint ownProcess = unchecked((uint)System.Environment.ProcessId);
            GaldaVio.Core.WindowDescriptor window = FindWindow(
                GaldaVio.Windows.WindowEnumerator.GetEligibleWindows(displays, ownProcess),
                parameters)
                ?? throw new AutomationAbortException(
                    "window-not-found",
                    "No visible window matched. Call list_windows and pass a handle or an exact title.");
            return new VideoTarget(
                window,
                null,
                window.CaptureBounds,
                "the window “" + window.Title + "”");
        }
        // All four numbers must be present and width and height must be positive; x and y may be
        // negative. For x=100, y=50, width=640, height=480 the rectangle is (100, 50, 740, 530).
        // The checked additions throw OverflowException rather than wrap, for example when x is
        // near int.MaxValue.
        if (ReadInt(parameters, "width") is int width &&
            width > 0 &&
            ReadInt(parameters, "height") is int height &&
            height > 0 &&
            ReadInt(parameters, "x") is int left &&
            ReadInt(parameters, "y") is int top)
        {
            // No display check here: a region may span several screens.
            return new VideoTarget(
                null,
                null,
                new GaldaVio.Core.DesktopPhysicalRect(left, top, checked(left + width), checked(top + height)),
                "an area of " + width + " × " + height + " pixels");
        }
        // displayIndex is 1-based. A missing, zero, negative or too-large index falls back to the
        // primary display, and then to the first display. Indexing displays[0] throws if the
        // enumeration returns no displays.
        int? displayIndex = ReadInt(parameters, "displayIndex");
        GaldaVio.Core.DisplayDescriptor target = displayIndex is int wanted && wanted >= 1 &&
            wanted <= displays.Count
                ? displays[wanted - 1]
                : displays.FirstOrDefault(item => item.IsPrimary) ?? displays[0];
        // The label number is the display's 1-based position in the enumerated list. For example,
        // the second display is reported as "display 2".
        return new VideoTarget(
            null,
            target,
            target.PhysicalBounds,
            "display " + (System.Linq.Enumerable.ToList(displays).IndexOf(target) + 1));
    }

    // Treats a window target as a living thing: it is moved to the front and
    // must still be an eligible window before recording starts.
    private static async System.Threading.Tasks.Task<VideoTarget> PrepareVideoTargetAsync(
        VideoTarget target,
        System.Threading.CancellationToken cancellation)
    {
        // Region and display targets only get a size check. An area narrower or shorter than 16
        // pixels aborts with bad-region.
        if (target.Window is not { } windowTarget)
        {
            if (target.Bounds.Width < 16 || target.Bounds.Height < 16)
            {
                throw new AutomationAbortException(
                    "bad-region",
                    "The area to record is too small (or off every display).");
            }
            return target;
        }
        // The window is raised before its bounds are read again, so the recorded area reflects
        // where the window sits once it is in front.
        AutomationInput.BringToFront(windowTarget.Handle);
        // Give the window time to come to the front before it is looked up again.
        await System.Threading.Tasks.Task.Delay(300, cancellation).ConfigureAwait(false);
        // The window list is enumerated again and the same handle is looked up. A window that
        // closed or stopped being eligible during the 300 ms wait is no longer found.
        uint ownProcess = unchecked((uint)System.Environment.ProcessId);
        GaldaVio.Core.WindowDescriptor? live =
            GaldaVio.Windows.WindowEnumerator.GetEligibleWindows(
                GaldaVio.Windows.DisplayEnumerator.GetDisplays(), ownProcess)
                .FirstOrDefault(candidate => candidate.Handle == windowTarget.Handle);
        if (live is null)
        {
            throw new AutomationAbortException(
                "window-not-found",
                "The window closed or hid before the recording could start.");
        }
        // The fresh descriptor replaces the stale one, and the bounds are limited to the window's
        // own display by Intersect. A window partly off its display is recorded only where it
        // meets that display.
        target = target with
        {
            Window = live,
            Bounds = live.CaptureBounds.Intersect(live.Display.PhysicalBounds),
        };
        // The size rule is applied again after clipping, because a window pushed mostly off its
        // display can shrink below 16 pixels here.
        if (target.Bounds.Width < 16 || target.Bounds.Height < 16)
        {
            throw new AutomationAbortException(
                "bad-region",
                "The area to record is too small (or off every display).");
        }
        return target;
    }

    // A display is recorded as a display; any other target as an area of the
    // desktop.
    private async System.Threading.Tasks.Task<GaldaVio.Core.RecordingSource> ResolveRecordingSourceAsync(
        VideoTarget target,
        System.Threading.CancellationToken cancellation
    )
    {
        // Only a display target carries a Display, so window and region targets both go through
        // the area path with their bounds.
        if (target.Display is { } display)
        {
            return new GaldaVio.Core.RecordingSource(
                GaldaVio.Core.RecordingSourceKind.Display,
                display,
                display.MonitorHandle,
                display.PhysicalBounds,
                null,
                null);
        }
        (GaldaVio.Core.RecordingSource? source, GaldaVio.Core.RecordingResult? failure) =
            await _recordingCoordinator.ResolveAreaSourceAsync(target.Bounds, cancellation)
                .ConfigureAwait(false);
        // The coordinator's own detail code and message are passed on when it reports a failure.
        // The generic record-failed text is used only when it returns neither a source nor a
        // failure.
        return source ?? throw new AutomationAbortException(
            failure?.DetailCode ?? "record-failed",
            failure?.Message ?? "The area could not be prepared for recording.");
    }

    // Waits until the session has really started. A recording that ends
    // before that reports its own failure.
    private static async System.Threading.Tasks.Task WaitForRecordingStartAsync(
        GaldaVio.Core.RecordingControl control,
        System.Threading.Tasks.Task<GaldaVio.Core.RecordingResult> recording,
        System.Threading.CancellationToken cancellation
    )
    {
        // The loop polls every 20 ms until the control reports some active time or the recording
        // task finishes. Cancellation surfaces from Task.Delay as an OperationCanceledException.
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        while (control.ActiveElapsed <= System.TimeSpan.Zero && !recording.IsCompleted)
        {
            // After 15 seconds the session is told to discard and is awaited to its end before the
            // abort is raised. This way no recording keeps running behind the failed request.
            if (clock.Elapsed > System.TimeSpan.FromSeconds(15))
            {
                control.RequestDiscard();
                await recording.ConfigureAwait(false);
                throw new AutomationAbortException(
                    "record-failed",
                    "The recording did not start within 15 seconds.");
            }
            await System.Threading.Tasks.Task.Delay(20, cancellation).ConfigureAwait(false);
        }
        // A task that finished before any active time is treated as a failure whatever it
        // returned. Its DetailCode (or record-failed) and its Message become the abort.
        if (recording.IsCompleted)
        {
            GaldaVio.Core.RecordingResult failed = await recording.ConfigureAwait(false);
            throw new AutomationAbortException(failed.DetailCode ?? "record-failed", failed.Message);
        }
    }

    /// <summary>
    /// Builds the edit from the recording and the motion plan, exports it to the output path, and
    /// saves a project file only after a successful export. It then reports what was produced.
    /// zoomMode comes out of BuildVideoEdit and is returned unchanged in the result.
    /// </summary>
    private async System.Threading.Tasks.Task<AutomationVideoResult> ExportVideoAsync(
        GaldaVio.Core.RecordingResult recorded,
        System.Text.Json.JsonElement parameters,
        MotionPlan plan,
        GaldaVio.Core.AppSettings settings,
        VideoOutput output,
        VideoTarget target,
        System.Collections.Generic.List<AutomationVideoStep> ran,
        System.Threading.CancellationToken cancellation
    )
    {
        // The recording is exported through the editor's exporter, with the
        // edit built for this script.
        GaldaVio.Core.RecordingEditState state = BuildVideoEdit(
            recorded,
            parameters,
            plan,
            settings,
            out string zoomMode);
        // WebM becomes WebM with alpha when the project has transparency.
        GaldaVio.Windows.RecordingExportContainer container =
            output.Container == GaldaVio.Windows.RecordingExportContainer.Webm &&
                GaldaVio.Windows.RecordingExportContainers.ProjectHasAlpha(state)
                ? GaldaVio.Windows.RecordingExportContainer.WebmAlpha
                : output.Container;
        // The nulls are left for arguments this request does not use. The container chosen above,
        // including WebmAlpha, decides the encoding.
        GaldaVio.Core.RecordingEditExportResult exported =
            await GaldaVio.Windows.MediaFoundationRecordingExportSession.ExportWithProgressAsync(
                    state,
                    output.Path,
                    null,
                    container,
                    null,
                    cancellation)
                .ConfigureAwait(false);
        // A failed export aborts with the exporter's detail code, or export-failed. No project
        // file is written in that case.
        if (!exported.Succeeded)
        {
            throw new AutomationAbortException(
                exported.DetailCode ?? "export-failed",
                exported.Message);
        }
        string? projectPath = null;
        if (output.KeepProject)
        {
            // The project file shares the stem of the output, so it lands in the output's folder
            // whatever that folder is.
            projectPath = output.Stem + ".galdavio-video";
            await GaldaVio.Core.RecordingEditProjectStore.SaveAsync(
                state,
                projectPath,
                cancellation).ConfigureAwait(false);
        }
        // The duration is the trimmed length converted from 100-nanosecond units to milliseconds:
        // 50_000_000 becomes 5000. The camera segment count is 0 when the camera track is off. The
        // raw recording's path is reported only when the project is kept. The window description
        // re-enumerates displays, so it reflects the current layout.
        return new AutomationVideoResult(
            output.Path,
            output.Format,
            state.Trim.Duration100Nanoseconds / 10_000,
            recorded.Width,
            recorded.Height,
            Rect(target.Bounds),
            zoomMode,
            state.CameraTrack.Enabled
                ? state.CameraTrack.BuildSegments(state.Source.Duration100Nanoseconds).Count
                : 0,
            state.RegionEffects.Count,
            state.Captions.Count,
            ran,
            projectPath,
            output.KeepProject ? recorded.FilePath : null,
            target.Window is null
                ? null
                : Describe(target.Window, GaldaVio.Windows.DisplayEnumerator.GetDisplays()),
            null);
    }

    /// <summary>
    /// Runs one script step and returns what happened. now() is in 100-nanosecond units, which is
    /// why the start time is divided by 10_000 to report milliseconds. started is taken before the
    /// target is searched for, so zoom and caption are booked at the step's start, not at the
    /// moment the target is found.
    /// </summary>
    private async System.Threading.Tasks.Task<AutomationVideoStep> RunMotionStepAsync(
        System.Text.Json.JsonElement step,
        int index,
        AutomationInput input,
        MotionPlan plan,
        GaldaVio.Core.DesktopPhysicalRect bounds,
        System.Func<long> now,
        System.Threading.CancellationToken cancellation
    )
    {
        string action = ReadStepAction(step);
        long started = now();
        AutomationFindMatch? target = null;
        if (TryReadTarget(step, "target", out System.Text.Json.JsonElement targetSpec))
        {
            target = await ResolveLiveTargetAsync(
                targetSpec, step, bounds, input, hover: true, cancellation).ConfigureAwait(false);
        }
        // Zoom and caption are booked at the moment the step starts.
        string? zoom = plan.BookZoom(step, target, started);
        string? caption = plan.BookCaption(step, started);
        string? sketch = null;
        // The ??= means a step takes at most one sketch, at the first call. Each action calls this
        // just before its press or keystroke, so the sketch's time is the moment of action.
        System.Action sketchNow = () => sketch ??= plan.TakeSketch(target, now());
        // The || short-circuits, so the non-pointer actions are tried only when the pointer set
        // does not recognise the action. Neither recognising it means an unknown step.
        bool acted = await PerformPointerStepAsync(
                action,
                step,
                target,
                bounds,
                input,
                sketchNow,
                cancellation).ConfigureAwait(false) ||
            await PerformOtherStepAsync(action, step, target, input, sketchNow, cancellation)
                .ConfigureAwait(false);
        if (!acted)
        {
            throw new AutomationAbortException(
                "bad-step",
                "'" + action + "' is not a step record_video knows " +
                "(move, click, doubleClick, rightClick, drag, type, key, scroll, wait, zoom, sketch, caption).");
        }
        // An explicit afterMs replaces the automatic settle and is clamped to 0..30000 ms.
        // Otherwise click, doubleclick, rightclick, drag, type, key and scroll wait for the screen
        // to go still. The minimum is 250 ms divided by the input speed (125 ms at speed 2), and
        // the cap is 2500 ms.
        if (ReadInt(step, "afterMs") is int settle)
        {
            await input.WaitAsync(System.Math.Clamp(settle, 0, 30_000), cancellation)
                .ConfigureAwait(false);
        }
        else if (action is not "wait" and not "sketch" and not "caption" and not "zoom" and not "move")
        {
            // A press usually changes what is on screen, so the next step waits
            // until the screen settles.
            await WaitForStillAsync(input, (int)(250 / input.Speed), 2500, cancellation)
                .ConfigureAwait(false);
        }
        // Times are reported in milliseconds. The target fields are null when the step had no
        // target.
        return new AutomationVideoStep(
            index,
            action,
            started / 10_000,
            target?.DesktopBounds,
            target?.Text,
            target?.Confidence,
            zoom,
            sketch,
            caption);
    }

    // Everything a recording step can do with a pointer: moving, clicking,
    // double-clicking, right-clicking, dragging and scrolling.
    private async System.Threading.Tasks.Task<bool> PerformPointerStepAsync(
        string action,
        System.Text.Json.JsonElement step,
        AutomationFindMatch? target,
        GaldaVio.Core.DesktopPhysicalRect bounds,
        AutomationInput input,
        System.Action sketchNow,
        System.Threading.CancellationToken cancellation)
    {
        // Actions arrive lowercased with underscores and hyphens removed, so "doubleClick",
        // "double_click" and "double-click" all reach the "doubleclick" case.
        switch (action)
        {
            case "move":
                // A move without a target aborts with bad-step. durationMs, when given, sets how
                // long the pointer takes to travel.
                await input.MoveToAsync(
                    Center(RequireTarget(target, action)),
                    ReadInt(step, "durationMs"),
                    cancellation).ConfigureAwait(false);
                sketchNow();
                break;
            case "click":
            case "doubleclick":
            case "rightclick":
            {
                // Without a target the click lands wherever the pointer already is.
                if (target is not null)
                {
                    await input.MoveToAsync(
                        Center(target),
                        ReadInt(step, "durationMs"),
                        cancellation).ConfigureAwait(false);
                    // A 120 ms pause separates arriving at the target from pressing the button.
                    await input.WaitAsync(120, cancellation).ConfigureAwait(false);
                }
                sketchNow();
                AutomationInput.MouseButton button = action == "rightclick"
                    ? AutomationInput.MouseButton.Right
                    : AutomationInput.MouseButton.Left;
                await input.ClickAsync(
                    button,
                    action == "doubleclick" ? 2 : 1,
                    cancellation).ConfigureAwait(false);
                break;
            }
            case "drag":
            {
                // A drag needs both a target to pick up from and a "to" spec. The "to" spec is
                // checked first, so a drag missing both reports the missing drop point.
                if (!TryReadTarget(step, "to", out System.Text.Json.JsonElement toSpec))
                {
                    throw new AutomationAbortException(
                        "bad-step",
                        "A drag step needs to: where to drop.");
                }
                // The approach move gets no duration, leaving MoveToAsync's own default. The
                // step's durationMs is kept for the drag itself.
                await input.MoveToAsync(
                    Center(RequireTarget(target, action)),
                    ToNull(),
                    cancellation).ConfigureAwait(false);
                sketchNow();
                // The drop point is resolved only once the pointer is on the start. hover is false
                // so the search never moves the pointer away before the drag begins.
                AutomationFindMatch destination = await ResolveLiveTargetAsync(
                    toSpec,
                    step,
                    bounds,
                    input,
                    hover: false,
                    cancellation).ConfigureAwait(false);
                await input.DragToAsync(
                    Center(destination),
                    ReadInt(step, "durationMs"),
                    cancellation).ConfigureAwait(false);
                break;
            }
            case "scroll":
            {
                if (target is not null)
                {
                    await input.MoveToAsync(
                        Center(target),
                        ReadInt(step, "durationMs"),
                        cancellation).ConfigureAwait(false);
                }
                sketchNow();
                // A missing amount scrolls by 3.
                await input.ScrollAsync(ReadInt(step, "amount") ?? 3, cancellation)
                    .ConfigureAwait(false);
                break;
            }
            default:
                // Returning false rather than throwing lets the caller try the non-pointer actions
                // next.
                return false;
        }
        return true;

        // Gives a typed null int? for the approach move's duration.
        static int? ToNull() => null;
    }

    private static async System.Threading.Tasks.Task<bool> PerformOtherStepAsync(
        string action,
        System.Text.Json.JsonElement step,
        AutomationFindMatch? target,
        AutomationInput input,
        System.Action sketchNow,
        System.Threading.CancellationToken cancellation
    )
    {
        switch (action)
        {
            case "type":
            {
                string? text = ReadString(step, "text");
                // An empty or missing text aborts, but whitespace-only text is typed. The key step
                // below refuses whitespace as well.
                if (string.IsNullOrEmpty(text))
                {
                    throw new AutomationAbortException("bad-step", "A type step needs text.");
                }
                // With a target, the field is clicked first to give it focus, after a 100 ms pause
                // on arrival. Without one, the text goes to whatever has focus.
                if (target is not null)
                {
                    await input.MoveToAsync(
                        Center(target),
                        ReadInt(step, "durationMs"),
                        cancellation).ConfigureAwait(false);
                    await input.WaitAsync(100, cancellation).ConfigureAwait(false);
                    await input.ClickAsync(
                        AutomationInput.MouseButton.Left, 1, cancellation).ConfigureAwait(false);
                }
                sketchNow();
                await input.TypeAsync(text, ReadInt(step, "perCharacterMs"), cancellation)
                    .ConfigureAwait(false);
                break;
            }
            case "key":
            {
                // "keys" is read first and "text" is the fallback, so either name works for the
                // chord.
                string? chord = ReadString(step, "keys") ?? ReadString(step, "text");
                if (string.IsNullOrWhiteSpace(chord))
                {
                    throw new AutomationAbortException(
                        "bad-step",
                        "A key step needs keys, such as \"ctrl+s\" or \"enter\".");
                }
                sketchNow();
                await input.PressAsync(chord, cancellation).ConfigureAwait(false);
                break;
            }
            case "wait":
                // "ms" wins over "durationMs"; with neither the wait is 1000 ms. Any value is
                // clamped to 0..60000.
                await input.WaitAsync(
                    System.Math.Clamp(ReadInt(step, "ms") ?? ReadInt(step, "durationMs") ?? 1000, 0, 60_000),
                    cancellation).ConfigureAwait(false);
                break;
            case "sketch":
                // A sketch step does nothing but mark its target, so a missing target aborts with
                // bad-step.
                _ = RequireTarget(target, action);
                sketchNow();
                break;
            case "caption" or "zoom":
                // Captions and zooms are booked before the step runs; here the
                // step only holds for its duration.
                sketchNow();
                // The hold is durationMs clamped to 0..30000, and is 0 when missing, so the step
                // returns at once.
                await input.WaitAsync(
                    System.Math.Clamp(ReadInt(step, "durationMs") ?? 0, 0, 30_000),
                    cancellation).ConfigureAwait(false);
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// "action" is read first, with "type" as the fallback name. For example "Double_Click" becomes
    /// "doubleclick". A step with neither gives an empty string, which no case matches, so it
    /// aborts as an unknown step.
    /// </summary>
    private static string ReadStepAction(System.Text.Json.JsonElement step)
    {
        return (ReadString(step, "action") ?? ReadString(step, "type") ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Replace("_", string.Empty, System.StringComparison.Ordinal)
            .Replace("-", string.Empty, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns a missing target into a bad-step abort naming the action.
    /// </summary>
    private static AutomationFindMatch RequireTarget(AutomationFindMatch? target, string action)
    {
        return target ?? throw new AutomationAbortException(
            "bad-step",
            "A " + action + " step needs a target: { query } or { x, y } in desktop pixels.");
    }

    /// <summary>
    /// Integer division rounds the half sizes down. Bounds at (10, 20) sized 101 × 51 give the
    /// point (60, 45).
    /// </summary>
    private static GaldaVio.Core.DesktopPhysicalPoint Center(AutomationFindMatch match)
    {
        return new GaldaVio.Core.DesktopPhysicalPoint(
            match.DesktopBounds.X + match.DesktopBounds.Width / 2,
            match.DesktopBounds.Y + match.DesktopBounds.Height / 2);
    }

    /// <summary>
    /// Only a string or an object counts as a target spec. A number, array or null under the name,
    /// or a step that is not an object, reads as no target at all.
    /// </summary>
    private static bool TryReadTarget(
        System.Text.Json.JsonElement step,
        string name,
        out System.Text.Json.JsonElement spec)
    {
        spec = default;
        if (step.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !step.TryGetProperty(name, out System.Text.Json.JsonElement value))
        {
            return false;
        }
        if (value.ValueKind == System.Text.Json.JsonValueKind.String ||
            value.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            spec = value;
            return true;
        }
        return false;
    }

    // Waits until consecutive frames stop changing, so the next step does not
    // overtake an animation it never saw.
    private async System.Threading.Tasks.Task WaitForStillAsync(
        AutomationInput input,
        int minimumMs,
        int maximumMs,
        System.Threading.CancellationToken cancellation
    )
    {
        // The clock starts before the minimum wait, so the maximum covers the whole call. Any
        // failed capture ends the wait at once instead of blocking the script.
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        await input.WaitAsync(minimumMs, cancellation).ConfigureAwait(false);
        int[]? previous = null;
        while (clock.ElapsedMilliseconds < maximumMs)
        {
            GaldaVio.App.AreaFrameResult outcome = await _areaCoordinator.AcquireFrameAsync(
                    input.SearchBounds(),
                    cancellation,
                    GaldaVio.Core.AreaPickerPurpose.Pixels)
                .ConfigureAwait(false);
            if (outcome.Kind != GaldaVio.Core.CaptureResultKind.Succeeded ||
                outcome.Frame is null)
            {
                return;
            }
            // The first frame only sets the baseline. From the second frame on, a mean absolute
            // difference under 1.5 grey levels across the sampled points counts as still.
            int[] signature = Signature(outcome.Frame);
            if (previous is not null && previous.Length == signature.Length)
            {
                double change = System.Linq.Enumerable.Average(
                    System.Linq.Enumerable.Zip(previous, signature, (a, b) => System.Math.Abs(a - b)));
                if (change < 1.5)
                {
                    return;
                }
            }
            previous = signature;
            // Frames are compared about every 100 ms plus capture time until stillness or the
            // maximum.
            await input.WaitAsync(100, cancellation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reduces a frame to a 48 × 30 grid of grey levels, each the mean of the B, G and R bytes at a
    /// cell centre. On a 960-pixel-wide frame, column 0 samples x = 10 and column 47 samples x =
    /// 950. Offsets treat each row as exactly Width × 4 bytes.
    /// </summary>
    private static int[] Signature(GaldaVio.Core.AcquiredFrame frame)
    {
        const int columns = 48;
        const int rows = 30;
        int[] sample = new int[columns * rows];
        System.ReadOnlySpan<byte> pixels = frame.BgraPixels.Span;
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                int x = (int)((column + 0.5) * frame.Width / columns);
                int offset = ((int)((row + 0.5) * frame.Height / rows) * frame.Width + x) * 4;
                sample[row * columns + column] = (pixels[offset] + pixels[offset + 1] + pixels[offset + 2]) / 3;
            }
        }
        return sample;
    }

    /// <summary>
    /// Looks for an image on screen by edge matching, retrying until timeoutMs. It prefers matches
    /// near a recorded x/y and can hover that point once to reveal the control. When nothing covers
    /// the spot in time, it falls back to an off-spot match or to the recorded point.
    /// </summary>
    private async System.Threading.Tasks.Task<AutomationFindMatch> FindPictureAsync(
        string path,
        System.Text.Json.JsonElement spec,
        System.Text.Json.JsonElement step,
        GaldaVio.Core.DesktopPhysicalRect bounds,
        AutomationInput input,
        bool hover,
        System.Threading.CancellationToken cancellation)
    {
        ImageTemplate.Grey picture;
        try
        {
            // The picture is turned into edges once, up front. A load failure of the listed kinds
            // aborts with bad-step naming the path.
            picture = ImageTemplate.Load(path).Edges();
        }
        catch (System.Exception error) when (error is
            System.ArgumentException or System.IO.IOException or
                System.Runtime.InteropServices.ExternalException)
        {
            throw new AutomationAbortException("bad-step", "The picture target " + path + " could not be read.");
        }
        // Both x and y must be present for a recorded position; either one alone is ignored.
        int? recordedX = ReadInt(spec, "x");
        int? recordedY = ReadInt(spec, "y");
        GaldaVio.Core.DesktopPhysicalPoint? expected = recordedX is not null && recordedY is not null
            ? new GaldaVio.Core.DesktopPhysicalPoint(recordedX.GetValueOrDefault(), recordedY.GetValueOrDefault())
            : null;
        // A missing timeoutMs gives 4000 ms, and any value is clamped to 0..30000.
        int timeout = System.Math.Clamp(ReadInt(step, "timeoutMs") ?? 4000, 0, 30_000);
        // Hovering is a fallback for pictures whose resting state is invisible
        // — toolbar buttons, icon-only controls. It needs a recorded position.
        bool canHover = hover && expected is not null;
        bool hovered = false;
        AutomationFindMatch? elsewhere = null;
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            // Checked on every pass, so an abort interrupts a long search between captures.
            input.CheckAbort(cancellation);
            GaldaVio.App.AreaFrameResult outcome = await _areaCoordinator.AcquireFrameAsync(
                    input.SearchBounds(),
                    cancellation,
                    GaldaVio.Core.AreaPickerPurpose.Pixels)
                .ConfigureAwait(false);
            if (outcome.Kind == GaldaVio.Core.CaptureResultKind.Succeeded &&
                outcome.Frame is { } capture)
            {
                // Edges are compared rather than colours, and the search runs
                // off the calling thread.
                IReadOnlyList<(int x, int y, double score)> found =
                    await System.Threading.Tasks.Task.Run(
                        () => ImageTemplate.Find(ImageTemplate.FromFrame(capture).Edges(), picture, 0.6, 8),
                        cancellation).ConfigureAwait(false);
                // With a recorded position, candidates whose centre lies more than 250 pixels from
                // it on either axis are dropped.
                if (expected is { } near)
                {
                    found = [.. found.Where(match =>
                        System.Math.Abs(capture.CapturedBounds.Left + match.x + picture.Width / 2 - near.X) <= 250 &&
                        System.Math.Abs(capture.CapturedBounds.Top + match.y + picture.Height / 2 - near.Y) <= 250)];
                }
                if (found.Count > 0)
                {
                    // found[0] is taken as the best score. Candidates within 0.03 of it count as
                    // ties and are ordered by squared distance of their centre from the recorded
                    // point. For scores 0.91, 0.89 and 0.80, the first two remain. Without a
                    // position every key is 0, so the first tie wins.
                    double best = found[0].score;
                    (int x, int y, double score) = found
                        .Where(match => match.score >= best - 0.03)
                        .OrderBy(match => expected is { } point
                            ? System.Math.Pow(capture.CapturedBounds.Left + match.x + picture.Width / 2 - point.X, 2) +
                                System.Math.Pow(capture.CapturedBounds.Top + match.y + picture.Height / 2 - point.Y, 2)
                            : 0d)
                        .First();
                    // local is relative to the captured area. The desktop rectangle adds the
                    // capture's left and top.
                    AutomationRect local = new(x, y, picture.Width, picture.Height);
                    AutomationFindMatch match = new(
                        "",
                        System.Math.Round(score, 3),
                        local,
                        new AutomationRect(
                            capture.CapturedBounds.Left + x,
                            capture.CapturedBounds.Top + y,
                            picture.Width,
                            picture.Height),
                        "image");
                    // The match is returned at once unless hovering is still possible and the
                    // match does not cover the recorded point. In that case it is kept as a
                    // fallback and the search goes on.
                    if (!canHover || hovered || Covers(match, expected!.Value))
                    {
                        return match;
                    }
                    elsewhere = match;
                }
            }
            // The timeout is checked after each attempt, so even a timeout of 0 gets one capture
            // and search.
            if (clock.ElapsedMilliseconds >= timeout)
            {
                break;
            }
            // Hovering happens once, either as soon as an off-spot match appears or after
            // HoverAfterMs. The fallback is cleared so matches after the hover are judged again.
            // Without a hover, the next capture comes 350 ms later.
            if (canHover && !hovered &&
                (elsewhere is not null || clock.ElapsedMilliseconds >= HoverAfterMs))
            {
                hovered = true;
                elsewhere = null;
                await HoverAsync(input, expected!.Value, cancellation).ConfigureAwait(false);
            }
            else
            {
                await input.WaitAsync(350, cancellation).ConfigureAwait(false);
            }
        }
        // A match away from the recorded position is still better than none;
        // failing that, the recorded position itself is used.
        if (elsewhere is not null)
        {
            // An off-spot match survives only when the hover never took place; after a hover, the
            // fallback is whatever the later captures found.
            return elsewhere;
        }
        if (expected is { } where)
        {
            // With no match at all, the recorded point itself becomes the target through
            // RecordedPoint, inside the recording bounds.
            return RecordedPoint(where, bounds);
        }
        // Only a picture with no match and no recorded position ends in target-not-found.
        throw new AutomationAbortException("target-not-found", "The picture was not found on screen.");
    }

    // A target with an image is looked for as a picture; anything else as
    // text or a point.
    private System.Threading.Tasks.Task<AutomationFindMatch> ResolveLiveTargetAsync(
        System.Text.Json.JsonElement spec,
        System.Text.Json.JsonElement step,
        GaldaVio.Core.DesktopPhysicalRect bounds,
        AutomationInput input,
        bool hover,
        System.Threading.CancellationToken cancellation)
    {
        // Only an object with a non-empty "image" string is searched for as a picture. String
        // specs and objects without an image go to text or point resolution, with the same hover
        // flag.
        if (spec.ValueKind == System.Text.Json.JsonValueKind.Object &&
            ReadString(spec, "image") is { Length: > 0 } picture)
        {
            return FindPictureAsync(picture, spec, step, bounds, input, hover, cancellation);
        }
        return ResolveTextTargetAsync(spec, step, bounds, input, hover, cancellation);
    }
}
