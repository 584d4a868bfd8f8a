namespace GaldaVio.Imaging;

/// <summary>
/// A coarse grid of shadow coverage over the region starting at (<see cref="X0"/>, <see cref="Y0"/>):
/// <see cref="Values"/> holds <see cref="Rows"/> rows of <see cref="Columns"/> cells spaced
/// <see cref="Step"/> pixels apart, and <see cref="Cells"/>/<see cref="Weights"/> give each output
/// column its left cell and the weight of the cell to its right.
/// </summary>
internal sealed record ShadowFieldGrid(
    float[] Values,
    int Columns,
    int Rows,
    int Step,
    int X0,
    int Y0,
    int[] Cells,
    float[] Weights);
