/*
 * Builds the editor's colour palette from a named-token dictionary and picks which palette an
 * editor should use. FromTokens maps tokens onto the record's positional colours and derives a few
 * of them: softened hairline borders and a selected-text colour nudged until it reaches 4.5:1
 * contrast against the selected tint. Most semantic properties check Windows high-contrast mode on
 * every read and return system colours while it is on. Resolve chooses in a fixed order: the
 * high-contrast palette, then the glass palette, then the active catalog theme's light or dark
 * pair. A static event lets code broadcast a new preference to subscribed editors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed record EditorThemePalette(Color ShellTop, Color ShellBottom, Color PanelTop, Color PanelBottom,
    Color CanvasTop, Color CanvasBottom, Color Border, Color Divider, Color Text, Color MutedText, Color Button,
    Color ButtonHover, Color ButtonActive, Color Card, Color Input, Color Badge, Color Accent,
    Color AccentHover, Color AccentText, Color CheckerLight, Color CheckerDark, Color Texture)
{
    /// <summary>
    /// Built once, from the default token sets, when the type is first used.
    /// </summary>
    public static EditorThemePalette Light { get; } = FromTokens(GaldaVioThemeTokens.DefaultLight);
    public static EditorThemePalette Dark { get; } = FromTokens(GaldaVioThemeTokens.DefaultDark);

    /// <summary>
    /// These init-only colours are set by FromTokens; a palette built another way leaves them as
    /// Color.Empty unless they are assigned.
    /// </summary>
    public bool IsDark { get; init; }
    public Color ControlBoundaryColor { get; init; }
    public Color RawBorder { get; init; }
    public Color InputOutline { get; init; }
    public Color DisabledTextColor { get; init; }
    public Color IndicatorColor { get; init; }
    public Color SelectedTextColor { get; init; }
    public Color FocusRingColor { get; init; }
    public Color SuccessColor { get; init; }
    public Color WarningColor { get; init; }
    public Color DangerColor { get; init; }
    public Color TrackVideo { get; init; }
    public Color TrackVideoClip { get; init; }
    public Color TrackVideoLane { get; init; }
    public Color TrackZoom { get; init; }
    public Color TrackZoomLane { get; init; }
    public Color TrackEffect { get; init; }
    public Color TrackEffectLane { get; init; }
    public Color TrackShortcutLane { get; init; }
    public Color TrackShortcutText { get; init; }

    /// <summary>
    /// Plain aliases: each gradient pair receives one token in FromTokens, so the Bottom half
    /// stands for the whole surface.
    /// </summary>
    public Color SurfaceApp => ShellBottom;
    public Color SurfaceStage => CanvasBottom;
    public Color SurfacePanel => PanelBottom;
    public Color SurfaceControl => Button;
    public Color SurfaceHover => ButtonHover;
    public Color BorderSubtle => Divider;
    public Color TrackSubtle => RawBorder;

    /// <summary>
    /// High contrast is read on every access, so toggling it takes effect on the next paint without
    /// rebuilding the palette.
    /// </summary>
    public Color BorderControl => System.Windows.Forms.SystemInformation.HighContrast
        ? SystemColors.WindowText
        : ControlBoundaryColor;

    public Color TextPrimary => Text;
    public Color TextSecondary => MutedText;

    /// <summary>
    /// Outside high contrast, icons use a blend of MutedText and Text with weight 0.85.
    /// </summary>
    public Color IconText => System.Windows.Forms.SystemInformation.HighContrast
        ? Text
        : UiMotion.Blend(MutedText, Text, 0.85f);

    public Color TextDisabled => System.Windows.Forms.SystemInformation.HighContrast
        ? SystemColors.GrayText
        : DisabledTextColor;

    public Color AccentFill => Accent;

    public Color AccentIndicator => System.Windows.Forms.SystemInformation.HighContrast
        ? SystemColors.Highlight
        : IndicatorColor;

    public Color AccentSubtle => ButtonActive;

    public Color FocusRing => System.Windows.Forms.SystemInformation.HighContrast
        ? SystemColors.Highlight
        : FocusRingColor;

    public Color StatusSuccess => System.Windows.Forms.SystemInformation.HighContrast
        ? SystemColors.Highlight
        : SuccessColor;

    public Color StatusWarning => System.Windows.Forms.SystemInformation.HighContrast
        ? SystemColors.Highlight
        : WarningColor;

    public Color StatusDanger => System.Windows.Forms.SystemInformation.HighContrast
        ? SystemColors.Highlight
        : DangerColor;

    public Color SelectedText
    {
        get
        {
            if (System.Windows.Forms.SystemInformation.HighContrast)
            {
                return SystemColors.HighlightText;
            }

            // Color.Empty marks an unset value, which falls back to the indicator colour.
            return SelectedTextColor.IsEmpty ? AccentIndicator : SelectedTextColor;
        }
    }

    public static EditorThemePalette FromTokens(IReadOnlyDictionary<string, Color> tokens)
    {
        // Any token named below must be present; a missing key fails at the dictionary indexer.
        ArgumentNullException.ThrowIfNull(tokens);
        var T = (string name) => tokens[name];
        var panel = T("panelSurface");
        // Relative luminance runs from 0 (black) to 1 (white); a panel under 0.2 counts as dark,
        // and that flag picks the softening amounts below and sets IsDark.
        var dark = GaldaVioThemeTokens.RelativeLuminance(panel) < 0.2;
        // The structural line (border) is authored as a full-contrast ink so the core validator
        // can prove its >= 3:1 guarantee against every surface. The app paints that ink as a
        // *hairline*, so it is softened toward its own surface here - the membrane separation
        // between panel and stage survives, the contour line it was drawn from does not.
        var Soften = (Color line, Color surface, double darkAmount, double lightAmount)
            => GaldaVioThemeTokens.Mix(surface, line, dark ? darkAmount : lightAmount);
        // Dark panels use mix weight 0.35 and light panels 0.60 between the panel surface and the
        // border ink; Border and Divider both receive this result.
        var hairline = Soften(T("border"), panel, 0.35, 0.60);
        // Selected tracks carry the selected-state tint as their wash, so the indicator hue is
        // carried onto it (the indicator) rather than left to wash out - see SelectedText.
        var indicator = T("accentIndicator");
        // Each pass mixes from the original accentIndicator toward textPrimary at step/20, so
        // weights grow 0.05, 0.10, … and are not cumulative. Example: if 0.15 first reaches 4.5:1
        // against selectedTint, the loop stops after step 3. If no weight reaches it, the last
        // colour tried is the weight-1.0 mix, tried at step 20.
        for (var step = 1; step <= 20 && GaldaVioThemeTokens.Contrast(indicator, T("selectedTint")) < 4.5; step++)
        {
            indicator = GaldaVioThemeTokens.Mix(T("accentIndicator"), T("textPrimary"), step / 20d);
        }

        // Positional order matters: top and bottom of each gradient get the same token, so
        // surfaces paint flat; Card and Texture reuse the panel, Input and Badge reuse
        // controlSurface, and ButtonActive takes the selected tint.
        return new EditorThemePalette(T("appSurface"), T("appSurface"), panel, panel,
            T("stageSurface"), T("stageSurface"), hairline, hairline, T("textPrimary"),
            T("textSecondary"), T("controlSurface"), T("hoverSurface"), T("selectedTint"), panel,
            T("controlSurface"), T("controlSurface"), T("accent"), T("accentHover"), T("accentText"),
            T("checkerLight"), T("checkerDark"), panel)
        {
            IsDark = dark,
            ControlBoundaryColor = T("controlBorder"),
            RawBorder = T("border"),
            InputOutline = Soften(T("controlBorder"), T("controlSurface"), 0.22, 0.50),
            DisabledTextColor = T("textDisabled"),
            IndicatorColor = T("accentIndicator"),
            SelectedTextColor = indicator,
            FocusRingColor = T("focusRing"),
            SuccessColor = T("success"),
            WarningColor = T("warning"),
            DangerColor = T("danger"),
            TrackVideo = T("trackVideo"),
            TrackVideoClip = T("trackVideoClip"),
            TrackVideoLane = T("trackVideoLane"),
            TrackZoom = T("trackZoom"),
            TrackZoomLane = T("trackZoomLane"),
            TrackEffect = T("trackEffect"),
            TrackEffectLane = T("trackEffectLane"),
            TrackShortcutLane = T("trackShortcutLane"),
            TrackShortcutText = T("trackShortcutText")
        };
    }

    // Fired when the user confirms a new default theme, so every open editor recolours itself
    // live instead of reading the preference only once at construction (which left the editor
    // the window was opened from stuck on its old palette).
    public static event Action<EditorThemePreference>? AppearanceChanged;

    /// <summary>
    /// Does nothing when no handler is attached; handlers run synchronously on the caller's thread.
    /// </summary>
    public static void NotifyAppearanceChanged(EditorThemePreference preference) => AppearanceChanged?.Invoke(preference);

    /// <summary>
    /// High contrast wins over both the preference and the active theme.
    /// </summary>
    public static EditorThemePalette Resolve(EditorThemePreference preference)
    {
        if (System.Windows.Forms.SystemInformation.HighContrast)
        {
            return HighContrast;
        }

        var theme = GaldaVioThemeCatalog.Active;
        // Light and any other value resolve to the light variant; System follows the cached
        // Windows app-theme setting.
        var dark = preference switch
        {
            EditorThemePreference.Dark => true,
            EditorThemePreference.System => !SystemUsesLightTheme(),
            _ => false
        };

        // Aero is the one theme whose surfaces are not static: the Windows accent and keying
        // colour are sampled off the desktop at palette-resolve time. Every catalog theme but
        // Aero returns false here and resolves to its own fixed pair.
        if (theme.IsGlass)
        {
            // Glass themes skip theme.Light and theme.Dark and get their palette from AeroGlass.
            return AeroGlass.Palette(dark);
        }

        // Otherwise the active catalog theme supplies a fixed pair chosen by the dark flag.
        return dark ? theme.Dark : theme.Light;
    }

    /// <summary>
    /// Each access builds a new record from Light. The init-only colours not listed here, such as
    /// ControlBoundaryColor, FocusRingColor and the status colours, keep Light's values. The
    /// semantic properties above mask them with system colours while high contrast is on.
    /// </summary>
    private static EditorThemePalette HighContrast => Light with
    {
        ShellTop = SystemColors.Window,
        ShellBottom = SystemColors.Window,
        PanelTop = SystemColors.Window,
        PanelBottom = SystemColors.Window,
        CanvasTop = SystemColors.Window,
        CanvasBottom = SystemColors.Window,
        Border = SystemColors.WindowText,
        Divider = SystemColors.GrayText,
        RawBorder = SystemColors.WindowText,
        InputOutline = SystemColors.WindowText,
        Text = SystemColors.WindowText,
        MutedText = SystemColors.WindowText,
        Button = SystemColors.Window,
        ButtonHover = SystemColors.Control,
        ButtonActive = SystemColors.Highlight,
        Card = SystemColors.Window,
        Input = SystemColors.Window,
        Badge = SystemColors.Control,
        Accent = SystemColors.Highlight,
        AccentHover = SystemColors.Highlight,
        AccentText = SystemColors.HighlightText,
        CheckerLight = SystemColors.Window,
        CheckerDark = SystemColors.Control,
        Texture = SystemColors.Window,
        TrackVideo = SystemColors.Highlight,
        TrackVideoClip = SystemColors.Control,
        TrackVideoLane = SystemColors.Window,
        TrackZoom = SystemColors.Highlight,
        TrackZoomLane = SystemColors.Window,
        TrackEffect = SystemColors.Highlight,
        TrackEffectLane = SystemColors.Window,
        TrackShortcutLane = SystemColors.Window,
        TrackShortcutText = SystemColors.HighlightText
    };

    /// <summary>
    /// Reads the cached value and does not query Windows on each call.
    /// </summary>
    private static bool SystemUsesLightTheme() => WindowsAppearanceCache.UsesLightTheme;
}
