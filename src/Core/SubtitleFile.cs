namespace GaldaVio.Core;

/// <summary>
/// One cue from a subtitle file, reduced to the common timing model. SRT and
/// WebVTT both place a cue between a start and an end time with text content;
/// keeping format-specific keywords out of this layer lets the player and its
/// tests share one sequence of subtitle states.
/// </summary>
/// <param name="Start100Nanoseconds">Inclusive start time.</param>
/// <param name="End100NanosecondsExclusive">Exclusive end time.</param>
/// <param name="Text">Visible subtitle text after markup is removed.</param>
internal readonly record struct SubtitleFileCue(
    long Start100Nanoseconds,
    long End100NanosecondsExclusive,
    string Text);

/// <summary>
/// Cues and format name identified while reading a complete subtitle file.
/// Partial subtitle blocks are skipped instead of discarding valid cues.
/// </summary>
/// <param name="Cues">Valid cues sorted after loading.</param>
/// <param name="SkippedBlocks">Blocks skipped because the timestamp was invalid.</param>
/// <param name="Format">A short format name for the end-user interface.</param>
internal sealed record SubtitleParseResult(
    IReadOnlyList<SubtitleFileCue> Cues,
    int SkippedBlocks,
    string Format);
