using System.Reflection;
using System.Text.Json;
using GaldaVio.Core;
using GaldaVio.Windows;

namespace GaldaVio.Automation;

/// <summary>
/// The front of the automation channel: which handler answers each method, the consent a method
/// needs before it may look at the screen, the session answers and the "always" rules, and the
/// activity log every request is written to.
/// </summary>
internal sealed partial class AutomationService : IDisposable
{
    private const string AuditFileName = "automation.jsonl";

    /// <summary>
    /// The methods that look at the screen, capture it or drive it, and so need the user's consent.
    /// Status, the catalog and the state of a run are read freely.
    /// </summary>
    private static readonly HashSet<string> ConsentMethods = new(StringComparer.Ordinal)
    {
        "list_windows", "capture_screenshot", "describe_screen", "read_text", "find", "perform",
        "record_video", "capture_sequence", "resume_sequence", "recapture_step",
        "list_walkthroughs", "get_walkthrough", "edit_walkthrough", "run_walkthrough",
    };

    /// <summary>
    /// The methods that use the screen themselves, one at a time. Runs take the gate per step, so
    /// the sequence methods never hold it.
    /// </summary>
    private static readonly HashSet<string> GatedMethods = new(StringComparer.Ordinal)
    {
        "capture_screenshot", "describe_screen", "read_text", "find", "perform", "record_video", "run_walkthrough",
    };

    /// <summary>
    /// Routes a request to its handler. The names here are the tools <see cref="AutomationTools"/>
    /// offers, one for one; anything else is answered as an unknown method.
    /// </summary>
    private async Task<AutomationResponse> DispatchAsync(AutomationRequest request, CancellationToken cancellation)
    {
        if (!AutomationTools.Names.Contains(request.Method, StringComparer.Ordinal))
        {
            return AutomationResponse.Failure(request.Id, "unknown-method",
                $"GaldaVio Pro has no method '{request.Method}'. The methods are: {string.Join(", ", AutomationTools.Names)}.");
        }

        if (ConsentMethods.Contains(request.Method) && await EnsureApprovedAsync(request).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        if (!GatedMethods.Contains(request.Method))
        {
            return await RouteAsync(request, cancellation).ConfigureAwait(false);
        }

        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            return await RouteAsync(request, cancellation).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<AutomationResponse> RouteAsync(AutomationRequest request, CancellationToken cancellation) => request.Method switch
    {
        "status" => AutomationResponse.Success(request.Id, Status(request)),
        "catalog" => AutomationResponse.Success(request.Id, new
        {
            brandKits = ListBrandKits(),
            devices = AutomationDevice.List(),
            walkthroughs = ListWalkthroughs(),
        }),
        "list_windows" => AutomationResponse.Success(request.Id, ListWindows()),
        "capture_screenshot" => await CaptureScreenshotAsync(request, cancellation).ConfigureAwait(false),
        "describe_screen" or "read_text" => await DescribeScreenAsync(request, cancellation).ConfigureAwait(false),
        "find" => await FindAsync(request, cancellation).ConfigureAwait(false),
        "perform" => await PerformAsync(request, cancellation).ConfigureAwait(false),
        "record_video" => await RecordVideoAsync(request, cancellation).ConfigureAwait(false),
        "capture_sequence" or "resume_sequence" or "sequence_status" or "cancel_sequence" =>
            await BatchCall(request, cancellation).ConfigureAwait(false),
        "recapture_step" => await RecaptureAsync(request, cancellation).ConfigureAwait(false),
        _ => await WalkthroughToolAsync(request, cancellation).ConfigureAwait(false),
    };

    private AutomationStatus Status(AutomationRequest request)
    {
        var settings = _settings();
        bool approved;
        lock (_sessionSync)
        {
            approved = Standing(_sessions, request.Session) == true;
        }

        return new AutomationStatus(
            typeof(AutomationService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown",
            settings.AutomationMode.ToString(),
            _paths.OutputDirectory,
            approved || settings.AutomationMode == AutomationMode.Trusted || IsAlwaysAllowed(request, drive: false));
    }

    private static AutomationWindowInfo[] ListWindows()
    {
        var displays = DisplayEnumerator.GetDisplays();
        return WindowEnumerator.GetEligibleWindows(displays, unchecked((uint)Environment.ProcessId))
            .Select(window => Describe(window, displays))
            .ToArray();
    }

    /// <summary>
    /// The text on the target as lines, in capture and desktop pixels, with the words of each.
    /// Lines that read as sensitive come back masked. read_text answers the same, so an agent
    /// that asks either way reads what is on the screen.
    /// </summary>
    private async Task<AutomationResponse> DescribeScreenAsync(AutomationRequest request, CancellationToken cancellation)
    {
        var parameters = request.Params ?? default;
        var (whole, window, code, error) = await AcquireTargetAsync(parameters, cancellation).ConfigureAwait(false);
        if (error is not null || whole is null)
        {
            return AutomationResponse.Failure(request.Id, code ?? "capture-failed", error ?? "The screen could not be captured.");
        }

        var (crop, cropCode, cropError) = await ResolveCropAsync(whole, parameters, null, cancellation).ConfigureAwait(false);
        if (cropError is not null)
        {
            return AutomationResponse.Failure(request.Id, cropCode!, cropError);
        }

        var frame = crop is { } area ? Crop(whole, area) : whole;
        var analysis = await RecognizeAsync(frame, parameters, cancellation).ConfigureAwait(false);
        if (analysis is null)
        {
            return AutomationResponse.Failure(request.Id, "ocr-unavailable", "No text recogniser is available on this PC.");
        }

        var sensitive = SensitiveBoxes(analysis, frame);
        var lines = analysis.Lines.Take(MaximumLinesReturned).Select(line =>
        {
            var hidden = sensitive.Any(box => Intersects(box, line.Bounds));
            return new AutomationTextLine(
                hidden ? Mask(line.Text) : line.Text,
                Rect(line.Bounds),
                ToDesktop(line.Bounds, frame),
                line.Words.Select(word => new AutomationTextWord(hidden ? Mask(word.Text) : word.Text, Rect(word.Bounds))).ToArray(),
                hidden);
        }).ToArray();
        var settings = _settings();
        return AutomationResponse.Success(request.Id, new AutomationScreenDescription(
            Rect(frame.CapturedBounds),
            frame.Source.CaptureScale,
            settings.OcrProvider.ToString(),
            ReadString(parameters, "language") ?? settings.OcrLanguage,
            lines.Length,
            lines.Sum(line => line.Words.Count),
            lines.Count(line => line.Sensitive),
            lines,
            window is null ? null : Describe(window, DisplayEnumerator.GetDisplays())));
    }

    /// <summary>Where a piece of text shows on the target, best match first.</summary>
    private async Task<AutomationResponse> FindAsync(AutomationRequest request, CancellationToken cancellation)
    {
        var parameters = request.Params ?? default;
        var query = ReadString(parameters, "query");
        if (string.IsNullOrWhiteSpace(query))
        {
            return AutomationResponse.Failure(request.Id, "bad-query", "find needs a query: the text to look for.");
        }

        var (frame, _, code, error) = await AcquireTargetAsync(parameters, cancellation).ConfigureAwait(false);
        if (error is not null || frame is null)
        {
            return AutomationResponse.Failure(request.Id, code ?? "capture-failed", error ?? "The screen could not be captured.");
        }

        var analysis = await RecognizeAsync(frame, parameters, cancellation).ConfigureAwait(false);
        if (analysis is null)
        {
            return AutomationResponse.Failure(request.Id, "ocr-unavailable", "No text recogniser is available on this PC.");
        }

        var matches = Match(analysis, query, frame).ToArray();
        if (!matches.Any(match => match.Confidence >= 0.9) && await ReadAgainAsync(frame, analysis, parameters, cancellation).ConfigureAwait(false) is { } reread)
        {
            matches = Match(reread, query, frame).ToArray();
        }

        var limit = Math.Clamp(ReadInt(parameters, "limit") ?? 10, 1, 100);
        return AutomationResponse.Success(request.Id, new AutomationFindResult(query, Rect(frame.CapturedBounds), matches.Take(limit).ToArray()));
    }

    // ------------------------------------------------------------------ consent

    /// <summary>
    /// Null when the request may go ahead; otherwise the refusal. Off refuses everything that
    /// needs consent, Trusted and a remembered "always" allow it, and Ask asks once per session.
    /// </summary>
    private async Task<AutomationResponse?> EnsureApprovedAsync(AutomationRequest request)
    {
        var mode = CurrentMode();
        if (mode == AutomationMode.Off)
        {
            return AutomationResponse.Failure(request.Id, "automation-off",
                "AI access to GaldaVio Pro is off. The user can turn it on in Settings, under Automation.");
        }

        if (mode == AutomationMode.Trusted || IsAlwaysAllowed(request, drive: false))
        {
            return null;
        }

        bool? standing;
        lock (_sessionSync)
        {
            standing = Standing(_sessions, request.Session);
        }

        var answer = standing switch
        {
            true => AutomationConsent.Allow,
            false => AutomationConsent.Deny,
            null => await AskOnceAsync(
                "screen " + request.Session,
                () => AutomationConsentPrompt.AskAsync(ClientName(request), _settings().EditorTheme)).ConfigureAwait(false),
        };
        if (standing is null)
        {
            Record(_sessions, request.Session, answer);
            if (answer == AutomationConsent.Always)
            {
                RememberAlwaysAllowed(request, drive: false);
            }
        }

        return answer is AutomationConsent.Allow or AutomationConsent.Always
            ? null
            : AutomationResponse.Failure(request.Id, answer == AutomationConsent.NoAnswer ? "no-answer" : "denied", Refusal(answer, "use GaldaVio Pro"));
    }

    /// <summary>
    /// Concurrent requests that need the same question share one prompt; the question is
    /// forgotten once answered, so the recorded answer decides from then on.
    /// </summary>
    private async Task<AutomationConsent> AskOnceAsync(string key, Func<Task<AutomationConsent>> ask)
    {
        Task<AutomationConsent> pending;
        lock (_sessionSync)
        {
            if (!_consentAsks.TryGetValue(key, out pending!))
            {
                pending = ask();
                _consentAsks[key] = pending;
            }
        }

        try
        {
            return await pending.ConfigureAwait(false);
        }
        finally
        {
            lock (_sessionSync)
            {
                if (_consentAsks.TryGetValue(key, out var current) && ReferenceEquals(current, pending))
                {
                    _consentAsks.Remove(key);
                }
            }
        }
    }

    /// <summary>
    /// An allowed session stays allowed. A refusal holds for a minute, so a client that retries at
    /// once is not answered with a new prompt; after that the user is asked again.
    /// </summary>
    private static bool? Standing(Dictionary<string, ConsentDecision> decisions, string session)
    {
        if (!decisions.TryGetValue(session, out var decision))
        {
            return null;
        }

        if (decision.Settled)
        {
            return true;
        }

        return Environment.TickCount64 - decision.Generation < DenialHoldMilliseconds ? false : null;
    }

    private void Record(Dictionary<string, ConsentDecision> decisions, string session, AutomationConsent answer)
    {
        lock (_sessionSync)
        {
            decisions[session] = new ConsentDecision(answer is AutomationConsent.Allow or AutomationConsent.Always, Environment.TickCount64);
        }
    }

    private AutomationMode CurrentMode() => _settings().AutomationMode;

    private static string ClientName(AutomationRequest request) =>
        string.IsNullOrWhiteSpace(request.Client) ? "An AI app" : request.Client.Trim();

    private bool IsAlwaysAllowed(AutomationRequest request, bool drive)
    {
        var settings = _settings();
        var list = drive ? settings.AutomationAlwaysAllowedDrive : settings.AutomationAlwaysAllowed;
        var name = ClientName(request);
        lock (settings)
        {
            return list.Contains(name, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Remembers "always" for the client; a drive rule also covers looking at the screen, since
    /// moving the mouse over a window shows it. The settings are saved, so the rule outlives the
    /// session.
    /// </summary>
    private void RememberAlwaysAllowed(AutomationRequest request, bool drive)
    {
        var name = ClientName(request);
        _ = SettingsGate.UpdateAsync(_settings(), settings =>
        {
            if (!settings.AutomationAlwaysAllowed.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                settings.AutomationAlwaysAllowed.Add(name);
            }

            if (drive && !settings.AutomationAlwaysAllowedDrive.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                settings.AutomationAlwaysAllowedDrive.Add(name);
            }
        }, _paths);
    }

    private static string Refusal(AutomationConsent answer, string what) => answer == AutomationConsent.NoAnswer
        ? $"Nobody answered the request to {what} within {AutomationConsentPrompt.AnswerMinutes} minutes. Ask the user to be at the PC and try again."
        : $"The user did not allow this app to {what}. Don't retry at once; ask the user first.";

    // ------------------------------------------------------------------ activity log

    /// <summary>
    /// One line per request in the activity log: when, which app and session, what it asked for,
    /// how it ended, and the file it wrote. A log that cannot be written never fails the request.
    /// </summary>
    private void Audit(AutomationRequest request, AutomationResponse response, DateTimeOffset started)
    {
        string? path = null;
        if (response.Result is { ValueKind: JsonValueKind.Object } result && result.TryGetProperty("path", out var written) && written.ValueKind == JsonValueKind.String)
        {
            path = written.GetString();
        }

        var entry = JsonSerializer.Serialize(new
        {
            at = started,
            ms = (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds,
            client = request.Client,
            session = request.Session,
            method = request.Method,
            ok = response.Ok,
            code = response.Code,
            path,
        }, AutomationJson.Options);
        try
        {
            Directory.CreateDirectory(_paths.DiagnosticsDirectory);
            lock (_sessionSync)
            {
                File.AppendAllText(Path.Combine(_paths.DiagnosticsDirectory, AuditFileName), entry + Environment.NewLine);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    // ------------------------------------------------------------------ reading requests

    private static string? ReadString(JsonElement parameters, string name) =>
        parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>Whole numbers only; a fraction, a string or anything out of range reads as null.</summary>
    private static int? ReadInt(JsonElement parameters, string name) =>
        parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
                ? number
                : null;

    private static long? ReadLong(JsonElement parameters, string name) =>
        parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
                ? number
                : null;

    /// <summary>Whether an annotation names what it points at: a query or a box, at top level or under target.</summary>
    private static bool HasTarget(JsonElement spec)
    {
        var target = ReadObject(spec, "target") is { ValueKind: JsonValueKind.Object } nested ? nested : spec;
        return ReadString(target, "query") is not null || ReadInt(target, "x") is not null || ReadInt(target, "y") is not null;
    }

    /// <summary>A window by its handle, else by its exact title, else by a title that contains the text.</summary>
    private static WindowDescriptor? FindWindow(IReadOnlyList<WindowDescriptor> windows, JsonElement parameters)
    {
        if (ReadLong(parameters, "handle") is { } handle)
        {
            return windows.FirstOrDefault(window => window.Handle == (nint)handle);
        }

        var title = ReadString(parameters, "title");
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        return windows.FirstOrDefault(window => window.Title == title)
            ?? windows.FirstOrDefault(window => window.Title.Contains(title, StringComparison.OrdinalIgnoreCase));
    }

    private static AutomationRect Rect(DesktopPhysicalRect rect) => new(rect.Left, rect.Top, rect.Width, rect.Height);

    private static AutomationWindowInfo Describe(WindowDescriptor window, IReadOnlyList<DisplayDescriptor> displays)
    {
        var index = displays.ToList().FindIndex(display => display.MonitorHandle == window.Display.MonitorHandle);
        return new AutomationWindowInfo(
            window.Handle.ToInt64(),
            window.Title,
            window.ProcessName,
            Rect(window.CaptureBounds),
            Rect(window.ContentBounds),
            index + 1,
            window.Display.CaptureScale,
            window.IsMaximized);
    }

    public void Dispose()
    {
        StopJob();
        _gate.Dispose();
    }
}
