/*
 * Holds the styling inputs for an intro thumbnail as a record whose equality is rewritten so that
 * the logo and screen images are compared by their bytes rather than by array reference. Two
 * styles built from separately loaded but identical PNG data therefore compare equal, while the
 * hash uses only array lengths and counts so that it stays consistent with that content
 * comparison.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed record IntroThumbnailStyle(
    string FontFamily,
    uint BackgroundColorBgra,
    RecordingBackground Background,
    uint AccentColorBgra,
    uint TextColorBgra,
    RecordingPresentationAnimation Animation,
    byte[]? LogoPng,
    IReadOnlyList<byte[]>? ScreenPngs = null,
    string BackgroundSource = "style")
{
    /// <summary>
    /// Background goes through object Equals, so its own equality rules apply, and the image fields
    /// go through the byte-wise helpers below.
    /// </summary>
    public bool Equals(IntroThumbnailStyle? other)
    {
        return other is not null
            && FontFamily == other.FontFamily
            && BackgroundColorBgra == other.BackgroundColorBgra
            && Equals(Background, other.Background)
            && AccentColorBgra == other.AccentColorBgra
            && TextColorBgra == other.TextColorBgra
            && Animation == other.Animation
            && SameBytes(LogoPng, other.LogoPng)
            && SameScreens(ScreenPngs, other.ScreenPngs)
            && BackgroundSource == other.BackgroundSource;
    }

    /// <summary>
    /// Hashes only the logo length and the screen count rather than their contents, so equal byte
    /// content always gives the same hash; BackgroundSource is left out, which equality still
    /// allows.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(
            FontFamily,
            BackgroundColorBgra,
            Background,
            AccentColorBgra,
            TextColorBgra,
            Animation,
            LogoPng?.Length ?? 0,
            ScreenPngs?.Count ?? 0);
    }

    private static bool SameBytes(byte[]? first, byte[]? second)
    {
        return first == second
            || (first is not null && second is not null && first.AsSpan().SequenceEqual(second));
    }

    /// <summary>
    /// A null list and an empty list both count as zero items and compare equal; otherwise each
    /// entry is compared pairwise by content.
    /// </summary>
    private static bool SameScreens(IReadOnlyList<byte[]>? first, IReadOnlyList<byte[]>? second)
    {
        if (ReferenceEquals(first, second))
        {
            return true;
        }

        if ((first?.Count ?? 0) != (second?.Count ?? 0))
        {
            return false;
        }

        for (var index = 0; index < (first?.Count ?? 0); index++)
        {
            if (!SameBytes(first![index], second![index]))
            {
                return false;
            }
        }

        return true;
    }
}
