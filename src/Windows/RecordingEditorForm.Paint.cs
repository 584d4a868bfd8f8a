using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Light themes are returned unchanged.
    /// </summary>
    private static EditorThemePalette StudioPalette(EditorThemePalette theme)
    {
        if (!theme.IsDark)
        {
            return theme;
        }

        // Dark themes use a studio card mixed from the panel bottom and button colours.
        return theme with
        {
            Card = GaldaVioThemeTokens.Mix(theme.PanelBottom, theme.Button, .45)
        };
    }
}
