/*
 * Drives AreaSelectionState through drags, aspect changes, arrow keys and a move on one 1920 ×
 * 1080 display. Edges snap to nearby targets, and the short side grows to the aspect. An area that
 * would cross the desktop edge is shrunk or shifted back inside. Rectangles are left, top, right,
 * bottom. Bounds follow each step, while CurrentSelection is null in several states until EndDrag
 * or TryCommit.
 */
using GaldaVio.Core;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.WindowsShell;

public sealed class AreaSelectionStateTests
{
    private static readonly DisplayDescriptor[] Display =
        [new(1, "PRIMARY", new DesktopPhysicalRect(0, 0, 1920, 1080), 96, 96, 1.0, true)];

    [Fact]
    public void DraggingSnapsToNearbyEdgesGrowsTheShortSideToTheAspectAndCommitsTheArea()
    {
        // Snap targets at x 300 and y 60.
        var state = new AreaSelectionState(Display, new AreaSnapTargets([300], [60]));
        // 5 pixels from a target snaps, 9 does not.
        state.BeginDrag(new DesktopPhysicalPoint(295, 55));
        Assert.True(state.PointerSnappedX && state.PointerSnappedY);
        // The start snapped to (300, 60), but x 309 is 9 away from the target, so the end stays
        // where it is.
        state.EndDrag(new DesktopPhysicalPoint(309, 400));
        Assert.False(state.PointerSnappedX);
        Assert.Equal(new DesktopPhysicalRect(300, 60, 309, 400), state.CurrentSelection!.Bounds);

        // At 16:9 a 100 x 100 drag becomes 178 x 100; one near the right edge shrinks to fit.
        var wide = new AreaSelectionState(Display, options: AreaPickerOptions.Default with { AspectRatio = 16d / 9d });
        wide.BeginDrag(new DesktopPhysicalPoint(100, 100));
        wide.UpdatePointer(new DesktopPhysicalPoint(200, 200));
        // 100 tall at 16:9 is 177.8, rounded to 178 wide, so the right edge is 100 + 178 = 278.
        Assert.Equal(new DesktopPhysicalRect(100, 100, 278, 200), wide.Bounds);
        Assert.Null(wide.CurrentSelection);
        wide.Clear();
        // This start leaves only 100 pixels before the right edge.
        wide.BeginDrag(new DesktopPhysicalPoint(1820, 100));
        wide.EndDrag(new DesktopPhysicalPoint(1900, 300));
        // 356 x 200 is scaled by 100/356 and floored to fit the 100 pixels left of the edge.
        Assert.Equal(new DesktopPhysicalRect(1820, 100, 1920, 156), wide.CurrentSelection!.Bounds);
    }

    [Fact]
    public void MovingArrowKeysAndAspectChangesKeepTheAreaInsideTheDesktop()
    {
        var state = new AreaSelectionState(Display, options: AreaPickerOptions.Default with { SnapToEdges = false });
        state.BeginDrag(new DesktopPhysicalPoint(0, 0));
        state.EndDrag(new DesktopPhysicalPoint(400, 300));

        // 400 x 300 at 16:9 gives 400 x 225, centred 37 pixels down.
        state.ChangeAspect(16d / 9d);
        Assert.Equal(new DesktopPhysicalRect(0, 37, 400, 262), state.Bounds);
        Assert.Null(state.CurrentSelection);

        // Shift+Right widens by one and the height follows the aspect: 401 / (16/9) = 225.56 -> 226.
        state.HandleArrow(39, shift: true);
        Assert.Equal(new DesktopPhysicalRect(0, 37, 401, 263), state.Bounds);
        // Key 37 is the left arrow; the left edge is already at 0, so the area does not move.
        state.HandleArrow(37, shift: false);
        Assert.Equal(new DesktopPhysicalRect(0, 37, 401, 263), state.Bounds);
        // Key 40, the down arrow, moves the area down one: top 37 to 38, bottom 263 to 264.
        state.HandleArrow(40, shift: false);
        Assert.Equal(new DesktopPhysicalRect(0, 38, 401, 264), state.Bounds);

        state.BeginMove(new DesktopPhysicalPoint(100, 100));
        Assert.True(state.IsMoving);
        // The pointer moves +4900 and −10 from where the move began. The horizontal shift is held
        // so the right edge stays at 1920 (left 1920 − 401 = 1519), and the vertical shift takes
        // top 38 to 28.
        state.EndAdjust(new DesktopPhysicalPoint(5000, 90));
        Assert.Equal(new DesktopPhysicalRect(1519, 28, 1920, 254), state.Bounds);
        Assert.Null(state.CurrentSelection);
        Assert.True(state.TryCommit());
    }
}
