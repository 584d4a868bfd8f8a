/*
 * Loads the bundled device catalog, checks its order and id fallbacks, and decodes one thumbnail
 * for the default laptop frame.
 */
using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.Core;

public sealed class DeviceCatalogTests
{
    [Fact]
    public void TheBundledDevicesLoadWithTheDrawnBrowserLastAndOldIdsResolve()
    {
        Assert.True(DeviceCatalog.All[^1].Drawn);

        Assert.Equal("phone-6-9", DeviceCatalog.Resolve("phone-6-3").Id);
        // An unknown id resolves to the laptop-16 entry instead of failing.
        Assert.Equal("laptop-16", DeviceCatalog.Resolve("no-such-device").Id);

        var laptop = DeviceCatalog.Resolve(DeviceFrameSettings.DefaultDevice);
        var angle = laptop.Angle(DeviceFrameSettings.DefaultAngle);
        var colour = laptop.Colour(DeviceFrameSettings.DefaultColour);
        // The plate decodes downsampled to the requested longest side.
        using var thumbnail = DeviceCatalog.Thumbnail(laptop, angle, colour, 160);
        Assert.NotNull(thumbnail);
        Assert.True(Math.Max(thumbnail.Width, thumbnail.Height) <= 160);
    }
}
