/*
 * Declares the input kinds, the span a cursor-follow pass works within, and one resolved
 * foreground visit with its end time and whether it is initial.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class RecordingAutoZoomPlanner
{
    private enum FocusKind
    {
        Click,
        Typing,
        PointerRest,
        Scroll,
        Window,
    }

    private sealed record FollowHold(RecordingTimelineZoomKeyframe Zoom, long End,
        RecordingTimelineZoomKeyframe? Reset, long NextBoundary);

    private sealed record WindowSwitch(long Time, long Until, RecordingTimelineBounds? Area, int App, bool Initial);
}
