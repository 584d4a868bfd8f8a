using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.WindowsShell;

public sealed class GifExportOptionsTests
{
    [Fact]
    public void OptionsAreClampedToTheOfferedChoicesAndTheSmallerFilePresetCapsFrameRateAndPalette()
    {
        var small = new GifExportOptions(60, 2000, GifExportPreset.SmallerFile, (GifEdgeMatte)9).Normalize();
        Assert.Equal(new GifExportOptions(12, 960, GifExportPreset.SmallerFile, GifEdgeMatte.None), small);
        Assert.Equal((128, 43), (small.PaletteColorCount, small.PaletteQuality));
        var unknown = new GifExportOptions(5, 100, (GifExportPreset)7, GifEdgeMatte.Dark).Normalize();
        Assert.Equal(new GifExportOptions(10, 320, GifExportPreset.HighQuality, GifEdgeMatte.Dark), unknown);
        Assert.Equal((256, 100), (unknown.PaletteColorCount, unknown.PaletteQuality));

        // The longest edge fits the maximum and a smaller source is never enlarged.
        Assert.Equal(new RecordingEditVideoOutputPlan(640, 360, 640, 360), GifExportOptions.Default.CreatePlan(1920, 1080));
        Assert.Equal(new RecordingEditVideoOutputPlan(360, 640, 360, 640), GifExportOptions.Default.CreatePlan(1080, 1920));
        Assert.Equal(new RecordingEditVideoOutputPlan(320, 200, 320, 200), GifExportOptions.Default.CreatePlan(320, 200));

        // One second at 15 fps: 640 x 360 x 0.55 bytes x (1 + 14 x 0.12 changed) + a 3 KB palette.
        Assert.Equal(342_681, GifExportOptions.Default.EstimateBytes(640, 360, 10_000_000, framePolicyActive: false));
        Assert.Equal(0, GifExportOptions.Default.EstimateBytes(640, 360, 0, framePolicyActive: false));
    }
}
