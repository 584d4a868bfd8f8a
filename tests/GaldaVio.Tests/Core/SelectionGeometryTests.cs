using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.Core;

public sealed class SelectionGeometryTests
{
    // A 1920×1080 monitor at 100% left of a 2560×1440 primary at 150%.
    private static readonly DisplayDescriptor Left = new(1, "LEFT", new DesktopPhysicalRect(-1920, 0, 0, 1080), 96, 96, 1.0, false);
    private static readonly DisplayDescriptor Primary = new(2, "PRIMARY", new DesktopPhysicalRect(0, 0, 2560, 1440), 144, 144, 1.5, true);
    private static readonly DisplayDescriptor[] Displays = [Left, Primary];

    [Fact]
    public void AnAreaAcrossTwoMonitorsSplitsIntoMonitorLocalSlices()
    {
        var selection = SelectionMath.TryCreate(new DesktopPhysicalRect(-1000, 100, 500, 1300), Displays);

        Assert.NotNull(selection);
        Assert.Equal("mixed 1× / 1.5×", selection.CaptureScaleLabel);
        Assert.Equal("mixed", selection.CaptureScaleMetadata);
        Assert.Collection(
            selection.Slices,
            left =>
            {
                // Clipped at the left monitor's bottom edge, and moved to its own top-left.
                Assert.Equal(new DesktopPhysicalRect(-1000, 100, 0, 1080), left.DestinationBounds);
                Assert.Equal(new MonitorPhysicalRect(920, 100, 1920, 1080), left.SourceBounds);
            },
            primary =>
            {
                Assert.Equal(new DesktopPhysicalRect(0, 100, 500, 1300), primary.DestinationBounds);
                Assert.Equal(new MonitorPhysicalRect(0, 100, 500, 1300), primary.SourceBounds);
            });

        // One monitor gives its bare scale; an area only in the gap below the left monitor and an
        // empty area give no selection.
        Assert.Equal("1.5×", SelectionMath.TryCreate(new DesktopPhysicalRect(10, 10, 20, 20), Displays)!.CaptureScaleLabel);
        Assert.Null(SelectionMath.TryCreate(new DesktopPhysicalRect(-1900, 1100, -1800, 1400), Displays));
        Assert.Null(SelectionMath.TryCreate(new DesktopPhysicalRect(10, 10, 10, 50), Displays));
    }

    [Fact]
    public void ClampingKeepsThePreviousAreaOnTheDesktopWithItsSize()
    {
        Assert.Equal(new DesktopPhysicalRect(-1920, 0, 2560, 1440), SelectionMath.GetVirtualDesktopBounds(Displays));

        // Off the right edge: moved back in, same size.
        Assert.Equal(
            new DesktopPhysicalRect(2060, 900, 2560, 1200),
            SelectionMath.ClampToVirtualDesktop(new DesktopPhysicalRect(3900, 900, 4400, 1200), Displays));
        // Larger than the desktop: capped to it. Inverted: raised to one pixel.
        Assert.Equal(
            new DesktopPhysicalRect(-1920, 0, 2560, 1440),
            SelectionMath.ClampToVirtualDesktop(new DesktopPhysicalRect(-5000, -10, 9000, 3000), Displays));
        Assert.Equal(
            new DesktopPhysicalRect(100, 100, 101, 101),
            SelectionMath.ClampToVirtualDesktop(new DesktopPhysicalRect(100, 100, 50, 50), Displays));
        Assert.Throws<InvalidOperationException>(() => SelectionMath.GetVirtualDesktopBounds([]));
    }
}
