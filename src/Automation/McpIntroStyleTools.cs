/*
 * Exposes intro-style authoring as named tools. Names lists them, Schemas builds each tool's input
 * schema through a factory the caller passes in, and Call sends a tool name and its JSON arguments
 * to a handler that returns a JsonObject. Handlers resolve a style, build a RecordingIntroScene
 * from it (optionally filled from a loaded project), and render contact sheets, video frames or
 * stills from that scene. Handled failures come back as an object with an "error" key, which
 * IsFailure tests. Images travel in the result as base64 under ImageKey, and a saved style or
 * project that is overwritten is first copied to a .bak beside it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GaldaVio.Core;

namespace GaldaVio.Automation;

/// <summary>
/// Stateless: each tool call reads its arguments and the style library and project files afresh, so
/// calls can come in any order. The one ordering rule lives in Save, which must read the previous
/// saved style before IntroStyleLibrary.Save overwrites it.
/// </summary>
internal static class McpIntroStyleTools
{
    /// <summary>
    /// Result keys set only by WithImage. The leading underscore keeps them apart from the tool's
    /// ordinary result fields, so whoever reads the result can pull the image out by these names.
    /// </summary>
    public const string ImageKey = "_image";
    public const string ImageMimeKey = "_imageMime";

    /// <summary>
    /// Each of these ten names has a schema in Schemas and a case in Call. A new tool needs all
    /// three places kept in step, or it is listed without a handler or handled without being
    /// listed.
    /// </summary>
    public static readonly string[] Names =
    [
        "get_intro_style_guide",
        "list_intro_styles",
        "get_intro_style",
        "preview_intro_style",
        "render_intro_video",
        "list_intro_fonts",
        "save_intro_style",
        "delete_intro_style",
        "set_project_intro",
        "export_project",
    ];

    /// <summary>
    /// The factory takes a tool name, its description and its input schema, and wraps them in
    /// whatever shape the caller needs, so this class never builds the tool envelope itself.
    /// Entries follow the same order as Names.
    /// </summary>
    public static JsonObject[] Schemas(Func<string, string, JsonObject, JsonObject> tool) =>
    [
        tool("get_intro_style_guide", "How to write an intro style: the JSON spec (timing, palette, font, layers, keyframes, easings, units), every layer kind with its properties (unit, range, default, animatable), a JSON Schema to write against, the craft rules the previews check, and the reference style (logo-dive) as the example. Read it before writing a style.", Schema([])),
        tool("list_intro_styles", "The intro styles in GaldaVio Pro: id, name, group, description, built-in or saved, whether it uses a logo or recording screens, and its timing.", Schema([])),
        tool("get_intro_style", "One style's full JSON (built-in or saved), to read as an example or to start a variation from.", Schema(["id"], ("id", "string", "Style id from list_intro_styles."))),
        tool("preview_intro_style", "Validates styles and returns a contact sheet IMAGE (plus its file path): one row per style, five moments (early, mid and end of the entrance, the hold, mid exit; for a camera dive into the logo: the logo, the dive, either side of the cut and the hold, listed per row in moments) or the moments you ask for, with the export's motion blur. Pass json (an unsaved style) or id, or variants to compare up to 4 candidates in one image. Each row reports errors (unusable), warnings, and measured lint: text bounds and edge margin for the real and a long headline, the contrast of each text layer, keyword underline and bracket frame against what is behind it (measured from the rendered pixels), the size each text is fitted to and its line breaks, logo-coloured brand art whose hues drift from the logo's, the headline's opacity in the hold, invisible layers, and the fastest layers in px/frame. With projectPath the real headline, logo and recording stills are used.", PreviewSchema()),
        tool("render_intro_video", "Renders just the intro as a short MP4 or GIF with motion blur, to judge timing (stills can't), and returns the file path plus a still of the hold. Same style and text options as preview_intro_style.", VideoSchema()),
        tool("list_intro_fonts", "The fonts bundled for intros (family and weights) with an IMAGE of each family's specimen.", Schema([])),
        tool("save_intro_style", "Validates and saves a style; it shows up at once in the video editor's Intro gallery under Saved (and to list_intro_styles). Saving an existing saved id replaces it (the previous file is kept as .bak) and reports which warnings are new or gone; built-in ids are refused.", Schema(["json"], ("json", "string", "The style as JSON text."))),
        tool("delete_intro_style", "Deletes a saved style (built-ins can't be deleted). Projects using it fall back to the default style.", Schema(["id"], ("id", "string", "Saved style id."))),
        tool("set_project_intro", "Puts an intro on an editable .galdavio-video project (record_video keeps one beside each take): what you leave out comes from the project's current intro and its recording. intro: null removes it. The previous project file is kept as .bak. Returns a still of the intro's hold.",
            new JsonObject
            {
                ["type"] = "object",
                ["required"] = new JsonArray("projectPath"),
                ["properties"] = new JsonObject
                {
                    ["projectPath"] = new JsonObject { ["type"] = "string", ["description"] = "Path of the .galdavio-video project." },
                    ["intro"] = AgentIntro.Schema(allowJson: false),
                },
            }),
        tool("export_project", "Exports an editable .galdavio-video project (with its intro, captions, zooms and look) to MP4, GIF or WebM and returns the file path. device shows it on another device (or \"off\") for this export; the project is unchanged.",
            new JsonObject
            {
                ["type"] = "object",
                ["required"] = new JsonArray("projectPath"),
                ["properties"] = new JsonObject
                {
                    ["projectPath"] = new JsonObject { ["type"] = "string" },
                    ["format"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("mp4", "gif", "webm") },
                    ["codec"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("h264", "av1"), ["description"] = "MP4 only. av1 makes a smaller file where the graphics card encodes AV1 (h264 is written otherwise); some players cannot open it." },
                    ["device"] = AutomationDevice.Schema(),
                    ["path"] = new JsonObject { ["type"] = "string", ["description"] = "Output path (default: beside the project)." },
                },
            }),
    ];

    /// <summary>
    /// Dispatches by exact, case-sensitive name. Each handler reads its own arguments, and an
    /// unrecognised name returns a Failure object rather than throwing.
    /// </summary>
    public static JsonObject Call(string name, JsonObject arguments) => name switch
    {
        "get_intro_style_guide" => new JsonObject
        {
            ["guide"] = GuideHead + Environment.NewLine + IntroPropertyRegistry.Guide() + Environment.NewLine + GuideCraft,
            ["schema"] = IntroPropertyRegistry.JsonSchema(),
            ["example"] = JsonNode.Parse(IntroStyleLibrary.Resolve("logo-dive").Json),
            ["easings"] = new JsonArray(IntroEasing.Names.Select(easing => (JsonNode)easing).ToArray()),
        },
        "list_intro_styles" => new JsonObject
        {
            ["styles"] = new JsonArray(
                IntroStyleLibrary.All.Select(style => (JsonNode)new JsonObject
                {
                    // One object per style in the library, built-in and saved alike. builtIn is
                    // asked of the library per id, not read from the style, so a saved style can
                    // never be mistaken for a built-in.
                    ["id"] = style.Id,
                    ["name"] = style.Name,
                    ["group"] = style.Group,
                    ["description"] = style.Description,
                    ["builtIn"] = IntroStyleLibrary.IsBuiltIn(style.Id),
                    ["usesLogo"] = style.UsesLogo,
                    ["usesScreens"] = style.UsesScreens,
                    ["timing"] = new JsonObject { ["entrance"] = style.EntranceSeconds, ["hold"] = style.HoldSeconds, ["exit"] = style.ExitSeconds },
                }).ToArray()),
            ["savedFolder"] = IntroStyleLibrary.SavedDirectory,
        },
        "get_intro_style" => IntroStyleLibrary.Find(Text(arguments, "id")) is { } found
            ? new JsonObject { ["builtIn"] = IntroStyleLibrary.IsBuiltIn(found.Id), ["style"] = JsonNode.Parse(found.Json) }
            : Failure("No intro style '" + Text(arguments, "id") + "'. Use list_intro_styles."),
        "preview_intro_style" => Preview(arguments),
        "render_intro_video" => RenderVideo(arguments),
        "list_intro_fonts" => ListFonts(),
        "save_intro_style" => Save(arguments),
        "delete_intro_style" => IntroStyleLibrary.Delete(Text(arguments, "id") ?? string.Empty)
            ? new JsonObject { ["deleted"] = Text(arguments, "id") }
            : Failure("Only saved styles can be deleted; check the id with list_intro_styles."),
        "set_project_intro" => SetProjectIntro(arguments),
        "export_project" => ExportProject(arguments),
        _ => Failure("Unknown tool '" + name + "'."),
    };

    /// <summary>
    /// Failure always sets "error", and so does Preview's no-usable-style result, so this test
    /// catches both. A success result never carries that key.
    /// </summary>
    public static bool IsFailure(JsonObject result) => result.ContainsKey("error");

    // The craft rules the previews enforce (IntroLint); kept in one place so the guide and the previews agree.
    private const string GuideHead = """
        # GaldaVio Pro intro styles (spec version 1)

        An intro style is one JSON object. The user's text (headline, subtitle, kicker), logo and three stills from their
        recording are filled in by the editor; the style decides everything else.

        ## How to work
        1. Start from logo-dive (the official GaldaVio intro: the logo builds on its tile, the camera dives into it and
           the title lands on the brand's art; it is the example below) or the closest built-in (get_intro_style). Change
           what the brief asks for and keep the rest.
        2. Set the brand's colours, palette accent and accent2 (the stage is lit with them; brandArt takes the logo's own
           colours with logoColors, else these), and pass the brand's logo as an SVG so it stays sharp however deep
           the camera goes (it is sized by what it draws: padding in its viewBox doesn't shrink it).
        3. preview_intro_style with the real text, then fix every warning: each names the layer and the change. Compare
           candidates side by side in one call with its variants. A camera dive is shown around its cut by default (the
           logo, the dive, a tenth of a second either side of the cut into the art, the hold: logo-dive 1.18, 2.83, 3.4,
           3.6 and 6.3 s; its short cut cuts at 1.52 s); pass moments for other times. Two or three previews should land
           it. render_intro_video judges timing (stills can't); then save_intro_style.
        4. Put it on a take: record_video's intro, or set_project_intro + export_project on a project.

        ## Top level
        - version: 1. id: lowercase letters, digits, '-' (max 48; must not be a built-in id). name (max 40). group: the
          gallery section label (max 24, e.g. "Brand", "Promo"). description: one sentence shown on hover.
        - timing: { entrance 0.3-7 s, hold 0.5-10 s, exit 0.2-2 s }. A main cut runs about 7 s (logo-dive 6 + 0.6 + 0.3),
          a short one about 3.4 s. The user can stretch the hold and scale the pace; keyframes anchored to phases
          (below) follow along.
        - autoExit (default true): every non-background layer fades out over the exit phase. Set false when you author
          your own exit keyframes ("out:" anchors).
        - palette: named colours "#RRGGBB" or "#RRGGBBAA". background, text and accent always exist (defaults: near-black,
          white, violet); add accent2 for a second brand colour. The user's Text and Accent colour pickers override
          "text" and "accent".
        - font: { family, weight 100-900 }. list_intro_fonts shows the bundled families with a specimen (others fall back
          to installed fonts, then Inter). Variable fonts take any weight they list; static faces snap to the nearest
          and are emboldened at 800+.
        - grain: film grain over the finished frame, 0-4 (logo-dive 1.5); it also hides banding in soft backgrounds.
        - layers: drawn in order, first is the back. At most 48. Give layers a "name" to change them in variants.
        - variants: up to 6 more versions of the same style (a light one, a short cut): [{ id, name, description,
          timing?, palette?, grain?, set?: { "layer name": { property: value, animate: { track: keyframes } } } }].
          palette and timing entries replace the base's; set replaces those properties (and just the listed tracks)
          on the layers with that name. Each variant is listed and previewed as a style of its own.

        ## Units
        x, y: fractions of the frame (0,0 top-left; 0.5,0.5 centre). Sizes, offsets (dx, dy), radii of glows and screen
        widths are fractions of the frame HEIGHT (so a style looks the same at any aspect); each property below names
        its unit. "px@1080p" means pixels at 1080p, scaled to the output. Angles in degrees.

        ## Colours
        Any colour property takes a palette name ("accent"), a palette name with alpha ("accent@0.4"), or "#RRGGBB(AA)".
        "colors": [ ... ] lists several (gradients, bar stripes, echo copies, gradient text).

        ## Animation
        Any numeric property can be fixed ("opacity": 0.5) or animated under "animate": { "opacity": [keyframe, ...] }.
        A keyframe is [time, value] or [time, value, easing]; the easing shapes the segment that ENDS at that keyframe.
        time: "in:f" (fraction f of the entrance), "hold:f", "out:f", or a number of seconds from the start.
        Before the first keyframe the first value holds; after the last, the last value holds. A staggered unit (letter,
        word, line, card) plays the "in:" keyframes later by its stagger. "zoom" tracks run in log space, so a zoom
        reads as one steady speed.
        A property marked * may instead be a formula string, for float, wobble, breathing and parallax without keyframes:
        "dy": "0.02*sin(t*4+index)". Variables: t (seconds), phase (0-1 across the intro), index and count (which letter,
        word, line or screen), pi. Functions: sin, cos, tan, abs, min, max, clamp(v,lo,hi), pow, sqrt, exp, floor, ceil,
        round, frac, sign, mix(a,b,f), step(edge,v), smoothstep(e0,e1,v), random(seed) (0-1, fixed per unit), noise(x)
        (smooth -1..1). Keyframes are for choreography; formulas for continuous motion of the background.
        Easings: linear, step, inQuad, outQuad, inOutQuad, inCubic, outCubic, inOutCubic, inQuart, outQuart, inOutQuart,
        outQuint, inOutQuint, inExpo, outExpo, inOutExpo, inSine, outSine, inOutSine, inBack, outBack, inOutBack,
        outElastic, outBounce, outSpring.

        """;

    /// <summary>
    /// Appended after the generated property reference in the guide. The raw string literal's
    /// closing quotes set the indentation that C# strips from every line, so the text's own
    /// indentation must stay at least that deep.
    /// </summary>
    private const string GuideCraft = """
        ## Craft: do / don't
        The official intro is the bar: calm, even, crisp. preview_intro_style measures each of these and warns.
        - Background. Do: stage + brandArt (the brand's Silk, Ribbon or Drape art in its colours, flowing slowly) and
          grain. Don't: glow orbs, radial-gradient blobs, noise, shader or rays as the whole background, particles, clouds.
        - Art colours. With logoColors, brandArt harmonises the logo's colours (adding hues a one-colour logo lacks); a
          black, white or grey logo gives an ink-and-ice-blue look, so for those, or to match exact brand colours, set
          logoColors false. Colours from colors (else accent and accent2) are kept as given, greys included, and a
          missing second or third colour is a lighter or deeper tone of the first. Each art style relights them to its
          own tones (silk and aurora vivid, ribbon, drape and haze paler), so a very dark brand colour comes out mid-tone:
          give the brand's mid-tones for vivid art. Two complementary colours blend toward grey where they meet. tone
          relights the whole art with its hues kept: deep (dark and rich, under light text) or pastel (pale and soft,
          under dark text). To fix contrast, set tone or move the colors away from the text's lightness rather than
          dimming the backdrop: the logo tile shows the same art, so a dimmed backdrop jumps in brightness at the dive
          cut. The preview warns when logo-coloured art comes out mostly in hues the logo doesn't have (an orange logo's
          ribbon art on a blue field), or coloured for a colourless logo.
        - Pace. Do: one even speed per move, eased in and out (outCubic, inOutCubic); a dive speeds up with inQuart and
          carries on linear at the speed it reached. Don't: a move that slows down halfway, or two keyframe spans with
          different eases inside one move.
        - Camera. Do: zoom and aim a group (camera "logo" dives into the logo). Don't: roll or tilt anything that zooms.
        - Builds. Do: siblings enter the same way (same duration and ease), evenly staggered, rising or fading in where
          they rest. Don't: parts at different speeds, shapes bouncing up from nowhere, bounce, elastic or back easing
          (only the hero logo may spring as it lands), liquid or morphing shapes.
        - Crisp. Do: keep text and shapes sharp; the export adds motion blur to whatever moves. Don't: blur-ins, blur on
          anything still, or effects (rgbSplit, glow, shimmer) still running after the move ends.
        - The hold. Do: land every track by the end of the entrance so the title sits perfectly still, at scale 1 and 0
          degrees, while it is read; only the background keeps drifting. Don't: a slow scale or drift on the title.
        - Type. Do: headline + tagline with one highlighted word (keywordDefault "last": a serif italic keyword and an
          underline), brackets framing the title, the URL in caps with wide tracking. logo-dive also sets the headline's
          last word lighter (lastWordOpacity, lastWordWeight); set lastWordOpacity 1 and lastWordWeight to the weight
          when the name is one unit ("Harbor Pay"). A long headline: singleLine false, size about 0.078, y about 0.40,
          and move the tagline down (y about 0.62). Don't: text near the edges (keep 0.05 of the height clear on every
          side), long text still arriving in the hold (cap stagger with staggerSpan), a headline shrunk under 0.07 of
          the height to fit, or a last word alone on its line (change maxWidth or size so the last line has two words).
        - Contrast, measured part by part: the headline 3:1 with no tenth of it under 1.75:1; the tagline, URL and other
          text at least 1.75:1; underlines and bracket frames at least 1.4:1; and no part of anything under 1.2:1 where
          it crosses art of its own lightness.
        - Versions: make the light and short versions as variants of one style rather than separate styles.
        """;

    // ---------------------------------------------------------------------
    // Preview, render and save
    // ---------------------------------------------------------------------

    // preview_intro_style: the intro options (a style by json or id), plus variants, moments and sheet options.
    private static JsonObject PreviewSchema()
    {
        // Both preview and video schemas start from the shared intro options with json allowed.
        // The top-level description is dropped so the tool's own description is the only one
        // shown.
        JsonObject schema = AgentIntro.Schema(allowJson: true);
        // The properties object is edited in place, so every key added below lands inside the
        // returned schema.
        JsonObject properties = (JsonObject)schema["properties"]!;
        schema.Remove("description");
        properties["id"] = new JsonObject { ["type"] = "string", ["description"] = "An existing style id (same as style)." };
        // The variant items name the same style selectors that Preview copies from each variant:
        // json, style and id, plus a label for the row.
        properties["variants"] = new JsonObject
        {
            ["type"] = "array",
            ["description"] = "Up to 4 candidates, one row each: { json | style, label } (text and logo options apply to all).",
            ["items"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["json"] = new JsonObject { ["type"] = "string" },
                    ["style"] = new JsonObject { ["type"] = "string" },
                    ["label"] = new JsonObject { ["type"] = "string" },
                },
            },
        };
        // Preview drops any non-numeric or negative entries and keeps the first eight. If nothing
        // survives, the default moments are used, just as when the key is absent.
        properties["moments"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" }, ["description"] = "Seconds to show instead of the five standard moments (up to 8)." };
        // Preview clamps the value to 240-1920 and defaults it to 640 when absent.
        properties["tileWidth"] = new JsonObject { ["type"] = "integer", ["description"] = "Tile width in pixels, 240-1920 (default 640)." };
        properties["focus"] = new JsonObject { ["type"] = "object", ["description"] = "Zoom into part of the frame to judge type, grain or fringes: x, y, width as fractions of the frame (height keeps 16:9).", ["properties"] = new JsonObject { ["x"] = new JsonObject { ["type"] = "number" }, ["y"] = new JsonObject { ["type"] = "number" }, ["width"] = new JsonObject { ["type"] = "number" } } };
        properties["motionBlur"] = new JsonObject { ["type"] = "boolean", ["description"] = "Default true: the export's motion blur." };
        properties["projectPath"] = new JsonObject { ["type"] = "string", ["description"] = "A .galdavio-video project: its headline, logo, recording stills, font and colours replace the placeholders." };
        properties["path"] = new JsonObject { ["type"] = "string", ["description"] = "PNG path to write (default: a temp folder)." };
        return schema;
    }

    // render_intro_video: the intro options (a style by json or id), plus format, size, frame rate and quality.
    private static JsonObject VideoSchema()
    {
        // Same starting point as PreviewSchema. Only the output settings differ, and RenderVideo
        // clamps or snaps each of them, so out-of-range values are accepted here.
        JsonObject schema = AgentIntro.Schema(allowJson: true);
        JsonObject properties = (JsonObject)schema["properties"]!;
        schema.Remove("description");
        properties["id"] = new JsonObject { ["type"] = "string" };
        properties["projectPath"] = new JsonObject { ["type"] = "string", ["description"] = "Use the project's text, logo, stills, font, colours and size." };
        properties["format"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("mp4", "gif") };
        properties["width"] = new JsonObject { ["type"] = "integer", ["description"] = "Default 1920 (or the project's width)." };
        properties["height"] = new JsonObject { ["type"] = "integer", ["description"] = "Default 1080 (or the project's height)." };
        // RenderVideo snaps any number to one of these: 24 or below gives 24, 60 or above gives
        // 60, anything between gives 30. A GIF is forced to 15 regardless.
        properties["fps"] = new JsonObject { ["type"] = "integer", ["description"] = "24, 30 (default) or 60." };
        properties["quality"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("standard", "best"), ["description"] = "Motion blur: standard (up to 32 sub-frames, default) or best (up to 96, as an export at Cinematic quality)." };
        properties["path"] = new JsonObject { ["type"] = "string" };
        return schema;
    }

    /// <summary>
    /// The incoming JSON is parsed once before saving only to learn its id, so the previous saved
    /// version's warnings can be captured and its file backed up before the library overwrites it.
    /// </summary>
    private static JsonObject Save(JsonObject arguments)
    {
        // A missing json argument becomes an empty string. The parse then fails, no backup is
        // taken, and the library's own errors come back through the failure below.
        string json = Text(arguments, "json") ?? string.Empty;
        IntroStyleParseResult parsed = IntroStyle.Parse(json);
        string? backup = null;
        var previousWarnings = new List<string>();
        // A backup and a warning diff happen only when the new style parses, its id is not
        // built-in, and a style with that id already exists.
        if (parsed.Style is { } incoming && !IntroStyleLibrary.IsBuiltIn(incoming.Id)
            && IntroStyleLibrary.Find(incoming.Id) is { } previous)
        {
            // The previous warnings combine the parser's warnings with Lint, the same two sources
            // as the new warnings below, so the diff compares like with like.
            previousWarnings.AddRange(IntroStyle.Parse(previous.Json).Warnings);
            previousWarnings.AddRange(Lint(previous));
            var path = Path.Combine(IntroStyleLibrary.SavedDirectory, incoming.Id + ".json");
            // The backup only exists if the saved file is really in the saved folder under that
            // id. Without that file, backup stays null and the diff fields are left out of the
            // result.
            if (File.Exists(path))
            {
                backup = path + ".bak";
                // Copied before IntroStyleLibrary.Save runs, so the .bak holds the previous
                // version. An older .bak is replaced, which keeps one level of undo.
                File.Copy(path, backup, overwrite: true);
            }
        }

        // The library validates and writes. When it returns no style, nothing new was written, but
        // a .bak copied above stays in place.
        IntroStyleParseResult saved = IntroStyleLibrary.Save(json);
        if (saved.Style is not { } style)
        {
            return Failure("The style was not saved.", saved.Errors, saved.Warnings);
        }

        // Parser warnings first, then Lint, as plain strings that are compared exactly when
        // diffing.
        IReadOnlyList<string> warnings = [.. saved.Warnings, .. Lint(style)];
        var result = new JsonObject
        {
            ["saved"] = style.Id,
            ["name"] = style.Name,
            ["path"] = Path.Combine(IntroStyleLibrary.SavedDirectory, style.Id + ".json"),
            ["warnings"] = Strings(warnings),
        };
        if (backup is not null)
        {
            result["backup"] = backup;
            // Except is a set difference and also removes duplicates. If a warning "A" was present
            // before and now "A" and "B" are, newWarnings is ["B"] and fixedWarnings is empty.
            result["newWarnings"] = Strings(warnings.Except(previousWarnings));
            result["fixedWarnings"] = Strings(previousWarnings.Except(warnings));
        }

        return result;
    }

    /// <summary>
    /// Builds one row per candidate style: a list of errors and warnings, measured lint and moment
    /// times. Every style that resolves is rendered into one contact sheet, which is written as a
    /// PNG to disk and returned as a JPEG image.
    /// </summary>
    private static JsonObject Preview(JsonObject arguments)
    {
        // An error only arises when projectPath is given and unusable. With no projectPath, state
        // is null and placeholders fill the text, logo and stills.
        RecordingEditState? state = LoadOptionalProject(arguments, out string? error);
        if (error is not null)
        {
            return Failure(error);
        }

        var candidates = new List<(string? Label, JsonObject Spec)>();
        // An empty variants array falls through to the single-candidate case.
        if (arguments["variants"] is JsonArray variants && variants.Count > 0)
        {
            // OfType skips non-object entries before Take, so four object entries are kept even
            // when junk sits among them.
            foreach (JsonObject variant in variants.OfType<JsonObject>().Take(4))
            {
                // Each variant starts from a full copy of the top-level arguments, so text, logo
                // and project options apply to every row. The top-level style selectors are
                // stripped so only the variant's own selection counts.
                JsonObject spec = (JsonObject)arguments.DeepClone();
                spec.Remove("variants");
                spec.Remove("json");
                spec.Remove("style");
                spec.Remove("id");
                foreach (string selector in new[] { "json", "style", "id" })
                {
                    // Copied only when the variant gives that selector. A variant with none of
                    // json, style or id resolves with no style chosen, leaving the outcome to
                    // AgentIntro.ResolveStyle.
                    if (variant[selector] is { } node)
                    {
                        spec[selector] = node.DeepClone();
                    }
                }

                candidates.Add((Text(variant, "label"), spec));
            }
        }
        else
        {
            // With no variants the arguments themselves are the spec and the row label is null, so
            // the style's name labels the row.
            candidates.Add((null, arguments));
        }

        // Anything that is not a JSON number, and any negative time, maps to -1 and is dropped.
        // For [1.5, "x", -2, 3], moments becomes [1.5, 3].
        double[]? moments = arguments["moments"] is JsonArray values
            ? values.Select(node => node as JsonValue is JsonValue value && value.TryGetValue<double>(out double time) ? time : -1).Where(seconds => seconds >= 0).Take(8).ToArray()
            : null;
        var scenes = new List<(string Label, RecordingIntroScene Scene)>();
        var rows = new JsonArray();

        foreach ((string? label, JsonObject spec) in candidates)
        {
            var rowErrors = new List<string>();
            var rowWarnings = new List<string>();
            IntroStyle? style = AgentIntro.ResolveStyle(spec, allowJson: true, rowErrors, rowWarnings);
            // A style that fails to resolve still gets a row with its errors but adds no scene, so
            // the sheet shows only usable candidates while the rows report all of them.
            if (style is null)
            {
                rows.Add(new JsonObject { ["label"] = label, ["errors"] = Strings(rowErrors), ["warnings"] = Strings(rowWarnings) });
                continue;
            }

            // Lint runs on the style, then Build and Measure append to the same list. A row's
            // warnings therefore read as static checks first, then build and rendered-pixel
            // findings.
            rowWarnings.AddRange(Lint(style));
            RecordingIntroScene scene = AgentIntro.Build(style, spec, state, preview: true, rowWarnings);
            JsonObject measured = IntroLint.Measure(style, scene, rowWarnings);
            scenes.Add((label ?? style.Name, scene));
            var row = new JsonObject
            {
                ["label"] = label ?? style.Name,
                ["id"] = style.Id,
                ["timing"] = new JsonObject { ["entrance"] = style.EntranceSeconds, ["hold"] = style.HoldSeconds, ["exit"] = style.ExitSeconds },
                ["errors"] = Strings(rowErrors),
                ["warnings"] = Strings(rowWarnings),
                ["measured"] = measured,
            };
            // When custom moments are given, rows carry no per-row times, because every row uses
            // the same list, reported once at the top level.
            if (moments is null || moments.Length == 0)
            {
                (long[] momentTimes, string[] momentLabels) = GaldaVio.Imaging.IntroStyleContactSheet.DefaultMoments(scene.Normalize());
                // DefaultMoments works in 100-nanosecond ticks. Dividing by 10,000,000 gives
                // seconds, rounded to three places: 28,300,000 ticks becomes 2.83.
                row["moments"] = new JsonArray(momentTimes.Select((time, index) => new JsonObject { ["label"] = momentLabels[index], ["seconds"] = Math.Round(time / 10_000_000.0, 3) }).ToArray());
            }

            rows.Add(row);
        }

        // Every candidate failed to resolve, so nothing can be drawn. The rows still come back so
        // each failure's errors can be read.
        if (scenes.Count == 0)
        {
            return new JsonObject { ["error"] = "No usable style to preview.", ["rows"] = rows };
        }

        // Absent means 640. A request of 100 becomes 240, and 4000 becomes 1920.
        int tileWidth = (int)Math.Clamp(AgentIntro.Number(arguments, "tileWidth") ?? 640, 240, 1920);
        // Only an explicit false turns blur off. An absent value counts as on and uses a 1/60 s
        // shutter.
        double motionBlur = AgentIntro.Bool(arguments, "motionBlur") != false ? 1 / 60d : 0;
        double[]? times = moments is { Length: > 0 } ? moments : null;
        JsonObject? focusSpec = arguments["focus"] as JsonObject;
        // Focus applies only with a positive width, and x and y default to 0.
        SkiaSharp.SKRect? focus = focusSpec is not null && (AgentIntro.Number(focusSpec, "width") ?? 0) > 0
            ? SkiaSharp.SKRect.Create((float)(AgentIntro.Number(focusSpec, "x") ?? 0), (float)(AgentIntro.Number(focusSpec, "y") ?? 0), (float)AgentIntro.Number(focusSpec, "width")!, (float)AgentIntro.Number(focusSpec, "width")!)
            : null;
        var sheetOptions = new GaldaVio.Imaging.IntroSheetOptions(tileWidth, motionBlur, times, focus, false);
        // The PNG version, written to disk. The same scenes are rendered again below as a JPEG for
        // the returned image.
        byte[] sheet = GaldaVio.Imaging.IntroStyleContactSheet.Render(scenes, sheetOptions);
        // With no path given, the file goes to a folder under the system temp directory, named
        // after the first row's style id and the local time, so repeated previews don't overwrite
        // one another.
        string path = Text(arguments, "path") ?? Path.Combine(Path.GetTempPath(), "GaldaVio Pro", "intro-previews", $"{scenes[0].Scene.ResolveStyle().Id}-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        string full = path;
        // The directory is created from the full path, so a relative path works and a missing
        // folder is made first.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(full))!);
        File.WriteAllBytes(full, sheet);
        JsonObject result = new()
        {
            ["path"] = Path.GetFullPath(full),
            ["moments"] = times is null ? Strings(GaldaVio.Imaging.IntroStyleContactSheet.DefaultMoments(scenes[0].Scene.Normalize()).Item2) : new JsonArray(times.Select(seconds => (JsonNode)seconds).ToArray()),
            ["rows"] = rows,
        };
        return WithImage(result, GaldaVio.Imaging.IntroStyleContactSheet.Render(scenes, sheetOptions with { Jpeg = true }), "image/jpeg");
    }

    /// <summary>
    /// Resolves the style, builds and normalises the scene, then renders it frame by frame into a
    /// GIF or MP4 writer. It returns the file's size, rate and length together with a still of the
    /// hold.
    /// </summary>
    private static JsonObject RenderVideo(JsonObject arguments)
    {
        RecordingEditState? state = LoadOptionalProject(arguments, out string? error);
        if (error is not null)
        {
            return Failure(error);
        }

        var errors = new List<string>();
        var warnings = new List<string>();
        IntroStyle? style = AgentIntro.ResolveStyle(arguments, allowJson: true, errors, warnings);
        if (style is null)
        {
            return Failure("The style has errors.", errors, warnings);
        }

        // preview: true builds the scene the same way the preview does. Normalize runs once here,
        // and both the timing and the renderer read the normalised scene.
        RecordingIntroScene scene = AgentIntro.Build(style, arguments, state, preview: true, warnings).Normalize();
        bool gif = string.Equals(Text(arguments, "format"), "gif", StringComparison.OrdinalIgnoreCase);
        // The number is truncated to an int before snapping, so 24.9 gives 24 and 59.5 gives 30.
        int fps = (int)(AgentIntro.Number(arguments, "fps") ?? 30) switch { <= 24 => 24, >= 60 => 60, _ => 30 };
        // An explicit width wins, then the project's source width, then 1920. Height follows the
        // same order with 1080.
        int width = (int)(AgentIntro.Number(arguments, "width") ?? state?.Source.Width ?? 1920);
        int height = (int)(AgentIntro.Number(arguments, "height") ?? state?.Source.Height ?? 1080);
        if (gif)
        {
            // The scale never enlarges. A 1920x1080 request becomes 720x405, and the even rounding
            // below makes that 720x404.
            double scale = Math.Min(1, 720d / width); // GIFs stay at most 720 wide
            width = (int)(width * scale);
            height = (int)(height * scale);
            fps = 15;
        }

        // Clamped to the supported range, then rounded down to an even number, since & ~1 clears
        // the lowest bit: 405 becomes 404.
        width = Math.Clamp(width, 160, 3840) & ~1;
        height = Math.Clamp(height, 90, 2160) & ~1;
        string path = Text(arguments, "path") ?? Path.Combine(Path.GetTempPath(), "GaldaVio Pro", "intro-previews", $"{style.Id}-{DateTime.Now:yyyyMMdd-HHmmss}.{(gif ? "gif" : "mp4")}");
        string output = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);

        // All timing here is in 100-nanosecond ticks.
        long duration = scene.ResolveTiming().Duration100Nanoseconds;
        // Integer division: at 30 fps a frame is 333,333 ticks, slightly under a true thirtieth of
        // a second.
        long ticks = 10_000_000L / fps;
        // Rounded up so the last partial frame is still drawn. A 7 s intro (70,000,000 ticks) at
        // 30 fps gives 210.0002, so 211 frames.
        int frames = (int)Math.Ceiling(duration / (double)ticks);
        // One buffer of four bytes per pixel, with a row stride of width * 4, reused for every
        // frame. Each render overwrites it before the writer reads it.
        var pixels = new byte[width * 4 * height];
        // The logo is decoded once, not per frame, and passed to every frame render.
        SkiaSharp.SKBitmap logo = GaldaVio.Imaging.IntroAssetCache.Decode(scene.LogoPng);
        // Only the text "best", in any case, raises the sub-frame cap to 96. Anything else,
        // including an absent value, uses 32.
        int maxSamples = Text(arguments, "quality") is string quality && string.Equals(quality, "best", StringComparison.OrdinalIgnoreCase) ? 96 : 32;
        using GaldaVio.Windows.IRecordingVideoFrameWriter writer = gif
            ? new GaldaVio.Windows.GifExportFrameWriter(output, new(width, height, width, height), GaldaVio.Windows.GifExportOptions.Default with { FrameRate = fps }, false, CancellationToken.None)
            : CreateMp4Writer(output, width, height, fps);
        for (int frame = 0; frame < frames; frame++)
        {
            long time = frame * ticks;
            // The shutter is half a frame interval (0.5 / fps): 1/60 s at 30 fps. maxSamples caps
            // the sub-frames blended for motion blur.
            GaldaVio.Imaging.RecordingAuthoredPresentationRenderer.RenderIntroFrameWithDecodedLogo(pixels, width, height, width * 4, time, scene, logo, 0.5 / fps, maxSamples, CancellationToken.None);
            writer.WriteFrame(pixels, time, ticks);
        }

        // Finalised explicitly before the using block disposes the writer, so the container is
        // complete when the path is returned.
        writer.FinalizeFile();
        return WithImage(new JsonObject
        {
            ["path"] = output,
            ["width"] = width,
            ["height"] = height,
            ["fps"] = fps,
            ["frames"] = frames,
            ["durationMs"] = duration / 10_000,
            ["warnings"] = Strings(warnings),
        }, Still(scene), "image/jpeg");
    }

    // An MP4 writer without audio; transparent pixels are flattened over black.
    private static GaldaVio.Windows.MediaFoundationMp4Writer CreateMp4Writer(string path, int width, int height, int fps)
    {
        // A fixed 16 Mbit/s bitrate at the chosen frame rate, over the default recording options.
        var options = RecordingOptions.Default with { FrameRate = fps, VideoBitrate = 16_000_000 };
        var writer = GaldaVio.Windows.MediaFoundationMp4Writer.Create(path, width, height, options);
        writer.FlattenAlphaOverBlack = true;
        return writer;
    }

    // A still from the middle of the intro's hold.
    private static byte[] Still(RecordingIntroScene intro)
    {
        // The moment is the entrance plus half the hold, in seconds. An entrance of 2 s and a hold
        // of 4 s give 4 s.
        RecordingIntroTiming timing = intro.ResolveTiming();
        return GaldaVio.Imaging.IntroStyleContactSheet.Render(
        [
            (intro.ResolveStyle().Name, intro),
        ],
        new GaldaVio.Imaging.IntroSheetOptions(
            TileWidth: 1280,
            ShutterSeconds: 0,
            MomentSeconds: [(timing.EntranceDuration100Nanoseconds + timing.HoldDuration100Nanoseconds / 2) / 10_000_000.0],
            Focus: null,
            Jpeg: true));
    }

    // ---------------------------------------------------------------------
    // Fonts and projects
    // ---------------------------------------------------------------------

    private static JsonObject ListFonts()
    {
        // Lists fonts from the Assets/Fonts folder beside the application. A missing folder gives
        // an empty list and a one-row blank specimen image.
        string directory = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
        // Case-insensitive keys merge families whose names differ only in case. Sorting keeps both
        // the list and the specimen rows in name order.
        var families = new SortedDictionary<string, SortedSet<int>>(StringComparer.OrdinalIgnoreCase);
        var weightTag = (SkiaSharp.SKFourByteTag)0x77676874u; // 'wght'
        foreach (string file in Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "*.ttf") : Array.Empty<string>())
        {
            using SkiaSharp.SKTypeface? face = SkiaSharp.SKTypeface.FromFile(file);
            // Italic files are skipped by file name, and a file that does not load as a typeface
            // is skipped too.
            if (face is null || file.Contains("Italic", StringComparison.OrdinalIgnoreCase))
            {
                continue; // upright faces only
            }

            if (!families.TryGetValue(face.FamilyName, out SortedSet<int>? weights))
            {
                families[face.FamilyName] = weights = [];
            }

            SkiaSharp.SKFontVariationAxis weightAxis = face.VariationDesignParameters.FirstOrDefault(
                parameter => parameter.Tag == weightTag);
            // FirstOrDefault returns a default axis when no wght axis exists, so the tag test
            // tells a variable font from a static one.
            if (weightAxis.Tag == weightTag)
            {
                // A variable font: list its weight range in steps of 100.
                for (int weight = (int)Math.Ceiling(weightAxis.Min / 100f) * 100; weight <= weightAxis.Max; weight += 100)
                {
                    weights.Add(weight);
                }
            }
            else
            {
                // Static faces take their weight from the last dash-separated part of the file
                // name. "Family-SemiBold.ttf" gives 600, and any unrecognised suffix such as
                // "Light" or "Regular" counts as 400.
                weights.Add(Path.GetFileNameWithoutExtension(file).Split('-')[^1].ToLowerInvariant() switch
                {
                    "medium" => 500, "semibold" => 600, "bold" => 700, _ => 400,
                });
            }
        }

        const int rowHeight = 64;
        const int width = 1400;
        // The bitmap has at least one row, so with no families found its height is never zero.
        using var bitmap = new SkiaSharp.SKBitmap(width, rowHeight * Math.Max(1, families.Count), false);
        using var canvas = new SkiaSharp.SKCanvas(bitmap);
        canvas.Clear(new SkiaSharp.SKColor(16, 17, 20));
        using var label = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 16);
        using var labelPaint = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(154, 160, 170), IsAntialias = true };
        using var textPaint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White, IsAntialias = true };
        int row = 0;
        foreach ((string family, SortedSet<int> weights) in families)
        {
            float baseline = row * rowHeight + 44;
            canvas.DrawText(family, 16, baseline - 12, SkiaSharp.SKTextAlign.Left, label, labelPaint);
            // Each specimen is drawn at the family's heaviest listed weight, resolved the same way
            // the intro renderer resolves typefaces.
            using var font = new SkiaSharp.SKFont(GaldaVio.Imaging.IntroStyleRenderer.ResolveTypeface(family, weights.Max), 34);
            canvas.DrawText("Make every demo clear. 0123", 260, baseline, SkiaSharp.SKTextAlign.Left, font, textPaint);
            row++;
        }

        canvas.Flush();
        using SkiaSharp.SKData encoded = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90);
        return WithImage(new JsonObject
        {
            ["fonts"] = new JsonArray(families.Select(pair => (JsonNode)new JsonObject
            {
                ["family"] = pair.Key,
                ["weights"] = new JsonArray(pair.Value.Select(weight => (JsonNode)weight).ToArray()),
            }).ToArray()),
            ["note"] = "Families not listed fall back to installed fonts, then Inter. Variable fonts take any listed weight; static faces snap to the nearest and are emboldened at 800+.",
        }, encoded.ToArray(), "image/jpeg");
    }

    /// <summary>
    /// Needs an existing project. It builds the new intro from the intro spec, with the project's
    /// state filling the gaps, writes the project back after taking a backup, and returns a still
    /// when an intro remains.
    /// </summary>
    private static JsonObject SetProjectIntro(JsonObject arguments)
    {
        RecordingEditState? state = LoadOptionalProject(arguments, out string? error);
        // A null state with no error means projectPath was absent, which this tool treats as a
        // failure.
        if (error is not null || state is null)
        {
            return Failure(error ?? "Pass projectPath: a .galdavio-video project.");
        }

        string path = Path.GetFullPath(Text(arguments, "projectPath")!);
        var errors = new List<string>();
        var warnings = new List<string>();
        RecordingIntroScene? intro = null;
        // When AsSpec yields no spec, intro stays null and the project is saved with its intro
        // removed.
        JsonObject? spec = AgentIntro.AsSpec(arguments["intro"]);
        if (spec is not null)
        {
            // allowJson: false matches the schema built with AgentIntro.Schema(allowJson: false)
            // for this tool.
            IntroStyle? style = AgentIntro.ResolveStyle(spec, allowJson: false, errors, warnings);
            if (style is null)
            {
                return Failure("The intro was not set.", errors, warnings);
            }

            intro = AgentIntro.Build(style, spec, state, preview: false, warnings);
        }

        string backup = path + ".bak";
        // Always taken, even when the intro is being removed. An older .bak is overwritten.
        File.Copy(path, backup, overwrite: true);
        RecordingEditState updated = state.WithIntro(intro);
        // The async save is waited on synchronously, because this handler returns a finished
        // result.
        RecordingEditProjectStore.SaveAsync(updated, path, CancellationToken.None).GetAwaiter().GetResult();
        var result = new JsonObject
        {
            ["projectPath"] = path,
            ["backup"] = backup,
            ["intro"] = updated.Intro is { } saved ? new JsonObject
            {
                ["style"] = saved.StyleId,
                ["headline"] = saved.Headline,
                ["outro"] = saved.IsOutro,
                ["durationMs"] = saved.ResolveTiming().Duration100Nanoseconds / 10_000,
            } : null,
            ["warnings"] = Strings(warnings),
        };
        // The still is rendered only when the saved project still has an intro.
        return updated.Intro is { } introScene ? WithImage(result, Still(introScene), "image/jpeg") : result;
    }

    /// <summary>
    /// Exports the project as it stands on disk. A device override is applied to the in-memory
    /// state only, so the project file is not changed.
    /// </summary>
    private static JsonObject ExportProject(JsonObject arguments)
    {
        RecordingEditState? state = LoadOptionalProject(arguments, out string? error);
        if (error is not null || state is null)
        {
            return Failure(error ?? "Pass projectPath: a .galdavio-video project.");
        }

        // An absent format means mp4, and the match ignores case.
        string format = (Text(arguments, "format") ?? "mp4").ToLowerInvariant();
        GaldaVio.Windows.RecordingExportContainer? container = format switch
        {
            "gif" => GaldaVio.Windows.RecordingExportContainer.Gif,
            "webm" => GaldaVio.Windows.RecordingExportContainers.ProjectHasAlpha(state)
                ? GaldaVio.Windows.RecordingExportContainer.WebmAlpha : GaldaVio.Windows.RecordingExportContainer.Webm,
            "mp4" => GaldaVio.Windows.RecordingExportContainers.WithCodec(GaldaVio.Windows.RecordingExportContainer.Mp4, Text(arguments, "codec")),
            _ => null,
        };
        if (container is null)
        {
            return Failure("format must be mp4, gif or webm.");
        }

        // The device reader takes the arguments as a JsonElement, so the JsonObject is serialised
        // to one first. A device error stops the export before anything is written.
        GaldaVio.Core.DeviceFrameSettings? device = AutomationDevice.Read(
            JsonSerializer.SerializeToElement(arguments), out string? deviceError);
        if (deviceError is not null)
        {
            return Failure(deviceError);
        }

        if (device is not null)
        {
            // The device frame is sized to the project's source picture before it replaces the
            // picked device.
            state = state.WithPickedDevice(AutomationDevice.ForPicture(device, state.Source.Width, state.Source.Height));
        }

        string project = Path.GetFullPath(Text(arguments, "projectPath")!);
        // The default output sits beside the project, named after it with the format as extension:
        // "demo.galdavio-video" gives "demo.mp4".
        string output = Path.GetFullPath(Text(arguments, "path")
            ?? Path.Combine(Path.GetDirectoryName(project)!, Path.GetFileNameWithoutExtension(project) + "." + format));
        RecordingEditExportResult result = GaldaVio.Windows.MediaFoundationRecordingExportSession
            .ExportWithProgressAsync(state, output, null, container.Value, CancellationToken.None).GetAwaiter().GetResult();
        if (!result.Succeeded)
        {
            return Failure("The export failed: " + result.Message);
        }

        // The trimmed recording length plus the active intro's length, each converted from ticks
        // to milliseconds separately.
        return new JsonObject { ["path"] = output, ["format"] = format, ["durationMs"] = state.Trim.Duration100Nanoseconds / 10_000 + (state.ActiveIntro?.ResolveTiming().Duration100Nanoseconds ?? 0) / 10_000 };
    }

    // ---------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------

    private static RecordingEditState? LoadOptionalProject(JsonObject arguments, out string? error)
    {
        // Returns null with no error when no project was asked for, and null with an error when
        // one was asked for but can't be loaded.
        error = null;
        string? path = Text(arguments, "projectPath");
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // A missing file is reported by path rather than as a load exception.
        if (!File.Exists(path))
        {
            error = "No project at " + path + ".";
            return null;
        }

        try
        {
            return AgentIntro.LoadProject(path);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            error = "Couldn't open the project: " + exception.Message;
            return null;
        }
    }

    // Attaches an image to a tool result, base64 encoded under ImageKey, with its MIME type under ImageMimeKey.
    private static JsonObject WithImage(JsonObject result, byte[] image, string mimeType)
    {
        // The image bytes go in as base64 text, so the result stays plain JSON.
        result[ImageKey] = Convert.ToBase64String(image);
        result[ImageMimeKey] = mimeType;
        return result;
    }

    // Mechanical checks beyond validation: a missing headline, text that will not read, or a title that would shrink.
    private static IEnumerable<string> Lint(IntroStyle style)
    {
        // Text is checked first because a style with no headline slot would silently drop the
        // user's title.
        if (!style.UsesSlot("headline"))
        {
            yield return "No text layer uses slot \"headline\": the user's title will not appear.";
        }

        // Checked only when the palette has both entries.
        if (style.Palette.TryGetValue("text", out uint text) && style.Palette.TryGetValue("background", out uint background))
        {
            // 21:1 for white on black. #777777 on white gives about 4.48, so it warns, and the
            // message rounds that to one decimal as 4.5.
            double contrast = ContrastRatio(text, background);
            if (contrast < 4.5)
            {
                yield return $"palette.text on palette.background has contrast {contrast:0.0}:1; aim for 4.5:1 or more so the title reads.";
            }
        }

        foreach (IntroLayer layer in style.AllLayers.Where(layer => layer.Kind == IntroLayerKind.Text))
        {
            // An unset size is taken as 0.1, so only layers set explicitly above 0.2 of the frame
            // height warn.
            if (layer.Number("size", 0.1) > 0.2)
            {
                yield return $"A text layer is size {layer.Number("size", 0.1):0.###} (fraction of frame height); long headlines will shrink to fit maxWidth.";
            }
        }
    }

    /// <summary>
    /// Relative-luminance contrast: the lighter luminance plus 0.05 over the darker plus 0.05. The
    /// result runs from 1 (equal colours) to 21, and the order of the arguments does not matter.
    /// </summary>
    private static double ContrastRatio(uint first, uint second)
    {
        static double Luminance(uint argb)
        {
            static double Channel(uint value)
            {
                double c = value / 255d;
                // Undoes the sRGB transfer curve per channel: the linear segment for dark values,
                // the 2.4 power curve above it.
                return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            }

            // Only the red, green and blue bytes are read. Any alpha in the top byte is ignored.
            return 0.2126 * Channel((argb >> 16) & 255) + 0.7152 * Channel((argb >> 8) & 255) + 0.0722 * Channel(argb & 255);
        }

        double a = Luminance(first), b = Luminance(second);
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>
    /// Only JSON string values count. A number, a boolean, null or a missing key all give null.
    /// </summary>
    private static string? Text(JsonObject arguments, string name) => arguments[name] is JsonValue value && value.TryGetValue(out string? result) ? result : null;

    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(value => (JsonNode)value).ToArray());

    /// <summary>
    /// Always sets error, errors and warnings, with the lists empty when not given, so every
    /// failure has the same shape.
    /// </summary>
    private static JsonObject Failure(string message, IEnumerable<string>? errors = null, IEnumerable<string>? warnings = null)
        => new() { ["error"] = message, ["errors"] = Strings(errors ?? []), ["warnings"] = Strings(warnings ?? []) };

    /// <summary>
    /// Builds a flat object schema from name, type and description triples. Type "array" always
    /// means an array of strings.
    /// </summary>
    private static JsonObject Schema(string[] required, params (string Name, string Type, string Description)[] properties)
    {
        var map = new JsonObject();
        foreach ((string name, string type, string description) in properties)
        {
            map[name] = type == "array"
                ? new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = description }
                : new JsonObject { ["type"] = type, ["description"] = description };
        }

        var schema = new JsonObject { ["type"] = "object", ["properties"] = map };
        // "required" is left out entirely when nothing is required, rather than given as an empty
        // array.
        if (required.Length > 0)
        {
            schema["required"] = new JsonArray(required.Select(item => (JsonNode)item).ToArray());
        }

        return schema;
    }
}
