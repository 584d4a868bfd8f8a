/*
 * Describes a capture area in physical desktop coordinates and splits it into one piece per
 * display it overlaps. TryCreate intersects the area with each display and keeps the non-empty
 * overlaps as slices, each holding both the desktop rectangle and the display-local rectangle. It
 * then builds a scale label from the distinct capture scales of the displays it touches.
 * ClampToVirtualDesktop uses the bounding box from GetVirtualDesktopBounds to fit a rectangle
 * inside the desktop.
 */
namespace GaldaVio.Core;

internal sealed record Selection(
    DesktopPhysicalRect Bounds,
    IReadOnlyList<SelectionSlice> Slices,
    string CaptureScaleLabel,
    string CaptureScaleMetadata);

internal sealed record SelectionPickResult(
    SelectionPickResultKind Kind,
    Selection Selection,
    string Message,
    WindowDescriptor? Window = null,
    DisplayDescriptor? Display = null)
{
    public AreaPickerPurpose? Purpose { get; init; }

    public int? TimerSeconds { get; init; }
}

internal static class SelectionMath
{
    public static DesktopPhysicalRect GetVirtualDesktopBounds(IReadOnlyList<DisplayDescriptor> displays)
    {
        if (displays.Count == 0)
        {
            throw new InvalidOperationException("Windows did not report any displays.");
        }

        // The result is the bounding box of every display, so it can include gaps no display
        // covers, e.g. (0,0)-(1920,1080) and (1920,-200)-(3840,880) give (0,-200)-(3840,1080).
        var left = displays.Min(display => display.PhysicalBounds.Left);
        var top = displays.Min(display => display.PhysicalBounds.Top);
        var right = displays.Max(display => display.PhysicalBounds.Right);
        var bottom = displays.Max(display => display.PhysicalBounds.Bottom);
        return new DesktopPhysicalRect(left, top, right, bottom);
    }

    public static Selection? TryCreate(DesktopPhysicalRect bounds, IReadOnlyList<DisplayDescriptor> displays)
    {
        // Empty or inverted rectangles give null instead of a selection with no slices.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return null;
        }

        var slices = displays
            .Select(display => CreateSlice(display, bounds))
            .Where(slice => slice is not null)
            .Select(slice => slice!)
            .ToArray();

        // An area lying wholly in gaps between displays also gives null.
        if (slices.Length == 0)
        {
            return null;
        }

        var scales = slices
            .Select(slice => slice.Display.CaptureScale)
            .Distinct()
            .OrderBy(scale => scale)
            .ToArray();
        // Invariant culture keeps '.' as the decimal point, and "0.###" drops trailing zeros, so
        // 1.0 prints as "1" and 1.25 as "1.25".
        var scaleMetadata = scales.Length == 1
            ? scales[0].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            : "mixed";
        // With scales 1 and 1.25 the label is "mixed 1× / 1.25×" and the metadata is "mixed"; a
        // single 1.5 gives "1.5×" and "1.5".
        var label = scales.Length == 1
            ? $"{scaleMetadata}×"
            : "mixed " + string.Join(" / ", scales.Select(scale => scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "×"));

        return new Selection(bounds, slices, label, scaleMetadata);
    }

    public static DesktopPhysicalRect ClampToVirtualDesktop(
        DesktopPhysicalRect bounds,
        IReadOnlyList<DisplayDescriptor> displays)
    {
        var virtualDesktop = GetVirtualDesktopBounds(displays);
        // Width and height are forced into 1..desktop size so the clamp ranges below never invert,
        // e.g. desktop 0..3840 with left 3800 and width 200 moves left to 3640.
        var width = Math.Min(Math.Max(bounds.Width, 1), virtualDesktop.Width);
        var height = Math.Min(Math.Max(bounds.Height, 1), virtualDesktop.Height);
        var left = Math.Clamp(bounds.Left, virtualDesktop.Left, virtualDesktop.Right - width);
        var top = Math.Clamp(bounds.Top, virtualDesktop.Top, virtualDesktop.Bottom - height);
        return new DesktopPhysicalRect(left, top, left + width, top + height);
    }

    private static SelectionSlice? CreateSlice(DisplayDescriptor display, DesktopPhysicalRect selection)
    {
        var intersection = display.PhysicalBounds.Intersect(selection);
        if (intersection.Width <= 0 || intersection.Height <= 0)
        {
            return null;
        }

        // Subtracting the display origin makes the rectangle relative to that display's top-left,
        // e.g. a display at x -1920 with an overlap starting at -100 gives local x 1820.
        var displayLocalRect = new MonitorPhysicalRect(
            intersection.Left - display.PhysicalBounds.Left,
            intersection.Top - display.PhysicalBounds.Top,
            intersection.Right - display.PhysicalBounds.Left,
            intersection.Bottom - display.PhysicalBounds.Top);
        return new SelectionSlice(display, displayLocalRect, intersection);
    }
}
