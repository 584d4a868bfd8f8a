/*
 * Decides which pixels automation looks at and finds text in them. AcquireTargetAsync captures a
 * window with its popups composited in, an explicit desktop region, or a display. RecognizeAsync
 * runs OCR through the preferred provider first and then the others. Match scores OCR lines, and
 * rows merged by RowGroups, against a query. ResolveCropAsync turns the best match, or an explicit
 * rectangle, into a padded box kept inside the frame, and Crop copies that box out as its own
 * frame. Matching compares normalised, lowercased, lookalike-folded tokens, so the reported text
 * is never altered.
 */
using System.Text.Json;
using GaldaVio.App;
using GaldaVio.Core;
using GaldaVio.Imaging.Redaction;
using GaldaVio.Windows;

namespace GaldaVio.Automation;

/// <summary>The screen side of automation.</summary>
internal sealed partial class AutomationService : IDisposable
{
    /// <summary>
    /// Matches come in three kinds. A line that equals the query after normalising scores 1 and
    /// skips the other tests. A run of words equal to the query scores 0.95, less 0.02 for each
    /// other word on the line, with the cut capped at 0.25: two query words on a five-word line
    /// give 0.95 - 0.06 = 0.89. Any token overlap adds a "partial" match. All matches are buffered
    /// and sorted by confidence, then top, then left, so a caller taking the first still drives a
    /// full pass.
    /// </summary>
    private static IEnumerable<AutomationFindMatch> Match(CapturedTextAnalysis analysis, string query, AcquiredFrame frame)
    {
        string[] sought = Tokens(query);
        if (sought.Length == 0) yield break;
        var matches = new List<AutomationFindMatch>();
        // Merged rows are tried after the raw lines, so the same text can produce matches from
        // both.
        foreach (CapturedTextLine line in analysis.Lines.Concat(RowGroups(analysis)))
        {
            string[] lineTokens = Tokens(line.Text);
            if (lineTokens.Length == 0) continue;
            if (string.Equals(Normalize(line.Text), Normalize(query), StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(new AutomationFindMatch(line.Text, 1, Rect(line.Bounds), ToDesktop(line.Bounds, frame), "line"));
                continue;
            }
            for (int index = 0; index + sought.Length <= line.Words.Count; index++)
            {
                CapturedTextWord[] window = line.Words.Skip(index).Take(sought.Length).ToArray();
                if (!window.Select(word => Normalize(word.Text)).SequenceEqual(sought, StringComparer.OrdinalIgnoreCase)) continue;
                ImagePixelRect union = Union(window.Select(word => word.Bounds));
                // Counts the words on the line outside the matched run; each one lowers
                // confidence.
                int reads = Math.Max(0, line.Words.Count - sought.Length);
                matches.Add(new AutomationFindMatch(string.Join(' ', window.Select(word => word.Text)), Math.Round(0.95 - Math.Min(0.25, reads * 0.02), 3), Rect(union), ToDesktop(union, frame), "words"));
            }
            // Each query token is counted separately, so a repeated token counts twice.
            int shared = sought.Count(token => lineTokens.Contains(token, StringComparer.OrdinalIgnoreCase));
            if (shared > 0)
            {
                // Weighs the share of the query found at 0.6 and the share of the line covered at
                // 0.25. Query "save file" on a five-token line containing both gives 0.6 + 0.1 =
                // 0.7. Query "ok ok" on a line reading "ok" gives 0.6 + 0.5 = 1.1, which the 0.85
                // cap brings down.
                double score = (double)shared / sought.Length * 0.6 + (double)shared / lineTokens.Length * 0.25;
                matches.Add(new AutomationFindMatch(line.Text, Math.Round(Math.Min(0.85, score), 3), Rect(line.Bounds), ToDesktop(line.Bounds, frame), "partial"));
            }
        }
        foreach (AutomationFindMatch match in matches.OrderByDescending(match => match.Confidence).ThenBy(match => match.Bounds.Y).ThenBy(match => match.Bounds.X)) yield return match;
    }

    /// <summary>OCR often splits a paragraph into one line per column, which makes consecutive short lines on the same row — &quot;What they&quot; and &quot;did last&quot;. Matching has to see those rows whole.</summary>
    private static IEnumerable<CapturedTextLine> RowGroups(CapturedTextAnalysis analysis)
    {
        // Sorted by top and then left, so each group is seeded by the highest line still
        // unclaimed.
        var remaining = analysis.Lines.OrderBy(line => line.Bounds.Top).ThenBy(line => line.Bounds.Left).ToList();
        while (remaining.Count > 0)
        {
            CapturedTextLine first = remaining[0];
            remaining.RemoveAt(0);
            // The seed's height, at least 1, sets both tolerances below.
            int height = Math.Max(1, first.Bounds.Height);
            double middle = first.Bounds.Top + height / 2.0;
            var group = new List<CapturedTextLine> { first };
            // Walks backwards so RemoveAt never shifts an index not yet visited.
            for (int index = remaining.Count - 1; index >= 0; index--)
            {
                CapturedTextLine candidate = remaining[index];
                // A candidate joins when its vertical centre lies within 0.6 of the seed's height
                // from the seed's centre and its height differs by no more than the seed's height.
                // Seed top 100, height 20 (centre 110) and candidate top 105, height 18 (centre
                // 114) differ by 4 ≤ 12, so they group.
                if (Math.Abs(candidate.Bounds.Top + candidate.Bounds.Height / 2.0 - middle) <= height * 0.6
                    && Math.Abs(candidate.Bounds.Height - height) <= height)
                {
                    group.Add(candidate);
                    remaining.RemoveAt(index);
                }
            }
            // Single lines are skipped because they are already in analysis.Lines.
            if (group.Count < 2) continue;
            CapturedTextLine[] ordered = group.OrderBy(line => line.Bounds.Left).ToArray();
            // Text is joined left to right with spaces, and the words are concatenated in the same
            // order.
            yield return new CapturedTextLine(
                string.Join(' ', ordered.Select(line => line.Text)),
                Union(ordered.Select(line => line.Bounds)),
                ordered.SelectMany(line => line.Words).ToArray());
        }
    }

    /// <summary>Crop resolution, shared by describe_screen and read_text.</summary>
    private async Task<(ImagePixelRect? crop, string? errorCode, string? message)> ResolveCropAsync(AcquiredFrame frame, JsonElement parameters, CapturedTextAnalysis? analysis, CancellationToken cancellation)
    {
        // With no crop object the result is all nulls: no crop and no error.
        if (parameters.ValueKind != JsonValueKind.Object || !parameters.TryGetProperty("crop", out JsonElement crop) || crop.ValueKind != JsonValueKind.Object)
        {
            return (null, null, null);
        }
        // Padding defaults to 24 pixels and is clamped to 0–4096.
        int padding = Math.Clamp(ReadInt(crop, "padding") ?? 24, 0, 4096);
        string? query = ReadString(crop, "query");
        ImagePixelRect? chosen;
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Reuses an analysis the caller passes in and only runs OCR when there is none.
            analysis ??= await RecognizeAsync(frame, parameters, cancellation).ConfigureAwait(false);
            if (analysis is null) return (null, "ocr-unavailable", "No text recogniser is available on this PC, so crop.query cannot be resolved.");
            AutomationFindMatch? best = Match(analysis, query, frame).FirstOrDefault();
            // A second read is tried when nothing matched or the best is under 0.9. It replaces
            // the first only when it scores strictly higher.
            if ((best is null || best.Confidence < 0.9) && await ReadAgainAsync(frame, analysis, parameters, cancellation).ConfigureAwait(false) is { } stronger)
            {
                AutomationFindMatch? retry = Match(stronger, query, frame).FirstOrDefault();
                if (retry is not null && (best is null || retry.Confidence > best.Confidence)) best = retry;
            }
            // Anything under 0.5 is refused, so weak partial overlaps never pick a crop.
            if (best is null || best.Confidence < 0.5)
            {
                return (null, "crop-not-found", $"Nothing on the capture matched '{query}' well enough to crop to it. Call find or describe_screen to see what is there.");
            }
            // Converts the match's X, Y, Width and Height back into edge form.
            chosen = new ImagePixelRect(best.Bounds.X, best.Bounds.Y, best.Bounds.X + best.Bounds.Width, best.Bounds.Y + best.Bounds.Height);
        }
        else
        {
            // Explicit values are frame pixels. They may reach past the frame, because PadAndFit
            // clamps and shifts them afterwards.
            int? x = ReadInt(crop, "x"), y = ReadInt(crop, "y"), width = ReadInt(crop, "width"), height = ReadInt(crop, "height");
            if (x is null || y is null || width is null or <= 0 || height is null or <= 0)
            {
                return (null, "bad-crop", "crop needs a query, or x, y, width and height in frame pixels.");
            }
            chosen = new ImagePixelRect(x.Value, y.Value, x.Value + width.Value, y.Value + height.Value);
        }
        ImagePixelRect cropBounds = PadAndFit(chosen.Value, padding, frame);
        if (cropBounds.IsEmpty) return (null, "bad-crop", "The crop falls outside the capture.");
        return (cropBounds, null, null);
    }

    /// <summary>Keeps the grown box visibly inside the capture: clamped as well as padded, and shifted inward when clamping cut both sides back to the same place.</summary>
    private static ImagePixelRect PadAndFit(ImagePixelRect box, int padding, AcquiredFrame frame)
    {
        // Clamps with zero padding only to test whether the box overlaps the frame at all. If that
        // clamped box is empty, it is returned and the caller reports the crop as outside the
        // capture.
        ImagePixelRect clamped = PadAndClamp(box, 0, frame);
        if (clamped.IsEmpty)
        {
            return clamped;
        }
        // The padded size is capped at the frame size. The origin is then clamped so the box
        // slides inward rather than shrinking. With a frame 1000 wide, a box at left 990, width
        // 20, and padding 24: width = 68 and left = clamp(966, 0, 932) = 932, giving 932–1000.
        int width = Math.Min(frame.Width, box.Width + padding * 2);
        int height = Math.Min(frame.Height, box.Height + padding * 2);
        int left = Math.Clamp(box.Left - padding, 0, frame.Width - width);
        int top = Math.Clamp(box.Top - padding, 0, frame.Height - height);
        return new ImagePixelRect(left, top, left + width, top + height);
    }

    private static ImagePixelRect PadAndClamp(ImagePixelRect box, int padding, AcquiredFrame frame)
    {
        // Clamps each edge on its own. A box lying wholly outside comes back with right below left
        // or bottom below top.
        int left = Math.Max(0, box.Left - padding), top = Math.Max(0, box.Top - padding);
        int right = Math.Min(frame.Width, box.Right + padding), bottom = Math.Min(frame.Height, box.Bottom + padding);
        return new ImagePixelRect(left, top, right, bottom);
    }

    /// <summary>A frame layer holding just these pixels, over the same bounds, so it composes in place.</summary>
    private static AcquiredFrame Crop(AcquiredFrame frame, ImagePixelRect rect)
    {
        int width = rect.Width, height = rect.Height;
        // BGRA at 4 bytes per pixel. The checked product throws OverflowException instead of
        // wrapping.
        var pixels = new byte[checked(width * height * 4)];
        ReadOnlySpan<byte> source = frame.BgraPixels.Span;
        for (int row = 0; row < height; row++)
        {
            // Copies one row at a time from offset ((top + row) × frame width + left) × 4,
            // treating the source stride as frame width × 4. The rect must lie inside the frame,
            // as ResolveCropAsync ensures.
            source.Slice(((rect.Top + row) * frame.Width + rect.Left) * 4, width * 4).CopyTo(pixels.AsSpan(row * width * 4, width * 4));
        }
        // Offsets the bounds by the capture's desktop origin so the cropped layer sits over the
        // same desktop pixels.
        var bounds = new DesktopPhysicalRect(frame.CapturedBounds.Left + rect.Left, frame.CapturedBounds.Top + rect.Top, frame.CapturedBounds.Left + rect.Right, frame.CapturedBounds.Top + rect.Bottom);
        return new AcquiredFrame(pixels, width, height, frame.Source, frame.PixelFormat, frame.ColorSpace, frame.AlphaMode, frame.CursorIncluded, frame.DurationMilliseconds, frame.CaptureScaleMetadata, frame.SourceKind, frame.Window, bounds, frame.Presentation, frame.CaptureAdapter);
    }

    /// <summary>Window if one is given, else an explicit region, else the display under the pointer — the same target resolution the screenshot path uses.</summary>
    private async Task<(AcquiredFrame? frame, WindowDescriptor? targeted, string? errorCode, string? message)> AcquireTargetAsync(JsonElement parameters, CancellationToken cancellation)
    {
        IReadOnlyList<DisplayDescriptor> displays = DisplayEnumerator.GetDisplays();
        // A handle or title selects a window capture ahead of a region or display.
        if (ReadLong(parameters, "handle") is not null || !string.IsNullOrWhiteSpace(ReadString(parameters, "title")))
        {
            var windows = WindowEnumerator.GetEligibleWindows(displays, (uint)Environment.ProcessId);
            WindowDescriptor? window = FindWindow(windows, parameters);
            if (window is null)
            {
                return (null, null, "window-not-found", "No visible window matched. Call list_windows and pass a handle or an exact title.");
            }
            // Captures with WindowCaptureOptions.ContentTransparent, then falls back to
            // "capture-failed" when the result carries no detail code.
            CaptureResult windowResult = await _windowCapture.CaptureWindowAsync(window, WindowCaptureOptions.ContentTransparent, cancellation).ConfigureAwait(false);
            if (windowResult.Kind != CaptureResultKind.Captured || windowResult.Frame is null)
            {
                return (null, null, windowResult.DetailCode ?? "capture-failed", windowResult.Message);
            }
            // The window imaged alone would leave out its popups, which are separate surfaces; composite them in.
            return (WindowPopups.Composite(windowResult.Frame, window.Handle), window, null, null);
        }
        // A region needs all four values, with width and height positive. If any is missing it
        // falls through to display capture with no error.
        if (ReadInt(parameters, "width") is > 0 && ReadInt(parameters, "height") is > 0 && ReadInt(parameters, "x") is { } x && ReadInt(parameters, "y") is { } y)
        {
            var region = new DesktopPhysicalRect(x, y, x + ReadInt(parameters, "width")!.Value, y + ReadInt(parameters, "height")!.Value);
            AreaFrameResult areaResult = await _areaCoordinator.AcquireFrameAsync(region, cancellation, AreaPickerPurpose.Pixels, 0).ConfigureAwait(false);
            return areaResult.Kind != CaptureResultKind.Captured || areaResult.Frame is null
                ? (null, null, areaResult.DetailCode ?? "capture-failed", areaResult.Message)
                : (areaResult.Frame, null, null, null);
        }
        int? displayNumber = ReadInt(parameters, "displayIndex");
        // displayIndex is 1-based. An absent or out-of-range value picks the primary display, or
        // the first listed when none is primary.
        DisplayDescriptor target = displayNumber is >= 1 && displayNumber <= displays.Count
            ? displays[displayNumber.Value - 1]
            : displays.FirstOrDefault(item => item.IsPrimary) ?? displays[0];
        CaptureResult desktopResult = await _displayCapture.CaptureAsync(target, cancellation).ConfigureAwait(false);
        return desktopResult.Kind != CaptureResultKind.Captured || desktopResult.Frame is null
            ? (null, null, desktopResult.DetailCode ?? "capture-failed", desktopResult.Message)
            : (desktopResult.Frame, null, null, null);
    }

    /// <summary>Domain-classified regions in frame pixels, classified on the frame's own analysis.</summary>
    private static ImagePixelRect[] SensitiveBoxes(CapturedTextAnalysis analysis, AcquiredFrame frame) =>
        SensitiveTextClassifier.Classify(analysis, ImagePixelRect.WholeFrame(frame), 0).SelectMany(match => match.Boxes).ToArray();

    /// <summary>
    /// Turns each pixel into grey at the minimum of its B, G and R values and makes it fully
    /// opaque: B 200, G 120, R 90 become 90, 90, 90. Any trailing bytes that don't make a full
    /// pixel stay zero.
    /// </summary>
    private static AcquiredFrame DarkestChannel(AcquiredFrame frame)
    {
        ReadOnlySpan<byte> source = frame.BgraPixels.Span;
        byte[] darkened = new byte[source.Length];
        for (int index = 0; index + 3 < source.Length; index += 4)
        {
            byte darkest = Math.Min(source[index], Math.Min(source[index + 1], source[index + 2]));
            darkened[index] = darkened[index + 1] = darkened[index + 2] = darkest;
            darkened[index + 3] = 255;
        }
        return new AcquiredFrame(darkened, frame.Width, frame.Height, frame.Source, frame.PixelFormat, frame.ColorSpace, "opaque", frame.CursorIncluded, frame.DurationMilliseconds, frame.CaptureScaleMetadata, frame.SourceKind, frame.Window, frame.CapturedBounds, frame.Presentation, frame.CaptureAdapter);
    }

    private async Task<CapturedTextAnalysis?> RecognizeAsync(AcquiredFrame frame, JsonElement parameters, CancellationToken cancellation)
    {
        AppSettings settings = _settings();
        // A language parameter overrides the configured OCR language.
        string language = ReadString(parameters, "language") ?? settings.OcrLanguage;
        OcrProviderBackend preferred = settings.OcrProvider;
        // Tries the preferred provider first, then the rest in dictionary order. Unavailable
        // providers are skipped, the first non-null analysis wins, and null means none produced
        // one.
        foreach (OcrProviderBackend key in new[] { preferred }.Concat(_ocrProviders.Keys.Where(key => key != preferred)))
        {
            if (!_ocrProviders.TryGetValue(key, out IUserOcrProvider? provider) || !provider.GetAvailability().IsAvailable)
            {
                continue;
            }
            var result = await provider.AnalyzeAsync(new OriginalCapture(frame), language, cancellation).ConfigureAwait(false);
            if (result.Analysis is not null)
            {
                return result.Analysis;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses strict comparisons, so boxes that only share an edge don't intersect.
    /// </summary>
    private static bool Intersects(ImagePixelRect a, ImagePixelRect b) => a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    private static ImagePixelRect Union(IEnumerable<ImagePixelRect> rects)
    {
        // Starts inverted so the first rect sets every edge. An empty sequence would return that
        // inverted box, but both callers here pass at least one rect.
        int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
        foreach (ImagePixelRect rect in rects)
        {
            left = Math.Min(left, rect.Left);
            top = Math.Min(top, rect.Top);
            right = Math.Max(right, rect.Right);
            bottom = Math.Max(bottom, rect.Bottom);
        }
        return new ImagePixelRect(left, top, right, bottom);
    }

    /// <summary>
    /// Replaces letters and digits with bullets but keeps spaces and punctuation, so "Card 12-3"
    /// becomes "•••• ••-•".
    /// </summary>
    private static string Mask(string text) => new string(text.Select(character => char.IsLetterOrDigit(character) ? '•' : character).ToArray());

    /// <summary>
    /// The token form joined by single spaces. Exact-line matching compares these strings.
    /// </summary>
    private static string Normalize(string text) => string.Join(' ', Tokens(text));

    /// <summary>
    /// Splits on spaces only, trims the listed punctuation from each end, drops empty tokens,
    /// lowercases invariantly, then folds lookalikes: "(File." becomes "fiie".
    /// </summary>
    private static string[] Tokens(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(token => token.Trim('.', ',', ':', ';', '!', '?', '"', '\'', '(', ')', '[', ']', '…')).Where(token => token.Length > 0).Select(token => FoldLookalikes(token.ToLowerInvariant())).ToArray();

    /// <summary>OCR keeps failing the same way: at font sizes too small to separate "i" from "l" it reads both as "1" or "I". Folded at matching time only — the text the user sees is whatever the recogniser read, and this project never dresses a guess up as saved truth.</summary>
    private static string FoldLookalikes(string token) => string.Create(token.Length, token, (span, source) =>
    {
        for (int index = 0; index < source.Length; index++)
        {
            // Maps '1', 'l' and '|' to 'i' and '0' to 'o' at the same length, so "fi1e" and "file"
            // both fold to "fiie" and compare equal.
            span[index] = source[index] switch { '1' or 'l' or '|' => 'i', '0' => 'o', var character => character };
        }
    });

    /// <summary>
    /// Edges to X, Y, Width, Height, still in frame pixels.
    /// </summary>
    private static AutomationRect Rect(ImagePixelRect rect) => new(rect.Left, rect.Top, rect.Width, rect.Height);

    /// <summary>
    /// Offsets by the capture's desktop top-left with no scaling, treating one frame pixel as one
    /// desktop physical pixel.
    /// </summary>
    private static AutomationRect ToDesktop(ImagePixelRect rect, AcquiredFrame frame) => new(frame.CapturedBounds.Left + rect.Left, frame.CapturedBounds.Top + rect.Top, rect.Width, rect.Height);

    /// <summary>
    /// Null unless the property exists and is a JSON boolean, so a string such as "true" reads as
    /// null.
    /// </summary>
    private static bool? ReadBool(JsonElement parameters, string name) =>
        parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : null;
}
