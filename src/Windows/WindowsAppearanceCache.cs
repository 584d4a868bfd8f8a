using Microsoft.Win32;

namespace GaldaVio.Windows;

/// <summary>
/// The Windows app theme (light or dark) read once from the Personalize key and kept, so theme
/// resolution does not query the registry on every palette lookup. A preference change refreshes
/// it off the UI thread; after <see cref="Shutdown"/> the last value stays.
/// </summary>
internal static class WindowsAppearanceCache
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private static volatile bool s_usesLightTheme = true;
    private static volatile bool s_active;

    /// <summary>Windows apps use the light theme; true when the setting cannot be read.</summary>
    public static bool UsesLightTheme => s_usesLightTheme;

    public static void Initialize()
    {
        s_active = true;
        s_usesLightTheme = ReadUsesLightTheme();
    }

    /// <summary>Reads the setting again; does nothing once shut down.</summary>
    public static Task RefreshAsync() => Task.Run(() =>
    {
        if (s_active) s_usesLightTheme = ReadUsesLightTheme();
    });

    public static void Shutdown() => s_active = false;

    private static bool ReadUsesLightTheme()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return true;
        }
    }
}
