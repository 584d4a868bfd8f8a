using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Readies what the first editor window would otherwise load while the user waits: its theme
/// palette, the bundled annotation fonts and the intro style library. Runs once, in the
/// background, a few seconds after the tray is up; a failure is only journalled.
/// </summary>
internal static class EditorPrewarm
{
    private const int IdleDelayMilliseconds = 4000;
    private static int _started;

    public static void StartWhenIdle(AppSettings settings)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        var theme = settings.EditorTheme;
        _ = Task.Run(async () =>
        {
            await Task.Delay(IdleDelayMilliseconds).ConfigureAwait(false);
            try
            {
                _ = EditorThemePalette.Resolve(theme);
                foreach (var family in AppTypography.AnnotationFontFamilies)
                {
                    _ = AppTypography.FindBundledFamily(family);
                }

                _ = IntroStyleLibrary.All.Count;
            }
            catch (Exception exception)
            {
                UiWorkJournal.Report("editor-prewarm", exception);
            }
        });
    }
}
