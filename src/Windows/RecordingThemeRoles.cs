using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// Tags controls with the palette roles their back and text colours come from, so a theme change
/// can recolour them from the new palette instead of guessing from the old colours. The tags are
/// held weakly, so a disposed control takes its tag with it.
/// </summary>
internal static class RecordingThemeRoles
{
    private sealed record Roles(RecordingThemeRole? Background, RecordingThemeRole? Foreground);

    private static readonly ConditionalWeakTable<Control, Roles> Tags = new();

    /// <summary>
    /// Tags <paramref name="control"/>; a role left null keeps the control's colour on that side
    /// untagged.
    /// </summary>
    public static void SetThemeRole(this Control control, RecordingThemeRole? background = null, RecordingThemeRole? foreground = null)
    {
        ArgumentNullException.ThrowIfNull(control);
        Tags.AddOrUpdate(control, new Roles(background, foreground));
    }

    /// <summary>False, with both roles null, when the control carries no tag.</summary>
    public static bool TryGetRoles(Control control, out RecordingThemeRole? background, out RecordingThemeRole? foreground)
    {
        ArgumentNullException.ThrowIfNull(control);
        if (Tags.TryGetValue(control, out Roles? roles))
        {
            background = roles.Background;
            foreground = roles.Foreground;
            return true;
        }
        background = null;
        foreground = null;
        return false;
    }

    public static Color Resolve(EditorThemePalette theme, RecordingThemeRole role)
    {
        ArgumentNullException.ThrowIfNull(theme);
        return role switch
        {
            RecordingThemeRole.ShellTop => theme.ShellTop,
            RecordingThemeRole.ShellBottom => theme.ShellBottom,
            RecordingThemeRole.PanelTop => theme.PanelTop,
            RecordingThemeRole.PanelBottom => theme.PanelBottom,
            RecordingThemeRole.CanvasTop => theme.CanvasTop,
            RecordingThemeRole.CanvasBottom => theme.CanvasBottom,
            RecordingThemeRole.Button => theme.Button,
            RecordingThemeRole.ButtonHover => theme.ButtonHover,
            RecordingThemeRole.ButtonActive => theme.ButtonActive,
            RecordingThemeRole.Card => theme.Card,
            RecordingThemeRole.Input => theme.Input,
            RecordingThemeRole.Badge => theme.Badge,
            RecordingThemeRole.Accent => theme.Accent,
            RecordingThemeRole.AccentHover => theme.AccentHover,
            RecordingThemeRole.CheckerLight => theme.CheckerLight,
            RecordingThemeRole.CheckerDark => theme.CheckerDark,
            RecordingThemeRole.Texture => theme.Texture,
            RecordingThemeRole.Text => theme.Text,
            RecordingThemeRole.MutedText => theme.MutedText,
            RecordingThemeRole.AccentText => theme.AccentText,
            RecordingThemeRole.AccentIndicator => theme.IndicatorColor,
            RecordingThemeRole.TextDisabled => theme.DisabledTextColor,
            _ => theme.Text,
        };
    }
}
