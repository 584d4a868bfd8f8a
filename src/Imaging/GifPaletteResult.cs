using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>The palette a <see cref="GifPaletteQuantizer"/> built from its sampled frames, with the
/// content and dither modes it resolved and the sample counts it rests on.</summary>
internal sealed record GifPaletteResult(
    uint[] Palette,
    GifContentMode ContentMode,
    GifDitherMode DitherMode,
    int Quality,
    long SampledPixels,
    int OccupiedBins);
