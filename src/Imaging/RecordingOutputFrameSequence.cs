/*
 * Immutable value types: a rectangle, a zoom transform, and a plan item pairing two source indices
 * and weights with a transform.
 */
using System;

namespace GaldaVio.Imaging;

internal readonly record struct RectangleFNormalized(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Any width or height of zero or below counts as empty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
}

internal readonly record struct RecordingZoomTransform(double Scale, double CenterX, double CenterY)
{
    /// <summary>
    /// True only for scale 1 centered on the frame middle, within 1e-6; a 1920 by 1080 frame needs
    /// center 960, 540.
    /// </summary>
    public bool IsIdentity(int width, int height)
        => Math.Abs(Scale - 1.0) < 0.000001
           && Math.Abs(CenterX - width / 2.0) < 0.000001
           && Math.Abs(CenterY - height / 2.0) < 0.000001;
}

internal readonly record struct RecordingCinematicSamplePlanItem(
    int PreviousSourceIndex,
    int CurrentSourceIndex,
    float PreviousWeight,
    float CurrentWeight,
    RecordingZoomTransform Transform);
