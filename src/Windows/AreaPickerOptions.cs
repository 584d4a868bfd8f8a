/*
 * Immutable area-picker settings: edge snapping, an optional width-to-height ratio, and capture
 * style, purpose, theme and timer values. FromSettings builds them from app settings, and
 * Normalize discards an unusable ratio.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed record AreaPickerOptions(bool SnapToEdges, double? AspectRatio)
{
    public static AreaPickerOptions Default { get; } = new(
        SnapToEdges: true,
        AspectRatio: null);

    public AreaCaptureStyle Style { get; init; }

    public AreaPickerPurpose Purpose { get; init; } = AreaPickerPurpose.Pixels;

    public EditorThemePreference Theme { get; init; } = EditorThemePreference.Dark;

    public int TimerSeconds { get; init; }

    public static AreaPickerOptions FromSettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Unknown or missing presets fall to the discard and mean free-form; 9:16 gives 0.5625, a
        // tall area.
        double? aspectRatio = settings.AreaSelectionAspectPreset switch
        {
            "1:1" => 1,
            "4:3" => 4.0 / 3.0,
            "3:2" => 3.0 / 2.0,
            "16:9" => 16.0 / 9.0,
            "9:16" => 9.0 / 16.0,
            _ => null
        };

        return new AreaPickerOptions(
            settings.AreaSelectionSnapToEdges,
            aspectRatio)
        {
            Style = settings.AreaCaptureStyle,
            Theme = settings.EditorTheme
        };
    }

    public AreaPickerOptions Normalize()
    {
        var ratio = this.AspectRatio;
        // Only finite ratios strictly between 0.1 and 10 survive; 16:9 (about 1.78) stays, while
        // NaN or 12 become null.
        if (ratio is not null && (!double.IsFinite(ratio.Value) || ratio.Value is <= 0.1 or >= 10))
        {
            ratio = null;
        }

        return this with
        {
            AspectRatio = ratio
        };
    }
}
