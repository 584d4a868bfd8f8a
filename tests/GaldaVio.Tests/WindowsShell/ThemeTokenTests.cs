using System.Drawing;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.WindowsShell;

public sealed class ThemeTokenTests
{
    [Fact]
    public void CompletingAVariantPushesWeakColoursUpToTheContrastFloors()
    {
        // A dark variant whose secondary text, control border and accent sit almost on the panel
        // colour: Complete must move each of them until the WCAG floors hold.
        var panel = Color.FromArgb(30, 30, 34);
        var source = new Dictionary<string, Color>
        {
            ["appSurface"] = Color.FromArgb(20, 20, 24),
            ["panelSurface"] = panel,
            ["stageSurface"] = Color.FromArgb(14, 14, 16),
            ["textPrimary"] = Color.FromArgb(236, 236, 240),
            ["accent"] = Color.FromArgb(40, 40, 60),
            ["textSecondary"] = Color.FromArgb(34, 34, 38),
            ["controlBorder"] = panel
        };

        Dictionary<string, Color> done = GaldaVioThemeTokens.Complete(source, dark: true);

        Assert.True(GaldaVioThemeTokens.Contrast(done["textSecondary"], panel) >= 4.5);
        Assert.True(GaldaVioThemeTokens.Contrast(done["controlBorder"], panel) >= 3.0);
        Assert.True(GaldaVioThemeTokens.Contrast(done["accentIndicator"], panel) >= 3.0);
        Assert.True(GaldaVioThemeTokens.Contrast(done["accentIndicator"], done["selectedTint"]) >= 3.0);
        Assert.True(GaldaVioThemeTokens.Contrast(done["focusRing"], panel) >= 3.0);
        // Every token name ends up filled, and the caller's map is left as it was.
        Assert.All(GaldaVioThemeTokens.Names, name => Assert.True(done.ContainsKey(name), name));
        Assert.Equal(panel, source["controlBorder"]);
        // The pushes move away from the panel: toward white on a dark variant.
        Assert.True(GaldaVioThemeTokens.RelativeLuminance(done["textSecondary"]) > GaldaVioThemeTokens.RelativeLuminance(source["textSecondary"]));
    }

    [Fact]
    public void AVariantWithoutARequiredTokenIsRejected()
    {
        var source = new Dictionary<string, Color>(GaldaVioThemeTokens.DefaultLight);
        source.Remove("accent");

        Assert.Throws<FormatException>(() => GaldaVioThemeTokens.Complete(source, dark: false));
    }

    [Fact]
    public void HexParsingAcceptsOnlySixDigitColoursAndForcesOpaqueAlpha()
    {
        Assert.True(GaldaVioThemeTokens.TryParseHex("#6133E5", out Color color));
        Assert.Equal(Color.FromArgb(255, 0x61, 0x33, 0xE5), color);
        foreach (string? text in new[] { null, "#FFF", "6133E5", " #6133E5", "#6133E5FF", "#GG33E5" })
        {
            Assert.False(GaldaVioThemeTokens.TryParseHex(text, out Color rejected));
            Assert.Equal(Color.Empty, rejected);
        }
    }

    [Fact]
    public void ContrastAndMixFollowTheWcagFormulaAndRoundHalvesToEven()
    {
        Assert.Equal(21.0, GaldaVioThemeTokens.Contrast(Color.Black, Color.White), 6);
        Assert.Equal(1.0, GaldaVioThemeTokens.Contrast(Color.Red, Color.Red), 6);
        // 0 + 255 * 0.5 = 127.5, which rounds to the even 128; alpha is always opaque.
        Assert.Equal(Color.FromArgb(255, 128, 128, 128), GaldaVioThemeTokens.Mix(Color.FromArgb(0, 0, 0, 0), Color.White, 0.5));
        Assert.Equal(Color.FromArgb(255, 126, 126, 126), GaldaVioThemeTokens.Mix(Color.FromArgb(253, 253, 253), Color.Black, 0.5));
    }
}
