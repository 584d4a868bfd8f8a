using GaldaVio.Core;

namespace GaldaVio.Windows.LocalTranscription;

/// <summary>
/// Groups a timed word stream into subtitle cues. A cue breaks on a pause, before it would exceed its
/// character or seven-second budget, and once long enough after a sentence end or clause punctuation; its
/// text is laid out in at most two lines of 42 characters.
/// </summary>
internal static class SpeechCueBuilder
{
    public const int MaxCharsPerLine = 42;
    public const int MaxLines = 2;
    private const int MaxCueChars = MaxCharsPerLine * MaxLines;
    private const int PreferSentenceBreakAfterChars = 24;
    private const int PreferClauseBreakAfterChars = 56;

    private static readonly long MaxCueDuration = TimeSpan.FromSeconds(7).Ticks;
    private static readonly long PauseBreak = TimeSpan.FromMilliseconds(700).Ticks;
    private static readonly long MinimumCueDuration = TimeSpan.FromMilliseconds(700).Ticks;

    // Cues stay up briefly after their last word instead of vanishing with it.
    private static readonly long LingerAfterSpeech = TimeSpan.FromMilliseconds(400).Ticks;

    /// <summary>
    /// Groups the words that fall inside the range into subtitle cues, clipping each word to the range.
    /// </summary>
    public static IReadOnlyList<RecordingSubtitleCue> Build(
        IReadOnlyList<RecordingSubtitleWord> words,
        long rangeStart,
        long rangeEnd)
    {
        // Words are clipped to the range and kept at least one tick long, so a cue end is always
        // after its start.
        var grouped = Group(words
            .Where(word => !string.IsNullOrWhiteSpace(word.Text)
                && word.End100NanosecondsExclusive > rangeStart
                && word.Start100Nanoseconds < rangeEnd)
            .Select(word => word with
            {
                Start100Nanoseconds = Math.Max(word.Start100Nanoseconds, rangeStart),
                End100NanosecondsExclusive = Math.Clamp(
                    word.End100NanosecondsExclusive,
                    Math.Max(word.Start100Nanoseconds, rangeStart) + 1,
                    rangeEnd)
            })
            .OrderBy(word => word.Start100Nanoseconds)
            .ToList());

        var cues = new List<RecordingSubtitleCue>(grouped.Count);
        for (var index = 0; index < grouped.Count; index++)
        {
            var group = grouped[index];
            var start = group[0].Start100Nanoseconds;
            // A cue may last at most until the next cue starts, which keeps cues from overlapping.
            var end = index + 1 < grouped.Count ? grouped[index + 1][0].Start100Nanoseconds : rangeEnd;
            end = Math.Min(
                Math.Max(group[^1].End100NanosecondsExclusive + LingerAfterSpeech, start + MinimumCueDuration),
                end);
            // The next cue may cut the linger short, but a cue never ends before its last word.
            end = Math.Min(Math.Max(end, group[^1].End100NanosecondsExclusive), rangeEnd);
            // Only reachable when clipping at rangeEnd makes the cue empty.
            if (end <= start)
            {
                continue;
            }

            cues.Add(new RecordingSubtitleCue(Guid.NewGuid(), start, end, Layout(group))
            {
                // The words ride on the cue, bounded so a pathological unbroken stream cannot grow it without limit.
                Words = group.Take(400).ToArray()
            });
        }

        return cues;
    }

    private static List<List<RecordingSubtitleWord>> Group(List<RecordingSubtitleWord> words)
    {
        var groups = new List<List<RecordingSubtitleWord>>();
        var current = new List<RecordingSubtitleWord>();
        var currentChars = 0;

        foreach (var word in words)
        {
            if (current.Count > 0 && ShouldBreakBefore(current, currentChars, word))
            {
                groups.Add(current);
                current = [];
                currentChars = 0;
            }

            // Counts the text plus one separating space per word after the first, which matches
            // the joined length.
            currentChars += (current.Count > 0 ? 1 : 0) + word.Text.Trim().Length;
            current.Add(word);
        }

        if (current.Count > 0)
        {
            groups.Add(current);
        }

        return groups;
    }

    private static bool ShouldBreakBefore(
        List<RecordingSubtitleWord> current,
        int currentChars,
        RecordingSubtitleWord next)
    {
        var previous = current[^1];
        var text = previous.Text.TrimEnd();
        var nextText = next.Text.Trim();

        // Both the total budget of 84 characters and the balanced two-line layout must hold;
        // either limit alone can be exceeded.
        if (currentChars + 1 + nextText.Length > MaxCueChars || !FitsInLines(current, next))
        {
            return true;
        }

        if (next.Start100Nanoseconds - previous.End100NanosecondsExclusive >= PauseBreak)
        {
            return true;
        }

        // Measured from the cue's first start to the next word's end, so the cue stays within 7 s
        // including that word.
        if (next.End100NanosecondsExclusive - current[0].Start100Nanoseconds > MaxCueDuration)
        {
            return true;
        }

        // Preference ladder once a reasonable length is reached: sentence ends are free breakpoints,
        // clause punctuation is a good one, otherwise the cue grows until the hard budget forces a line.
        if (EndsSentence(text) && currentChars >= PreferSentenceBreakAfterChars)
        {
            return true;
        }

        return EndsClause(text) && currentChars >= PreferClauseBreakAfterChars;
    }

    private static bool FitsInLines(List<RecordingSubtitleWord> current, RecordingSubtitleWord next)
    {
        var texts = current.Select(word => word.Text.Trim()).Append(next.Text.Trim()).ToList();
        if (SplitLines(texts).All(line => line.Length <= MaxCharsPerLine))
        {
            return true;
        }

        // When the whole text still fits one line, it fits whatever the split.
        return string.Join(' ', texts).Length <= MaxCharsPerLine;
    }

    private static string Layout(List<RecordingSubtitleWord> group)
    {
        var texts = group.Select(word => word.Text.Trim()).Where(text => text.Length > 0).ToList();
        var oneLine = string.Join(' ', texts);
        if (oneLine.Length <= MaxCharsPerLine)
        {
            return oneLine;
        }

        var lines = SplitLines(texts);
        return string.Join('\n', lines);
    }

    private static List<string> SplitLines(List<string> texts)
    {
        if (texts.Count < 2)
        {
            return [string.Join(' ', texts)];
        }

        // Balanced split: the shortest longer line, with a bonus for breaking after punctuation.
        var best = 1;
        var bestCost = int.MaxValue;
        for (var split = 1; split < texts.Count; split++)
        {
            var first = string.Join(' ', texts.Take(split)).Length;
            var second = string.Join(' ', texts.Skip(split)).Length;
            // Weighting the longer line by 4 favours balance; the +1 breaks ties toward a shorter
            // top line, and punctuation takes away 6.
            var cost = Math.Max(first, second) * 4 + Math.Abs(first - second) +
                (first > second ? 1 : 0);
            if (EndsClause(texts[split - 1]) || EndsSentence(texts[split - 1]))
            {
                cost -= 6;
            }

            if (cost < bestCost)
            {
                bestCost = cost;
                best = split;
            }
        }

        return [string.Join(' ', texts.Take(best)), string.Join(' ', texts.Skip(best))];
    }

    private static bool EndsSentence(string text)
        => text.Length > 0 && text[^1] is '.' or '?' or '!' or '。' or '？' or '！' or '…';

    private static bool EndsClause(string text)
        => text.Length > 0 && text[^1] is ',' or ';' or ':' or '、' or '，' or '–' or '—';
}
