using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>
/// Where the reframe window sits over time, as normalised frame coordinates: on the zoom camera's
/// centre while a zoom is active, else on the cursor, averaged over a short window so the frame
/// glides instead of jittering; the frame centre when neither is known.
/// </summary>
internal sealed class RecordingAspectReframeTrack
{
    /// <summary>Cursor samples within this distance of a time are averaged for it (0.6 s).</summary>
    private const long SmoothingRadius100Nanoseconds = 6_000_000;

    private readonly long[] _times;
    private readonly double[] _x;
    private readonly double[] _y;
    private readonly RecordingZoomTransformEvaluator? _zoom;
    private readonly int _sourceWidth;
    private readonly int _sourceHeight;

    private RecordingAspectReframeTrack(
        double windowWidth,
        double windowHeight,
        long[] times,
        double[] x,
        double[] y,
        RecordingZoomTransformEvaluator? zoom,
        int sourceWidth,
        int sourceHeight)
    {
        WindowWidth = windowWidth;
        WindowHeight = windowHeight;
        _times = times;
        _x = x;
        _y = y;
        _zoom = zoom;
        _sourceWidth = sourceWidth;
        _sourceHeight = sourceHeight;
    }

    /// <summary>The window's width as a share of the frame's width.</summary>
    public double WindowWidth { get; }

    /// <summary>The window's height as a share of the frame's height.</summary>
    public double WindowHeight { get; }

    /// <summary>Null when the output keeps the source aspect.</summary>
    public static RecordingAspectReframeTrack? Create(
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoom)
    {
        ArgumentNullException.ThrowIfNull(state);
        var sourceWidth = Math.Max(1, state.Source.Width);
        var sourceHeight = Math.Max(1, state.Source.Height);
        var (windowWidth, windowHeight) = RecordingAspectReframe.WindowFraction(sourceWidth, sourceHeight, state.OutputAspect);
        if (windowWidth >= 1d && windowHeight >= 1d) return null;

        var times = new List<long>();
        var xs = new List<double>();
        var ys = new List<double>();
        if (state.TimelineSourceBounds is { } bounds && bounds.Right > bounds.Left && bounds.Bottom > bounds.Top)
        {
            foreach (var sample in state.CursorSamples.OrderBy(sample => sample.ActiveTime100Nanoseconds))
            {
                if (!sample.IsVisible) continue;
                times.Add(sample.ActiveTime100Nanoseconds);
                xs.Add(Math.Clamp((sample.DesktopX - bounds.Left) / (double)(bounds.Right - bounds.Left), 0d, 1d));
                ys.Add(Math.Clamp((sample.DesktopY - bounds.Top) / (double)(bounds.Bottom - bounds.Top), 0d, 1d));
            }
        }

        return new RecordingAspectReframeTrack(
            windowWidth,
            windowHeight,
            times.ToArray(),
            xs.ToArray(),
            ys.ToArray(),
            zoom,
            sourceWidth,
            sourceHeight);
    }

    /// <summary>The window centre at a source time, kept far enough in that the window fits.</summary>
    public (double X, double Y) CenterAt(long timestamp100Nanoseconds)
    {
        var (x, y) = RawCenterAt(timestamp100Nanoseconds);
        return (
            Math.Clamp(x, WindowWidth / 2, 1 - WindowWidth / 2),
            Math.Clamp(y, WindowHeight / 2, 1 - WindowHeight / 2));
    }

    private (double X, double Y) RawCenterAt(long time)
    {
        if (_zoom is not null)
        {
            var transform = _zoom.Evaluate(time);
            if (transform.Scale > 1.001)
            {
                return (transform.CenterX / _sourceWidth, transform.CenterY / _sourceHeight);
            }
        }

        if (_times.Length == 0) return (0.5, 0.5);
        var first = Array.BinarySearch(_times, time - SmoothingRadius100Nanoseconds);
        if (first < 0) first = ~first;
        double weightSum = 0, x = 0, y = 0;
        for (var index = first; index < _times.Length && _times[index] <= time + SmoothingRadius100Nanoseconds; index++)
        {
            // Triangular weights: a sample at the time counts fully, one at the radius not at all.
            var weight = 1d - Math.Abs(_times[index] - time) / (double)SmoothingRadius100Nanoseconds + 1e-6;
            weightSum += weight;
            x += _x[index] * weight;
            y += _y[index] * weight;
        }

        if (weightSum > 0) return (x / weightSum, y / weightSum);
        // No sample nearby: hold the nearest one.
        var nearest = Math.Clamp(first, 0, _times.Length - 1);
        if (nearest > 0 && time - _times[nearest - 1] < _times[nearest] - time) nearest--;
        return (_x[nearest], _y[nearest]);
    }
}
