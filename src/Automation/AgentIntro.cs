/*
 * Turns an agent's JSON intro request into a RecordingIntroScene and describes that request as a
 * tool schema. ResolveStyle picks the style from a saved or built-in id, or from inline JSON where
 * allowed. Build then fills text in a fixed order: the spec's value, then the project's existing
 * intro, then placeholders, which are used only in a preview. It then layers the project's look,
 * the spec's look overrides, screens and handoff frame, and finally timing. Bad style input is
 * reported by appending to caller-owned errors and warnings lists; unreadable logo and screen
 * files are reported as warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;

namespace GaldaVio.Automation;

/// <summary>
/// The agent's hooks into the intro system: styles in, intros out.
/// </summary>
internal static class AgentIntro
{
    /// <summary>
    /// Shown to the agent as the schema's description, so its wording should match what Build
    /// actually reads from the spec.
    /// </summary>
    public const string Description =
        "An intro: style (id from list_intro_styles; record_video and set_project_intro need a saved or built-in id), headline, subtitle, kicker, keyword (headline word the style highlights), logo (PNG path), screens (PNG paths; default: stills from the recording), length (total seconds; the hold stretches), pace (0.5-2, faster entrance and exit above 1), outro (true plays it after the video), textColor / accentColor (#RRGGBB), font (family), background (style | video).";

    /// <summary>
    /// These three placeholders only fill text when preview is true and neither the spec nor the
    /// project gives a value.
    /// </summary>
    public const string PlaceholderHeadline = "Make every demo clear.";
    public const string PlaceholderSubtitle = "A GaldaVio Pro intro";
    public const string PlaceholderKicker = "Chapter one";

    /// <summary>The input schema the intro tools share.</summary>
    public static JsonObject Schema(bool allowJson)
    {
        var properties = new JsonObject
        {
            ["style"] = Prop("string", "Style id from list_intro_styles."),
            ["headline"] = Prop("string", "Title text."),
            ["subtitle"] = Prop("string", "Line under the title."),
            ["kicker"] = Prop("string", "Small label for styles with a kicker slot."),
            ["keyword"] = Prop("string", "Headline word the style's keywordColor highlights."),
            ["logo"] = Prop("string", "Path of the logo for logo styles: an SVG (drawn as vectors, sharp at any zoom) or a PNG."),
            ["screens"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Up to 3 PNG paths for screen styles." },
            ["length"] = Prop("number", "Total seconds (the hold stretches to fit)."),
            ["pace"] = Prop("number", "0.5-2: entrance and exit run this much faster."),
            ["outro"] = Prop("boolean", "Play it after the video instead of before."),
            ["textColor"] = Prop("string", "#RRGGBB text colour override."),
            ["accentColor"] = Prop("string", "#RRGGBB accent colour override."),
            ["font"] = Prop("string", "Font family override."),
            ["background"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("style", "video") },
        };
        // The json property is advertised only when ResolveStyle will accept it, because it
        // rejects inline JSON unless allowJson is true.
        if (allowJson)
        {
            properties["json"] = Prop("string", "An unsaved style as JSON text (instead of style).");
        }

        return new JsonObject
        {
            ["type"] = "object",
            ["description"] = Description,
            ["properties"] = properties,
        };
    }

    /// <summary>
    /// Resolves the style: style id, the built-in defaults, or inline style
    /// JSON (design style), which project storage can't hold.
    /// </summary>
    public static IntroStyle ResolveStyle(
        JsonObject spec, bool allowJson, List<string> errors, List<string> warnings)
    {
        // Inline JSON wins over a style id when both are present.
        var json = Text(spec, "json");
        if (!string.IsNullOrEmpty(json))
        {
            // Projects store only a style id, so an unsaved inline style is an error wherever
            // allowJson is false.
            if (!allowJson)
            {
                errors.Add("Save the style first (save_intro_style) and pass its id as style: projects keep the id.");
                return null;
            }

            // The parsed style is returned whatever Parse reported, so callers should check errors
            // as well as the return value.
            var parsed = IntroStyle.Parse(json);
            errors.AddRange(parsed.Errors);
            warnings.AddRange(parsed.Warnings);
            return parsed.Style;
        }

        // "id" is accepted as an alias when "style" is absent or not a string.
        var id = Text(spec, "style") ?? Text(spec, "id");
        var style = IntroStyleLibrary.Find(id);
        if (style != null) return style;

        // A missing id and an unknown id get different messages so the agent knows which to fix.
        errors.Add(id == null
            ? "Pass style: an id from list_intro_styles."
            : $"No intro style '{id}'. Use list_intro_styles.");
        return null;
    }

    /// <summary>
    /// The scene for a style and a spec: text from the spec, else the project's,
    /// else placeholders in a preview; the project's look unless the spec overrides it.
    /// </summary>
    public static RecordingIntroScene Build(
        IntroStyle style, JsonObject spec, RecordingEditState project, bool preview, List<string> warnings)
    {
        // An empty string in the spec is not null, so passing "" clears the project's text instead
        // of falling back to it.
        var existing = project?.Intro;
        var headline = Field(spec, "headline", existing?.Headline, preview ? PlaceholderHeadline : string.Empty);
        var subtitle = Field(spec, "subtitle", existing?.Subtitle, preview ? PlaceholderSubtitle : string.Empty);
        var intro = RecordingIntroScene.CreateForStyle(style, headline, subtitle) with
        {
            Kicker = Field(spec, "kicker", existing?.Kicker, preview ? PlaceholderKicker : string.Empty),
            KeywordSelection = Field(
                spec, "keyword", existing?.KeywordSelection, preview && headline == PlaceholderHeadline ? "clear" : string.Empty),
            LogoPng = ReadLogo(Text(spec, "logo"), warnings) ?? existing?.LogoPng,
            IsOutro = Bool(spec, "outro") ?? existing?.IsOutro ?? false,
            // A preview runs the style in the request, so an unsaved design can
            // be previewed without a store entry.
            PreviewStyle = preview ? style : null,
        };

        // Project look goes first so the spec's font and colours override it; WithScreens runs
        // after IsOutro is set because the handoff capture depends on it.
        intro = WithScreens(WithLook(WithProjectLook(intro, project), spec, warnings), style, spec, project, warnings);
        // This is only a warning: the scene is still built and the logo layer draws nothing.
        if (intro.LogoPng == null && LogoLeftEmpty(style))
        {
            warnings.Add("The style uses a logo and none was given, and nothing stands in for it: the logo layer draws nothing. Pass logo, or give the logo layer fallback \"monogram\" (or a layer with when \"noLogo\").");
        }

        return WithTiming(intro, Number(spec, "pace"), Number(spec, "length"));
    }

    /// <summary>
    /// True when a logo layer has nothing to stand in for a missing logo and
    /// no noLogo layer steps aside.
    /// </summary>
    private static bool LogoLeftEmpty(IntroStyle style)
    {
        // Any layer anywhere marked when noLogo suppresses the warning, whatever kind of layer it
        // is.
        if (style.AllLayers.Any(layer => string.Equals(layer.Text("when"), "noLogo", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // A logo layer counts as empty when its fallback is missing or is "none", compared without
        // regard to case.
        return style.AllLayers.Any(layer =>
            layer.Kind == IntroLayerKind.Logo &&
            (layer.Text("fallback") is not { } fallback ||
             string.Equals(fallback, "none", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The project's font and colours.</summary>
    private static RecordingIntroScene WithProjectLook(RecordingIntroScene intro, RecordingEditState project)
    {
        // With no project or no saved intro, the look CreateForStyle chose is kept.
        var existing = project?.Intro;
        return existing == null
            ? intro
            : intro with
            {
                FontFamily = existing.FontFamily,
                TextColorBgra = existing.TextColorBgra,
                AccentColorBgra = existing.AccentColorBgra,
            };
    }

    /// <summary>
    /// Applies the spec's look overrides; missing or empty values leave the current look unchanged.
    /// </summary>
    private static RecordingIntroScene WithLook(RecordingIntroScene intro, JsonObject spec, List<string> warnings)
    {
        var font = Text(spec, "font");
        if (!string.IsNullOrEmpty(font))
        {
            intro = intro with { FontFamily = font };
        }

        if (Color(spec, "textColor", warnings) is { } text)
        {
            intro = intro with { TextColorBgra = text };
        }

        if (Color(spec, "accentColor", warnings) is { } accent)
        {
            intro = intro with { AccentColorBgra = accent };
        }

        // Only "video" changes BackgroundSource; any other value, including "style", leaves what
        // CreateForStyle set, since WithProjectLook does not copy it.
        if (string.Equals(Text(spec, "background"), "video", StringComparison.OrdinalIgnoreCase))
        {
            intro = intro with { BackgroundSource = "video" };
        }

        return intro;
    }

    private static RecordingIntroScene WithScreens(
        RecordingIntroScene intro, IntroStyle style, JsonObject spec, RecordingEditState project, List<string> warnings)
    {
        var existing = project?.Intro;
        // The query is lazy and Take(3) comes after filtering, so it keeps the first three
        // readable images and reads no files beyond the third success; unreadable paths each add a
        // warning.
        var screens = (spec["screens"] as JsonArray)?
            .Select(node => ReadPng(node?.GetValue<string>(), warnings))
            .OfType<byte[]>()
            .Take(3)
            .ToArray();

        // An empty or absent screens array falls through, so a screen style reuses the project's
        // stills or captures three new ones.
        if (screens is { Length: > 0 })
        {
            intro = intro with { ScreenPngs = screens };
        }
        else if (style.UsesScreens)
        {
            // Captured only for screen styles.
            intro = intro with
            {
                ScreenPngs = existing?.ScreenPngs is { Count: > 0 } stills
                    ? stills
                    : project != null
                        ? RecordingIntroScreenCapture.Capture(project, count: 3)
                        : null,
            };
        }

        // A saved handoff frame is reused only if it was taken for the same placement, before or
        // after the video; otherwise it is captured again for the current one.
        if (style.UsesVideo)
        {
            intro = intro with
            {
                HandoffFrame = existing?.HandoffFrame is { } frame && existing.IsOutro == intro.IsOutro
                    ? frame
                    : project != null
                        ? RecordingIntroScreenCapture.CaptureHandoff(project, intro.IsOutro)
                        : null,
            };
        }

        return intro;
    }

    /// <summary>pace trims the entrance and exit; length stretches the hold.</summary>
    private static RecordingIntroScene WithTiming(RecordingIntroScene intro, double? pace, double? length)
    {
        // Converts seconds to 100 ns ticks, for example 1.5 s to 15,000,000.
        long SecondsTicks(double value) => (long)(value * TimeSpan.TicksPerSecond); // our units are 100 ns too

        // In seconds these are: entrance 0.3 to 7, exit 0.2 to 2, hold 0.5 to 10, and a whole
        // intro of 15.
        const long minEntrance = 3_000_000, maxEntrance = 70_000_000;
        const long minExit = 2_000_000, maxExit = 20_000_000;
        const long minHold = 5_000_000, maxHold = 100_000_000, maxTotal = 150_000_000;

        var entrance = intro.EntranceDuration100Nanoseconds;
        var exit = intro.ExitDuration100Nanoseconds;
        var hold = intro.HoldDuration100Nanoseconds;
        // A pace that is missing, zero or negative leaves entrance and exit as the style set them.
        if (pace is > 0)
        {
            var factor = Math.Clamp(pace.Value, 0.5, 2.0);
            // Dividing by the factor shortens the parts when pace is above 1: with pace 2, a 1 s
            // entrance (10,000,000) becomes 5,000,000; with pace 0.5 it becomes 20,000,000.
            entrance = Math.Clamp((long)(entrance / factor), minEntrance, maxEntrance);
            exit = Math.Clamp((long)(exit / factor), minExit, maxExit);
        }

        if (length is > 0)
        {
            // The hold takes whatever is left: with length 4, a 1 s entrance and a 0.5 s exit, the
            // hold is 2.5 s (25,000,000).
            hold = SecondsTicks(length.Value) - entrance - exit;
        }

        // Keep the whole intro within 15 s.
        hold = Math.Clamp(hold, minHold, Math.Min(maxHold, maxTotal - entrance - exit));
        return intro with
        {
            EntranceDuration100Nanoseconds = entrance,
            HoldDuration100Nanoseconds = hold,
            ExitDuration100Nanoseconds = exit,
            Duration100Nanoseconds = entrance + hold + exit,
        };
    }

    /// <summary>
    /// A project file as an editable record.
    /// </summary>
    public static RecordingEditState LoadProject(string path)
    {
        // Blocks on the async load with no way to cancel.
        var document = RecordingEditProjectStore.LoadAsync(path, CancellationToken.None).GetAwaiter().GetResult();
        // The recording is analysed first with Balanced auto-zoom sensitivity; ApplyTo then lays
        // the saved edits over that fresh state.
        var timeline = RecordingEditTimelineAnalyzer.Analyze(document.Source, RecordingAutoZoomSensitivity.Balanced);
        var project = RecordingEditState.Create(document.Source)
            .WithTimelineAnalysis(
                timeline.SmartZoomSuggestions, timeline.CommandKeyEventCount, timeline.SourceBounds,
                timeline.CursorSamples, timeline.MouseClickEvents, timeline.BakedPresentation,
                timeline.PresentationIntent, timeline.CommandKeyEvents)
            .WithTemporalHistoryResetTimestamps(timeline.DiscontinuityMediaTimes100Nanoseconds);
        return document.ApplyTo(project);
    }

    /// <summary>The {"style": ...} shorthand for an intro node.</summary>
    public static JsonObject AsSpec(JsonNode node) => node switch
    {
        JsonObject spec => spec,
        JsonValue value when value.TryGetValue(out string name) && name.Length > 0
            => new JsonObject { ["style"] = name },
        _ => null,
    };

    /// <summary>
    /// A logo file: an SVG becomes vectors the engine redraws at project
    /// resolution (sharp at any zoom), a PNG its raster.
    /// </summary>
    public static byte[] ReadLogo(string path, List<string> warnings)
    {
        // A blank path means no logo and adds no warning.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var file = new FileInfo(path);
            // The 4 MiB limit only gates the SVG check: missing or larger files go to ReadPng,
            // which reads or warns without a size check.
            if (file is { Exists: true, Length: <= 4L * 1024 * 1024 })
            {
                var data = File.ReadAllBytes(path);
                // Either the extension or the content marks a file as SVG, so an SVG with a .png
                // name still takes this path.
                if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                    || IntroVectorLogo.LooksLikeSvg(data))
                {
                    var svg = Encoding.UTF8.GetString(data);
                    var logo = IntroVectorLogo.Parse(svg, out var reason);
                    if (logo != null)
                    {
                        return IntroLogoFile.FromSvg(svg, logo);
                    }

                    // An SVG that fails to parse is not retried as a raster image.
                    warnings.Add($"{path}: {reason}");
                    return null;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            warnings.Add($"Couldn't read {path}: {exception.Message}");
            return null;
        }

        return ReadPng(path, warnings);
    }

    public static byte[] ReadPng(string path, List<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var data = File.ReadAllBytes(path);
            // Decoding only checks that the image is readable; the file's original bytes are
            // returned.
            if (IntroAssetCache.Decode(data) != null)
            {
                return data;
            }

            warnings.Add($"{path} is not an image GaldaVio Pro can read.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            warnings.Add($"Couldn't read {path}: {exception.Message}");
        }

        return null;
    }

    private static uint? Color(JsonObject spec, string name, List<string> warnings)
    {
        var text = Text(spec, name);
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        if (IntroColor.TryParseHex(text, out var rgb))
        {
            // Sets the alpha byte to fully opaque, so "#336699" gives 0xFF000000 | rgb from
            // TryParseHex.
            return 0xFF000000 | rgb;
        }

        warnings.Add($"{name} \"{text}\" is not #RRGGBB; ignored.");
        return null;
    }

    /// <summary>
    /// Spec first, then the project's value, then the fallback; only null falls through.
    /// </summary>
    private static string Field(JsonObject spec, string name, string existing, string fallback) =>
        Text(spec, name) ?? existing ?? fallback;

    private static JsonObject Prop(string type, string description) => new()
    {
        ["type"] = type,
        ["description"] = description,
    };

    /// <summary>
    /// A value that is not a string, such as a number, reads as null and so counts as absent.
    /// </summary>
    public static string Text(JsonObject spec, string name) =>
        spec[name] is JsonValue value && value.TryGetValue(out string text) ? text : null;

    /// <summary>
    /// Yields null unless the value converts to double, so a quoted number may count as absent.
    /// </summary>
    public static double? Number(JsonObject spec, string name) =>
        spec[name] is JsonValue value && value.TryGetValue(out double number) ? number : null;

    public static bool? Bool(JsonObject spec, string name) =>
        spec[name] is JsonValue value && value.TryGetValue(out bool flag) ? flag : null;
}
