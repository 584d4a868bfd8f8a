/*
 * Keeps a lazily loaded, lock-guarded list of themes and tracks which one is active. The list is
 * built from JSON files in the bundled Assets/Themes folder and in the user folder, and the
 * built-in theme is always first. Parse turns one JSON document into a theme and hands palette
 * completion to GaldaVioThemeTokens. Load, AddDirectory and TryLoadFile feed files to Parse and
 * skip bad ones. Activate switches the active theme and pushes its icon settings. It re-applies
 * fonts through AppTypography only when a key built from theme id, font override, weight shift and
 * italic changes, and it posts refreshes to open windows. RefreshFontsIfIdle applies fonts only
 * when no window is open, and Reload drops the cached list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal static partial class GaldaVioThemeCatalog
{
    /// <summary>
    /// Serializes the lazy load in Themes against Reload clearing the cache.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Null until first read and again after Reload; Load rebuilds it on the next Themes access.
    /// </summary>
    private static IReadOnlyList<GaldaVioTheme>? s_themes;
    /// <summary>
    /// Id of the active theme; Active resolves it through Find, so an id that disappears after
    /// Reload falls back to BuiltIn.
    /// </summary>
    private static string s_activeId = "galdavio";
    public static GaldaVioTheme BuiltIn { get; } = new(
        "galdavio", "Torribex", "Inter", "Inter", EditorThemePalette.Light, EditorThemePalette.Dark, "built-in")
    { Group = "GaldaVio" };
    public const string DefaultThemeId = "galdavio";
    public static string UserThemeDirectory => Path.Combine(new AppPaths().LocalRoot, "Themes");

    public static IReadOnlyList<GaldaVioTheme> Themes
    {
        get { lock (Gate) return s_themes ??= Load(); }
    }

    public static GaldaVioTheme Active => Find(s_activeId) ?? BuiltIn;

    /// <summary>
    /// Matches ids case-insensitively; a blank or null id returns null without touching the list,
    /// while any other id triggers Load on first use.
    /// </summary>
    public static GaldaVioTheme? Find(string? id)
        => string.IsNullOrWhiteSpace(id)
            ? null
            : Themes.FirstOrDefault(theme => string.Equals(theme.Id, id, StringComparison.OrdinalIgnoreCase));

    public static void Activate(string? id, string? fontOverride = null,
        int weightShift = 0, bool italic = false)
    {
        // An unknown or blank id activates BuiltIn, so s_activeId ends up holding an id that
        // resolves.
        var theme = Find(id) ?? BuiltIn;
        s_activeId = theme.Id;
        // Every active theme, including the bundled one, owns the two icon aspects it
        // preselects; switching to one that names none restores the current default.
        GaldaVioIcons.Style = theme.IconStyle;
        GaldaVioIconSets.Use(theme.IconSet);
        // Each variant's indicator color becomes the duotone icon color for that background mode.
        GaldaVioIcons.DuotoneOnLight = theme.Light.IndicatorColor;
        GaldaVioIcons.DuotoneOnDark = theme.Dark.IndicatorColor;
        s_fontOverride = NormalizeFontOverride(fontOverride);
        // Clamped to -1..2, e.g. 5 becomes 2 and -3 becomes -1.
        s_weightShift = Math.Clamp(weightShift, -1, 2);
        s_italic = italic;
        // Fonts alone differing (a theme switch while a font override is in force)
        // must still re-apply; the key covers every input the helper sees.
        if (!string.Equals(s_appliedFontKey, FontKey(theme), StringComparison.Ordinal))
        {
            // The applied key is null before the first ApplyFonts; in that case no open-window
            // refresh is posted.
            var firstApply = s_appliedFontKey is null;
            ApplyFonts(theme);
            if (!firstApply) RefreshOpenWindowFonts();
        }
    }

    /// <summary>Posted, not sent: font re-application retakes sizing and rehandling
    /// locks and must not re-enter while a mode/theme/font change is mid-flight.</summary>
    private static void RefreshOpenWindowFonts()
    {
        System.Windows.Forms.Form[] forms;
        // Snapshots OpenForms into an array first; if reading the collection throws
        // InvalidOperationException, the refresh is abandoned.
        try { forms = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray(); }
        catch (System.InvalidOperationException) { return; }
        // Forms already disposed or without a window handle are skipped, since BeginInvoke needs a
        // handle.
        foreach (var form in forms)
            if (!form.IsDisposed && form.IsHandleCreated)
                try { form.BeginInvoke(new System.Action(() => AppTypography.RefreshControlFonts(form))); }
                catch (System.InvalidOperationException) { /* form closing concurrently */ }
    }

    private static string s_fontOverride = string.Empty;
    public static string FontOverride => s_fontOverride;

    /// <summary>
    /// Accepts only a family listed in AppTypography.InterfaceFontFamilies (case-insensitive) and
    /// returns the trimmed input; anything else yields an empty string, meaning no override.
    /// </summary>
    private static string NormalizeFontOverride(string? font)
        => string.IsNullOrWhiteSpace(font)
           || !AppTypography.InterfaceFontFamilies.Contains(font.Trim(), StringComparer.OrdinalIgnoreCase)
           ? string.Empty : font.Trim();

    /// <summary>
    /// E.g. the built-in theme with no override, shift 0 and upright text gives
    /// "galdavio||0|False"; any change to these four inputs changes the key.
    /// </summary>
    private static string FontKey(GaldaVioTheme theme)
        => string.Join('|', theme.Id, s_fontOverride, s_weightShift, s_italic);

    /// <summary>Applies theme fonts only when the app is idle (startup, or after the
    /// last window closes) — scaling factors must never change under a live, e.g.
    /// scaled-layout, control. Safe to call on any app activation.</summary>
    public static void RefreshFontsIfIdle()
    {
        // Nothing happens when the applied key already matches the active theme's key, or when any
        // form is open.
        if (!string.Equals(s_appliedFontKey, FontKey(Active), StringComparison.Ordinal)
            && System.Windows.Forms.Application.OpenForms.Count == 0)
            ApplyFonts(Active);
    }

    /// <summary>
    /// Key of the last ApplyFonts call; null until fonts are first applied.
    /// </summary>
    private static string? s_appliedFontKey;
    private static int s_weightShift;
    private static bool s_italic;

    private static void ApplyFonts(GaldaVioTheme theme)
    {
        // An override replaces both the body and display families; otherwise the theme's own pair
        // is used.
        if (s_fontOverride.Length > 0)
            AppTypography.ApplyThemeFonts(s_fontOverride, s_fontOverride, s_weightShift, s_italic);
        else
            AppTypography.ApplyThemeFonts(theme.BodyFont, theme.DisplayFont, s_weightShift, s_italic);
        // Recorded after applying, so Activate and RefreshFontsIfIdle can skip a repeat
        // application with identical inputs.
        s_appliedFontKey = FontKey(theme);
    }

    public static bool ConfigureAero(string? tint, int strength) => AeroGlass.Configure(tint, strength);

    public static void Reload()
    {
        // Only drops the cache; the next Themes, Find or Active access rereads both directories,
        // while the active id and applied fonts stay as they are.
        lock (Gate) s_themes = null;
    }

    /// <summary>
    /// A lowercase letter or digit followed by up to 39 more, dashes allowed, e.g. "ocean-2" passes
    /// while "-x" or "Ocean" fail.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,39}$")]
    private static partial Regex ThemeIdPattern();

    public static GaldaVioTheme Parse(string json, string source)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Throws FormatException when id is absent or not a string.
        var id = ReadString(root, "id");
        if (!ThemeIdPattern().IsMatch(id))
            throw new FormatException($"Theme id '{id}' must be 1-40 lowercase letters, digits or dashes.");
        var name = ReadString(root, "name").Trim();
        var body = "Inter"; var display = "Inter";
        // Without a font object both families stay Inter; inside one, a missing or null display
        // falls back to the resolved body rather than to Inter. A non-string value makes GetString
        // throw InvalidOperationException, which TryLoadFile treats as an unreadable file.
        if (root.TryGetProperty("font", out var font) && font.ValueKind == JsonValueKind.Object)
        {
            body = font.TryGetProperty("body", out var b) ? b.GetString() ?? body : body;
            display = font.TryGetProperty("display", out var d) ? d.GetString() ?? body : body;
        }
        // Each variant is read, then completed with derived and contrast-adjusted tokens; a
        // missing variant or required token throws FormatException.
        var light = EditorThemePalette.FromTokens(GaldaVioThemeTokens.Complete(ReadVariant(root, "light"), false));
        var dark = EditorThemePalette.FromTokens(GaldaVioThemeTokens.Complete(ReadVariant(root, "dark"), true));
        // Only a material of "glass" (any case) marks the theme as glass; other values or types
        // are ignored.
        var isGlass = root.TryGetProperty("material", out var material)
            && material.ValueKind == JsonValueKind.String
            && string.Equals(material.GetString(), "glass", StringComparison.OrdinalIgnoreCase);
        // Built-ins declare their gallery section; user themes (and any unknown
        // or older declaration) land in the Custom section instead.
        var group = root.TryGetProperty("group", out var groupProperty)
            && groupProperty.ValueKind == JsonValueKind.String
                ? groupProperty.GetString()?.Trim() : null;
        // A blank or whitespace-only name is displayed as the id.
        return new GaldaVioTheme(id, name.Length == 0 ? id : name, body, display, light, dark, source)
        {
            IsGlass = isGlass,
            IconStyle = GaldaVioIcons.ParseStyle(
                root.TryGetProperty("icons", out var icons) && icons.ValueKind == JsonValueKind.String
                    ? icons.GetString() : null),
            IconSet = root.TryGetProperty("iconSet", out var set) && set.ValueKind == JsonValueKind.String
                ? set.GetString()?.Trim() : null,
            Group = source == "user"
                ? "Custom"
                : group is "GaldaVio" or "Creators Picks"
                    or "Bold & bright" or "Calm" or "Glass"
                    ? group : "Custom"
        };
    }

    private static List<GaldaVioTheme> Load()
    {
        var themes = new List<GaldaVioTheme>();
        // Bundled files load first, so a user file with the same id replaces the bundled theme.
        AddDirectory(themes, Path.Combine(AppContext.BaseDirectory, "Assets", "Themes"), "bundled");
        AddDirectory(themes, UserThemeDirectory, "user");
        // Sorted by display name; the built-in theme is then placed first, outside the sort.
        themes.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
        themes.Insert(0, BuiltIn);
        return themes;
    }

    private static void AddDirectory(List<GaldaVioTheme> themes, string directory, string source)
    {
        if (!Directory.Exists(directory)) return;
        // Files are visited in case-insensitive path order, so within a directory a later file
        // with a duplicate id replaces the earlier one.
        foreach (var file in Directory.EnumerateFiles(directory, "*.json").OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            var theme = TryLoadFile(file, source);
            // Files claiming the built-in id are dropped, so BuiltIn cannot be shadowed and
            // appears once.
            if (theme is null || theme.Id == DefaultThemeId) continue;
            themes.RemoveAll(existing => string.Equals(existing.Id, theme.Id, StringComparison.OrdinalIgnoreCase));
            themes.Add(theme);
        }
    }

    private static GaldaVioTheme? TryLoadFile(string path, string source)
    {
        // Read, parse and validation failures of the listed kinds skip the file; any other
        // exception propagates to whoever first read Themes.
        try { return Parse(File.ReadAllText(path), source); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        { return null; }
    }

    private static string ReadString(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var element) || element.ValueKind != JsonValueKind.String)
            throw new FormatException($"Theme is missing string property '{property}'.");
        return element.GetString() ?? string.Empty;
    }

    private static Dictionary<string, Color> ReadVariant(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var variant) || variant.ValueKind != JsonValueKind.Object)
            throw new FormatException($"Theme is missing the '{property}' variant.");
        // Keys are matched case-sensitively, so "AppSurface" is ignored like any unknown key.
        var tokens = new Dictionary<string, Color>(StringComparer.Ordinal);
        // Unknown keys are ignored for forward compatibility.
        foreach (var entry in variant.EnumerateObject())
        {
            if (!GaldaVioThemeTokens.Names.Contains(entry.Name)) continue;
            // Values that are not #RRGGBB strings are dropped, leaving Complete to derive the
            // token; a non-string value throws InvalidOperationException instead.
            if (GaldaVioThemeTokens.TryParseHex(entry.Value.GetString(), out var color)) tokens[entry.Name] = color;
        }
        return tokens;
    }
}
