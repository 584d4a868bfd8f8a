namespace GaldaVio.Windows;

/// <summary>
/// Puts a tool window (capture history, quick access) on the Aero glass of its own chrome palette,
/// and repaints it when its monitor's DPI changes so the backdrop is laid out again.
/// </summary>
internal static class HostGlass
{
    public static void Register(Form form)
    {
        ArgumentNullException.ThrowIfNull(form);
        Func<EditorThemePalette> palette = form is ModernChromeForm chrome
            ? () => chrome.ChromeTheme
            : () => EditorThemePalette.Resolve(GaldaVio.Core.EditorThemePreference.System);
        AeroGlass.ApplyGlassTree(form, palette);
        form.DpiChanged += (_, _) => form.Invalidate(true);
    }
}
