/*
 * Builds a per-sample gain envelope that keeps only the retained stretches of a recording's audio
 * and fades each stretch in and out with a smoothstep curve. Create clamps the given ranges to the
 * project length, drops empty ones, sorts them and merges any that overlap or touch, then turns
 * each merged range into a run. Each run's fade length is the requested fade capped at half the
 * run. GainAt finds the run holding a sample by binary search over the sorted runs and multiplies
 * its fade-in and fade-out gains. Samples outside every run get zero gain, and FillGains and
 * MultiplyGain build on GainAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaVio.Core;

internal readonly record struct RecordingAudioRetainedSampleRun(
    long StartSampleIndex,
    long EndSampleIndexExclusive,
    int FadeInSampleCount,
    int FadeOutSampleCount)
{
    /// <summary>
    /// Clamps to zero when the end lies before the start, so a reversed run reports no length
    /// instead of a negative one.
    /// </summary>
    public long Length => Math.Max(0L, EndSampleIndexExclusive - StartSampleIndex);

    public bool Contains(long sampleIndex) =>
        sampleIndex >= StartSampleIndex && sampleIndex < EndSampleIndexExclusive;
}

internal sealed class RecordingAudioEdgeEnvelope
{
    /// <summary>
    /// Sorted by start and free of overlaps, because Create builds them from coalesced ranges;
    /// FindContainingRun's binary search relies on that order.
    /// </summary>
    private readonly RecordingAudioRetainedSampleRun[] _runs;

    private RecordingAudioEdgeEnvelope(
        int sampleRate,
        long projectSampleCount,
        int requestedFadeSampleCount,
        RecordingAudioRetainedSampleRun[] runs)
    {
        SampleRate = sampleRate;
        ProjectSampleCount = projectSampleCount;
        RequestedFadeSampleCount = requestedFadeSampleCount;
        _runs = runs;
    }

    public int SampleRate { get; }
    public long ProjectSampleCount { get; }
    public int RequestedFadeSampleCount { get; }
    public IReadOnlyList<RecordingAudioRetainedSampleRun> RetainedRuns => _runs;

    public static RecordingAudioEdgeEnvelope Create(
        int sampleRate,
        long projectSampleCount,
        IReadOnlyList<RecordingAudioRetainedSampleRange> retainedRanges,
        TimeSpan edgeFadeDuration)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegative(projectSampleCount);
        ArgumentNullException.ThrowIfNull(retainedRanges);
        ArgumentOutOfRangeException.ThrowIfLessThan(edgeFadeDuration, TimeSpan.Zero);

        // Resolved before the empty check, so RequestedFadeSampleCount still reflects the caller's
        // duration when no runs are built.
        var requestedFadeSampleCount = ResolveFadeSampleCount(sampleRate, edgeFadeDuration);
        if (projectSampleCount == 0 || retainedRanges.Count == 0)
        {
            return new RecordingAudioEdgeEnvelope(
                sampleRate,
                projectSampleCount,
                requestedFadeSampleCount,
                []);
        }

        var orderedRetainedRanges = CoalesceRetainedRanges(projectSampleCount, retainedRanges);
        var runs = new RecordingAudioRetainedSampleRun[orderedRetainedRanges.Count];
        for (var index = 0; index < orderedRetainedRanges.Count; index++)
        {
            var retainedRange = orderedRetainedRanges[index];
            // One count serves both edges, so fade-in and fade-out are always the same length
            // within a run.
            var runFadeSampleCount = ResolveRunFadeSampleCount(
                requestedFadeSampleCount,
                retainedRange.Length);
            runs[index] = new RecordingAudioRetainedSampleRun(
                retainedRange.StartSampleIndex,
                retainedRange.EndSampleIndexExclusive,
                runFadeSampleCount,
                runFadeSampleCount);
        }

        return new RecordingAudioEdgeEnvelope(
            sampleRate,
            projectSampleCount,
            requestedFadeSampleCount,
            runs);
    }

    public static int ResolveFadeSampleCount(int sampleRate, TimeSpan edgeFadeDuration)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfLessThan(edgeFadeDuration, TimeSpan.Zero);

        if (edgeFadeDuration == TimeSpan.Zero)
        {
            return 0;
        }

        // Adding half a second in ticks before the integer division rounds to the nearest sample.
        // For example, 10 ms at 48,000 Hz gives (100,000 × 48,000 + 5,000,000) / 10,000,000 = 480.
        var requested = checked(
            edgeFadeDuration.Ticks * sampleRate + TimeSpan.TicksPerSecond / 2L)
            / TimeSpan.TicksPerSecond;
        // Any positive duration yields at least one fade sample, even one shorter than a sample
        // period; a count too large for int throws.
        return checked((int)Math.Max(1L, requested));
    }

    public float GainAt(long projectSampleIndex)
    {
        if (projectSampleIndex < 0 || projectSampleIndex >= ProjectSampleCount)
        {
            return 0f;
        }

        var runIndex = FindContainingRun(projectSampleIndex);
        return runIndex < 0
            ? 0f
            : ResolveRunGain(_runs[runIndex], projectSampleIndex);
    }

    public float MultiplyGain(long projectSampleIndex, float existingGain) =>
        existingGain * GainAt(projectSampleIndex);

    public void FillGains(long firstProjectSampleIndex, Span<float> destination)
    {
        for (var offset = 0; offset < destination.Length; offset++)
        {
            // Checked so that an index overflowing long throws instead of wrapping to a negative
            // index.
            destination[offset] = GainAt(checked(firstProjectSampleIndex + offset));
        }
    }

    private static List<RecordingAudioRetainedSampleRange> CoalesceRetainedRanges(
        long projectSampleCount,
        IReadOnlyList<RecordingAudioRetainedSampleRange> retainedRanges)
    {
        var clamped = retainedRanges
            .Select(range => new RecordingAudioRetainedSampleRange(
                Math.Clamp(range.StartSampleIndex, 0L, projectSampleCount),
                Math.Clamp(range.EndSampleIndexExclusive, 0L, projectSampleCount)))
            .Where(range => range.EndSampleIndexExclusive > range.StartSampleIndex)
            .OrderBy(range => range.StartSampleIndex)
            .ThenBy(range => range.EndSampleIndexExclusive)
            .ToArray();
        if (clamped.Length == 0)
        {
            return [];
        }

        var coalesced = new List<RecordingAudioRetainedSampleRange>(clamped.Length);
        var current = clamped[0];
        for (var index = 1; index < clamped.Length; index++)
        {
            var next = clamped[index];
            // The <= also merges ranges that only touch: [0,10) and [10,20) become [0,20), so no
            // fade is placed at the seam.
            if (next.StartSampleIndex <= current.EndSampleIndexExclusive)
            {
                current = current with
                {
                    EndSampleIndexExclusive = Math.Max(
                        current.EndSampleIndexExclusive,
                        next.EndSampleIndexExclusive)
                };
                continue;
            }

            coalesced.Add(current);
            current = next;
        }

        coalesced.Add(current);
        return coalesced;
    }

    private int FindContainingRun(long projectSampleIndex)
    {
        var lower = 0;
        var upper = _runs.Length - 1;
        while (lower <= upper)
        {
            // This form of the midpoint cannot overflow the way (lower + upper) / 2 could.
            var middle = lower + (upper - lower) / 2;
            var run = _runs[middle];
            if (projectSampleIndex < run.StartSampleIndex)
            {
                upper = middle - 1;
                continue;
            }

            if (projectSampleIndex >= run.EndSampleIndexExclusive)
            {
                lower = middle + 1;
                continue;
            }

            return middle;
        }

        return -1;
    }

    private static int ResolveRunFadeSampleCount(
        int requestedFadeSampleCount,
        long runLength)
    {
        if (requestedFadeSampleCount <= 0 || runLength <= 0)
        {
            return 0;
        }

        // Ceiling of half the length: a 5-sample run gives 3, so the two fades cover at most half
        // the run each and may share the middle sample.
        var halfRunLength = runLength / 2L + runLength % 2L;
        return checked((int)Math.Min(requestedFadeSampleCount, halfRunLength));
    }

    private static float ResolveRunGain(
        RecordingAudioRetainedSampleRun run,
        long projectSampleIndex)
    {
        var fadeIn = ResolveEdgeGain(
            projectSampleIndex - run.StartSampleIndex,
            run.FadeInSampleCount);
        var fadeOut = ResolveEdgeGain(
            run.EndSampleIndexExclusive - 1L - projectSampleIndex,
            run.FadeOutSampleCount);
        return fadeIn * fadeOut;
    }

    private static float ResolveEdgeGain(long distanceFromEdge, int fadeSampleCount)
    {
        // Samples at or beyond the fade length from the edge keep full gain.
        if (fadeSampleCount <= 0 || distanceFromEdge >= fadeSampleCount)
        {
            return 1f;
        }

        // With a single fade sample, the division below would be by zero; that one edge sample is
        // silenced instead.
        if (fadeSampleCount == 1)
        {
            return 0f;
        }

        var position = Math.Clamp(
            (double)distanceFromEdge / (fadeSampleCount - 1),
            0d,
            1d);
        // Smoothstep 3p² − 2p³ runs from 0 at the edge sample to 1 at the last fade sample. With a
        // fade count of 5, distance 0 gives 0, distance 2 gives p = 0.5 and gain 0.5, and distance
        // 4 gives 1.
        return (float)(position * position * (3d - 2d * position));
    }
}
