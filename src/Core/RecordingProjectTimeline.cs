/*
 * Maps times between a recording's source timeline and the output timeline: a pre-roll (intro plus
 * entrance transition), then the kept source time, then an optional post-roll. Kept time comes
 * either from Segments, which are kept source ranges laid end to end in list order, or from Cuts,
 * which are removed ranges. When Segments is non-null it takes precedence and Cuts is ignored.
 * SourceToProject and SourceEndToProject map forward, TryProjectToSource maps back, and the
 * private helpers supply the shared segment arithmetic.
 */
namespace GaldaVio.Core;

/// <summary>The preview/export output timeline after pre/post roll and source-time removals.</summary>
internal readonly record struct RecordingProjectTimeline(
    long IntroDuration,
    long EntranceTransitionDuration)
{
    public IReadOnlyList<RecordingRippleCut>? Cuts { get; init; }
    public IReadOnlyList<RecordingProjectSegment>? Segments { get; init; }

    /// <summary>
    /// Sums the overlap of [from, to) with every segment. With segments [0,10) and [20,30), the
    /// range [5,25) gives 5 + 5 = 10.
    /// </summary>
    private long SegmentsCovered(long from, long to)
    {
        var total = 0L;
        foreach (var s in Segments!)
        {
            var lo = Math.Max(from, s.Start100Nanoseconds);
            var hi = Math.Min(to, s.End100NanosecondsExclusive);
            if (hi > lo) total += hi - lo;
        }
        return total;
    }

    /// <summary>
    /// A time inside a segment maps to that segment's position plus the durations of earlier list
    /// entries. With [0,10) and [20,30), 24 maps to 14. A time equal to a segment's exclusive end
    /// maps to the total through that segment. Any other gap time returns null.
    /// </summary>
    private long? SegmentOffset(long source)
    {
        var offset = 0L;
        foreach (var s in Segments!)
        {
            if (source >= s.Start100Nanoseconds && source < s.End100NanosecondsExclusive)
                return offset + (source - s.Start100Nanoseconds);
            offset += s.Duration100Nanoseconds;
        }
        offset = 0L;
        foreach (var s in Segments!)
        {
            offset += s.Duration100Nanoseconds;
            if (source == s.End100NanosecondsExclusive)
                return offset;
        }
        return null;
    }

    /// <summary>Output-timeline value at the END of the clip's range, for tracks with
    /// segment-granular mapping. Without segments or for an empty range it falls back to
    /// <see cref="SourceToProject"/>.</summary>
    public long SourceEndToProject(long sourceEnd, long sourceRangeStart)
    {
        // Past the exact-end check, the end maps as one past its last included tick. With [0,10)
        // and [20,30), an end of 25 maps 24 to 14 and returns 15. An end of 15 has 14 in a gap, so
        // RemovedOffset gives 10.
        if (Segments is null || sourceEnd <= sourceRangeStart)
            return SourceToProject(sourceEnd, sourceRangeStart);
        var total = 0L;
        foreach (var s in Segments)
        {
            total += s.Duration100Nanoseconds;
            if (sourceEnd == s.End100NanosecondsExclusive)
                return SaturatingAdd(PreRollDuration, total);
        }
        return SaturatingAdd(PreRollDuration,
            SegmentOffset(sourceEnd - 1) is { } last ? last + 1 : RemovedOffset(sourceEnd));
    }

    /// <summary>Output-timeline offset for a source time outside every segment: the kept
    /// duration before the nearest segment that starts after it, or the whole kept duration
    /// when none does.</summary>
    private long RemovedOffset(long source)
    {
        // With [0,10) and [20,30), source 15 picks start 20 and returns 10, the kept time before
        // it. Source 35 finds no later start and returns the total of 20.
        long? next = null;
        var offset = 0L;
        var removed = 0L;
        foreach (var s in Segments!)
        {
            if (s.Start100Nanoseconds > source && (next is null || s.Start100Nanoseconds < next.Value))
            {
                next = s.Start100Nanoseconds;
                offset = removed;
            }
            removed += s.Duration100Nanoseconds;
        }
        return next is not null ? offset : removed;
    }

    /// <summary>Leading output span before the source range: the intro duration plus the
    /// entrance-transition duration, each clamped to zero.</summary>
    public long PreRollDuration => SaturatingAdd(Math.Max(0, IntroDuration), Math.Max(0, EntranceTransitionDuration));

    public long PostRollDuration
    {
        get;
        init;
    }

    public long ProjectDurationForSourceRange(long sourceRangeStart, long sourceRangeEnd)
    {
        // Output length is pre-roll plus kept span plus post-roll. With segments [0,10) and
        // [20,30) over [0,30), 10 ticks are removed, so the result is pre-roll + 20 + post-roll.
        var sourceSpan = NonNegativeDifference(sourceRangeEnd, sourceRangeStart);
        return SaturatingAdd(
            SaturatingAdd(PreRollDuration, sourceSpan - Removed(sourceRangeStart, sourceRangeEnd)),
            Math.Max(0, PostRollDuration));
    }

    public long Removed(long from, long to)
    {
        // With segments, everything in the range that no segment covers counts as removed.
        if (Segments is not null)
            return to > from ? to - from - SegmentsCovered(from, to) : 0L;
        if (Cuts is not { Count: > 0 } || to <= from)
            return 0;
        var removed = 0L;
        foreach (var cut in Cuts)
        {
            // The break assumes Cuts is ordered by start.
            if (cut.Start100Nanoseconds >= to)
                break;
            var lo = Math.Max(from, cut.Start100Nanoseconds);
            var hi = Math.Min(to, cut.End100NanosecondsExclusive);
            if (hi > lo)
                removed += hi - lo;
        }
        return removed;
    }

    public RecordingRippleCut? CutAt(long source)
    {
        if (Segments is not null)
        {
            // A source inside a kept segment has no cut.
            if (SegmentsCovered(source, source + 1) > 0)
                return null;
            // The gap runs from the latest segment end at or before source (or 0) to the earliest
            // later start (or long.MaxValue). With [0,10) and [20,30), source 15 yields [10,20)
            // and source 35 yields [30, MaxValue).
            var gapStart = 0L;
            var gapEnd = long.MaxValue;
            foreach (var s in Segments)
            {
                if (s.End100NanosecondsExclusive <= source)
                    gapStart = Math.Max(gapStart, s.End100NanosecondsExclusive);
                if (s.Start100Nanoseconds > source)
                    gapEnd = Math.Min(gapEnd, s.Start100Nanoseconds);
            }
            return new RecordingRippleCut(gapStart, gapEnd);
        }
        if (Cuts is not { Count: > 0 } cuts)
            return null;
        foreach (var cut in cuts)
        {
            // Cuts are treated as ordered by start, so scanning stops at the first cut that begins
            // after source.
            if (cut.Start100Nanoseconds > source)
                break;
            if (cut.Contains(source))
                return cut;
        }
        return null;
    }

    public long SourceToProject(long source, long sourceRangeStart)
    {
        if (Segments is not null && source >= sourceRangeStart)
        {
            var offset = SegmentOffset(source);
            return SaturatingAdd(PreRollDuration, offset ?? RemovedOffset(source));
        }
        if (source >= sourceRangeStart)
            return SaturatingAdd(
                PreRollDuration,
                NonNegativeDifference(source, sourceRangeStart) - Removed(sourceRangeStart, source));
        // Times before the range fall inside the pre-roll, counting back from its end and flooring
        // at 0. With a pre-roll of 50, a source 20 ticks early maps to 30.
        var elapsed = NonNegativeDifference(sourceRangeStart, source);
        return PreRollDuration >= elapsed ? PreRollDuration - elapsed : 0;
    }

    public bool TryProjectToSource(
        long project,
        long sourceRangeStart,
        long sourceRangeEnd,
        out long source)
    {
        source = 0;
        // An empty range, or an output time still inside the pre-roll, has no source time.
        if (sourceRangeEnd <= sourceRangeStart || project < PreRollDuration)
            return false;
        var projectOffset = project - PreRollDuration;
        if (Segments is not null)
        {
            // Subtracts segment durations in list order until the offset falls inside one. The
            // result must still lie in the requested range.
            foreach (var s in Segments)
            {
                if (projectOffset < s.Duration100Nanoseconds)
                {
                    source = s.Start100Nanoseconds + projectOffset;
                    return source >= sourceRangeStart && source < sourceRangeEnd;
                }
                projectOffset -= s.Duration100Nanoseconds;
            }
            return false;
        }
        var sourceDuration = NonNegativeDifference(sourceRangeEnd, sourceRangeStart) - Removed(sourceRangeStart, sourceRangeEnd);
        if (projectOffset < 0 || projectOffset >= sourceDuration)
            return false;

        var cursor = sourceRangeStart;
        // Rejects offsets where start plus offset would overflow.
        if (sourceRangeStart > long.MaxValue - projectOffset)
            return false;
        var remaining = projectOffset;
        if (Cuts is not null)
        {
            // Each cut consumes the kept gap before it, then jumps the cursor past it. With range
            // [0,100), cut [10,20) and offset 15, the gap uses 10 ticks and the cursor moves to
            // 20, giving source 25.
            foreach (var cut in Cuts)
            {
                if (cut.End100NanosecondsExclusive <= cursor)
                    continue;
                var kept = Math.Max(0, cut.Start100Nanoseconds - cursor);
                if (remaining < kept)
                    break;
                remaining -= kept;
                cursor = cut.End100NanosecondsExclusive;
            }
        }
        source = cursor + remaining;
        return source >= sourceRangeStart && source < sourceRangeEnd;
    }

    private static long SaturatingAdd(long first, long second) =>
        second > 0 && first > long.MaxValue - second ? long.MaxValue : first + second;

    private static long NonNegativeDifference(long end, long start)
    {
        if (end <= start)
            return 0;
        // A negative start can make the true difference exceed long.MaxValue, so it is clamped.
        if (start < 0 && end > long.MaxValue + start)
            return long.MaxValue;
        return end - start;
    }
}
