/*
 * Computes how far to shift each selected annotation for the align and distribute commands,
 * without moving anything itself. Compute either aligns every object to an edge or center of the
 * union of all visual bounds, or hands off to Distribute for even spacing along one axis. Both
 * write into one id-to-offset map that the caller applies.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal static class AnnotationEditorArrange
{
    // Pure placement math for the Arrange commands. Aligns to the selection's combined
    // content bounds and spaces the gaps equally; returns a translation per object id.
    public static IReadOnlyDictionary<Guid, (double Dx, double Dy)> Compute(
        IReadOnlyList<AnnotationObject> objects, ArrangeAction action)
    {
        var result = new Dictionary<Guid, (double, double)>();
        // With fewer than two objects there is nothing to align against, so the map comes back
        // empty.
        if (objects.Count < 2)
        {
            return result;
        }
        var items = objects
            .Select(o => (o.Id, b: o.VisualBounds))
            .ToList();
        if (action is ArrangeAction.DistributeH or ArrangeAction.DistributeV)
        {
            // Distribution needs at least three objects; with two, the map stays empty and nothing
            // moves.
            if (items.Count >= 3)
            {
                Distribute(items, action == ArrangeAction.DistributeH, result);
            }
            return result;
        }
        var left = items.Min(i => i.b.Left);
        var top = items.Min(i => i.b.Top);
        var right = items.Max(i => i.b.Right);
        var bottom = items.Max(i => i.b.Bottom);
        foreach (var (id, b) in items)
        {
            // Each object gets an offset on one axis only. The fallback arm covers Bottom and any
            // action not listed. Example: union left 10 and object Left 40 under Left gives dx
            // -30.
            result[id] = action switch
            {
                ArrangeAction.Left => (left - b.Left, 0),
                ArrangeAction.CenterH => ((left + right) / 2 - (b.Left + b.Right) / 2, 0),
                ArrangeAction.Right => (right - b.Right, 0),
                ArrangeAction.Top => (0, top - b.Top),
                ArrangeAction.Middle => (0, (top + bottom) / 2 - (b.Top + b.Bottom) / 2),
                _ => (0, bottom - b.Bottom),
            };
        }
        return result;
    }
    private static void Distribute(
        List<(Guid Id, AnnotationRect b)> items, bool horizontal, Dictionary<Guid, (double, double)> result)
    {
        double Start(AnnotationRect b) => horizontal ? b.Left : b.Top;
        double End(AnnotationRect b) => horizontal ? b.Right : b.Bottom;
        double Center(AnnotationRect b) => (Start(b) + End(b)) / 2;
        // Center order sets the sequence objects are laid out in, even when their start edges sort
        // differently.
        var ordered = items.OrderBy(i => Center(i.b)).ToList();
        var n = ordered.Count;
        var from = items.Min(i => Start(i.b));
        var to = items.Max(i => End(i.b));
        var total = items.Sum(i => End(i.b) - Start(i.b));
        // Example: span 0 to 100 with three objects of width 20 gives gap (100-60)/2 = 20, so
        // starts land at 0, 40 and 80.
        var gap = (to - from - total) / (n - 1);
        if (gap >= 0)
        {
            var pos = from;
            foreach (var (id, b) in ordered)
            {
                result[id] = Delta(pos - Start(b), horizontal);
                pos += End(b) - Start(b) + gap;
            }
            return;
        }
        // Objects overlap beyond the bounds: space the centers evenly instead.
        var c0 = Center(ordered[0].b);
        // The first and last centers stay where they are, because their offsets are step*0 and
        // step*(n-1) from c0.
        var step = (Center(ordered[^1].b) - c0) / (n - 1);
        for (var i = 0; i < n; i++)
        {
            result[ordered[i].Id] = Delta(c0 + step * i - Center(ordered[i].b), horizontal);
        }
    }
    private static (double, double) Delta(double amount, bool horizontal) => horizontal ? (amount, 0) : (0, amount);
}
