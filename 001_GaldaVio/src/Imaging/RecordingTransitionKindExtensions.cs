using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static class RecordingTransitionKindExtensions
{
    /// <summary>The colourful shape transitions (stripes, circles, diamond, cross), which sweep a
    /// three-stop palette across the cut.</summary>
    public static bool IsColorShape(this RecordingTransitionKind kind) =>
        kind is RecordingTransitionKind.ColorStripes or RecordingTransitionKind.ColorCircles
            or RecordingTransitionKind.ColorDiamond or RecordingTransitionKind.ColorCross;
}
