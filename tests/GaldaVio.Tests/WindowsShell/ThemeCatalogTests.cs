using System.Drawing;
using System.Text.Json;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.WindowsShell;

public sealed class ThemeCatalogTests
{
    private static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    private static string ThemeJson(string id, string name, string? group, bool withDark = true)
    {
        var theme = new Dictionary<string, object?>
        {
            ["id"] = id,
            ["name"] = name,
            ["font"] = new Dictionary<string, string> { ["body"] = "Manrope" },
            ["material"] = "Glass",
            ["icons"] = "duotone",
            ["light"] = GaldaVioThemeTokens.DefaultLight.ToDictionary(entry => entry.Key, entry => Hex(entry.Value)),
        };
        if (group is not null) theme["group"] = group;
        if (withDark) theme["dark"] = GaldaVioThemeTokens.DefaultDark.ToDictionary(entry => entry.Key, entry => Hex(entry.Value));
        return JsonSerializer.Serialize(theme);
    }

    [Fact]
    public void ParsingAThemeFileKeepsItsChoicesAndFilesUserThemesUnderCustom()
    {
        var bundled = GaldaVioThemeCatalog.Parse(ThemeJson("ocean-2", "  Ocean  ", "Calm"), "bundled");
        Assert.Equal(("ocean-2", "Ocean", "bundled"), (bundled.Id, bundled.Name, bundled.Source));
        // A missing display face takes the body face; the material matches without regard to case.
        Assert.Equal(("Manrope", "Manrope"), (bundled.BodyFont, bundled.DisplayFont));
        Assert.True(bundled.IsGlass);
        Assert.Equal(GaldaVioIconStyle.Duotone, bundled.IconStyle);
        Assert.Equal("Calm", bundled.Group);
        // Each variant's colours reach its palette.
        Assert.Equal((GaldaVioThemeTokens.DefaultLight["accent"], GaldaVioThemeTokens.DefaultDark["accent"]), (bundled.Light.Accent, bundled.Dark.Accent));

        // A user theme never lands in a built-in section, and an unknown section reads as Custom.
        Assert.Equal("Custom", GaldaVioThemeCatalog.Parse(ThemeJson("ocean-2", "Ocean", "Calm"), "user").Group);
        Assert.Equal("Custom", GaldaVioThemeCatalog.Parse(ThemeJson("ocean-2", "Ocean", "Neon"), "bundled").Group);
        // An empty name shows the id.
        Assert.Equal("ocean-2", GaldaVioThemeCatalog.Parse(ThemeJson("ocean-2", " ", null), "user").Name);

        // Ids outside 1-40 lowercase letters, digits and dashes, and a theme without both variants, are refused.
        foreach (var id in new[] { "Ocean", "-ocean", "ocean theme", new string('a', 41), "" })
            Assert.Throws<FormatException>(() => GaldaVioThemeCatalog.Parse(ThemeJson(id, "Ocean", null), "user"));
        Assert.Throws<FormatException>(() => GaldaVioThemeCatalog.Parse(ThemeJson("ocean", "Ocean", null, withDark: false), "user"));
    }
}
