/*
 * Defines the built-in text effect presets and the catalog that lists them. Each preset is a style
 * record with a font fallback list, gradient fills and an ordered stack of layers. `Resolve` finds
 * a catalog entry by id. `Apply` builds an adjusted copy of a preset's style from user parameters
 * using `with`, so the preset objects shared by every caller are never changed. `OverflowEm` uses
 * both methods to estimate how far the effect extends past the plain text bounds, so callers can
 * size the area they draw into.
 */
using SkiaSharp;

namespace GaldaVio.Core;

internal static class TextEffectPresets
{
    /// <summary>
    /// Each id is used by exactly one entry in `All`. `Resolve` matches ids ignoring case.
    /// </summary>
    public const string HalloweenId = "halloween";
    public const string CloudId = "cloud";
    public const string PinkGlossId = "pink-gloss";
    public const string NeonId = "neon";
    public const string NeonPinkId = "neon-pink";
    public const string StickerId = "sticker";
    public const string OutlineId = "outline";
    public const string LiftId = "lift";
    public const string EchoId = "echo";
    public const string GlitchId = "glitch";
    public const string GradientId = "gradient";
    public const string PictureId = "picture";
    public const string BlockId = "block-3d";
    public const string OffsetId = "offset";
    public const string ArcId = "arc";
    public const string WaveId = "wave";

    /// <summary>
    /// Halloween has two fills plus a separate `ShortWordFill`; `Apply` drops both as soon as any
    /// fill color is overridden. Only layers marked `Accent` (here the extrusion) take the user's
    /// accent color.
    /// </summary>
    public static TextEffectStyle Halloween { get; } = new()
    {
        FontFamilies = ["asset:YoungSerif-Regular.ttf", "Georgia:bold", "asset:Junicode-Bold.ttf"],
        Embolden = true,
        Fills = [new TextEffectGradient(0xFFFFF35A, 0xFFFF7000), new TextEffectGradient(0xFFE8FF5A, 0xFF2A9A1C)],
        ShortWordFill = new TextEffectGradient(0xFFE6A6FF, 0xFF8030D0),
        Layers =
        [
            new TextEffectShadowLayer(0.10f, 0.16f, 0.07f, 0xA0000000, 0.0f),
            new TextEffectExtrusionLayer(0.13f, 52f, 0.42f, 0.20f, 0x00000000, 0.025f, 0xFF140800, 0x70FFFFFF) { Accent = true },
            new TextEffectStrokeLayer(0.030f, 0xFF1A0A02, false),
            new TextEffectFillLayer(),
            new TextEffectGrainLayer(0.22f),
            new TextEffectBevelLayer(0.05f, 0x60FFFFFF, 0x50401000),
            new TextEffectStrokeLayer(0.018f, 0x90401800, true),
        ],
    };

    /// <summary>
    /// `uint.MaxValue` is 0xFFFFFFFF, so both gradient ends are the same fully opaque color.
    /// `Apply` leaves the blob layer as it is, so intensity does not resize it.
    /// </summary>
    public static TextEffectStyle Cloud { get; } = new()
    {
        FontFamilies = ["Segoe Print:bold", "Ink Free", "Comic Sans MS:bold", "asset:Poppins-Bold.ttf"],
        Fills = [new TextEffectGradient(uint.MaxValue, uint.MaxValue)],
        Layers =
        [
            new TextEffectGlowLayer(0.16f, 0x90FFFFFF, 0.16f, false),
            new TextEffectStrokeLayer(0.035f, 0xFFDCE5F0, false) { Accent = true },
            new TextEffectFillLayer(),
            new TextEffectBlobLayer(0.062f, 0.032f, uint.MaxValue, 0xFFA9B9CE, 0.22f),
        ],
    };

    public static TextEffectStyle PinkGloss { get; } = new()
    {
        FontFamilies = ["Segoe Script:bold", "Segoe Print:bold", "Comic Sans MS:bold", "asset:Poppins-Bold.ttf"],
        Embolden = true,
        Fills = [new TextEffectGradient(0xFFFFF2FA, 0xFFFF5DB4)],
        Layers =
        [
            new TextEffectShadowLayer(0.06f, 0.14f, 0.10f, 0x90B0106A, 0.0f),
            new TextEffectExtrusionLayer(0.13f, 58f, 1.0f, 0.70f, 0xFFB8137E, 0.020f, 0xFF6E0646, 0x00000000) { Accent = true },
            new TextEffectStrokeLayer(0.070f, 0xFFF0228F, false) { Accent = true },
            new TextEffectFillLayer(),
            new TextEffectBevelLayer(0.07f, 0xD0FFFFFF, 0xA0D01E7E),
            new TextEffectGlossLayer(0.42f, 0xE0FFFFFF, 3),
        ],
    };

    /// <summary>
    /// Neon and NeonPink share one layer recipe and differ only in the tube and core colors passed
    /// to `NeonStyle`.
    /// </summary>
    public static TextEffectStyle Neon { get; } = NeonStyle(0xFF00E5FF, 0xFFE6FFFF);

    public static TextEffectStyle NeonPink { get; } = NeonStyle(0xFFFF2BB4, 0xFFFFE6F6);

    /// <summary>
    /// Keeps the low 24 color bits and replaces the top byte, which this code treats as alpha. For
    /// example, WithAlpha(0xFF00E5FF, 0x90) gives 0x9000E5FF.
    /// </summary>
    private static uint WithAlpha(uint bgra, uint alpha) => (bgra & 0x00FFFFFF) | (alpha << 24);

    /// <summary>
    /// Three glows shrink in radius as their alpha rises (0x90, then 0xD0, then the full tube
    /// color), followed by a tube stroke and a thin core stroke. The core stroke is not an accent
    /// layer, so an accent color recolors the glows and the tube but keeps the core.
    /// </summary>
    private static TextEffectStyle NeonStyle(uint tube, uint core) => new()
    {
        FontFamilies = ["asset:Oswald-Bold.ttf", "Impact", "Bahnschrift:bold", "Segoe UI Black", "Arial Black"],
        Fills = [new TextEffectGradient(tube, tube)],
        Layers =
        [
            new TextEffectGlowLayer(0.20f, WithAlpha(tube, 0x90), 0.10f, true) { Accent = true },
            new TextEffectGlowLayer(0.075f, WithAlpha(tube, 0xD0), 0.07f, true) { Accent = true },
            new TextEffectGlowLayer(0.022f, tube, 0.06f, true) { Accent = true },
            new TextEffectStrokeLayer(0.019f, tube, false) { Accent = true },
            new TextEffectStrokeLayer(0.007f, core, false),
        ],
    };

    /// <summary>
    /// The label layer is an accent layer, so the accent color recolors it through `Tint`. The
    /// shadow below it is not an accent layer, so it keeps its own color.
    /// </summary>
    public static TextEffectStyle Sticker { get; } = new()
    {
        FontFamilies = ["asset:Poppins-Bold.ttf", "Arial Rounded MT Bold", "Segoe UI Black"],
        Embolden = true,
        Fills = [new TextEffectGradient(uint.MaxValue, 0xFFFFE4F3)],
        Layers =
        [
            new TextEffectLabelLayer(0xFFFFD43B, 0.30f, 0.30f, 0.30f, -4f, 0xFF3A1458, 0.035f, 0xFF3A1458, 0.070f, 0.090f, true),
            new TextEffectShadowLayer(0.05f, 0.07f, 0.0f, 0xFF3A1458, 0.085f),
            new TextEffectStrokeLayer(0.085f, 0xFFFF2E93, false) { Accent = true },
            new TextEffectFillLayer(),
            new TextEffectBevelLayer(0.05f, 0x90FFFFFF, 0x60FF7AC0),
            new TextEffectGlossLayer(0.38f, 0xB0FFFFFF, 2),
        ],
    };

    /// <summary>
    /// One list instance is shared by every preset that names it, so it must not be changed.
    /// </summary>
    private static readonly IReadOnlyList<string> DisplayFonts = ["asset:Inter-Bold.ttf", "Segoe UI Black", "Arial Black"];

    /// <summary>
    /// No `Fills` are set, so the white default from `TextEffectStyle` applies. A knockout layer
    /// takes the place of the fill layer.
    /// </summary>
    public static TextEffectStyle Outline { get; } = new()
    {
        FontFamilies = DisplayFonts,
        Embolden = true,
        Layers = [new TextEffectStrokeLayer(0.040f, uint.MaxValue, false) { Accent = true }, new TextEffectKnockoutLayer()],
    };

    /// <summary>
    /// Both shadows have zero X offset and only the larger one is an accent layer. A user angle
    /// still turns both of them, because `AimShadow` runs for every shadow layer.
    /// </summary>
    public static TextEffectStyle Lift { get; } = new()
    {
        FontFamilies = DisplayFonts,
        Fills = [new TextEffectGradient(uint.MaxValue, 0xFFE6EAF0)],
        Layers = [new TextEffectShadowLayer(0.0f, 0.10f, 0.10f, 0x80000000, 0.0f) { Accent = true }, new TextEffectShadowLayer(0.0f, 0.020f, 0.012f, 0x60000000, 0.0f), new TextEffectFillLayer()],
    };

    /// <summary>
    /// `OverflowEm` reserves room for this layer's trail of copies using Spacing × Copies plus its
    /// stroke width.
    /// </summary>
    public static TextEffectStyle Echo { get; } = new()
    {
        FontFamilies = DisplayFonts,
        Embolden = true,
        Layers = [new TextEffectEchoLayer(5, 0.065f, 35f, 0xFFFF4D8D, 1.0f, 0.30f, 0f) { Accent = true }, new TextEffectFillLayer()],
    };

    /// <summary>
    /// `ApplyToLayer` never tints a split layer, so an accent color leaves its two colors
    /// unchanged. Only its offset, slice shift and angle react to the parameters.
    /// </summary>
    public static TextEffectStyle Glitch { get; } = new()
    {
        FontFamilies = ["Consolas:bold", "asset:Inter-Bold.ttf"],
        Embolden = true,
        Layers = [
            new TextEffectSplitLayer(0.035f, 0f, 0xFFFF1744, 0xFF00E5FF, 7, 0.05f),
            new TextEffectFillLayer(),
        ],
    };

    public static TextEffectStyle Gradient { get; } = new()
    {
        FontFamilies = DisplayFonts,
        Embolden = true,
        Fills = [new TextEffectGradient(0xFFFFD25A, 0xFFFF3D7F)],
        Layers = [
            new TextEffectGlowLayer(0.12f, 0x70FF5A6E, 0f, false) { Accent = true },
            new TextEffectFillLayer(),
            new TextEffectGlossLayer(0.30f, 0x50FFFFFF, 0),
        ],
    };

    /// <summary>
    /// The fill texture id can be replaced through `FillTextureId` in the parameters, or removed by
    /// passing an empty string.
    /// </summary>
    public static TextEffectStyle Picture { get; } = new()
    {
        FontFamilies = DisplayFonts,
        Embolden = true,
        FillTextureId = "brinolor-04",
        Layers = [
            new TextEffectShadowLayer(0f, 0.05f, 0.05f, 0x70000000, 0f),
            new TextEffectStrokeLayer(0.02f, uint.MaxValue, false) { Accent = true },
            new TextEffectFillLayer(),
        ],
    };

    /// <summary>
    /// `Apply` multiplies the extrusion depth by intensity, and a user angle replaces its 45°
    /// direction.
    /// </summary>
    public static TextEffectStyle Block { get; } = new()
    {
        FontFamilies = DisplayFonts,
        Embolden = true,
        Fills = [new TextEffectGradient(uint.MaxValue, 0xFFDCE6FF)],
        Layers = [
            new TextEffectShadowLayer(0.06f, 0.08f, 0.06f, 0x70000000, 0f),
            new TextEffectExtrusionLayer(0.16f, 45f, 0.8f, 0.42f, 0xFF2A6CF0, 0.010f, 0xFF0B1E4A, 0x00000000) { Accent = true },
            new TextEffectFillLayer(),
        ],
    };

    public static TextEffectStyle Offset { get; } = new()
    {
        FontFamilies = DisplayFonts,
        Embolden = true,
        Layers = [new TextEffectEchoLayer(1, 0.10f, 40f, 0xFFFFD43B, 1.0f, 1.0f, 0.04f) { Accent = true }, new TextEffectFillLayer()],
    };

    /// <summary>
    /// The warp adds |0.55| × 0.9 = 0.495 em to `OverflowEm`.
    /// </summary>
    public static TextEffectStyle Arc { get; } = new()
    {
        FontFamilies = DisplayFonts,
        Embolden = true,
        Fills = [new TextEffectGradient(0xFFFFE27A, 0xFFFF9F1C)],
        Warp = TextWarpKind.Arc,
        WarpAmount = 0.55f,
        Layers = [new TextEffectShadowLayer(0.03f, 0.06f, 0.04f, 0x80000000, 0f), new TextEffectStrokeLayer(0.04f, 0xFF3B1A00, false) { Accent = true }, new TextEffectFillLayer()],
    };

    public static TextEffectStyle Wave { get; } = new()
    {
        FontFamilies = DisplayFonts,
        Embolden = true,
        Fills = [new TextEffectGradient(0xFF7AF0FF, 0xFF2D6BFF)],
        Warp = TextWarpKind.Wave,
        WarpAmount = 0.5f,
        Layers = [new TextEffectStrokeLayer(0.035f, uint.MaxValue, false) { Accent = true }, new TextEffectFillLayer()],
    };

    /// <summary>
    /// `Resolve` scans this list in order and returns the first entry whose id matches.
    /// </summary>
    public static IReadOnlyList<TextEffectPreset> All { get; } =
    [
        new(HalloweenId, "Halloween", "Chunky spooky letters with a 3D extrusion", Halloween),
        new(CloudId, "Cloud", "Puffy skywriting cloud letters", Cloud),
        new(PinkGlossId, "Pink gloss", "Glossy pink bubble script with depth", PinkGloss),
        new(NeonId, "Neon", "Glowing cyan neon tube letters", Neon),
        new(NeonPinkId, "Neon pink", "Glowing hot pink neon tube letters", NeonPink),
        new(StickerId, "Sticker", "Bubbly outlined sticker on a slanted label", Sticker),
        new(OutlineId, "Outline", "Hollow outlined letters", Outline),
        new(LiftId, "Lift", "Letters lifted off the page by a soft shadow", Lift),
        new(EchoId, "Echo", "A trail of fading copies", Echo),
        new(GlitchId, "Glitch", "RGB split with sliced bands", Glitch),
        new(GradientId, "Gradient", "Warm gradient fill with a soft glow", Gradient),
        new(PictureId, "Picture", "Letters filled with a photo", Picture),
        new(BlockId, "Block 3D", "Solid 3D block extrusion", Block),
        new(OffsetId, "Offset", "Doubled text with an offset outline", Offset),
        new(ArcId, "Arc", "Bold letters bent along an arch", Arc),
        new(WaveId, "Wave", "Letters riding a wave", Wave),
    ];

    /// <summary>Applies the tool's settings to a preset style: intensity, angle and accent
    /// color per layer, plus warp, fill colors and fill texture. Parameters left null keep
    /// the preset's own values.</summary>
    public static TextEffectStyle Apply(TextEffectStyle style, TextEffectParameters? parameters)
    {
        // With no parameters the preset's own style instance is returned as it is.
        if (parameters is null)
        {
            return style;
        }

        // Every layer goes through `ApplyToLayer`, so intensity, angle and accent are applied to
        // the whole stack at once.
        TextEffectLayer[] layers = style.Layers.Select(layer => ApplyToLayer(layer, parameters)).ToArray();

        IReadOnlyList<TextEffectGradient> fills = style.Fills;
        TextEffectGradient? shortWords = style.ShortWordFill;
        // Setting either fill end replaces all preset fills with one gradient.
        if (parameters.FillBgra is not null || parameters.FillEndBgra is not null)
        {
            // A style with no fills starts from opaque white.
            TextEffectGradient current = fills.Count > 0 ? fills[0] : new TextEffectGradient(0xFFFFFFFF, 0xFFFFFFFF);
            // The bottom color falls back to the top override before the preset's own bottom. For
            // example, FillBgra = C alone gives a solid C→C gradient, while FillEndBgra = E alone
            // keeps the preset's top and sets E as the bottom.
            fills = [new TextEffectGradient(parameters.FillBgra ?? current.TopBgra, parameters.FillEndBgra ?? parameters.FillBgra ?? current.BottomBgra)];
            // The short-word gradient is dropped so the overridden color covers every word.
            shortWords = null;
        }

        // For `FillTextureId`, null keeps the preset texture, an empty string removes it, and any
        // other value replaces it.
        return style with
        {
            Layers = layers,
            Fills = fills,
            ShortWordFill = shortWords,
            Warp = parameters.Warp ?? style.Warp,
            WarpAmount = parameters.WarpAmount ?? style.WarpAmount,
            FillTextureId = parameters.FillTextureId is null ? style.FillTextureId : parameters.FillTextureId.Length == 0 ? null : parameters.FillTextureId,
        };
    }

    private static TextEffectLayer ApplyToLayer(TextEffectLayer layer, TextEffectParameters parameters)
    {
        // Intensity is held to 0.1–4, so 10 acts as 4 and 0 acts as 0.1.
        float k = Math.Clamp(parameters.Intensity, 0.1f, 4f);
        float? angle = parameters.AngleDegrees;
        uint? accent = parameters.AccentBgra;
        // Only accent layers are recolored, and only when an accent color is given. The accent
        // supplies the color bits while the layer keeps its own alpha, unless that alpha is zero,
        // in which case it becomes 0xFF. For example, a layer color 0x90FFFFFF with accent
        // 0xFF00E5FF gives 0x9000E5FF, and a layer color 0x00000000 gives 0xFF00E5FF.
        uint Tint(uint bgra) => layer.Accent && accent is { } a ? a & 0x00FFFFFF | ((bgra >> 24 == 0 ? 0xFFu : bgra >> 24) << 24) : bgra;
        // Inner strokes keep their width and only outer strokes scale. Layer types not listed
        // here, such as fill, grain, bevel, gloss, blob and knockout, pass through unchanged.
        return layer switch
        {
            TextEffectShadowLayer shadow => AimShadow(shadow, k, angle) with { Bgra = Tint(shadow.Bgra) },
            TextEffectExtrusionLayer extrusion => extrusion with { Depth = extrusion.Depth * k, AngleDegrees = angle ?? extrusion.AngleDegrees, Bgra = Tint(extrusion.Bgra) },
            TextEffectStrokeLayer stroke => stroke with { Width = stroke.Inner ? stroke.Width : stroke.Width * k, Bgra = Tint(stroke.Bgra) },
            TextEffectGlowLayer glow => glow with { Radius = glow.Radius * k, Bgra = Tint(glow.Bgra) },
            TextEffectEchoLayer echo => echo with { Spacing = echo.Spacing * k, AngleDegrees = angle ?? echo.AngleDegrees, Bgra = Tint(echo.Bgra) },
            TextEffectSplitLayer split => split with { Offset = split.Offset * k, SliceShift = split.SliceShift * k, AngleDegrees = angle ?? split.AngleDegrees },
            TextEffectLabelLayer label => label with { Bgra = Tint(label.Bgra) },
            _ => layer,
        };
    }

    private static TextEffectShadowLayer AimShadow(TextEffectShadowLayer shadow, float k, float? angle)
    {
        // The offsets are scaled by the clamped intensity before any rotation.
        float x = shadow.OffsetX * k;
        float y = shadow.OffsetY * k;
        // A given angle keeps the scaled offset length and points the offset along that angle. For
        // example, offset (0, 0.10) at 0° becomes (0.10, 0), while a shadow with zero offset stays
        // where it is.
        if (angle is { } degrees)
        {
            float length = MathF.Sqrt(x * x + y * y);
            float radians = degrees * MathF.PI / 180f;
            x = MathF.Cos(radians) * length;
            y = MathF.Sin(radians) * length;
        }

        // Blur and spread scale with intensity as well, so a stronger shadow is both farther away
        // and softer.
        return shadow with { OffsetX = x, OffsetY = y, Blur = shadow.Blur * k, Spread = shadow.Spread * k };
    }

    /// <summary>How far, in em, the effect reaches beyond the plain text bounds.</summary>
    public static double OverflowEm(TextAnnotation text)
    {
        // An unknown, null or empty id means no effect and no overflow.
        TextEffectPreset? preset = Resolve(text.EffectPresetId);
        if (preset is null)
        {
            return 0;
        }

        TextEffectStyle style = Apply(preset.Style, text.EffectParameters);
        // The base margin is 0.8 em times intensity, never less than 0.8. Intensity 2 gives 1.6
        // and 0.5 gives 0.8. This uses the raw intensity rather than the clamped one in
        // `ApplyToLayer`, so an intensity of 10 gives 8.0.
        double overflow = 0.8 * Math.Max(1.0, text.EffectParameters?.Intensity ?? 1.0f);
        foreach (TextEffectLayer layer in style.Layers)
        {
            if (layer is TextEffectEchoLayer echo)
            {
                // Echo trails can reach past the base margin: spacing times the number of copies
                // gives the farthest copy, plus its stroke width and 0.1 em of slack.
                overflow = Math.Max(overflow, echo.Spacing * echo.Copies + echo.StrokeWidth + 0.1);
            }
        }

        if (style.Warp != TextWarpKind.None)
        {
            // Warped text bends beyond its straight bounds, so a margin proportional to the warp
            // strength is added on top.
            overflow += Math.Abs(style.WarpAmount) * 0.9;
        }

        return overflow;
    }

    public static TextEffectPreset? Resolve(string? id)
    {
        // Both null and empty ids resolve to no preset.
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        foreach (TextEffectPreset preset in All)
        {
            // Case is ignored, so "NEON" resolves to the Neon preset.
            if (string.Equals(preset.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return preset;
            }
        }

        return null;
    }
}
