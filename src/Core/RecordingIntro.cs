/*
 * Holds the timing and layout data for timed caption overlays, with the rules that keep that data
 * within range. RecordingIntroTiming derives a total length and phase start offsets from three
 * phase durations. RecordingCaptionEdit.Normalize fits a caption's times into a source duration
 * and its box into the unit square, and replaces undefined enum values with defaults.
 * ResolvePhaseDurations turns the stored enter and exit lengths into usable phase lengths for the
 * caption's own span. ResolveRecommendedLowerThirdDuration100Nanoseconds suggests a total span
 * from how much text there is.
 */
namespace GaldaVio.Core;

/// <summary>
/// Phases run back to back with no gaps: entrance, then hold, then exit.
/// </summary>
internal readonly record struct RecordingIntroTiming(
    long EntranceDuration100Nanoseconds,
    long HoldDuration100Nanoseconds,
    long ExitDuration100Nanoseconds)
{
    /// <summary>
    /// For example, 5_000_000 + 12_000_000 + 2_500_000 gives a total of 19_500_000, a hold start of
    /// 5_000_000 and an exit start of 17_000_000.
    /// </summary>
    public long Duration100Nanoseconds => EntranceDuration100Nanoseconds + HoldDuration100Nanoseconds + ExitDuration100Nanoseconds;
    public long HoldStart100Nanoseconds => EntranceDuration100Nanoseconds;
    public long ExitStart100Nanoseconds => EntranceDuration100Nanoseconds + HoldDuration100Nanoseconds;
}

/// <summary>
/// The span from start to end is half-open, and X, Y, Width and Height are fractions of the frame
/// once normalized.
/// </summary>
internal sealed record RecordingCaptionEdit(
    Guid Id,
    long Start100Nanoseconds,
    long End100NanosecondsExclusive,
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    int FontSizePercent,
    RecordingPresentationAnimation Animation,
    RecordingPresentationEasing Easing,
    uint TextColorBgra,
    uint BackgroundColorBgra)
{
    public const int MinimumFontSizePercent = 25;
    public const int MaximumFontSizePercent = 400;
    public const long DefaultLowerThirdEnterDuration100Nanoseconds = 5_000_000;
    public const long MinimumLowerThirdEnterDuration100Nanoseconds = 4_000_000;
    public const long MaximumLowerThirdEnterDuration100Nanoseconds = 6_000_000;
    public const long DefaultLowerThirdExitDuration100Nanoseconds = 2_500_000;
    public const long MinimumLowerThirdExitDuration100Nanoseconds = 2_000_000;
    public const long MaximumLowerThirdExitDuration100Nanoseconds = 3_500_000;
    public const long MinimumLowerThirdReadableHold100Nanoseconds = 12_000_000;
    public const long MaximumLowerThirdReadableHold100Nanoseconds = 55_000_000;
    public const uint DefaultAccentColorBgra = 0xffff8a3du;

    public string FontFamily { get; init; } = "Inter";
    public RecordingCaptionAlignment Alignment { get; init; } = RecordingCaptionAlignment.Center;
    public RecordingCaptionTreatment Treatment { get; init; } = RecordingCaptionTreatment.Legacy;
    public long EnterDuration100Nanoseconds { get; init; }
    public long ExitDuration100Nanoseconds { get; init; }
    public uint AccentColorBgra { get; init; } = DefaultAccentColorBgra;

    /// <summary>
    /// The suggested span is the default enter length, plus a hold taken from the larger of a
    /// word-based and a character-based estimate, plus the default exit length.
    /// </summary>
    public static long ResolveRecommendedLowerThirdDuration100Nanoseconds(string? text)
    {
        // Splitting on an empty separator array splits on any whitespace, so runs of whitespace
        // collapse to single spaces and the ends are trimmed.
        var normalized = string.Join(" ", (text ?? string.Empty).Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        // Empty or null text still counts as one word and one visible character.
        var words = Math.Max(1, normalized.Length == 0 ? 0 : normalized.Split(' ', StringSplitOptions.None).Length);
        var visibleCharacters = Math.Max(
            1,
            normalized.Count(static character => !char.IsWhiteSpace(character)));
        // Each estimate is a base of 900 plus a per-unit cost, multiplied by 10_000. For "Hello
        // world" (2 words, 10 characters) the estimates are 14_200_000 and 12_500_000, so the
        // result is 5_000_000 + 14_200_000 + 2_500_000 = 21_700_000.
        var wordHold = (900L + words * 260L) * 10_000L;
        var characterHold = (900L + visibleCharacters * 35L) * 10_000L;
        // The clamp puts a floor under short text, so empty text gives 12_000_000 of hold and
        // 19_500_000 in total.
        var readableHold = Math.Clamp(
            Math.Max(wordHold, characterHold),
            MinimumLowerThirdReadableHold100Nanoseconds,
            MaximumLowerThirdReadableHold100Nanoseconds);
        return DefaultLowerThirdEnterDuration100Nanoseconds + readableHold + DefaultLowerThirdExitDuration100Nanoseconds;
    }

    public (long EnterDuration100Nanoseconds, long ExitDuration100Nanoseconds) ResolvePhaseDurations()
    {
        // Legacy captions have no animated phases.
        if (Treatment == RecordingCaptionTreatment.Legacy)
            return (0, 0);

        var duration = Math.Max(1, End100NanosecondsExclusive - Start100Nanoseconds);
        // A stored value of zero or less means the default is used. Other values are clamped to
        // the allowed range.
        var enter = EnterDuration100Nanoseconds <= 0
            ? DefaultLowerThirdEnterDuration100Nanoseconds
            : Math.Clamp(
                EnterDuration100Nanoseconds,
                MinimumLowerThirdEnterDuration100Nanoseconds,
                MaximumLowerThirdEnterDuration100Nanoseconds);
        var exit = ExitDuration100Nanoseconds <= 0
            ? DefaultLowerThirdExitDuration100Nanoseconds
            : Math.Clamp(
                ExitDuration100Nanoseconds,
                MinimumLowerThirdExitDuration100Nanoseconds,
                MaximumLowerThirdExitDuration100Nanoseconds);
        // One default exit length is kept back as the fully shown time, so enter and exit share
        // only what remains.
        var minimumRevealHold = DefaultLowerThirdExitDuration100Nanoseconds;
        var phaseBudget = Math.Max(2, duration - minimumRevealHold);
        if (enter + exit > phaseBudget)
        {
            // When enter and exit do not fit, both are scaled down in proportion, and the results
            // can fall below their minimums. For a span of 8_000_000 the budget is 5_500_000, so
            // 5_000_000 and 2_500_000 become 3_666_667 and 1_833_333.
            var scale = enter / (double)Math.Max(1, enter + exit);
            enter = Math.Max(1, (long)Math.Round(phaseBudget * scale));
            // Exit takes whatever is left of the budget after enter is rounded.
            exit = Math.Max(1, phaseBudget - enter);
        }

        return (enter, exit);
    }

    public RecordingCaptionEdit Normalize(long sourceDuration100Nanoseconds)
    {
        var duration = Math.Max(1, sourceDuration100Nanoseconds);
        // Start and end are clamped so the span is never empty and stays inside the source. With a
        // source of 100 and a start of 150, the span becomes 99 to 100.
        var start = Math.Clamp(Start100Nanoseconds, 0, duration - 1);
        var end = Math.Clamp(End100NanosecondsExclusive, start + 1, duration);
        // A non-finite coordinate becomes 0. Width and height are limited so the box cannot extend
        // past the right or bottom edge.
        var x = Math.Clamp(double.IsFinite(X) ? X : 0.0, 0.0, 1.0);
        var y = Math.Clamp(double.IsFinite(Y) ? Y : 0.0, 0.0, 1.0);
        var width = Math.Clamp(double.IsFinite(Width) ? Width : 0.0, 0.0, 1.0 - x);
        var height = Math.Clamp(double.IsFinite(Height) ? Height : 0.0, 0.0, 1.0 - y);
        var treatment = Enum.IsDefined<RecordingCaptionTreatment>(Treatment)
            ? Treatment
            : RecordingCaptionTreatment.Legacy;
        // An empty Id is replaced with a new Guid. Enter and exit are stored with the same default
        // and clamp rules as ResolvePhaseDurations, but without the scaling to fit the span.
        return this with
        {
            Id = Id == Guid.Empty ? Guid.NewGuid() : Id,
            Start100Nanoseconds = start,
            End100NanosecondsExclusive = end,
            Text = Text ?? string.Empty,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            FontSizePercent = Math.Clamp(FontSizePercent, MinimumFontSizePercent, MaximumFontSizePercent),
            FontFamily = RecordingIntroScene.NormalizeFontFamilyName(FontFamily),
            Alignment = Enum.IsDefined<RecordingCaptionAlignment>(Alignment)
                ? Alignment
                : RecordingCaptionAlignment.Center,
            Treatment = treatment,
            EnterDuration100Nanoseconds = treatment == RecordingCaptionTreatment.Legacy
                ? 0
                : EnterDuration100Nanoseconds <= 0
                    ? DefaultLowerThirdEnterDuration100Nanoseconds
                    : Math.Clamp(
                        EnterDuration100Nanoseconds,
                        MinimumLowerThirdEnterDuration100Nanoseconds,
                        MaximumLowerThirdEnterDuration100Nanoseconds),
            ExitDuration100Nanoseconds = treatment == RecordingCaptionTreatment.Legacy
                ? 0
                : ExitDuration100Nanoseconds <= 0
                    ? DefaultLowerThirdExitDuration100Nanoseconds
                    : Math.Clamp(
                        ExitDuration100Nanoseconds,
                        MinimumLowerThirdExitDuration100Nanoseconds,
                        MaximumLowerThirdExitDuration100Nanoseconds),
            AccentColorBgra = treatment == RecordingCaptionTreatment.AccentRule &&
                              (AccentColorBgra & 0xff00_0000u) == 0
                ? DefaultAccentColorBgra
                : AccentColorBgra,
            Animation = Enum.IsDefined<RecordingPresentationAnimation>(Animation)
                ? Animation
                : RecordingPresentationAnimation.None,
            Easing = Enum.IsDefined<RecordingPresentationEasing>(Easing)
                ? Easing
                : RecordingPresentationEasing.EaseOutCubic,
        };
    }

    /// <summary>
    /// Because the end is exclusive, a caption that ends exactly where another starts is never
    /// visible at the same time as it.
    /// </summary>
    public bool IsVisibleAt(long sourceTimestamp100Nanoseconds)
        => sourceTimestamp100Nanoseconds >= Start100Nanoseconds &&
           sourceTimestamp100Nanoseconds < End100NanosecondsExclusive;
}
