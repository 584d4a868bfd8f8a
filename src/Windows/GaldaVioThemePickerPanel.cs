namespace GaldaVio.Windows;

/// <summary>Layout constants of the theme gallery page.</summary>
internal static class GaldaVioThemePickerPanel
{
    /// <summary>Room left under the last theme card so the page can scroll it clear of the window edge.</summary>
    private const int PageBottomSlackDip = 24;

    /// <summary>The bottom slack in device pixels at the given DPI.</summary>
    public static int PageBottomSlackPx(int deviceDpi) => GaldaVioDesign.Scale(PageBottomSlackDip, deviceDpi);
}
