namespace GaldaVio.Windows;

/// <summary>Short themed confirmations over a window, built on <see cref="ModernMessageDialog"/>.</summary>
internal static class ModernDialog
{
    /// <summary>
    /// Shows an information question with a confirm and a cancel button and returns OK or Cancel.
    /// The dialog takes the owner's chrome palette when it has one.
    /// </summary>
    public static DialogResult Info(IWin32Window? owner, string title, string message, string confirmText, string cancelText)
    {
        EditorThemePalette theme = owner is ModernChromeForm chrome
            ? chrome.ChromeTheme
            : EditorThemePalette.Resolve(GaldaVio.Core.EditorThemePreference.System);
        (string Text, DialogResult Result)[] choices = [(confirmText, DialogResult.OK), (cancelText, DialogResult.Cancel)];
        using var dialog = new ModernMessageDialog(theme, title, message, AppDialogKind.Information, choices, 0);
        return owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
    }
}
