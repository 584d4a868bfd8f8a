/*
 * One scheduled camera move from one pose to another, kept so later moves can sample where the
 * camera stands.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class RecordingAutoZoomPlanner
{
    private readonly record struct PlannedCameraTransition(
        RecordingCameraMotionPose From,
        RecordingCameraMotionPose To,
        long Start100Nanoseconds,
        long Duration100Nanoseconds,
        RecordingMotionSpeed Speed);
}
