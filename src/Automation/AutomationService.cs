/*
 * Turns one automation request into an annotated screenshot. `CaptureScreenshotAsync` first lets
 * `RunBeforeAsync` abort the request, then hands the parameters to `AuthorAsync`. `AuthorAsync`
 * acquires a frame and runs OCR only when redaction or a text query needs it. It then resolves
 * every annotation to a pixel box, crops, and adds caption bands, shifting boxes and OCR results
 * after each geometry change. Last it places redactions and annotations, renders, and saves.
 * Failures travel back as (code, error) tuple pairs rather than exceptions, and the first one
 * stops the whole pipeline.
 */
using System.Globalization;
using System.Text.Json;
using GaldaVio.App;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Imaging.Redaction;
using GaldaVio.Windows;

namespace GaldaVio.Automation;

internal sealed partial class AutomationService : IDisposable
{
    /// <summary>
    /// Used for captions and labels when the request names no brand kit, or the kit has no font
    /// family.
    /// </summary>
    private const string CaptionFontFamily = "Inter";
    private const string ManifestFileName = "manifest.json";

    private readonly IWindowCapture _windowCapture;
    private readonly IDisplayCapture _displayCapture;
    private readonly IReadOnlyDictionary<OcrProviderBackend, IUserOcrProvider> _ocrProviders;
    private readonly AreaCaptureCoordinator _areaCoordinator;
    private readonly RecordingCoordinator _recordingCoordinator;
    private readonly CaptureDeliveryService _delivery;
    private readonly AppPaths _paths;
    /// <summary>
    /// Held as a delegate, so each call such as `AddRedactions` reads the current settings rather
    /// than a snapshot taken at construction.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private const long DenialHoldMilliseconds = 60000L;

    /// <summary>
    /// The sequence job currently held by the service, or null when there is none.
    /// </summary>
    private SequenceJob? _job;

    // An OCR query returns boxes, never text. Capped so a degenerate query cannot
    // flood the reply pipe.
    private const int MaximumLinesReturned = 400;

    // The label on the local walkthrough's one job. The walkthrough's steps, rows,
    // and search results live on the UI thread (SidebarHost); the job thread reads
    // them only through the main window's Dispatcher, so the two never touch the
    // collections at once and the job needs no lock of its own.
    private const string LocalWalkthroughSession = "local-walkthrough";

    // A body styled to match the product's web pages: same fonts, colours, and layout
    // as the site's own /docs/ pages.
    private const string ArticleCss = """
        :root { color-scheme: light dark; --text: #1d1d1f; --muted: #6b6b72; --line: #e2e2e7; --page: #ffffff; --accent: #ff5038; }
        @media (prefers-color-scheme: dark) { :root { --text: #f1f1f3; --muted: #a2a2aa; --line: #2f2f35; --page: #131315; } }
        body { margin: 0; background: var(--page); color: var(--text); font: 16px/1.6 "Segoe UI Variable Text", "Segoe UI", system-ui, -apple-system, sans-serif; }
        main { max-width: 860px; margin: 0 auto; padding: 48px 16px 72px; }
        h1 { font-size: 2rem; line-height: 1.2; letter-spacing: -0.01em; margin: 0 0 6px; }
        .meta { color: var(--muted); margin: 0 0 28px; }
        a { color: inherit; text-underline-offset: 3px; }
        .video { display: block; width: 100%; border-radius: 12px; border: 1px solid var(--line); background: #000; margin: 0 0 44px; }
        ol { list-style: none; margin: 0; padding: 0; counter-reset: step; }
        li { counter-increment: step; margin: 0 0 48px; }
        li > p { position: relative; margin: 0 0 14px; padding-left: 44px; min-height: 30px; }
        li > p::before { content: counter(step); position: absolute; left: 0; top: -1px; width: 30px; height: 30px; border-radius: 50%; background: var(--accent); color: #fff; font-weight: 600; font-size: 0.9rem; line-height: 30px; text-align: center; }
        li > img { display: block; max-width: 100%; height: auto; border-radius: 10px; border: 1px solid var(--line); }
        strong { font-weight: 600; }

        """;
    /// <summary>
    /// Public so other code can recognise the folder names built with this suffix.
    /// </summary>
    public const string ArticleFolderSuffix = " (help article)";
    private const string TakeSuffix = " (take)";
    // Anything further apart than this is two clicks, not a double click.
    private const long DoubleClickTicks = 500L * TimeSpan.TicksPerMillisecond;
    // The gap that ends one stretch of wheel scrolling and starts the next: a scroll
    // in the middle of reading does not glide in from the step before it.
    private const long WheelBurstTicks = 700L * TimeSpan.TicksPerMillisecond;

    private const double CaptionPadding = 8;

    private const int RetryPauseMs = 1500;

    private const int MaximumVideoSteps = 200;

    private const string AutomationNote = "Automation is moving the mouse · Esc stops it";

    private const int HoverAfterMs = 600;

    private async Task<AutomationResponse> CaptureScreenshotAsync(AutomationRequest request, CancellationToken cancellation)
    {
        // A request with no params becomes a default `JsonElement`, so every later `Read*` helper
        // receives a value rather than null.
        JsonElement parameters = request.Params ?? default;
        AutomationAbortException? aborted = await RunBeforeAsync(request, parameters, cancellation).ConfigureAwait(false);
        if (aborted is not null)
        {
            return AutomationResponse.Failure(request.Id, aborted.Code, aborted.Message);
        }

        (AutomationAuthoredCapture? capture, string? code, string? error) = await AuthorAsync(parameters, cancellation).ConfigureAwait(false);
        // `code` is non-null whenever `error` is, because every failure branch of `AuthorAsync`
        // returns both together.
        return error is not null
            ? AutomationResponse.Failure(request.Id, code!, error)
            : AutomationResponse.Success(request.Id, capture);
    }

    private async Task<(AutomationAuthoredCapture? Capture, string? Code, string? Error)> AuthorAsync(JsonElement parameters, CancellationToken cancellation)
    {
        // The device frame is validated before any capture, so a bad device spec fails without
        // touching the screen.
        DeviceFrameSettings device = AutomationDevice.Read(parameters, out string? deviceError);
        if (deviceError is not null)
        {
            return (null, "bad-device", deviceError);
        }

        (AcquiredFrame whole, WindowDescriptor? window, string? acquireCode, string? acquireError) =
            await AcquireTargetAsync(parameters, cancellation).ConfigureAwait(false);
        if (acquireError is not null)
        {
            return (null, acquireCode, acquireError);
        }

        CapturedTextAnalysis? analysis = null;
        // Redaction is on unless the request says exactly "off", in any letter case; a missing
        // value keeps it on.
        bool redact = !string.Equals(ReadString(parameters, "redact"), "off", StringComparison.OrdinalIgnoreCase);
        JsonElement[] annotationSpecs = ReadArray(parameters, "annotations");
        // OCR is the costly step, so it runs only when redaction needs the text or some annotation
        // locates its element by a "query", either directly or inside its "target" object.
        if (redact || annotationSpecs.Any(spec => ReadString(spec, "query") is not null || ReadString(ReadObject(spec, "target"), "query") is not null))
        {
            analysis = await RecognizeAsync(whole, parameters, cancellation).ConfigureAwait(false);
        }

        (List<(JsonElement Spec, ImagePixelRect Box, double Confidence)> targets, List<JsonElement> bandCaptions, string? code, string? error) =
            ResolveTargets(annotationSpecs, whole, analysis);
        // When a queried element is missing, the text is read again once and every annotation is
        // resolved afresh against the new result. Any other error code goes straight to the check
        // below.
        if (code == "element-not-found" && analysis is not null)
        {
            (targets, bandCaptions, analysis, code, error) =
                await ResolveTargetsAgainAsync(annotationSpecs, whole, analysis, parameters, cancellation).ConfigureAwait(false);
        }

        if (error is not null)
        {
            return (null, code, error);
        }

        (ImagePixelRect? cropArea, string? cropCode, string? cropError) =
            await ResolveCropAsync(whole, parameters, analysis, cancellation).ConfigureAwait(false);
        if (cropError is not null)
        {
            return (null, cropCode, cropError);
        }

        AcquiredFrame frame = whole;
        if (cropArea is { } cropRect)
        {
            // A missing padding defaults to 24 pixels, and values outside 0 to 4096 are clamped
            // into that range.
            int padding = Math.Clamp(ReadInt(ReadObject(parameters, "crop"), "padding") ?? 24, 0, 4096);
            foreach ((JsonElement Spec, ImagePixelRect Box, double Confidence) target in targets)
            {
                // The crop grows to include each padded target, so an annotated element is never
                // cut off. For example, a crop from x 100 to 400 and a padded target from 380 to
                // 450 give a crop from 100 to 450.
                cropRect = Union([cropRect, PadAndClamp(target.Box, padding, whole)]);
            }

            frame = Crop(whole, cropRect);
            // Target boxes and OCR results move into crop coordinates; without this, annotations
            // would land offset by the crop's top-left corner.
            targets = targets.Select(target => (target.Spec, Shift(target.Box, cropRect.Left, cropRect.Top), target.Confidence)).ToList();
            if (analysis is not null)
            {
                analysis = ShiftIntoCrop(analysis, cropRect.Left, cropRect.Top, frame.Width, frame.Height);
            }
        }

        // Taken after cropping and before banding, so the reported bounds describe the captured
        // region and not the added caption bands.
        DesktopPhysicalRect capturedBounds = frame.CapturedBounds;
        BrandKit? kit = ResolveBrandKit(parameters);
        string fontFamily = kit?.FontFamily ?? CaptionFontFamily;
        (AcquiredFrame bandedFrame, int bandTop, List<(JsonElement, string, AnnotationRect)> placedCaptions, string? bandError) =
            AddCaptionBands(frame, bandCaptions, fontFamily);
        if (bandError is not null)
        {
            return (null, "bad-annotation", bandError);
        }

        (frame, targets, analysis) = MoveIntoBands(bandedFrame, bandTop, targets, analysis);
        // The default ink is opaque ARGB with the same red as the `--accent` colour in
        // `ArticleCss`.
        uint ink = ReadColor(parameters, "color") ?? 0xFFFF5038u;
        List<AnnotationObject> objects = new();
        List<AutomationAnnotationResult> results = new();
        // Redactions are added to `objects` first, ahead of the annotations placed below.
        int redactions = redact && analysis is not null ? AddRedactions(objects, analysis, frame) : 0;
        int counter = 0;
        // Element captions are placed to avoid both recognised text and the annotation targets
        // themselves.
        var obstacles = CaptionObstacles(analysis, targets.Select(target => target.Box));
        foreach ((JsonElement spec, ImagePixelRect box, double confidence) in targets)
        {
            (IReadOnlyList<AnnotationObject>? placed, AutomationAnnotationResult? result, string? placeCode, string? placeError) =
                PlaceAnnotation(spec, box, confidence, frame, ink, fontFamily, obstacles, ref counter);
            if (placeError is not null)
            {
                return (null, placeCode, placeError);
            }

            objects.AddRange(placed!);
            results.Add(result!);
        }

        AddBandCaptions(objects, results, placedCaptions, frame, ink, fontFamily);
        // The canvas style is sized to the final banded frame, because the device frame wraps the
        // whole image.
        CanvasVisualStyle style = OnDevice(BuildStyle(parameters, kit), device, frame.Width, frame.Height);
        EditableProjectDocument document = new EditableProjectDocument(frame, ImagePixelRect.WholeFrame(frame), objects, style).Normalize();
        RenderedFrame rendered = AnnotationCompositor.Render(document, ExportRecipe.Default);
        (string? savedPath, string? saveCode, string? saveError) = await SaveRenderedAsync(rendered, parameters, cancellation).ConfigureAwait(false);
        if (saveError is not null)
        {
            return (null, saveCode, saveError);
        }

        // The editable project is saved only after the rendered image has saved successfully.
        string? projectPath = await SaveProjectAsync(document, savedPath, parameters, cancellation).ConfigureAwait(false);
        AutomationWindowInfo? windowInfo = window is not null ? Describe(window, DisplayEnumerator.GetDisplays()) : null;
        return (new AutomationAuthoredCapture(
            savedPath,
            projectPath,
            rendered.Width,
            rendered.Height,
            frame.Source.CaptureScale,
            Rect(capturedBounds),
            kit?.Name,
            results,
            redactions,
            windowInfo), null, null);
    }

    /// <summary>
    /// Sorts the specs into two lists: captions without a target go to the caption bands, and every
    /// other spec is resolved to a box in whole-frame coordinates. The type defaults to "arrow", as
    /// it does in `PlaceAnnotation`.
    /// </summary>
    private static (List<(JsonElement Spec, ImagePixelRect Box, double Confidence)> Targets, List<JsonElement> BandCaptions, string? Code, string? Error) ResolveTargets(
        JsonElement[] annotationSpecs,
        AcquiredFrame whole,
        CapturedTextAnalysis? analysis)
    {
        List<(JsonElement Spec, ImagePixelRect Box, double Confidence)> targets = new(annotationSpecs.Length);
        List<JsonElement> bandCaptions = new();
        foreach (JsonElement spec in annotationSpecs)
        {
            string type = (ReadString(spec, "type") ?? "arrow").ToLowerInvariant();
            if (type == "caption" && !HasTarget(spec))
            {
                bandCaptions.Add(spec);
                continue;
            }

            (ImagePixelRect box, double confidence, string? code, string? error) = ResolveTarget(spec, type, whole, analysis);
            if (error is not null)
            {
                // The first target that fails ends resolution, and both lists come back empty so
                // no partial result is used.
                return (new List<(JsonElement, ImagePixelRect, double)>(), new List<JsonElement>(), code, error);
            }

            targets.Add((spec, box, confidence));
        }

        return (targets, bandCaptions, null, null);
    }

    private async Task<(List<(JsonElement Spec, ImagePixelRect Box, double Confidence)> Targets, List<JsonElement> BandCaptions, CapturedTextAnalysis Analysis, string? Code, string? Error)> ResolveTargetsAgainAsync(
        JsonElement[] annotationSpecs,
        AcquiredFrame whole,
        CapturedTextAnalysis analysis,
        JsonElement parameters,
        CancellationToken cancellation)
    {
        // If the second read returns null, the first analysis is kept, so resolution runs again on
        // the same text.
        CapturedTextAnalysis reread = await ReadAgainAsync(whole, analysis, parameters, cancellation).ConfigureAwait(false) ?? analysis;
        (List<(JsonElement Spec, ImagePixelRect Box, double Confidence)> targets, List<JsonElement> bandCaptions, string? code, string? error) =
            ResolveTargets(annotationSpecs, whole, reread);
        return (targets, bandCaptions, reread, code, error);
    }

    /// <summary>
    /// Moves boxes and OCR results down by the band height added above the frame. `Shift` subtracts
    /// its offset, so passing `-top` adds it: with `top` 60, a box at Top 100 moves to 160.
    /// </summary>
    private static (AcquiredFrame Frame, List<(JsonElement Spec, ImagePixelRect Box, double Confidence)> Targets, CapturedTextAnalysis? Analysis) MoveIntoBands(
        AcquiredFrame banded,
        int top,
        List<(JsonElement Spec, ImagePixelRect Box, double Confidence)> targets,
        CapturedTextAnalysis? analysis)
    {
        // With no band above, nothing moved, and the inputs are returned as they are.
        if (top == 0)
        {
            return (banded, targets, analysis);
        }

        return (
            banded,
            targets.Select(target => (target.Spec, Shift(target.Box, 0, -top), target.Confidence)).ToList(),
            analysis is null ? null : ShiftIntoCrop(analysis, 0, -top, banded.Width, banded.Height));
    }

    /// <summary>
    /// Adds one privacy annotation per sensitive box found over the whole frame, using the fill
    /// mode from the current settings. The count is of boxes, not matches, so a match that spans
    /// two boxes counts as 2.
    /// </summary>
    private int AddRedactions(List<AnnotationObject> objects, CapturedTextAnalysis analysis, AcquiredFrame frame)
    {
        PrivacyMode fill = _settings().DefaultRedactionFillMode;
        int count = 0;
        foreach (SensitiveTextMatch match in SensitiveTextClassifier.Classify(analysis, ImagePixelRect.WholeFrame(frame), 4))
        {
            foreach (ImagePixelRect box in match.Boxes)
            {
                objects.Add(new PrivacyAnnotation(Guid.NewGuid(), ToAnnotationRect(box), fill, 12)
                {
                    SensitiveKind = match.Kind.ToString(),
                    PaddingPixels = 4,
                });
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Turns the captions already laid out in bands into callout text objects. Each spec may
    /// override the ink colour, and the text colour is chosen to contrast with the fill.
    /// </summary>
    private static void AddBandCaptions(
        List<AnnotationObject> objects,
        List<AutomationAnnotationResult> results,
        List<(JsonElement Spec, string Text, AnnotationRect Bounds)> placed,
        AcquiredFrame frame,
        uint ink,
        string fontFamily)
    {
        foreach ((JsonElement spec, string text, AnnotationRect bounds) in placed)
        {
            uint fillColor = ReadColor(spec, "color") ?? ink;
            objects.Add(new TextAnnotation(Guid.NewGuid(), bounds, text, fontFamily, CaptionSize(frame), 600, ContrastText(fillColor), fillColor)
            {
                PresentationStyle = TextPresentationStyle.Callout,
                Alignment = TextHorizontalAlignment.Left,
                CornerRadius = 8,
            });
            // Band captions were not found on screen, so they report a confidence of exactly 1.
            results.Add(new AutomationAnnotationResult("caption", new AutomationRect((int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height), 1, text));
        }
    }

    /// <summary>
    /// Subtracts the offset from all four edges: a box with Left 500 shifted by a crop Left of 200
    /// ends at Left 300.
    /// </summary>
    private static ImagePixelRect Shift(ImagePixelRect rect, int offsetX, int offsetY) =>
        new(rect.Left - offsetX, rect.Top - offsetY, rect.Right - offsetX, rect.Bottom - offsetY);

    /// <summary>
    /// Builds the drawing objects for one resolved target, reading its type, colour, text, padding
    /// and stroke width from the spec. It returns the objects plus a result that reports the
    /// unpadded box.
    /// </summary>
    private (IReadOnlyList<AnnotationObject>? Objects, AutomationAnnotationResult? Result, string? Code, string? Error) PlaceAnnotation(
        JsonElement spec,
        ImagePixelRect box,
        double confidence,
        AcquiredFrame frame,
        uint defaultInk,
        string fontFamily,
        IReadOnlyList<(ImagePixelRect, double)> avoid,
        ref int counter)
    {
        string type = (ReadString(spec, "type") ?? "arrow").ToLowerInvariant();
        uint ink = ReadColor(spec, "color") ?? defaultInk;
        string? text = ReadString(spec, "text");
        int padding = ReadInt(spec, "padding") ?? 8;
        ImagePixelRect area = Inflate(box, padding, frame);
        // A missing or non-positive stroke width scales with the capture: at a CaptureScale of
        // 1.25, Round(3.75) gives 4, and the result is never below 2.
        int strokeWidth = ReadInt(spec, "strokeWidth") is int requested && requested > 0
            ? requested
            : (int)Math.Max(2d, Math.Round(frame.Source.CaptureScale * 3d));
        List<AnnotationObject> objects = new();

        switch (type)
        {
            case "box":
                objects.Add(new RectangleAnnotation(Guid.NewGuid(), ToAnnotationRect(area), ink, strokeWidth, 0u, false) { CornerRadius = 6 });
                break;

            case "highlight":
                // The highlight keeps the ink's RGB and replaces its alpha with 0x66, so the
                // element stays visible under the tint.
                objects.Add(new HighlightAnnotation(Guid.NewGuid(), ToAnnotationRect(area), (ink & 0x00FFFFFFu) | 0x66000000u, true));
                break;

            case "blur":
                objects.Add(new PrivacyAnnotation(Guid.NewGuid(), ToAnnotationRect(area), _settings().DefaultRedactionFillMode, 12) { PaddingPixels = padding });
                break;

            case "counter":
                // The counter advances for every counter annotation, even one with an explicit
                // "number", so later automatic numbers still count it.
                counter++;
                int number = ReadInt(spec, "number") ?? counter;
                double diameter = Math.Max(24d, 36d * frame.Source.CaptureScale);
                double inset = diameter / 2d + 2d;
                // The badge is centred on the area's top-left corner and then clamped so the whole
                // circle stays inside the frame. At scale 1 the diameter is 36 and the inset 20,
                // so in a 1000-pixel-wide frame the centre's x stays between 20 and 980.
                AnnotationPoint center = new(
                    Math.Clamp(area.Left, inset, Math.Max(inset, frame.Width - diameter / 2d - 2d)),
                    Math.Clamp(area.Top, inset, Math.Max(inset, frame.Height - diameter / 2d - 2d)));
                objects.Add(new CounterAnnotation(Guid.NewGuid(), center, number, diameter, ink, ContrastText(ink), Math.Max(1d, strokeWidth * 0.65)));
                // The result's text becomes the number actually drawn.
                text = number.ToString(CultureInfo.InvariantCulture);
                break;

            case "caption":
                if (string.IsNullOrWhiteSpace(text))
                {
                    return (null, null, "bad-annotation", "A caption annotation needs text.");
                }

                // The caption's position is chosen from the padded area, the optional "position"
                // hint and the obstacles gathered in `AuthorAsync`.
                AnnotationRect placement = PlaceElementCaption(area, text, frame, fontFamily, ReadString(spec, "position"), avoid);
                objects.Add(new TextAnnotation(Guid.NewGuid(), placement, text, fontFamily, CaptionSize(frame), 600, ContrastText(ink), ink)
                {
                    PresentationStyle = TextPresentationStyle.Callout,
                    Alignment = TextHorizontalAlignment.Left,
                    CornerRadius = 8,
                });
                break;

            // Any type not named above, including "arrow" and unknown values, draws an arrow
            // toward the padded area.
            default:
                (AnnotationPoint tail, AnnotationPoint head) = ArrowFor(area, frame, ReadString(spec, "from"));
                objects.Add(new ArrowAnnotation(Guid.NewGuid(), tail, head, ink, strokeWidth));
                if (!string.IsNullOrWhiteSpace(text))
                {
                    double fontSize = Math.Max(14d, 20d * frame.Source.CaptureScale);
                    // The label width is estimated from the character count: 10 characters at font
                    // size 20 give 10 × 20 × 0.6 + 24 = 144. The estimate never falls below 120
                    // and is capped at the frame width.
                    double width = Math.Min(frame.Width, Math.Max(120d, text.Length * fontSize * 0.6 + 24d));
                    // The label sits on the far side of the tail from the head, so it does not
                    // cover the arrow: when the tail is right of the head the label starts at the
                    // tail, otherwise it ends there.
                    double x = Math.Clamp(tail.X - (tail.X > head.X ? 0d : width), 0d, Math.Max(0d, frame.Width - width));
                    // The label is 2.2 font sizes tall and vertically centred on the tail, then
                    // clamped so it stays inside the frame.
                    double y = Math.Clamp(tail.Y - fontSize * 1.1, 0d, Math.Max(0d, frame.Height - fontSize * 2.2));
                    objects.Add(new TextAnnotation(Guid.NewGuid(), new AnnotationRect(x, y, width, fontSize * 2.2), text, fontFamily, fontSize, 600, ContrastText(ink), ink)
                    {
                        PresentationStyle = TextPresentationStyle.Callout,
                        CornerRadius = 8,
                    });
                }

                break;
        }

        // The reported box is the original target box without padding, with the confidence rounded
        // to three decimals.
        return (objects, new AutomationAnnotationResult(type, Rect(box), Math.Round(confidence, 3), text), null, null);
    }
}
