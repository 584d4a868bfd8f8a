/*
 * Checks that TextEffectRenderer turns the same text into visibly different images. Two preset
 * tiles drawn on one background must each leave some pixels that are not the background, and must
 * differ byte for byte. The same family rendered at weights 400 and 700 must give different
 * pixels.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class TextEffectTests
{
    [Fact]
    public void PresetTilesDrawTheirTextInTheirOwnLook()
    {
        // One background serves both tiles and is also the colour the pixel checks compare
        // against.
        var background = new SKColor(20, 20, 24);
        using var neon = TextEffectRenderer.RenderTile(TextEffectPresets.NeonId, "Hey", 240, 96, background);
        using var cloud = TextEffectRenderer.RenderTile(TextEffectPresets.CloudId, "Hey", 240, 96, background);
        Assert.NotNull(neon);
        Assert.NotNull(cloud);

        // Each tile has ink on its background, and the two presets do not draw alike.
        Assert.Contains(neon!.Pixels, pixel => pixel != background);
        Assert.Contains(cloud!.Pixels, pixel => pixel != background);
        // Comparing the raw bytes fails if both presets ink their tiles identically, even though
        // each check above passed.
        Assert.NotEqual(neon.Bytes, cloud.Bytes);
    }

    [Fact]
    public void BoldOfTheSameFamilyDrawsBoldGlyphs()
    {
        // Only fontWeight differs between the two calls, so any pixel difference comes from the
        // weight.
        var regular = TextEffectRenderer.Render("Weight", TextEffectPresets.NeonId, 48, 400,
            TextHorizontalAlignment.Left, 1, fontFamily: "Liberation Sans", fontWeight: 400);
        var bold = TextEffectRenderer.Render("Weight", TextEffectPresets.NeonId, 48, 400,
            TextHorizontalAlignment.Left, 1, fontFamily: "Liberation Sans", fontWeight: 700);

        // The null-forgiving operators assume Render returned an image; a null result fails here
        // with a NullReferenceException rather than an assertion message.
        Assert.NotEqual(regular!.Pixels, bold!.Pixels);
    }
}
