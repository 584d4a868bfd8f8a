using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GaldaVio.App;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;
using Windows.Graphics.Imaging;

namespace GaldaVio.Automation;

internal sealed partial class AutomationService : IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Session ids are compared ordinally, so ids that differ only in case are separate sessions.
    /// </summary>
    private readonly Dictionary<string, ConsentDecision> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ConsentDecision> _driveSessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<AutomationConsent>> _consentAsks = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards the session maps; the drive-session map is only read or written under this lock.
    /// </summary>
    private readonly object _sessionSync = new();

    public AutomationService(
        IWindowCapture windowCapture,
        IDisplayCapture displayCapture,
        AreaCaptureCoordinator areaCoordinator,
        RecordingCoordinator recordingCoordinator,
        CaptureDeliveryService delivery,
        IReadOnlyDictionary<OcrProviderBackend, IUserOcrProvider> ocrProviders,
        AppPaths paths,
        Func<AppSettings> settings)
    {
        _windowCapture = windowCapture;
        _displayCapture = displayCapture;
        _ocrProviders = ocrProviders;
        _areaCoordinator = areaCoordinator;
        _recordingCoordinator = recordingCoordinator;
        _delivery = delivery;
        _paths = paths;
        _settings = settings;
    }

    public async Task<AutomationResponse> HandleAsync(AutomationRequest request, CancellationToken cancellation)
    {
        // Taken before dispatch so the audit covers the whole request, including the failure
        // paths.
        var started = DateTimeOffset.UtcNow;
        AutomationResponse response;
        try
        {
            response = await DispatchAsync(request, cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Must stay above the general catch, so cancellation is reported with its own code and
            // not as "failed".
            response = AutomationResponse.Failure(request.Id, "cancelled", "GaldaVio Pro cancelled the request.");
        }
        catch (Exception failure)
        {
            response = AutomationResponse.Failure(request.Id, "failed", failure.Message);
        }

        // Runs for every outcome, because every exception has become a response by here.
        Audit(request, response, started);
        return response;
    }

    /// <summary>
    /// Resolves the target a step points at: by its coordinates when it names no text, otherwise
    /// by looking for the text on screen until it is found or the wait runs out. When hovering is
    /// allowed and the step carries a recorded spot, the pointer is moved over that spot once the
    /// text has been found elsewhere or 600 ms have passed, and the screen is looked at again.
    /// Without a match the recorded spot stands in, or the search fails.
    /// </summary>
    private async Task<AutomationFindMatch> ResolveTextTargetAsync(
        JsonElement spec,
        JsonElement step,
        DesktopPhysicalRect bounds,
        AutomationInput input,
        bool hover,
        CancellationToken cancellation)
    {
        // The spec is either a bare string that is the query, or an object with a "query"
        // property.
        var query = spec.ValueKind == JsonValueKind.String ? spec.GetString() : ReadString(spec, "query");
        // A recorded spot can only come from the object form, so a bare string never hovers or
        // falls back.
        var x = spec.ValueKind == JsonValueKind.Object ? ReadInt(spec, "x") : null;
        var y = spec.ValueKind == JsonValueKind.Object ? ReadInt(spec, "y") : null;
        // A blank or whitespace query makes this a point target, which then needs x and y.
        if (string.IsNullOrWhiteSpace(query))
        {
            return PointTarget(spec, x, y, bounds);
        }

        var recorded = x is { } sx && y is { } sy ? new DesktopPhysicalPoint(sx, sy) : (DesktopPhysicalPoint?)null;
        // The match index is 1-based; values below 1 become 1.
        var nth = Math.Max(1, spec.ValueKind == JsonValueKind.Object ? ReadInt(spec, "index") ?? 1 : 1);
        // Defaults to 4000 ms and is clamped to 0–30000. A timeout of 0 allows exactly one look.
        var timeout = Math.Clamp(ReadInt(step, "timeoutMs") ?? 4000, 0, 30_000);
        // Hovering needs somewhere to hover, so it only happens when a recorded spot exists.
        var canHover = hover && recorded is not null;
        var hovered = false;
        AutomationFindMatch? elsewhere = null;
        var clock = Stopwatch.StartNew();
        IReadOnlyList<AutomationFindMatch> seen = Array.Empty<AutomationFindMatch>();
        while (true)
        {
            input.CheckAbort(cancellation);
            var frame = await _areaCoordinator
                .AcquireFrameAsync(input.SearchBounds(), cancellation, AreaPickerPurpose.Pixels, 0)
                .ConfigureAwait(false);
            if (frame.Kind == CaptureResultKind.Success && frame.Frame is { } first)
            {
                seen = await ReadMatchesAsync(first, query, step, cancellation).ConfigureAwait(false);
                var located = PickTextMatch(seen, query, nth, recorded);
                if (located is not null)
                {
                    // A match away from the recorded spot is returned at once only when no hover
                    // is pending; otherwise it is held until the hover has been tried.
                    if (!canHover || hovered || Covers(located, recorded!.Value))
                    {
                        return located;
                    }

                    elsewhere = located;
                }
            }

            // The timeout is checked before the hover, so a short timeout can end the search
            // without any hover.
            if (clock.ElapsedMilliseconds >= timeout)
            {
                // A match found elsewhere beats the recorded spot, which is only a guess.
                if (elsewhere is not null)
                {
                    return elsewhere;
                }

                if (recorded is { } fallback)
                {
                    return RecordedPoint(fallback, bounds);
                }

                // The report lists the matches from the last look only.
                throw TextNotFound(query, nth, timeout, seen);
            }

            // Hovers early when the text was seen away from the spot; otherwise after 600 ms of
            // not finding it.
            if (canHover && !hovered && (elsewhere is not null || clock.ElapsedMilliseconds >= HoverAfterMs))
            {
                // One hover over the recorded spot, then the screen is looked at again at once.
                hovered = true;
                // Dropped so that the look after the hover decides. If that look finds nothing
                // before the timeout, the recorded spot is used, not the earlier match.
                elsewhere = null;
                await HoverAsync(input, recorded!.Value, cancellation).ConfigureAwait(false);
                // Skips the 350 ms pause, so the screen is read again straight after the pointer
                // settles.
                continue;
            }

            // Polls roughly every 350 ms plus the time each capture and read takes.
            await input.WaitAsync(350, cancellation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A step that names its target by coordinates and size instead of by text.
    /// </summary>
    private static AutomationFindMatch PointTarget(JsonElement spec, int? x, int? y, DesktopPhysicalRect bounds)
    {
        if (x is null || y is null)
        {
            throw new AutomationAbortException("bad-step", "A target needs a query, or x and y in desktop pixels.");
        }

        // Width and height default to 1 and are never below 1.
        var width = Math.Max(1, ReadInt(spec, "width") ?? 1);
        var height = Math.Max(1, ReadInt(spec, "height") ?? 1);
        // The local rect is relative to the bounds' top-left. For example, x 500 with bounds.Left
        // 300 gives a local X of 200.
        var local = new AutomationRect(x.Value - bounds.Left, y.Value - bounds.Top, width, height);
        var desktop = new AutomationRect(x.Value, y.Value, width, height);
        return new AutomationFindMatch(string.Empty, 1.0, local, desktop, "point");
    }

    /// <summary>
    /// The matches for the query in the text the frame holds, read again when no match was read
    /// with confidence.
    /// </summary>
    private async Task<IReadOnlyList<AutomationFindMatch>> ReadMatchesAsync(
        AcquiredFrame frame, string query, JsonElement step, CancellationToken cancellation)
    {
        var recognized = await RecognizeAsync(frame, step, cancellation).ConfigureAwait(false)
            ?? throw new AutomationAbortException(
                "ocr-unavailable",
                "No text recogniser is available on this PC, so targets cannot be found by their text.");
        var seen = Match(recognized, query, frame).ToArray();
        // A second read is tried only when nothing reached 0.9 confidence. A null re-read keeps
        // the first result.
        if (!seen.Any(match => match.Confidence >= 0.9))
        {
            var reread = await ReadAgainAsync(frame, recognized, step, cancellation).ConfigureAwait(false);
            if (reread is not null)
            {
                seen = Match(reread, query, frame).ToArray();
            }
        }

        return seen;
    }

    /// <summary>
    /// Which match a looked-at screen settles on: among the confident matches, lines first, then
    /// those holding the query as typed, in reading order; the one under the recorded spot wins,
    /// else the nth. Failing that, the first match read with at least middling confidence stands
    /// in when the first match is asked for and it sits at the recorded spot, if there is one.
    /// </summary>
    private static AutomationFindMatch? PickTextMatch(
        IReadOnlyList<AutomationFindMatch> seen,
        string query,
        int nth,
        DesktopPhysicalPoint? recorded)
    {
        // Y / 8 groups matches into 8-pixel bands, so text on nearly the same row is ordered left
        // to right. For example, Y 100 and 103 share band 12, but 104 falls in band 13.
        var confident = seen
            .Where(match => match.Confidence >= 0.9)
            .OrderBy(match => match.Kind == "line" ? 0 : 1)
            .ThenBy(match => match.Text.Contains(query, StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(match => match.DesktopBounds.Y / 8)
            .ThenBy(match => match.DesktopBounds.X)
            .ToArray();
        // A confident match at the recorded spot wins over the requested index.
        if (recorded is { } at)
        {
            var near = confident.FirstOrDefault(match => Covers(match, at));
            if (near is not null)
            {
                return near;
            }
        }

        if (confident.Length >= nth)
        {
            return confident[nth - 1];
        }

        // This fallback takes the first match in read order, not the sorted order. It applies only
        // to the first match, needs confidence of at least 0.5, and must sit at the recorded spot
        // when there is one.
        if (nth == 1 && seen.Count > 0 && seen[0] is { Confidence: >= 0.5 } glyph
            && (recorded is not { } spot || Covers(glyph, spot)))
        {
            return glyph;
        }

        return null;
    }

    /// <summary>
    /// When the screen holds no such text, the answer is a target-not-found refusal with the
    /// closest matches reported beside it.
    /// </summary>
    private static AutomationAbortException TextNotFound(
        string query, int nth, int timeout, IReadOnlyList<AutomationFindMatch> seen)
    {
        // Up to three matches, each confidence shown with at most two decimals.
        var found = string.Join(", ", seen.Take(3).Select(match => $"“{match.Text}” ({match.Confidence:0.##})"));
        return new AutomationAbortException(
            "target-not-found",
            $"Nothing in the recorded area matched “{query}”{(nth > 1 ? $" (match {nth})" : string.Empty)} within {timeout} ms"
            + (found.Length > 0 ? "; closest: " + found : string.Empty)
            + ". Call find or describe_screen to see what is there");
    }

    /// <summary>
    /// Moves the pointer over the spot and waits for the screen to settle under it.
    /// </summary>
    private async Task HoverAsync(AutomationInput input, DesktopPhysicalPoint point, CancellationToken cancellation)
    {
        await input.MoveToAsync(point, cancellation: cancellation).ConfigureAwait(false);
        // The settle time scales inversely with speed: at speed 2 it is 125 ms, at 0.5 it is 500
        // ms.
        await WaitForStillAsync(
            input,
            (int)(250 / input.Speed),
            RetryPauseMs,
            cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether the point lies on the match, with 16 pixels to spare on every side.
    /// </summary>
    private static bool Covers(AutomationFindMatch match, DesktopPhysicalPoint point)
    {
        var rect = match.DesktopBounds;
        // The edges are inclusive. For example, a rect at X 100 with width 50 covers point X 84
        // through 166.
        return point.X >= rect.X - 16 && point.X <= rect.X + rect.Width + 16
            && point.Y >= rect.Y - 16 && point.Y <= rect.Y + rect.Height + 16;
    }

    private static AutomationFindMatch RecordedPoint(DesktopPhysicalPoint point, DesktopPhysicalRect bounds)
    {
        // A 56-pixel box centred on the spot. For example, spot (400, 300) gives a box at (372,
        // 272). Its confidence is 0 to mark it as a guess.
        const int size = 56;
        var rect = new AutomationRect(point.X - size / 2, point.Y - size / 2, size, size);
        return new AutomationFindMatch(
            string.Empty, 0, new AutomationRect(rect.X - bounds.Left, rect.Y - bounds.Top, size, size), rect, "point");
    }

    // ------------------------------------------------------------------ video edits

    /// <summary>
    /// Builds the edit state for a finished capture: the timeline analysis and video output, the
    /// brand kit, the camera motion, the sketches, the look, the device frame, the captions and
    /// an optional intro. The camera motion stays automatic by default — "off" drops it, "script"
    /// sets the motion from the plan's zooms.
    /// </summary>
    private RecordingEditState BuildVideoEdit(
        RecordingResult recorded,
        JsonElement parameters,
        MotionPlan plan,
        AppSettings settings,
        out string zoomMode)
    {
        var source = RecordingEditSourceInfo.FromRecordingResult(recorded);
        var analysis = RecordingEditTimelineAnalyzer.Analyze(source, settings.RecordingAutoZoomSensitivity);
        var state = RecordingEditState.Create(source)
            .WithTimelineAnalysis(
                analysis.SmartZoomSuggestions,
                analysis.CommandKeyEventCount,
                analysis.SourceBounds,
                analysis.CursorSamples,
                analysis.MouseClickEvents,
                analysis.BakedPresentation,
                analysis.PresentationIntent,
                analysis.CommandKeyEvents)
            .WithTemporalHistoryResetTimestamps(analysis.DiscontinuityMediaTimes100Nanoseconds)
            .WithVideoOutput(settings.RecordingResolution, settings.RecordingQuality);
        var brandKit = ResolveBrandKit(parameters);
        if (brandKit is not null)
        {
            var backgroundPng = Array.Empty<byte>();
            // An unreadable background leaves an empty PNG, and the rest of the brand kit still
            // applies.
            try { backgroundPng = BrandKits.LoadBackgroundPng(brandKit, _paths, false); } catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
            state = BrandKits.ToRecording(brandKit, state, backgroundPng);
        }
        // Edit coordinates and camera motion use the analysed source bounds when they are valid,
        // else the plan's own bounds.
        var frame = analysis.SourceBounds is { } editing && editing.IsValid
            ? new DesktopPhysicalRect(editing.Left, editing.Top, editing.Left + editing.Width, editing.Top + editing.Height)
            : plan.Bounds;
        // With no "zoom" given, a plan with zooms defaults to "script", otherwise to "auto".
        // Unknown values become "auto" below.
        var zoom = (ReadString(parameters, "zoom") ?? (plan.HasZooms ? "script" : "auto")).Trim().ToLowerInvariant();
        zoomMode = zoom is "auto" or "script" or "off" ? zoom : "auto";
        // "script" loads the plan's keyframes but enables the track only when the plan has zooms.
        // "auto" enables it only if earlier steps left keyframes.
        state = zoomMode switch
        {
            "script" => state.WithCameraKeyframes(plan.CameraKeyframes(
                    frame, state.Source.Duration100Nanoseconds))
                .WithCameraTrackEnabled(plan.HasZooms),
            "off" => state.WithCameraTrackEnabled(false),
            _ => state.WithCameraTrackEnabled(state.CameraTrack.Keyframes.Count > 0),
        };
        // Sketches use the same frame as the camera motion, so both share one coordinate space.
        state = state.WithRegionEffects(plan.Sketches(frame));
        state = WithLook(state, parameters, analysis, brandKit is not null);
        var device = AutomationDevice.Read(parameters, out _);
        if (device is not null)
        {
            // The device picture is sized to the source, not to the edit frame.
            state = state.WithPickedDevice(AutomationDevice.ForPicture(device, state.Source.Width, state.Source.Height));
        }
        // Captions are laid out against the source size.
        var captions = plan.Captions(source.Width, source.Height);
        // Captions take on the appearance of the video style when there is one.
        if (state.VideoStyle is { } captionStyle)
        {
            captions = captions.Select(caption => RecordingVideoStyleApplier.ApplyCaptionAppearance(caption, captionStyle)).ToArray();
        }
        state = state.WithCaptions(captions);
        // An opening title screen described by the request; the brand kit's font applies when
        // the intro names none.
        if (parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty("intro", out var introProperty)
            && AgentIntro.AsSpec(JsonNode.Parse(introProperty.GetRawText())) is { } intro)
        {
            // Collects the reasons a style cannot be resolved; they become the bad-intro message.
            List<string> miss = [];
            List<string> fix = [];
            var introStyle = AgentIntro.ResolveStyle(intro, allowJson: false, miss, fix)
                ?? throw new AutomationAbortException("bad-intro", string.Join(" ", miss));
            var scene = AgentIntro.Build(introStyle, intro, state, preview: false, fix);
            // The brand font applies only when the intro's font is missing or empty.
            if (brandKit?.FontFamily is { } titleFont && AgentIntro.Text(intro, "font") is not { Length: > 0 })
            {
                scene = scene with { FontFamily = titleFont };
            }

            state = state.WithIntro(scene);
        }
        return state;
    }

    /// <summary>
    /// The standing look of a take: beautify polish unless the look is "plain" — without the
    /// background when a brand kit brings its own, and with its motion blur off — then the cursor
    /// option and the requested motion blur.
    /// </summary>
    private static RecordingEditState WithLook(
        RecordingEditState state, JsonElement parameters, RecordingEditTimelineAnalysis analysis, bool brandKit)
    {
        var motionBlur = ReadMotionBlur(parameters);
        // Any look other than "plain" applies the polish, including a missing look. The match
        // ignores case and surrounding spaces.
        if (!string.Equals(ReadString(parameters, "look")?.Trim(), "plain", StringComparison.OrdinalIgnoreCase))
        {
            // A brand kit brings its own background; the motion blur is set from the request below.
            var beautify = BeautifyOptions.All with { Background = !brandKit, MotionBlur = false };
            state = RecordingBeautify.Apply(
                state, beautify, state.Source.Width, state.Source.Height, analysis, Random.Shared, out _);
        }

        // The requested motion blur applies even to a plain look, and is off when none is
        // requested.
        return WithCursorOption(state, parameters, analysis).WithMotionBlur(motionBlur);
    }

    /// <summary>
    /// The cursor option: the pointer size (percent of the rest size), the click effect and
    /// loop-to-start. A pointer that was off gets the Glenbrook style first. Anything left unset
    /// keeps what the take has. A take without cursor samples, or with its pointer baked into
    /// the frames, has no separate pointer to style and is left as it is.
    /// </summary>
    private static RecordingEditState WithCursorOption(
        RecordingEditState state, JsonElement parameters, RecordingEditTimelineAnalysis analysis)
    {
        // && binds tighter than ||, so the baked-cursor flag is checked only when the take has
        // baked presentation.
        if (parameters.ValueKind != JsonValueKind.Object
            || !parameters.TryGetProperty("cursor", out var option) || option.ValueKind != JsonValueKind.Object
            || analysis.CursorSamples.Count == 0 || analysis.BakedPresentation is { } baked
            && baked.HasFlag(RecordingTimelineBakedPresentation.Cursor))
        {
            return state;
        }

        var cursor = state.Cursor;
        if (!cursor.IsEnabled)
        {
            cursor = cursor with { Style = RecordingCursorStyle.Glenbrook };
        }

        if (ReadDouble(option, "size") is { } size)
        {
            // Rounded, then clamped to 50–400. For example, 37.6 becomes 50 and 150.4 becomes 150.
            cursor = cursor with { SizePercent = (int)Math.Clamp(Math.Round(size), 50, 400) };
        }

        // A missing or unknown click name keeps the current effect.
        cursor = cursor with { ClickEffect = ReadClickEffect(option) ?? cursor.ClickEffect };
        if (ReadBool(option, "loop") is { } loop)
        {
            cursor = cursor with { LoopToStart = loop };
        }

        return state.WithCursor(cursor);
    }

    /// <summary>Reads the "click" effect of a cursor option: none, the press flash, the target prompt, the ping ring, the touch bloom, the halo or the spark burst.</summary>
    private static RecordingClickEffectStyle? ReadClickEffect(JsonElement option) =>
        ReadString(option, "click")?.Trim().ToLowerInvariant() switch
        {
            "none" => RecordingClickEffectStyle.None,
            "press" => RecordingClickEffectStyle.PointerPress,
            "target" => RecordingClickEffectStyle.Target,
            "ring" => RecordingClickEffectStyle.Ring,
            "touch" => RecordingClickEffectStyle.Touch,
            "halo" => RecordingClickEffectStyle.Halo,
            "spark" => RecordingClickEffectStyle.Spark,
            _ => null,
        };

    /// <summary>Moves a finished recording and its sidecars to the final location.</summary>
    private static RecordingResult MoveTake(RecordingResult recorded, string target)
    {
        // The target must include a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // An existing file at the target is replaced.
        File.Move(recorded.FilePath, target, overwrite: true);
        string? timeline = null;
        if (recorded.TimelinePath is { } source && File.Exists(source))
        {
            // The timeline sidecar is renamed after the new file. It stays null when the sidecar
            // was missing.
            timeline = target + ".galdavio-timeline";
            File.Move(source, timeline, overwrite: true);
        }

        // The voice stems sidecar moves with the take.
        var stems = RecordingVoiceStems.PathFor(recorded.FilePath);
        if (File.Exists(stems))
        {
            File.Move(stems, RecordingVoiceStems.PathFor(target), overwrite: true);
        }

        return recorded with { FilePath = target, TimelinePath = timeline };
    }

    /// <summary>Best-effort removal of a recording, its timeline sidecar and its voice stems.</summary>
    private static void TryDeleteRecording(string path, string? timelinePath)
    {
        // Without a timeline path, the default sidecar name is tried. Each file is removed on its
        // own, so one locked file does not stop the others.
        foreach (var file in new[] { path, timelinePath ?? path + ".galdavio-timeline",
            RecordingVoiceStems.PathFor(path) })
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Asks whether a request may move the mouse and type, unless an earlier answer stands.
    /// Concurrent requests from one session share one question; the answer is recorded for the
    /// session, and an "always" answer is remembered for the client.
    /// </summary>
    private async Task<AutomationConsent> EnsureDriveApprovedAsync(
        AutomationRequest request, string label, int steps, int? maxSeconds)
    {
        // A standing answer skips the prompt.
        if (DriveDecision(request) is { } decided)
        {
            return decided ? AutomationConsent.Allow : AutomationConsent.Deny;
        }

        var theme = _settings().EditorTheme;
        // The key is the kind plus the session, so a drive question does not share a key with
        // questions of another kind.
        var answer = await AskOnceAsync(
            "drive " + request.Session,
            () => AutomationConsentPrompt.AskDriveAsync(ClientName(request), label, steps, maxSeconds, theme))
            .ConfigureAwait(false);
        // Every answer is recorded for the session, including a refusal or no answer.
        Record(_driveSessions, request.Session, answer);
        if (answer == AutomationConsent.Always)
        {
            RememberAlwaysAllowed(request, drive: true);
        }

        return answer;
    }

    private static void EnsureDriveAllowed(AutomationConsent answer)
    {
        // Only Allow and Always get past here.
        if (answer is AutomationConsent.Deny or AutomationConsent.NoAnswer)
        {
            throw new AutomationAbortException(
                answer == AutomationConsent.NoAnswer ? "no-answer" : "denied",
                Refusal(answer, "move the mouse and type"));
        }
    }

    /// <summary>An earlier answer that moves the mouse and types — the trust level that includes driving, a session's answer, or the remembered rule.</summary>
    private bool? DriveDecision(AutomationRequest request)
    {
        // Trusted mode and a remembered "always" rule win over any session answer.
        if (CurrentMode() == AutomationMode.Trusted || IsAlwaysAllowed(request, drive: true))
        {
            return true;
        }

        lock (_sessionSync)
        {
            return Standing(_driveSessions, request.Session);
        }
    }

    /// <summary>Records that the session may move the mouse and type.</summary>
    private void GrantDrive(string session)
    {
        lock (_sessionSync)
        {
            // TickCount64 is monotonic, so the timestamp is unaffected by changes to the wall
            // clock.
            _driveSessions[session] = new ConsentDecision(true, Environment.TickCount64);
        }
    }

    /// <summary>Motion blur: true means the 48-subframe high settings; an object picks the quality and the shutter angle; anything else turns it off.</summary>
    private static RecordingTemporalMotionBlurSettings ReadMotionBlur(JsonElement parameters)
    {
        // A plain true is the high quality with its default shutter angle.
        if (ReadBool(parameters, "motionBlur") is true)
        {
            return RecordingTemporalMotionBlurSettings.High48;
        }

        if (parameters.ValueKind != JsonValueKind.Object
            || !parameters.TryGetProperty("motionBlur", out var option) || option.ValueKind != JsonValueKind.Object)
        {
            return RecordingTemporalMotionBlurSettings.Off;
        }

        // A missing or unknown quality falls back to the high 48-subframe setting.
        var quality = (ReadString(option, "quality") ?? "high").Trim().ToLowerInvariant() switch
        {
            "ultra" => RecordingTemporalMotionBlurSettings.Ultra64,
            "cinematic" => RecordingTemporalMotionBlurSettings.Cinematic256,
            "film" => RecordingTemporalMotionBlurSettings.Film256,
            _ => RecordingTemporalMotionBlurSettings.High48,
        };
        // Defaults to 180, clamped to 90–360, then rounded. For example, 400 becomes 360.
        var shutter = (int)Math.Round(Math.Clamp(ReadDouble(option, "shutter") ?? 180, 90, 360));
        return quality.WithShutterAngle(shutter);
    }

    /// <summary>The take's speed multiplier, between half and double speed.</summary>
    private static double ReadSpeed(JsonElement parameters) => Math.Clamp(ReadDouble(parameters, "speed") ?? 1, 0.5, 2);

    /// <summary>
    /// Missing values, non-numbers (numeric strings included), NaN and infinities all read as null,
    /// so the caller's default applies.
    /// </summary>
    private static double? ReadDouble(JsonElement parameters, string name) =>
        parameters.ValueKind == JsonValueKind.Object
            && parameters.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var number)
            && double.IsFinite(number)
                ? number
                : null;

    /// <summary>
    /// Runs the request's steps and answers with their result, or with the refusal that stopped
    /// them.
    /// </summary>
    private async Task<AutomationResponse> PerformAsync(AutomationRequest request, CancellationToken cancellation)
    {
        // Missing params become an undefined element, which the readers treat as having no
        // properties.
        var parameters = request.Params ?? default;
        try
        {
            var id = request.Id;
            return AutomationResponse.Success(
                id,
                await PerformCoreAsync(
                    request,
                    parameters,
                    ReadArray(parameters, "steps"),
                    cancellation).ConfigureAwait(false));
        }
        catch (AutomationAbortException abort)
        {
            // Only refusals are answered here; any other exception reaches HandleAsync and is
            // reported as "failed".
            return AutomationResponse.Failure(request.Id, abort.Code, abort.Message);
        }
    }

    /// <summary>
    /// The "before" steps, run first against the same target. A failed before is reported as its
    /// own failure, with the steps' own refusal beside it.
    /// </summary>
    private async Task<AutomationAbortException?> RunBeforeAsync(
        AutomationRequest request, JsonElement parameters, CancellationToken cancellation)
    {
        var before = ReadArray(parameters, "before");
        // With no before steps nothing runs, and there is no failure to report.
        if (before.Length == 0)
        {
            return null;
        }

        try
        {
            await PerformCoreAsync(request, parameters, before, cancellation).ConfigureAwait(false);
            return null;
        }
        catch (AutomationAbortException failure)
        {
            // The code is kept, and Drove is carried over so the caller knows whether input
            // already happened.
            return new AutomationAbortException(failure.Code, "The before steps did not finish: " + failure.Message)
            {
                Drove = failure.Drove,
            };
        }
    }
}
