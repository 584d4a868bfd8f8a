using System.Globalization;
using System.IO;
using System.Text.Json;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Automation;

internal sealed partial class AutomationService
{
    // ------------------------------------------------------------------ sequences

    private Task<AutomationResponse> BatchCall(AutomationRequest request, CancellationToken cancellation) => request.Method switch
    {
        "capture_sequence" => CaptureSequenceAsync(request, cancellation),
        "resume_sequence" => ResumeSequenceAsync(request, cancellation),
        "sequence_status" => SequenceStatusAsync(request, cancellation),
        "cancel_sequence" => Task.FromResult(CancelSequence(request)),
        _ => null!
    };

    private async Task<AutomationResponse> CaptureSequenceAsync(AutomationRequest request, CancellationToken cancellation)
    {
        var parameters = request.Params ?? default;
        var definitions = ReadArray(parameters, "steps");
        if (definitions.Length == 0)
        {
            return AutomationResponse.Failure(request.Id, "bad-sequence",
                "capture_sequence needs steps: an array of capture_screenshot requests (or record_video " +
                "requests, which carry their own steps), each with a name.");
        }

        var folder = ReadString(parameters, "folder");
        if (string.IsNullOrWhiteSpace(folder))
        {
            return AutomationResponse.Failure(request.Id, "bad-sequence", "capture_sequence needs a folder for the run.");
        }

        try { folder = Path.GetFullPath(folder); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return AutomationResponse.Failure(request.Id, "bad-path", "The folder is not a valid Windows path.");
        }

        var template = ReadString(parameters, "template") ?? "{n:00}-{name}";
        var pending = new AutomationSequenceStep[definitions.Length];
        for (var position = 0; position < definitions.Length; position++)
        {
            var step = MergeStep(parameters, definitions[position]);
            var name = ReadString(step, "name") ?? $"step-{position + 1}";
            var file = ExpandName(template, position + 1, name, ReadString(step, "title"));
            var output = WithOutput(step, folder, file);
            var kind = ReadString(step, "walkthrough") is not null ? "walkthrough"
                : IsVideoStep(step) ? "video" : "screenshot";
            pending[position] = new AutomationSequenceStep(position + 1, name, "pending", null, null, null, null, 0, output, kind);
        }

        var manifest = new AutomationSequenceManifest(
            Guid.NewGuid().ToString("N"), request.Client, DateTimeOffset.Now, null, folder,
            ReadString(parameters, "brandKit"), pending, "running", null,
            Math.Clamp(ReadInt(parameters, "retries") ?? 1, 0, 5), ReadBool(parameters, "stopOnError") ?? false);
        return await StartRunAsync(request, manifest, Enumerable.Range(0, pending.Length).ToArray(), cancellation).ConfigureAwait(false);
    }

    private static bool NeedsRun(AutomationSequenceStep step) =>
        step.Status != "ok" || string.IsNullOrEmpty(step.Path) || !File.Exists(step.Path);

    /// <summary>
    /// Gets permission, then starts the run and either waits for it or returns while it carries on.
    ///
    /// Starting creates the folder and writes manifest.json and that takes at least a moment, and the client is
    /// free to cancel while it does. So the accepted request, the manifest that records it, the CancellationToken
    /// the run is given, and the thing that hands control to the run all belong to one lock: cancel_sequence
    /// either sees nothing in flight or sees the whole run.
    /// </summary>
    private async Task<AutomationResponse> StartRunAsync(AutomationRequest request, AutomationSequenceManifest manifest,
        int[] toRun, CancellationToken cancellation)
    {
        if (!await ApproveRunAsync(request, manifest, toRun).ConfigureAwait(false))
        {
            return AutomationResponse.Failure(request.Id, "denied",
                $"The user did not allow a run of {toRun.Length} captures into {manifest.Folder}.");
        }

        var raced = RunInFlight(request);
        if (raced is not null)
        {
            return raced;
        }

        string manifestPath;
        try
        {
            manifestPath = await WriteManifestAsync(manifest, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return AutomationResponse.Failure(request.Id, "bad-path", "The run folder cannot be written: " + exception.Message);
        }

        SequenceJob job;
        lock (_sessionSync)
        {
            var raced2 = RunInFlight(request);
            if (raced2 is not null)
            {
                return raced2;
            }
            _job?.Dispose();
            job = new SequenceJob(manifest, manifestPath, cancellation);
            _job = job;
            job.Run = Task.Run(() => RunSequenceAsync(request, job, toRun), CancellationToken.None);
        }
        if (ReadBool(request.Params ?? default, "background") == true)
        {
            return AutomationResponse.Success(request.Id, new
            {
                runId = manifest.RunId,
                manifestPath,
                folder = manifest.Folder,
                status = "running",
                steps = manifest.Steps.Count,
                selected = toRun.Length,
                hint = "Running in the background: poll sequence_status with this runId; cancel_sequence stops it."
            });
        }

        var finished = await job.Run.ConfigureAwait(false);
        return AutomationResponse.Success(request.Id, Summary(finished, manifestPath, null));
    }

    private async Task<bool> ApproveRunAsync(AutomationRequest request, AutomationSequenceManifest manifest, int[] toRun)
    {
        var videos = toRun.Count(position => manifest.Steps[position].Kind is "video" or "walkthrough");
        var prompted = videos > 0 ? DriveDecision(request) : true;
        if (prompted is false)
        {
            return false;
        }
        if (toRun.Length <= 10 && prompted is true)
        {
            return true;
        }
        var accepted = await AutomationConsentPrompt.AskRunAsync(ClientName(request), toRun.Length - videos, videos, manifest.Folder, _settings().EditorTheme)
            .ConfigureAwait(false);
        if (accepted && videos > 0)
        {
            GrantDrive(request.Session);
        }
        return accepted;
    }

    // ------------------------------------------------------------------ running

    private async Task<AutomationSequenceManifest> RunSequenceAsync(
        AutomationRequest request, SequenceJob job, int[] toRun)
    {
        var cancellation = job.Stop.Token;
        var steps = job.Manifest.Steps.ToArray();
        var status = "finished";
        string? note = null;

        foreach (var position in toRun)
        {
            if (cancellation.IsCancellationRequested)
            {
                (status, note) = Cancelled();
                break;
            }

            steps[position] = steps[position] with { Status = "running" };
            job.Current = position;
            await PublishAsync(job, steps, "running", null).ConfigureAwait(false);

            AutomationSequenceStep result;
            try
            {
                result = await RunWithRetriesAsync(request, steps[position], job.Manifest.Retries, cancellation)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                steps[position] = steps[position] with { Status = "pending" };
                (status, note) = Cancelled();
                break;
            }
            steps[position] = result;
            await PublishAsync(job, steps, "running", null).ConfigureAwait(false);

            // A user stop is not a capture that failed: it is the user saying stop here and believing it, so it
            // stops the run whatever stopOnError says, and the manifest keeps every step that had already finished
            // so resume_sequence can carry on from here.
            var stopping = StopReason(result, job.Manifest.StopOnError);
            if (stopping is not null)
            {
                note = stopping;
                status = "stopped";
                break;
            }
        }

        job.Current = null;
        return await PublishAsync(job, steps, status, note, finished: true).ConfigureAwait(false);
    }

    private static (string status, string note) Cancelled() =>
        ("cancelled", "The run was cancelled; resume_sequence continues from the first step that is not done.");

    private static string? StopReason(AutomationSequenceStep result, bool stopOnError)
    {
        if (result.Code is "aborted-by-user" or "stopped-by-user")
        {
            return $"The user stopped the run during step {result.Index} ({result.Name}). " +
                   "resume_sequence continues from there when they are ready.";
        }
        if (result.Code == "denied")
        {
            return $"The user did not allow step {result.Index} ({result.Name}), so the run stopped.";
        }
        return result.Status != "ok" && stopOnError
            ? $"Step {result.Index} ({result.Name}) failed and stopOnError is set." : null;
    }

    /// <summary>
    /// Runs one step, retrying a failure that a moment can fix with a fresh screenshot each time.
    /// </summary>
    private async Task<AutomationSequenceStep> RunWithRetriesAsync(
        AutomationRequest request, AutomationSequenceStep step, int retries, CancellationToken cancellation)
    {
        if (ReadInt(step.Request, "delayMs") is { } pause and > 0)
        {
            await Task.Delay(Math.Min(pause, 60000), cancellation).ConfigureAwait(false);
        }

        var attempt = 1;
        while (true)
        {
            // The gate is held for the attempt and let go during a retry's pause.
            await _gate.WaitAsync(cancellation).ConfigureAwait(false);
            AutomationSequenceStep outcome;
            bool retryable;
            try
            {
                (outcome, retryable) = await RunStepAsync(request, step, cancellation).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }

            outcome = outcome with { Attempts = attempt };
            if (outcome.Status == "ok" || !retryable || attempt > retries)
            {
                return outcome;
            }
            await Task.Delay(RetryPauseMs, cancellation).ConfigureAwait(false);
            attempt++;
        }
    }

    private async Task<(AutomationSequenceStep Step, bool Retryable)> RunStepAsync(
        AutomationRequest request, AutomationSequenceStep step, CancellationToken cancellation)
    {
        // Before any capture or window switch, so a warning or a refusal stops this step up front.
        if (await RunBeforeAsync(request, step.Request, cancellation).ConfigureAwait(false) is { } refusal)
        {
            return (Failed(step, refusal.Code, refusal.Message), IsRetryable(refusal.Code) && !refusal.Drove);
        }

        var droveWindow = ReadArray(step.Request, "before").Length > 0;
        try
        {
            if (step.Kind == "video")
            {
                var recording = await RecordVideoCoreAsync(
                    request with { Method = "record_video", Params = step.Request }, cancellation)
                    .ConfigureAwait(false);
                return (Done(step, recording.Path, recording.ProjectPath) with
                {
                    DurationMs = recording.DurationMs
                }, false);
            }
            if (step.Kind == "walkthrough")
            {
                var walkthrough = ResolveWalkthroughPath(ReadString(step.Request, "walkthrough"))
                    ?? throw new AutomationAbortException("bad-walkthrough", "No saved walkthrough has that name or path.");
                var produced = await PerformWalkthroughCoreAsync(
                    request, walkthrough, step.Request, cancellation)
                    .ConfigureAwait(false);
                return (Done(step, produced.Path, produced.ProjectPath) with
                {
                    DurationMs = produced.DurationMs
                }, false);
            }

            var (shot, code, error) = await AuthorAsync(step.Request, cancellation).ConfigureAwait(false);
            if (error is not null)
            {
                return (Failed(step, code ?? "failed", error), IsRetryable(code) && !droveWindow);
            }
            return (Done(step, shot!.Path, shot.ProjectPath) with
            {
                Annotations = shot.Annotations,
                Redactions = shot.Redactions
            }, false);
        }
        catch (AutomationAbortException abort)
        {
            return (Failed(step, abort.Code, abort.Message), IsRetryable(abort.Code) && !abort.Drove && !droveWindow);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            return (Failed(step, "failed", exception.Message), step.Kind == "screenshot" && !droveWindow);
        }
    }

    private static AutomationSequenceStep Done(AutomationSequenceStep step, string path, string projectPath) =>
        step with { Status = "ok", Path = path, ProjectPath = projectPath, Error = null, Code = null, At = DateTimeOffset.Now };

    private static AutomationSequenceStep Failed(AutomationSequenceStep step, string? code, string error) =>
        step with { Status = "failed", Path = null, ProjectPath = null, Error = error, Code = code, At = DateTimeOffset.Now };

    /// <summary>
    /// Whether a failure is one a retry can fix. A user's stop or refusal, a key that is not allowed, a target
    /// out of scope and a bad request can never clear, so the run does not sit through its wait for them.
    /// </summary>
    private static bool IsRetryable(string? code) =>
        code is not ("aborted-by-user" or "stopped-by-user" or "denied" or "key-not-allowed" or "out-of-scope") &&
        !(code ?? string.Empty).StartsWith("bad-", StringComparison.Ordinal);

    /// <summary>
    /// Moves what a crop measured into the coordinates of the picture that was returned, by adding the crop's
    /// origin back on. A line that fell outside the crop is dropped rather than pinned to its border, since a
    /// border is not where its text is.
    /// </summary>
    private static CapturedTextAnalysis ShiftIntoCrop(CapturedTextAnalysis analysis, int offsetX, int offsetY, int width, int height)
    {
        var crop = new ImagePixelRect(offsetX, offsetY, offsetX + width, offsetY + height);
        var lines = analysis.Lines
            .Where(line => Intersects(line.Bounds, crop))
            .Select(line =>
            {
                var bounds = line.Bounds;
                return line with { Bounds = new ImagePixelRect(
                    bounds.Left - offsetX, bounds.Top - offsetY, bounds.Right - offsetX, bounds.Bottom - offsetY) };
            })
            .ToArray();
        return analysis with { Lines = lines };
    }

    /// <summary>
    /// Resolves a highlight target — a find query, or a box in frame pixels — to a pixel rect and confidence.
    /// </summary>
    private static (ImagePixelRect Rect, double Confidence, string? ErrorCode, string? Error) ResolveTarget(
        JsonElement spec, string type, AcquiredFrame frame, CapturedTextAnalysis? analysis)
    {
        var target = ReadObject(spec, "target") is { ValueKind: JsonValueKind.Object } nested ? nested : spec;
        var query = ReadString(target, "query");
        if (!string.IsNullOrWhiteSpace(query))
        {
            if (analysis is null)
            {
                return (default, 0, "ocr-unavailable", $"The {type} annotation names '{query}', but no text recogniser is available on this PC.");
            }
            var found = Match(analysis, query!, frame).FirstOrDefault();
            if (found is null || found.Confidence < 0.5)
            {
                return (default, 0, "element-not-found", $"Nothing on the capture matched '{query}' for the {type} annotation. Call find to see what is there.");
            }
            return (new ImagePixelRect(found.Bounds.X, found.Bounds.Y, found.Bounds.X + found.Bounds.Width, found.Bounds.Y + found.Bounds.Height), found.Confidence, null, null);
        }
        var x = ReadInt(target, "x");
        var y = ReadInt(target, "y");
        var width = ReadInt(target, "width");
        var height = ReadInt(target, "height");
        if (x is null || y is null || width is null or <= 0 || height is null or <= 0)
        {
            return (default, 0, "bad-annotation", $"The {type} annotation needs a target: {{ query }} or {{ x, y, width, height }} in frame pixels.");
        }
        return (new ImagePixelRect(x.Value, y.Value, x.Value + width.Value, y.Value + height.Value), 1, null, null);
    }

    /// <summary>
    /// Where an arrow starts for a target rect: 'auto' points in from whichever side has room, which keeps
    /// the representation away from the target so it is something read, not the target itself.
    /// </summary>
    private static (AnnotationPoint Start, AnnotationPoint End) ArrowFor(ImagePixelRect box, AcquiredFrame frame, string? from)
    {
        var length = Math.Max(60, 110 * frame.Source.CaptureScale);
        var side = (from ?? "auto").ToLowerInvariant();
        if (side == "auto")
        {
            var gapBelow = frame.Height - box.Bottom;
            var gapRight = frame.Width - box.Right;
            side = gapBelow >= length * 1.3 ? "below"
                : box.Top >= length * 1.3 ? "above"
                : gapRight >= box.Left ? "right" : "left";
        }

        var centreX = (box.Left + box.Right) / 2.0;
        var centreY = (box.Top + box.Bottom) / 2.0;
        return side switch
        {
            "above" => (new(centreX + length * 0.6, Math.Max(0, box.Top - length)), new(centreX, box.Top - 4)),
            "left" => (new(Math.Max(0, box.Left - length), centreY + length * 0.5), new(box.Left - 4, centreY)),
            "right" => (new(Math.Min(frame.Width, box.Right + length), centreY + length * 0.5), new(box.Right + 4, centreY)),
            _ => (new(centreX + length * 0.6, Math.Min(frame.Height, box.Bottom + length)), new(centreX, box.Bottom + 4))
        };
    }

    private static ImagePixelRect Inflate(ImagePixelRect box, int pad, AcquiredFrame frame)
    {
        return new ImagePixelRect(
            Math.Max(0, box.Left - pad), Math.Max(0, box.Top - pad),
            Math.Min(frame.Width, box.Right + pad), Math.Min(frame.Height, box.Bottom + pad));
    }

    private static AnnotationRect ToAnnotationRect(ImagePixelRect rect) =>
        new(rect.Left, rect.Top, rect.Width, rect.Height);

    /// <summary>
    /// The caption text colour for a background: dark text over a bright place, light text everywhere else.
    /// </summary>
    private static uint ContrastText(uint bgra)
    {
        var red = (bgra >> 16) & 0xFF;
        var green = (bgra >> 8) & 0xFF;
        var blue = bgra & 0xFF;
        var luminance = (0.2126 * red) + (0.7152 * green) + (0.0722 * blue);
        return luminance > 150 ? 0xFF101010 : 0xFFFFFFFF;
    }

    /// <summary>
    /// The brand kit a step is using: its own `brandKit`, or the run's. Matched by id or by name because the
    /// agent reads a run's brand kit out of `catalog` as a name. Null when none is named, which is every plain
    /// capture — their colours are unchanged.
    /// </summary>
    private BrandKit? ResolveBrandKit(JsonElement parameters)
    {
        var wanted = ReadString(parameters, "brandKit");
        return string.IsNullOrWhiteSpace(wanted)
            ? null
            : _settings().BrandKitLibrary.FirstOrDefault(kit =>
                string.Equals(kit.Name, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(kit.Id, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The colours, shape and frame a presentation uses, working out from the default and letting a
    /// brand kit and then a `presentation` object override it.
    /// </summary>
    private CanvasVisualStyle BuildStyle(JsonElement parameters, BrandKit? kit)
    {
        var style = CanvasVisualStyle.Default;
        if (kit is not null)
        {
            style = BrandKits.ToScreenshot(kit, style, BrandKits.LoadBackgroundPng(kit, _paths, true));
        }
        if (ReadObject(parameters, "presentation") is { ValueKind: JsonValueKind.Object } presentation)
        {
            if (ReadInt(presentation, "padding") is { } inset)
            {
                style = style with { InsetPixels = Math.Clamp(inset, 0, 512) };
            }
            if (ReadInt(presentation, "cornerRadius") is { } radius)
            {
                style = style with { CornerRadius = Math.Clamp(radius, 0, 256) };
            }
            if (ReadColor(presentation, "background") is { } colour)
            {
                style = style with { BackgroundBgra = colour, BackgroundBuiltInId = null, BackgroundImagePng = Array.Empty<byte>() };
            }
            if (ReadBool(presentation, "shadow") is { } shadow)
            {
                style = style with { Shadow = shadow };
            }
        }
        return style;
    }

    /// <summary>
    /// Writes the editable project beside a rendering, when asked, under the same name with .galdavio for the
    /// extension. Returns the path, or null when nothing was asked for.
    /// </summary>
    private static async Task<string?> SaveProjectAsync(
        EditableProjectDocument document, string png, JsonElement parameters, CancellationToken cancellation)
    {
        if (ReadBool(parameters, "project") != true)
        {
            return null;
        }
        var projectPath = Path.ChangeExtension(png, ".galdavio");
        await EditableProjectStore.SaveAsync(document, projectPath, cancellation).ConfigureAwait(false);
        return projectPath;
    }

    /// <summary>
    /// Puts a picture on a device, laid out for the picture's size. A `null` device leaves the style as it was,
    /// which is every plain screenshot.
    /// </summary>
    private static CanvasVisualStyle OnDevice(CanvasVisualStyle style, DeviceFrameSettings? device, int width, int height)
    {
        return device is null ? style : style with { Device = AutomationDevice.ForPicture(device, width, height) };
    }

    /// <summary>Brand kits available to a request, with everything a caller needs to pick one.</summary>
    private object[] ListBrandKits() => _settings().BrandKitLibrary
        .Select(kit => new
        {
            id = kit.Id,
            name = kit.Name,
            isDefault = kit.Id == _settings().DefaultBrandKitId,
            fontFamily = kit.FontFamily,
            background = kit.BackgroundKind.ToString()
        })
        .ToArray();

    private async Task<(string? Path, string? Code, string? Error)> SaveRenderedAsync(RenderedFrame rendered, JsonElement parameters, CancellationToken cancellation)
    {
        // Explicit path wins; otherwise folder + name; otherwise the user's default output folder.
        var explicitPath = ReadString(parameters, "path");
        var folder = ReadString(parameters, "folder");
        var name = ReadString(parameters, "name");

        var directory = string.IsNullOrWhiteSpace(folder) ? _paths.OutputDirectory : folder;

        var stem = !string.IsNullOrWhiteSpace(name) ? name! : "GaldaVio_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var candidate = string.IsNullOrWhiteSpace(explicitPath)
            ? Path.Combine(directory, SanitizeFileName(stem))
            : explicitPath!;
        if (!candidate.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            candidate += ".png";
        }

        string full;
        try
        {
            full = Path.GetFullPath(candidate);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return (null, "bad-path", "The output path is not a valid Windows path.");
        }

        // Refuse to write into the Windows folder.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!string.IsNullOrEmpty(windows) && full.StartsWith(windows, StringComparison.OrdinalIgnoreCase))
        {
            return (null, "bad-path", "GaldaVio Pro does not write into the Windows folder.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        await File.WriteAllBytesAsync(full, PngEncoder.Encode(rendered), cancellation).ConfigureAwait(false);
        return (full, null, null);
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new System.Text.StringBuilder(name.Length);
        foreach (var character in name.Trim())
        {
            clean.Append(invalid.Contains(character) ? '-' : character);
        }
        var result = clean.ToString().Trim(' ', '.');
        return result.Length == 0 ? "capture" : result;
    }

    /// <summary>
    /// Expands a file-name template: the capture's number (`{n}`, `{n:00}`, `{n:000}`), the step's name,
    /// the window title and today's date.
    /// </summary>
    private static string ExpandName(string template, int index, string stepName, string? windowTitle)
    {
        return SanitizeFileName(template
            .Replace("{n:000}", index.ToString("000", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{n:00}", index.ToString("00", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{n}", index.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{name}", stepName, StringComparison.OrdinalIgnoreCase)
            .Replace("{title}", windowTitle ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));
    }

    private static JsonElement[] ReadArray(JsonElement parameters, string name)
    {
        return parameters.ValueKind == JsonValueKind.Object
               && parameters.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().ToArray()
            : Array.Empty<JsonElement>();
    }

    private static JsonElement ReadObject(JsonElement parameters, string name)
    {
        return parameters.ValueKind == JsonValueKind.Object
               && parameters.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Object
            ? value
            : default;
    }

    /// <summary>An `#RRGGBB` or `#AARRGGBB` string as the BGRA word the renderer takes, or null when it is no
    /// such colour — bad values fall back to the style's own default rather than failing the capture.</summary>
    private static uint? ReadColor(JsonElement parameters, string name)
    {
        var text = ReadString(parameters, name)?.Trim().TrimStart('#');
        if (string.IsNullOrEmpty(text) || text.Length is not (6 or 8)
            || !uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }
        return text.Length == 6 ? 0xFF000000u | value : value;
    }
}
