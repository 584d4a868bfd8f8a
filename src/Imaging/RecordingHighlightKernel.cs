/*
 * Builds normalized kernels as Vector3 taps of x offset, y offset and weight.
 */
using System.Numerics;

namespace GaldaVio.Imaging;

internal static class RecordingHighlightKernel
{
    public static Vector3[] Halation(float radius)
    {
        // Weights fall off as exp(-distance / radius) over a full square of side
        // 2·ceil(4·radius)+1, corners included; radius 0.5 gives 25 taps.
        var support = (int)MathF.Ceiling(radius * 4);
        var taps = new List<Vector3>();
        var total = 0f;
        for (var y = -support; y <= support; y++)
        {
            for (var x = -support; x <= support; x++)
            {
                var weight = MathF.Exp(-MathF.Sqrt(x * x + y * y) / radius);
                taps.Add(new(x, y, weight));
                total += weight;
            }
        }
        return taps.Select(tap => new Vector3(tap.X, tap.Y, tap.Z / total)).ToArray();
    }

    public static Vector3[] Bloom(float radius, bool horizontal)
    {
        // A Gaussian with sigma equal to radius over three sigma, laid along x or y; radius 1
        // gives seven taps.
        var support = (int)MathF.Ceiling(radius * 3);
        var weights = Enumerable.Range(-support, 2 * support + 1)
            .Select(offset => MathF.Exp(-(offset * offset) / (2 * radius * radius))).ToArray();
        var total = weights.Sum();
        return weights.Select((weight, index) => horizontal
            ? new Vector3(index - support, 0, weight / total)
            : new Vector3(0, index - support, weight / total)).ToArray();
    }
}
