/*
 * Supplies the menu renderer's professional color table with colors from an editor theme palette,
 * so drop-down backgrounds, borders, hover and pressed highlights, separators and check
 * backgrounds all follow the theme.
 */
namespace GaldaVio.Windows;

/// <summary>
/// Professional menu color table that takes its colors from the editor theme.
/// </summary>
sealed class EditorMenuColorTable : ProfessionalColorTable
{
    private readonly EditorThemePalette _theme;

    public EditorMenuColorTable(EditorThemePalette theme)
    {
        _theme = theme;
        // Turning system colors off stops the base table from drawing its own defaults from system
        // colors for any property not overridden here.
        UseSystemColors = false;
    }

    public override Color ToolStripDropDownBackground => _theme.PanelBottom;
    public override Color ImageMarginGradientBegin => _theme.PanelBottom;
    public override Color ImageMarginGradientMiddle => _theme.PanelBottom;
    public override Color ImageMarginGradientEnd => _theme.PanelBottom;

    public override Color MenuBorder => _theme.Border;
    public override Color MenuItemBorder => _theme.Border;

    // Single flat highlight with no gradient.
    public override Color MenuItemSelected => _theme.ButtonHover;
    /// <summary>
    /// The gradient begin and end stops both return the hover color, so the selected gradient stays
    /// flat.
    /// </summary>
    public override Color MenuItemSelectedGradientBegin => _theme.ButtonHover;
    public override Color MenuItemSelectedGradientEnd => _theme.ButtonHover;
    /// <summary>
    /// Pressed items use ButtonActive for all three gradient stops, which gives a flat pressed
    /// fill.
    /// </summary>
    public override Color MenuItemPressedGradientBegin => _theme.ButtonActive;
    public override Color MenuItemPressedGradientMiddle => _theme.ButtonActive;
    public override Color MenuItemPressedGradientEnd => _theme.ButtonActive;
    public override Color SeparatorDark => _theme.Divider;
    /// <summary>
    /// The light separator line matches the drop-down background, so only the Divider line stands
    /// out.
    /// </summary>
    public override Color SeparatorLight => _theme.PanelBottom;
    public override Color CheckBackground => _theme.ButtonActive;
    public override Color CheckSelectedBackground => _theme.ButtonActive;
}
