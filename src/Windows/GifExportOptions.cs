using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// GIF-only export settings: frame rate, longest output edge, size preset and the matte used for
/// semi-transparent edges.
/// </summary>
internal sealed record GifExportOptions(
    int FrameRate,
    int MaximumDimension,
    GifExportPreset Preset,
    GifEdgeMatte Matte)
{
    /// <summary>The smaller-file preset never runs above this frame rate.</summary>
    public const int SmallerFileFrameRateCap = 12;

    public static IReadOnlyList<int> Dimensions { get; } = [320, 480, 640, 800, 960];

    public static IReadOnlyList<int> FrameRates { get; } = [10, 12, 15, 20, 24, 30];

    public static GifExportOptions Default { get; } = new(15, 640, GifExportPreset.HighQuality, GifEdgeMatte.None);

    /// <summary>Palette size: the full 256 colours, or 128 for the smaller-file preset.</summary>
    public int PaletteColorCount => Preset == GifExportPreset.SmallerFile ? 128 : 256;

    /// <summary>The quantizer quality (1..100) that yields <see cref="PaletteColorCount"/>.</summary>
    public int PaletteQuality => Preset == GifExportPreset.SmallerFile ? 43 : 100;

    public GifExportOptions Normalize()
    {
        var preset = Enum.IsDefined(Preset) ? Preset : GifExportPreset.HighQuality;
        var frameRate = Math.Clamp(FrameRate, FrameRates[0], FrameRates[^1]);
        if (preset == GifExportPreset.SmallerFile)
        {
            frameRate = Math.Min(frameRate, SmallerFileFrameRateCap);
        }

        return this with
        {
            FrameRate = frameRate,
            MaximumDimension = Math.Clamp(MaximumDimension, Dimensions[0], Dimensions[^1]),
            Preset = preset,
            Matte = Enum.IsDefined(Matte) ? Matte : GifEdgeMatte.None,
        };
    }

    /// <summary>
    /// Fits the source inside MaximumDimension on its longest edge, keeping the aspect and never
    /// enlarging; for example 1920x1080 at 640 gives 640x360.
    /// </summary>
    public RecordingEditVideoOutputPlan CreatePlan(int sourceWidth, int sourceHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceHeight);
        var scale = Math.Min(1d, (double)MaximumDimension / Math.Max(sourceWidth, sourceHeight));
        var width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        var height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
        return new RecordingEditVideoOutputPlan(width, height, width, height);
    }

    /// <summary>
    /// Rough file size: the first frame stores every pixel, later frames only the changed area,
    /// which is most of the frame when a camera path or tilt moves the whole picture.
    /// </summary>
    public long EstimateBytes(int width, int height, long duration100Nanoseconds, bool framePolicyActive)
    {
        if (width <= 0 || height <= 0 || duration100Nanoseconds <= 0) return 0;
        var frames = Math.Max(1L, duration100Nanoseconds * FrameRate / 10_000_000L);
        var bytesPerPixel = Preset == GifExportPreset.SmallerFile ? 0.35 : 0.55;
        var changedFraction = framePolicyActive ? 0.65 : 0.12;
        var pixels = (double)width * height;
        var total = pixels * bytesPerPixel * (1 + (frames - 1) * changedFraction);
        return (long)Math.Min(total + 1024 * PaletteColorCount / 256d * 3, long.MaxValue / 2);
    }
}
