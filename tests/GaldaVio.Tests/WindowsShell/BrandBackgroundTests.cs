/*
 * Checks brand artwork. BrandPalette reads colours from a logo PNG, and BrandBackgroundChoice
 * renders them into a JPEG whose size follows the requested aspect. The same seed gives the same
 * bytes. A brand kit saved from a screenshot style with a shadow must give that shadow back when
 * turned into a screenshot style again.
 */
using GaldaVio.Core;
using GaldaVio.Windows;
using SkiaSharp;
using Xunit;

namespace GaldaVio.Tests.WindowsShell;

public sealed class BrandBackgroundTests
{
    [Fact]
    public void ALogosColoursRenderAReproducibleBackgroundShapedToTheAspect()
    {
        string folder = Path.Combine(Path.GetTempPath(), "galdavio-brand-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // A two-colour logo on a transparent ground.
            string logo = Path.Combine(folder, "logo.png");
            using (var bitmap = new SKBitmap(new SKImageInfo(64, 64, SKColorType.Rgba8888, SKAlphaType.Unpremul)))
            {
                bitmap.Erase(SKColors.Transparent);
                using (var canvas = new SKCanvas(bitmap))
                {
                    // A red left half 32 wide and a blue strip 16 wide; the last 16 columns stay
                    // transparent.
                    canvas.DrawRect(0, 0, 32, 64, new SKPaint { Color = new SKColor(0xE0, 0x30, 0x40) });
                    canvas.DrawRect(32, 0, 16, 64, new SKPaint { Color = new SKColor(0x20, 0x50, 0xD0) });
                }

                // The logo is written as a real PNG file, so FromLogoFile reads it the way it
                // would read a user's logo.
                using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(logo, data.ToArray());
            }

            var colors = BrandPalette.FromLogoFile(logo);
            Assert.NotEmpty(colors);
            // The fixed seed is what lets two renders at one aspect be compared byte for byte.
            var choice = new BrandBackgroundChoice(BrandArtStyle.Wave, colors, Seed: 42);

            byte[] wide = choice.RenderJpeg(16.0 / 9.0);
            // The long side is 2560: 2560 / (16/9) = 1440.
            Assert.Equal(new SKSizeI(2560, 1440), Size(wide));
            Assert.Equal(wide, choice.RenderJpeg(16.0 / 9.0));
            // Portrait keeps the long side on the height; a ratio past the range is clamped, and
            // one that is no number falls back to 16:9.
            Assert.Equal(new SKSizeI(1280, 2560), Size(choice.RenderJpeg(0.5)));
            // A ratio of 40 is held to 5:1, giving 2560 by 512.
            Assert.Equal(new SKSizeI(2560, 512), Size(choice.RenderJpeg(40)));
            Assert.Equal(new SKSizeI(2560, 1440), Size(choice.RenderJpeg(double.NaN)));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void AKitSavedFromAShadowedScreenshotWithoutLightingKeepsTheShadow()
    {
        var style = CanvasVisualStyle.Default with { Shadow = true };
        var kit = BrandKits.FromScreenshot("Kit", style, "Inter", new AppPaths());

        // The style passed in has no shadow, so the true Shadow here comes from the kit.
        Assert.True(BrandKits.ToScreenshot(kit, CanvasVisualStyle.Default, []).Shadow);
    }

    private static SKSizeI Size(byte[] jpeg)
    {
        // Only the header is decoded, to read the format and the pixel size.
        using var codec = SKCodec.Create(new MemoryStream(jpeg));
        Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
        return codec.Info.Size;
    }
}
