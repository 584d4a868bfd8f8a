using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldaVio.Core;

/// <summary>
/// Parse outcome: Style is null whenever Errors is non-empty; warnings can accompany either
/// outcome.
/// </summary>
internal sealed record IntroStyleParseResult(
    IntroStyle? Style,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// A single error with no warnings, used when the text can't be read as a JSON object at all.
    /// </summary>
    public static IntroStyleParseResult Fail(string error) => new(null, [error], []);

    /// <summary>Optional skin variants (v2 `variants` block), each a full parse of this style with
    /// overrides applied. Empty for unparseable styles.</summary>
    public IReadOnlyList<IntroStyle> Variants { get; init; } = Array.Empty<IntroStyle>();
}

/// <summary>A user or AI written intro style: a JSON document parsed and validated here, playable by
/// the shared player. Holds the layer tree, the palette, the timing defaults, and the exact JSON
/// that produced it (so the editor can show it and save it back).</summary>
internal sealed class IntroStyle
{
    /// <summary>The format version this build understands.</summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Caps the whole layer tree, nested group children included, not just the top-level array.
    /// </summary>
    public const int MaximumLayers = 48;
    /// <summary>
    /// Exceeding this only warns: each shader or noise layer is a full-frame pass.
    /// </summary>
    public const int MaximumShaderLayers = 4;
    public const int MaximumKeyframesPerTrack = 32;
    public const int MaximumIdLength = 48;

    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>The gallery group a built-in style ships in ("Essentials", "Cinematic", "Bold",
    /// "Tech"); "Custom" for imported / AI styles. Drives the gallery headers.</summary>
    public string Group { get; init; } = "Custom";
    public string Description { get; init; } = string.Empty;
    public double EntranceSeconds { get; init; } = 1.2;
    public double HoldSeconds { get; init; } = 1.8;
    public double ExitSeconds { get; init; } = 0.5;
    public bool AutoExit { get; init; } = true;

    /// <summary>Per frame grain amplitude in 8 bit levels (0 = off, 1.5 = film-like). Built-ins use
    /// it only inside the shader media bed, preserved solid backgrounds and a heavy flat field; a
    /// custom style can add it anywhere from here.</summary>
    public double FilmGrain { get; init; }

    /// <summary>Palette colour name to 0xAARRGGBB.</summary>
    public required IReadOnlyDictionary<string, uint> Palette { get; init; }
    public string FontFamily { get; init; } = "Inter";
    public int FontWeight { get; init; } = 700;
    public required IReadOnlyList<IntroLayer> Layers { get; init; }

    /// <summary>The exact JSON this style was parsed from (indented), shown in the editor.</summary>
    public required string Json { get; init; }

    /// <summary>
    /// Depth-first flattening of every layer and its group children; the Uses* checks and slot
    /// lookups all walk this.
    /// </summary>
    public IEnumerable<IntroLayer> AllLayers => Layers.SelectMany(layer => layer.SelfAndDescendants);
    public bool UsesLogo => AllLayers.Any(layer => layer.Kind == IntroLayerKind.Logo);
    public bool UsesScreens => AllLayers.Any(layer => layer.Kind == IntroLayerKind.Screens);
    public bool UsesVideo => AllLayers.Any(layer => layer.Kind == IntroLayerKind.Video);

    /// <summary>True when any text layer is bound to the given slot ("headline", "line1"…"cta",
    /// "keyword"). A styled headline declares "keyword" and a styled eyebrow "eyebrow" explicitly;
    /// a slot-less headline also serves "keyword" (its keywordColor phrase); any other slot-less
    /// layer is "fixed copy" that never rotates.</summary>
    public bool UsesSlot(string slot) => AllLayers.Any(layer => layer.Kind == IntroLayerKind.Text &&
        (string.Equals(layer.Text("slot"), slot, StringComparison.OrdinalIgnoreCase) ||
         slot == "keyword" && layer.Text("keywordColor") is not null &&
         (layer.Text("slot") is null || string.Equals(layer.Text("slot"), "headline", StringComparison.OrdinalIgnoreCase))));

    /// <summary>
    /// Collects every problem in one pass instead of stopping at the first, so the editor can list
    /// them together. Timing, font weight and grain out of range are clamped rather than rejected.
    /// </summary>
    public static IntroStyleParseResult Parse(string json)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        JsonNode? root;
        try
        {
            // Comments and trailing commas are accepted because styles are hand or AI written.
            root = JsonNode.Parse(json, null, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
        }
        catch (JsonException exception)
        {
            return IntroStyleParseResult.Fail($"Not valid JSON: {exception.Message}");
        }

        // An array or scalar root has nothing to read properties from, so it fails here without
        // further checks.
        if (root is not JsonObject obj) return IntroStyleParseResult.Fail("The style must be a JSON object.");

        var (id, name) = ParseIdentity(obj, errors, warnings);

        var timing = obj["timing"] as JsonObject;
        // Missing timing falls back to the defaults, and out-of-range values are clamped silently:
        // entrance 9 becomes 7.0 with no warning.
        double entrance = Math.Clamp(ReadDouble(timing, "entrance") ?? 1.2, 0.3, 7.0);
        double hold = Math.Clamp(ReadDouble(timing, "hold") ?? 1.8, 0.5, 10.0);
        double exit = Math.Clamp(ReadDouble(timing, "exit") ?? 0.5, 0.2, 2.0);

        var palette = ParsePalette(obj["palette"] as JsonObject, errors);
        var font = obj["font"] as JsonObject;
        string family = (ReadString(font, "family") ?? "Inter").Trim();
        // A weight of 650.4 rounds to 650; 50 clamps to 100.
        int weight = Math.Clamp(ReadInt(font, "weight") ?? 700, 100, 900);

        var layers = ParseLayers(obj["layers"] as JsonArray, palette, errors, warnings);

        double grain = ReadDouble(obj, "grain") ?? 0.0;
        // Out-of-range grain only warns; the stored value is clamped below, so -1 plays as 0.
        if (grain is < 0 or > 4)
        {
            warnings.Add($"grain is {grain.ToString("0.##", CultureInfo.InvariantCulture)}; use 0-4 (8-bit steps, 1.5 is film-like).");
        }

        // Id and name are only non-null-safe past this point, which is why the ! below holds.
        if (errors.Count > 0) return new IntroStyleParseResult(null, errors, warnings);

        var style = new IntroStyle
        {
            Id = id!,
            Name = name!,
            Group = ReadString(obj, "group") is { Length: > 0 and <= 24 } group ? group.Trim() : "Custom",
            Description = ReadString(obj, "description") is { Length: <= 200 } description ? description.Trim() : string.Empty,
            EntranceSeconds = entrance,
            HoldSeconds = hold,
            ExitSeconds = exit,
            AutoExit = ReadBool(obj, "autoExit") ?? true,
            FilmGrain = Math.Clamp(grain, 0, 4),
            Palette = palette,
            FontFamily = family.Length == 0 ? "Inter" : family,
            FontWeight = weight,
            Layers = layers,
            Json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
        };

        // v2 skin variants: each entry is a full style document with an "overrides" object on top.
        // Expanded once here (identity, group and description always come from the entry).
        var variants = IntroStyleVariants.Expand(obj, style.Id, errors, warnings);
        // Variant errors reject the base style too, so a bad variant never ships with a good base.
        if (errors.Count > 0) return new IntroStyleParseResult(null, errors, warnings);
        return new IntroStyleParseResult(style, errors, warnings) { Variants = variants };
    }

    private static (string? Id, string? Name) ParseIdentity(JsonObject obj, List<string> errors, List<string> warnings)
    {
        // A missing version is treated as current; older versions are errors, while newer ones
        // only warn.
        int version = ReadInt(obj, "version") ?? CurrentVersion;
        if (version < CurrentVersion) errors.Add($"version must be {CurrentVersion}.");
        else if (version > CurrentVersion)
        {
            warnings.Add(
                $"version {version} is newer than this GaldaVio Pro understands ({CurrentVersion}); properties it doesn't know are ignored.");
        }

        // Lower-cased before validation, so "My-Intro" is accepted and stored as "my-intro".
        string id = (ReadString(obj, "id") ?? string.Empty).Trim().ToLowerInvariant();
        if (id.Length == 0 || id.Length > MaximumIdLength ||
            !id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))
        {
            errors.Add($"id is required: lowercase letters, digits and '-', at most {MaximumIdLength} characters.");
        }

        string name = (ReadString(obj, "name") ?? string.Empty).Trim();
        if (name.Length is > 40 or 0) errors.Add("name is required (at most 40 characters).");

        return (id, name);
    }

    private static Dictionary<string, uint> ParsePalette(JsonObject? paletteNode, List<string> errors)
    {
        // Case-insensitive keys, seeded with three defaults that a document can override but never
        // remove.
        var palette = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            ["background"] = 0xFF0B0C10,
            ["text"] = 0xFFFFFFFF,
            ["accent"] = 0xFF7C5CFF,
        };

        foreach (var pair in paletteNode ?? new JsonObject())
        {
            string key = pair.Key;
            // Each bad entry gets its own error; the default for that key stays in place.
            if (pair.Value is JsonValue value && value.GetValueKind() == JsonValueKind.String &&
                IntroColor.TryParseHex(value.GetValue<string>(), out uint color))
            {
                palette[key] = color;
            }
            else errors.Add($"palette.{key} must be a #RRGGBB or #RRGGBBAA colour.");
        }

        return palette;
    }

    private static List<IntroLayer> ParseLayers(JsonArray? layerNodes, Dictionary<string, uint> palette,
        List<string> errors, List<string> warnings)
    {
        var layers = new List<IntroLayer>();
        if (layerNodes != null)
        {
            // Extra layers are reported once and never parsed, so their errors don't flood the
            // list.
            if (layerNodes.Count > MaximumLayers) errors.Add($"At most {MaximumLayers} layers.");

            for (int i = 0; i < Math.Min(layerNodes.Count, MaximumLayers); i++)
            {
                if (layerNodes[i] is JsonObject layerObject &&
                    IntroLayer.Parse(layerObject, $"layers[{i}]", palette, errors, warnings) is { } layer)
                {
                    layers.Add(layer);
                }
                else if (layerNodes[i] is not JsonObject) errors.Add($"layers[{i}] must be an object.");
            }

            // The shader budget counts nested groups too: a group's children run inside their own
            // programs and cost just as much as if they were top level.
            var flat = layers.SelectMany(layer => layer.SelfAndDescendants).ToList();
            if (flat.Count > MaximumLayers)
                errors.Add($"At most {MaximumLayers} layers, counting those inside groups ({flat.Count}).");

            if (flat.Count(layer => layer.Kind is IntroLayerKind.Shader or IntroLayerKind.Noise) > MaximumShaderLayers)
            {
                warnings.Add(
                    $"More than {MaximumShaderLayers} shader/noise layers: each is a full-frame pass, so the preview may drop frames.");
            }
        }

        // Also hit when layers is absent or not an array, or when every entry failed to parse.
        if (layers.Count == 0) errors.Add("layers must contain at least one layer.");
        else if (!layers.SelectMany(layer => layer.SelfAndDescendants).Any(layer =>
                     layer.Kind is IntroLayerKind.Logo or IntroLayerKind.Text))
        {
            warnings.Add("No text or logo layer: the intro will not show the user's title.");
        }

        return layers;
    }

    internal static string? ReadString(JsonObject? obj, string name)
    {
        return obj?[name] is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : null;
    }

    internal static double? ReadDouble(JsonObject? obj, string name)
    {
        return obj?[name] is JsonValue value && value.GetValueKind() == JsonValueKind.Number
            ? value.GetValue<double>()
            : null;
    }

    /// <summary>
    /// A non-integer number rounds instead of erroring, using banker's rounding: 2.5 becomes 2.
    /// </summary>
    internal static int? ReadInt(JsonObject? obj, string name) => ReadDouble(obj, name) is { } number
        ? (int)Math.Round(number)
        : null;

    internal static bool? ReadBool(JsonObject? obj, string name)
    {
        return obj?[name] is JsonValue value &&
               value.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? value.GetValue<bool>()
            : null;
    }
}
