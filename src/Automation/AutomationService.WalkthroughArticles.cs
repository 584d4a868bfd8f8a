using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;

namespace GaldaVio.Automation;

internal sealed partial class AutomationService : IDisposable
{
    private static AutomationResponse EditWalkthrough(AutomationRequest request, string path, JsonElement parameters)
    {
        var script = LoadWalkthrough(path) ?? throw new AutomationAbortException("bad-walkthrough", "The walkthrough is empty.");

        if (parameters.TryGetProperty("steps", out var stepsElement) && stepsElement.ValueKind == JsonValueKind.Array)
        {
            // A JSON null deserialises to an empty array, so it is rejected the same way as an
            // empty list.
            var steps = JsonSerializer.Deserialize<WalkthroughStep[]>(stepsElement.GetRawText(), AutomationJson.Options) ?? [];
            if (steps.Length == 0)
            {
                throw new AutomationAbortException("bad-steps", "A walkthrough needs at least one step.");
            }

            for (var number = 0; number < steps.Length; number++)
            {
                var step = steps[number];
                if (!WalkthroughActions.Contains(step.Action))
                {
                    throw new AutomationAbortException("bad-step", $"Step {number + 1}: '{step.Action}' is not a walkthrough action ({string.Join(", ", WalkthroughActions)}).");
                }

                // The `or` alternatives belong to the `is` pattern, so `&&` applies to the whole
                // set of pointer actions. Each of those actions needs a label or a point.
                if (step.Action is "click" or "doubleClick" or "rightClick" or "drag" or "scroll" &&
                    step.Label is null && step.At is null)
                {
                    throw new AutomationAbortException("bad-step", $"Step {number + 1} needs a label to find or a point (at) in the window.");
                }
            }

            // The given steps replace the whole list; they are not merged into it.
            script = script with { Steps = steps };
        }

        var speed = ReadDouble(parameters, "speed");
        if (speed is not null)
        {
            // Speed is kept between half and double. For example, 3 becomes 2.0 and 0.2 becomes
            // 0.5.
            script = script with { Speed = Math.Clamp(speed.Value, 0.5, 2.0) };
        }

        SaveWalkthrough(script, path);
        return AutomationResponse.Success(request.Id, new { path, script });
    }

    private async Task<AutomationResponse> RunWalkthroughAsync(AutomationRequest request, string path, JsonElement parameters, CancellationToken cancellation)
    {
        // Unless forced, the app must show enough of the text it showed where the rehearsal began.
        if (ReadBool(parameters, "force") != true)
        {
            var (coverage, missing, windowProblem) = await CheckWalkthroughStartAsync(path, cancellation).ConfigureAwait(false);
            if (windowProblem is not null)
            {
                return AutomationResponse.Failure(request.Id, "window-not-found", windowProblem);
            }

            // At least 70% of the starting text must show. The message lists at most six of the
            // missing pieces.
            if (coverage < 0.7)
            {
                return AutomationResponse.Failure(request.Id, "not-at-start",
                    $"The app is not back where the rehearsal began ({coverage:P0} of its text shows). Missing: {string.Join(" | ", missing.Take(6))}. Put it back (perform can help), or pass force: true.");
            }
        }

        var result = await PerformWalkthroughCoreAsync(request, path, parameters, cancellation).ConfigureAwait(false);
        OpenInEditor(result, parameters);
        return AutomationResponse.Success(request.Id, result);
    }

    /// <summary>
    /// A walkthrough's help article, beside its clip: one picture per step, the walkthrough's own captions, and the video.
    /// </summary>
    public static string ArticleFolderFor(string scriptPath, WalkthroughScript script) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(scriptPath))!, SanitizeFileName(script.Name) + ArticleFolderSuffix);

    /// <summary>
    /// Writes a walkthrough's help article beside its clip: a markdown page with a self-contained html page alongside it,
    /// one picture per recorded step, each with the step's own caption and a note of what is done in the picture; the video
    /// is linked. Null when there is nothing to write: the article must never fail the cut. A re-cut refreshes the article in place.
    /// </summary>
    public async Task<string?> WriteWalkthroughArticleAsync(string scriptPath, AutomationVideoResult take, CancellationToken cancellation)
    {
        WalkthroughScript? script;
        try
        {
            // A walkthrough that cannot be read yields no article rather than failing the cut.
            script = LoadWalkthrough(scriptPath);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }

        if (script is null)
        {
            return null;
        }

        var capturedWindow = FindWalkthroughWindow(script);
        if (capturedWindow is not null)
        {
            // Default overrides name no brand kit.
            return await WriteArticleAsync(script, take, ArticleWindow.Of(capturedWindow), default, cancellation).ConfigureAwait(false);
        }

        // The rehearsal's window is gone (closed, or its process replaced): the take's saved frame still places the pictures.
        var displays = DisplayEnumerator.GetDisplays();
        var middle = new DesktopPhysicalPoint(
            take.RecordedBounds.X + (take.RecordedBounds.Width / 2),
            take.RecordedBounds.Y + (take.RecordedBounds.Height / 2));
        // The display is the one holding the recording's centre, or else the primary display.
        var display = displays.FirstOrDefault(item => item.PhysicalBounds.Contains(middle))
            ?? displays.First(static item => item.IsPrimary);
        // The recorded area's top-left stands in as the window origin, so window-relative drop
        // points still land correctly.
        var window = new ArticleWindow(display, take.RecordedBounds.X, take.RecordedBounds.Y);
        return await WriteArticleAsync(script, take, window, default, cancellation).ConfigureAwait(false);
    }

    /// <summary>Styles the article with the brand kit the overrides name, or with the default look when that cannot be read.</summary>
    private async Task<string?> WriteArticleAsync(WalkthroughScript script, AutomationVideoResult take, ArticleWindow window, JsonElement overrides, CancellationToken cancellation)
    {
        CanvasVisualStyle style;
        try
        {
            style = BuildStyle(overrides, ResolveBrandKit(overrides));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable brand kit falls back to the default look instead of losing the
            // article.
            style = CanvasVisualStyle.Default;
        }

        return await WriteArticleCoreAsync(script, take, window, style, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the article from a take: one picture per step the take recorded, a box around what the step touched, the step's
    /// caption, and a note of what is done in the picture. The walkthrough's own captions do the narrating.
    /// </summary>
    internal static async Task<string?> WriteArticleCoreAsync(WalkthroughScript script, AutomationVideoResult take, ArticleWindow window, CanvasVisualStyle style, CancellationToken cancellation)
    {
        // Without a source or a single recorded step, there is no article.
        var source = take.SourcePath;
        if (source is null || !File.Exists(source) || take.Steps.Count == 0)
        {
            return null;
        }

        try
        {
            var baseName = Path.GetFileNameWithoutExtension(take.Path);
            if (baseName.EndsWith(TakeSuffix, StringComparison.Ordinal))
            {
                // The folder is named after the video without TakeSuffix.
                baseName = baseName[..^TakeSuffix.Length];
            }

            var folder = Path.Combine(Path.GetDirectoryName(take.Path)!, baseName + ArticleFolderSuffix);
            var images = Path.Combine(folder, "images");
            _ = Directory.CreateDirectory(images);

            // Without a readable duration, the clip is taken to settle ~1 s past the last step.
            var duration = MediaFoundationRecordingReader.ReadDecodableVideoDuration100Nanoseconds(source, (take.Steps[^1].AtMs + 1000L) * TimeSpan.TicksPerMillisecond);
            var steps = PlanArticle(script, take.Steps, duration);

            // The frames decode and render in the background.
            var pictures = await Task.Run(() => RenderArticlePictures(source, take, window, steps, style, cancellation), cancellation).ConfigureAwait(false);
            for (var index = 0; index < pictures.Length; index++)
            {
                await File.WriteAllBytesAsync(Path.Combine(images, ArticleImageName(index)), pictures[index], cancellation).ConfigureAwait(false);
            }

            // This runs after the new images are written, so only higher numbers are removed.
            RemoveStaleArticleImages(images, pictures.Length);

            var videoName = Path.GetFileName(take.Path);
            var app = ArticleAppName(script.ProcessName);
            // Names ending in the generated " walkthrough" date-and-time stamp are titled by the
            // app instead.
            var title = AutoWalkthroughNameRegex().IsMatch(script.Name) ? $"{app} walkthrough" : script.Name;
            var summary = $"{(steps.Count == 1 ? "1 step" : $"{steps.Count} steps")} in {app}";
            WriteArticleFile(Path.Combine(folder, "article.md"), ArticleMarkdown(title, summary, videoName, steps));
            var html = Path.Combine(folder, "article.html");
            WriteArticleFile(html, ArticleHtml(title, summary, videoName, take.Format, steps, pictures));
            return html;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
            or NotSupportedException or ArgumentException or COMException or SharpGen.Runtime.SharpGenException)
        {
            // The article is a bonus of the cut; a picture or a drive that would not take must not void the video.
            UiWorkJournal.Report("walkthrough-article", error);
            return null;
        }
    }

    /// <summary>
    /// One article step per walkthrough step the take ran, with follow-on typing, a closing key and a run of scrolls in one
    /// direction folded into the step before them.
    /// </summary>
    private static List<ArticleStep> PlanArticle(WalkthroughScript script, IReadOnlyList<AutomationVideoStep> ran, long endTicks)
    {
        var article = new List<ArticleStep>();
        // The script and the take are matched by position. A take that ran fewer steps yields only
        // that many article steps.
        for (var index = 0; index < script.Steps.Count && index < ran.Count; index++)
        {
            var step = script.Steps[index];
            var startedAt = ran[index].AtMs * TimeSpan.TicksPerMillisecond;
            // The last step runs until the clip's end.
            var nextAt = index + 1 < ran.Count ? ran[index + 1].AtMs * TimeSpan.TicksPerMillisecond : endTicks;

            // Typing and keys are pictured just before the next step, once their effect shows.
            var settledAt = Math.Max(startedAt, nextAt - 500_000L);
            var last = article.Count > 0 ? article[^1] : null;
            // The previous step's label names the field being typed into. It decides whether the
            // typed text is hidden as a secret.
            if (last is not null && MergeIntoArticleStep(last, step, settledAt, PreviousLabel(script, index)))
            {
                continue;
            }

            var planned = new ArticleStep(step.Action, step.Action is "type" or "key" ? settledAt : startedAt)
            {
                Caption = string.IsNullOrWhiteSpace(step.Caption) ? null : step.Caption.Trim(),
                Target = step.Action is "scroll" or "key" ? null : ran[index].Target,
                DropAt = step.Action == "drag" ? step.To : null,
            };
            DescribeArticleStep(planned, step, PreviousLabel(script, index));
            article.Add(planned);
        }

        return article;
    }

    private static string? PreviousLabel(WalkthroughScript script, int index) =>
        index <= 0 ? null : script.Steps[index - 1].Label;

    private static bool MergeIntoArticleStep(ArticleStep last, WalkthroughStep step, long after, string? field)
    {
        switch (step.Action)
        {
            case "type":
                // Typing folds only into a click or double-click, and only when there is text.
                // Setting LastAction to "type" lets a following Enter, Return or Tab fold in too.
                if (last.LastAction is not ("click" or "doubleClick") || string.IsNullOrEmpty(step.Text))
                {
                    return false;
                }

                last.Add(", then type ", false);
                AddTyped(last, step.Text, field);
                last.FrameAt = after;
                last.LastAction = "type";
                return true;

            case "key":
                // Only an end-of-typing key directly after folded or standalone typing joins the
                // step. Any other key gets its own step.
                if (last.LastAction != "type" || step.Keys is not { } keys || !IsEndOfTyping(keys))
                {
                    return false;
                }

                last.Add(", then press ", false);
                last.Add(KeyChord(keys), true);
                last.LastAction = "key";
                return true;

            case "scroll":
                // A scroll folds only into a scroll run going the same way, and an amount of zero
                // counts as down. The merged step keeps the first scroll's frame time and note.
                return last.LastAction == "scroll" && last.Scroll == (step.Amount < 0 ? -1 : 1);

            default:
                return false;
        }
    }

    private static bool IsEndOfTyping(string keys) =>
        keys.Trim().ToLowerInvariant() is "enter" or "return" or "tab";

    private static void DescribeArticleStep(ArticleStep article, WalkthroughStep step, string? field)
    {
        var thing = string.IsNullOrEmpty(step.Label) ? null : step.Label;
        switch (step.Action)
        {
            case "click" or "doubleClick" or "rightClick":
                article.Add(step.Action switch
                {
                    "doubleClick" => "Double-click ",
                    "rightClick" => "Right-click ",
                    _ => "Click ",
                }, false);
                AddThing(article, thing);
                break;

            case "drag":
                article.Add("Drag ", false);
                AddThing(article, thing);
                article.Add(" to where the arrow points", false);
                break;

            case "type":
                article.Add("Type ", false);
                AddTyped(article, step.Text ?? string.Empty, field);
                break;

            case "key":
                article.Add("Press ", false);
                article.Add(KeyChord(step.Keys ?? string.Empty), true);
                break;

            default:
                // The default case is scroll; an amount of zero reads as scrolling down.
                article.Scroll = step.Amount < 0 ? -1 : 1;
                article.Add(article.Scroll < 0 ? "Scroll up" : "Scroll down", false);
                break;
        }
    }

    private static void AddThing(ArticleStep article, string? thing)
    {
        if (thing is not null)
        {
            article.Add(thing, true);
            return;
        }

        // With no label, the note points at the box drawn in the picture.
        article.Add("the boxed spot", false);
    }

    /// <summary>What was typed, in quotes; into a field that names a secret, only what kind of secret it was.</summary>
    private static void AddTyped(ArticleStep article, string text, string? field)
    {
        // When the field's label matches a secret word, the typed text is never written, only what
        // kind of secret it was. Any match not listed (secret, api key, access key) reads as "your
        // key".
        if (field is not null && SecretFieldRegex().Match(field) is { Success: true } secret)
        {
            article.Add(secret.Value.ToLowerInvariant() switch
            {
                var word when word.StartsWith("pass", StringComparison.Ordinal) => "your password",
                "pin" => "your PIN",
                "cvc" or "cvv" => "the card’s security code",
                "token" => "your token",
                _ => "your key",
            }, false);
            return;
        }

        // Newlines become spaces so the quoted text stays within one sentence of the note.
        var tidy = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\n', ' ').Trim();
        article.Add("“" + tidy + "”", false);
    }

    [GeneratedRegex(@" walkthrough \d{4}-\d{2}-\d{2} \d{2}-\d{2}$")]
    private static partial Regex AutoWalkthroughNameRegex();

    /// <summary>The app's readable name: well-known apps by their own names, any other process capitalised.</summary>
    private static string ArticleAppName(string process) => process.ToLowerInvariant() switch
    {
        "mspaint" => "Paint",
        "winword" => "Word",
        "msedge" => "Edge",
        "excel" => "Excel",
        "code" => "VS Code",
        "devenv" => "Visual Studio",
        "explorer" => "File Explorer",
        "powerpnt" => "PowerPoint",
        "" => "the app",
        _ => char.ToUpperInvariant(process[0]) + process[1..],
    };

    [GeneratedRegex(@"pass(word|code|phrase)?|\bpin\b|secret|token|api\s*key|access\s*key|\bcvc\b|\bcvv\b", RegexOptions.IgnoreCase)]
    private static partial Regex SecretFieldRegex();

    /// <summary>Each part of "control+s" written by its own key name.</summary>
    private static string KeyChord(string keys) =>
        string.Join('+', keys.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(static piece => piece.ToLowerInvariant() switch
        {
            "control" or "ctrl" => "Ctrl",
            "shift" => "Shift",
            "alt" or "menu" or "option" => "Alt",
            "win" or "windows" or "cmd" or "command" => "Win",
            "enter" or "return" => "Enter",
            "escape" or "esc" => "Esc",
            "tab" => "Tab",
            "space" => "Space",
            "backspace" => "Backspace",
            "delete" => "Delete",
            "up" => "Up",
            "down" => "Down",
            "left" => "Left",
            "right" => "Right",
            "home" => "Home",
            "end" => "End",
            "pageup" => "PageUp",
            "pagedown" => "PageDown",
            _ when piece.Length == 1 => piece.ToUpperInvariant(),
            _ when piece.Length is > 0 and <= 3 && piece[0] == 'f' && int.TryParse(piece.AsSpan(1), out _) => "F" + piece[1..],
            _ => piece,
        }));

    /// <summary>The clip's pictures: decoded and drawn one by one, encoded in the background.</summary>
    private static byte[][] RenderArticlePictures(string source, AutomationVideoResult take, ArticleWindow window, List<ArticleStep> steps, CanvasVisualStyle style, CancellationToken cancellation)
    {
        var recorded = new DesktopPhysicalRect(take.RecordedBounds.X, take.RecordedBounds.Y, take.RecordedBounds.X + take.RecordedBounds.Width, take.RecordedBounds.Y + take.RecordedBounds.Height);
        var pictures = new byte[steps.Count][];

        // Every encode that was started is waited for below, so none outlives the call.
        var tasks = new List<Task>(steps.Count);
        try
        {
            using var decoder = MediaFoundationRecordingReader.OpenPreviewDecoder(source, recorded.Width, recorded.Height, true);
            for (var index = 0; index < steps.Count; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                var frame = ReadArticleFrame(decoder, steps[index].FrameAt, recorded, window.Display, cancellation);
                var rendered = RenderArticlePicture(frame, steps[index], recorded, window, style);
                // The loop has one index variable for all iterations, so the lambda needs its own
                // copy to write the right slot.
                var at = index;
                tasks.Add(Task.Run(() => pictures[at] = PngEncoder.Encode(rendered), CancellationToken.None));

                // Three encodes in flight: the orchestration stays ahead of the stream without holding the whole clip's tasks.
                var oldest = tasks.Where(task => !task.IsCompleted).ToArray();
                if (oldest.Length >= 3)
                {
                    // Waiting with the token throws OperationCanceledException on cancel. The
                    // finally block still waits for every encode already started.
                    _ = Task.WaitAny(oldest, cancellation);
                }
            }
        }
        finally
        {
            // Every encode runs to completion before the call returns, even when it was cancelled.
            Task.WhenAll(tasks).ContinueWith(static _ => { }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Wait(CancellationToken.None);
        }

        // On the normal path this surfaces the first encode fault, unwrapped from the
        // AggregateException.
        Task.WhenAll(tasks).GetAwaiter().GetResult();
        return pictures;
    }

    private static AcquiredFrame ReadArticleFrame(MediaFoundationRecordingReader.PreviewDecoder decoder, long at, DesktopPhysicalRect recorded, DisplayDescriptor display, CancellationToken cancellation)
    {
        try
        {
            return ReadFrame(decoder, at, recorded, display, cancellation);
        }
        catch (InvalidOperationException) when (at > DoubleClickTicks)
        {
            // The last step's moment can run past the last readable frame.
            return ReadFrame(decoder, at - DoubleClickTicks, recorded, display, cancellation);
        }
    }

    /// <summary>A step, drawn: a box around what the step touched and, for a drag, an arrow to where it dropped.</summary>
    /// <remarks>
    /// A step without a target (a key, a scroll) is pictured as the bare frame. The recording's pointer is not carried: the
    /// box already says where things happened.
    /// </remarks>
    private static RenderedFrame RenderArticlePicture(AcquiredFrame frame, ArticleStep step, DesktopPhysicalRect recorded, ArticleWindow window, CanvasVisualStyle style)
    {
        // Desktop pixels are mapped to frame pixels, and the floor of 1 guards against a
        // zero-width recording. A 1920-wide recording decoded at 960 gives 0.5.
        var scale = (double)frame.Width / Math.Max(1, recorded.Width);
        // The stroke is three logical pixels, never under 2. Math.Round rounds halves to even, so
        // a capture scale of 1.5 gives 4, not 5. A scale of 2.0 gives 6.
        var stroke = Math.Max(2, Math.Round(frame.Source.CaptureScale * 3));
        var annotations = new List<AnnotationObject>();
        if (step.Target is { } target)
        {
            var box = ArticleBox(target, recorded, scale, frame);
            annotations.Add(new RectangleAnnotation(Guid.NewGuid(), ToAnnotationRect(box), StrokeBgra: 0xFFFF5038u, stroke, FillBgra: 0, Filled: false) { CornerRadius = 6 });

            // A drag: an arrow out of the box to where the drop lands.
            if (step.DropAt is { } drop)
            {
                // The arrow starts one stroke below the box so it does not sit on the box's own
                // outline.
                var start = new AnnotationPoint(box.Left + (box.Width / 2d), box.Bottom + stroke);
                var end = new AnnotationPoint(
                    Math.Clamp((((double)window.Left + drop.X) - recorded.Left) * scale, 0, frame.Width),
                    Math.Clamp((((double)window.Top + drop.Y) - recorded.Top) * scale, 0, frame.Height));
                annotations.Add(new ArrowAnnotation(Guid.NewGuid(), start, end, StrokeBgra: 0xFFFF5038u, stroke));
            }
        }

        // The whole frame is kept; no crop is applied.
        var document = new EditableProjectDocument(frame, ImagePixelRect.WholeFrame(frame), annotations, style).Normalize();
        return AnnotationCompositor.Render(document, ExportRecipe.Default);
    }

    /// <summary>The step's target in the picture: its box grown past a legible floor, then padded.</summary>
    private static ImagePixelRect ArticleBox(AutomationRect target, DesktopPhysicalRect recorded, double scale, AcquiredFrame frame)
    {
        // Legibility floor of the article box (40 logical pixels): a smaller box reads as a stray mark in the picture.
        var floor = (int)Math.Round(40.0 * frame.Source.CaptureScale);
        var x = (target.X - recorded.Left) * scale;
        var y = (target.Y - recorded.Top) * scale;
        var width = Math.Max(floor, target.Width * scale);
        var height = Math.Max(floor, target.Height * scale);

        // The grown box is centred on the element, whose centre is the grown box's too: the clicked point stays inside
        // the help box no matter how small the element is (client areas, tiny cells).
        var middleX = x + (target.Width * scale / 2);
        var middleY = y + (target.Height * scale / 2);
        var wanted = new ImagePixelRect((int)Math.Round(middleX - (width / 2)), (int)Math.Round(middleY - (height / 2)), (int)Math.Round(middleX + (width / 2)), (int)Math.Round(middleY + (height / 2)));
        // The padding is 6 logical pixels, for example 9 at a capture scale of 1.5.
        return Inflate(wanted, (int)Math.Round(6.0 * frame.Source.CaptureScale), frame);
    }

    private static string ArticleImageName(int index) => $"step-{index + 1:00}.png";

    /// <summary>A re-cut with fewer steps must not leave old step images behind the new page.</summary>
    private static void RemoveStaleArticleImages(string images, int count)
    {
        foreach (var name in Directory.EnumerateFiles(images, "step-*.png"))
        {
            // This skips "step-". NumberStyles.None rejects signs and spaces, so only plain
            // numbered names are considered. Names are 1-based, so a file numbered above the new
            // count was left by a longer earlier cut. Files that don't parse are left alone.
            if (int.TryParse(Path.GetFileNameWithoutExtension(name).AsSpan(5), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number) && number > count)
            {
                File.Delete(name);
            }
        }
    }

    private static void WriteArticleFile(string path, string text)
    {
        // The page is written to a side file and then moved over the old one, so a re-cut never
        // leaves a half-written page in place.
        var temporary = path + ".tmp";
        // The file is UTF-8 without a byte-order mark.
        File.WriteAllText(temporary, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Move(temporary, path, overwrite: true);
    }

    private static string ArticleMarkdown(string title, string summary, string video, List<ArticleStep> steps)
    {
        var markdown = new System.Text.StringBuilder();
        _ = markdown.Append("# ").AppendLine(MarkdownEscape(title)).AppendLine();
        // The article folder sits beside the video, so the link goes up one level.
        _ = markdown.Append(MarkdownEscape(summary)).Append(". [Watch the video](").Append(MarkdownLink("../" + video)).AppendLine(")").AppendLine();
        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            _ = markdown.Append("## Step ").Append(index + 1).AppendLine().AppendLine();
            if (CaptionWorthShowing(step) is { } caption)
            {
                _ = markdown.Append("**").Append(MarkdownEscape(caption)).Append("** ");
            }

            foreach (var (text, strong) in step.Parts)
            {
                _ = markdown.Append(strong ? "**" + MarkdownEscape(text) + "**" : MarkdownEscape(text));
            }

            _ = markdown.AppendLine(".").AppendLine();
            _ = markdown.Append("![").Append(MarkdownEscape(step.Plain)).Append("](images/").Append(ArticleImageName(index)).AppendLine(")").AppendLine();
        }

        return markdown.ToString();
    }

    private static string ArticleHtml(string title, string summary, string video, string format, List<ArticleStep> steps, byte[][] pictures)
    {
        // The name is escaped as a URL first and "../" inserted afterwards, so the slash stays a
        // path separator. The whole link is then HTML-encoded for use in an attribute.
        var link = WebUtility.HtmlEncode(Uri.EscapeDataString(video).Insert(0, "../"));
        var html = new System.Text.StringBuilder();
        _ = html.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<title>")
            .Append(WebUtility.HtmlEncode(title)).Append("</title>\n<style>\n").Append(ArticleCss)
            .Append("</style>\n</head>\n<body>\n<main>\n<h1>").Append(WebUtility.HtmlEncode(title))
            .Append("</h1>\n<p class=\"meta\">").Append(WebUtility.HtmlEncode(summary)).Append(" · <a href=\"").Append(link)
            .Append("\">Watch the video</a></p>\n");
        // A gif cannot play in a video element, so it is shown as an image.
        _ = html.Append(format == "gif" ? "<img class=\"video\" alt=\"The walkthrough as a video\" src=\"" + link + "\">\n" : "<video class=\"video\" controls preload=\"metadata\" src=\"" + link + "\"></video>\n");
        _ = html.Append("<ol>\n");
        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            _ = html.Append("<li>\n<p>");
            if (CaptionWorthShowing(step) is { } caption)
            {
                _ = html.Append("<strong>").Append(WebUtility.HtmlEncode(caption)).Append("</strong> ");
            }

            foreach (var (text, strong) in step.Parts)
            {
                _ = html.Append(strong ? "<strong>" + WebUtility.HtmlEncode(text) + "</strong>" : WebUtility.HtmlEncode(text));
            }

            // Pictures are embedded as base64 so the HTML page stands alone. The markdown page
            // links to the images folder instead.
            _ = html.Append(".</p>\n<img alt=\"").Append(WebUtility.HtmlEncode(step.Plain)).Append("\" src=\"data:image/png;base64,").Append(Convert.ToBase64String(pictures[index])).Append("\">\n</li>\n");
        }

        return html.Append("</ol>\n</main>\n</body>\n</html>\n").ToString();
    }

    /// <summary>The step's caption when it says something the note below the picture does not already say (end punctuation settled).</summary>
    private static string? CaptionWorthShowing(ArticleStep step)
    {
        if (step.Caption is not { } caption)
        {
            return null;
        }

        var said = caption.TrimEnd('.', ' ');
        // A caption is hidden when the note already begins with it, ignoring case and end periods.
        // For example, "Click Save." is hidden under "Click Save, then type …".
        if (step.Plain.TrimEnd('.').StartsWith(said, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A period is added unless the caption already ends with a question mark or exclamation
        // mark.
        return said.EndsWith('?') || said.EndsWith('!') ? said : said + ".";
    }

    /// <summary>Escapes the characters markdown would read as formatting.</summary>
    private static string MarkdownEscape(string text)
    {
        var escaped = new System.Text.StringBuilder(text.Length);
        foreach (var character in text)
        {
            if (character is '#' or '*' or '<' or '>' or '[' or '\\' or ']' or '_' or '`' or '|')
            {
                _ = escaped.Append('\\');
            }

            _ = escaped.Append(character);
        }

        return escaped.ToString();
    }
}
