using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Output aspect reframing: a window of the chosen aspect is cut out of the composed frame, as
/// large as fits, so a 1920 x 1080 export in vertical 9:16 encodes 608 x 1080.
/// </summary>
internal static class RecordingAspectReframe
{
    /// <summary>Width over height of the aspect; 0 for the source aspect.</summary>
    public static double Ratio(RecordingOutputAspect aspect) => aspect switch
    {
        RecordingOutputAspect.Wide16x9 => 16d / 9d,
        RecordingOutputAspect.Square1x1 => 1d,
        RecordingOutputAspect.Portrait4x5 => 4d / 5d,
        RecordingOutputAspect.Vertical9x16 => 9d / 16d,
        _ => 0d,
    };

    /// <summary>
    /// The window's share of a frame's width and height; both 1 when the frame already has the
    /// aspect (within half a percent) or the aspect is the source's.
    /// </summary>
    public static (double Width, double Height) WindowFraction(int width, int height, RecordingOutputAspect aspect)
    {
        var ratio = Ratio(aspect);
        if (ratio <= 0 || width <= 0 || height <= 0) return (1d, 1d);
        var frameRatio = width / (double)height;
        if (Math.Abs(frameRatio - ratio) / ratio < 0.005) return (1d, 1d);
        return ratio < frameRatio ? (ratio / frameRatio, 1d) : (1d, frameRatio / ratio);
    }

    /// <summary>
    /// The encode plan of the reframed output, or null when nothing is reframed.
    /// </summary>
    public static RecordingEditVideoOutputPlan? ResolveEncodePlan(
        RecordingEditVideoOutputPlan outputPlan,
        RecordingOutputAspect aspect)
    {
        var (widthFraction, heightFraction) = WindowFraction(outputPlan.ContentWidth, outputPlan.ContentHeight, aspect);
        if (widthFraction >= 1d && heightFraction >= 1d) return null;
        var width = Math.Clamp((int)Math.Round(outputPlan.ContentWidth * widthFraction), 2, outputPlan.ContentWidth);
        var height = Math.Clamp((int)Math.Round(outputPlan.ContentHeight * heightFraction), 2, outputPlan.ContentHeight);
        return new RecordingEditVideoOutputPlan(width, height, (width + 1) & ~1, (height + 1) & ~1);
    }
}
