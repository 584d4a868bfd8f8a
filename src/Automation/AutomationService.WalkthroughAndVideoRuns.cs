/*
 * Turns a rehearsed walkthrough into a record_video request, records it, and can write an article
 * beside the take. PerformWalkthroughCoreAsync loads the script, finds the window it was rehearsed
 * in, and builds a JSON document of video steps. It merges the caller's overrides into that
 * document, pins the window handle, and hands it to RecordVideoCoreAsync. That method validates
 * the steps, gets the drive approved, and records on a background task while the script runs, then
 * exports the take. PublishAsync and ReadAgainAsync are separate helpers for sequence manifests
 * and a second text-recognition pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using GaldaVio.Core;
using Path = System.IO.Path;

namespace GaldaVio.Automation;

internal sealed partial class AutomationService : IDisposable
{
    /// <summary>
    /// Records the walkthrough at <paramref name="scriptPath"/> against the window it was rehearsed in,
    /// and writes its article beside the take unless the overrides turn that off.
    /// </summary>
    private async Task<AutomationVideoResult> PerformWalkthroughCoreAsync(AutomationRequest request, string scriptPath, JsonElement overrides, CancellationToken cancellation)
    {
        // Declared outside the try so that only read failures (IO, JSON or access) become
        // bad-walkthrough; any other exception propagates unchanged.
        WalkthroughScript script;

        try
        {
            script = LoadWalkthrough(scriptPath);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            throw new AutomationAbortException("bad-walkthrough", $"The walkthrough could not be read: {ex.Message}");
        }

        // A null script and a script with zero steps both abort with the same code.
        if (script is null || script.Steps.Count == 0)
        {
            throw new AutomationAbortException("bad-walkthrough", "The walkthrough has no steps.");
        }

        // Only a window matching the script's process and title is used; without it there is
        // nothing to replay against.
        var window = FindWalkthroughWindow(script)
            ?? throw new AutomationAbortException(
                "window-not-found",
                $"Open {script.ProcessName} (“{script.WindowTitle}”) where the rehearsal started, then perform it again.");

        // Steps are resolved against the script's folder, and the take is named after the script
        // plus TakeSuffix. The 600 maxSeconds is later clamped into 10..900 by
        // RecordVideoCoreAsync.
        var folder = Path.GetDirectoryName(Path.GetFullPath(scriptPath));
        var document = new JsonObject
        {
            ["steps"] = new JsonArray(script.Steps.Select(step => (JsonNode)ToVideoStep(step, window, folder!)).ToArray()),
            ["project"] = true,
            ["folder"] = folder,
            ["name"] = script.Name + TakeSuffix,
            ["speed"] = script.Speed,
            ["maxSeconds"] = 600,
        };

        // Overrides apply only when they form a JSON object. Any key not listed below replaces or
        // adds a document entry: "speed": 2 replaces the script's speed, and "maxSeconds": 2000
        // lands here and is then clamped to 900.
        if (overrides.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in overrides.EnumerateObject())
            {
                switch (property.Name)
                {
                    case "steps" or "width" or "height" or "x" or "y" or "before" or "handle" or
                        "displayIndex" or "title" or "article" or "walkthrough" or "force":
                        // These shape the run, not the take it records.
                        break;
                    default:
                        // Re-parsing the raw text gives the document its own node instead of one
                        // tied to the JsonElement.
                        document[property.Name] = JsonNode.Parse(property.Value.GetRawText());
                        break;
                }
            }
        }

        // The window the walkthrough was recorded against — not whichever one is frontmost now.
        document["handle"] = window.Handle.ToInt64();

        // The `with` copy keeps every other request field and swaps only the method and
        // parameters.
        var forward = request with { Method = "record_video", Params = JsonSerializer.SerializeToElement(document, AutomationJson.Options) };
        var result = await RecordVideoCoreAsync(forward, cancellation).ConfigureAwait(false);

        // The article rides on the take unless the overrides turn it off.
        if (ReadBool(overrides, "article") is false)
        {
            return result;
        }

        return result with { ArticlePath = await WriteArticleAsync(script, result, ArticleWindow.Of(window), overrides, cancellation).ConfigureAwait(false) };
    }

    /// <summary>
    /// Stores the sequence's progress in the job's manifest and writes it out; a manifest that
    /// cannot be written is still kept on the job.
    /// </summary>
    private static async Task<AutomationSequenceManifest> PublishAsync(SequenceJob job, AutomationSequenceStep[] steps, string status, string? note, bool finished = false)
    {
        // The steps are copied so that later changes to the caller's array don't alter the
        // published manifest. A non-finished call resets Finished to null.
        var manifest = job.Manifest with
        {
            Steps = steps.ToArray(),
            Status = status,
            Note = note,
            Finished = finished ? DateTimeOffset.Now : null,
        };
        // Set before writing, so the job reflects progress even when the file cannot be written.
        job.Manifest = manifest;

        try
        {
            // The write ignores cancellation, and IO or access failures are dropped. Any other
            // exception still propagates after job.Manifest has been updated.
            await WriteManifestAsync(manifest, CancellationToken.None).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return manifest;
    }

    /// <summary>
    /// Reads the frame's darkest channel again and adds the lines that read finds to the first
    /// analysis; null when it finds nothing new.
    /// </summary>
    private async Task<CapturedTextAnalysis?> ReadAgainAsync(AcquiredFrame frame, CapturedTextAnalysis first, JsonElement parameters, CancellationToken cancellation)
    {
        var second = await RecognizeAsync(DarkestChannel(frame), parameters, cancellation).ConfigureAwait(false);

        if (second is null)
        {
            return null;
        }

        // Only lines whose exact text is absent from the first read are kept. For example, first
        // {"Save"} and second {"Save","Cancel"} yields first plus "Cancel".
        var added = second.Lines.Where(line => !first.Lines.Any(known => known.Text == line.Text)).ToArray();

        return added.Length != 0
            ? first with { Lines = first.Lines.Concat(added).ToArray() }
            : null;
    }

    /// <summary>
    /// Records the steps of a <c>record_video</c> request: gets the drive approved, prepares the
    /// target, records while the script runs, then exports the take.
    /// </summary>
    private async Task<AutomationVideoResult> RecordVideoCoreAsync(AutomationRequest request, CancellationToken cancellation)
    {
        var parameters = request.Params.GetValueOrDefault();
        var steps = ReadArray(parameters, "steps");

        // Empty and oversized step lists are rejected before approval, so the user is never asked
        // about an impossible run.
        if (steps.Length == 0)
        {
            throw new AutomationAbortException("bad-steps", "record_video needs steps: the moves, clicks and typing to perform while recording.");
        }

        if (steps.Length > MaximumVideoSteps)
        {
            throw new AutomationAbortException("bad-steps", $"record_video takes at most {MaximumVideoSteps} steps; split the demo into several videos.");
        }

        var output = ResolveVideoOutput(parameters);
        // Defaults to 180 seconds and is clamped to 10..900; a request for 5 becomes 10.
        var maxSeconds = Math.Clamp(ReadInt(parameters, "maxSeconds").GetValueOrDefault(180), 10, 900);
        var target = ResolveVideoTarget(parameters);

        // Approval is shown the target label, step count and time limit before any input is
        // driven.
        EnsureDriveAllowed(await EnsureDriveApprovedAsync(request, target.Label, steps.Length, maxSeconds).ConfigureAwait(false));

        target = await PrepareVideoTargetAsync(target, cancellation).ConfigureAwait(false);
        var source = await ResolveRecordingSourceAsync(target, cancellation).ConfigureAwait(false);
        // Bounds come from the resolved recording source, so the cursor check and the motion plan
        // use the captured area.
        target = target with { Bounds = source.PhysicalBounds };

        var settings = _settings.Invoke();
        // The recorder's cap is 30 seconds past the script limit (180 gives 210 s), so the script
        // ends first. System audio is used only when requested, and the webcam is off.
        var options = settings.CreateRecordingOptions() with
        {
            MaximumDuration = TimeSpan.FromSeconds(maxSeconds + 30),
            AudioOptions = ReadBool(parameters, "systemAudio").GetValueOrDefault()
                ? new RecordingAudioOptions(false, null, true, settings.RecordingSystemAudioDeviceId)
                : RecordingAudioOptions.Disabled,
            Webcam = RecordingWebcamOptions.Disabled,
        };

        if (!target.Bounds.Contains(AutomationInput.CursorPosition()))
        {
            // Centers the cursor in the target: left 100 and width 800 puts x at 500.
            AutomationInput.PlaceCursor(target.Bounds.Left + target.Bounds.Width / 2, target.Bounds.Top + target.Bounds.Height / 2);
        }

        var control = new RecordingControl(options.OverlayOptions) { AutomationNote = AutomationNote };
        var recordingTask = Task.Run(() => RecordTakeAsync(source, options, settings, output, control, cancellation), cancellation);

        // Scripted input starts only once recording has begun, so early steps are captured.
        await WaitForRecordingStartAsync(control, recordingTask, cancellation).ConfigureAwait(false);

        var plan = new MotionPlan(target.Bounds, ReadColor(parameters, "color"));
        var performed = await RunScriptAsync(steps, parameters, target, control, recordingTask, plan, output.RawPath, cancellation).ConfigureAwait(false);

        control.RequestStop();
        var recording = await recordingTask.ConfigureAwait(false);

        // The input has already been driven, so the abort is marked Drove even though no file
        // exists.
        if (recording.Kind != CaptureResultKind.Success || string.IsNullOrWhiteSpace(recording.FilePath))
        {
            throw new AutomationAbortException(recording.DetailCode ?? "record-failed", recording.Message) { Drove = true };
        }

        if (output.KeptSourcePath is { } keptSourcePath)
        {
            recording = MoveTake(recording, keptSourcePath);
        }

        try
        {
            return await ExportVideoAsync(recording, parameters, plan, settings, output, target, performed, cancellation).ConfigureAwait(false);
        }
        catch (AutomationAbortException ex) when (!ex.Drove)
        {
            throw new AutomationAbortException(ex.Code, ex.Message) { Drove = true };
        }
        finally
        {
            // Runs after success or failure, deleting the raw recording and timeline unless the
            // project is kept.
            if (!output.KeepProject)
            {
                TryDeleteRecording(recording.FilePath, recording.TimelinePath);
            }
        }
    }
}
