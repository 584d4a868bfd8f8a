/*
 * Immutable records hold subtitle cues and their words on a timeline counted in 100-nanosecond
 * ticks, with exclusive end times.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaVio.Core;

internal sealed record RecordingSubtitleWord(
    long Start100Nanoseconds,
    long End100NanosecondsExclusive,
    string Text)
{
    public float Confidence { get; init; } = 1.0f;
}

internal sealed record RecordingSubtitleCue(
    Guid Id,
    long Start100Nanoseconds,
    long End100NanosecondsExclusive,
    string Text)
{
    /// <summary>
    /// Stays null unless set at construction, since it has no default.
    /// </summary>
    public IReadOnlyList<RecordingSubtitleWord> Words { get; init; }

    /// <summary>
    /// Clamps to zero, so an end before the start gives 0, not a negative span.
    /// </summary>
    public long Duration100Nanoseconds =>
        Math.Max(0, End100NanosecondsExclusive - Start100Nanoseconds);

    /// <summary>
    /// The range is half-open, so at the shared tick of back-to-back cues only the later cue is
    /// visible.
    /// </summary>
    public bool IsVisibleAt(long sourceTimestamp100Nanoseconds) =>
        sourceTimestamp100Nanoseconds >= Start100Nanoseconds &&
        sourceTimestamp100Nanoseconds < End100NanosecondsExclusive;
}
