/*
 * Answers status, cancel and recapture calls for sequence runs, lays out caption strips and
 * element captions on captured frames, and hands finished recordings to the editor. Status and
 * cancel first look at the live job held in _job, always read under _sessionSync; when that job
 * does not match the request, status falls back to the manifest on disk via ReadManifestAsync.
 * Recapture reads a finished run from disk, reruns one step through RunStepAsync and writes the
 * whole manifest back with WriteManifestAsync. AddCaptionBands measures captions with
 * MeasureCaption and grows the frame with AddBands. PlaceElementCaption scores candidate spots
 * with Covered against obstacles built by CaptionObstacles.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Automation;

// The shot-list side of the automation channel: a run is a list of steps, each step one
// capture op, written into a run folder and recorded in manifest.json (temp + replace, so
// it's always readable). sequence_status / cancel_sequence / recapture_step keep working
// across host restarts: whatever the host no longer remembers, it reads back from the
// manifest.
internal sealed partial class AutomationService : IDisposable
{
    /// <summary>
    /// Serves the live job when it matches the request; otherwise it reads the named manifest from
    /// disk and summarises it.
    /// </summary>
    private async Task<AutomationResponse> SequenceStatusAsync(AutomationRequest request, CancellationToken cancellation)
    {
        var parameters = request.Params ?? default;
        var runId = ReadString(parameters, "runId");
        var manifestPath = ReadString(parameters, "manifest");

        SequenceJob? job;
        // Takes one snapshot of _job under the lock, so the checks below all use the same job even
        // if StopJob clears the field meanwhile.
        lock (_sessionSync) job = _job;

        // Because && binds tighter than ||, a request with neither runId nor manifest means the
        // current job; otherwise the runId must match or the manifest must resolve to the job's
        // manifest path.
        if (job is not null && (runId is null && manifestPath is null || runId == job.Manifest.RunId || SameManifest(manifestPath, job.ManifestPath)))
        {
            // The long-poll runs before the manifest is read, so the summary reflects whatever the
            // wait saw change.
            await WaitForChangeAsync(job, ReadInt(parameters, "waitMs"), cancellation).ConfigureAwait(false);
            var live = job.Manifest;
            // Current is a position into Steps and is null between steps, so current is reported
            // as null then.
            var current = job.Current is { } position ? live.Steps[position] : null;
            return AutomationResponse.Success(request.Id, Summary(live, job.ManifestPath, current));
        }

        // Without a manifest path there is nothing on disk to fall back to, and the message
        // depends on whether a runId was given.
        if (manifestPath is null) return AutomationResponse.Failure(request.Id, "no-run",
            runId is null
                ? "No run has started since GaldaVio Pro opened; pass manifest to read a run from disk."
                : $"Run {runId} is not the current run; pass its manifest path instead.");

        var (manifest, resolved, error) = await ReadManifestAsync(manifestPath, cancellation).ConfigureAwait(false);
        if (manifest is null) return AutomationResponse.Failure(request.Id, "bad-manifest", error ?? "");
        // A disk manifest still saying running cannot belong to the live job, so it is reported as
        // interrupted. Only the response changes, not the file.
        if (manifest.Status == "running")
            manifest = manifest with { Status = "interrupted", Note = "GaldaVio Pro closed while this run was going; resume_sequence continues it." };
        // ReadManifestAsync returns a path whenever it returns a manifest, so resolved is set
        // here.
        return AutomationResponse.Success(request.Id, Summary(manifest, resolved!, null));
    }

    private static async Task WaitForChangeAsync(SequenceJob job, int? waitMs, CancellationToken cancellation)
    {
        // A bounded long-poll: return when the run writes its next manifest, when it finishes,
        // or when the window (at most 50 seconds) runs out — whichever comes first.
        if (waitMs is not > 0 || !job.IsRunning) return;
        // A change is detected by reference, so only a manifest object replaced on the job ends
        // the wait; an edit made in place would not.
        var seen = job.Manifest;
        // TickCount64 is monotonic, and a waitMs of 120000 is capped to 50000 ms.
        var deadline = Environment.TickCount64 + Math.Min(waitMs.Value, 50_000);
        // Polls every 250 ms. A cancelled token makes Task.Delay throw, and that exception goes
        // out to the caller.
        while (job.IsRunning && ReferenceEquals(job.Manifest, seen) && Environment.TickCount64 < deadline)
            await Task.Delay(250, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a runId it cancels whichever run is going. A job that has already finished counts as
    /// no run.
    /// </summary>
    private AutomationResponse CancelSequence(AutomationRequest request)
    {
        var runId = ReadString(request.Params ?? default, "runId");
        SequenceJob? job;
        lock (_sessionSync) job = _job;
        if (job is null || !job.IsRunning || runId is not null && runId != job.Manifest.RunId)
            return AutomationResponse.Failure(request.Id, "no-run", runId is null ? "No run is going." : $"No run with id {runId} is going.");

        // The current step stops where it can; what's already written stays, and the
        // remaining steps stay pending for resume_sequence.
        job.Stop.Cancel();
        // Replies as soon as Stop is signalled and does not wait for the runner to wind down,
        // hence the cancelling status.
        return AutomationResponse.Success(request.Id, new
        {
            runId = job.Manifest.RunId,
            status = "cancelling",
            note = "The current step stops (a video's take is thrown away); the rest stay pending for resume_sequence.",
        });
    }

    // At most one run is in flight host-wide.
    private AutomationResponse? RunInFlight(AutomationRequest request)
    {
        // The check runs under the same lock that guards _job. A null return means a new run may
        // start.
        lock (_sessionSync)
        {
            var job = _job;
            // A finished job left in _job does not block; only a running one does.
            if (job is not null && job.IsRunning)
                return AutomationResponse.Failure(request.Id, "busy", $"Another run ({job.Manifest.RunId}) is still going into {job.Manifest.Folder}. Check it with sequence_status or stop it with cancel_sequence.");
            return null;
        }
    }

    // The current run, but only if it is still the one in flight.
    private SequenceJob? LiveJob(string runId)
    {
        lock (_sessionSync)
        {
            var job = _job;
            // Returns null for a finished run or another runId, which lets recapture tell a live
            // run from one on disk.
            return job is not null && job.IsRunning && job.Manifest.RunId == runId ? job : null;
        }
    }

    // The host is going down. The run gets its Stop, and the job is disposed once its
    // runner has stopped.
    private void StopJob()
    {
        SequenceJob? job;
        // Clears _job under the lock first, so later status and cancel calls see no current run.
        lock (_sessionSync) { job = _job; _job = null; }
        if (job is null) return;

        job.Stop.Cancel();
        // Waits at most two seconds for the runner. An AggregateException from a faulted or
        // cancelled run is swallowed.
        try { job.Run?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        // A runner still going after the wait is not disposed here.
        if (!job.IsRunning) job.Dispose();
    }

    /// <summary>
    /// Reruns one step of a run read from disk and records the new result in that run's manifest.
    /// </summary>
    private async Task<AutomationResponse> RecaptureAsync(AutomationRequest request, CancellationToken cancellation)
    {
        var parameters = request.Params ?? default;
        // The manifest parameter may be the manifest.json path or the run folder.
        var (manifest, _, error) = await ReadManifestAsync(ReadString(parameters, "manifest"), cancellation).ConfigureAwait(false);
        if (manifest is null) return AutomationResponse.Failure(request.Id, "bad-recapture", error ?? "");
        // Refuses while that same run is in flight, since the live runner and this call would both
        // write its manifest.
        if (LiveJob(manifest.RunId) is not null)
            return AutomationResponse.Failure(request.Id, "busy", "That run is still going; recapture a step once it has finished.");

        // A given step index wins over a name. Names compare case-insensitively and the first
        // match is taken. With neither given, only a step whose Name is null matches.
        var stepIndex = ReadInt(parameters, "step");
        var stepName = ReadString(parameters, "name");
        var existing = manifest.Steps.FirstOrDefault(step =>
            stepIndex is { } index ? step.Index == index : string.Equals(step.Name, stepName, StringComparison.OrdinalIgnoreCase));
        if (existing is null) return AutomationResponse.Failure(request.Id, "step-not-found", "No step in the manifest has that index or name.");

        // Without changes, the step's stored request is rerun exactly as recorded.
        var body = existing.Request;
        var changes = ReadObject(parameters, "changes");
        if (changes.ValueKind == JsonValueKind.Object)
        {
            // Keeps the stored output name, or rebuilds one from the index and step name.
            var fileName = ReadString(body, "name") ?? ExpandName("{n:00}-{name}", existing.Index, existing.Name, null);
            // Changes override the stored request key by key. WithOutput then points the output
            // back into the run folder.
            body = WithOutput(Overlay(body, changes), manifest.Folder, fileName);
        }

        var (redone, _) = await RunStepAsync(request, existing with { Request = body }, cancellation).ConfigureAwait(false);
        // Attempts restarts at 1 for the redone step, whatever the earlier count was.
        redone = redone with { Attempts = 1 };
        // Swaps the step by Index and leaves every other step as it was.
        var steps = manifest.Steps.Select(step => step.Index == existing.Index ? redone : step).ToArray();
        // The manifest is rewritten even when the redo failed, so a failed recapture is recorded
        // as failed, and Finished is restamped.
        await WriteManifestAsync(manifest with { Steps = steps, Finished = DateTimeOffset.Now }, cancellation).ConfigureAwait(false);
        // Failure carries the step's error followed by its code in brackets.
        return redone.Status == "ok"
            ? AutomationResponse.Success(request.Id, redone)
            : AutomationResponse.Failure(request.Id, "recapture-failed", $"{redone.Error} [{redone.Code}]");
    }

    // What sequence_status returns.
    private static object Summary(AutomationSequenceManifest manifest, string manifestPath, AutomationSequenceStep? current = null) => new
    {
        runId = manifest.RunId,
        status = manifest.Status,
        manifest = manifestPath,
        folder = manifest.Folder,
        steps = manifest.Steps.Count,
        succeeded = manifest.Succeeded,
        failed = manifest.Failed,
        pending = manifest.Pending,
        current = current is null ? null : new { index = current.Index, name = current.Name, kind = current.Kind },
        note = manifest.Note,
        failures = manifest.Steps.Where(step => step.Status == "failed")
            .Select(step => new { index = step.Index, name = step.Name, code = step.Code, error = step.Error, attempts = step.Attempts })
            .ToArray(),
    };

    /// <summary>
    /// Returns the full manifest path. The folder is created first, so a fresh run folder needs no
    /// setup.
    /// </summary>
    private static async Task<string> WriteManifestAsync(AutomationSequenceManifest manifest, CancellationToken cancellation)
    {
        Directory.CreateDirectory(manifest.Folder);
        var path = Path.Combine(manifest.Folder, ManifestFileName);
        var temporary = path + ".tmp";
        // If the write is cancelled or fails, the Move is never reached and any previous
        // manifest.json stays untouched.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(manifest, ManifestJson), cancellation).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
        return path;
    }

    // Reads a run from disk. The manifest leads, the reason it failed follows.
    private static async Task<(AutomationSequenceManifest? Manifest, string? Path, string? Error)> ReadManifestAsync(string? pathOrFolder, CancellationToken cancellation)
    {
        // Blank input never touches the disk.
        if (string.IsNullOrWhiteSpace(pathOrFolder))
            return (null, null, "Pass manifest: the manifest.json path from capture_sequence, or the run folder.");
        try
        {
            // ManifestPathOf can throw on malformed paths. It runs inside the try, so those errors
            // become error messages.
            var path = ManifestPathOf(pathOrFolder);
            // A file holding JSON null deserialises to null and is reported as empty.
            var manifest = JsonSerializer.Deserialize<AutomationSequenceManifest>(await File.ReadAllTextAsync(path, cancellation).ConfigureAwait(false), AutomationJson.Options);
            return manifest is null ? (null, null, "The manifest is empty.") : (manifest, path, null);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (null, null, $"The manifest could not be read: {exception.Message}");
        }
    }

    // A folder stands for the manifest inside it; anything else is taken as the manifest path.
    private static string ManifestPathOf(string pathOrFolder) =>
        Path.GetFullPath(Directory.Exists(pathOrFolder) ? Path.Combine(pathOrFolder, ManifestFileName) : pathOrFolder);

    /// <summary>
    /// False for blank input or a path that cannot be resolved, so a bad manifest parameter just
    /// fails to match the live job.
    /// </summary>
    private static bool SameManifest(string? pathOrFolder, string manifestPath)
    {
        if (string.IsNullOrWhiteSpace(pathOrFolder)) return false;
        // Compares full paths case-insensitively, so a folder and its manifest.json path both
        // match.
        try { return string.Equals(ManifestPathOf(pathOrFolder), manifestPath, StringComparison.OrdinalIgnoreCase); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>
    /// A step counts as a video when it carries a non-empty steps array. An empty array or a
    /// non-object step is not a video.
    /// </summary>
    private static bool IsVideoStep(JsonElement step) =>
        step.ValueKind == JsonValueKind.Object && step.TryGetProperty("steps", out var camera)
        && camera.ValueKind == JsonValueKind.Array && camera.GetArrayLength() > 0;

    // The shared body's run-only keys don't carry into a step.
    private static JsonElement MergeStep(JsonElement shared, JsonElement step) => Overlay(shared, step, RunOnlyKeys);

    /// <summary>
    /// Keys in over win. skipUnder filters only keys from under, so an over key in that list still
    /// comes through. Example: under {a:1,b:2} and over {b:3} give {a:1,b:3}. A non-object side
    /// contributes nothing, so the result is always an object.
    /// </summary>
    private static JsonElement Overlay(JsonElement under, JsonElement over, string[]? skipUnder = null)
    {
        // Keys are ordinal, so "Name" and "name" stay separate keys.
        var merged = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (under.ValueKind == JsonValueKind.Object)
            foreach (var property in under.EnumerateObject())
                if (skipUnder is null || !skipUnder.Contains(property.Name)) merged[property.Name] = property.Value;
        if (over.ValueKind == JsonValueKind.Object)
            foreach (var property in over.EnumerateObject()) merged[property.Name] = property.Value;
        return JsonSerializer.SerializeToElement(merged, AutomationJson.Options);
    }

    /// <summary>
    /// step must be a JSON object, because EnumerateObject throws on any other kind.
    /// </summary>
    private static JsonElement WithOutput(JsonElement step, string folder, string fileName)
    {
        var merged = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Drops any explicit path, leaving folder and name as the only output target.
        foreach (var property in step.EnumerateObject()) if (property.Name != "path") merged[property.Name] = property.Value;
        merged["folder"] = JsonSerializer.SerializeToElement(folder);
        merged["name"] = JsonSerializer.SerializeToElement(fileName);
        return JsonSerializer.SerializeToElement(merged, AutomationJson.Options);
    }

    /// <summary>
    /// Scales with capture scale and never goes below 14 px. Example: scale 1.5 gives 30 px, while
    /// scale 0.5 gives 10 and is raised to 14.
    /// </summary>
    private static double CaptionSize(AcquiredFrame frame) => Math.Max(14, 20 * frame.Source.CaptureScale);

    private static (double Width, double Height) MeasureCaption(string text, string fontFamily, double size, double maxWidth)
    {
        // Size is in pixels rather than points, so it matches frame pixels.
        using var font = new Font(fontFamily, (float)size, FontStyle.Bold, GraphicsUnit.Pixel);
        // Wraps inside the box less 16 of padding and 4 of border, at least 40 px.
        var wrapWidth = (int)Math.Max(40, maxWidth - 16 - 4);
        // Height is unbounded, so the text wraps to as many lines as it needs.
        var measured = TextRenderer.MeasureText(text, font, new Size(wrapWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        // Widens the measurement by 6% plus padding, capped at maxWidth. Example: 200 measured
        // with maxWidth 500 gives ceil(212 + 20) = 232.
        var width = Math.Min(maxWidth, Math.Ceiling(measured.Width * 1.06 + 16 + 4));
        // Counts wrapped lines from the measured height, at least one. Example: a height of two
        // font heights gives 2 lines.
        var lines = Math.Max(1, (int)Math.Round((double)measured.Height / font.Height));
        // Example: size 20 with 2 lines gives ceil(2 × 20 × 1.3 + 18) = 70.
        var height = Math.Ceiling(lines * size * 1.3 + 16 + 2);
        return (width, height);
    }

    // Measures each caption, grows the frame by a strip above and below for them and places
    // every caption in its strip, stacked in order with a gap between them.
    private static (AcquiredFrame Frame, int Top, List<(JsonElement Caption, string Text, AnnotationRect Rect)> Placed, string? Error) AddCaptionBands(
        AcquiredFrame frame,
        IReadOnlyList<JsonElement> captions,
        string fontFamily)
    {
        var size = CaptionSize(frame);
        // The gap scales too. Example: scale 2 gives 24 px.
        var gap = Math.Round(12 * frame.Source.CaptureScale);
        var measured = new List<(JsonElement Caption, string Text, bool Above, double Width, double Height)>(captions.Count);
        foreach (var caption in captions)
        {
            var text = ReadString(caption, "text");
            // The first caption without text aborts with the original frame and no placements.
            if (string.IsNullOrWhiteSpace(text))
                return (frame, 0, new List<(JsonElement Caption, string Text, AnnotationRect Rect)>(), "A caption annotation needs text.");
            // Wrap width is at least 160, so on a frame narrower than that a caption can be wider
            // than the frame.
            var (width, height) = MeasureCaption(text, fontFamily, size, Math.Max(160, frame.Width));
            // Only position "above", in any case, goes above; anything else, or no position, goes
            // below.
            measured.Add((caption, text, string.Equals(ReadString(caption, "position"), "above", StringComparison.OrdinalIgnoreCase), width, height));
        }

        // Each caption takes its height plus one gap, and the sum is truncated. Example: above
        // captions of 70 and 50 with gap 12 give top = 144.
        var top = (int)measured.Where(item => item.Above).Sum(item => item.Height + gap);
        var bottom = (int)measured.Where(item => !item.Above).Sum(item => item.Height + gap);
        var banded = AddBands(frame, top, bottom);
        var placed = new List<(JsonElement Caption, string Text, AnnotationRect Rect)>(measured.Count);
        var aboveY = 0d;
        // Below captions start one gap under the original pixels, which now sit at row top.
        var belowY = top + frame.Height + gap;
        foreach (var (caption, text, above, width, height) in measured)
        {
            if (above)
            {
                // Every caption is left-aligned at x 0, and above captions stack from the top
                // edge.
                placed.Add((caption, text, new AnnotationRect(0, aboveY, width, height)));
                aboveY += height + gap;
            }
            else
            {
                placed.Add((caption, text, new AnnotationRect(0, belowY, width, height)));
                belowY += height + gap;
            }
        }

        // top is how far the original pixels moved down in the banded frame.
        return (banded, top, placed, null);
    }

  // Grows the frame by transparent strips above and below. In the opaque mode the original
  // pixels are made fully opaque; the result is always straight alpha.
  private static AcquiredFrame AddBands(AcquiredFrame frame, int top, int bottom)
  {
    // With no bands, the same frame comes back with its alpha mode unchanged.
    if (top <= 0 && bottom <= 0) return frame;
    var width = frame.Width;
    var height = frame.Height + top + bottom;
    // checked turns an oversized buffer into an OverflowException instead of a wrapped length.
    var pixels = new byte[checked(width * height * 4)];
    // The original pixels land at row top. The band bytes stay zero, which is transparent black.
    frame.BgraPixels.Span.CopyTo(pixels.AsSpan(top * width * 4));
    if (frame.AlphaMode == "opaque")
    {
      // Starts at byte 3, the alpha of the first original BGRA pixel, and touches only the
      // original rows.
      for (var i = top * width * 4 + 3; i < (top + frame.Height) * width * 4; i += 4) pixels[i] = 255;
    }

    // The captured bounds grow by the band heights above and below, in the same units.
    var bounds = new DesktopPhysicalRect(frame.CapturedBounds.Left, frame.CapturedBounds.Top - top,
      frame.CapturedBounds.Right, frame.CapturedBounds.Bottom + bottom);
    return new AcquiredFrame(pixels, width, height, frame.Source, frame.PixelFormat, frame.ColorSpace,
      "straight", frame.CursorIncluded, frame.DurationMilliseconds, frame.CaptureScaleMetadata,
      frame.SourceKind, frame.Window, bounds, frame.Presentation, frame.CaptureAdapter, null, null);
  }

    // What an element caption should keep clear of: text lines found in the capture (short
    // ones weigh more) and the boxes already marked.
    private static (ImagePixelRect Box, double Weight)[] CaptionObstacles(CapturedTextAnalysis? analysis, IEnumerable<ImagePixelRect> marked) =>
        (analysis?.Lines ?? Array.Empty<CapturedTextLine>())
            .Select(line => (Box: line.Bounds, Weight: line.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 3 ? 3d : 1d))
            .Concat(marked.Select(box => (Box: box, Weight: 4d)))
            .ToArray();

    // Tries the asked side, or every side, and keeps the spot that covers the element and the
    // obstacles least.
    private static AnnotationRect PlaceElementCaption(
        ImagePixelRect box,
        string text,
        AcquiredFrame frame,
        string fontFamily,
        string? position,
        IReadOnlyList<(ImagePixelRect Box, double Weight)> avoid)
    {
        var size = CaptionSize(frame);
        const double margin = 10;
        // An unrecognised or missing position tries all four sides. Since only a strictly lower
        // score replaces best, ties keep the earlier side.
        var sides = position?.ToLowerInvariant() is "below" or "above" or "left" or "right"
            ? new[] { position!.ToLowerInvariant() }
            : new[] { "below", "above", "right", "left" };
        AnnotationRect? best = null;
        var bestScore = double.MaxValue;
        foreach (var side in sides)
        {
            // Left and right get the space beside the box; above and below get the frame width
            // less 8.
            var room = side switch
            {
                "left" => box.Left - margin - 4,
                "right" => frame.Width - box.Right - margin - 4,
                _ => frame.Width - 8d,
            };
            // Example: a 1000 px frame with 200 px of room on the right gives a 200 px wrap limit,
            // while room of 50 is raised to 160.
            var (width, height) = MeasureCaption(text, fontFamily, size, Math.Max(160, Math.Min(room, Math.Max(320, frame.Width * 0.6))));
            // Above and below align with the box's left edge; left and right centre the caption
            // vertically on the box.
            var (x, y) = side switch
            {
                "above" => (box.Left, box.Top - height - margin),
                "left" => (box.Left - width - margin, (box.Top + box.Bottom - height) / 2d),
                "right" => (box.Right + margin, (box.Top + box.Bottom - height) / 2d),
                _ => (box.Left, box.Bottom + margin),
            };
            // Keeps a 4 px inset. A caption larger than the frame is pinned at 4.
            x = Math.Clamp(x, 4, Math.Max(4, frame.Width - width - 4));
            y = Math.Clamp(y, 4, Math.Max(4, frame.Height - height - 4));
            var rect = new AnnotationRect(x, y, width, height);
            // Covering the element costs 50 per full cover. Example: 10% of the element and half
            // of a short text line score 0.1 × 50 + 0.5 × 3 = 6.5.
            var score = Covered(rect, box) * 50 + avoid.Sum(other => Covered(rect, other.Box) * other.Weight);
            if (score < bestScore)
            {
                bestScore = score;
                best = rect;
            }
        }

        // sides always has an entry, and any finite score beats MaxValue, so best is set.
        return best!.Value;
    }

    // The share of the box that the rectangle covers.
    private static double Covered(AnnotationRect rect, ImagePixelRect box)
    {
        // Negative or zero spans mean the two rectangles are apart or only touch.
        var overlapWidth = Math.Min(rect.X + rect.Width, box.Right) - Math.Max(rect.X, box.Left);
        var overlapHeight = Math.Min(rect.Y + rect.Height, box.Bottom) - Math.Max(rect.Y, box.Top);
        if (overlapWidth is not > 0 || overlapHeight is not > 0) return 0;
        // Measured against the box's area, not the caption's. Example: a 20×10 overlap on a 100×50
        // box gives 0.04. Max(1, …) keeps empty boxes from dividing by zero.
        return overlapWidth * overlapHeight / Math.Max(1, (double)box.Width * box.Height);
    }

    private async Task<AutomationResponse> RecordVideoAsync(AutomationRequest request, CancellationToken cancellation)
    {
        try
        {
            // Only AutomationAbortException becomes a failure response; other exceptions
            // propagate.
            var video = await RecordVideoCoreAsync(request, cancellation).ConfigureAwait(false);
            // The editor opens before the success response is returned.
            OpenInEditor(video, request.Params ?? default);
            return AutomationResponse.Success(request.Id, video);
        }
        catch (AutomationAbortException exception)
        {
            return AutomationResponse.Failure(request.Id, exception.Code, exception.Message);
        }
    }

    // The finished recording opens in the editor unless the request says openEditor: false.
    private void OpenInEditor(AutomationVideoResult video, JsonElement parameters)
    {
        // A missing openEditor opens the editor; only an explicit false stops it. Without a
        // project path nothing opens.
        if (ReadBool(parameters, "openEditor") is false || video.ProjectPath is not { } projectPath) return;

        var settings = _settings();
        // Settings values outside the enums fall back to Balanced quality and the default
        // resolution.
        var quality = Enum.IsDefined(settings.RecordingQuality) ? settings.RecordingQuality : RecordingQualityPreset.Balanced;
        var resolution = Enum.IsDefined(settings.RecordingResolution) ? settings.RecordingResolution : default(RecordingResolutionPreset);
        GaldaVio.Windows.RecordingEditorHost.ShowProject(projectPath, settings.EditorTheme, quality, resolution, null, settings);
    }
}
