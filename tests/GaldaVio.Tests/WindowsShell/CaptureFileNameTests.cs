/*
 * Tests FileNameTemplateFormatter. The default recipe names a frame by time taken and pixel size,
 * adding a capture-scale suffix per policy and an export-scale suffix and extension per recipe. A
 * custom template fills app and window title with unsafe characters replaced. It takes the first
 * number not used in the folder, and leaves unknown tokens in place. FindUnknownTokens reports the
 * unknown tokens.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using Xunit;

namespace GaldaVio.Tests.WindowsShell;

public sealed class CaptureFileNameTests
{
    /// <summary>
    /// A fixed time, which appears as 20260304_050607 in the names.
    /// </summary>
    private static readonly DateTime Taken = new(2026, 3, 4, 5, 6, 7);

    private static AcquiredFrame Frame(double captureScale, WindowDescriptor? window = null)
    {
        // DPI is 96 times the scale, so both agree on the capture scale.
        var display = new DisplayDescriptor(0, "test", new DesktopPhysicalRect(0, 0, 300, 200), 96 * captureScale, 96 * captureScale, captureScale, true);
        return new AcquiredFrame(new byte[300 * 200 * 4], 300, 200, display, "B8G8R8A8", "sRGB", "premultiplied", false, 0, window: window);
    }

    [Fact]
    public void DefaultTemplateNamesTheCaptureByTimeSizeAndScaleUnderEachSuffixPolicy()
    {
        var recipe = ExportRecipe.Default;
        Assert.Equal("GaldaVio_20260304_050607_300x200.png",
            FileNameTemplateFormatter.CreateSuggestedFileName(Frame(1), recipe, Taken));
        // Under the default policy a scale other than 1 adds a suffix such as _1.25x.
        Assert.Equal("GaldaVio_20260304_050607_300x200_1.25x.png",
            FileNameTemplateFormatter.CreateSuggestedFileName(Frame(1.25), recipe, Taken));
        // Always writes _1x even at scale 1; the 2x export adds @2x, and Jpeg makes the extension
        // .jpg.
        Assert.Equal("GaldaVio_20260304_050607_300x200_1x@2x.jpg",
            FileNameTemplateFormatter.CreateSuggestedFileName(Frame(1), recipe with
            {
                CaptureScaleSuffixPolicy = CaptureScaleSuffixPolicy.Always,
                Scale = ExportScale.TwoX,
                Format = ExportImageFormat.Jpeg
            }, Taken));
        Assert.Equal("GaldaVio_20260304_050607_300x200.png",
            FileNameTemplateFormatter.CreateSuggestedFileName(Frame(1.25), recipe with { CaptureScaleSuffixPolicy = CaptureScaleSuffixPolicy.Never }, Taken));
    }

    [Fact]
    public void NumberTokenTakesTheFirstFreeNumberAndWindowTextIsMadeSafe()
    {
        // The title "a/b: c?" becomes "a_b_ c_": the slash, colon and question mark each become an
        // underscore, and spaces are kept.
        var window = new WindowDescriptor(1, 2, "notepad", "a/b: c?", "Edit",
            Frame(1).Source, default, default, default, false, false, 0);
        var recipe = ExportRecipe.Default with { FileNameTemplate = "{app} {title} {n} {unknown}" };
        var folder = Directory.CreateTempSubdirectory("galdavio-names-");
        try
        {
            // With an empty folder the counter starts at 001, padded to three digits.
            Assert.Equal("notepad a_b_ c_ 001 {unknown}.png",
                FileNameTemplateFormatter.CreateSuggestedFileName(Frame(1, window), recipe, Taken, folder.FullName));
            File.WriteAllBytes(Path.Combine(folder.FullName, "notepad a_b_ c_ 001 {unknown}.png"), [1]);
            File.WriteAllBytes(Path.Combine(folder.FullName, "notepad a_b_ c_ 002 {unknown}.png"), [1]);
            // 001 and 002 now exist, so the next free number is 003.
            Assert.Equal("notepad a_b_ c_ 003 {unknown}.png",
                FileNameTemplateFormatter.CreateSuggestedFileName(Frame(1, window), recipe, Taken, folder.FullName));
            // Known tokens are not reported; only {unknown} is.
            Assert.Equal(["{unknown}"], FileNameTemplateFormatter.FindUnknownTokens(recipe.FileNameTemplate));
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
