/*
 * Covers AreaDock's starting choices and the hit tests of AreaDockGeometry and
 * AreaDockMenuGeometry. A dock built from options names a known aspect and inserts a requested
 * timer among the fixed ones. It shows Record for video. The geometry checks cover overlapping
 * items, empty panel space, points outside, and menu rows with padding.
 */
using System.Drawing;
using GaldaVio.Core;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.WindowsShell;

public sealed class AreaDockTests
{
    [Fact]
    public void TheDockStartsOnTheRequestedAspectAndTimerAndHitTestsItsItemsAndMenuRows()
    {
        var dock = new AreaDock(AreaPickerOptions.Default with
        {
            AspectRatio = 16d / 9d,
            TimerSeconds = 7,
            Purpose = AreaPickerPurpose.Video,
        });
        Assert.Equal(("16:9", 16d / 9d), (dock.AspectName, dock.AspectRatio));
        // A requested time joins the fixed choices in order.
        Assert.Equal(["Off", "3 s", "5 s", "7 s", "10 s"], dock.TimerNames);
        Assert.Equal((7, "7 s"), (dock.TimerSeconds, dock.TimerName));
        Assert.Equal(("Record", true), (dock.PrimaryText, dock.ShowsPurpose));
        dock.Menu = AreaDockMenu.Timer;
        // Index 3 is "7 s" in the timer names, so opening the timer menu preselects the current
        // timer.
        Assert.Equal(3, dock.MenuSelected);

        // An unknown ratio is free; a negative timer is off and shows no extra choice.
        var free = new AreaDock(AreaPickerOptions.Default with { AspectRatio = 2.5, TimerSeconds = -4 });
        Assert.Equal(("Free", (double?)null), (free.AspectName, free.AspectRatio));
        Assert.Equal(["Off", "3 s", "5 s", "10 s"], free.TimerNames);
        // With the default options the primary button reads Select and the purpose is hidden.
        Assert.Equal(("Select", false, "Off"), (free.PrimaryText, free.ShowsPurpose, free.TimerName));

        var geometry = new AreaDockGeometry(new Rectangle(0, 0, 300, 40));
        geometry.Add(AreaDockItem.Photo, new Rectangle(4, 4, 60, 32));
        geometry.Add(AreaDockItem.Video, new Rectangle(50, 4, 60, 32));
        // The point at x 55 lies in both Photo (4 to 64) and Video (50 to 110), and Photo, added
        // first, is returned.
        Assert.Equal(AreaDockItem.Photo, geometry.Hit(new Point(55, 10)));
        Assert.Equal(AreaDockItem.Video, geometry.Hit(new Point(100, 10)));
        // Inside the dock but on no item is Panel; below its 40-pixel height is None.
        Assert.Equal(AreaDockItem.Panel, geometry.Hit(new Point(200, 10)));
        Assert.Equal(AreaDockItem.None, geometry.Hit(new Point(200, 50)));

        var menu = new AreaDockMenuGeometry(new Rectangle(0, 100, 120, 100), padding: 6, rowHeight: 28, count: 3);
        // Row 2 is x 0 + 6, y 100 + 6 + 2 × 28 = 162, width 120 − 12 = 108, height 28.
        Assert.Equal(new Rectangle(6, 162, 108, 28), menu.Row(2));
        // At y 140 the offset past the top padding is 34, which falls in row 1.
        Assert.Equal(1, menu.Hit(new Point(50, 140)));
        // y 103 is inside the menu but in its top padding, giving −1; y 99 is above the menu
        // entirely, giving −2.
        Assert.Equal(-1, menu.Hit(new Point(50, 103)));
        Assert.Equal(-2, menu.Hit(new Point(50, 99)));
    }
}
