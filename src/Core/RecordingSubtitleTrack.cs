/*
 * Holds one subtitle track: style settings plus a list of timed cues, with times in 100-nanosecond
 * units and cue ends exclusive. Normalize cleans the cue text, clamps every cue into the source
 * duration, sorts the cues by start, gives duplicate ids fresh ones and trims overlaps, so the
 * list comes out in start order without overlaps. FindCueAt's binary search depends on that order.
 * The editing methods return new tracks through with-expressions and never re-sort, so they keep
 * whatever order the list already has.
 */
using System.Text;

namespace GaldaVio.Core;

internal sealed record RecordingSubtitleTrack
{
    /// <summary>
    /// The cue cap counts non-null input cues before empty ones are dropped, so fewer cues may
    /// remain after Normalize.
    /// </summary>
    public const int MaximumCueCount = 50_000;
    public const int MaximumCueTextLength = 500;
    public const int MaximumWordsPerCue = 400;
    public const int MinimumSizePercent = 50;
    public const int MaximumSizePercent = 250;
    /// <summary>
    /// In 100-nanosecond units, 2,000,000 is 0.2 seconds and 20,000,000 is 2 seconds.
    /// </summary>
    public const long MinimumCueDuration100Nanoseconds = 2_000_000;
    public const long DefaultTypedCueDuration100Nanoseconds = 20_000_000;

    public const string HighlightOff = "off";
    public const string HighlightColor = "color";
    public const string HighlightPill = "pill";
    public const string HighlightPop = "pop";

    public const string AnchorBottom = "bottom";
    public const string AnchorMiddle = "middle";
    public const string AnchorTop = "top";

    public static RecordingSubtitleTrack Empty { get; } = new();

    public string Language { get; init; } = "und";
    public string StylePresetId { get; init; } = "clean";
    public string? FontFamily { get; init; }
    public int SizePercent { get; init; } = 100;
    public uint TextBgra { get; init; }
    public uint BoxBgra { get; init; }
    public uint HighlightBgra { get; init; }
    public string? HighlightMode { get; init; }
    public string Anchor { get; init; } = AnchorBottom;
    public double OffsetY { get; init; }
    public double SafeMarginPercent { get; init; } = 5;
    public int MaxLines { get; init; } = 2;
    public int MaxCharsPerLine { get; init; } = 42;
    public bool BurnIn { get; init; } = true;
    public bool WriteSidecar { get; init; } = true;
    public IReadOnlyList<RecordingSubtitleCue> Cues { get; init; } = [];

    public bool HasCues => Cues.Count > 0;
    /// <summary>
    /// A null or unrecognised HighlightMode falls back to the mode of the resolved style preset.
    /// </summary>
    public string ResolvedHighlightMode => HighlightMode is { } mode && IsKnownHighlightMode(mode)
        ? mode
        : RecordingSubtitleStylePresets.Resolve(StylePresetId).HighlightMode;

    public static bool IsKnownHighlightMode(string mode) =>
        mode is HighlightOff or HighlightColor or HighlightPill or HighlightPop;

    /// <summary>
    /// The result is a new track; this instance is left as it is.
    /// </summary>
    public RecordingSubtitleTrack Normalize(long sourceDuration100Nanoseconds)
    {
        // Flooring the duration at 1 keeps the clamp range in NormalizeCue valid, since end stays
        // at least start + 1 within [0, duration].
        long duration = Math.Max(1, sourceDuration100Nanoseconds);
        var seenIds = new HashSet<Guid>();
        // The index records input order, so cues with the same start keep their input order after
        // the stable sort.
        var normalized = (Cues ?? [])
            .Where(cue => cue is not null)
            .Take(MaximumCueCount)
            .Select((cue, index) => (Cue: NormalizeCue(cue, duration), Index: index))
            .Where(item => item.Cue is not null)
            .OrderBy(item => item.Cue!.Start100Nanoseconds)
            .ThenBy(item => item.Index)
            .Select(item => item.Cue!)
            .ToList();
        var cues = new List<RecordingSubtitleCue>(normalized.Count);
        for (int index = 0; index < normalized.Count; index++)
        {
            var cue = normalized[index];
            // Ids are checked after sorting, so when two cues share an id, the later one in start
            // order gets a fresh id.
            if (!seenIds.Add(cue.Id))
            {
                cue = cue with { Id = Guid.NewGuid() };
                seenIds.Add(cue.Id);
            }
            // If a cue runs into the next one, its end is cut back to the next start, but never
            // below start + 1. Example: two cues both starting at 100 give [100,101), and the next
            // cue then starts at 101.
            if (index + 1 < normalized.Count && cue.End100NanosecondsExclusive > normalized[index + 1].Start100Nanoseconds)
            {
                cue = cue with
                {
                    End100NanosecondsExclusive = Math.Max(
                        cue.Start100Nanoseconds + 1,
                        normalized[index + 1].Start100Nanoseconds)
                };
                // This only fires when both cues share a start. The next cue is pushed past this
                // end and still lasts at least one tick, and the next iteration reads that shifted
                // copy.
                if (cue.End100NanosecondsExclusive > normalized[index + 1].Start100Nanoseconds)
                {
                    normalized[index + 1] = normalized[index + 1] with
                    {
                        Start100Nanoseconds = cue.End100NanosecondsExclusive,
                        End100NanosecondsExclusive = Math.Max(
                            cue.End100NanosecondsExclusive + 1,
                            normalized[index + 1].End100NanosecondsExclusive)
                    };
                }
            }
            // A pushed cue can end past the source duration, so it is dropped rather than clamped
            // again.
            if (cue.End100NanosecondsExclusive <= duration
                && cue.Start100Nanoseconds < duration)
            {
                cues.Add(cue);
            }
        }

        // Zero is read as "use the default" for SizePercent, MaxLines and MaxCharsPerLine before
        // clamping. For example, a SizePercent of 0 becomes 100, 300 becomes 250 and -10 becomes
        // 50.
        var resolvedStyle = RecordingSubtitleStylePresets.Resolve(StylePresetId);
        return this with
        {
            Language = string.IsNullOrWhiteSpace(Language) ? "und" : Sanitize(Language, 16),
            StylePresetId = resolvedStyle.Id,
            FontFamily = string.IsNullOrWhiteSpace(FontFamily)
                ? null
                : RecordingIntroScene.NormalizeFontFamilyName(FontFamily),
            SizePercent = Math.Clamp(SizePercent == 0 ? 100 : SizePercent, MinimumSizePercent, MaximumSizePercent),
            HighlightMode = IsKnownHighlightMode(HighlightMode ?? "") ? HighlightMode : null,
            Anchor = Anchor is AnchorTop or AnchorMiddle ? Anchor : AnchorBottom,
            OffsetY = double.IsFinite(OffsetY) ? Math.Clamp(OffsetY, -0.45, 0.45) : 0,
            SafeMarginPercent = double.IsFinite(SafeMarginPercent) ? Math.Clamp(SafeMarginPercent, 0, 20) : 5,
            MaxLines = Math.Clamp(MaxLines == 0 ? 2 : MaxLines, 1, 3),
            MaxCharsPerLine = Math.Clamp(MaxCharsPerLine == 0 ? 42 : MaxCharsPerLine, 16, 80),
            Cues = cues
        };
    }

    /// <summary>
    /// Returns null when the text is empty after cleaning, which makes Normalize drop the cue.
    /// Example with a duration of 1000: a cue from 1200 to 1500 becomes [999,1000).
    /// </summary>
    private static RecordingSubtitleCue? NormalizeCue(RecordingSubtitleCue cue, long duration)
    {
        string text = NormalizeCueText(cue.Text);
        if (text.Length == 0) return null;
        long start = Math.Clamp(cue.Start100Nanoseconds, 0, duration - 1);
        long end = Math.Clamp(cue.End100NanosecondsExclusive, start + 1, duration);
        IReadOnlyList<RecordingSubtitleWord>? words = null;
        // Word times are clamped inside the cue, each word lasts at least one tick, and a
        // non-finite confidence becomes 1. If every word is filtered out, Words becomes null
        // rather than an empty list.
        if (cue.Words is { Count: > 0 } sourceWords)
        {
            words = sourceWords.Where(word => word is not null && !string.IsNullOrWhiteSpace(word.Text)).Take(MaximumWordsPerCue)
                .Select(word =>
                {
                    long wordStart = Math.Clamp(word.Start100Nanoseconds, start, end - 1);
                    return word with
                    {
                        Text = Sanitize(word.Text.Trim(), 64),
                        Start100Nanoseconds = wordStart,
                        End100NanosecondsExclusive = Math.Clamp(word.End100NanosecondsExclusive, wordStart + 1, end),
                        Confidence = float.IsFinite(word.Confidence) ? Math.Clamp(word.Confidence, 0f, 1f) : 1
                    };
                })
                .OrderBy(word => word.Start100Nanoseconds)
                .ToArray();
            if (words.Count == 0) words = null;
        }
        return cue with
        {
            Id = cue.Id == Guid.Empty ? Guid.NewGuid() : cue.Id,
            Text = text,
            Start100Nanoseconds = start,
            End100NanosecondsExclusive = end,
            Words = words
        };
    }

    /// <summary>
    /// CRLF and lone CR become LF. Runs of line breaks collapse to one, leading breaks are dropped,
    /// other control characters are removed, and the length stops at 500 characters before the
    /// final trim.
    /// </summary>
    public static string NormalizeCueText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sanitized = new StringBuilder(Math.Min(text.Length, MaximumCueTextLength));
        bool lastLineBreak = false;
        string normalizedNewlines = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        for (int index = 0; index < normalizedNewlines.Length; index++)
        {
            char character = normalizedNewlines[index];
            if (sanitized.Length >= MaximumCueTextLength) break;
            if (character == '\n')
            {
                // A break is written only after visible text and never twice in a row.
                if (!lastLineBreak && sanitized.Length > 0) sanitized.Append('\n');
                lastLineBreak = true;
            }
            else if (!char.IsControl(character))
            {
                sanitized.Append(character == '\t' ? ' ' : character);
                lastLineBreak = false;
            }
        }
        return sanitized.ToString().Trim();
    }

    /// <summary>
    /// Control characters are removed and the first maximumLength characters are kept before
    /// trimming, so the result can be shorter than the limit.
    /// </summary>
    private static string Sanitize(string value, int maximumLength) =>
        new string(value.Where(character => !char.IsControl(character)).Take(maximumLength).ToArray()).Trim();

    /// <summary>
    /// Binary search over the start and exclusive end of each cue. It is correct only when Cues is
    /// sorted and free of overlaps, as after Normalize. It returns null for an empty track or a
    /// gap.
    /// </summary>
    public RecordingSubtitleCue? FindCueAt(long sourceTimestamp100Nanoseconds)
    {
        var cues = Cues;
        int low = 0, high = cues.Count - 1;
        while (low <= high)
        {
            int middle = (low + high) >> 1;
            var cue = cues[middle];
            if (sourceTimestamp100Nanoseconds < cue.Start100Nanoseconds) high = middle - 1;
            else if (sourceTimestamp100Nanoseconds >= cue.End100NanosecondsExclusive) low = middle + 1;
            else return cue;
        }
        return null;
    }

    /// <summary>
    /// Linear scan that returns the first cue with this id, or -1 if none has it.
    /// </summary>
    public int IndexOf(Guid cueId)
    {
        for (int index = 0; index < Cues.Count; index++)
        {
            if (Cues[index].Id == cueId) return index;
        }
        return -1;
    }

    /// <summary>
    /// The cues are copied into a new array as given, without sorting or Normalize.
    /// </summary>
    public RecordingSubtitleTrack WithCues(IEnumerable<RecordingSubtitleCue> cues) =>
        this with { Cues = cues.ToArray() };

    /// <summary>
    /// Every cue with the same id is replaced; if none matches, the cues are unchanged apart from
    /// being copied.
    /// </summary>
    public RecordingSubtitleTrack ReplaceCue(RecordingSubtitleCue cue) =>
        this with { Cues = Cues.Select(item => item.Id == cue.Id ? cue : item).ToArray() };

    /// <summary>The track with the cue at this index replaced; the order is kept as it is.</summary>
    public RecordingSubtitleTrack WithCue(int index, RecordingSubtitleCue cue)
    {
        // Throws for an index outside the current cue list instead of growing it.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Cues.Count);
        var cues = Cues.ToArray();
        cues[index] = cue;
        return this with { Cues = cues };
    }

    /// <summary>
    /// Removes every cue with this id; an unknown id gives an equal copy.
    /// </summary>
    public RecordingSubtitleTrack RemoveCue(Guid cueId) =>
        this with { Cues = Cues.Where(item => item.Id != cueId).ToArray() };

    /// <summary>
    /// On success, returns the new track and the id of the new second cue. It returns the unchanged
    /// track and null if the id is unknown or the split would leave an empty half.
    /// </summary>
    public (RecordingSubtitleTrack Track, Guid? SecondCueId) SplitCueAt(
        Guid cueId,
        long sourceTimestamp100Nanoseconds,
        int? textSplitIndex = null)
    {
        int index = IndexOf(cueId);
        if (index < 0) return (this, null);

        var source = Cues[index];
        // Forces the split time strictly inside the cue, so each half lasts at least one tick.
        long split = Math.Clamp(
            sourceTimestamp100Nanoseconds,
            source.Start100Nanoseconds + 1,
            source.End100NanosecondsExclusive - 1);
        if (split <= source.Start100Nanoseconds || split >= source.End100NanosecondsExclusive)
            return (this, null);

        var words = RecordingSubtitleWordTiming.Resolve(source);
        string firstText;
        string secondText;
        // An explicit character index inside the text wins over the time. If the first half holds
        // n tokens and more than n timed words exist, the split time moves to the start of word n.
        if (textSplitIndex is { } explicitTextSplit
            && explicitTextSplit > 0
            && explicitTextSplit < source.Text.Length)
        {
            firstText = source.Text[..explicitTextSplit].Trim();
            secondText = source.Text[explicitTextSplit..].Trim();

            // Keep captured word timings synchronized with the typed text split.
            int firstWordCount = RecordingSubtitleWordTiming.Tokenize(firstText).Count;
            if (firstWordCount > 0 && firstWordCount < words.Count)
                split = words[firstWordCount].Start100Nanoseconds;
        }
        else
        {
            // Without a text index, the split snaps to a word boundary. Example: words start at 0,
            // 10 and 20 and the split is 15; two words start earlier, so the split moves to 20,
            // giving the first two words and then the third.
            int splitWordIndex = words.Count(word => word.Start100Nanoseconds < split);
            // With more than one word the index is kept between 1 and count - 1, so each half gets
            // at least one word.
            splitWordIndex = Math.Clamp(splitWordIndex, words.Count > 1 ? 1 : 0, Math.Max(0, words.Count - 1));
            if (words.Count > 1)
            {
                split = words[splitWordIndex].Start100Nanoseconds;
                firstText = string.Join(
                    ' ',
                    words.Take(splitWordIndex).Select(word => word.Text));
                secondText = string.Join(
                    ' ',
                    words.Skip(splitWordIndex).Select(word => word.Text));
            }
            else
            {
                // With at most one timed word, the text cannot be divided, so both halves repeat
                // the whole text.
                firstText = source.Text;
                secondText = source.Text;
            }
        }
        // Snapping to a word start can land on the cue start, which would leave an empty first
        // cue, so that case is rejected here.
        if (firstText.Length == 0 || secondText.Length == 0
            || split <= source.Start100Nanoseconds
            || split >= source.End100NanosecondsExclusive)
        {
            return (this, null);
        }

        // Only the cue's own Words are split, not the resolved timings, and each half gets the
        // words that start on its side of the split.
        bool preserveWords = source.Words is { Count: > 0 };
        var first = source with
        {
            End100NanosecondsExclusive = split,
            Text = firstText,
            Words = preserveWords
                ? source.Words!.Where(word => word.Start100Nanoseconds < split).ToArray()
                : null
        };
        // The second cue gets a new id and only the times, text and words set here; the first
        // keeps every other property of the source.
        var second = new RecordingSubtitleCue(
            Guid.NewGuid(),
            split,
            source.End100NanosecondsExclusive,
            secondText)
        {
            Words = preserveWords
                ? source.Words!.Where(word => word.Start100Nanoseconds >= split).ToArray()
                : null
        };
        var cues = Cues.ToList();
        cues[index] = first;
        cues.Insert(index + 1, second);
        return (this with { Cues = cues }, second.Id);
    }

    /// <summary>
    /// Merges with the next cue in list order, not in time order. The merged cue keeps the first id
    /// and gets the second end, and an unknown id or the last cue returns the track unchanged.
    /// </summary>
    public RecordingSubtitleTrack MergeWithNext(Guid cueId)
    {
        int index = IndexOf(cueId);
        if (index < 0 || index + 1 >= Cues.Count) return this;
        var first = Cues[index];
        var second = Cues[index + 1];
        var merged = first with
        {
            End100NanosecondsExclusive = second.End100NanosecondsExclusive,
            Text = NormalizeCueText(first.Text + " " + second.Text),
            Words = first.Words is { Count: > 0 } && second.Words is { Count: > 0 }
                ? [.. first.Words, .. second.Words]
                : null
        };
        var cues = Cues.ToList();
        cues[index] = merged;
        cues.RemoveAt(index + 1);
        return this with { Cues = cues };
    }
}
