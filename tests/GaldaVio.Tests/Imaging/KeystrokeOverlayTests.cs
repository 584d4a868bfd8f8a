using GaldaVio.Core;
using GaldaVio.Imaging;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class KeystrokeOverlayTests
{
    [Fact]
    public void KeysShowAsABadgeAtTheAnchorAndClicksAsARingUntilTheyExpire()
    {
        const int width = 400, height = 200, stride = width * 4;
        var frame = new byte[stride * height];
        for (var i = 0; i < frame.Length; i += 4)
        {
            frame[i] = frame[i + 1] = frame[i + 2] = 128;
            frame[i + 3] = 255;
        }
        var options = RecordingOverlayOptions.Disabled with { ShowKeystrokes = true, ShowMouseClicks = true };
        var compositor = new RecordingOverlayCompositor(options);
        var desktop = new DesktopPhysicalRect(0, 0, width, height);
        RecordingOverlayEvent[] events =
        [
            new(RecordingOverlayEventKind.Keystroke, TimeSpan.Zero, 0, 0, RecordingOverlayMouseButton.None,
                0x53, RecordingOverlayKeyModifiers.Control),
            new(RecordingOverlayEventKind.MouseClick, TimeSpan.Zero, 100, 50, RecordingOverlayMouseButton.Primary,
                0, RecordingOverlayKeyModifiers.None),
        ];

        compositor.CompositeFrame(frame, width, height, stride, desktop, TimeSpan.FromMilliseconds(100), events, true, true);

        byte Blue(int x, int y) => frame[y * stride + x * 4];
        // Scale 2: the badge is 42 pixels high, 24 above the bottom edge, centred; it holds dark panel and light text.
        var badge = Enumerable.Range(134, 42).SelectMany(y => Enumerable.Range(150, 100).Select(x => Blue(x, y))).ToArray();
        Assert.Contains(badge, value => value < 50);
        Assert.Contains(badge, value => value > 200);
        Assert.Equal(128, Blue(200, 100));
        Assert.Equal(128, Blue(200, 20));
        // The click ring has grown to radius 18 at this age, two pixels thick, in the accent blue; its middle is
        // only a third as strong.
        Assert.True(Blue(117, 50) > 200);
        Assert.True(Blue(100, 50) is > 128 and < 200);

        // Once both have outlived their time nothing more is drawn.
        var later = frame.ToArray();
        for (var i = 0; i < later.Length; i += 4)
        {
            later[i] = later[i + 1] = later[i + 2] = 128;
        }
        compositor.CompositeFrame(later, width, height, stride, desktop, TimeSpan.FromSeconds(3), [], true, true);
        Assert.All(later.Where((_, index) => index % 4 != 3), value => Assert.Equal(128, value));
    }
}
