/*
 * Immutable edit models for a recording timeline, with every time measured in 100-nanosecond ticks
 * as a half-open [start, end) range. Each type's Normalize floors the source duration at 1, clamps
 * start into [0, duration-1] and then end into [start+1, duration], so a normalized range is never
 * empty and stays inside the source. Visibility and containment checks use the same half-open
 * rule.
 */
using System;
using System.Linq;

namespace GaldaVio.Core;

internal sealed record RecordingShortcutBadgeEdit(
    Guid Id,
    long SourceSequence,
    int VirtualKey,
    RecordingOverlayKeyModifiers Modifiers,
    long Start100Nanoseconds,
    long End100NanosecondsExclusive,
    bool Hidden)
{
    /// <summary>
    /// Read as flat pairs of values; PressCount counts pairs, and Normalize and WithVisibleDuration
    /// pass the array through RecordingKeystrokeComboBuilder.
    /// </summary>
    public long[] PressSpans100Nanoseconds { get; init; }

    public RecordingShortcutBadgeEdit Normalize(long sourceDuration100Nanoseconds)
    {
        long duration = Math.Max(1L, sourceDuration100Nanoseconds);
        // Capping start at duration-1 keeps start+1 no greater than duration, so the Math.Clamp on
        // the next line never gets a minimum above its maximum. For example, with duration 100,
        // Start 150 and End 50, the result is start 99 and end 100.
        long start = Math.Clamp(Start100Nanoseconds, 0L, duration - 1L);
        long end = Math.Clamp(End100NanosecondsExclusive, start + 1L, duration);
        return this with
        {
            Id = Id == Guid.Empty ? Guid.NewGuid() : Id,
            Start100Nanoseconds = start,
            End100NanosecondsExclusive = end,
            PressSpans100Nanoseconds = RecordingKeystrokeComboBuilder.SanitizePressSpans(
                PressSpans100Nanoseconds),
        };
    }

    public RecordingShortcutBadgeEdit WithVisibleDuration(
        long visibleDuration100Nanoseconds,
        long sourceDuration100Nanoseconds)
    {
        RecordingShortcutBadgeEdit normalized = Normalize(sourceDuration100Nanoseconds);
        long duration = Math.Max(1L, sourceDuration100Nanoseconds);
        // The badge stays on for the requested visible time plus the active span of its presses.
        // For example, start 10, visible 5 and active span 20 give an end of 35 before clamping.
        long requestedDuration = Math.Max(1L, visibleDuration100Nanoseconds) +
            RecordingKeystrokeComboBuilder.ActiveSpan(normalized.PressSpans100Nanoseconds);
        // Saturates at long.MaxValue instead of wrapping around, and the clamp below then pulls
        // the end back to the source duration.
        long requestedEnd = normalized.Start100Nanoseconds > long.MaxValue - requestedDuration
            ? long.MaxValue
            : normalized.Start100Nanoseconds + requestedDuration;
        return normalized with
        {
            End100NanosecondsExclusive =
                Math.Clamp(requestedEnd, normalized.Start100Nanoseconds + 1L, duration),
        };
    }

    /// <summary>
    /// Five entries give 2, because integer division drops the unpaired value; null or fewer than
    /// two entries count as a single press.
    /// </summary>
    public int PressCount => PressSpans100Nanoseconds is { Length: >= 2 } spans
        ? spans.Length / 2
        : 1;

    public bool IsVisibleAt(long timestamp100Nanoseconds)
    {
        // A hidden badge is never visible, and the end tick itself falls outside the range.
        return !Hidden &&
               timestamp100Nanoseconds >= Start100Nanoseconds &&
               timestamp100Nanoseconds < End100NanosecondsExclusive;
    }
}

internal sealed record RecordingRegionEffect(
    Guid Id,
    long Start100Nanoseconds,
    long End100NanosecondsExclusive,
    double X,
    double Y,
    double Width,
    double Height,
    RecordingRegionEffectKind Kind)
{
    public SketchStyle Sketch { get; init; }

    public RecordingRegionEffect Normalize(long duration100Nanoseconds)
    {
        long duration = Math.Max(1L, duration100Nanoseconds);
        long start = Math.Clamp(Start100Nanoseconds, 0L, duration - 1L);
        long end = Math.Clamp(End100NanosecondsExclusive, start + 1L, duration);
        // Non-finite coordinates become 0.
        double x = Math.Clamp(double.IsFinite(X) ? X : 0d, 0d, 1d);
        double y = Math.Clamp(double.IsFinite(Y) ? Y : 0d, 0d, 1d);
        // Width is capped at 1-x so the right edge stays within the frame. For example, x 0.8 with
        // width 0.5 gives width 0.2.
        double width = Math.Clamp(double.IsFinite(Width) ? Width : 0d, 0d, 1d - x);
        double height = Math.Clamp(double.IsFinite(Height) ? Height : 0d, 0d, 1d - y);
        // An undefined Kind falls back to Highlight, and Sketch is normalized only when it is
        // present.
        return this with
        {
            Start100Nanoseconds = start,
            End100NanosecondsExclusive = end,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Kind = Enum.IsDefined(Kind) ? Kind : RecordingRegionEffectKind.Highlight,
            Sketch = Sketch?.Normalize(),
        };
    }

    public bool IsVisibleAt(long timestamp100Nanoseconds)
    {
        return timestamp100Nanoseconds >= Start100Nanoseconds &&
               timestamp100Nanoseconds < End100NanosecondsExclusive;
    }
}

internal sealed record RecordingVideoClip(
    Guid Id,
    long Start100Nanoseconds,
    long End100NanosecondsExclusive)
{
    public RecordingVideoClip Normalize(long duration100Nanoseconds)
    {
        long duration = Math.Max(1L, duration100Nanoseconds);
        long start = Math.Clamp(Start100Nanoseconds, 0L, duration - 1L);
        long end = Math.Clamp(End100NanosecondsExclusive, start + 1L, duration);
        return this with
        {
            Id = Id == Guid.Empty ? Guid.NewGuid() : Id,
            Start100Nanoseconds = start,
            End100NanosecondsExclusive = end,
        };
    }

    public bool Contains(long timestamp100Nanoseconds)
    {
        return timestamp100Nanoseconds >= Start100Nanoseconds &&
               timestamp100Nanoseconds < End100NanosecondsExclusive;
    }

    /// <summary>
    /// Uses a fresh Id and spans at least one tick, even for a zero duration.
    /// </summary>
    public static RecordingVideoClip Full(long duration100Nanoseconds)
    {
        return new RecordingVideoClip(Guid.NewGuid(), 0L, Math.Max(1L, duration100Nanoseconds));
    }
}

internal readonly record struct RecordingTrimRange(
    long Start100Nanoseconds,
    long End100NanosecondsExclusive)
{
    /// <summary>
    /// Floors at 0, so an inverted, unnormalized range reports no length instead of a negative one.
    /// </summary>
    public long Duration100Nanoseconds => Math.Max(0L, End100NanosecondsExclusive - Start100Nanoseconds);

    public bool IsIdentity(long sourceDuration100Nanoseconds)
    {
        // Compares against the raw duration, not the floored one. With a source duration of 0,
        // Full gives (0, 1), which is not an identity.
        return Start100Nanoseconds == 0L &&
               End100NanosecondsExclusive == sourceDuration100Nanoseconds;
    }

    public RecordingTrimRange Normalize(long sourceDuration100Nanoseconds)
    {
        long duration = Math.Max(1L, sourceDuration100Nanoseconds);
        long start = Math.Clamp(Start100Nanoseconds, 0L, duration - 1L);
        long end = Math.Clamp(End100NanosecondsExclusive, start + 1L, duration);
        return new RecordingTrimRange(start, end);
    }

    public static RecordingTrimRange Full(long sourceDuration100Nanoseconds)
    {
        long duration = Math.Max(1L, sourceDuration100Nanoseconds);
        return new RecordingTrimRange(0L, duration);
    }
}
