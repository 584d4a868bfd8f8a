using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.CompilerServices;
using GaldaVio.Core;
using Microsoft.Win32;

namespace GaldaVio.Windows;

/// <summary>
/// The glass material of the Aero theme. Windows, popups and panes register here; a control on a
/// glass window paints the window's frosted backdrop (the palette's shell gradient washed with the
/// tint) and any glass pane it sits in behind itself, and fills its own chrome with frosted,
/// part-transparent colours. While another theme is active nothing is on glass and every paint
/// helper reports that it drew nothing.
/// </summary>
internal static class AeroGlass
{
    private const string DefaultTintHex = "#3A7BD5";
    private const int DefaultStrength = 60;

    private static readonly object Gate = new();
    private static Color s_tint = ColorTranslator.FromHtml(DefaultTintHex);
    private static int s_strength = DefaultStrength;

    private static readonly ConditionalWeakTable<Control, Func<EditorThemePalette>> Windows = new();
    private static readonly ConditionalWeakTable<Control, object> Excluded = new();
    private static readonly ConditionalWeakTable<Control, object> BackgroundLayers = new();
    private static readonly ConditionalWeakTable<Control, object> ForegroundLayers = new();
    private static readonly ConditionalWeakTable<Control, object> Surfaces = new();
    private static readonly ConditionalWeakTable<Control, Func<GlassPaneSpec?>> Panes = new();
    private static readonly ConditionalWeakTable<Control, LayerPainters> Layers = new();

    [ThreadStatic]
    private static int _paintingLayer;

    public static IReadOnlyList<AeroTintPreset> Presets { get; } =
    [
        new("Sky", DefaultTintHex),
        new("Teal", "#1FA39A"),
        new("Violet", "#7A5AF8"),
        new("Rose", "#E0457B"),
        new("Amber", "#E89B2D"),
        new("Graphite", "#5C6370")
    ];

    /// <summary>The glass material is in use while the active catalog theme is the glass theme.</summary>
    public static bool IsActive => GaldaVioThemeCatalog.Active.IsGlass;

    /// <summary>Windows' own "Transparency effects" switch (Personalize\EnableTransparency); on when unset.</summary>
    public static bool TransparencyEffectsEnabled
    {
        get
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                return key?.GetValue("EnableTransparency") is not int value || value != 0;
            }
            catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return true;
            }
        }
    }

    public static Color Tint
    {
        get { lock (Gate) return s_tint; }
    }

    /// <summary>How strongly the tint washes the glass, 0 to 100.</summary>
    public static int Strength
    {
        get { lock (Gate) return s_strength; }
    }

    /// <summary>Antialiased edges are composited in high quality so they blend cleanly into glass.</summary>
    public static CompositingQuality EdgeQuality => CompositingQuality.HighQuality;

    /// <summary>True while a registered layer is painted as the backdrop of another control.</summary>
    public static bool IsPaintingLayer => _paintingLayer > 0;

    /// <summary>
    /// Sets the tint (<c>#RRGGBB</c>, or null for the default) and its strength (0 to 100). Returns
    /// false, changing nothing, when either is out of form.
    /// </summary>
    public static bool Configure(string? tint, int strength)
    {
        Color color;
        if (string.IsNullOrWhiteSpace(tint))
        {
            color = ColorTranslator.FromHtml(DefaultTintHex);
        }
        else if (!TryParseHex(tint, out color))
        {
            return false;
        }
        if (strength is < 0 or > 100) return false;
        lock (Gate)
        {
            s_tint = color;
            s_strength = strength;
        }
        return true;
    }

    /// <summary>The palette of the glass theme: the default pair with the tint as accent and washed into the shell.</summary>
    public static EditorThemePalette Palette(bool dark)
    {
        EditorThemePalette basis = dark ? EditorThemePalette.Dark : EditorThemePalette.Light;
        Color tint = Tint;
        double wash = Strength / 100.0 * (dark ? 0.22 : 0.16);
        return basis with
        {
            ShellTop = GaldaVioThemeTokens.Mix(basis.ShellTop, tint, wash),
            ShellBottom = GaldaVioThemeTokens.Mix(basis.ShellBottom, tint, wash * 1.3),
            PanelTop = GaldaVioThemeTokens.Mix(basis.PanelTop, tint, wash * 0.6),
            PanelBottom = GaldaVioThemeTokens.Mix(basis.PanelBottom, tint, wash * 0.8),
            Accent = tint,
            AccentHover = GaldaVioThemeTokens.Mix(tint, dark ? Color.White : Color.Black, 0.15),
            IndicatorColor = tint,
            FocusRingColor = tint
        };
    }

    /// <summary>The share of a fill's alpha kept on glass: 1 off glass, less the stronger the tint.</summary>
    private static double FrostOpacity => IsActive && TransparencyEffectsEnabled ? 0.78 - 0.28 * Strength / 100.0 : 1;

    /// <summary>A control fill made part transparent for glass.</summary>
    public static Color Frost(Color color) =>
        Color.FromArgb((int)Math.Round(color.A * FrostOpacity), color.R, color.G, color.B);

    /// <summary>A frosted fill whose alpha also follows an emphasis amount (0 to 1), as hover and press fills do.</summary>
    public static Color FrostFill(Color color, float strokeAlpha = 1f) =>
        Color.FromArgb((int)Math.Round(Frost(color).A * Math.Clamp(strokeAlpha, 0, 1)), color.R, color.G, color.B);

    /// <summary>A panel fill on glass: more opaque than a control fill, so text on it stays legible.</summary>
    public static Color PanelFrost(Color color)
    {
        double opacity = 1 - (1 - FrostOpacity) * 0.6;
        return Color.FromArgb((int)Math.Round(color.A * opacity), color.R, color.G, color.B);
    }

    /// <summary>Registers a top-level window as glass; the palette provider colours its backdrop.</summary>
    public static void Attach(Form form, Func<EditorThemePalette> palette)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(palette);
        Windows.AddOrUpdate(form, palette);
    }

    /// <summary>Registers a popup (a drop-down, a choice list) as a glass window of its own.</summary>
    public static void AttachPopup(Control popup, Func<EditorThemePalette> palette)
    {
        ArgumentNullException.ThrowIfNull(popup);
        ArgumentNullException.ThrowIfNull(palette);
        Windows.AddOrUpdate(popup, palette);
    }

    /// <summary>
    /// Registers the form as glass and repaints it; controls the filter picks (with their children)
    /// stay off glass, such as a video preview whose frames must not be washed.
    /// </summary>
    public static void ApplyGlassTree(Form form, Func<EditorThemePalette>? palette = null, Func<Control, bool>? exclude = null)
    {
        ArgumentNullException.ThrowIfNull(form);
        if (palette is not null || !Windows.TryGetValue(form, out _))
            Windows.AddOrUpdate(form, palette ?? DefaultPalette);
        if (exclude is not null) MarkExcluded(form, exclude);
        if (form.IsHandleCreated) form.Invalidate(true);
    }

    private static EditorThemePalette DefaultPalette() => EditorThemePalette.Resolve(EditorThemePreference.System);

    private static void MarkExcluded(Control root, Func<Control, bool> exclude)
    {
        foreach (Control child in root.Controls)
        {
            if (exclude(child)) Excluded.AddOrUpdate(child, child);
            else MarkExcluded(child, exclude);
        }
    }

    /// <summary>A plain container that paints the glass backdrop behind its children.</summary>
    public static void EnsureBackgroundLayer(Control control) => BackgroundLayers.AddOrUpdate(control, control);

    /// <summary>A label or glyph drawn over glass, which paints the backdrop behind its text.</summary>
    public static void EnsureForegroundLayer(Control control) => ForegroundLayers.AddOrUpdate(control, control);

    public static void RegisterForeground(Control control) => EnsureForegroundLayer(control);

    /// <summary>A control whose whole face is a frosted glass surface.</summary>
    public static void RegisterSurface(Control control) => Surfaces.AddOrUpdate(control, control);

    /// <summary>A glass pane: the spec, in the control's coordinates, is painted behind everything inside it; null opts out.</summary>
    public static void RegisterPane(Control control, Func<GlassPaneSpec?> spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        Panes.AddOrUpdate(control, spec);
    }

    /// <summary>A control whose own painting is also the backdrop of the controls over it.</summary>
    public static void RegisterLayer(Control control, Action<PaintEventArgs> paint, Action<PaintEventArgs>? paintBehind = null)
    {
        ArgumentNullException.ThrowIfNull(paint);
        Layers.AddOrUpdate(control, new LayerPainters(paint, paintBehind));
    }

    /// <summary>The control itself is a registered glass window and glass is in use.</summary>
    public static bool IsGlassWindow(Control? control) =>
        control is not null && IsActive && Windows.TryGetValue(control, out _);

    /// <summary>The control's window is glass and neither it nor an ancestor is kept off glass.</summary>
    public static bool IsOnGlass(Control? control) => control is not null && GlassWindowOf(control) is not null;

    /// <summary>The control lies inside a registered glass pane or surface on a glass window.</summary>
    public static bool IsInGlass(Control? control)
    {
        if (!IsOnGlass(control)) return false;
        for (Control? current = control!.Parent; current is not null; current = current.Parent)
            if (Panes.TryGetValue(current, out _) || Surfaces.TryGetValue(current, out _)) return true;
        return false;
    }

    /// <summary>The glass backdrop is rendered behind the control, so its fills should be frosted.</summary>
    public static bool IsRendered(Control? control) => IsOnGlass(control) && TransparencyEffectsEnabled;

    /// <summary>Glass windows keep full opacity; their entrance does not fade.</summary>
    public static bool SkipsOpacityFade(Control? control) =>
        control is not null && IsActive && Windows.TryGetValue(control, out _);

    /// <summary>Runs a change with the window's redraw switched off, then repaints it once.</summary>
    public static void ChangeAtomically(Control control, Action change)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(change);
        Control top = control.FindForm() ?? control;
        if (!top.IsHandleCreated)
        {
            change();
            return;
        }
        NativeMethods.SendMessage(top.Handle, WmSetRedraw, 0, 0);
        try
        {
            change();
        }
        finally
        {
            NativeMethods.SendMessage(top.Handle, WmSetRedraw, 1, 0);
            top.Invalidate(true);
        }
    }

    private const uint WmSetRedraw = 0x000B;

    /// <summary>
    /// Paints the glass behind the control: the window's frosted backdrop and every glass pane the
    /// control sits in. Returns false, painting nothing, when the control is not on glass.
    /// </summary>
    public static bool PaintBehind(Control control, Graphics graphics)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(graphics);
        if (GlassWindowOf(control) is not { } window) return false;
        GraphicsState state = graphics.Save();
        try
        {
            Point offset = OffsetIn(control, window.Control);
            graphics.TranslateTransform(-offset.X, -offset.Y);
            PaintBackdrop(graphics, window.Control, window.Palette());
            var panes = new List<Control>();
            for (Control? current = control.Parent; current is not null && !ReferenceEquals(current, window.Control); current = current.Parent)
                if (Panes.TryGetValue(current, out _)) panes.Add(current);
            for (int index = panes.Count - 1; index >= 0; index--) PaintPane(graphics, panes[index], window.Control);
        }
        finally
        {
            graphics.Restore(state);
        }
        return true;
    }

    /// <summary>
    /// Paints the nearest registered layer under the control as its backdrop (the layer's own
    /// painting, or its behind painter). Returns false when there is no such layer or no glass.
    /// </summary>
    public static bool PaintLayerBehind(Control control, Graphics graphics)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(graphics);
        if (!IsOnGlass(control)) return false;
        for (Control? layer = control.Parent; layer is not null; layer = layer.Parent)
        {
            if (!Layers.TryGetValue(layer, out LayerPainters? painters)) continue;
            GraphicsState state = graphics.Save();
            _paintingLayer++;
            try
            {
                Point offset = OffsetIn(control, layer);
                graphics.TranslateTransform(-offset.X, -offset.Y);
                var area = new Rectangle(offset, control.Size);
                using var eventArgs = new PaintEventArgs(graphics, area);
                (painters.PaintBehind ?? painters.Paint)(eventArgs);
            }
            finally
            {
                _paintingLayer--;
                graphics.Restore(state);
            }
            return true;
        }
        return false;
    }

    /// <summary>Paints the glass behind the control and a panel frost of the solid colour over it.</summary>
    public static bool PaintFrostBehind(Control control, Graphics graphics, Color solid)
    {
        if (!PaintBehind(control, graphics)) return false;
        using var brush = new SolidBrush(PanelFrost(solid));
        graphics.FillRectangle(brush, new Rectangle(Point.Empty, control.Size));
        return true;
    }

    private static (Control Control, Func<EditorThemePalette> Palette)? GlassWindowOf(Control control)
    {
        if (!IsActive) return null;
        for (Control? current = control; current is not null; current = current.Parent)
        {
            if (Excluded.TryGetValue(current, out _)) return null;
            if (Windows.TryGetValue(current, out Func<EditorThemePalette>? palette)) return (current, palette);
        }
        return null;
    }

    private static Point OffsetIn(Control control, Control ancestor)
    {
        var offset = Point.Empty;
        for (Control? current = control; current is not null && !ReferenceEquals(current, ancestor); current = current.Parent)
        {
            offset.X += current.Left;
            offset.Y += current.Top;
        }
        return offset;
    }

    private static void PaintBackdrop(Graphics graphics, Control window, EditorThemePalette palette)
    {
        Rectangle area = window.ClientRectangle;
        if (area.Width <= 0 || area.Height <= 0) return;
        Color tint = Tint;
        double wash = Strength / 100.0 * (palette.IsDark ? 0.18 : 0.22);
        Color lit = GaldaVioThemeTokens.Mix(palette.SurfaceApp, Color.White, palette.IsDark ? 0.10 : 0.45);
        Color tinted = GaldaVioThemeTokens.Mix(palette.SurfaceApp, tint, wash);
        using var brush = new LinearGradientBrush(area, lit, tinted, LinearGradientMode.ForwardDiagonal);
        graphics.FillRectangle(brush, area);
    }

    private static void PaintPane(Graphics graphics, Control pane, Control window)
    {
        if (!Panes.TryGetValue(pane, out Func<GlassPaneSpec?>? provider) || provider() is not { } spec) return;
        Point offset = OffsetIn(pane, window);
        RectangleF bounds = spec.Bounds;
        bounds.Offset(offset);
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, spec.Radius);
        SmoothingMode smoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(spec.Kind == GlassPaneKind.Window ? spec.Tint : PanelFrost(spec.Tint));
        graphics.FillPath(brush, path);
        graphics.SmoothingMode = smoothing;
    }

    private static bool TryParseHex(string text, out Color color)
    {
        color = Color.Empty;
        string value = text.Trim();
        if (value.Length != 7 || value[0] != '#'
            || !int.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            return false;
        color = Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        return true;
    }

    private sealed record LayerPainters(Action<PaintEventArgs> Paint, Action<PaintEventArgs>? PaintBehind);
}
