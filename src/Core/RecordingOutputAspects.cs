/*
 * Maps an output aspect choice to its width-to-height ratio, e.g. 0.8 for 4:5; any other value
 * gives null.
 */
namespace GaldaVio.Core;

internal static class RecordingOutputAspects
{
    public static double? Ratio(RecordingOutputAspect aspect) => aspect switch
    {
        RecordingOutputAspect.Wide16x9 => 16d / 9d,
        RecordingOutputAspect.Square1x1 => 1d,
        RecordingOutputAspect.Portrait4x5 => 0.8d,
        RecordingOutputAspect.Vertical9x16 => 0.5625d,
        _ => null
    };
}
