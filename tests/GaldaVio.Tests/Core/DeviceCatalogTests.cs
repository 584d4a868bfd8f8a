using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.Core;

public sealed class DeviceCatalogTests
{
    [Fact]
    public void TheBundledDevicesLoadWithTheDrawnBrowserLastAndOldIdsResolve()
    {
        var ids = DeviceCatalog.All.Select(device => device.Id).ToArray();
        Assert.Equal(["laptop-16", "phone-6-9"], ids[..2]);
        Assert.True(DeviceCatalog.All[^1].Drawn);

        Assert.Equal("phone-6-9", DeviceCatalog.Resolve("phone-6-3").Id);
        Assert.Equal("laptop-16", DeviceCatalog.Resolve("no-such-device").Id);

        var laptop = DeviceCatalog.Resolve(DeviceFrameSettings.DefaultDevice);
        var angle = laptop.Angle(DeviceFrameSettings.DefaultAngle);
        var colour = laptop.Colour(DeviceFrameSettings.DefaultColour);
        Assert.Equal(1.6, laptop.ScreenAspect);
        Assert.Equal(new System.Numerics.Vector2(1440, 880), angle.BottomRight);
        Assert.Equal("laptop-16-hero-graphite.webp", DeviceCatalog.PlateResource(laptop, angle, colour));

        // The plate decodes downsampled to the requested longest side.
        using var thumbnail = DeviceCatalog.Thumbnail(laptop, angle, colour, 160);
        Assert.NotNull(thumbnail);
        Assert.True(Math.Max(thumbnail.Width, thumbnail.Height) <= 160);
    }

    [Fact]
    public void EveryBundledLutParses()
    {
        Assert.All(RecordingLutPresets.All, preset => Assert.StartsWith("TITLE", preset.Cube));
    }
}
