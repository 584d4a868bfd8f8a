namespace GaldaVio.Core;

internal static partial class Tilt3DMotionSolver
{
    /// <summary>
    /// The cursor position the tilt follows at time t: an exponential follow of the samples up to
    /// t with the given time constant, so the card trails the pointer instead of snapping to it.
    /// Samples must be sorted by time. With no sample at or before t the pointer counts as centred
    /// (0.5, 0.5), which adds no tilt. Only the last four time constants are walked; older samples
    /// weigh less than 2%.
    /// </summary>
    private static (double X, double Y) SmoothedCursor(ReadOnlySpan<Tilt3DCursorSample> cursor, long t100ns, double smoothingSeconds)
    {
        int end = cursor.Length;
        while (end > 0 && cursor[end - 1].Time100ns > t100ns)
            end--;
        if (end == 0)
            return (0.5, 0.5);

        double tau = Math.Max(0.001, smoothingSeconds);
        long windowStart = t100ns - (long)(4.0 * tau * Ticks);
        int start = end - 1;
        while (start > 0 && cursor[start - 1].Time100ns >= windowStart)
            start--;

        double x = cursor[start].X;
        double y = cursor[start].Y;
        long time = cursor[start].Time100ns;
        for (int i = start + 1; i < end; i++)
        {
            // Between samples the pointer is held at the earlier position, so the follow moves
            // towards that position for the elapsed time, then the next sample takes over.
            double blend = 1.0 - Math.Exp(-(cursor[i].Time100ns - time) / Ticks / tau);
            x += (cursor[i - 1].X - x) * blend;
            y += (cursor[i - 1].Y - y) * blend;
            time = cursor[i].Time100ns;
        }

        double last = 1.0 - Math.Exp(-(t100ns - time) / Ticks / tau);
        x += (cursor[end - 1].X - x) * last;
        y += (cursor[end - 1].Y - y) * last;
        return (x, y);
    }
}
