/*
 * Holds a recording's audio edit choices: mute, overall gain, stereo-to-mono downmix, edge fade,
 * voice cleanup, separate voice and system gains, and time ranges ("parts") with their own gain.
 * Normalize clamps each field into range and passes the parts through NormalizeParts, which makes
 * them sorted, non-overlapping and free of 100% entries. WithPartGain rewrites the parts for a
 * selection, and PartGainOver reads back a single gain shared across one. PartGainAt turns the
 * parts into a gain factor at a source time, ramping each part in and out across its edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaVio.Core;

internal readonly record struct RecordingAudioEditSettings(
    bool Muted,
    int GainPercent,
    bool DownmixStereoToMono)
{
    /// <summary>
    /// Ramp width in 100-nanosecond units (8 ms), centred on each part edge: half falls outside the
    /// part and half inside.
    /// </summary>
    public const long PartRamp100Nanoseconds = 80000;
    public const int MinimumGainPercent = 0;
    public const int MaximumGainPercent = 400;
    /// <summary>
    /// Zero means no edge fade, and any positive request is raised to at least this value.
    /// </summary>
    public const int MinimumEnabledEdgeFadeMilliseconds = 3;
    public const int MaximumEdgeFadeMilliseconds = 10;

    public static RecordingAudioEditSettings Default { get; } = new(
        Muted: false,
        GainPercent: 100,
        DownmixStereoToMono: false);

    public int EdgeFadeMilliseconds { get; init; }
    public RecordingVoiceCleanupLevel VoiceCleanup { get; init; }
    public int? VoiceGainPercent { get; init; }
    public int? SystemGainPercent { get; init; }
    public IReadOnlyList<RecordingAudioPart>? Parts { get; init; }

    public TimeSpan EdgeFadeDuration => TimeSpan.FromMilliseconds(EdgeFadeMilliseconds);

    public int VoiceGain => VoiceGainPercent ?? 100;
    public int SystemGain => SystemGainPercent ?? 100;
    public bool HasStemMix => VoiceGain != 100 || SystemGain != 100;
    public bool HasParts => Parts is { Count: > 0 };

    /// <summary>
    /// Reads through VoiceGain and SystemGain, so a stem gain stored as 100 counts the same as
    /// null.
    /// </summary>
    public bool IsIdentity =>
        !Muted &&
        GainPercent == 100 &&
        !DownmixStereoToMono &&
        EdgeFadeMilliseconds == 0 &&
        VoiceCleanup == RecordingVoiceCleanupLevel.Off &&
        !HasStemMix &&
        !HasParts;

    public RecordingAudioEditSettings Normalize()
    {
        // Stem gains of 100 become null, so both forms compare equal after normalizing. An edge
        // fade of 1 becomes 3, 25 becomes 10, and a negative one becomes 0.
        var normalized = this with
        {
            GainPercent = Math.Clamp(GainPercent, MinimumGainPercent, MaximumGainPercent),
            VoiceCleanup = Enum.IsDefined(VoiceCleanup) ? VoiceCleanup : RecordingVoiceCleanupLevel.Off,
            EdgeFadeMilliseconds = EdgeFadeMilliseconds <= 0
                ? 0
                : Math.Clamp(EdgeFadeMilliseconds, MinimumEnabledEdgeFadeMilliseconds, MaximumEdgeFadeMilliseconds),
            VoiceGainPercent = VoiceGainPercent is int gain and not 100
                ? Math.Clamp(gain, 0, MaximumGainPercent)
                : null,
            SystemGainPercent = SystemGainPercent is int gain2 and not 100
                ? Math.Clamp(gain2, 0, MaximumGainPercent)
                : null,
            Parts = NormalizeParts(Parts)
        };
        return normalized;
    }

    /// <summary>
    /// Returns a linear multiplier where 1 means unchanged. With a part [1000000, 2000000) at 50%,
    /// time 980000 is 20000 past the ramp start 960000, giving intensity 0.25 and factor 1 + 0.25 ×
    /// (0.5 − 1) = 0.875.
    /// </summary>
    public float PartGainAt(long sourceTime)
    {
        var parts = Parts;
        if (parts is not { Count: > 0 })
        {
            return 1f;
        }
        double factor = 1.0;
        foreach (var part in parts)
        {
            // Stopping at the first part that starts later relies on parts being ordered by start,
            // as NormalizeParts produces.
            if (sourceTime < part.Start100Nanoseconds - PartRamp100Nanoseconds / 2)
            {
                break;
            }
            if (sourceTime >= part.End100Nanoseconds + PartRamp100Nanoseconds / 2)
            {
                continue;
            }
            var intensity = Math.Clamp(
                Math.Min(
                    sourceTime - (part.Start100Nanoseconds - PartRamp100Nanoseconds / 2),
                    part.End100Nanoseconds + PartRamp100Nanoseconds / 2 - sourceTime) / (double)PartRamp100Nanoseconds,
                0,
                1);
            // Ramps of neighbouring parts can overlap near a shared edge, and their contributions
            // add together.
            factor += intensity * ((part.GainPercent / 100.0) - 1.0);
        }
        return (float)Math.Max(0, factor);
    }

    /// <summary>
    /// A gain of 100 clears the ranges. Example: part [0,100) at 50% with range [40,60) at 200%
    /// leaves [0,40) at 50%, [40,60) at 200% and [60,100) at 50%.
    /// </summary>
    public RecordingAudioEditSettings WithPartGain(IEnumerable<(long Start, long End)> ranges, int gainPercent)
    {
        var parts = (Parts ?? []).ToList();
        foreach (var (rs, re) in ranges)
        {
        if (re <= rs)
        {
            continue;
        }
        // Built unsorted. NormalizeParts sorts and merges at the end.
        var updated = new List<RecordingAudioPart>(parts.Count + 2);
        foreach (var p in parts)
        {
            if (p.End100Nanoseconds <= rs || p.Start100Nanoseconds >= re)
            {
                updated.Add(p);
                continue;
            }
            // A part that spans the whole range passes both checks and is split into two pieces.
            if (p.Start100Nanoseconds < rs)
            {
                updated.Add(p with { End100Nanoseconds = rs });
            }
            if (p.End100Nanoseconds > re)
            {
                updated.Add(p with { Start100Nanoseconds = re });
            }
        }
        if (gainPercent != 100)
        {
            updated.Add(new RecordingAudioPart(rs, re, gainPercent));
        }
        parts = updated;
        }
        return this with { Parts = NormalizeParts(parts) };
    }

    /// <summary>
    /// Returns the gain shared by every range, counting uncovered time as 100. It returns null if
    /// the gains differ or if no range is non-empty. Example: part [0,100) at 50% gives 50 for
    /// range [0,50), but null for [50,150) because half of it is at 100.
    /// </summary>
    public int? PartGainOver(IEnumerable<(long Start, long End)> ranges)
    {
        int? gain = null;
        foreach (var (rs, re) in ranges)
        {
        if (re <= rs)
        {
            continue;
        }
        long covered = 0;
        foreach (var p in Parts ?? [])
        {
            var os = Math.Max(rs, p.Start100Nanoseconds);
            var oe = Math.Min(re, p.End100Nanoseconds);
            if (oe <= os)
            {
                continue;
            }
            if (gain is int g && g != p.GainPercent)
            {
                return null;
            }
            gain = p.GainPercent;
            covered += oe - os;
        }
        // Uncovered time counts as 100%, which conflicts with any other gain already seen.
        if (covered < re - rs)
        {
            if (gain is int current && current != 100)
            {
                return null;
            }
            gain = 100;
        }
        }
        return gain;
    }

    /// <summary>
    /// Returns null for an empty result, so HasParts and IsIdentity treat "no parts" in one form.
    /// </summary>
    private static IReadOnlyList<RecordingAudioPart>? NormalizeParts(IReadOnlyList<RecordingAudioPart>? parts)
    {
        if (parts is null || parts.Count == 0)
        {
            return null;
        }
        var ordered = true;
        // Fast path: a list that is already valid is returned as the same instance, with no copy.
        for (var index = 0; index < parts.Count && ordered; index++)
        {
            var part = parts[index];
            ordered =
                part.Start100Nanoseconds >= 0 &&
                part.End100Nanoseconds > part.Start100Nanoseconds &&
                part.GainPercent is >= 0 and <= MaximumGainPercent and not 100 &&
                (index == 0 ||
                 part.Start100Nanoseconds > parts[index - 1].End100Nanoseconds ||
                 (part.Start100Nanoseconds == parts[index - 1].End100Nanoseconds &&
                  part.GainPercent != parts[index - 1].GainPercent));
        }
        if (ordered)
        {
            return parts;
        }

        var normalized = new List<RecordingAudioPart>(parts.Count);
        // Negative starts are clamped to 0 and gains to the allowed range. Empty and 100% parts
        // are then dropped, and the rest are ordered by start.
        foreach (var part in parts
            .Select(item => item with
            {
                Start100Nanoseconds = Math.Max(0, item.Start100Nanoseconds),
                GainPercent = Math.Clamp(item.GainPercent, 0, MaximumGainPercent)
            })
            .Where(item => item.End100Nanoseconds > item.Start100Nanoseconds && item.GainPercent != 100)
            .OrderBy(item => item.Start100Nanoseconds))
        {
            if (normalized.Count > 0 && part.Start100Nanoseconds <= normalized[^1].End100Nanoseconds)
            {
                var previous = normalized[^1];
                // Overlapping or touching parts with the same gain merge. Example: [0,50) and
                // [30,80), both at 200%, become [0,80).
                if (previous.GainPercent == part.GainPercent)
                {
                    normalized[^1] = previous with
                    {
                        End100Nanoseconds = Math.Max(previous.End100Nanoseconds, part.End100Nanoseconds)
                    };
                    continue;
                }
                // When gains differ, the earlier part wins the overlap. Example: [0,50) at 200%
                // and [30,80) at 50% become [0,50) and [50,80), while a part lying wholly inside
                // the previous one is dropped.
                if (part.End100Nanoseconds <= previous.End100Nanoseconds)
                {
                    continue;
                }
                normalized.Add(part with { Start100Nanoseconds = previous.End100Nanoseconds });
                continue;
            }
            normalized.Add(part);
        }
        return normalized.Count == 0 ? null : normalized.ToArray();
    }
}
