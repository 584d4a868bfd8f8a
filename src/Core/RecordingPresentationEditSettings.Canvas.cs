/*
 * Padding, background preset and corner radius for the frame drawn around a recording.
 */
using System;

namespace GaldaVio.Core;

internal readonly record struct RecordingCanvasEditSettings(
    int PaddingPixels,
    RecordingCanvasBackgroundPreset Background,
    int CornerRadiusPixels)
{
    public const int MaximumPaddingPixels = 240;
    public const int MaximumCornerRadiusPixels = 240;

    public static RecordingCanvasEditSettings Default { get; } = new(
        PaddingPixels: 0,
        Background: RecordingCanvasBackgroundPreset.Black,
        CornerRadiusPixels: 0);

    /// <summary>
    /// Undefined background values fall back to Black.
    /// </summary>
    public RecordingCanvasEditSettings Normalize() => new(
        Math.Clamp(PaddingPixels, 0, MaximumPaddingPixels),
        Enum.IsDefined(Background) ? Background : RecordingCanvasBackgroundPreset.Black,
        Math.Clamp(CornerRadiusPixels, 0, MaximumCornerRadiusPixels));

    /// <summary>
    /// The background is ignored here, since with no padding and no corner radius none of it shows.
    /// </summary>
    public bool IsIdentity => PaddingPixels == 0 && CornerRadiusPixels == 0;

    /// <summary>
    /// Normalizes first, so an undefined preset takes the default arm.
    /// </summary>
    public uint BackgroundColorBgra => Normalize().Background switch
    {
        RecordingCanvasBackgroundPreset.Graphite => 0xFF1B1D24,
        RecordingCanvasBackgroundPreset.WarmLight => 0xFFF4F0E8,
        RecordingCanvasBackgroundPreset.Indigo => 0xFF3B3770,
        _ => 0xFF000000
    };
}
