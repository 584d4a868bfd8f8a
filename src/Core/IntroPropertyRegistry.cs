/*
 * Keeps one table of layer properties per intro layer kind and builds three outputs from it: a
 * checker that turns one property value into a warning message or null, a Markdown guide, and a
 * JSON Schema (draft 2020-12) for the style file. Shared holds the properties every kind has, and
 * Kinds holds each kind's own list. ByKind merges the two into a case-insensitive lookup that
 * Find, Check and CheckAnimatable read. Guide and JsonSchema walk Shared and Kinds directly, so
 * the declared order sets the order of guide sections, guide lines and schema branches. Everything
 * is built once by static initializers, and nothing in the class changes it afterwards.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace GaldaVio.Core;

/// <summary>Which properties exist on which layer kind, their types and ranges: the intro style checker warns about fields a kind doesn't use, out-of-range values or a choice that isn't allowed, and the agent reference and the style's JSON schema are generated from the same tables, so they cannot drift apart.</summary>
internal static class IntroPropertyRegistry
{
    /// <summary>The checker: the kind's property of that name (shared properties included), or null when the kind doesn't use it. Matching is case-insensitive.</summary>
    public static IntroProperty? Find(IntroLayerKind kind, string name) =>
        ByKind.TryGetValue(kind, out var properties) && properties.TryGetValue(name, out var property) ? property : null;

    /// <summary>One value against the kind's table: a property the kind doesn't use, a number out of range or a choice that isn't allowed; null when it is fine.</summary>
    public static string? Check(IntroLayerKind kind, string name, IntroScalar value, string path)
    {
        // Find reads ByKind, so a kind with no entry in Kinds is treated like an unknown name:
        // both come back null and produce the first message below. The lookup ignores case, so
        // "Opacity" finds opacity.
        var property = Find(kind, name);
        if (property is null)
        {
            // For a name "foo" on a fill layer with path P, the message is "P.foo isn't used by
            // fill layers and is ignored." This test runs first, so an unknown name is never
            // range- or choice-checked.
            return $"{path}.{name} isn't used by {KindName(kind)} layers and is ignored.";
        }
        // Only a numeric value on a Number property is range-checked. A bound left null makes its
        // lifted nullable comparison false, so an open-ended side always passes. A number given
        // for a Choice property, or text given for a Number property, matches none of the branches
        // and ends in null.
        if (value.Number is { } number && property.Type == IntroPropertyType.Number && (number < property.Minimum || number > property.Maximum))
        {
            // Example: a group's zoom has minimum 0.001 and no maximum, with unit "x". A value of
            // 0 fails the first comparison, and Range(property) gives ">= 0.001 x". The message is
            // "P.zoom is 0; group layers use >= 0.001 x."
            return $"{path}.{name} is {Format(number)}; {KindName(kind)} layers use {Range(property)}.";
        }
        // Choices are compared ignoring case, so "Radial" passes for a gradient's type. A Choice
        // property whose Choices list is null skips this test.
        if (value.Text is { } text && property.Type == IntroPropertyType.Choice && property.Choices is { } choices && !choices.Contains(text, StringComparer.OrdinalIgnoreCase))
        {
            // Example: anchor "middle" on a bar layer gives "P.anchor \"middle\" is not one of:
            // center, left, right." The choices are listed in table order and in their table
            // spelling.
            return $"{path}.{name} \"{text}\" is not one of: {string.Join(", ", choices)}.";
        }
        // Text, Color and Flag properties, and any value that passed the tests above, reach this
        // point with no warning.
        return null;
    }

    /// <summary>The same rule for the "animate" object's tracks (they never animate a fixed property).</summary>
    public static string? CheckAnimatable(IntroLayerKind kind, string name, string path)
    {
        // Track values are keyframe lists rather than scalars, so only two things are checked
        // here: whether the kind has the property, and whether it is animatable. No range is
        // applied.
        var property = Find(kind, name);
        // The unknown-name message takes precedence over the fixed-property one. Example: a rays
        // layer's count exists but is not animatable, so a track for it gives "P.animate.count
        // can't animate on rays layers (set it as a fixed value); ignored."
        return property is null
            ? $"{path}.animate.{name} isn't used by {KindName(kind)} layers and is ignored."
            : property.Animatable ? null : $"{path}.animate.{name} can't animate on {KindName(kind)} layers (set it as a fixed value); ignored.";
    }

    /// <summary>The agent reference, generated from this table: common properties once, then each kind with its own.</summary>
    public static string Guide()
    {
        // The guide is Markdown: "##" headings for the two sections and one "###" heading per
        // kind. Each property line comes from Line, so shared and per-kind lines have the same
        // format.
        var text = new StringBuilder();
        text.AppendLine("## Shared layer properties (every kind)");
        // The list of allowed kind values is taken from Kinds in declared order and in KindName
        // form, for example "fill, gradient, glow, ..., brandArt, stage, ...". It always matches
        // the const values in JsonSchema.
        text.AppendLine("- kind (required): " + string.Join(", ", Kinds.Select(info => KindName(info.Kind))) + ".");
        // Shared properties are printed once here instead of under every kind, even though ByKind
        // and JsonSchema attach them to every kind.
        foreach (var property in Shared)
        {
            text.AppendLine(Line(property));
        }
        // colors has no entry in Shared because it is a list rather than a scalar. It is therefore
        // described by hand here, and JsonSchema likewise adds it to each kind on its own.
        text.AppendLine("- colors: [ ... ] colour references for gradients, stripes, echo copies and gradient text.");
        text.AppendLine();
        // The asterisk legend explains the marker that Line appends to animatable names.
        text.AppendLine("## Layer kinds (* = animatable under \"animate\")");
        foreach (var info in Kinds)
        {
            // The blank line before each kind heading keeps the headings separate when the text is
            // rendered as Markdown.
            text.AppendLine();
            // Example heading: "### brandArt: The brand's own art ...", with the kind's Summary
            // after the colon.
            text.AppendLine("### " + KindName(info.Kind) + ": " + info.Summary);
            foreach (var property in info.Properties)
            {
                text.AppendLine(Line(property));
            }
        }
        // AppendLine ends each line with the platform's newline, so the separators in the returned
        // text follow the system it runs on.
        return text.ToString();
    }

    /// <summary>A JSON Schema for the style's JSON form, generated from the same tables: the property values, the per-kind shapes and the curve forms.</summary>
    public static JsonObject JsonSchema()
    {
        // One object per kind: kind fixed by const, its properties (shared ones first), animatable ones also as tracks under animate; groups nest layers and a mask as well.
        var kinds = new JsonArray();
        // Each kind contributes one branch to the kinds array, which becomes the oneOf under
        // $defs.layer at the root.
        foreach (var info in Kinds)
        {
            // The const on kind makes the branches mutually exclusive: a layer can match at most
            // one of them, which oneOf's exactly-one rule needs. The branch's "required" also
            // makes kind mandatory.
            var properties = new JsonObject { ["kind"] = new JsonObject { ["const"] = KindName(info.Kind) } };
            // animate collects track references only for animatable properties. With
            // additionalProperties false, a track for a fixed or unknown property fails
            // validation, which matches the two warnings in CheckAnimatable.
            var animate = new JsonObject();
            // Shared entries come first. Setting a JsonObject entry by name replaces any earlier
            // value, so if a name repeats, the kind's own entry wins. That is the same outcome as
            // ByKind's group.Last().
            foreach (var property in Shared.Concat(info.Properties))
            {
                // PropertySchema builds a new object on every call. This matters because a
                // JsonNode can have only one parent, and every kind's branch needs its own copy of
                // a shared property such as opacity.
                properties[property.Name] = PropertySchema(property);
                if (property.Animatable)
                {
                    // A new "$ref" object is created for each track for the same single-parent
                    // reason; one instance reused across names would throw when attached a second
                    // time.
                    animate[property.Name] = new JsonObject { ["$ref"] = "#/$defs/track" };
                }
            }
            // colors and animate are added after the loop, so they would replace any table entry
            // with the same name. Each colour item must match $defs.color: a palette name,
            // name@alpha or a hex string.
            properties["colors"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["$ref"] = "#/$defs/color" } };
            // additionalProperties false on animate rejects tracks whose names are not listed in
            // it.
            properties["animate"] = new JsonObject { ["type"] = "object", ["properties"] = animate, ["additionalProperties"] = false };
            if (info.Kind == IntroLayerKind.Group)
            {
                // Group children refer back to $defs/layer, so groups can nest to any depth in the
                // schema. The four-deep limit in the group summary is not expressed here.
                var layers = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["$ref"] = "#/$defs/layer" }
                };
                // The layers list is attached to this kind's properties here, which gives the node
                // its parent.
                properties["layers"] = layers;
                // mask has the same shape as layers, but attaching the same instance a second time
                // would throw InvalidOperationException because the node already has a parent.
                // DeepClone gives mask its own copy.
                properties["mask"] = layers.DeepClone();
            }
            // Only the shader kind gets uniforms. Other kinds keep additionalProperties false, so
            // a uniforms key on them fails validation.
            if (info.Kind == IntroLayerKind.Shader)
            {
                // Any uniform name is allowed. Each value must match exactly one of three forms: a
                // number, a string (the formula) or a keyframe track. These three forms never
                // overlap, so oneOf does not reject valid input.
                properties["uniforms"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "Values for the float uniforms the sksl declares: a number, keyframes, or a formula.",
                    ["additionalProperties"] = new JsonObject { ["oneOf"] = new JsonArray(new JsonObject { ["type"] = "number" }, new JsonObject { ["type"] = "string" }, new JsonObject { ["$ref"] = "#/$defs/track" }) }
                };
            }
            // The cast makes the call resolve to JsonArray's Add(JsonNode) overload, so the object
            // itself is added as the array item.
            kinds.Add((JsonNode)new JsonObject
            {
                // The title uses the same camelCase name as the kind const, so a validator's error
                // for a branch names the kind as the style file spells it.
                ["title"] = KindName(info.Kind),
                ["description"] = info.Summary,
                ["type"] = "object",
                ["required"] = new JsonArray("kind"),
                ["properties"] = properties,
                ["additionalProperties"] = false
            });
        }
        // The root requires version, id, name and layers, with version fixed at 1. id allows 1 to
        // 48 lowercase letters, digits and hyphens, for example "neon-title". Palette values must
        // be six or eight hex digits after "#". maxItems 48 on layers counts only top-level
        // entries, so layers nested in groups are not counted against it here. The root sets no
        // additionalProperties, so unknown top-level keys pass. Variant timing, palette and set
        // are checked only as objects, with no per-key rules.
        var root = new JsonObject
        {
            ["$schema"] = "https://json-schema.org/draft/2020-12/schema",
            ["title"] = "GaldaVio Pro intro style",
            ["type"] = "object",
            ["required"] = new JsonArray("version", "id", "name", "layers"),
            ["properties"] = new JsonObject
            {
                ["version"] = new JsonObject { ["const"] = 1 },
                ["id"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[a-z0-9-]{1,48}$" },
                ["name"] = new JsonObject { ["type"] = "string", ["maxLength"] = 40 },
                ["group"] = new JsonObject { ["type"] = "string", ["maxLength"] = 24 },
                ["description"] = new JsonObject { ["type"] = "string", ["maxLength"] = 200 },
                ["timing"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject { ["entrance"] = Range(0.3, 7), ["hold"] = Range(0.5, 10), ["exit"] = Range(0.2, 2) }
                },
                ["autoExit"] = new JsonObject { ["type"] = "boolean" },
                ["palette"] = new JsonObject
                {
                    ["type"] = "object",
                    ["additionalProperties"] = new JsonObject { ["type"] = "string", ["pattern"] = "^#([0-9a-fA-F]{6}|[0-9a-fA-F]{8})$" }
                },
                ["font"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["family"] = new JsonObject { ["type"] = "string" }, ["weight"] = Range(100, 900) } },
                ["grain"] = Range(0, 4),
                ["layers"] = new JsonObject
                {
                    ["type"] = "array",
                    ["maxItems"] = 48,
                    ["items"] = new JsonObject { ["$ref"] = "#/$defs/layer" }
                },
                ["variants"] = new JsonObject
                {
                    ["type"] = "array",
                    ["maxItems"] = 6,
                    ["description"] = "Other versions of this style (light, short): palette and timing entries replace the base's; set replaces properties (and the listed animate tracks) of the layers with that name.",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["required"] = new JsonArray("id", "name"),
                        ["properties"] = new JsonObject
                        {
                            ["id"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[a-z0-9-]{1,48}$" },
                            ["name"] = new JsonObject { ["type"] = "string", ["maxLength"] = 40 },
                            ["description"] = new JsonObject { ["type"] = "string", ["maxLength"] = 200 },
                            ["timing"] = new JsonObject { ["type"] = "object" },
                            ["palette"] = new JsonObject { ["type"] = "object" },
                            ["grain"] = Range(0, 4),
                            ["autoExit"] = new JsonObject { ["type"] = "boolean" },
                            ["set"] = new JsonObject
                            {
                                ["type"] = "object",
                                ["description"] = "Layer name to the properties to replace on it, as in a layer (animate tracks replace just those tracks).",
                                ["additionalProperties"] = new JsonObject { ["type"] = "object" }
                            }
                        }
                    }
                }
            },
            ["$defs"] = new JsonObject
            {
                ["layer"] = new JsonObject { ["oneOf"] = kinds },
                ["color"] = new JsonObject { ["type"] = "string", ["description"] = "A palette name, name@alpha, or #RRGGBB(AA)." },
                ["time"] = new JsonObject
                {
                    ["description"] = "\"in:f\", \"hold:f\", \"out:f\" (fraction of that phase) or seconds from the start.",
                    ["oneOf"] = new JsonArray(
                        new JsonObject { ["type"] = "number" },
                        new JsonObject { ["type"] = "string", ["pattern"] = "^(in|hold|out):[0-9.]+$" })
                },
                ["track"] = new JsonObject
                {
                    ["type"] = "array",
                    ["maxItems"] = 32,
                    ["items"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "[time, value] or [time, value, easing]",
                        ["prefixItems"] = new JsonArray(new JsonObject { ["$ref"] = "#/$defs/time" }, new JsonObject { ["type"] = "number" }, new JsonObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JsonArray(IntroEasing.Names.Select(name => (JsonNode)name).ToArray())
                        }),
                        ["minItems"] = 2,
                        ["maxItems"] = 3
                    }
                }
            }
        };
        // Each call builds a new tree, so one caller changing the result does not affect another
        // caller's copy. In $defs, a track holds at most 32 keyframes. Through prefixItems, each
        // keyframe is [time, number] or [time, number, easing], where the easing is one of
        // IntroEasing.Names. A time is either a number or a phase fraction such as "out:0.5",
        // which must match the pattern "^(in|hold|out):[0-9.]+$".
        return root;
    }

    /// <summary>A scalar's schema: its range and unit, its choices, or just its type.</summary>
    private static JsonObject PropertySchema(IntroProperty property)
    {
        // Any type not listed, Text included, falls into the last arm and becomes a plain string
        // schema. Choices is used with "!" because the Choice factory always fills it.
        var schema = property.Type switch
        {
            IntroPropertyType.Number => new JsonObject { ["type"] = "number" },
            IntroPropertyType.Flag => new JsonObject { ["type"] = "boolean" },
            IntroPropertyType.Choice => new JsonObject
            {
                ["enum"] = new JsonArray(property.Choices!.Select(choice => (JsonNode)choice).ToArray())
            },
            IntroPropertyType.Color => new JsonObject { ["$ref"] = "#/$defs/color" },
            _ => new JsonObject { ["type"] = "string" }
        };
        // Bounds are written only when they are set. In this file only the Number factory passes
        // bounds, so only number schemas get minimum or maximum. Example: a text layer's size gets
        // minimum 0.01 and maximum 0.4.
        if (property.Minimum is { } minimum)
        {
            // The double converts implicitly to a JsonNode value, so the bound is written as a
            // JSON number rather than a string.
            schema["minimum"] = minimum;
        }
        // A maximum with no minimum is possible, and each bound is handled on its own.
        if (property.Maximum is { } maximum)
        {
            // The maximum is written as a number, just like the minimum.
            schema["maximum"] = maximum;
        }
        // The unit is appended in parentheses when there is one. Example: a glow's radius gives
        // "Radius. (frame height)". Defaults are not written to the schema; they appear only in
        // the guide.
        schema["description"] = property.Description + (property.Unit.Length > 0 ? " (" + property.Unit + ")" : string.Empty);
        // The returned object has no parent yet, so the caller can attach it.
        return schema;
    }

    /// <summary>
    /// This overload takes two doubles and builds a number schema for the root's timing, font
    /// weight and grain fields. It is a different method from the string-returning
    /// Range(IntroProperty) below; the argument types choose between them.
    /// </summary>
    private static JsonObject Range(double minimum, double maximum) =>
        new() { ["type"] = "number", ["minimum"] = minimum, ["maximum"] = maximum };

    /// <summary>One property's line in the guide: name, then the range, the choices or what its value is, then the default and help.</summary>
    private static string Line(IntroProperty property)
    {
        // details collects up to two parts, the value's form and its default, which are joined
        // with "; " inside the parentheses.
        var details = new List<string>();
        // Text properties match no case and add nothing, so they show only a default when one is
        // set.
        switch (property.Type)
        {
            case IntroPropertyType.Choice:
                // Choices are joined with " | ", for example "linear | radial" for a gradient's
                // type.
                details.Add(string.Join(" | ", property.Choices!));
                break;
            case IntroPropertyType.Color:
                details.Add("colour");
                break;
            case IntroPropertyType.Flag:
                details.Add("true/false");
                break;
            case IntroPropertyType.Number:
                // Number lines describe their value through Range(property), which covers both the
                // bounds and the unit.
                details.Add(Range(property));
                break;
        }
        // An empty default is left out. For example, a group's aim and a logo's aimX have no
        // default in the guide line.
        if (property.Default.Length > 0)
        {
            details.Add("default " + property.Default);
        }
        // The asterisk here is the marker explained by the legend in Guide.
        var name = property.Name + (property.Animatable ? "*" : string.Empty);
        // Example: opacity gives "- opacity* (0-1; default 1): Layer opacity.". A shared name,
        // with no details, gives "- name: A label for you; not drawn.".
        return details.Count > 0 ? $"- {name} ({string.Join("; ", details)}): {property.Description}" : $"- {name}: {property.Description}";
    }

    /// <summary>"0-1 frame width", ">= 0" or "number": the range, then its unit when the unit doesn't already say it.</summary>
    private static string Range(IntroProperty property)
    {
        var min = property.Minimum;
        var max = property.Maximum;
        // The range text is "lo-hi" when both bounds are set, ">= lo" or "<= hi" when only one is
        // set, and empty when neither is. Example: a text layer's size gives "0.01-0.4", and a
        // gradient's radius gives ">= 0".
        var range = min is { } lo && max is { } hi ? Format(lo) + "-" + Format(hi)
            : min is { } lo2 ? ">= " + Format(lo2)
            : max is { } hi2 ? "<= " + Format(hi2) : string.Empty;
        // When the unit is identical to the range text it is dropped: opacity's unit "0-1" equals
        // its range, so the result is just "0-1". Otherwise the unit is appended and Trim removes
        // the leading space when the range is empty: an angle gives "deg", and a rays count gives
        // "1-24 rays". With neither a range nor a unit, as for seed, the result is "number".
        return property.Unit.Length > 0 && property.Unit != range ? (range + " " + property.Unit).Trim() : range.Length > 0 ? range : "number";
    }

    /// <summary>
    /// Formats with at most three decimals, rounded, no trailing zeros and a "." separator whatever
    /// the current culture. Examples: 0.0167 gives "0.017", 1.50 gives "1.5" and 900 gives "900".
    /// User values in Check messages go through this format too.
    /// </summary>
    private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// This gives the name a kind has in style files, in the guide, in schema consts and in
    /// messages.
    /// </summary>
    private static string KindName(IntroLayerKind kind)
    {
        var name = kind.ToString();
        // Only the first character is lowered, so BrandArt becomes "brandArt" and Fill becomes
        // "fill". Enum member names are never empty, so name[0] always exists.
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// fallback becomes the property's Default. It is free text shown in the guide, such as "style
    /// font" or "weight", and is never parsed as a number here.
    /// </summary>
    private static IntroProperty Number(string name, string unit, double? minimum, double? maximum, string fallback, bool animatable, string description) =>
        new(name, IntroPropertyType.Number, unit, minimum, maximum, fallback, animatable, description, null);

    /// <summary>
    /// A colour's default may be a palette name such as "accent" or a hex string. Colours have no
    /// unit or bounds and can never be animated.
    /// </summary>
    private static IntroProperty Color(string name, string fallback, string description) =>
        new(name, IntroPropertyType.Color, string.Empty, null, null, fallback, false, description, null);

    /// <summary>
    /// Text properties have no default, no bounds and no animation, so their guide line is only the
    /// name and description.
    /// </summary>
    private static IntroProperty Text(string name, string description) =>
        new(name, IntroPropertyType.Text, string.Empty, null, null, string.Empty, false, description, null);

    /// <summary>
    /// Every flag shows "default false" in the guide.
    /// </summary>
    private static IntroProperty Flag(string name, string description) =>
        new(name, IntroPropertyType.Flag, string.Empty, null, null, "false", false, description, null);

    /// <summary>
    /// The first choice becomes the default, so the choices array must not be empty. Entries in
    /// Shared replace that default with a `with` expression. Blends is passed as the params array
    /// directly.
    /// </summary>
    private static IntroProperty Choice(string name, string description, params string[] choices) =>
        new(name, IntroPropertyType.Choice, string.Empty, null, null, choices[0], false, description, choices);

    /// <summary>
    /// Static initializers run in textual order. This array must stay above Shared, which reads it
    /// as the blend choices; moved below, it would still be null when Shared is built.
    /// </summary>
    private static readonly string[] Blends = ["normal", "screen", "plus", "add", "multiply", "overlay", "softlight"];

    /// <summary>
    /// These five properties belong to every kind: ByKind and JsonSchema merge them into each
    /// kind's table, and Guide prints them once. For when, role and blend, `with` replaces the
    /// first-choice default with a descriptive default that is shown only in the guide.
    /// </summary>
    public static IReadOnlyList<IntroProperty> Shared { get; } = [
        Choice("when", "Draw the layer only then (pair a logo layer with a noLogo fallback).", "logo", "noLogo", "screens", "noScreens", "subtitle", "kicker") with { Default = "always" },
        Choice("role", "Background layers (fill, gradient, glow, rays, grain, vignette, particles by default) are skipped when the user picks their own intro background; content layers always draw.", "background", "content") with { Default = "by kind" },
        Number("opacity", "0-1", 0, 1, "1", animatable: true, "Layer opacity."),
        Choice("blend", "How the layer mixes with what is under it.", Blends) with { Default = "by kind" },
        Text("name", "A label for you; not drawn.")
    ];

    /// <summary>
    /// The order of this list sets the order of kinds in the guide's kind list and sections and in
    /// the schema's oneOf. Each entry pairs a kind with the summary used as its heading text and
    /// schema description, and with its properties in guide order.
    /// </summary>
    public static IReadOnlyList<IntroLayerKindInfo> Kinds { get; } = [
        new(IntroLayerKind.Fill, "A solid colour over the whole frame.", [
            Color("color", "background", "The fill colour.")
        ]),
        new(IntroLayerKind.Gradient, "A linear or radial gradient over the whole frame (colors: 2 or more). A radial one as the backdrop reads as a generated blob: use stage and brandArt.", [
            Choice("type", "Linear (default) or radial.", "linear", "radial"),
            Number("angle", "deg", null, null, "90", animatable: true, "Linear direction (90 = top to bottom)."),
            Number("gradientShift", "-1..1", -1, 1, "0", animatable: true, "Slides a linear gradient along its direction."),
            Flag("mirror", "Repeat the gradient mirrored past its ends."),
            Number("cx", "frame width", null, null, "0.5", animatable: true, "Radial centre x."),
            Number("cy", "frame height", null, null, "0.5", animatable: true, "Radial centre y."),
            Number("radius", "larger frame edge", 0, null, "0.8", animatable: true, "Radial radius."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Softens the layer.")
        ]),
        new(IntroLayerKind.Glow, "A soft radial light (screen-blended by default). As a coloured orb in the background it reads as generated: light the frame with stage, colour it with brandArt.", [
            Color("color", "accent", "The light's colour."),
            Number("x", "frame width", null, null, "0.5", animatable: true, "Centre x."),
            Number("y", "frame height", null, null, "0.5", animatable: true, "Centre y."),
            Number("dx", "frame height", null, null, "0", animatable: true, "Offset x."),
            Number("dy", "frame height", null, null, "0", animatable: true, "Offset y."),
            Number("radius", "frame height", 0, null, "0.5", animatable: true, "Radius."),
            Number("scale", "x", 0, null, "1", animatable: true, "Scales the radius."),
            Number("scaleX", "x", 0, null, "1", animatable: true, "Horizontal stretch."),
            Number("scaleY", "x", 0, null, "1", animatable: true, "Vertical stretch."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Softens the layer.")
        ]),
        new(IntroLayerKind.Rays, "Light shafts fanning out from an origin (screen-blended by default). Light over a stage or brandArt, not a background on their own.", [
            Number("x", "frame width", null, null, "-0.05", animatable: true, "Origin x (may be off frame)."),
            Number("y", "frame height", null, null, "-0.1", animatable: true, "Origin y."),
            Number("dx", "frame height", null, null, "0", animatable: true, "Offset x."),
            Number("dy", "frame height", null, null, "0", animatable: true, "Offset y."),
            Number("count", "rays", 1, 24, "5", animatable: false, "Number of rays."),
            Number("angle", "deg", null, null, "35", animatable: true, "Centre direction; animate for a slow sweep."),
            Number("spread", "deg", 0, null, "30", animatable: true, "Width of the fan."),
            Number("width", "deg", 0, null, "7", animatable: false, "Each ray's angular width."),
            Number("length", "frame diagonal", 0, null, "1.6", animatable: false, "Ray length."),
            Number("blur", "px@1080p", 0, null, "40", animatable: true, "Softness."),
            Color("color", "#ffffff", "Ray colour."),
            Number("seed", "", null, null, "3", animatable: false, "Varies the ray jitter.")
        ]),
        new(IntroLayerKind.Grain, "Film grain (overlay-blended by default).", [
            Number("amount", "0-1", 0, 1, "0.06", animatable: true, "Strength; 0-0.2 looks natural."),
            Number("size", "px@1080p", 1, null, "1.4", animatable: false, "Grain size.")
        ]),
        new(IntroLayerKind.Vignette, "Darkens (or tints) the frame's edges.", [
            Number("amount", "0-1", 0, 1, "0.55", animatable: true, "Edge strength."),
            Number("inner", "0-0.95", 0, 0.95, "0.45", animatable: true, "Where darkening starts, from the centre."),
            Color("color", "#000000", "Edge colour."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Softens the layer.")
        ]),
        new(IntroLayerKind.Particles, "Drifting specks. They read as clutter around a title; grain gives texture without it.", [
            Number("count", "specks", 1, 400, "40", animatable: false, "How many."),
            Number("size", "px@1080p", 0, null, "2.2", animatable: false, "Speck size."),
            Number("drift", "frame height / s", null, null, "0.02", animatable: true, "Upward drift speed."),
            Color("color", "#ffffff", "Speck colour."),
            Number("seed", "", null, null, "1", animatable: false, "Varies the layout.")
        ]),
        new(IntroLayerKind.Bar, "A rectangle or stacked stripes (colors); good for glitch wipes (animate scaleX or dx).", [
            Number("x", "frame width", null, null, "0.5", animatable: true, "Anchor x."),
            Number("y", "frame height", null, null, "0.5", animatable: true, "Centre y."),
            Number("w", "frame width", 0, null, "0.5", animatable: true, "Width."),
            Number("h", "frame height", 0, null, "0.02", animatable: true, "Height (all stripes together)."),
            Number("dx", "frame height", null, null, "0", animatable: true, "Offset x."),
            Number("dy", "frame height", null, null, "0", animatable: true, "Offset y."),
            Number("scale", "x", 0, null, "1", animatable: true, "Scales both sides."),
            Number("scaleX", "x", 0, null, "1", animatable: true, "Scales the width from the anchor."),
            Number("scaleY", "x", 0, null, "1", animatable: true, "Scales the height."),
            Choice("anchor", "Which side x pins (scaleX grows from it).", "center", "left", "right"),
            Color("color", "accent", "Colour (or colors for stripes)."),
            Number("rotate", "deg", null, null, "0", animatable: true, "Rotation."),
            Number("skewX", "deg", null, null, "0", animatable: true, "Horizontal skew."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Blur both ways."),
            Number("blurX", "px@1080p", 0, null, "0", animatable: true, "Horizontal motion smear."),
            Number("blurY", "px@1080p", 0, null, "0", animatable: true, "Vertical blur."),
            Number("radius", "frame height", 0, null, "0", animatable: false, "Corner radius.")
        ]),
        new(IntroLayerKind.Shape, "A vector shape (rect, ellipse, line, polygon, star or an SVG path) with a fill and a stroke; trimStart/trimEnd draw the stroke on (animate trimEnd 0 to 1).", [
            Choice("shape", "What to draw. A line runs left to right across w (rotate it for other angles); a path is SVG d data fitted into w x h.", "rect", "ellipse", "line", "polygon", "star", "path"),
            Text("d", "SVG path data for shape \"path\" (M, L, C, Q, A, Z ...; up to 20000 characters), any units: it is scaled to fit w x h keeping its proportions."),
            Number("x", "frame width", null, null, "0.5", animatable: true, "Centre x."),
            Number("y", "frame height", null, null, "0.5", animatable: true, "Centre y."),
            Number("w", "frame height", 0, null, "0.3", animatable: true, "Width (w = h is a circle or square)."),
            Number("h", "frame height", 0, null, "0.3", animatable: true, "Height (a line ignores it)."),
            Number("dx", "frame height", null, null, "0", animatable: true, "Offset x."),
            Number("dy", "frame height", null, null, "0", animatable: true, "Offset y."),
            Number("scale", "x", 0, null, "1", animatable: true, "Scale (the stroke scales too)."),
            Number("scaleX", "x", 0, null, "1", animatable: true, "Horizontal scale."),
            Number("scaleY", "x", 0, null, "1", animatable: true, "Vertical scale."),
            Number("rotate", "deg", null, null, "0", animatable: true, "Rotation about the centre."),
            Number("radius", "frame height", 0, null, "0", animatable: true, "Corner radius (rect)."),
            Number("sides", "points", 3, 24, "5", animatable: false, "Corners of a polygon, points of a star."),
            Number("innerRadius", "0-1", 0, 1, "0.5", animatable: true, "A star's inner points, as a fraction of the outer."),
            Color("fill", "accent", "Fill colour, \"none\", or \"gradient\" (colors across the shape at gradientAngle). Lines have no fill."),
            Number("fillOpacity", "0-1", 0, 1, "1", animatable: true, "Fill opacity."),
            Number("gradientAngle", "deg", null, null, "0", animatable: false, "Gradient fill direction."),
            Color("stroke", "none", "Stroke colour (none = no stroke; a line defaults to accent)."),
            Number("strokeWidth", "px@1080p", 0, null, "6", animatable: true, "Stroke width."),
            Choice("cap", "Stroke ends.", "round", "butt", "square"),
            Choice("join", "Stroke corners.", "round", "miter", "bevel"),
            Number("trimStart", "0-1", 0, 1, "0", animatable: true, "Where the drawn stroke starts along the outline."),
            Number("trimEnd", "0-1", 0, 1, "1", animatable: true, "Where it ends; animate 0 to 1 to draw the stroke on."),
            Number("trimOffset", "outline", null, null, "0", animatable: true, "Slides the trimmed piece along the outline (wraps past 1)."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Blur.")
        ]),
        new(IntroLayerKind.Image, "A picture of your own: a PNG, JPEG or WebP from an absolute path (src) or base64 (data, for a style that travels). At most 8 MB and 4096 px a side. With cover it fills the frame (set role background for a backdrop).", [
            Text("src", "Absolute path to the picture."),
            Text("data", "The picture as base64 (a data: URL works too); used instead of src."),
            Flag("cover", "Fill the whole frame, cropping the picture (x, y, size and maxWidth are ignored; animate scale for a slow push-in)."),
            Number("size", "frame height", 0, null, "0.3", animatable: true, "Picture height."),
            Number("maxWidth", "frame width", 0, null, "0.9", animatable: false, "Width limit."),
            Number("x", "frame width", null, null, "0.5", animatable: true, "Centre x."),
            Number("y", "frame height", null, null, "0.5", animatable: true, "Centre y."),
            Number("dx", "frame height", null, null, "0", animatable: true, "Offset x."),
            Number("dy", "frame height", null, null, "0", animatable: true, "Offset y."),
            Number("scale", "x", 0, null, "1", animatable: true, "Scale."),
            Number("rotate", "deg", null, null, "0", animatable: true, "Rotation."),
            Number("radius", "frame height", 0, null, "0", animatable: false, "Corner radius."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Blur.")
        ]),
        new(IntroLayerKind.Video, "The recording's first frame (an outro's last), for intros that hand off into the video: by default it fills the frame, so animate scale up from a card (scale 0.5, radius 24) to 1 at out:1 and the cut into the recording is invisible. Set autoExit false (or keep it full-opacity) so the frame isn't faded on the way out. Previews without a recording show a placeholder card.", [
            Number("x", "frame width", null, null, "0.5", animatable: true, "Centre x."),
            Number("y", "frame height", null, null, "0.5", animatable: true, "Centre y."),
            Number("w", "frame width", 0, null, "1", animatable: true, "Width (1 = the full frame); the height follows the recording."),
            Number("dx", "frame height", null, null, "0", animatable: true, "Offset x."),
            Number("dy", "frame height", null, null, "0", animatable: true, "Offset y."),
            Number("scale", "x", 0, null, "1", animatable: true, "Scale about the centre."),
            Number("rotate", "deg", null, null, "0", animatable: true, "Rotation."),
            Number("radius", "px@1080p", 0, null, "0", animatable: true, "Corner radius."),
            Number("shadow", "0-1", 0, 1, "0", animatable: true, "Drop shadow strength."),
            Color("edgeColor", "", "A thin edge around the frame."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Blur.")
        ]),
        new(IntroLayerKind.Group, "Nested layers (\"layers\": [ ... ]) that move, fade and blur as one, about the pivot (x, y). An optional \"mask\": [ ... ] of layers cuts them out: the group shows only where the mask draws (by alpha, or by brightness with maskMode luma); inverted modes show it everywhere else. The mask moves with the group. Groups nest 4 deep; their layers count toward the 48-layer limit.", [
            Number("x", "frame width", null, null, "0.5", animatable: true, "Pivot x for rotate and scale."),
            Number("y", "frame height", null, null, "0.5", animatable: true, "Pivot y."),
            Number("dx", "frame height", null, null, "0", animatable: true, "Offset x."),
            Number("dy", "frame height", null, null, "0", animatable: true, "Offset y."),
            Number("scale", "x", 0, null, "1", animatable: true, "Scale about the pivot."),
            Number("scaleX", "x", 0, null, "1", animatable: true, "Horizontal scale."),
            Number("scaleY", "x", 0, null, "1", animatable: true, "Vertical scale."),
            Number("rotate", "deg", null, null, "0", animatable: true, "Rotation about the pivot."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Blurs the whole group."),
            Choice("maskMode", "How the mask layers cut the group.", "alpha", "luma", "alphaInverted", "lumaInverted"),
            Number("zoom", "x", 0.001, null, "1", animatable: true, "Camera zoom into the target, eased in log space so a steady rise reads as even speed. For a dive keep it rising with no slowdown mid-move: end the speed-up with inQuart and carry on linear."),
            Text("camera", "Name of a layer in this group to zoom into; a logo aims at the widest gap between its marks (its aimX/aimY override)."),
            Number("aimX", "frame width", null, null, "0.5", animatable: false, "Camera target x when no camera layer is named."),
            Number("aimY", "frame height", null, null, "0.5", animatable: false, "Camera target y."),
            Number("aim", "0-1", 0, 1, "", animatable: true, "How far the target has come to the frame centre (animate 0 to 1 during the zoom, inOutCubic). Without it the target stays where it is on screen while the zoom closes in."),
            Number("roll", "deg", null, null, "0", animatable: true, "Camera roll. Leave it at 0: any roll while zooming reads as a wobble.")
        ]),
        new(IntroLayerKind.Text, "The user's text (slot) or literal text, laid out, wrapped, and animated per line, word or letter.", [
            Choice("slot", "Which of the user's texts to show.", "headline", "subtitle", "kicker"),
            Text("text", "Literal text instead of a slot."),
            Number("size", "frame height", 0.01, 0.4, "0.1", animatable: false, "Type size (headline 0.07-0.17)."),
            Number("x", "frame width", null, null, "0.5", animatable: true, "Horizontal position."),
            Number("y", "frame height", null, null, "0.5", animatable: true, "Vertical position."),
            Choice("anchorY", "Which edge of the block y places; baseline puts the first line's baseline exactly at y.", "center", "top", "bottom", "baseline"),
            Choice("align", "Line alignment.", "center", "left", "right"),
            Number("maxWidth", "frame width", 0.05, 1, "0.84", animatable: false, "Wrap width; long text wraps, then shrinks to fit."),
            Number("lineHeight", "x size", 0.6, 3, "1.1", animatable: false, "Line spacing."),
            Flag("singleLine", "Never wrap; shrink instead."),
            Number("tracking", "em", -0.2, 1, "0", animatable: true, "Letter spacing."),
            Number("weight", "100-900", 100, 900, "style font", animatable: false, "Font weight. Variable fonts (Caveat, Dancing Script, EB Garamond) use it directly; static faces snap to the nearest bundled weight and are emboldened at 800+."),
            Text("font", "Font family (list_intro_fonts)."),
            Flag("italic", "Italic (the family's italic face when it has one, else slanted)."),
            Number("weightFrom", "100-900", 100, 900, "weight", animatable: false, "The weight weightIn starts from."),
            Number("weightIn", "0-1", 0, 1, "1", animatable: true, "Fills each unit out from weightFrom to weight (variable fonts such as Hanken Grotesk and Inter). The line re-centres as letters widen, like the official word mark, unless settle."),
            Flag("settle", "Words keep their final centres while weightIn widens them (for a tagline revealed word by word)."),
            Number("lastWordWeight", "100-900", 100, 900, "weight", animatable: false, "Weight of the last word (the official word mark's lighter \"Pro\")."),
            Number("lastWordOpacity", "0-1", 0, 1, "1", animatable: false, "Opacity of the last word."),
            Choice("case", "Change the case.", "upper", "lower"),
            Color("color", "text", "Text colour."),
            Color("keywordColor", "", "Colours the user's chosen keyword."),
            Choice("keywordDefault", "Which word is the keyword when the user's keyword isn't in this text.", "none", "last"),
            Text("keywordFont", "Font of the keyword: a serif italic accent such as Newsreader."),
            Flag("keywordItalic", "Keyword in italic."),
            Number("keywordWeight", "100-900", 100, 900, "weight", animatable: false, "Keyword weight."),
            Number("keywordWeightFrom", "100-900", 100, 900, "weightFrom", animatable: false, "Keyword weight that weightIn starts from."),
            Number("keywordScale", "x size", 0.5, 2, "1", animatable: false, "Keyword size relative to the rest (an italic accent reads best about 1.1x)."),
            Number("underline", "0-1", 0, 1, "0", animatable: true, "Draws a hand-drawn underline under the keyword, left to right (animate 0 to 1 over ~0.55 s, inOutCubic, once the words have landed). Keyframes in the entrance (\"in:\") follow the keyword's own stagger."),
            Color("underlineColor", "accent", "Underline colour (accent2 for a second brand colour)."),
            Number("underlineWidth", "px@1080p", 0, null, "6", animatable: false, "Underline stroke at a 56 px line; it scales with the type."),
            Choice("split", "Animate each unit separately.", "none", "lines", "words", "chars"),
            Number("stagger", "s", 0, 2, "0", animatable: false, "Delay between units."),
            Number("staggerSpan", "entrance", 0, 1, "", animatable: false, "Spread all units across this fraction of the entrance instead; with stagger set too, it caps the total so long text still lands in time."),
            Choice("staggerFrom", "Which unit starts first.", "start", "end", "center", "edges", "random"),
            Number("exitStagger", "s", 0, 2, "0", animatable: false, "Delay between units in the exit."),
            Number("exitStaggerSpan", "exit", 0, 1, "", animatable: false, "Exit spread as a fraction of the exit; with exitStagger set too, it caps the total."),
            Number("dx", "frame height", null, null, "0", animatable: true, "Per-unit offset x."),
            Number("dy", "frame height", null, null, "0", animatable: true, "Per-unit offset y."),
            Number("scale", "x", 0, null, "1", animatable: true, "Per-unit scale."),
            Number("scaleX", "x", 0, null, "1", animatable: true, "Per-unit horizontal scale."),
            Number("scaleY", "x", 0, null, "1", animatable: true, "Per-unit vertical scale."),
            Number("rotate", "deg", null, null, "0", animatable: true, "Per-unit rotation."),
            Number("skewX", "deg", null, null, "0", animatable: true, "Per-unit skew."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Per-unit blur."),
            Number("blurX", "px@1080p", 0, null, "0", animatable: true, "Horizontal smear."),
            Number("blurY", "px@1080p", 0, null, "0", animatable: true, "Vertical smear."),
            Number("reveal", "0-1", 0, 1, "1", animatable: true, "Wipe-on amount."),
            Choice("revealFrom", "Where the wipe starts.", "left", "right", "top", "bottom", "center"),
            Number("write", "0-1", 0, 1, "1", animatable: true, "Writes the text on like ink, following each letter's outline (animate 0 to 1; split chars with a stagger writes letter by letter). Suits the script fonts Caveat, Dancing Script and Pacifico."),
            Number("writeWidth", "x size", 0.01, 1, "0.14", animatable: false, "The pen's width for write; raise it for heavy weights if strokes show gaps."),
            Number("fillOpacity", "0-1", 0, 1, "1", animatable: true, "0 = outline only."),
            Number("outline", "px@1080p", 0, null, "0", animatable: true, "Stroke width."),
            Color("outlineColor", "text", "Stroke colour."),
            Number("rgbSplit", "px@1080p", 0, null, "0", animatable: true, "Chromatic split."),
            Number("rgbAngle", "deg", null, null, "0", animatable: false, "Split direction."),
            Number("glow", "0-1", 0, 1, "0", animatable: true, "Glow strength."),
            Color("glowColor", "accent", "Glow colour."),
            Number("glowRadius", "px@1080p", 0, null, "18", animatable: false, "Glow size."),
            Number("glowOpacity", "0-1", 0, 1, "0.85", animatable: false, "Glow opacity."),
            Number("echo", "0-1", 0, 1, "0", animatable: true, "Echo copies' strength (colors set their colours)."),
            Number("echoCount", "copies", 0, 24, "0", animatable: false, "Echo copies."),
            Number("echoDx", "px@1080p", null, null, "6", animatable: false, "Offset between copies x."),
            Number("echoDy", "px@1080p", null, null, "6", animatable: false, "Offset between copies y."),
            Number("shadow", "px@1080p", 0, null, "0", animatable: false, "Drop shadow blur (0 = none)."),
            Number("shadowDy", "x size", null, null, "0.08", animatable: false, "Shadow offset."),
            Color("shadowColor", "#000000", "Shadow colour."),
            Text("fill", "\"gradient\" fills the letters with colors (or a colour reference)."),
            Number("gradientAngle", "deg", null, null, "0", animatable: false, "Gradient fill direction."),
            Number("gradientShift", "-1..1", -1, 1, "0", animatable: true, "Slides the gradient fill.")
        ]),
        new(IntroLayerKind.Logo, "The user's logo.", [
            Number("size", "frame height", 0, 1, "0.16", animatable: true, "Logo height."),
            Number("maxWidth", "frame width", 0, 1, "0.5", animatable: false, "Width limit."),
            Number("x", "frame width", null, null, "0.5", animatable: true, "Centre x."),
            Number("y", "frame height", null, null, "0.5", animatable: true, "Centre y."),
            Number("dx", "frame height", null, null, "0", animatable: true, "Offset x."),
            Number("dy", "frame height", null, null, "0", animatable: true, "Offset y."),
            Number("scale", "x", 0, null, "1", animatable: true, "Scale."),
            Number("rotate", "deg", null, null, "0", animatable: true, "Rotation."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Blur."),
            Text("tile", "none (default), auto (the accent colour; accent2, cream or ink when the logo is drawn in the accent) or a colour: sets the logo on a rounded app-icon tile, like the official intro. A logo with its own tile keeps it."),
            Choice("fallback", "What to show when the user has no logo: the headline's first letter on a tile, or the GaldaVio app icon.", "none", "monogram", "app-icon"),
            Text("font", "Font of the monogram letter."),
            Color("ink", "", "Monogram letter colour (default cream or ink by the tile's brightness)."),
            Number("build", "0-1", 0, 1, "1", animatable: true, "Builds the logo on (animate 0 to 1, linear, over ~1.25 s after the tile lands): strokes draw out from their middles at one speed with an even stagger, filled shapes grow from 40%, offset shapes slide in last. A PNG logo fades and grows as one."),
            Text("art", "Name of a brandArt layer to show inside the tile (artMix)."),
            Number("artMix", "0-1", 0, 1, "0", animatable: true, "How much the tile shows that art: animate 0 to 1 as a camera dives in, and the cut into the art behind the title is invisible."),
            Number("shadow", "0-1", 0, 1, "0", animatable: true, "The tile's soft drop shadow (fade it out as the camera starts to move)."),
            Number("glow", "0-1", 0, 1, "0", animatable: true, "Glow strength (a tiled logo's soft light behind the tile)."),
            Color("glowColor", "accent", "Glow colour."),
            Number("aimX", "logo width", 0, 1, "", animatable: false, "Where a group camera dives in, across the logo (default: the widest gap between the marks)."),
            Number("aimY", "logo height", 0, 1, "", animatable: false, "Where it dives in, down the logo.")
        ]),
        new(IntroLayerKind.BrandArt, "The brand's own art (the Silk, Ribbon, Drape... generator in the brand colours): two takes cross-fading slowly, flowing softly, with a slight zoom. The background that makes an intro look made, not generated; use it instead of gradient orbs.", [
            Choice("style", "Which art.", "silk", "ribbon", "drape", "wave", "aurora", "haze"),
            Number("seed", "", null, null, "1", animatable: false, "Which takes (seed and seed + 1)."),
            Flag("logoColors", "Colour the art from the user's logo (else colors, else accent and accent2)."),
            Choice("tone", "How light the art is: auto (as the look draws it), deep (dark and rich, under light text) or pastel (pale and soft, under dark text). Hues are kept.", "auto", "deep", "pastel"),
            Number("cycle", "s", 0.5, null, "7", animatable: false, "Seconds for the two takes to cross-fade there and back."),
            Number("zoom", "x", 0.05, null, "1.05", animatable: true, "Zoom into the art: keep it within 1.05-1.15 and move it slowly (inOutSine)."),
            Number("drift", "x / s", null, null, "0.012", animatable: false, "A slow extra zoom per second."),
            Number("flow", "0-2", 0, 2, "1", animatable: true, "The soft flow of the art.")
        ]),
        new(IntroLayerKind.Stage, "The official intro's backdrop: a deep base colour lit softly in the brand colours from the middle, with a vignette, worked out in linear light so it never bands.", [
            Color("color", "background", "Base colour."),
            Color("glowColor", "accent", "Main light colour."),
            Color("glowColor2", "accent2", "Second light colour (accent when there is no accent2)."),
            Number("glow", "0-4", 0, 4, "1", animatable: true, "Light strength (fade it in as the logo lands)."),
            Number("zoom", "x", 0.05, null, "1", animatable: true, "Grows the light as a camera dives in (log space)."),
            Number("vignette", "0-1", 0, 1, "1", animatable: true, "Edge darkening.")
        ]),
        new(IntroLayerKind.Brackets, "Four rounded corner brackets that close in from the frame's corners to frame the title, like the official intro.", [
            Text("around", "The text slots or layer names to frame, comma separated (default headline,subtitle)."),
            Number("close", "0-1", -0.5, 1.5, "1", animatable: true, "0 = at the frame's corners, 1 = around the text (animate 0 to 1 over ~1.2 s, outExpo)."),
            Number("inset", "frame height", 0, null, "0.05", animatable: false, "How far in from the frame's corners they start."),
            Number("padX", "frame height", null, null, "0.109", animatable: false, "Space beside the widest line."),
            Number("padY", "frame height", null, null, "0.078", animatable: false, "Space above and below the text."),
            Number("arm", "frame height", 0, null, "0.052", animatable: false, "Arm length once closed."),
            Number("armFrom", "frame height", 0, null, "0.111", animatable: false, "Arm length at the frame's corners."),
            Number("radius", "frame height", 0, null, "0.0167", animatable: false, "Corner radius."),
            Number("strokeWidth", "px@1080p", 0, null, "5", animatable: false, "Stroke width."),
            Color("color", "text", "Colour.")
        ]),
        new(IntroLayerKind.Screens, "Stills from the user's recording on 3D cards, in a row around (x, y).", [
            Number("count", "cards", 1, 5, "3", animatable: false, "How many cards."),
            Number("w", "frame width", 0, null, "0.56", animatable: true, "Card width."),
            Number("x", "frame width", null, null, "0.5", animatable: true, "Row centre x."),
            Number("y", "frame height", null, null, "0.55", animatable: true, "Row centre y."),
            Number("dx", "frame height", null, null, "0", animatable: true, "Offset x."),
            Number("dy", "frame height", null, null, "0", animatable: true, "Offset y."),
            Number("spacing", "frame width", null, null, "0.05", animatable: false, "Gap between cards."),
            Number("fan", "deg", null, null, "0", animatable: false, "How far each side card turns."),
            Number("depthStep", "", null, null, "0.3", animatable: false, "How far back side cards sit."),
            Number("stagger", "s", 0, 2, "0.12", animatable: false, "Delay between cards."),
            Number("radius", "px@1080p", 0, null, "14", animatable: false, "Corner radius."),
            Color("edgeColor", "", "Card edge colour."),
            Number("shadow", "0-1", 0, 1, "1", animatable: false, "Card shadow strength."),
            Number("perspective", "camera distance", 0.5, null, "2", animatable: false, "Lower is more dramatic."),
            Number("rotateX", "deg", null, null, "0", animatable: true, "Tilt."),
            Number("rotateY", "deg", null, null, "0", animatable: true, "Turn."),
            Number("rotateZ", "deg", null, null, "0", animatable: true, "Roll."),
            Number("z", "", null, null, "0", animatable: true, "Depth (positive = farther)."),
            Number("scale", "x", 0, null, "1", animatable: true, "Scale."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Blur.")
        ]),
        new(IntroLayerKind.Shader, "Your own full-frame SkSL (runs on the GPU, sandboxed). Write half4 main(float2 xy) with xy in pixels and return a premultiplied colour (rgb*a, a). Declared for you: uniform float t (seconds), phase (0-1 across the intro), float2 resolution (pixels), half4 c0-c3 (colors, else background, text, accent, accent; not premultiplied). Declare your own float uniforms and set them in \"uniforms\": { \"name\": number | keyframes | formula }. A background layer by default; at most 4 shader/noise layers stay smooth.", [
            Text("sksl", "The shader body (up to 12000 characters)."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Softens the layer.")
        ]),
        new(IntroLayerKind.Noise, "Moving, domain-warped fractal noise mapped through colors (1-4, default background to accent): smoke, ink, aurora, marble. As the whole background it reads as generated: prefer brandArt.", [
            Number("scale", "frame height", 0.01, null, "0.35", animatable: true, "Feature size."),
            Number("octaves", "", 1, 6, "4", animatable: false, "Detail layers (more = finer grain)."),
            Number("speed", "per s", null, null, "0.15", animatable: true, "How fast it flows."),
            Number("contrast", "x", 0, null, "1", animatable: true, "Spreads the values across the colours."),
            Number("warp", "0-2", 0, 2, "0.5", animatable: true, "How much it swirls."),
            Number("seed", "", null, null, "1", animatable: false, "Varies the pattern."),
            Number("blur", "px@1080p", 0, null, "0", animatable: true, "Softens the layer.")
        ])
    ];

    /// <summary>
    /// This must stay below Shared and Kinds, because static initializers run in textual order and
    /// it reads both. Each kind's shared and own properties are grouped by name, ignoring case, and
    /// group.Last() makes a kind's own entry win over a shared one with the same name. If a kind
    /// appeared twice in Kinds, ToDictionary would throw while the type is being initialized.
    /// </summary>
    private static readonly Dictionary<IntroLayerKind, Dictionary<string, IntroProperty>> ByKind = Kinds.ToDictionary(info => info.Kind, info =>
        Shared.Concat(info.Properties).GroupBy(property => property.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase));
}
