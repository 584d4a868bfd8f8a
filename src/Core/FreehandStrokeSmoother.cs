/*
 * Turns sampled pointer positions into a drawable stroke. Finish drops crowded samples, then
 * either straightens a highlighter stroke to two endpoints or smooths the points with a low-pass
 * filter, thins them by Douglas–Peucker and rebuilds a curve with Catmull–Rom segments.
 * StraightLine separately keeps only the endpoints and snaps the direction to 15° steps. The
 * helpers share no state.
 */
namespace GaldaVio.Core;

internal static class FreehandStrokeSmoother
{
    private const double MinimumSpacing = 0.75d;
    private const double SimplifyTolerance = 0.65d;
    /// <summary>
    /// Each segment between kept points yields this many outputs, so n points become 1 + 4(n − 1).
    /// </summary>
    private const int CurveSubdivisions = 4;
    private const double HorizontalSnapDegrees = 5d;

    public static AnnotationPoint[] Finish(IReadOnlyList<AnnotationPoint> raw, bool highlighter, double strokeWidth)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var filtered = RemoveCloseSamples(raw);
        // Fewer than three points are returned as filtered, and empty input gives an empty array.
        if (filtered.Count < 3)
        {
            return filtered.ToArray();
        }

        // Straightening tests the spaced samples before any smoothing.
        if (highlighter && TryStraighten(filtered, strokeWidth, out var line))
        {
            return line;
        }

        filtered = LowPass(filtered);
        filtered = Simplify(filtered, SimplifyTolerance);
        // Simplify may leave only the two ends, which are returned without fitting.
        return filtered.Count >= 3
            ? FitCurve(filtered)
            : filtered.ToArray();
    }

    /// <summary>
    /// Interior samples are ignored. For ends (0,0) and (100,20) the 11.3° direction rounds to 15°,
    /// so the end becomes about (98.5, 26.4) at the same length.
    /// </summary>
    public static AnnotationPoint[] StraightLine(IReadOnlyList<AnnotationPoint> raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        if (raw.Count < 2)
        {
            return raw.ToArray();
        }

        var first = raw[0];
        var last = raw[raw.Count - 1];
        var dx = last.X - first.X;
        var dy = last.Y - first.Y;
        var length = Math.Sqrt((dx * dx) + (dy * dy));
        var angle = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 12d))
                  * (Math.PI / 12d);
        return
        [
            first,
            new AnnotationPoint(first.X + (Math.Cos(angle) * length), first.Y + (Math.Sin(angle) * length))
        ];
    }

    /// <summary>
    /// The first sample is always kept, and later ones need at least 0.75 from the last kept point.
    /// </summary>
    private static List<AnnotationPoint> RemoveCloseSamples(IReadOnlyList<AnnotationPoint> raw)
    {
        var result = new List<AnnotationPoint>(raw.Count);
        foreach (var point in raw)
        {
            if (result.Count == 0 || Distance(result[^1], point) >= MinimumSpacing)
            {
                result.Add(point);
            }
        }

        // A dropped final sample is re-added so the stroke still ends where the input ended.
        if (raw.Count > 0 && result.Count > 0 && result[^1] != raw[^1])
        {
            result.Add(raw[^1]);
        }
        return result;
    }

    /// <summary>
    /// Two passes of a 1-2-1 average with both ends pinned: y values 0, 4, 0 become 0, 2, 0, then
    /// 0, 1, 0.
    /// </summary>
    private static List<AnnotationPoint> LowPass(List<AnnotationPoint> points)
    {
        var current = points;
        for (var pass = 0; pass < 2; pass++)
        {
            var next = new List<AnnotationPoint>(current.Count) { current[0] };
            for (var index = 1; index < current.Count - 1; index++)
            {
                next.Add(new AnnotationPoint(
                    (current[index - 1].X + current[index].X * 2d + current[index + 1].X) / 4d,
                    (current[index - 1].Y + current[index].Y * 2d + current[index + 1].Y) / 4d));
            }
            next.Add(current[^1]);
            current = next;
        }
        return current;
    }

    /// <summary>
    /// Iterative Douglas–Peucker: a span splits at its farthest interior point only when that
    /// distance strictly exceeds the tolerance. Ends are always kept and order is preserved.
    /// </summary>
    private static List<AnnotationPoint> Simplify(List<AnnotationPoint> points, double tolerance)
    {
        var keep = new bool[points.Count];
        keep[0] = true;
        keep[^1] = true;
        var stack = new Stack<(int First, int Last)>();
        stack.Push((0, points.Count - 1));
        while (stack.Count > 0)
        {
            var (first, last) = stack.Pop();
            var candidate = -1;
            var candidateDistance = tolerance;
            for (var index = first + 1; index < last; index++)
            {
                var distance = DistanceToSegment(points[index], points[first], points[last]);
                if (distance > candidateDistance)
                {
                    candidateDistance = distance;
                    candidate = index;
                }
            }

            if (candidate < 0)
            {
                continue;
            }
            keep[candidate] = true;
            stack.Push((first, candidate));
            stack.Push((candidate, last));
        }

        var result = new List<AnnotationPoint>();
        for (var index = 0; index < points.Count; index++)
        {
            if (keep[index])
            {
                result.Add(points[index]);
            }
        }
        return result;
    }

    /// <summary>
    /// Missing outer neighbours at either end are replaced by the end point itself, so three input
    /// points yield nine outputs.
    /// </summary>
    private static AnnotationPoint[] FitCurve(List<AnnotationPoint> points)
    {
        var output = new List<AnnotationPoint>(points.Count * CurveSubdivisions + 1) { points[0] };
        for (var index = 0; index < points.Count - 1; index++)
        {
            var p0 = points[Math.Max(0, index - 1)];
            var p1 = points[index];
            var p2 = points[index + 1];
            var p3 = points[Math.Min(points.Count - 1, index + 2)];
            for (var step = 1; step <= CurveSubdivisions; step++)
            {
                var t = step / (double)CurveSubdivisions;
                // Using p2 directly keeps each input point exact in the output.
                output.Add(step == CurveSubdivisions ? p2 : new AnnotationPoint(
                    CatmullRom(p0.X, p1.X, p2.X, p3.X, t),
                    CatmullRom(p0.Y, p1.Y, p2.Y, p3.Y, t)));
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Uniform Catmull–Rom: returns p1 at t = 0 and p2 at t = 1.
    /// </summary>
    private static double CatmullRom(double p0, double p1, double p2, double p3, double t)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        return 0.5d * (
            (2d * p1) +
            (-p0 + p2) * t +
            ((2d * p0) - (5d * p1) + (4d * p2) - p3) * t2 +
            (-p0 + (3d * p1) - (3d * p2) + p3) * t3);
    }

    /// <summary>
    /// With stroke width 20 the ends must be at least 40 apart and no interior point more than 4
    /// from their line. Small widths use 24 and 2.5.
    /// </summary>
    private static bool TryStraighten(List<AnnotationPoint> points, double strokeWidth, out AnnotationPoint[] line)
    {
        line = [];
        var first = points[0];
        var last = points[^1];
        if (Distance(first, last) < Math.Max(24d, strokeWidth * 2d))
        {
            return false;
        }
        var tolerance = Math.Max(2.5d, strokeWidth * 0.2d);
        var maximum = 0d;
        for (var index = 1; index < points.Count - 1; index++)
        {
            maximum = Math.Max(maximum, DistanceToLine(points[index], first, last));
            if (maximum > tolerance)
            {
                return false;
            }
        }

        var angle = Math.Abs(Math.Atan2(last.Y - first.Y, last.X - first.X) * 180d / Math.PI);
        if (angle > 90d)
        {
            angle = 180d - angle;
        }
        // After folding to 0–90°, ends (0,0) and (100,6) give about 3.4°, so both move to y = 3.
        if (angle <= HorizontalSnapDegrees)
        {
            var centre = (first.Y + last.Y) * 0.5d;
            line =
            [
                new AnnotationPoint(first.X, centre),
                new AnnotationPoint(last.X, centre)
            ];
        }
        else
        {
            line = [first, last];
        }
        return true;
    }

    private static double Distance(AnnotationPoint a, AnnotationPoint b)
        => Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));

    /// <summary>
    /// Distance to the infinite line through a and b. A near-zero chord falls back to distance from
    /// a.
    /// </summary>
    private static double DistanceToLine(AnnotationPoint point, AnnotationPoint a, AnnotationPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        return length < 0.000000001d
            ? Distance(point, a)
            : Math.Abs(dy * (point.X - a.X) - dx * (point.Y - a.Y)) / length;
    }

    /// <summary>
    /// The projection is clamped to 0–1, so points past either end are measured to that end.
    /// </summary>
    private static double DistanceToSegment(AnnotationPoint point, AnnotationPoint a, AnnotationPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared < 0.000000000001d)
        {
            return Distance(point, a);
        }
        var position = Math.Clamp(((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared, 0d, 1d);
        return Distance(point, new AnnotationPoint(a.X + dx * position, a.Y + dy * position));
    }
}
