using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GaldaVio.Core;
using GaldaVio.Windows;

namespace GaldaVio.Automation;

internal sealed partial class AutomationService : IDisposable
{
    /// <summary>
    /// What the pointer down at <paramref name="index"/> amounted to once the
    /// gesture gathering had a chance to rename it. A plain press and release is
    /// a click, the same press twice inside the double-click time is a double
    /// click, and a release that moved more than the dead zone is a drag.
    /// </summary>
    private static (WalkthroughStep Step, int Last) PointerStep(IReadOnlyList<WalkthroughInput> inputs, int index, WindowDescriptor window)
    {
        WalkthroughInput down = inputs[index];
        // With no matching release, the release falls back to the press itself. The gesture then
        // cannot be a drag, and Math.Max(index, up) still returns index.
        int up = NextIndex(inputs, index, item => item.Kind == WalkthroughInputKind.MouseUp && item.Button == down.Button);
        WalkthroughInput release = up >= 0 ? inputs[up] : down;
        WalkthroughPoint at = Relative(down.X, down.Y, window);

        // The right button is checked before movement, so a right-button drag is still a right
        // click.
        if (down.Button == 2)
        {
            return (new WalkthroughStep("rightClick", null, null, at, null, null, null, null, false, null, null, null, null),
                Math.Max(index, up));
        }

        // Moving over 10 px on either axis makes a drag; 11 px right and 0 down is enough.
        if (Math.Abs(release.X - down.X) > 10 || Math.Abs(release.Y - down.Y) > 10)
        {
            return (new WalkthroughStep("drag", null, null, at, Relative(release.X, release.Y, window), null, null, null, false, null, null, null, null),
                Math.Max(index, up));
        }

        // The next press of any button is looked at, but it counts only if it is a left press
        // within the double-click time and within 4 px of the first.
        int next = NextIndex(inputs, Math.Max(index, up), item => item.Kind == WalkthroughInputKind.MouseDown);
        if (next >= 0)
        {
            WalkthroughInput second = inputs[next];
            if (second.Button == 1 && second.At - down.At <= DoubleClickTicks
                && Math.Abs(second.X - down.X) <= 4 && Math.Abs(second.Y - down.Y) <= 4)
            {
                // If the second press has no release, Last stays at the second press.
                int secondUp = NextIndex(inputs, next, item => item.Kind == WalkthroughInputKind.MouseUp && item.Button == 1);
                return (new WalkthroughStep("doubleClick", null, null, at, null, null, null, null, false, null, null, null, null),
                    Math.Max(next, secondUp));
            }
        }

        return (new WalkthroughStep("click", null, null, at, null, null, null, null, false, null, null, null, null),
            Math.Max(index, up));
    }

    /// <summary>
    /// Folds a burst of wheel events near the same spot into one scroll step and
    /// returns the index of the last event it used.
    /// </summary>
    private static int AddScroll(IReadOnlyList<WalkthroughInput> inputs, int index, WindowDescriptor window, List<WalkthroughStep> steps)
    {
        WalkthroughInput first = inputs[index];
        int delta = first.Delta;
        int last = index;
        for (int next = index + 1; next < inputs.Count; next++)
        {
            WalkthroughInput wheel = inputs[next];
            // The time gap is measured from the previous wheel event, so a long steady scroll
            // stays one step. The 40 px limit is measured from the first event, so the step stays
            // at one spot. Any other kind of input ends the burst.
            if (wheel.Kind != WalkthroughInputKind.Wheel || wheel.At - inputs[last].At > WheelBurstTicks
                || Math.Abs(wheel.X - first.X) > 40 || Math.Abs(wheel.Y - first.Y) > 40)
            {
                break;
            }
            delta += wheel.Delta;
            last = next;
        }

        // One notch is 120; a negative wheel delta scrolls down, a positive amount.
        int amount = (int)Math.Round(-delta / 120d);
        // Deltas of -120, -120 and -60 sum to -300, which gives 2.5, and Math.Round takes that to
        // the even 2. Less than half a notch rounds to zero and adds no step, but its events are
        // still counted as used.
        if (amount != 0)
        {
            steps.Add(new WalkthroughStep("scroll", null, null, Relative(first.X, first.Y, window), null, null, null, amount, false, null, null, null, null));
        }
        return last;
    }

    private static int NextIndex(IReadOnlyList<WalkthroughInput> inputs, int after, Func<WalkthroughInput, bool> match)
    {
        for (int index = after + 1; index < inputs.Count; index++)
        {
            if (match(inputs[index]))
            {
                return index;
            }
        }
        return -1;
    }

    private static WalkthroughPoint Relative(int x, int y, WindowDescriptor window) =>
        new(x - window.CaptureBounds.Left, y - window.CaptureBounds.Top);

    /// <summary>
    /// A key press as a chord such as "ctrl+shift+s", or null for keys a
    /// walkthrough does not replay, and for anything held with the Windows key.
    /// </summary>
    private static string? ChordName(WalkthroughInput input)
    {
        if (input.Win)
        {
            return null;
        }

        int key = input.VirtualKey;
        // Virtual keys 112 to 135 are F1 to F24, so 112 gives "f1". Letters and digits use their
        // uppercase ASCII codes, which are lowercased here. A modifier key on its own maps to
        // null, so a bare Ctrl press yields no chord.
        string? name = key switch
        {
            >= 112 and <= 135 => "f" + (key - 111).ToString(CultureInfo.InvariantCulture),
            (>= 65 and <= 90) or (>= 48 and <= 57) => ((char)key).ToString().ToLowerInvariant(),
            13 => "enter",
            9 => "tab",
            27 => "esc",
            32 => "space",
            8 => "backspace",
            46 => "delete",
            45 => "insert",
            36 => "home",
            35 => "end",
            33 => "pageup",
            34 => "pagedown",
            37 => "left",
            38 => "up",
            39 => "right",
            40 => "down",
            _ => null,
        };
        if (name is null)
        {
            return null;
        }

        // Modifiers always come in the order ctrl, alt, shift, so the same chord always produces
        // the same text.
        var chord = new StringBuilder();
        if (input.Ctrl)
        {
            chord.Append("ctrl+");
        }
        if (input.Alt)
        {
            chord.Append("alt+");
        }
        if (input.Shift)
        {
            chord.Append("shift+");
        }
        return chord.Append(name).ToString();
    }

    /// <summary>
    /// The phrase under a press and its place among the matches for that phrase,
    /// with a thumbnail around the press and, at native scale, a small icon crop.
    /// </summary>
    private async Task<(string? Label, int? Index, GaldaVio.Core.AcquiredFrame Thumbnail, GaldaVio.Core.AcquiredFrame? Icon)> LabelAtAsync(
        MediaFoundationRecordingReader.PreviewDecoder decoder, WalkthroughInput press,
        DesktopPhysicalRect recorded, WindowDescriptor window, CancellationToken cancellation)
    {
        // 400 ms back: the UI has moved on to whatever the pointer triggered.
        AcquiredFrame shot = ReadFrame(decoder, Math.Max(0, press.At - 400_000), recorded, window.Display, cancellation);
        // This maps desktop pixels to decoded frame pixels. A 2560 px wide recording decoded at
        // 1280 gives 0.5, and a press 1000 px from the left edge lands at x 500. Max(1) keeps a
        // zero-width rectangle from dividing by zero.
        double scale = (double)shot.Width / Math.Max(1, recorded.Width);
        int x = (int)Math.Round((press.X - recorded.Left) * scale);
        int y = (int)Math.Round((press.Y - recorded.Top) * scale);
        AcquiredFrame thumbnail = Crop(shot, PadAndFit(
            new ImagePixelRect(x, y, x + 1, y + 1), (int)(70 * scale), shot));
        // At native scale half is 28, giving a 56 by 56 crop.
        int half = (int)(28 * scale);
        // A small crop around the press, kept only when it fits and the frame is at native scale.
        AcquiredFrame? icon = x >= half && y >= half && x + half <= shot.Width && y + half <= shot.Height
            && Math.Abs(scale - 1) < 0.01
                ? Crop(shot, new ImagePixelRect(x - half, y - half, x + half, y + half))
                : null;

        CapturedTextAnalysis? analysis = await RecognizeAsync(shot, default, cancellation).ConfigureAwait(false);
        if (analysis is null)
        {
            return (null, null, thumbnail, icon);
        }

        // Lines are hit with 6 px of slack, and where several contain the press the smallest box
        // wins. The area is computed as long so the product cannot overflow int.
        CapturedTextLine? line = analysis.Lines
            .Where(line => x >= line.Bounds.Left - 6 && x <= line.Bounds.Right + 6
                && y >= line.Bounds.Top - 6 && y <= line.Bounds.Bottom + 6)
            .OrderBy(line => (long)line.Bounds.Width * line.Bounds.Height)
            .FirstOrDefault();
        if (line is null)
        {
            return (null, null, thumbnail, icon);
        }

        // Only the phrase under the pointer is worth matching against.
        string phrase = PhraseAt(line, x);
        // Text under two characters or over five words is not kept as a label.
        if (phrase.Length < 2 || Tokens(phrase).Length > 5)
        {
            return (null, null, thumbnail, icon);
        }

        // This order is the one occurrences are counted in. Whole lines come first, then text
        // containing the phrase exactly, then rows in 8 px bands from the top, then left to right
        // within a band.
        List<AutomationFindMatch> matches = Match(analysis, phrase, shot)
            .Where(match => match.Confidence >= 0.9)
            .OrderBy(match => match.Kind == "line" ? 0 : 1)
            .ThenBy(match => match.Text.Contains(phrase, StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(match => match.Bounds.Y / 8)
            .ThenBy(match => match.Bounds.X)
            .ToList();
        // found + 1 makes the index 1-based, matching the default of 1 a replayed step uses. A
        // press inside none of the matches drops the label, since replay could not pick the same
        // occurrence.
        int found = matches.FindIndex(match => x >= match.Bounds.X - 6 && x <= match.Bounds.X + match.Bounds.Width + 6
            && y >= match.Bounds.Y - 6 && y <= match.Bounds.Y + match.Bounds.Height + 6);
        return found >= 0 ? (phrase, found + 1, thumbnail, icon) : (null, null, thumbnail, icon);
    }

    private static string PhraseAt(CapturedTextLine line, int x)
    {
        // The words under and either side of the press, joined, so a click on "button" inside
        // "Continue button" reads naturally.
        List<CapturedTextWord> words = line.Words.OrderBy(word => word.Bounds.Left).ToList();
        // Without word boxes the whole line stands as the phrase.
        if (words.Count == 0)
        {
            return line.Text.Trim();
        }
        int nearest = words.FindIndex(word => x >= word.Bounds.Left - 4 && x <= word.Bounds.Right + 4);
        if (nearest < 0)
        {
            // When the press is off every word, the word whose centre is nearest wins. The tuple
            // compares distance first and then index, so a tie goes to the leftmost word.
            nearest = words.Select((word, index) => (Distance: Math.Abs((word.Bounds.Left + word.Bounds.Right) / 2 - x), index))
                .Min().index;
        }

        // Neighbouring words closer than about a line's height belong to the same phrase.
        double gap = Math.Max(4, line.Bounds.Height * 0.9);
        // A line 20 px tall allows gaps up to 18 px, and the 4 px floor covers very short lines.
        // Each side stops at the first wider gap.
        int start = nearest, end = nearest;
        while (start > 0 && words[start].Bounds.Left - words[start - 1].Bounds.Right <= gap)
        {
            start--;
        }
        while (end < words.Count - 1 && words[end + 1].Bounds.Left - words[end].Bounds.Right <= gap)
        {
            end++;
        }
        return string.Join(' ', words.Skip(start).Take(end - start + 1).Select(word => word.Text));
    }

    /// <summary>
    /// One frame of the recording at the given time, made fully opaque and
    /// tagged with the desktop rectangle it was recorded from.
    /// </summary>
    private static AcquiredFrame ReadFrame(MediaFoundationRecordingReader.PreviewDecoder decoder, long at, DesktopPhysicalRect recorded, DisplayDescriptor display, CancellationToken cancellation)
    {
        RecordingPreviewFrame preview = decoder.ReadFrame(at, forceSeek: true, cancellation);

        // The reader hands over its own buffer, so the rows are copied out.
        byte[] pixels = new byte[checked(preview.Width * preview.Height * 4)];
        for (int row = 0; row < preview.Height; row++)
        {
            // Source rows step by Stride, which can exceed Width * 4, while destination rows are
            // packed to exactly Width * 4 bytes.
            Buffer.BlockCopy(preview.BgraPixels, row * preview.Stride, pixels, row * preview.Width * 4, preview.Width * 4);
        }

        // The frame is treated as fully opaque.
        for (int alpha = 3; alpha < pixels.Length; alpha += 4)
        {
            pixels[alpha] = 255;
        }

        return new AcquiredFrame(pixels, preview.Width, preview.Height, display,
            "B8G8R8A8_UNORM", "sRGB", "opaque", false, 0, null, CaptureSourceKind.Display,
            null, recorded, null, "walkthrough-rehearsal", null, null);
    }
    public static WalkthroughScript? LoadWalkthrough(string path) =>
        JsonSerializer.Deserialize<WalkthroughScript>(File.ReadAllText(path), AutomationJson.Options);

    public static void SaveWalkthrough(WalkthroughScript script, string path)
    {
        string temp = path + ".tmp";
        // The script is written to a side file and then moved over the target, so a failed write
        // leaves the previous script intact.
        File.WriteAllText(temp, JsonSerializer.Serialize(script, ManifestJson));
        File.Move(temp, path, overwrite: true);
    }

// Runs a saved walkthrough locally as a video rehearsal and hands back the result,
// or the reason it stopped.
public async Task<(AutomationVideoResult? Result, string? Abort)> PerformWalkthroughAsync(string scriptPath, CancellationToken cancellation)
{
    GrantDrive(LocalWalkthroughSession);
    var request = new AutomationRequest(0, LocalWalkthroughSession, "GaldaVio Pro", "run_walkthrough", null);
    // The wait sits outside the try, so a cancelled wait never releases a gate it did not take.
    await _gate.WaitAsync(cancellation).ConfigureAwait(false);
    try
    {
        JsonElement overrides = JsonSerializer.SerializeToElement(new { mouse = false });
        var result = await PerformWalkthroughCoreAsync(request, scriptPath, overrides, cancellation).ConfigureAwait(false);
        return (result, null);
    }
    catch (AutomationAbortException exception)
    {
        // Only abort exceptions become a reason; anything else propagates after the gate is
        // released.
        return (null, exception.Message);
    }
    finally
    {
        _gate.Release();
    }
}

// The window a walkthrough drives: the one with its recorded title, else one of its process.
private static WindowDescriptor? FindWalkthroughWindow(WalkthroughScript script)
{
    IReadOnlyList<WindowDescriptor> all = WindowEnumerator.GetEligibleWindows(
        DisplayEnumerator.GetDisplays(), checked((uint)Environment.ProcessId));
    // An exact, case-sensitive title match wins over a process match. Among several candidates the
    // first listed is used.
    return all.FirstOrDefault(candidate => candidate.Title == script.WindowTitle)
        ?? all.FirstOrDefault(candidate => string.Equals(candidate.ProcessName, script.ProcessName, StringComparison.OrdinalIgnoreCase));
}

// Whether a target is showing what its walkthrough was recorded against, as the share
// of the recorded start lines that can be read on it now.
public async Task<(double Match, IReadOnlyList<string> Missing, string? Abort)> CheckWalkthroughStartAsync(
    string scriptPath, CancellationToken cancellation)
{
    WalkthroughScript? script = LoadWalkthrough(scriptPath);
    if (script?.StartLines is not { Count: > 0 } lines)
    {
        // With no recorded start lines there is nothing to compare, which counts as a full match.
        return (1, Array.Empty<string>(), null);
    }

    WindowDescriptor? window = FindWalkthroughWindow(script);
    if (window is null)
    {
        return (0, Array.Empty<string>(), $"{script.ProcessName} is not open.");
    }

    JsonElement target = JsonSerializer.SerializeToElement(new { window = window.Handle.ToInt64() });
    var (lockedFrame, _, _, abort) = await AcquireTargetAsync(target, cancellation).ConfigureAwait(false);
    if (lockedFrame is null)
    {
        return (0, Array.Empty<string>(), abort);
    }

    CapturedTextAnalysis? analysis = await RecognizeAsync(lockedFrame, default, cancellation).ConfigureAwait(false);
    if (analysis is null)
    {
        // If recognition yields nothing, the check reports a full match.
        return (1, Array.Empty<string>(), null);
    }

    var visible = analysis.Lines.Select(line => Normalize(line.Text)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    string[] missing = lines.Where(line => !visible.Contains(Normalize(line))).ToArray();
    // Whole normalized lines are compared ignoring case. With 4 start lines and 1 missing, the
    // match is 0.75.
    return (1 - (double)missing.Length / lines.Count, missing, null);
}

    /// <summary>
    /// One recorded step as a video step: the label is the target when there is one,
    /// else the saved icon image, else the recorded point.
    /// </summary>
    private static JsonObject ToVideoStep(WalkthroughStep step, WindowDescriptor window, string folder)
    {
        // Every step gets the same 8 second timeout.
        var node = new JsonObject { ["action"] = step.Action, ["timeoutMs"] = 8000 };
        // An icon is used only when its file still exists and the step has a recorded point.
        // Otherwise Target(step.At) decides, and a null from it leaves the step without a target.
        JsonNode? target = step.Label is { } label
            ? Scoped(new JsonObject { ["query"] = label, ["index"] = step.Index ?? 1 }, step.At, window)
            : step.Icon is { } icon && File.Exists(Path.Combine(folder, icon)) && step.At is not null
                ? Scoped(new JsonObject { ["image"] = Path.Combine(folder, icon) }, step.At, window)
                : Target(step.At, window);
        if (target is not null)
        {
            node["target"] = target;
        }
        if (step.To is { } to)
        {
            node["to"] = Target(to, window);
        }
        if (step.Text is not null)
        {
            node["text"] = step.Text;
        }
        if (step.Keys is not null)
        {
            node["keys"] = step.Keys;
        }
        if (step.Amount is not null)
        {
            node["amount"] = step.Amount;
        }
        if (step.Zoom)
        {
            node["zoom"] = true;
        }
        if (!string.IsNullOrWhiteSpace(step.Sketch))
        {
            node["sketch"] = step.Sketch;
        }
        if (!string.IsNullOrWhiteSpace(step.Caption))
        {
            node["caption"] = step.Caption;
        }
        return node;
    }

    private string WalkthroughFolder => Path.Combine(_paths.OutputDirectory, "Walkthroughs");

    /// <summary>
    /// Lists, reads, edits and runs saved walkthroughs on an agent's request.
    /// </summary>
    private async Task<AutomationResponse> WalkthroughToolAsync(AutomationRequest request, CancellationToken cancellation)
    {
        JsonElement body = request.Params ?? default;

        // Listing needs no walkthrough name, so it is answered before the path is resolved.
        if (request.Method == "list_walkthroughs")
        {
            return AutomationResponse.Success(request.Id, ListWalkthroughs());
        }

        string? path = ResolveWalkthroughPath(ReadString(body, "walkthrough"));
        if (path is null)
        {
            return AutomationResponse.Failure(request.Id, "walkthrough-not-found",
                "No saved walkthrough has that name or path. Call list_walkthroughs.");
        }

        try
        {
            // Any method other than these two runs the walkthrough.
            return request.Method switch
            {
                "get_walkthrough" => AutomationResponse.Success(request.Id, new { path, script = LoadWalkthrough(path) }),
                "edit_walkthrough" => EditWalkthrough(request, path, body),
                _ => await RunWalkthroughAsync(request, path, body, cancellation).ConfigureAwait(false),
            };
        }
        catch (AutomationAbortException exception)
        {
            return AutomationResponse.Failure(request.Id, exception.Code, exception.Message);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only read, parse and access errors are reported this way; other exceptions
            // propagate.
            return AutomationResponse.Failure(request.Id, "bad-walkthrough", "The walkthrough could not be read or written: " + exception.Message);
        }
    }

    private string? ResolveWalkthroughPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        try
        {
            string full = Path.GetFullPath(value);
            // The trailing separator stops a sibling folder whose name merely starts with the same
            // text from passing the prefix test.
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(WalkthroughFolder)) + Path.DirectorySeparatorChar;
            // A full path is accepted only for an existing file inside the walkthrough folder.
            // Anything else is treated as a name.
            if (File.Exists(full) && full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return full;
            }
            // The extension is stripped before it is added back, so a name given with it does not
            // end up doubled.
            string name = value.EndsWith(".galdavio-script", StringComparison.OrdinalIgnoreCase)
                ? value[..^".galdavio-script".Length]
                : value;
            string candidate = Path.Combine(WalkthroughFolder, SanitizeFileName(name) + ".galdavio-script");
            return File.Exists(candidate) ? candidate : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // GetFullPath rejects malformed input by throwing, and that reads as not found.
            return null;
        }
    }

    /// <summary>The saved walkthroughs, newest first, so an agent can name one without knowing a path.</summary>
    private object[] ListWalkthroughs()
    {
        if (!Directory.Exists(WalkthroughFolder))
        {
            return Array.Empty<object>();
        }
        return Directory.EnumerateFiles(WalkthroughFolder, "*.galdavio-script")
            .Select(path => (Path: path, Script: LoadWalkthrough(path)))
            .Where(item => item.Script is not null)
            .OrderByDescending(item => item.Script!.Created)
            .Select(item => (object)new
            {
                name = item.Script!.Name,
                path = item.Path,
                menu = item.Script!.ProcessName,
                window = item.Script!.WindowTitle,
                steps = item.Script!.Steps.Count,
                speed = item.Script!.Speed,
                recorded = item.Script!.Created,
                startImage = item.Script!.StartImage is { } start ? Path.Combine(WalkthroughFolder, start) : null,
            })
            .ToArray();
    }
}
