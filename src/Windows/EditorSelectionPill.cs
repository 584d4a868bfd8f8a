/*
 * Animates a rounded highlight that slides between rows when the selection changes. MoveTo records
 * the target row's bounds and starts a 300 ms linear progress. CurrentBounds turns that progress
 * into a stretching rectangle whose two edges along the axis of motion move at different rates.
 * Each row calls Paint while painting itself; Paint maps the pill into that row's coordinates with
 * the gaps between rows removed and returns how much of the row it covers. InvalidateRows repaints
 * the rows for which UiMotion.PillChanged reports a difference between the last painted and
 * current bounds.
 */
namespace GaldaVio.Windows;

internal sealed class EditorSelectionPill
{
    private RectangleF _from;
    private RectangleF _to;
    private float _progress = 1f;
    private Control? _selected;
    private Control[] _rows = Array.Empty<Control>();
    private UiAnimation? _animation;
    private RectangleF _lastPainted;

    public void MoveTo(Control selected, IEnumerable<Control> rows)
    {
        _rows = rows.ToArray();
        var next = (RectangleF)selected.Bounds;
        // Reselecting the same row at the same bounds does nothing further, though the row list
        // above is still replaced.
        if (ReferenceEquals(_selected, selected) && _to == next)
        {
            return;
        }

        var previous = CurrentBounds;
        _lastPainted = previous;
        _animation?.Cancel();
        _selected = selected;
        _to = next;
        // Jumps straight to the target when there is no earlier pill, no change in position,
        // motion is off or the target is hidden.
        if (previous.IsEmpty || previous == next || !UiMotion.MovementEnabled || !selected.Visible)
        {
            _from = next;
            _progress = 1f;
            InvalidateRows();
            return;
        }

        _from = previous;
        _animation = UiAnimation.Run(selected.Parent, 300, MotionEasing.Linear, progress =>
        {
            _progress = progress;
            InvalidateRows();
        });
    }

    public float Paint(Graphics graphics, Control row, EditorThemePalette theme, float scale)
    {
        var bounds = CurrentBounds;
        if (bounds.IsEmpty)
        {
            // −1 means there is no pill at all; 0 below means the pill misses this row.
            return -1;
        }

        var left = CollapseGaps(bounds.Left, true);
        var top = CollapseGaps(bounds.Top, false);
        var right = CollapseGaps(bounds.Right, true);
        var bottom = CollapseGaps(bounds.Bottom, false);
        // Both the pill and the row go through CollapseGaps so the space between rows is not
        // counted. The pill is inset by one scaled pixel on each side, with a width and height of
        // at least 1.
        var drawn = new RectangleF(
            left - CollapseGaps(row.Left, true) + scale,
            top - CollapseGaps(row.Top, false) + scale,
            Math.Max(1, right - left - 2 * scale),
            Math.Max(1, bottom - top - 2 * scale));
        if (!drawn.IntersectsWith(row.ClientRectangle))
        {
            return 0;
        }
        using var path = GaldaVioSurfacePanel.CreateRoundedPath(drawn, 8 * scale);
        using var brush = new SolidBrush(theme.AccentSubtle);
        graphics.FillPath(brush, path);
        var overlap = RectangleF.Intersect(bounds, row.Bounds);
        // Fraction of the row's area under the pill, from 0 to 1; a 100×20 row half covered
        // vertically gives 0.5.
        return Math.Clamp(overlap.Width * overlap.Height / Math.Max(1, row.Width * row.Height), 0, 1);
    }

    /// <summary>
    /// Removes, along one axis, the gaps between rows that lie before the value. With rows at 0–20
    /// and 30–50, the value 40 loses the 10 px gap and becomes 30, while 25 falls inside the gap
    /// and becomes 20.
    /// </summary>
    private float CollapseGaps(float value, bool horizontal)
    {
        var removed = 0f;
        var previousEnd = int.MinValue;
        foreach (var row in _rows.OrderBy(row => horizontal ? row.Left : row.Top))
        {
            var start = horizontal ? row.Left : row.Top;
            var end = horizontal ? row.Right : row.Bottom;
            if (previousEnd != int.MinValue && start > previousEnd)
            {
                var gap = start - previousEnd;
                if (value <= previousEnd)
                {
                    break;
                }

                removed += Math.Min(gap, value - previousEnd);
                if (value < start)
                {
                    break;
                }
            }
            previousEnd = Math.Max(previousEnd, end);
        }
        return value - removed;
    }

    public void Cancel()
    {
        _animation?.Cancel();
        _progress = 1f;
        InvalidateRows();
    }

    private RectangleF CurrentBounds
    {
        get
        {
            if (!UiMotion.MovementEnabled || _progress >= 1f)
            {
                return _selected?.Bounds ?? _to;
            }
            // The axis is whichever moves farther; forward means moving down or right.
            var vertical = Math.Abs(_to.Y - _from.Y) >= Math.Abs(_to.X - _from.X);
            var forward = vertical ? _to.Y >= _from.Y : _to.X >= _from.X;
            // head eases out cubically and reaches 1 at progress 1/1.7 ≈ 0.59, while trail starts
            // at 0.2 and smoothsteps to 1. Moving forward, the top or left edge follows trail and
            // the far edge follows head, so the pill stretches toward the target and then catches
            // up. At progress 0.5, head ≈ 0.997 and trail ≈ 0.316.
            var head = 1f - MathF.Pow(1f - Math.Clamp(_progress * 1.7f, 0f, 1f), 3f);
            var trail = Math.Clamp((_progress - 0.2f) / 0.8f, 0f, 1f);
            trail = trail * trail * (3f - 2f * trail);
            var leadingProgress = forward ? trail : head;
            var trailingProgress = forward ? head : trail;
            // The cross axis, and its size, interpolate linearly with the raw progress.
            var x = UiMotion.Lerp(_from.X, _to.X, _progress);
            var y = UiMotion.Lerp(_from.Y, _to.Y, _progress);
            var width = UiMotion.Lerp(_from.Width, _to.Width, _progress);
            var height = UiMotion.Lerp(_from.Height, _to.Height, _progress);
            if (vertical)
            {
                y = UiMotion.Lerp(_from.Top, _to.Top, leadingProgress);
                height = Math.Max(1, UiMotion.Lerp(_from.Bottom, _to.Bottom, trailingProgress) - y);
            }
            else
            {
                x = UiMotion.Lerp(_from.Left, _to.Left, leadingProgress);
                width = Math.Max(1, UiMotion.Lerp(_from.Right, _to.Right, trailingProgress) - x);
            }
            return new RectangleF(x, y, width, height);
        }
    }

    private void InvalidateRows()
    {
        var current = CurrentBounds;
        // A 24-pixel radius scaled by the selected row's DPI (96 when nothing is selected) is
        // passed to PillChanged.
        var scale = (_selected?.DeviceDpi ?? 96) / 96f;
        var radius = 24 * scale;
        foreach (var row in _rows)
        {
            if (UiMotion.PillChanged(row.Bounds, _lastPainted, current, radius))
            {
                row.Invalidate();
            }
        }
        _lastPainted = current;
    }
}
