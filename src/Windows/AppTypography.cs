using System.Buffers.Binary;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal static partial class AppTypography
{
    // Never tune sizes at the control site — everything references one of these.
    public const float CommandSize = 9.0f;    // Toolbar commands, ribbon tabs
    public const float LabelSize = 9.0f;     // Toolbar group headings, form labels
    public const float HeadingSize = 10.5f;   // Inspector group titles
    public const float ChoiceSize = 9.75f;    // Dialog inputs and menu items
    public const float BodySize = 9.75f;      // Document rows, dialog/body text
    public const float MetadataSize = 9.0f;   // Timecodes, dimensions, hints
    public const float DocumentTitleSize = 11f;  // Document thumbnail titles, card titles
    public const float PageTitleSize = 13.5f;    // App title bar, dialog page titles

    private static readonly PrivateFontCollection Fonts = new();
    private static readonly object FamilyGate = new();
    private static Dictionary<string, FontFamily>? _familiesByName;
    private static FontFamily? _bodyRegular;
    private static FontFamily? _bodyMedium;
    private static FontFamily? _bodySemiBold;
    private static FontFamily? _bodyBold;
    private static FontFamily? _displayRegular;
    private static FontFamily? _displayMedium;
    private static FontFamily? _displaySemiBold;
    private static FontFamily? _displayBold;
    private static FontFamily? _interRegular;
    private static FontFamily? _interMedium;
    private static FontFamily? _interSemiBold;
    private static FontFamily? _interBold;
    private static Font? _defaultFont;
    private static bool _initialized;

    public const string BodyFamilyName = "Inter";
    public const string DisplayFamilyName = "Inter";
    private const string InterMediumFamilyName = "Inter Medium";
    private const string InterSemiBoldFamilyName = "Inter Semi Bold";

    // Prefix given to a bundled family whose name collides with an installed one.
    private const string RenamePrefix = "GaldaVio";

    private static readonly Dictionary<string, string> RenamedFamilies = new(StringComparer.OrdinalIgnoreCase);

    // Each theme family ships Regular/Medium/SemiBold/Bold files named after its file stem.
    private static readonly (string Name, string File)[] ThemeFontFiles =
    [
        ("DM Sans", "DMSans"), ("Manrope", "Manrope"), ("Plus Jakarta Sans", "PlusJakartaSans"), ("Space Grotesk", "SpaceGrotesk"),
        ("Outfit", "Outfit"), ("Sora", "Sora"), ("Figtree", "Figtree"), ("Archivo", "Archivo"), ("Work Sans", "WorkSans"),
        ("Poppins", "Poppins"), ("Oswald", "Oswald"), ("IBM Plex Sans", "IBMPlexSans"), ("Nunito", "Nunito"), ("Jost", "Jost"),
        ("Lexend", "Lexend"), ("Barlow", "Barlow"), ("Barlow Condensed", "BarlowCondensed"), ("Fraunces", "Fraunces"), ("Zilla Slab", "ZillaSlab"),
    ];

    private const string MediumAlias = " Medm";
    private const string SemiBoldAlias = " SmBld";

    public static IReadOnlyList<string> AnnotationFontFamilies { get; } = [BodyFamilyName, "Libre Baskerville", "Liberation Sans", "Junicode", "EB Garamond", "Bagnard"];
    public static IReadOnlyList<string> ThemeFontFamilies { get; } = [BodyFamilyName, .. ThemeFontFiles.Select(static entry => entry.Name)];
    public static IReadOnlyList<string> InterfaceFontFamilies { get; } = [.. ThemeFontFamilies, "Libre Baskerville", "EB Garamond", "Junicode", "Liberation Sans", "Bagnard", "Young Serif"];
    public static FontFamily? FindBundledFamily(string name) => FindFamily(name);
    private static readonly string[] AnnotationFontFiles =
    [
        "LibreBaskerville-Variable.ttf", "LibreBaskerville-Italic-Variable.ttf",
        "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf",
        "Junicode-Regular.ttf", "Junicode-Bold.ttf", "Junicode-Italic.ttf", "Junicode-BoldItalic.ttf",
        "EBGaramond-Variable.ttf", "EBGaramond-Italic-Variable.ttf", "Bagnard-Regular.ttf", "YoungSerif-Regular.ttf"
    ];

    private static int _weightShift;
    private static bool _italic;

    // The weight and role every font was created with. Theme mapping rebuilds a font from its own point size and
    // needs the authored weight, which cannot be read back off a GDI font. The table is weak, so it never keeps a
    // font alive.
    private static readonly ConditionalWeakTable<Font, StrongBox<(UiFontWeight Weight, UiFontRole Role)>> BaseWeights = [];

    public static string NativeSemiBoldFaceName => GdiFaceName(InterSemiBoldFamilyName);

    // A face's GDI name: the renamed family when a bundled face collided with an installed one.
    public static string GdiFaceName(string family)
    {
        // A family that was never renamed comes back unchanged.
        lock (FamilyGate) return RenamedFamilies.GetValueOrDefault(family, family);
    }

    public static Font DefaultUiFont => _defaultFont ?? throw new InvalidOperationException("GaldaVio typography has not been initialized successfully.");

    public static bool SupportsItalic(string familyName) =>
        !string.IsNullOrWhiteSpace(familyName) && (FindFamily(familyName)?.IsStyleAvailable(FontStyle.Italic) ?? false);

    /// <summary>
    /// Weights are ordered 0 to 3 (Regular to Bold), and the clamp keeps a shifted weight inside
    /// that range. With a shift of 2, Medium (1) becomes Bold (3), and SemiBold stays at Bold.
    /// </summary>
    private static UiFontWeight Shift(UiFontWeight weight) => (UiFontWeight)Math.Clamp((int)weight + _weightShift, 0, 3);

    public static void Initialize()
    {
        // Calling this a second time does nothing. Only the four Inter files are required here,
        // and a missing or invalid one throws before _initialized is set.
        if (_initialized) return;
        var fontDir = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
        // Interface chrome uses Inter exclusively. The OFL Libre Baskerville, EB Garamond, Junicode, and Liberation
        // Sans variable fonts are reserved for document/annotation rendering when selected explicitly.
        AddFont(Path.Combine(fontDir, "Inter-Regular.ttf"));
        AddFont(Path.Combine(fontDir, "Inter-Medium.ttf"));
        AddFont(Path.Combine(fontDir, "Inter-SemiBold.ttf"));
        AddFont(Path.Combine(fontDir, "Inter-Bold.ttf"));
        _interRegular = RequireFamily(BodyFamilyName);
        _interMedium = RequireFamily(InterMediumFamilyName);
        _interSemiBold = RequireFamily(InterSemiBoldFamilyName);
        if (!_interRegular.IsStyleAvailable(FontStyle.Bold)) throw new InvalidOperationException("Bundled Inter Bold loaded without an available bold style.");
        // Inter Bold is registered as the Bold style of the "Inter" family, not as its own family.
        // So Bold resolves to the Regular family with a Bold style.
        _interBold = _interRegular;
        foreach (var file in AnnotationFontFiles) TryAddOptionalFont(Path.Combine(fontDir, file));
        foreach (var (_, file) in ThemeFontFiles)
            foreach (var weight in new[] { "Regular", "Medium", "SemiBold", "Bold" })
                TryAddOptionalFont(Path.Combine(fontDir, $"{file}-{weight}.ttf"));
        // Body and display Regular use the Medium face, and their Medium entries share the
        // SemiBold face. The resulting layout is Regular = Medium, Medium = SemiBold, SemiBold =
        // SemiBold, Bold = Bold.
        _bodyRegular = _interMedium ?? _interRegular;
        _bodySemiBold = _interSemiBold ?? _interMedium ?? _interRegular;
        _bodyMedium = _bodySemiBold;
        _bodyBold = _interBold ?? _bodySemiBold ?? _interRegular;
        _displayRegular = _interMedium ?? _interRegular;
        _displaySemiBold = _interSemiBold ?? _interMedium ?? _interRegular;
        _displayMedium = _displaySemiBold;
        _displayBold = _interBold ?? _displaySemiBold ?? _interRegular;
        try
        {
            _defaultFont = Create(9f, UiFontWeight.Regular, GraphicsUnit.Point);
            Application.SetDefaultFont(_defaultFont);
        }
        catch (InvalidOperationException) { }
        _initialized = true;
    }

    public static Font Create(
        float size,
        UiFontWeight weight = UiFontWeight.Regular,
        GraphicsUnit unit = GraphicsUnit.Point,
        UiFontRole role = UiFontRole.Body)
    {
        var effective = Shift(weight);
        // The medium-face remap is a density rule, so it judges the size as the display will draw it.
        var drawnSize = unit == GraphicsUnit.Pixel ? size * 0.75f : size;
        // Regular text drawn below 10 points is moved up to Medium so small chrome text stays
        // legible. Pixel sizes are converted at 0.75 first, so 12 px counts as 9 pt and is
        // remapped, while 14 px (10.5 pt) is not. World and other units are never remapped.
        if (effective == UiFontWeight.Regular && drawnSize < 10f && unit is GraphicsUnit.Pixel or GraphicsUnit.Point) effective = UiFontWeight.Medium;
        var family = ResolveFamily(effective, role) ?? throw new InvalidOperationException("GaldaVio typography has not been initialized successfully.");
        // Bold is synthesized only for Bold, or for SemiBold when the role has no separate
        // SemiBold face and falls back to the Regular family. Otherwise the weight comes from the
        // chosen face itself, with a Regular style.
        var style = (effective == UiFontWeight.Bold || effective == UiFontWeight.SemiBold && ReferenceEquals(family, ResolveFamily(UiFontWeight.Regular, role))) && family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
        if (_italic && family.IsStyleAvailable(style | FontStyle.Italic)) style |= FontStyle.Italic;
        var font = new Font(family, size, style, unit);
        // The weight recorded here is the caller's request, before the shift and the small-size
        // remap. This lets a later theme change apply its own shift to the original intent rather
        // than compounding the old one.
        BaseWeights.AddOrUpdate(font, new StrongBox<(UiFontWeight, UiFontRole)>((weight, role)));
        return font;
    }

    public static Font CreateDisplay(float size, UiFontWeight weight = UiFontWeight.SemiBold, GraphicsUnit unit = GraphicsUnit.Point) => Create(size, weight, unit, UiFontRole.Display);

    public static Font CreateInter(float size, UiFontWeight weight = UiFontWeight.Regular, GraphicsUnit unit = GraphicsUnit.Point)
    {
        var family = weight switch
        {
            UiFontWeight.Medium => _interMedium ?? _interRegular,
            UiFontWeight.SemiBold => _interSemiBold ?? _interMedium ?? _interRegular,
            UiFontWeight.Bold => _interBold ?? _interSemiBold ?? _interRegular,
            _ => _interRegular,
        } ?? throw new InvalidOperationException("GaldaVio typography has not been initialized successfully.");
        // Unlike Create, this ignores the theme shift, the italic option and the small-size remap.
        // It always draws Inter.
        var style = weight == UiFontWeight.Bold && family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
        return new Font(family, size, style, unit);
    }

    // One helper per role, so a screen thinks in what a label IS, never in a size number. Every one of these delegates
    // to Create.
    public static Font CreateCommand(float size = CommandSize, GraphicsUnit unit = GraphicsUnit.Point) => Create(size, UiFontWeight.SemiBold, unit);
    public static Font CreateLabel(float size = LabelSize, GraphicsUnit unit = GraphicsUnit.Point) => Create(size, UiFontWeight.Medium, unit);
    public static Font CreateHeading(float size = HeadingSize, GraphicsUnit unit = GraphicsUnit.Point) => Create(size, UiFontWeight.SemiBold, unit, UiFontRole.Display);
    public static Font CreateChoice(float size = ChoiceSize, GraphicsUnit unit = GraphicsUnit.Point) => Create(size, UiFontWeight.Regular, unit);
    public static Font CreateBody(float size = BodySize) => Create(size);
    public static Font CreateMetadata(float size = MetadataSize) => Create(size);
    public static Font CreateDocumentTitle() => CreateDisplay(DocumentTitleSize, UiFontWeight.SemiBold);
    public static Font CreatePageTitle() => CreateDisplay(PageTitleSize, UiFontWeight.SemiBold);
    
    public static Font CreateOverline() => Create(9f, UiFontWeight.SemiBold);

    // Weight -> bundled face, in one place.
    private static FontFamily? ResolveFamily(UiFontWeight weight, UiFontRole role) => role == UiFontRole.Display
        ? weight switch
        {
            UiFontWeight.Medium => _displayMedium ?? _displayRegular,
            UiFontWeight.SemiBold => _displaySemiBold ?? _displayMedium ?? _displayRegular,
            UiFontWeight.Bold => _displayBold ?? _displaySemiBold ?? _displayRegular,
            _ => _displayRegular,
        }
        : weight switch
        {
            UiFontWeight.Medium => _bodyMedium ?? _bodyRegular,
            UiFontWeight.SemiBold => _bodySemiBold ?? _bodyMedium ?? _bodyRegular,
            UiFontWeight.Bold => _bodyBold ?? _bodySemiBold ?? _bodyRegular,
            _ => _bodyRegular,
        };

    public static void DrawLabel(Graphics graphics, string text, Font font, Rectangle bounds, Color color, bool centered = false, bool clipToBounds = false)
    {
        // A clipped label never paints past its bounds, even where a glyph overhangs them.
        var state = clipToBounds ? graphics.Save() : null;
        if (clipToBounds) graphics.IntersectClip(bounds);
        DrawText(graphics, text, font, bounds, color, centered ? StringAlignment.Center : StringAlignment.Near, StringAlignment.Center, wrap: false, ellipsis: true);
        if (state is not null) graphics.Restore(state);
    }

    // The single source of an unwrapped line's measured size.
    public static Size MeasureSingleLine(Graphics graphics, string text, Font font)
    {
        using var format = new StringFormat() { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.None };
        return Size.Ceiling(graphics.MeasureString(text, font, int.MaxValue, format));
    }

    // Draws a ToolStrip item's text through DrawText, so menus share one text path with owner-drawn labels.
    public static void DrawToolStripItemText(ToolStripItemTextRenderEventArgs eventArgs)
    {
        ArgumentNullException.ThrowIfNull(eventArgs);
        var alignment = eventArgs.TextFormat.HasFlag(TextFormatFlags.Right) ? StringAlignment.Far : eventArgs.TextFormat.HasFlag(TextFormatFlags.HorizontalCenter) ? StringAlignment.Center : StringAlignment.Near;
        var textRectangle = eventArgs.TextRectangle;
        // The shortcut pass of a menu item has its text equal to ShortcutKeyDisplayString. Such
        // text keeps its right-aligned rectangle.
        var rightAlignedShortcut = eventArgs.Item is ToolStripMenuItem { ShortcutKeyDisplayString.Length: > 0 } menuItem && string.Equals(eventArgs.Text, menuItem.ShortcutKeyDisplayString, StringComparison.Ordinal);
        var hasShortcut = eventArgs.Item is ToolStripMenuItem { ShortcutKeyDisplayString.Length: > 0 } || eventArgs.Item is ToolStripMenuItem { ShortcutKeys: not Keys.None };
        // Left-aligned text without a shortcut may use the item's full width and height.
        if (alignment == StringAlignment.Near && !rightAlignedShortcut && !hasShortcut && eventArgs.Item is not null)
        {
            // The right edge keeps at least 4 px of padding, and it never shrinks below the
            // rectangle supplied by the renderer.
            var editableRight = Math.Max(textRectangle.Right, eventArgs.Item.Width - Math.Max(4, eventArgs.Item.Padding.Right));
            textRectangle = Rectangle.FromLTRB(textRectangle.Left, 0, editableRight, eventArgs.Item.Height);
        }
        var display = eventArgs.Text ?? string.Empty;
        // Ampersands are removed only when the renderer would have treated them as mnemonics.
        if (!eventArgs.TextFormat.HasFlag(TextFormatFlags.NoPrefix) && display.Contains('&', StringComparison.Ordinal)) display = StripMnemonics(display);
        DrawText(eventArgs.Graphics, display, eventArgs.TextFont ?? eventArgs.Item?.Font ?? DefaultUiFont, textRectangle, eventArgs.TextColor, alignment, StringAlignment.Center, wrap: false, ellipsis: true);
    }

    // Removes mnemonic markers, keeping an escaped ampersand as one.
    private static string StripMnemonics(string text)
    {
        var result = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            // "&&" gives a single "&". A lone "&", including one at the very end, is dropped.
            if (text[index] != '&') result.Append(text[index]);
            else if (index + 1 < text.Length && text[index + 1] == '&') result.Append(text[++index]);
        }
        return result.ToString();
    }

    public static void DrawText(
        Graphics graphics,
        string text,
        Font font,
        Rectangle bounds,
        Color color,
        StringAlignment alignment,
        StringAlignment lineAlignment,
        bool wrap = false,
        bool ellipsis = true,
        bool preserveSingleLine = false,
        bool hotkeyPrefix = false,
        bool noClip = false)
    {
        var previousTextRenderingHint = graphics.TextRenderingHint;
        var previousCompositingQuality = graphics.CompositingQuality;
        var previousCompositingMode = graphics.CompositingMode;
        var previousPixelOffsetMode = graphics.PixelOffsetMode;
        graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
        // Light text gets the higher compositing quality and dark text the faster one. All four
        // graphics settings are put back in the finally block, so callers keep their own state.
        graphics.CompositingQuality = color.GetBrightness() >= 0.5f ? AeroGlass.EdgeQuality : CompositingQuality.HighSpeed;
        graphics.CompositingMode = CompositingMode.SourceOver;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // The paint cache and the format table are per thread, because GDI+ objects must not be
        // shared across threads. The ThreadExit handler is hooked once per thread, when its table
        // is first made.
        _textPaint ??= new UiPaintCache();
        if (_textFormats is null)
        {
            _textFormats = [];
            // The per-thread formats and brushes are released when the thread exits.
            Application.ThreadExit += ReleaseTextPaint;
        }
        try
        {
            // Empty text is not measured, and wrapped text keeps its full bounds for line
            // breaking.
            // A wrapping text that fits on one line may keep the single-line path and its snapping.
            if (wrap && preserveSingleLine && !string.IsNullOrEmpty(text) && !text.Contains('\n') && MeasureSingleLine(graphics, text, font).Width <= bounds.Width) wrap = false;
            if (!wrap && !string.IsNullOrEmpty(text)) bounds = SnapSingleLine(graphics, text, font, bounds, ref alignment, ref lineAlignment);
            // One cached format per distinct (alignment, lineAlignment, wrap, ellipsis, hotkeyPrefix, noClip) on each thread.
            var key = (alignment, lineAlignment, wrap, ellipsis, hotkeyPrefix, noClip);
            if (!_textFormats.TryGetValue(key, out var format))
            {
                format = new StringFormat() { Alignment = alignment, LineAlignment = lineAlignment, Trimming = ellipsis ? StringTrimming.EllipsisCharacter : StringTrimming.None, FormatFlags = (wrap ? 0 : StringFormatFlags.NoWrap) | (noClip ? StringFormatFlags.NoClip : 0), HotkeyPrefix = hotkeyPrefix ? HotkeyPrefix.Show : HotkeyPrefix.None };
                _textFormats.Add(key, format);
            }
            graphics.DrawString(text, font, _textPaint.Brush(color), bounds, format);
        }
        finally
        {
            graphics.TextRenderingHint = previousTextRenderingHint;
            graphics.CompositingQuality = previousCompositingQuality;
            graphics.CompositingMode = previousCompositingMode;
            graphics.PixelOffsetMode = previousPixelOffsetMode;
        }
    }

    [ThreadStatic]
    private static UiPaintCache? _textPaint;

    [ThreadStatic]
    private static Dictionary<(StringAlignment, StringAlignment, bool, bool, bool, bool), StringFormat>? _textFormats;

    [ThreadStatic]
    private static StringFormat? _measureFormat;

    private static readonly object RemapGate = new();
    private static readonly Dictionary<(UiFontWeight, UiFontRole, float, GraphicsUnit), Font> RemapCache = [];
    private static readonly HashSet<string> PreviousBodyFaces = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> PreviousDisplayFaces = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> GdiFamiliesAdded = new(StringComparer.OrdinalIgnoreCase);

    // Shrinks single-line bounds to the measured text, so centered and far-aligned lines are placed on whole pixels.
    private static Rectangle SnapSingleLine(Graphics graphics, string text, Font font, Rectangle bounds, ref StringAlignment alignment, ref StringAlignment lineAlignment)
    {
        var format = _measureFormat ?? (_measureFormat = new StringFormat() { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.None });
        var natural = Size.Ceiling(graphics.MeasureString(text, font, int.MaxValue, format));
        // Vertical snapping happens only when the bounds are taller than the text. The line is
        // then drawn Center-aligned within exactly its own height.
        if (lineAlignment != StringAlignment.Near && bounds.Height > natural.Height)
        {
            // Integer division puts the odd pixel below. For example, a 20 px box with 13 px text
            // gives top + 3.
            var top = lineAlignment == StringAlignment.Center ? bounds.Top + (bounds.Height - natural.Height) / 2 : bounds.Bottom - natural.Height;
            bounds = new Rectangle(bounds.X, top, bounds.Width, natural.Height);
            lineAlignment = StringAlignment.Center;
        }
        // When the text is wider than the bounds, they are left unchanged so the ellipsis trimming
        // still applies.
        if (alignment != StringAlignment.Near && natural.Width < bounds.Width)
        {
            var left = alignment == StringAlignment.Center ? bounds.X + (bounds.Width - natural.Width) / 2 : bounds.Right - natural.Width;
            // The right edge is kept, so trimming still has the original limit after the switch to
            // Near alignment.
            bounds = new Rectangle(left, bounds.Y, bounds.Right - left, bounds.Height);
            alignment = StringAlignment.Near;
        }
        return bounds;
    }

    // Disposes this thread's cached formats and brushes when it exits.
    private static void ReleaseTextPaint(object? sender, EventArgs eventArgs)
    {
        // This returns early on a thread that never drew, and it unhooks itself so the release
        // runs only once.
        if (_textFormats is null) return;
        Application.ThreadExit -= ReleaseTextPaint;
        foreach (var disposable in _textFormats.Values) disposable.Dispose();
        _textFormats = null;
        _measureFormat?.Dispose();
        _measureFormat = null;
        _textPaint?.Dispose();
        _textPaint = null;
    }

    // Preview text uses bundled families only.
    public static Font? CreatePreview(string familyName, float size)
    {
        var family = FindFamily(familyName);
        return family is null ? null : new Font(family, size);
    }

    public static void ApplyThemeFonts(string bodyFamily, string displayFamily, int weightShift = 0, bool italic = false)
    {
        if (!_initialized || _interRegular is null) return;
        // Clamp rather than assert: an out-of-range stored value degrades to the nearest real face.
        _weightShift = Math.Clamp(weightShift, -1, 2);
        _italic = italic;
        // Cached remaps belong to the previous theme; its faces are remembered to recover roles of unrecorded fonts.
        lock (RemapGate)
        {
            RemapCache.Clear();
            PreviousBodyFaces.Clear();
            PreviousDisplayFaces.Clear();
            foreach (var family in new[] { _bodyRegular, _bodyMedium, _bodySemiBold, _bodyBold })
                if (family is not null) PreviousBodyFaces.Add(family.Name);
            foreach (var family in new[] { _displayRegular, _displayMedium, _displaySemiBold, _displayBold })
                if (family is not null) PreviousDisplayFaces.Add(family.Name);
        }
        (_bodyRegular, _bodyMedium, _bodySemiBold, _bodyBold) = ResolveFamilySet(bodyFamily);
        (_displayRegular, _displayMedium, _displaySemiBold, _displayBold) = ResolveFamilySet(displayFamily ?? bodyFamily);
        // The default font is rebuilt for the new theme, but Application.SetDefaultFont is not
        // called again here.
        _defaultFont = Create(9f);
    }

    public static void RefreshControlFonts(Control root)
    {
        root.SuspendLayout();
        try { RemapTree(root); }
        finally { root.ResumeLayout(performLayout: true); }
        root.Invalidate(invalidateChildren: true);
    }

    private static void RemapTree(Control control)
    {
        var current = control.Font;
        var mapped = RemapFont(current);
        // A control is assigned a new font only when it changes, which avoids needless
        // font-changed layout work.
        if (mapped is not null && !ReferenceEquals(mapped, current)) control.Font = mapped;
        foreach (Control child in control.Controls) RemapTree(child);
    }

    // Rebuilds a font at its current size and unit from its recorded weight and role, or from its face name when it
    // was not created through Create. Returns null for a face it does not recognize.
    private static Font? RemapFont(Font font)
    {
        UiFontWeight weight;
        UiFontRole role;
        if (BaseWeights.TryGetValue(font, out var recorded)) (weight, role) = recorded.Value;
        else if (UiWeightOf(font) is { } gdiWeight) (weight, role) = (gdiWeight, IsPreviousDisplayOnly(font) ? UiFontRole.Display : UiFontRole.Body);
        else return null;
        // Keyed by weight, role, size and unit, so a Display font never reuses a Body entry.
        var key = (weight, role, font.Size, font.Unit);
        lock (RemapGate)
        {
            // Equal requests share one cached Font instance. The cache is cleared only on a theme
            // change, so these fonts are never disposed individually.
            if (!RemapCache.TryGetValue(key, out var cached)) RemapCache[key] = cached = Create(font.Size, weight, font.Unit, role);
            return cached;
        }
    }

    private static bool IsPreviousDisplayOnly(Font font)
    {
        // A face the previous theme used only for display keeps the Display role.
        var family = font.FontFamily.Name;
        lock (RemapGate) return PreviousDisplayFaces.Contains(family) && !PreviousBodyFaces.Contains(family);
    }

    // Reads a font's weight from its face name, for fonts not created through Create. A Medium face is what Create
    // uses for Regular, so it maps back to Regular. Every other face is declined rather than guessed.
    private static UiFontWeight? UiWeightOf(Font font)
    {
        var family = font.FontFamily.Name;
        // A renamed face is matched against its original name. For example, "GaldaVio Inter" is
        // matched as "Inter".
        if (family.StartsWith(RenamePrefix + " ", StringComparison.OrdinalIgnoreCase)) family = family[(RenamePrefix.Length + 1)..];
        foreach (var name in InterfaceFontFamilies)
        {
            // A base family maps to Bold when its style is Bold, and to Regular otherwise.
            if (string.Equals(family, name, StringComparison.OrdinalIgnoreCase)) return font.Bold ? UiFontWeight.Bold : UiFontWeight.Regular;
            if (string.Equals(family, name + " Medium", StringComparison.OrdinalIgnoreCase) || string.Equals(family, name + MediumAlias, StringComparison.OrdinalIgnoreCase)) return UiFontWeight.Regular;
            if (string.Equals(family, name + " SemiBold", StringComparison.OrdinalIgnoreCase) || string.Equals(family, name + SemiBoldAlias, StringComparison.OrdinalIgnoreCase)) return UiFontWeight.SemiBold;
        }
        return null;
    }

    private static (FontFamily Regular, FontFamily Medium, FontFamily SemiBold, FontFamily Bold) ResolveFamilySet(string? name)
    {
        var defaultRegular = _interRegular!;
        // With no name given, the Inter set is used in the same layout that Initialize sets up.
        if (string.IsNullOrWhiteSpace(name)) return (_interMedium ?? defaultRegular, _interSemiBold ?? _interMedium ?? defaultRegular, _interSemiBold ?? _interMedium ?? defaultRegular, _interBold ?? defaultRegular);
        var family = FindFamily(name!);
        if (family is null)
        {
            var fallbackMedium = _interMedium ?? defaultRegular;
            var fallbackSemiBold = _interSemiBold ?? fallbackMedium;
            return (fallbackMedium, fallbackSemiBold, fallbackSemiBold, _interBold ?? defaultRegular);
        }
        // Medium and SemiBold faces register as their own families, under their full or shortened names.
        var medium = FindFamily(name + " Medium") ?? FindFamily(name + MediumAlias) ?? family;
        var semiBold = FindFamily(name + " SemiBold") ?? FindFamily(name + SemiBoldAlias) ?? medium;
        // A family without a Bold style uses its SemiBold face, or failing that its Medium face,
        // for Bold.
        var bold = family.IsStyleAvailable(FontStyle.Bold) ? family : semiBold;
        return (medium, semiBold, semiBold, bold);
    }

    // Theme and annotation files are optional: a missing or unreadable file leaves that family unavailable.
    private static void TryAddOptionalFont(string path)
    {
        // A missing optional file is skipped without error. Load failures arrive as
        // InvalidOperationException from AddFont and are ignored.
        if (!File.Exists(path)) return;
        try { AddFont(path); }
        catch (InvalidOperationException) { }
    }

    private static void AddFont(string path)
    {
        if (!File.Exists(path)) throw new InvalidOperationException($"Bundled UI font is missing: {Path.GetFileName(path)}.");
        try
        {
            var originalFamily = ReadGdiFamilyName(path);
            // A family this process already registered is not a collision with an installed font.
            var outrank = originalFamily is not null && !GdiFamiliesAdded.Contains(originalFamily) && GdiHasFamily(originalFamily);
            // When a renamed copy can be made, it is loaded in place of the original. The mapping
            // from the original name is stored so FindFamily and GdiFaceName translate it.
            if (outrank && RenamedCopy(path, originalFamily!) is { } copy)
            {
                lock (FamilyGate) RenamedFamilies[originalFamily!] = FontFamilyRename.RenamedFamily(originalFamily!, RenamePrefix);
                path = copy;
                originalFamily = FontFamilyRename.RenamedFamily(originalFamily!, RenamePrefix);
                outrank = false;
            }

            // The name lookup is rebuilt on the next FindFamily, because the collection changed.
            // Both steps are done under the same lock that FindFamily takes.
            lock (FamilyGate) { Fonts.AddFontFile(path); _familiesByName = null; }

            // Here a collision remains unrenamed. The face is kept in the private collection only,
            // so native controls keep resolving the installed font of that name.
            if (outrank) return;

            // Registers the face for native controls, which the private collection cannot reach.
            if (NativeMethods.AddFontResourceEx(path, 0x10 /* FR_PRIVATE */, nint.Zero) <= 0)
                throw new InvalidOperationException($"Windows could not register bundled UI font {Path.GetFileName(path)} for native controls (error {Marshal.GetLastWin32Error()}).");
            if (originalFamily is not null) GdiFamiliesAdded.Add(originalFamily);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidOperationException($"Bundled UI font is invalid or unreadable: {Path.GetFileName(path)}.", exception);
        }
    }

    // Writes a renamed copy of a font file under the data folder, named by content hash so an existing copy of the
    // same length is reused. Returns null when the copy cannot be made.
    private static string? RenamedCopy(string path, string family)
    {
        byte[]? renamed;
        try
        {
            renamed = FontFamilyRename.Rename(File.ReadAllBytes(path), RenamePrefix);
            if (renamed is null) return null;
            // The first six hash bytes give twelve hex characters, so a file named
            // "Inter-Regular.ttf" becomes something like "Inter-Regular-<12 hex>.ttf". Changed
            // renamed content always gets a new name.
            var content = Convert.ToHexString(SHA256.HashData(renamed), 0, 6);
            var directory = Path.Combine(AppPaths.DataRoot, "Fonts");
            var candidate = Path.Combine(directory, Path.GetFileNameWithoutExtension(path) + "-" + content + Path.GetExtension(path));
            if (File.Exists(candidate) && new FileInfo(candidate).Length == renamed.LongLength) return candidate;
            Directory.CreateDirectory(directory);
            // The temporary name carries the process id, so two processes writing the same copy
            // never write to one file. The copy only appears under its final name through the
            // move.
            var temporary = candidate + "." + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".tmp";
            File.WriteAllBytes(temporary, renamed);
            try { File.Move(temporary, candidate, overwrite: true); }
            catch (IOException) when (File.Exists(candidate)) { File.Delete(temporary); }
            return candidate;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    // A LOGFONT face name holds at most 31 characters, so a longer name cannot be installed under that name.
    private static bool GdiHasFamily(string family)
    {
        // A name longer than 31 characters is treated as not installed, and it is never renamed.
        if (family.Length > 31) return false;
        var dc = NativeMethods.GetDC(0);
        if (dc == 0) return false;
        try
        {
            var found = false;
            var filter = new NativeMethods.LogFontW { CharacterSet = 1 /* DEFAULT_CHARSET */, FaceName = family };
            // The callback returns 0 after the first match, which ends the enumeration. Any single
            // face of that name is enough.
            NativeMethods.EnumFontFamExProc callback = (_, _, _, _) => { found = true; return 0; };
            NativeMethods.EnumFontFamiliesEx(dc, ref filter, callback, 0, 0);
            // This keeps the delegate reachable until the native enumeration returns. Without it,
            // it could be collected while native code still calls it.
            GC.KeepAlive(callback);
            return found;
        }
        finally { NativeMethods.ReleaseDC(0, dc); }
    }

    // The family name GDI will register a font file under, read from its 'name' table; null when the file has none.
    private static string? ReadGdiFamilyName(string path)
    {
        try
        {
            var font = File.ReadAllBytes(path).AsSpan();
            // A collection names its fonts through the first font's table directory.
            var start = font.Length >= 16 && font[..4].SequenceEqual("ttcf"u8) ? (int)BinaryPrimitives.ReadUInt32BigEndian(font[12..]) : 0;
            var tables = BinaryPrimitives.ReadUInt16BigEndian(font[(start + 4)..]);
            for (var index = 0; index < tables; index++)
            {
                var record = font.Slice(start + 12 + 16 * index, 16);
                if (!record[..4].SequenceEqual("name"u8)) continue;
                var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(record[8..]);
                var length = (int)BinaryPrimitives.ReadUInt32BigEndian(record[12..]);
                return FamilyFromNameTable(font.Slice(offset, length));
            }
            return null;
        }
        // A truncated or malformed file reads as nameless; AddFont then reports it when GDI+ rejects it.
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? FamilyFromNameTable(ReadOnlySpan<byte> table)
    {
        var count = BinaryPrimitives.ReadUInt16BigEndian(table[2..]);
        var storage = BinaryPrimitives.ReadUInt16BigEndian(table[4..]);
        string? fallback = null;
        // The loop stops at the record count, and also where a 12-byte record would run past the
        // table, so a truncated table ends the scan early.
        for (var index = 0; index < count && 6 + 12 * (index + 1) <= table.Length; index++)
        {
            var record = table.Slice(6 + 12 * index, 12);
            var platform = BinaryPrimitives.ReadUInt16BigEndian(record);
            var encoding = BinaryPrimitives.ReadUInt16BigEndian(record[2..]);
            var language = BinaryPrimitives.ReadUInt16BigEndian(record[4..]);
            var nameId = BinaryPrimitives.ReadUInt16BigEndian(record[6..]);
            // Only Windows-platform family-name records (name ID 1) in Unicode BMP or
            // full-repertoire encoding are read, because GDI names a family by these.
            var isFamilyName = platform == 3 && nameId == 1 && encoding is 1 or 10;
            if (!isFamilyName) continue;
            var length = BinaryPrimitives.ReadUInt16BigEndian(record[8..]);
            var offset = storage + BinaryPrimitives.ReadUInt16BigEndian(record[10..]);
            // A record whose string falls outside the table is skipped rather than read.
            if (offset + length > table.Length) continue;
            var name = Encoding.BigEndianUnicode.GetString(table.Slice(offset, length));
            // The US English name wins. Otherwise the first qualifying name found is returned, and
            // null when there is none.
            if (platform is 3 && language is 0x409) return name;
            fallback ??= name;
        }
        return fallback;
    }

    private static FontFamily RequireFamily(string name) => FindFamily(name) ?? throw new InvalidOperationException($"Bundled UI font family '{name}' could not be resolved after loading Inter assets.");

    private static FontFamily? FindFamily(string name)
    {
        lock (FamilyGate)
        {
            // A renamed face is registered under its renamed name only, so every lookup translates the original
            // name first.
            name = RenamedFamilies.GetValueOrDefault(name, name);
            // Names are matched without regard to case, and the first family wins when several
            // share a name.
            return (_familiesByName ??= Fonts.Families.GroupBy(family => family.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase)).GetValueOrDefault(name);
        }
    }
}
