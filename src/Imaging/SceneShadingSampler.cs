using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// The surface light of a flat, lit card: the scene's shading map (a tone and an opacity per
/// texel, see <see cref="SceneLightingMath.ShadingMap"/>) sampled bilinearly per pixel and laid
/// over the pixel's colour the way a premultiplied light layer is drawn over it. Row and column
/// terms can be computed once per row and per column and reused.
/// </summary>
internal sealed class SceneShadingSampler
{
    // 4x4 ordered dither thresholds in [-0.5, 0.5), so smooth light ramps do not band.
    private static readonly float[] Dither =
    [
        -0.46875f, 0.03125f, -0.34375f, 0.15625f,
        0.28125f, -0.21875f, 0.40625f, -0.09375f,
        -0.3125f, 0.1875f, -0.4375f, 0.0625f,
        0.4375f, -0.0625f, 0.3125f, -0.1875f,
    ];

    private readonly float[] _map;
    private readonly int _columns;
    private readonly int _rows;

    private SceneShadingSampler(float[] map, int columns, int rows)
    {
        _map = map;
        _columns = columns;
        _rows = rows;
    }

    /// <summary>A sampler that leaves every pixel as it is.</summary>
    public static SceneShadingSampler None { get; } = new(new float[2 * 2 * 2], 2, 2);

    /// <summary>The shading of a flat card of the given size under the lighting; null when the
    /// lighting does not shade surfaces or the card is empty.</summary>
    public static SceneShadingSampler? CreateFlat(SceneLighting lighting, int width, int height)
    {
        if (lighting is null || width <= 0 || height <= 0 || !SceneLightingMath.ShadesSurface(lighting)) return null;
        var diagonal = Math.Sqrt((double)width * width + (double)height * height);
        var (columns, rows) = SceneLightingMath.ShadingMapSize(width, height);
        var map = new float[columns * rows * 2];
        SceneLightingMath.ShadingMap(lighting, width, height, System.Numerics.Matrix4x4.Identity,
            SceneLightingMath.LightPosition(lighting, diagonal), SceneLightingMath.FlatEye(diagonal), map, columns, rows);
        return new SceneShadingSampler(map, columns, rows);
    }

    /// <summary>The first map row (as an index offset) and the weight of the row below it, for a
    /// vertical position from 0 (top edge) to 1 (bottom edge).</summary>
    public (int Row, float Weight) RowTerms(double v)
    {
        var (cell, weight) = Terms(v, _rows);
        return (cell * _columns, weight);
    }

    /// <summary>The first map column and the weight of the column right of it, for each pixel
    /// column of a card <paramref name="width"/> pixels wide.</summary>
    public (int Offset, float Weight)[] ColumnTable(int width)
    {
        var table = new (int Offset, float Weight)[Math.Max(0, width)];
        for (var x = 0; x < table.Length; x++)
        {
            table[x] = Terms((x + 0.5) / width, _columns);
        }

        return table;
    }

    /// <summary>Shades one BGRA pixel at a card position given in 0..1 on each axis.</summary>
    public void Shade(Span<byte> pixel, double u, double v, int x, int y)
    {
        var (column, columnWeight) = Terms(u, _columns);
        var (row, rowWeight) = RowTerms(v);
        Shade(pixel, row + column, columnWeight, rowWeight, x, y);
    }

    /// <summary>Shades one BGRA pixel from the map cell at <paramref name="index"/> and its right
    /// and lower neighbours; <paramref name="x"/> and <paramref name="y"/> pick the dither step.</summary>
    public void Shade(Span<byte> pixel, int index, float columnWeight, float rowWeight, int x, int y)
    {
        var below = index + _columns;
        var tone = Bilinear(index, below, columnWeight, rowWeight, 0);
        var opacity = Bilinear(index, below, columnWeight, rowWeight, 1);
        if (opacity <= 0f && tone <= 0f) return;
        var keep = 1f - opacity;
        var light = tone * 255f + Dither[(y & 3) * 4 + (x & 3)];
        for (var channel = 0; channel < 3; channel++)
        {
            pixel[channel] = (byte)Math.Clamp((int)(light + pixel[channel] * keep + 0.5f), 0, 255);
        }
    }

    private float Bilinear(int index, int below, float columnWeight, float rowWeight, int slot)
    {
        var top = _map[index * 2 + slot] + (_map[(index + 1) * 2 + slot] - _map[index * 2 + slot]) * columnWeight;
        var bottom = _map[below * 2 + slot] + (_map[(below + 1) * 2 + slot] - _map[below * 2 + slot]) * columnWeight;
        return top + (bottom - top) * rowWeight;
    }

    // Texel centres sit at (i + 0.5) / count; the cell is held at count - 2 so its right or lower
    // neighbour always exists, and positions past the outer centres clamp to the edge texel.
    private static (int Cell, float Weight) Terms(double position, int count)
    {
        var grid = Math.Clamp(position * count - 0.5, 0, count - 1);
        var cell = Math.Min((int)grid, count - 2);
        return (cell, (float)(grid - cell));
    }
}
