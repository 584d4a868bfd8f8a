/*
 * Immutable theme description pairing fonts with light and dark EditorThemePalette values, plus
 * optional glass, grouping and icon-set settings given through init.
 */
namespace GaldaVio.Windows;

internal sealed record GaldaVioTheme(string Id, string Name, string BodyFont, string DisplayFont, EditorThemePalette Light, EditorThemePalette Dark, string Source)
{
    public bool IsGlass { get; init; }

    /// <summary>Display category.</summary>
    public string Group { get; init; } = "Custom";
    public GaldaVioIconStyle IconStyle { get; init; }

    /// <summary>Preferred vector icon-set name (matched case-insensitively inside Assets/Icons).</summary>
    public string? IconSet { get; init; }
    /// <summary>
    /// List and combo box controls show the theme by its name.
    /// </summary>
    public override string ToString() => Name;
}
