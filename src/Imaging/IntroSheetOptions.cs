using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>How a contact sheet is laid out, sampled and encoded.</summary>
internal sealed record IntroSheetOptions(
    int TileWidth = 480,
    double ShutterSeconds = 0,
    IReadOnlyList<double>? MomentSeconds = null,
    SKRect? Focus = null,
    bool Jpeg = false)
{
    /// <summary>Tiles are 16:9.</summary>
    public int TileHeight => TileWidth * 9 / 16;
}
