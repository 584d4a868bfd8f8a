/*
 * Chooses an aim point in a square grid of free and blocked cells. Free cells are seeded with
 * their distance to the border, and a two-pass chamfer transform spreads distance out from blocked
 * cells. The free cell whose capped depth minus its distance to the centre scores highest wins.
 */
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static class IntroLogoAim
{
    /// <summary>
    /// Returns the deepest safe point in a square material grid, favouring points near the centre.
    /// Cells under text or barriers remain blocked.
    /// </summary>
    public static SKPoint Find(bool[] covered, bool[]? inside, int grid)
    {
        // Blocked cells start at 0 and free cells at their border distance plus one, so the grid
        // edge acts as an obstacle. covered, and inside when it is given, must hold grid*grid
        // cells in row-major order.
        var margin = new float[grid * grid];
        for (var i = 0; i < margin.Length; i++)
        {
            var x = i % grid;
            var y = i / grid;
            var boundary = Math.Min(Math.Min(x, y), Math.Min(grid - 1 - x, grid - 1 - y)) + 1f;
            margin[i] = covered[i] || (inside is not null && !inside[i]) ? 0f : boundary;
        }

        // The forward pass reads the left and upper neighbours, and the backward pass below
        // mirrors it. A diagonal step costs √2.
        for (var y = 0; y < grid; y++)
            for (var x = 0; x < grid; x++)
            {
                var i = y * grid + x;
                if (x > 0) margin[i] = Math.Min(margin[i], margin[i - 1] + 1f);
                if (y > 0) margin[i] = Math.Min(margin[i], margin[i - grid] + 1f);
                if (x > 0 && y > 0) margin[i] = Math.Min(margin[i], margin[i - grid - 1] + 1.4142f);
                if (x < grid - 1 && y > 0) margin[i] = Math.Min(margin[i], margin[i - grid + 1] + 1.4142f);
            }

        for (var y = grid - 1; y >= 0; y--)
            for (var x = grid - 1; x >= 0; x--)
            {
                var i = y * grid + x;
                if (x < grid - 1) margin[i] = Math.Min(margin[i], margin[i + 1] + 1f);
                if (y < grid - 1) margin[i] = Math.Min(margin[i], margin[i + grid] + 1f);
                if (x < grid - 1 && y < grid - 1) margin[i] = Math.Min(margin[i], margin[i + grid + 1] + 1.4142f);
                if (x > 0 && y < grid - 1) margin[i] = Math.Min(margin[i], margin[i + grid - 1] + 1.4142f);
            }

        // If no cell is free, the grid centre is returned.
        var best = new SKPoint(grid / 2f, grid / 2f);
        var score = float.NegativeInfinity;
        var center = (grid - 1) / 2f;
        for (var i = 0; i < margin.Length; i++)
        {
            if (margin[i] <= 0f) continue;
            var x = i % grid;
            var y = i / grid;
            // Depth is capped at 4% of grid. With grid 100, a cell of depth 10 at distance 5
            // scores 4 − 2.25 = 1.75, which loses to a centre cell of depth 4 scoring 4.
            var candidate = Math.Min(margin[i], grid * 0.04f) - 0.45f *
                MathF.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
            // On a tie the first cell in row-major order is kept, and the point returned is that
            // cell's centre.
            if (candidate <= score) continue;
            score = candidate;
            best = new SKPoint(x + 0.5f, y + 0.5f);
        }

        return best;
    }
}
