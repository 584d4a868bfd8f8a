/*
 * Turns one JSON layer object of an intro graph into an IntroLayer and later evaluates its
 * properties over time. Parse reports problems by adding to the caller's error and warning lists
 * instead of throwing, and returns null only when the kind is missing or unknown. It sorts each
 * JSON property into one of several places: nested group layers (parsed recursively with a depth
 * count), palette-checked colours, keyframe tracks, "u:"-prefixed shader uniforms, or plain number
 * and text scalars. Once the whole object is read, it checks references, compiles string formulas
 * into expressions and runs kind-specific checks, in that order. At render time, Value resolves a
 * property from its track first, then its formula, then its static number.
 */
using System.Text.Json.Nodes;
using SkiaSharp;

namespace GaldaVio.Core;

/// <summary>Phase durations of one beat, in seconds: entrance, hold and exit.</summary>
internal readonly record struct IntroPhaseClock(double Entrance, double Hold, double Exit)
{
    /// <summary>
    /// Sum of the three phases. Value divides by it to turn time into a 0..1 progress for formulas.
    /// </summary>
    public double Duration => Entrance + Hold + Exit;
}

/// <summary>
/// One compiled layer of an intro-graph: a kind, scalar properties (config scalars + every keyframe track) and, for groups, nested layers and
/// an optional mask.
/// </summary>
internal sealed class IntroLayer
{
    /// <summary>
    /// Numbers hold numeric scalars, booleans stored as 1 or 0, and "u:" uniform values. Texts hold
    /// raw strings, formulas included. Tracks hold keyframes from "animate" and "uniforms". Parse
    /// creates all three with case-insensitive keys.
    /// </summary>
    private readonly Dictionary<string, double> _numbers;
    private readonly Dictionary<string, string> _texts;
    private readonly Dictionary<string, IntroTrack> _tracks;

    /// <summary>
    /// A top-level layer is depth 0. A group at depth 3 can't hold layers or a mask, because depth
    /// + 1 would reach 4.
    /// </summary>
    public const int MaximumGroupDepth = 4;
    /// <summary>
    /// Shader uniforms share the property dictionaries, and the prefix keeps them apart from
    /// ordinary properties: the uniform "speed" is stored as "u:speed".
    /// </summary>
    public const string UniformPrefix = "u:";

    /// <summary>
    /// Filled by CompileFormulas after construction. A name found here makes HasTrack true and
    /// makes Value evaluate the formula.
    /// </summary>
    private readonly Dictionary<string, IntroExpression> _expressions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Nested layers, top-down. Only a <see cref="IntroLayerKind.Group"/> has them; empty otherwise.</summary>
    public IReadOnlyList<IntroLayer> Children { get; private set; } = Array.Empty<IntroLayer>();

    /// <summary>A group's mask layers. Empty = unmasked.</summary>
    public IReadOnlyList<IntroLayer> Mask { get; private set; } = Array.Empty<IntroLayer>();

    /// <summary>
    /// Only Parse calls this. The dictionaries are stored as given, so Parse's later changes
    /// through them still reach this layer.
    /// </summary>
    private IntroLayer(IntroLayerKind kind, Dictionary<string, double> numbers, Dictionary<string, string> texts,
        Dictionary<string, IntroTrack> tracks, IReadOnlyList<string> colors)
    {
        Kind = kind;
        _numbers = numbers;
        _texts = texts;
        _tracks = tracks;
        Colors = colors;
    }

    public IntroLayerKind Kind { get; }

    /// <summary>This layer plus every nested descendant (children, then mask).</summary>
    public IEnumerable<IntroLayer> SelfAndDescendants =>
        Children.Concat(Mask).SelectMany((IntroLayer layer) => layer.SelfAndDescendants).Prepend(this);
    public IReadOnlyList<string> Colors { get; }

    /// <summary>Whether this is a full-frame background layer: an explicit <c>role</c> decides, otherwise the kind does.</summary>
    public bool IsBackground =>
        _texts.TryGetValue("role", out string? role)
            ? string.Equals(role, "background", StringComparison.OrdinalIgnoreCase)
            : Kind is IntroLayerKind.Fill or IntroLayerKind.Gradient or IntroLayerKind.Glow or IntroLayerKind.Rays
                or IntroLayerKind.Grain or IntroLayerKind.Vignette or IntroLayerKind.Particles or IntroLayerKind.Shader
                or IntroLayerKind.Noise or IntroLayerKind.BrandArt or IntroLayerKind.Stage;

    public string? Text(string name) => _texts.GetValueOrDefault(name);
    public double Number(string name, double fallback = 0) => _numbers.GetValueOrDefault(name, fallback);
    /// <summary>
    /// A formula counts as a track, so a formula-driven property reports as animated.
    /// </summary>
    public bool HasTrack(string name) => _tracks.ContainsKey(name) || _expressions.ContainsKey(name);

    /// <summary>
    /// A per-unit <c>stagger</c>/<c>exitStagger</c>: that value, or — when the matching <c>Span</c> property is set and there is
    /// more than one unit — the delay that spreads the gaps evenly over that fraction of <paramref name="phaseSeconds"/>.
    /// An explicitly given stagger caps the spread delay.
    /// </summary>
    public double UnitStagger(bool exit, double phaseSeconds, int units, double fallback = 0)
    {
        string name = exit ? "exitStagger" : "stagger";
        double flat = Number(name, fallback);
        // One unit (or none) has no gaps to spread. Returning here also avoids dividing by zero in
        // units - 1.
        if (units <= 1)
        {
            return flat;
        }

        // -1 marks "absent". Any negative span turns spreading off.
        double span = Number(name + "Span", -1);
        if (span < 0)
        {
            return flat;
        }
        double spread = span * phaseSeconds / (units - 1);
        // ContainsKey rather than the flat value, so a caller's fallback never caps the spread;
        // only a stagger written in the layer does.
        return _numbers.ContainsKey(name) ? Math.Min(flat, spread) : spread;
    }

    public IEnumerable<string> TrackNames => _tracks.Keys.Concat(_expressions.Keys);
    public IntroTrack? Track(string name) => _tracks.GetValueOrDefault(name);

    /// <summary>Evaluate a property at <paramref name="time"/> seconds. No track → its formula, else the static number (or its <paramref name="fallback"/>).</summary>
    /// <param name="inShift">seconds added to animation times on an <c>in</c>-anchored keyframe</param>
    /// <param name="outShift">the same for <c>out</c>-anchored keyframes (negative = the exit begins sooner)</param>
    public double Value(string name, double fallback, double time, IntroPhaseClock clock,
        double inShift = 0, double outShift = 0, int index = 0, int count = 1)
    {
        // Converts a keyframe's anchor into absolute seconds using the clock's phase lengths. It
        // then adds inShift for in-anchored keyframes and outShift for out-anchored ones.
        double TimeOf(IntroKeyframe keyframe)
        {
            double seconds = keyframe.Time.Resolve(clock.Entrance, clock.Hold, clock.Exit);
            double shift = keyframe.Time.Phase == IntroPhase.In ? inShift
                : keyframe.Time.Phase == IntroPhase.Out ? outShift : 0;
            return seconds + shift;
        }

        // Order of precedence: a keyframe track beats a formula, and a formula beats a static
        // number.
        if (!_tracks.TryGetValue(name, out IntroTrack? track))
        {
            // The formula scope gets the raw time, progress clamped to 0..1 (0 when the clock has
            // zero length), and the unit index and count.
            return _expressions.TryGetValue(name, out IntroExpression? expression)
                ? expression.Evaluate(new IntroExpressionScope(time,
                    clock.Duration > 0 ? Math.Clamp(time / clock.Duration, 0, 1) : 0, index, count))
                : Number(name, fallback);
        }
        // Tracks come only from ParseTrack, which rejects empty arrays, so keyframes[0] exists.
        IReadOnlyList<IntroKeyframe> keyframes = track.Keyframes;
        bool zoom = name.Equals("zoom", StringComparison.OrdinalIgnoreCase);
        double first = TimeOf(keyframes[0]);
        // Before or at the first keyframe, the first value holds.
        if (time <= first)
        {
            return keyframes[0].Value;
        }
        // Finds the first keyframe later than time and interpolates over the segment from the
        // keyframe before it. The ease of the later keyframe shapes that segment.
        for (int k = 1; k < keyframes.Count; k++)
        {
            double end = TimeOf(keyframes[k]);
            if (time < end)
            {
                double start = TimeOf(keyframes[k - 1]);
                // Guards against a zero-length segment, where the fraction would divide by zero.
                double fraction = end > start ? (time - start) / (end - start) : 1;
                double eased = IntroEasing.Apply(keyframes[k].Ease, fraction);
                if (zoom)
                {
                    // zoom interpolates in log space: perceptual-even slow push-ins.
                    double a = Math.Log(Math.Max(0.0001, keyframes[k - 1].Value));
                    double b = Math.Log(Math.Max(0.0001, keyframes[k].Value));
                    return Math.Exp(a + ((b - a) * eased));
                }
                // Linear interpolation: values 0 to 10 at eased 0.3 give 3.
                return keyframes[k - 1].Value + ((keyframes[k].Value - keyframes[k - 1].Value) * eased);
            }
        }
        // Past the last keyframe, the last value holds.
        return keyframes[^1].Value;
    }

    /// <summary>Parse + validate one layer object. <paramref name="path"/> is like layers[2] for diagnostics; <paramref name="palette"/> resolves colour references.</summary>
    public static IntroLayer? Parse(JsonObject node, string path, IReadOnlyDictionary<string, uint> palette,
        List<string> errors, List<string> warnings, int depth = 0)
    {
        string? kindName = IntroStyle.ReadString(node, "kind");
        // Enum.TryParse also accepts numeric strings such as "7". IsDefined rejects numbers that
        // match no member.
        if (kindName is null || !Enum.TryParse(kindName, ignoreCase: true, out IntroLayerKind kind) || !Enum.IsDefined(kind))
        {
            string known = string.Join(", ", Enum.GetNames<IntroLayerKind>().Select((string name) => name.ToLowerInvariant()));
            errors.Add(path + ".kind must be one of: " + known + ".");
            return null;
        }
        // uniformFormulas uses ordinal keys, unlike the other dictionaries, because its keys are
        // built here from the "u:" prefix plus the uniform name.
        var numbers = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tracks = new Dictionary<string, IntroTrack>(StringComparer.OrdinalIgnoreCase);
        var colors = new List<string>();
        var uniformFormulas = new Dictionary<string, string>(StringComparer.Ordinal);
        var children = new List<IntroLayer>();
        var mask = new List<IntroLayer>();
        foreach ((string name, JsonNode? value) in node)
        {
            switch (name)
            {
                // The switch on name is case-sensitive. An array under "layers" or "mask" on a
                // non-group, or a non-array, falls to default and is warned about as not
                // understood.
                case "layers" or "mask" when value is JsonArray nested && kind == IntroLayerKind.Group:
                    if (depth + 1 >= MaximumGroupDepth)
                    {
                        errors.Add($"{path}.{name}: groups nest at most {MaximumGroupDepth} deep.");
                        break;
                    }
                    // Nested layers share the palette and the same error and warning lists. The
                    // name decides whether results go to children or to the mask.
                    ParseNested(nested, path + "." + name, palette, errors, warnings, depth + 1,
                        name == "layers" ? children : mask);
                    break;
                case "colors" when value is JsonArray array:
                    ParseColors(array, path, palette, colors, errors);
                    break;
                case "animate" when value is JsonObject animate:
                    ParseAnimate(kind, animate, path, tracks, errors, warnings);
                    break;
                // "uniforms" on any kind but Shader falls to default and becomes an
                // ignored-property warning.
                case "uniforms" when value is JsonObject uniforms && kind == IntroLayerKind.Shader:
                    ParseUniforms(uniforms, path, numbers, tracks, uniformFormulas, errors);
                    break;
                // Already consumed above; without this case it would be stored as text.
                case "kind":
                    break;
                default:
                    // Numbers, strings and booleans are stored. The registry then checks the
                    // stored value and may return a warning, never an error.
                    if (value is JsonValue scalar)
                    {
                        switch (scalar.GetValueKind())
                        {
                            case System.Text.Json.JsonValueKind.Number:
                                numbers[name] = scalar.GetValue<double>();
                                break;
                            case System.Text.Json.JsonValueKind.String:
                                texts[name] = scalar.GetValue<string>();
                                break;
                            case System.Text.Json.JsonValueKind.True:
                            case System.Text.Json.JsonValueKind.False:
                                numbers[name] = scalar.GetValue<bool>() ? 1 : 0;
                                break;
                        }
                        string? finite = IntroPropertyRegistry.Check(kind, name,
                            new IntroScalar(numbers.TryGetValue(name, out double number) ? number : null,
                                texts.GetValueOrDefault(name)), path);
                        if (finite is not null)
                        {
                            warnings.Add(finite);
                        }
                        break;
                    }

                    // Reached for objects, arrays and JSON nulls under names the cases above don't
                    // take.
                    warnings.Add(path + "." + name + " is not understood and is ignored.");
                    break;
            }
        }
        // Runs after the loop because it reads the finished texts dictionary.
        ValidateReferences(kind, texts, path, palette, errors);

        var layer = new IntroLayer(kind, numbers, texts, tracks, colors) { Children = children, Mask = mask };
        // An empty group is still returned; it only draws nothing.
        if (kind == IntroLayerKind.Group && children.Count == 0)
        {
            warnings.Add(path + ": a group needs \"layers\"; it draws nothing.");
        }
        // Formulas must compile before ValidateKind. ValidateShader uses HasTrack, which looks at
        // _expressions, so a uniform set by a formula would otherwise be reported as unset.
        layer.CompileFormulas(texts, uniformFormulas, path, errors, warnings);
        layer.ValidateKind(path, errors, warnings);
        return layer;
    }

    /// <summary>
    /// Compile the formulas after the whole layer has been read: a string given for an animatable number property, and every
    /// <c>"uniforms"."name"</c> formula, which is stored under <c>u:name</c>.
    /// </summary>
    private void CompileFormulas(Dictionary<string, string> texts, Dictionary<string, string> uniformFormulas,
        string path, List<string> errors, List<string> warnings)
    {
        IntroLayerKind kind = Kind;
        // Only strings under registry properties of Number type are treated as formulas. Colour
        // names, slots and other texts stay plain. The raw string also stays in texts.
        foreach ((string name, string formula) in texts)
        {
            IntroProperty? property = IntroPropertyRegistry.Find(kind, name);
            if (property is not null && property.Type == IntroPropertyType.Number)
            {
                // No expression is stored, and the property has no number either, so Value returns
                // the caller's fallback.
                if (!property.Animatable)
                {
                    warnings.Add(path + "." + name + " can't be a formula on " + kind.ToString().ToLowerInvariant()
                        + " layers; give a number.");
                    continue;
                }
                // A formula that fails to compile is an error, not a warning.
                IntroExpression? expression = IntroExpression.TryParse(formula, out string? compileError);
                if (expression is null)
                {
                    errors.Add(path + "." + name + " \"" + formula + "\": " + compileError + ".");
                    continue;
                }
                _expressions[name] = expression;
            }
        }
        // Uniform formulas skip the registry check. The error message strips "u:" to show the name
        // as written under "uniforms".
        foreach ((string name, string formula) in uniformFormulas)
        {
            IntroExpression? expression = IntroExpression.TryParse(formula, out string? compileError);
            if (expression is null)
            {
                errors.Add(path + ".uniforms." + name[UniformPrefix.Length..] + " \"" + formula + "\": " + compileError + ".");
                continue;
            }
            _expressions[name] = expression;
        }
    }

    /// <summary>
    /// Paths carry the JSON index, for example layers[2].mask[0]. Items that aren't objects, and
    /// layers Parse returns as null, are left out, so list positions can differ from JSON
    /// positions.
    /// </summary>
    private static void ParseNested(JsonArray nodes, string path, IReadOnlyDictionary<string, uint> palette,
        List<string> errors, List<string> warnings, int depth, List<IntroLayer> into)
    {
        for (int i = 0; i < nodes.Count; i++)
        {
            if (nodes[i] is not JsonObject child)
            {
                errors.Add($"{path}[{i}] must be an object.");
                continue;
            }
            IntroLayer? parsed = Parse(child, $"{path}[{i}]", palette, errors, warnings, depth);
            if (parsed is not null)
            {
                into.Add(parsed);
            }
        }
    }

    /// <summary>
    /// Shader uniforms as property-shaped values: a number → <c>u:&lt;name&gt;</c> scalar, a keyframe array → a track under
    /// <c>u:&lt;name&gt;</c>, a string → a formula under <c>u:&lt;name&gt;</c>.
    /// </summary>
    private static void ParseUniforms(JsonObject uniforms, string path, Dictionary<string, double> numbers,
        Dictionary<string, IntroTrack> tracks, Dictionary<string, string> formulas, List<string> errors)
    {
        // Numbers and strings are handled directly. Anything else goes to ParseTrack, which
        // reports an error unless it is a non-empty keyframe array.
        foreach ((string name, JsonNode? value) in uniforms)
        {
            string key = UniformPrefix + name;
            if (value is JsonValue scalar && scalar.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            {
                numbers[key] = scalar.GetValue<double>();
            }
            else if (value is JsonValue text && text.GetValueKind() == System.Text.Json.JsonValueKind.String)
            {
                formulas[key] = text.GetValue<string>();
            }
            else if (ParseTrack(value, path + ".uniforms." + name, errors) is IntroTrack track)
            {
                tracks[key] = track;
            }
        }
    }

    /// <summary>
    /// Only Shader and Image layers need checks beyond parsing. An image's bitmap is loaded here,
    /// during parsing.
    /// </summary>
    private void ValidateKind(string path, List<string> errors, List<string> warnings)
    {
        switch (Kind)
        {
            case IntroLayerKind.Shader:
                ValidateShader(path, errors, warnings);
                break;
            case IntroLayerKind.Image:
                // Passes both the "src" and "data" texts. A null result becomes an error carrying
                // the loader's message.
                Image = IntroImages.Load(Text("src"), Text("data"), out string? imageError);
                if (Image is null)
                {
                    errors.Add(path + ": " + imageError);
                }
                break;
        }
    }

    /// <summary>A compiled <c>image</c> layer's bitmap, or null when it didn't resolve.</summary>
    public SKImage? Image { get; private set; }

    /// <summary>SkSL compile + uniform contract: a shader layer ships a <c>sksl</c> text; its custom uniforms must be floats,
    /// declared uniforms left unset and <c>uniforms</c> entries not declared are warned about.</summary>
    private void ValidateShader(string path, List<string> errors, List<string> warnings)
    {
        string? sksl = Text("sksl");
        if (sksl is null || sksl.Length <= 0)
        {
            errors.Add(path + ": a shader layer needs \"sksl\": SkSL with half4 main(float2 xy) (see the guide).");
            return;
        }
        // Longer SkSL is rejected before it is compiled.
        if (sksl.Length > 12000)
        {
            errors.Add($"{path}.sksl is longer than {12000} characters.");
            return;
        }
        SKRuntimeEffect? effect = IntroShaderCompiler.Compile(sksl, out string? compileError);
        if (effect is null)
        {
            errors.Add(path + ".sksl doesn't compile: " + compileError?.Trim());
            return;
        }
        // Each declared custom uniform is checked. A non-float one is an error, because "uniforms"
        // can only feed floats. An unset float is a warning, and its value stays 0.
        IReadOnlyList<string> declared = IntroShaderCompiler.CustomUniforms(effect);
        foreach (string uniform in declared)
        {
            if (!IntroShaderCompiler.IsFloatUniform(effect, uniform))
            {
                errors.Add(path + ".sksl: uniform " + uniform + " must be a float (only float uniforms can be set from \"uniforms\").");
            }
            else if (!_numbers.ContainsKey(UniformPrefix + uniform) && !HasTrack(UniformPrefix + uniform))
            {
                warnings.Add(path + ".sksl declares uniform " + uniform + " but \"uniforms\" doesn't set it; it stays 0.");
            }
        }
        // Covers every "u:" key set as a number, track or formula. Distinct keeps a name from
        // being warned about twice when it appears in more than one place.
        foreach (string key in _numbers.Keys.Concat(TrackNames).Where((string key) => key.StartsWith(UniformPrefix, StringComparison.Ordinal)).Distinct())
        {
            if (!declared.Contains(key[UniformPrefix.Length..]))
            {
                warnings.Add(path + ".uniforms." + key[UniformPrefix.Length..] + " isn't declared in the sksl and is ignored.");
            }
        }
    }

    private static void ParseColors(JsonArray array, string path, IReadOnlyDictionary<string, uint> palette, List<string> colors, List<string> errors)
    {
        foreach (JsonNode? item in array)
        {
            // Items that aren't strings become null. Each bad item adds its own error and is
            // skipped.
            string? value = item is JsonValue scalar && scalar.GetValueKind() == System.Text.Json.JsonValueKind.String ? scalar.GetValue<string>() : null;
            if (value is null || !IntroColor.IsValidReference(value, palette))
            {
                errors.Add(path + ".colors entries must be palette names or #hex colours.");
                continue;
            }
            colors.Add(value);
        }
    }

    private static void ParseAnimate(IntroLayerKind kind, JsonObject animate, string path,
        Dictionary<string, IntroTrack> tracks, List<string> errors, List<string> warnings)
    {
        foreach ((string property, JsonNode? node) in animate)
        {
            // The registry vets each animated property. Any message it returns means the property
            // is skipped with a warning.
            string? animatable = IntroPropertyRegistry.CheckAnimatable(kind, property, path);
            if (animatable is not null)
            {
                warnings.Add(animatable);
                continue;
            }
            // An invalid track has already added an error; the property simply gets no track.
            IntroTrack? track = ParseTrack(node, path + ".animate." + property, errors);
            if (track is not null)
            {
                tracks[property] = track;
            }
        }
    }

    private static void ValidateReferences(IntroLayerKind kind, Dictionary<string, string> texts, string path,
        IReadOnlyDictionary<string, uint> palette, List<string> errors)
    {
        // Colour-valued text keys. "gradient" is allowed on every kind and "none" only on shapes;
        // anything else must resolve against the palette or be a hex colour.
        string[] colorKeys =
        {
            "color", "fill", "stroke", "glowColor", "glowColor2", "outlineColor", "keywordColor", "shadowColor",
            "edgeColor", "underlineColor", "ink",
        };
        foreach (string key in colorKeys)
        {
            if (texts.TryGetValue(key, out string? value) && !string.Equals(value, "gradient", StringComparison.OrdinalIgnoreCase)
                && !(kind == IntroLayerKind.Shape && string.Equals(value, "none", StringComparison.OrdinalIgnoreCase))
                && !IntroColor.IsValidReference(value, palette))
            {
                errors.Add($"{path}.{key} '{value}' is not a palette name or #hex colour.");
            }
        }
        // Text layers need a source: either a slot or literal text.
        if (kind == IntroLayerKind.Text && !texts.ContainsKey("slot") && !texts.ContainsKey("text"))
        {
            errors.Add(path + ": a text layer needs \"slot\" (headline, subtitle, kicker) or a literal \"text\".");
        }
        // A path shape's "d" text is checked even when it is absent, in which case null is passed.
        if (kind == IntroLayerKind.Shape && string.Equals(texts.GetValueOrDefault("shape"), "path", StringComparison.OrdinalIgnoreCase))
        {
            string? pathError = IntroShapePaths.Check(texts.GetValueOrDefault("d"));
            if (pathError is not null)
            {
                errors.Add(path + ".d: " + pathError);
            }
        }
    }

    private static IntroTrack? ParseTrack(JsonNode? node, string path, List<string> errors)
    {
        // Anything but a non-empty array is an error.
        if (node is not JsonArray array || array.Count == 0)
        {
            errors.Add(path + " must be a non-empty array of keyframes [time, value, ease?].");
            return null;
        }
        if (array.Count > 32)
        {
            errors.Add($"{path} has more than {32} keyframes.");
            return null;
        }
        var keyframes = new List<IntroKeyframe>(array.Count);
        foreach (JsonNode? item in array)
        {
            JsonNode? timeNode;
            JsonNode? valueNode;
            JsonNode? easeNode;
            // Two keyframe forms are accepted: a tuple [t, v, ease?] or an object {t, v, ease}.
            // Any other shape leaves all nodes null and fails the next check.
            if (item is JsonArray tuple && tuple.Count is 2 or 3)
            {
                timeNode = tuple[0];
                valueNode = tuple[1];
                easeNode = tuple.Count == 3 ? tuple[2] : null;
            }
            else if (item is JsonObject keyframe)
            {
                timeNode = keyframe["t"];
                valueNode = keyframe["v"];
                easeNode = keyframe["ease"];
            }
            else
            {
                timeNode = null;
                valueNode = null;
                easeNode = null;
            }
            // A single malformed keyframe rejects the whole track.
            if (!IntroAnchor.TryParse(timeNode, out IntroAnchor time) || valueNode is not JsonValue valueScalar
                || valueScalar.GetValueKind() != System.Text.Json.JsonValueKind.Number)
            {
                errors.Add(path + ": each keyframe is [time, value, ease?] where time is seconds or \"in:0..1\" / \"hold:0..1\" / \"out:0..1\".");
                return null;
            }
            // A missing ease, or one that isn't a string, defaults to outCubic. An unknown ease
            // name rejects the track.
            string easeName = easeNode is JsonValue easeScalar && easeScalar.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? easeScalar.GetValue<string>()
                : "outCubic";
            if (!IntroEasing.TryParse(easeName, out IntroEase ease))
            {
                errors.Add($"{path}: unknown ease '{easeName}'. Use one of: {string.Join(", ", IntroEasing.Names)}.");
                return null;
            }
            // Keyframes keep their given order; no sorting happens here.
            keyframes.Add(new IntroKeyframe(time, valueScalar.GetValue<double>(), ease));
        }
        return new IntroTrack(keyframes);
    }
}
