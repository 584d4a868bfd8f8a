namespace GaldaVio.Imaging.Redaction.Tracking;

/// <summary>
/// The whole-frame shift from one frame to the next, in pixels, and how well the shifted
/// previous frame matches the current one (1 is an exact match, 0 no match at all).
/// </summary>
internal readonly record struct FrameMotionEstimate(
    double Dx,
    double Dy,
    double Confidence)
{
    /// <summary>Confidence at or above which trackers move their covers by the shift.</summary>
    public const double ReliableConfidence = 0.5;

    public bool IsReliable =>
        double.IsFinite(Dx) && double.IsFinite(Dy) && double.IsFinite(Confidence) && Confidence >= ReliableConfidence;
}
