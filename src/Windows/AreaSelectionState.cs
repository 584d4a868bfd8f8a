/*
 * Tracks an area selection in physical desktop pixels through three pointer modes (creating by
 * drag, moving, and resizing by handle), plus arrow-key edits and aspect changes. Begin methods
 * store an anchor or offsets, UpdatePointer rebuilds Bounds from them for the current mode, and
 * EndDrag or EndAdjust returns to idle. Points and rectangles are clamped to the virtual desktop
 * and, if enabled, snapped to nearby targets. TryCommit turns Bounds into CurrentSelection; Begin
 * methods, arrow keys and applied aspect changes clear it again.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed record AreaSnapTargets(
    IReadOnlyList<int> X,
    IReadOnlyList<int> Y);

internal sealed class AreaSelectionState
{
    /// <summary>
    /// Inclusive snap reach: a target 8 pixels away snaps, one 9 pixels away does not.
    /// </summary>
    private const int SnapDistancePixels = 8;

    private readonly IReadOnlyList<DisplayDescriptor> _displays;
    private readonly DesktopPhysicalRect _virtualBounds;
    private readonly AreaSnapTargets _snapTargets;
    private readonly AreaPickerOptions _options;
    /// <summary>
    /// Fixed corner while creating or resizing; the pointer defines the opposite corner.
    /// </summary>
    private DesktopPhysicalPoint? _anchor;
    private DesktopPhysicalRect? _bounds;
    private AreaAdjust _adjust;
    private DesktopPhysicalPoint _moveOrigin;
    private DesktopPhysicalRect _moveStart;
    /// <summary>
    /// Set only by side-edge resize handles: pins the axis that handle does not move to the
    /// rectangle's Right or Bottom, in place of the pointer coordinate.
    /// </summary>
    private int? _fixedX;
    private int? _fixedY;
    private int _grabX;
    private int _grabY;

    public AreaSelectionState(
        IReadOnlyList<DisplayDescriptor> displays,
        AreaSnapTargets? snapTargets = null,
        AreaPickerOptions? options = null)
    {
        _displays = displays;
        _virtualBounds = SelectionMath.GetVirtualDesktopBounds(displays);
        _snapTargets = snapTargets ?? new AreaSnapTargets([], []);
        _options = (options ?? AreaPickerOptions.Default).Normalize();
        AspectRatio = _options.AspectRatio;
    }

    public DesktopPhysicalRect? Bounds => _bounds;
    public double? AspectRatio { get; private set; }
    public bool IsMoving => _adjust == AreaAdjust.Move;
    public DesktopPhysicalPoint? Pointer { get; private set; }
    public bool PointerSnappedX { get; private set; }
    public bool PointerSnappedY { get; private set; }
    public Selection? CurrentSelection { get; private set; }
    public bool IsDragging { get; private set; }
    public bool IsCancelled { get; private set; }

    public void BeginDrag(DesktopPhysicalPoint point)
    {
        IsDragging = true;
        _adjust = AreaAdjust.Create;
        CurrentSelection = null;
        // Snapping can return a target outside the clamped range, such as the desktop's Right
        // edge, so the point is clamped again after snapping.
        _anchor = ClampPoint(SnapPoint(ClampPoint(point)));
        Pointer = _anchor;
        _bounds = CreateDragBounds(_anchor.Value, _anchor.Value);
    }

    public void UpdatePointer(DesktopPhysicalPoint point)
    {
        // Moves skip point snapping; MoveBounds snaps the rectangle's edges instead and takes the
        // raw point, since it clamps the whole rectangle itself.
        if (_adjust == AreaAdjust.Move)
        {
            Pointer = ClampPoint(point);
            PointerSnappedX = PointerSnappedY = false;
            _bounds = MoveBounds(point);
            return;
        }

        // Adding the grab offset makes the dragged edge follow the pointer; for a side handle the
        // pinned coordinate replaces the pointer's on the other axis.
        if (_adjust == AreaAdjust.Resize && _anchor is { } fixedCorner)
        {
            Pointer = SnapPoint(ClampPoint(new DesktopPhysicalPoint(point.X + _grabX, point.Y + _grabY)));
            _bounds = CreateDragBounds(
                fixedCorner,
                new DesktopPhysicalPoint(_fixedX ?? Pointer.Value.X, _fixedY ?? Pointer.Value.Y));
            return;
        }

        Pointer = SnapPoint(ClampPoint(point));
        if (IsDragging && _anchor is { } dragAnchor)
        {
            _bounds = CreateDragBounds(dragAnchor, Pointer.Value);
        }
    }

    public void EndDrag(DesktopPhysicalPoint point)
    {
        UpdatePointer(point);
        IsDragging = false;
        _adjust = AreaAdjust.None;
        // Only creation commits; if SelectionMath rejects the rectangle, CurrentSelection stays
        // null.
        TryCommit();
    }

    /// <summary>
    /// Ends a move or resize without committing, leaving CurrentSelection null until TryCommit is
    /// called.
    /// </summary>
    public void EndAdjust(DesktopPhysicalPoint point)
    {
        UpdatePointer(point);
        IsDragging = false;
        _adjust = AreaAdjust.None;
        CurrentSelection = null;
    }

    public void BeginMove(DesktopPhysicalPoint point)
    {
        if (_bounds is not { } bounds)
        {
            return;
        }

        IsDragging = true;
        _adjust = AreaAdjust.Move;
        CurrentSelection = null;
        _moveOrigin = point;
        _moveStart = bounds;
    }

    public void BeginResize(int handle, DesktopPhysicalPoint point)
    {
        if (_bounds is not { } bounds)
        {
            return;
        }

        // Handles are numbered clockwise from the top-left corner: 0 top-left, 1 top, 2 top-right,
        // 3 right, 4 bottom-right, 5 bottom, 6 bottom-left, 7 left.
        var movesLeft = handle is 0 or 6 or 7;
        var movesRight = handle is >= 2 and <= 4;
        var movesTop = handle is >= 0 and <= 2;
        var movesBottom = handle is >= 4 and <= 6;
        // The anchor is the corner opposite the moving edges; for handle 1 it is (Left, Bottom)
        // and _fixedX keeps Right, so only the top edge follows the pointer.
        _anchor = new DesktopPhysicalPoint(movesLeft ? bounds.Right : bounds.Left, movesTop ? bounds.Bottom : bounds.Top);
        _fixedX = !(movesLeft || movesRight) ? bounds.Right : null;
        _fixedY = !(movesTop || movesBottom) ? bounds.Bottom : null;
        // Example: Right is 500 and the pointer grabs at 497, so _grabX is 3 and a later pointer
        // at 510 puts the edge at 513 before snapping.
        _grabX = movesLeft ? bounds.Left - point.X : movesRight ? bounds.Right - point.X : 0;
        _grabY = movesTop ? bounds.Top - point.Y : movesBottom ? bounds.Bottom - point.Y : 0;
        IsDragging = true;
        _adjust = AreaAdjust.Resize;
        CurrentSelection = null;
    }

    public void Clear()
    {
        _bounds = null;
        _anchor = null;
        IsDragging = false;
        _adjust = AreaAdjust.None;
        CurrentSelection = null;
    }

    public void ChangeAspect(double? ratio)
    {
        // Uses the same accepted range as AreaPickerOptions.Normalize; anything else clears the
        // ratio, and clearing leaves the rectangle as it is.
        AspectRatio = ratio is { } value && double.IsFinite(value) && value is > 0.1 and < 10 ? value : null;
        if (AspectRatio is not { } aspect || _bounds is not { } bounds || IsDragging)
        {
            return;
        }

        // Fits the largest rectangle of the ratio inside the current one and centres it; e.g.
        // 400x300 at 16:9 keeps width 400, height 225, and top moves down by (300-225)/2 = 37.
        double width = bounds.Width;
        var height = width / aspect;
        if (height > bounds.Height)
        {
            height = bounds.Height;
            width = height * aspect;
        }

        var w = Math.Max(1, (int)Math.Round(width, MidpointRounding.AwayFromZero));
        var h = Math.Max(1, (int)Math.Round(height, MidpointRounding.AwayFromZero));
        var left = bounds.Left + (bounds.Width - w) / 2;
        var top = bounds.Top + (bounds.Height - h) / 2;
        _bounds = new DesktopPhysicalRect(left, top, left + w, top + h);
        CurrentSelection = null;
    }

    private DesktopPhysicalRect MoveBounds(DesktopPhysicalPoint point)
    {
        var width = _moveStart.Width;
        var height = _moveStart.Height;
        var left = _moveStart.Left + (point.X - _moveOrigin.X);
        var top = _moveStart.Top + (point.Y - _moveOrigin.Y);
        if (_options.SnapToEdges)
        {
            left = SnapSpan(left, width, _snapTargets.X);
            top = SnapSpan(top, height, _snapTargets.Y);
        }

        left = Math.Clamp(left, _virtualBounds.Left, Math.Max(_virtualBounds.Left, _virtualBounds.Right - width));
        top = Math.Clamp(top, _virtualBounds.Top, Math.Max(_virtualBounds.Top, _virtualBounds.Bottom - height));
        return new DesktopPhysicalRect(left, top, left + width, top + height);
    }

    private static int SnapSpan(int start, int length, IReadOnlyList<int> targets)
    {
        var leftSnap = SnapCoordinate(start, targets, out var leftSnapped);
        var rightSnap = SnapCoordinate(start + length, targets, out var rightSnapped);
        // When both edges can snap, the closer one wins and a tie goes to the leading edge; e.g.
        // start 100, length 50, targets 96 and 152 give distances 4 and 2, so the result is 102.
        if (leftSnapped && (!rightSnapped || Math.Abs(leftSnap - start) <= Math.Abs(rightSnap - (start + length))))
        {
            return leftSnap;
        }

        return rightSnapped ? rightSnap - length : start;
    }

    public bool TryCommit()
    {
        if (_bounds is not { } bounds)
        {
            return false;
        }

        // TryCreate may return null, in which case false is returned and any earlier
        // CurrentSelection is left unchanged.
        var selection = SelectionMath.TryCreate(bounds, _displays);
        if (selection is null)
        {
            return false;
        }

        CurrentSelection = selection;
        return true;
    }

    public void HandleArrow(uint key, bool shift)
    {
        // 37 to 40 are the Windows virtual-key codes for Left, Up, Right and Down.
        if (key is not (37 or 38 or 39 or 40))
        {
            return;
        }

        if (_bounds is null)
        {
            // With no rectangle yet, the keys start from a 1x1 one at the pointer, or at the
            // desktop's top-left if the pointer is unknown.
            var point = Pointer ?? new DesktopPhysicalPoint(_virtualBounds.Left, _virtualBounds.Top);
            _bounds = new DesktopPhysicalRect(point.X, point.Y, point.X + 1, point.Y + 1);
        }

        // Shift grows or shrinks by moving the right or bottom edge; plain arrows move the whole
        // rectangle one pixel.
        _bounds = shift ? Resize(_bounds.Value, key) : Nudge(_bounds.Value, key);
        CurrentSelection = null;
    }

    public void Cancel()
    {
        IsCancelled = true;
        IsDragging = false;
        _adjust = AreaAdjust.None;
        CurrentSelection = null;
    }

    private DesktopPhysicalRect CreateDragBounds(DesktopPhysicalPoint first, DesktopPhysicalPoint second)
    {
        second = ConstrainDragPoint(first, second);
        var left = Math.Min(first.X, second.X);
        var top = Math.Min(first.Y, second.Y);
        var right = Math.Max(first.X, second.X);
        var bottom = Math.Max(first.Y, second.Y);
        if (left == right)
        {
            right++;
        }

        if (top == bottom)
        {
            bottom++;
        }

        return SelectionMath.ClampToVirtualDesktop(new DesktopPhysicalRect(left, top, right, bottom), _displays);
    }

    private DesktopPhysicalRect Nudge(DesktopPhysicalRect bounds, uint key)
    {
        var dx = key == 37 ? -1 : key == 39 ? 1 : 0;
        var dy = key == 38 ? -1 : key == 40 ? 1 : 0;
        return SelectionMath.ClampToVirtualDesktop(bounds.Offset(dx, dy), _displays);
    }

    private DesktopPhysicalRect Resize(DesktopPhysicalRect bounds, uint key)
    {
        var right = bounds.Right;
        var bottom = bounds.Bottom;
        if (key == 37)
        {
            // Left and Up shrink by one pixel but never below a size of 1; Right and Down grow up
            // to the desktop edge.
            right = Math.Max(bounds.Left + 1, right - 1);
        }
        else if (key == 39)
        {
            right = Math.Min(_virtualBounds.Right, right + 1);
        }
        else if (key == 38)
        {
            bottom = Math.Max(bounds.Top + 1, bottom - 1);
        }
        else if (key == 40)
        {
            bottom = Math.Min(_virtualBounds.Bottom, bottom + 1);
        }

        var resized = new DesktopPhysicalRect(bounds.Left, bounds.Top, right, bottom);
        if (AspectRatio is not { } aspect)
        {
            return resized;
        }

        var width = resized.Width;
        var height = resized.Height;
        // Horizontal keys drive height from width and vertical keys width from height; e.g. width
        // 160 at 16:9 gives height 90.
        if (key is 37 or 39)
        {
            height = Math.Max(1, checked((int)Math.Round(width / aspect, MidpointRounding.AwayFromZero)));
        }
        else
        {
            width = Math.Max(1, checked((int)Math.Round(height * aspect, MidpointRounding.AwayFromZero)));
        }

        // Clipping to the desktop can leave the rectangle off the ratio; if it leaves no area the
        // original bounds are returned.
        width = Math.Min(width, _virtualBounds.Right - resized.Left);
        height = Math.Min(height, _virtualBounds.Bottom - resized.Top);
        if (width <= 0 || height <= 0)
        {
            return bounds;
        }

        return new DesktopPhysicalRect(resized.Left, resized.Top, resized.Left + width, resized.Top + height);
    }

    private DesktopPhysicalPoint ConstrainDragPoint(DesktopPhysicalPoint anchor, DesktopPhysicalPoint point)
    {
        if (AspectRatio is not { } aspect)
        {
            return point;
        }

        var xDirection = point.X >= anchor.X ? 1 : -1;
        var yDirection = point.Y >= anchor.Y ? 1 : -1;
        var width = Math.Max(1, Math.Abs(point.X - anchor.X));
        var height = Math.Max(1, Math.Abs(point.Y - anchor.Y));

        // The shorter side grows to match the ratio rather than the longer one shrinking; e.g.
        // anchor (0,0), point (100,30) at 16:9 gives height round(56.25) = 56, so the point
        // becomes (100,56).
        if (width / (double)height > aspect)
        {
            height = Math.Max(1, checked((int)Math.Round(width / aspect, MidpointRounding.AwayFromZero)));
        }
        else
        {
            width = Math.Max(1, checked((int)Math.Round(height * aspect, MidpointRounding.AwayFromZero)));
        }

        var maxWidth = xDirection > 0 ? _virtualBounds.Right - anchor.X : anchor.X - _virtualBounds.Left;
        var maxHeight = yDirection > 0 ? _virtualBounds.Bottom - anchor.Y : anchor.Y - _virtualBounds.Top;
        // If that overshoots the desktop from the anchor, both sides shrink by one factor, floored
        // so the result stays inside.
        if (width > maxWidth || height > maxHeight)
        {
            var scale = Math.Min(maxWidth / (double)Math.Max(1, width), maxHeight / (double)Math.Max(1, height));
            width = Math.Max(1, (int)Math.Floor(width * scale));
            height = Math.Max(1, (int)Math.Floor(height * scale));
        }

        return new DesktopPhysicalPoint(anchor.X + xDirection * width, anchor.Y + yDirection * height);
    }

    /// <summary>
    /// Also updates PointerSnappedX and PointerSnappedY, so the flags describe the latest snapped
    /// point.
    /// </summary>
    private DesktopPhysicalPoint SnapPoint(DesktopPhysicalPoint point)
    {
        if (!_options.SnapToEdges)
        {
            PointerSnappedX = PointerSnappedY = false;
            return point;
        }

        var x = SnapCoordinate(point.X, _snapTargets.X, out var snappedX);
        var y = SnapCoordinate(point.Y, _snapTargets.Y, out var snappedY);
        PointerSnappedX = snappedX;
        PointerSnappedY = snappedY;
        return new DesktopPhysicalPoint(x, y);
    }

    private static int SnapCoordinate(int value, IReadOnlyList<int> targets, out bool snapped)
    {
        var snapped_value = value;
        var bestDistance = SnapDistancePixels + 1;
        foreach (var target in targets)
        {
            // Subtracting as long avoids overflow for extreme coordinates; the strict comparison
            // keeps the first of equally near targets.
            var distance = Math.Abs(target - (long)value);
            if (distance <= SnapDistancePixels && distance < bestDistance)
            {
                bestDistance = (int)distance;
                snapped_value = target;
            }
        }

        snapped = bestDistance <= SnapDistancePixels;
        return snapped_value;
    }

    private DesktopPhysicalPoint ClampPoint(DesktopPhysicalPoint point)
    {
        return new DesktopPhysicalPoint(
            Math.Clamp(point.X, _virtualBounds.Left, _virtualBounds.Right - 1),
            Math.Clamp(point.Y, _virtualBounds.Top, _virtualBounds.Bottom - 1));
    }
}
