/*
 * Turns one Whisper.net segment into timed, scored editor words. FromSegment skips special tokens
 * and converts each token's 10 ms timestamps into ticks offset by chunkStart and clamped into the
 * segment. Tokens without a leading space are glued onto the previous piece. The trimmed words
 * then pass through ReconcileText and, when DTW is on, get their ends extended. A last pass makes
 * each start no earlier than the previous word's end and gives every word at least 10 ms.
 */
using GaldaVio.Core;
using Whisper.net;

namespace GaldaVio.Windows.LocalTranscription;

// whisper.cpp tokens are not whole words. Group regular tokens by their leading-space word boundary, prefer
// token.t_dtw once DTW is enabled (absolute canonical 10 ms ticks), reconcile against the segment text, and
// shift equal timestamps so every editor word has a stable non-zero duration.
internal static class WhisperWordAssembler
{
    /// <summary>
    /// One Whisper unit is 10 ms, which is 100,000 TimeSpan ticks of 100 ns, so a token time of 25
    /// becomes 2,500,000 ticks.
    /// </summary>
    private const long TicksPerWhisperUnit = 100_000;
    private const string Replacement = "\uFFFD";

    public static IReadOnlyList<RecordingSubtitleWord> FromSegment(
        SegmentData segment,
        long chunkStart,
        bool useDtw)
    {
        long segmentStart = chunkStart + segment.Start.Ticks;
        // Max keeps the segment at least one tick long, so the clamps below have a valid range
        // even when End equals Start.
        long segmentEnd = Math.Max(segmentStart + 1, chunkStart + segment.End.Ticks);
        var pieces = new List<Piece>();
        foreach (WhisperToken token in segment.Tokens ?? [])
        {
            if (IsSpecial(token.Text) || token.Text is not { } text) continue;
            long rawStart = chunkStart + TokenStart(token, useDtw) * TicksPerWhisperUnit;
            long start = Math.Clamp(rawStart, segmentStart, segmentEnd);
            long rawEnd = chunkStart + token.End * TicksPerWhisperUnit;
            // Clamping from start keeps end >= start even when the raw end comes before the
            // token's start.
            long end = Math.Clamp(rawEnd, start, segmentEnd);
            // A leading space opens a new word; the first token always opens one, so there is a
            // piece to append to.
            if (pieces.Count == 0 || text.StartsWith(' '))
                pieces.Add(new Piece(text, start, end, token.Probability));
            else
            {
                Piece last = pieces[^1];
                // A merged word keeps its first token's start and takes the lowest token
                // probability as its confidence.
                pieces[^1] = last with { Text = last.Text + text, End = Math.Max(last.End, end), Probability = Math.Min(last.Probability, token.Probability) };
            }
        }
        List<Piece> words = pieces.Select(piece => piece with { Text = piece.Text.Trim() })
            .Where(piece => piece.Text.Length > 0)
            .ToList();
        ReconcileText(words, segment.Text);
        if (useDtw)
        {
            for (int i = 0; i < words.Count; i++)
            {
                // With DTW, each word runs until the next word's start, and the last word runs to
                // the segment end.
                long nextStart = i + 1 < words.Count ? words[i + 1].Start : segmentEnd;
                words[i] = words[i] with { End = Math.Max(words[i].Start, nextStart) };
            }
        }
        var result = new List<RecordingSubtitleWord>(words.Count);
        long previousStart = segmentStart;
        foreach (Piece word in words)
        {
            // Example: two words both starting at 1,000,000 become 1,000,000–1,100,000 and
            // 1,100,000–1,200,000.
            long start = Math.Max(word.Start, previousStart);
            long end = Math.Max(word.End, start + TicksPerWhisperUnit);
            result.Add(new RecordingSubtitleWord(start, end, word.Text)
            {
                Confidence = Math.Clamp(word.Probability, 0f, 1f)
            });
            previousStart = end;
        }
        return result;
    }
    private static long TokenStart(WhisperToken token, bool useDtw) =>
        useDtw && token.DtwTimestamp >= 0 ? token.DtwTimestamp : token.Start;
    private static void ReconcileText(List<Piece> words, string segmentText)
    {
        // Words are left untouched unless at least one contains the U+FFFD replacement character.
        if (!words.Any(word => word.Text.Contains(Replacement, StringComparison.Ordinal))) return;
        string[] lexical = (segmentText ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Count; i++)
        {
            // Space-split segment text replaces the words one for one only when the counts match;
            // otherwise the replacement characters are just stripped.
            string replacement = lexical.Length == words.Count ? lexical[i] : words[i].Text.Replace(Replacement, string.Empty, StringComparison.Ordinal);
            words[i] = words[i] with { Text = replacement };
        }
        // Words left empty by stripping are dropped.
        words.RemoveAll(word => word.Text.Length == 0);
    }
    /// <summary>
    /// Null or empty text and "[_…]" or "&lt;|…|&gt;" markers count as special and are skipped.
    /// </summary>
    private static bool IsSpecial(string text) =>
        string.IsNullOrEmpty(text) || (text.StartsWith("[_", StringComparison.Ordinal) && text.EndsWith(']')) ||
        (text.StartsWith("<|", StringComparison.Ordinal) && text.EndsWith("|>", StringComparison.Ordinal));
    /// <summary>
    /// Start and End are absolute ticks; Probability is the lowest token probability of the word.
    /// </summary>
    private record struct Piece(string Text, long Start, long End, float Probability);
}
