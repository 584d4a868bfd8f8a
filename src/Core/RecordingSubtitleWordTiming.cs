/*
 * Yields per-word timings for a subtitle cue, reusing stored word times when their count matches
 * the whitespace-split tokens, otherwise dividing the cue span among tokens by length.
 */
namespace GaldaVio.Core;

internal static class RecordingSubtitleWordTiming {
    public static IReadOnlyList<string> Tokenize(string text) => (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    public static IReadOnlyList<RecordingSubtitleWord> Resolve(RecordingSubtitleCue cue) {
        var tokens = Tokenize(cue.Text);
        var words = cue.Words;
        // Stored times are kept but text comes from current tokens, matched by position.
        if (words is { Count: > 0 } && words.Count == tokens.Count) return words.Select((word, index) => word with { Text = tokens[index] }).ToArray();
        return Spread(tokens, cue.Start100Nanoseconds, cue.End100NanosecondsExclusive);
    }
    public static IReadOnlyList<RecordingSubtitleWord> Spread(IReadOnlyList<string> tokens, long start, long end) {
        if (tokens.Count == 0) return Array.Empty<RecordingSubtitleWord>();
        var duration = Math.Max(1, end - start);
        // A token weighs its length plus 2, so "a" and "word" over 0..600 (weights 3 and 6) become
        // 0..200 and 200..600.
        var weights = tokens.Select(token => 2d + token.Length).ToArray();
        var sum = weights.Sum();
        var result = new RecordingSubtitleWord[tokens.Count];
        var cursor = 0d;
        for (var index = 0; index < tokens.Count; index++) {
            var wordStart = start + (long)Math.Round(duration * cursor / sum);
            cursor += weights[index];
            var wordEnd = index == tokens.Count - 1 ? end : start + (long)Math.Round(duration * cursor / sum);
            result[index] = new(wordStart, Math.Max(wordStart + 1, wordEnd), tokens[index]) { Confidence = 1 };
        }
        return result;
    }
}
