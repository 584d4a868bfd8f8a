using System.Text.Json.Nodes;

namespace GaldaVio.Core;

/// <summary>
/// Sibling styles in one file (<c>"variants": [...]</c>), so a family of looks ships as one asset.
/// Expanding one variant is ONLY a JSON transform: its properties are overlaid onto a copy of the base,
/// and the result then takes the SAME parse path a flat file would. Layers are addressed by name through
/// <c>set</c>, <c>font</c>/<c>timing</c>/<c>palette</c> merge as named blocks, and anything
/// unrecognized is a warning.
/// </summary>
internal static class IntroStyleVariants
{
    /// <summary>Per-file ceiling on variants.</summary>
    public const int MaximumVariants = 6;

    /// <summary>
    /// The expanded variants of a parsed file (empty without <c>"variants"</c>). Each returned variant was
    /// run through the normal <see cref="IntroStyle.Parse"/>, so its <c>Json</c> is the complete
    /// definition a flat file would have.
    /// </summary>
    public static IReadOnlyList<IntroStyle> Expand(JsonObject root, string baseId,
        List<string> errors, List<string> warnings)
    {
        // A missing, non-array or empty "variants" gives no variants and no error.
        if (root["variants"] is not JsonArray array || array.Count == 0) return [];
        if (array.Count > MaximumVariants)
        {
            errors.Add("At most " + MaximumVariants + " variants.");
            return [];
        }

        var result = new List<IntroStyle>();
        for (int index = 0; index < array.Count; index++)
        {
            string prefix = "variants[" + index + "]";
            if (array[index] is not JsonObject variant) { errors.Add(prefix + " must be an object."); continue; }

            // Each variant starts from a fresh clone of the base without "variants", so earlier
            // variants never leak into later ones and expansion never nests.
            var overridden = (JsonObject)root.DeepClone();
            overridden.Remove("variants");
            foreach ((string key, var value) in variant)
            {
                switch (key)
                {
                    case "id" or "name" or "description" or "grain" or "autoExit":
                        overridden[key] = value?.DeepClone();
                        break;
                    // Named blocks merge KEY-BY-KEY: replacing one wholesale would silently reset the
                    // fields the variant doesn't set.
                    case "font" or "timing" or "palette" when value is JsonObject pairs:
                    {
                        var block = overridden[key] as JsonObject;
                        if (block is null) overridden[key] = block = new JsonObject();
                        foreach ((string name, var nested) in pairs) block[name] = nested?.DeepClone();
                        break;
                    }
                    case "set" when value is JsonObject patches:
                    {
                        // Named surgery without copying the whole layer: the changed KEYS replace those of
                        // every layer with that name. An "animate" merges KEY-BY-KEY into an existing one.
                        foreach ((string name, var node) in patches)
                            if (node is not JsonObject changes ||
                                !Apply(overridden["layers"] as JsonArray, name, changes))
                                warnings.Add(prefix + ".set." + name + ": no layer has that name (or the " +
                                             "value isn't an object); ignored.");
                        break;
                    }
                    default:
                        warnings.Add(prefix + "." + key + " is not understood and is ignored.");
                        break;
                }
            }

            string? id = IntroStyle.ReadString(overridden, "id");
            // A variant that inherits the base id unchanged would collide with its base, so an id
            // of its own is required.
            if (id is null || string.Equals(id, baseId, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(prefix + " needs its own id.");
                continue;
            }

            // Parse errors come back prefixed with the variant's index, so the messages point at
            // the right entry.
            var expanded = IntroStyle.Parse(overridden.ToJsonString());
            foreach (string error in expanded.Errors) errors.Add(prefix + ": " + error);
            if (expanded.Style is not { } style) continue;
            if (result.Any(other => other.Id == style.Id))
                errors.Add(prefix + ": id '" + style.Id + "' is used twice.");
            else
                result.Add(style);
        }
        return result;
    }

    /// <summary>Overlays <paramref name="changes"/> onto every layer named <paramref name="name"/>,
    /// searching the stack and any nested <c>layers</c> or <c>mask</c> stack.</summary>
    private static bool Apply(JsonArray? layers, string name, JsonObject changes)
    {
        if (layers is null) return false;
        bool done = false;
        foreach (var node in layers)
        {
            if (node is not JsonObject layer) continue;
            if (string.Equals(IntroStyle.ReadString(layer, "name"), name, StringComparison.OrdinalIgnoreCase))
            {
                done = true;
                foreach ((string key, var value) in changes)
                {
                    // An "animate" object merges into the existing one only when the layer already
                    // has one; otherwise it is assigned whole.
                    if (key == "animate" && value is JsonObject blend &&
                        layer["animate"] is JsonObject existing)
                    {
                        foreach ((string nested, var nestedValue) in blend) existing[nested] = nestedValue?.DeepClone();
                    }
                    else
                        layer[key] = value?.DeepClone();
                }
            }
            // The non-short-circuit '|' makes both nested stacks always get searched, so every
            // layer with the name is patched.
            done |= Apply(layer["layers"] as JsonArray, name, changes) |
                    Apply(layer["mask"] as JsonArray, name, changes);
        }
        return done;
    }
}
