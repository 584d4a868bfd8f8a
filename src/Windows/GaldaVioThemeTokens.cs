/*
 * Defines the theme token vocabulary, built-in light and dark palettes, and the color math that
 * turns a partial variant into a full one. Complete first checks the five required tokens. It then
 * fills each absent token by mixing the panel, text and accent colors. Contrast-critical tokens
 * are pushed toward text, white or black until their WCAG ratio against a background is met.
 * Default stores a fallback only for absent tokens, while Get reads one without storing it, and
 * the order of these steps matters because later tokens read earlier results. TryParseHex is the
 * only accepted color syntax for theme files and literals.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GaldaVio.Windows;

/// <summary>
/// Single source of truth for theme token names, defaults, validation and WCAG audit.
/// </summary>
internal static partial class GaldaVioThemeTokens
{
    public const string Schema = "galdavio-theme/1";
    public static IReadOnlyList<string> Names { get; } =
    [
        "appSurface", "panelSurface", "stageSurface", "controlSurface", "hoverSurface", "selectedTint",
        "border", "controlBorder", "textPrimary", "textSecondary", "textDisabled", "accent", "accentHover",
        "accentText", "accentIndicator", "focusRing", "success", "warning", "danger", "checkerLight", "checkerDark",
        "trackVideo", "trackVideoClip", "trackVideoLane", "trackZoom", "trackZoomLane", "trackEffect", "trackEffectLane",
        "trackShortcutLane", "trackShortcutText"
    ];
    /// <summary>
    /// Complete throws FormatException unless all five are present; every other token can be
    /// derived from them.
    /// </summary>
    public static IReadOnlyList<string> Required { get; } =
        ["appSurface", "panelSurface", "stageSurface", "textPrimary", "accent"];
    /// <summary>
    /// Parsed once at type initialization through Hex, with ordinal keys like the variant maps.
    /// </summary>
    public static IReadOnlyDictionary<string, Color> DefaultLight { get; } = ParseHexMap(new()
    {
        ["appSurface"] = "#F2F3F7", ["panelSurface"] = "#FFFFFF", ["stageSurface"] = "#E6E8EF",
        ["controlSurface"] = "#F3F4F8", ["hoverSurface"] = "#E7E9F2", ["selectedTint"] = "#EEE8FF",
        ["border"] = "#D1D5E1", ["controlBorder"] = "#737B8E", ["textPrimary"] = "#171A24", ["textSecondary"] = "#566075",
        ["textDisabled"] = "#737C8D", ["accent"] = "#6133E5", ["accentHover"] = "#5424BD", ["accentText"] = "#FFFFFF",
        ["accentIndicator"] = "#6236CD", ["focusRing"] = "#5424BD", ["success"] = "#13734E", ["warning"] = "#855600",
        ["danger"] = "#AF203B", ["checkerLight"] = "#FFFFFF", ["checkerDark"] = "#E6E8EF",
        ["trackVideo"] = "#865C10", ["trackVideoClip"] = "#FFF1D6", ["trackVideoLane"] = "#FBF7EE",
        ["trackZoom"] = "#6A43B8", ["trackZoomLane"] = "#EEE7FF",
        ["trackEffect"] = "#237769", ["trackEffectLane"] = "#DDF4EF",
        ["trackShortcutLane"] = "#EEE7FF", ["trackShortcutText"] = "#FFFFFF"
    });
    public static IReadOnlyDictionary<string, Color> DefaultDark { get; } = ParseHexMap(new()
    {
        ["appSurface"] = "#0B0C10", ["panelSurface"] = "#14161D", ["stageSurface"] = "#08090D",
        ["controlSurface"] = "#1E212B", ["hoverSurface"] = "#292D3A", ["selectedTint"] = "#29213E",
        ["border"] = "#343846", ["controlBorder"] = "#737D92", ["textPrimary"] = "#F5F6FA", ["textSecondary"] = "#AEB5C6",
        ["textDisabled"] = "#798296", ["accent"] = "#663DF0", ["accentHover"] = "#7657F4", ["accentText"] = "#FFFFFF",
        ["accentIndicator"] = "#A78BFA", ["focusRing"] = "#C4B5FD", ["success"] = "#59D69D", ["warning"] = "#F4BD58",
        ["danger"] = "#FF818A", ["checkerLight"] = "#1E212B", ["checkerDark"] = "#14161D",
        ["trackVideo"] = "#FFC233", ["trackVideoClip"] = "#805C0B", ["trackVideoLane"] = "#362B19",
        ["trackZoom"] = "#A78BFA", ["trackZoomLane"] = "#2A2340",
        ["trackEffect"] = "#59C8B5", ["trackEffectLane"] = "#183331",
        ["trackShortcutLane"] = "#211942", ["trackShortcutText"] = "#211942"
    });

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColorPattern();

    /// <summary>
    /// Accepts exactly '#' plus six hex digits and always yields an opaque color, e.g. "#6133E5"
    /// gives R 97, G 51, B 229; three-digit or alpha forms fail.
    /// </summary>
    public static bool TryParseHex(string? value, out Color color)
    {
        color = Color.Empty;
        if (value is null || !HexColorPattern().IsMatch(value)) return false;
        var rgb = int.Parse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Shift binds tighter than &, so each channel is (rgb >> n) & 255.
        color = Color.FromArgb(255, rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255);
        return true;
    }

    /// <summary>Completes a mode variant: fills derived tokens, then pushes the
    /// contrast-critical ones until the WCAG thresholds hold.</summary>
    public static Dictionary<string, Color> Complete(IReadOnlyDictionary<string, Color> source, bool dark)
    {
        ArgumentNullException.ThrowIfNull(source);
        foreach (var name in Required)
            if (!source.ContainsKey(name))
                throw new System.FormatException($"Theme variant is missing required token '{name}'.");
        // Works on a copy, so the caller's map is not modified.
        var t = new Dictionary<string, Color>(source, StringComparer.Ordinal);
        // Base colors are captured before any filling; later derivations mix from these originals.
        var panel = t["panelSurface"]; var text = t["textPrimary"]; var accent = t["accent"];
        var extreme = dark ? Color.White : Color.Black;
        // Default only fills tokens the theme omitted, whereas the tokens assigned through Push
        // below are adjusted even when the theme supplied them.
        Default(t, "controlSurface", () => Mix(panel, text, dark ? 0.07 : 0.045));
        Default(t, "hoverSurface", () => Mix(panel, text, dark ? 0.13 : 0.09));
        Default(t, "selectedTint", () => Mix(panel, accent, dark ? 0.22 : 0.12));
        Default(t, "border", () => Mix(panel, text, dark ? 0.18 : 0.16));
        // Supplied or derived, each is moved toward textPrimary until it reaches its ratio against
        // the panel: 3.0 for control borders, 4.5 for secondary text, 2.8 for disabled text.
        t["controlBorder"] = Push(Get(t, "controlBorder", () => Mix(panel, text, 0.42)), panel, 3.0, text);
        t["textSecondary"] = Push(Get(t, "textSecondary", () => Mix(text, panel, 0.35)), panel, 4.5, text);
        t["textDisabled"] = Push(Get(t, "textDisabled", () => Mix(text, panel, 0.52)), panel, 2.8, text);
        // White wins ties against the near-black #111111.
        Default(t, "accentText", () =>
            Contrast(Color.White, accent) >= Contrast(Color.FromArgb(17, 17, 17), accent)
                ? Color.White : Color.FromArgb(17, 17, 17));
        Default(t, "accentHover", () => Mix(accent, extreme, 0.12));
        // The indicator is pushed against the panel and then against selectedTint, which is why
        // selectedTint is defaulted earlier.
        var indicator = Push(Get(t, "accentIndicator", () => accent), panel, 3.0, extreme);
        indicator = Push(indicator, t["selectedTint"], 3.0, extreme);
        t["accentIndicator"] = indicator;
        // Derived from the final indicator, so it must follow it.
        t["focusRing"] = Push(Get(t, "focusRing", () => Mix(indicator, text, 0.15)), panel, 3.0, extreme);
        // Status and checker tokens read the filled controlSurface, and track tokens read
        // accentIndicator, so both run last.
        CompleteStatusAndChecker(t, dark);
        CompleteTracks(t, dark);
        return t;
    }

    /// <summary>
    /// Fills status and checker defaults only; supplied values are kept without any contrast push.
    /// </summary>
    private static void CompleteStatusAndChecker(Dictionary<string, Color> t, bool dark)
    {
        Default(t, "success", () => Hex(dark ? "#59D69D" : "#13734E"));
        Default(t, "warning", () => Hex(dark ? "#F4BD58" : "#855600"));
        Default(t, "danger", () => Hex(dark ? "#FF818A" : "#AF203B"));
        Default(t, "checkerLight", () => dark ? t["controlSurface"] : Color.White);
        Default(t, "checkerDark", () => dark ? t["panelSurface"] : t["stageSurface"]);
    }

    private static void CompleteTracks(Dictionary<string, Color> t, bool dark)
    {
        var panel = t["panelSurface"]; var extreme = dark ? Color.White : Color.Black;
        // Base hues are read or defaulted without being stored; they are stored only after the
        // push below.
        var video = Get(t, "trackVideo", () => Hex(dark ? "#FFC233" : "#865C10"));
        var zoom = Get(t, "trackZoom", () => t["accentIndicator"]);
        var effect = Get(t, "trackEffect", () => Hex(dark ? "#59C8B5" : "#237769"));
        // Lanes are mixed from the unadjusted hues first, then each hue is pushed against its own
        // lane.
        Default(t, "trackVideoLane", () => Mix(panel, video, dark ? 0.16 : 0.07));
        Default(t, "trackVideoClip", () => Mix(panel, video, dark ? 0.42 : 0.20));
        Default(t, "trackZoomLane", () => Mix(panel, zoom, dark ? 0.18 : 0.12));
        Default(t, "trackEffectLane", () => Mix(panel, effect, dark ? 0.16 : 0.14));
        Default(t, "trackShortcutLane", () => Mix(panel, zoom, dark ? 0.22 : 0.12));
        t["trackVideo"] = Push(video, t["trackVideoLane"], 3.0, extreme);
        t["trackZoom"] = Push(zoom, t["trackZoomLane"], 3.0, extreme);
        t["trackEffect"] = Push(effect, t["trackEffectLane"], 3.0, extreme);
        // Uses white unless the lane color contrasts more with the pushed zoom hue; ties go to
        // white.
        Default(t, "trackShortcutText", () =>
            Contrast(Color.White, t["trackZoom"]) >= Contrast(t["trackShortcutLane"], t["trackZoom"])
                ? Color.White : t["trackShortcutLane"]);
    }

    /// <summary>
    /// Tries mixes of the original color toward the target in 2% steps starting at 0%, and returns
    /// the first that meets the ratio; if none does, step 50 returns toward itself. A color already
    /// at the ratio is returned unchanged.
    /// </summary>
    private static Color Push(Color color, Color against, double target, Color toward)
    {
        var current = color;
        for (var step = 0; step <= 50 && Contrast(current, against) < target; step++)
            current = Mix(color, toward, step * 0.02);
        return current;
    }

    public static double Contrast(Color first, Color second)
    {
        var a = RelativeLuminance(first); var b = RelativeLuminance(second);
        // WCAG contrast ratio from 1 to 21, e.g. white on black gives (1 + 0.05) / (0 + 0.05) =
        // 21; argument order does not matter.
        return (System.Math.Max(a, b) + 0.05) / (System.Math.Min(a, b) + 0.05);
    }

    public static double RelativeLuminance(Color color)
    {
        static double Channel(int value)
        {
            var normal = value / 255.0;
            // sRGB channel linearization, applied before the luminance weights.
            return normal <= 0.04045 ? normal / 12.92 : System.Math.Pow((normal + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }

    public static Color Mix(Color from, Color to, double amount)
    {
        // Per-channel linear interpolation rounded to even, e.g. white to black at 0.5 gives
        // 127.5, which rounds to 128; alpha is always 255.
        static int Lerp(int a, int b, double t) => (int)System.Math.Round(a + (b - a) * t, System.MidpointRounding.ToEven);
        return Color.FromArgb(255, Lerp(from.R, to.R, amount), Lerp(from.G, to.G, amount), Lerp(from.B, to.B, amount));
    }

    /// <summary>
    /// Returns the stored value or the fallback, without storing the fallback.
    /// </summary>
    private static Color Get(Dictionary<string, Color> tokens, string name, System.Func<Color> fallback)
        => tokens.TryGetValue(name, out var value) ? value : fallback();

    private static void Default(Dictionary<string, Color> tokens, string name, System.Func<Color> fallback)
    {
        // The fallback runs only when the token is absent, and its result is stored.
        if (!tokens.ContainsKey(name)) tokens[name] = fallback();
    }

    /// <summary>
    /// Used for built-in literals, where a malformed value throws instead of returning false.
    /// </summary>
    private static Color Hex(string value)
        => TryParseHex(value, out var color) ? color : throw new System.FormatException($"'{value}' is not a #RRGGBB color.");

    private static Dictionary<string, Color> ParseHexMap(Dictionary<string, string> values)
        => values.ToDictionary(pair => pair.Key, pair => Hex(pair.Value), System.StringComparer.Ordinal);
}
