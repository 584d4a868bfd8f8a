namespace GaldaVio.Imaging.Redaction.Tracking;

/// <summary>
/// The global shift of one frame against the one before it, in pixels, with the 0..1 confidence
/// of the match. Below half confidence the shift is not trusted and covers are not moved by it.
/// </summary>
internal readonly record struct FrameMotionEstimate(double Dx, double Dy, double Confidence)
{
    public const double MinimumReliableConfidence = 0.5d;

    public bool IsReliable =>
        double.IsFinite(Dx) && double.IsFinite(Dy) && Confidence >= MinimumReliableConfidence;
}
