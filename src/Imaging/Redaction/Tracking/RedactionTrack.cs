using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction.Tracking;

/// <summary>
/// One tracked cover over a recording: the detector kind it hides, its fill and its keyframes in
/// source time. Between keyframes the box moves linearly; after the last one it holds until
/// EndTime, or for good while the track is still open (EndTime null). A track with no kind is the
/// tracker's whole-frame safety guard, never a finding.
/// </summary>
internal sealed record RedactionTrack(
    Guid Id,
    string? Kind,
    RedactionFill Fill,
    IReadOnlyList<RedactionTrackKeyframe> Keyframes)
{
    public TimeSpan? EndTime { get; init; }

    public bool IsSafetyGuard => Kind is null;

    /// <summary>
    /// The detector kind as its name ("Email", "Iban", ...); the guard reads as "Unknown".
    /// </summary>
    public string SensitiveKind => Kind ?? "Unknown";

    /// <summary>
    /// Throws ArgumentException unless there is at least one keyframe, timestamps are non-negative
    /// and strictly increasing, every box is finite with a positive size, and EndTime is not before
    /// the last keyframe.
    /// </summary>
    public void Validate()
    {
        if (Keyframes is null || Keyframes.Count == 0)
        {
            throw new ArgumentException("A redaction track needs at least one keyframe.", nameof(Keyframes));
        }

        var previous = TimeSpan.MinValue;
        foreach (var keyframe in Keyframes)
        {
            if (keyframe.Timestamp < TimeSpan.Zero || keyframe.Timestamp <= previous)
            {
                throw new ArgumentException("Redaction keyframes must have increasing, non-negative timestamps.", nameof(Keyframes));
            }

            var box = keyframe.Box;
            if (!double.IsFinite(box.X) || !double.IsFinite(box.Y) || !double.IsFinite(box.Width)
                || !double.IsFinite(box.Height) || box.Width <= 0 || box.Height <= 0)
            {
                throw new ArgumentException("Redaction keyframes must have finite boxes with a positive size.", nameof(Keyframes));
            }

            previous = keyframe.Timestamp;
        }

        if (EndTime is { } end && end < previous)
        {
            throw new ArgumentException("A redaction track cannot end before its last keyframe.", nameof(EndTime));
        }
    }

    /// <summary>
    /// Writes the cover's box at the given time into box and returns true, or returns false when
    /// the track is not showing then (before its first keyframe or after EndTime).
    /// </summary>
    public bool TryEvaluate(TimeSpan at, ref AnnotationRect box)
    {
        if (Keyframes.Count == 0 || at < Keyframes[0].Timestamp || (EndTime is { } end && at > end))
        {
            return false;
        }

        // The last keyframe at or before the time; binary search, as tracks can be long.
        int low = 0;
        int high = Keyframes.Count - 1;
        while (low < high)
        {
            int middle = (low + high + 1) / 2;
            if (Keyframes[middle].Timestamp <= at)
            {
                low = middle;
            }
            else
            {
                high = middle - 1;
            }
        }

        var from = Keyframes[low];
        if (low == Keyframes.Count - 1)
        {
            box = from.Box;
            return true;
        }

        var to = Keyframes[low + 1];
        double fraction = (at - from.Timestamp).Ticks / (double)(to.Timestamp - from.Timestamp).Ticks;
        box = new AnnotationRect(
            from.Box.X + (to.Box.X - from.Box.X) * fraction,
            from.Box.Y + (to.Box.Y - from.Box.Y) * fraction,
            from.Box.Width + (to.Box.Width - from.Box.Width) * fraction,
            from.Box.Height + (to.Box.Height - from.Box.Height) * fraction);
        return true;
    }

    /// <summary>
    /// The smallest normalized rectangle covering both boxes.
    /// </summary>
    public static AnnotationRect Union(AnnotationRect first, AnnotationRect second)
    {
        var a = first.Normalize();
        var b = second.Normalize();
        var left = Math.Min(a.Left, b.Left);
        var top = Math.Min(a.Top, b.Top);
        return new AnnotationRect(left, top, Math.Max(a.Right, b.Right) - left, Math.Max(a.Bottom, b.Bottom) - top);
    }
}
