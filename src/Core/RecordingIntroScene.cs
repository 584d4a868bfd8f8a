/*
 * Holds one authored logo intro or outro as an immutable record, with times measured in
 * 100-nanosecond ticks (10_000_000 per second). CreateForStyle builds a starting scene from a
 * style's timing. Normalize returns a copy with its timing resolved, its text cleaned, its image
 * lists capped and its background made to agree with BackgroundSource. ResolveTiming supplies the
 * three phase lengths that Normalize writes back. The static string helpers are shared by
 * Normalize and by keyword matching, so stored and matched keywords are cleaned the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaVio.Core;

/// <summary>Authored content and presentation state for one logo intro.</summary>
internal sealed record RecordingIntroScene(
    Guid Id,
    long Duration100Nanoseconds,
    string Headline,
    string Subtitle,
    string StyleId,
    RecordingPresentationAnimation Animation,
    byte[]? LogoPng,
    uint BackgroundColorBgra)
{
    /// <summary>
    /// Each phase has its own tick range, for example entrance from 0.3 s to 7 s with a 1.2 s
    /// default.
    /// </summary>
    public const long MinimumEntranceDuration100Nanoseconds = 3_000_000;
    public const long DefaultEntranceDuration100Nanoseconds = 12_000_000;
    public const long MaximumEntranceDuration100Nanoseconds = 70_000_000;
    public const long MinimumHoldDuration100Nanoseconds = 5_000_000;
    public const long DefaultHoldDuration100Nanoseconds = 18_000_000;
    public const long MaximumHoldDuration100Nanoseconds = 100_000_000;
    public const long MinimumExitDuration100Nanoseconds = 2_000_000;
    public const long DefaultExitDuration100Nanoseconds = 5_000_000;
    public const long MaximumExitDuration100Nanoseconds = 20_000_000;
    /// <summary>
    /// The total runs from 1 s to 15 s. The 1 s minimum equals the sum of the three phase minimums
    /// (3_000_000 + 5_000_000 + 2_000_000).
    /// </summary>
    public const long MinimumDuration100Nanoseconds = 10_000_000;
    public const long MaximumDuration100Nanoseconds = 150_000_000;
    public const int MaximumScreens = 3;
    public const string DefaultFontFamily = "Inter";
    public const int DefaultTextSizePercent = 100;
    public const int MinimumTextSizePercent = 25;
    public const int MaximumTextSizePercent = 400;
    public const int MaximumFontFamilyLength = 128;
    public const int MaximumKickerLength = 96;
    public const int MaximumKeywordSelectionLength = 96;
    public const int MaximumKeywordOccurrenceIndex = 99;
    /// <summary>
    /// These are the only BackgroundSource values Normalize keeps; any other value becomes null.
    /// </summary>
    public const string BackgroundSourceVideo = "video";
    public const string BackgroundSourceCustom = "custom";
    public const string BackgroundSourceStyle = "style";
    public string FontFamily { get; init; } = DefaultFontFamily;
    public int TextSizePercent { get; init; } = DefaultTextSizePercent;
    /// <summary>
    /// Zero, the default, means the phase is unset; ResolveTiming uses explicit phases only when
    /// all three are positive.
    /// </summary>
    public long EntranceDuration100Nanoseconds { get; init; }
    public long HoldDuration100Nanoseconds { get; init; }
    public long ExitDuration100Nanoseconds { get; init; }
    public string Kicker { get; init; } = string.Empty;
    public string KeywordSelection { get; init; } = string.Empty;
    /// <summary>
    /// Normalize clamps this to the range 0 to MaximumKeywordOccurrenceIndex.
    /// </summary>
    public int KeywordOccurrenceIndex { get; init; }
    /// <summary>Accent colour of the intro.</summary>
    public uint AccentColorBgra { get; init; }

    /// <summary>Where the background plate comes from: <c>video</c>, the authored <c>custom</c>
    /// background, or the style's own <c>style</c> backdrop.</summary>
    public string? BackgroundSource { get; init; }
    /// <summary>Authored background, present only when <c>BackgroundSource</c> is <c>custom</c>.</summary>
    public RecordingBackground? Background { get; init; }
    /// <summary>Explicit text colour.</summary>
    public uint TextColorBgra { get; init; }
    /// <summary>Whether the intro is shown.</summary>
    public bool IsEnabled { get; init; } = true;
    /// <summary>Whether this is the closing outro rather than the opening intro.</summary>
    public bool IsOutro { get; init; }
    /// <summary>Optional captured-screen plates.</summary>
    public IReadOnlyList<byte[]>? ScreenPngs { get; init; }
    /// <summary>Optional frame handed over to the recording.</summary>
    public byte[]? HandoffFrame { get; init; }
    /// <summary>
    /// When set, this takes precedence over the StyleId lookup in ResolveStyle.
    /// </summary>
    public IntroStyle? PreviewStyle { get; init; }

    /// <summary>Largest handoff frame accepted.</summary>
    public const int MaximumHandoffFrameBytes = 4 * 1024 * 1024;

    public IntroStyle ResolveStyle()
        => PreviewStyle ?? IntroStyleLibrary.Resolve(StyleId);

    /// <summary>Creates the authored starting scene for a selected style: the given headline and
    /// subtitle, the style's timing and its own backdrop.</summary>
    public static RecordingIntroScene CreateForStyle(IntroStyle style, string headline, string subtitle)
    {
        // Seconds are scaled to ticks and the fraction is truncated, then clamped, so a 0.1 s
        // style entrance (1_000_000) becomes 3_000_000.
        long entrance = Math.Clamp((long)(style.EntranceSeconds * 10_000_000d),
            MinimumEntranceDuration100Nanoseconds, MaximumEntranceDuration100Nanoseconds);
        long hold = Math.Clamp((long)(style.HoldSeconds * 10_000_000d),
            MinimumHoldDuration100Nanoseconds, MaximumHoldDuration100Nanoseconds);
        long exit = Math.Clamp((long)(style.ExitSeconds * 10_000_000d),
            MinimumExitDuration100Nanoseconds, MaximumExitDuration100Nanoseconds);

        // The sum of the phases can reach 190_000_000 here, above MaximumDuration100Nanoseconds;
        // ResolveTiming later shortens hold to keep the total within range.
        return new RecordingIntroScene(
            Guid.NewGuid(),
            entrance + hold + exit,
            headline,
            subtitle,
            style.Id,
            RecordingPresentationAnimation.KineticWords,
            null,
            0xFF101114u)
        {
            EntranceDuration100Nanoseconds = entrance,
            HoldDuration100Nanoseconds = hold,
            ExitDuration100Nanoseconds = exit,
            BackgroundSource = BackgroundSourceStyle
        };
    }

    public RecordingIntroTiming ResolveTiming()
    {
        // If any phase is zero or negative, all three explicit values are ignored and the phases
        // are derived from Duration100Nanoseconds.
        if (EntranceDuration100Nanoseconds > 0 && HoldDuration100Nanoseconds > 0 && ExitDuration100Nanoseconds > 0)
        {
            long entrance = Math.Clamp(EntranceDuration100Nanoseconds,
                MinimumEntranceDuration100Nanoseconds,
                MaximumEntranceDuration100Nanoseconds);
            long exit = Math.Clamp(ExitDuration100Nanoseconds,
                MinimumExitDuration100Nanoseconds,
                MaximumExitDuration100Nanoseconds);
            long hold = Math.Clamp(
                HoldDuration100Nanoseconds,
                MinimumHoldDuration100Nanoseconds,
                MaximumHoldDuration100Nanoseconds);
            // Hold absorbs the excess so the total never passes 15 s. With entrance 70_000_000 and
            // exit 20_000_000, hold is capped at 60_000_000. That cap is still above the hold
            // minimum, so hold stays in range.
            hold = Math.Min(hold, MaximumDuration100Nanoseconds - entrance - exit);
            return new RecordingIntroTiming(entrance, hold, exit);
        }
        // In the fallback path, entrance and exit take their defaults and hold takes the
        // remainder. A 3 s duration gives hold = 30_000_000 − 12_000_000 − 5_000_000 = 13_000_000.
        long duration = Math.Clamp(Duration100Nanoseconds,
            MinimumDuration100Nanoseconds,
            MaximumDuration100Nanoseconds);
        long entranceDefault = DefaultEntranceDuration100Nanoseconds;
        long exitDefault = DefaultExitDuration100Nanoseconds;
        // The clamp means the phases may not add up to the stored duration. A 1 s duration would
        // leave −7_000_000, which is raised to 5_000_000.
        long holdDefault = Math.Clamp(duration - entranceDefault - exitDefault,
            MinimumHoldDuration100Nanoseconds,
            MaximumHoldDuration100Nanoseconds);
        return new RecordingIntroTiming(entranceDefault, holdDefault, exitDefault);
    }

    public RecordingIntroScene Normalize()
    {
        // Timing is resolved first so that the total and all three phases are written back
        // together and stay consistent.
        RecordingIntroTiming resolvedTiming = ResolveTiming();
        // Fields not listed here, such as the colours, IsEnabled, IsOutro and PreviewStyle, are
        // copied unchanged. A blank StyleId falls back to "logo-dive".
        var normalized = this with
        {
            Id = Id == Guid.Empty ? Guid.NewGuid() : Id,
            Duration100Nanoseconds = resolvedTiming.Duration100Nanoseconds,
            Headline = Headline ?? string.Empty,
            Subtitle = Subtitle ?? string.Empty,
            StyleId = string.IsNullOrWhiteSpace(StyleId)
                ? "logo-dive"
                : StyleId.Trim().ToLowerInvariant(),
            ScreenPngs = ScreenPngs is { Count: > 0 } screens &&
                screens.Count <= MaximumScreens &&
                screens.All(png => png is { Length: > 0 })
                ? screens
                : ScreenPngs is { Count: > 0 } ? ScreenPngs.Where(png => png is { Length: > 0 }).Take(MaximumScreens).ToArray() : null,
            HandoffFrame = HandoffFrame is { Length: > 0 and <= MaximumHandoffFrameBytes } frame ? frame : null,
            Animation = Enum.IsDefined(Animation) ? Animation : RecordingPresentationAnimation.KineticWords,
            LogoPng = LogoPng is { Length: > 0 } ? LogoPng : null,
            TextSizePercent = Math.Clamp(TextSizePercent, MinimumTextSizePercent, MaximumTextSizePercent),
            FontFamily = NormalizeFontFamilyName(FontFamily),
            EntranceDuration100Nanoseconds = resolvedTiming.EntranceDuration100Nanoseconds,
            HoldDuration100Nanoseconds = resolvedTiming.HoldDuration100Nanoseconds,
            ExitDuration100Nanoseconds = resolvedTiming.ExitDuration100Nanoseconds,
            Kicker = NormalizeAuthoredSingleLine(Kicker, MaximumKickerLength),
            KeywordSelection = NormalizeAuthoredSingleLine(KeywordSelection, MaximumKeywordSelectionLength),
            KeywordOccurrenceIndex = Math.Clamp(KeywordOccurrenceIndex, 0, MaximumKeywordOccurrenceIndex),
            BackgroundSource = BackgroundSource is BackgroundSourceVideo or BackgroundSourceCustom or BackgroundSourceStyle
                ? BackgroundSource
                : null,
            Background = BackgroundSource == BackgroundSourceCustom ? NormalizeIntroBackground(Background) : null
        };

        // ScreenPngs keeps the same list when it already holds one to three non-empty images.
        // Otherwise empty images are dropped and the first three are kept. A list with only empty
        // entries becomes an empty array, not null.
        return normalized;
    }

    private static RecordingBackground NormalizeIntroBackground(RecordingBackground? background)
    {
        // A null background, or one that is still legacy after its own normalisation, becomes
        // Transparent. A normalised custom scene therefore always carries a background.
        return background is null ? RecordingBackground.Transparent : background.Normalize() is { IsLegacy: false } normalized ? normalized : RecordingBackground.Transparent;
    }

    /// <summary>Background plate to offer the renderer, or null unless a non-legacy custom
    /// background is authored.</summary>
    public RecordingBackground? ResolveRenderBackground()
        => BackgroundSource == BackgroundSourceCustom && Background is { IsLegacy: false } background
            ? background
            : null;

    /// <summary>Normalises an authored font family name: drops control characters and caps its
    /// length, falling back to the default family when nothing is left.</summary>
    internal static string NormalizeFontFamilyName(string? fontFamily)
    {
        string trimmed = (fontFamily ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return DefaultFontFamily;
        }

        string sanitized = new string(trimmed
            .Where(character => !char.IsControl(character))
            .Take(MaximumFontFamilyLength)
            .ToArray())
            .Trim();
        // Input made only of control characters ends up empty here and falls back to the default
        // family.
        return sanitized.Length == 0 ? DefaultFontFamily : sanitized;
    }

    /// <summary>
    /// Strips leading and trailing characters that are not letters or digits, so "(Launch!)"
    /// matches as "Launch".
    /// </summary>
    internal static string NormalizeKeywordTokenForMatch(string? value)
    {
        string normalized = NormalizeAuthoredSingleLine(value, MaximumKeywordSelectionLength);
        int start = 0;
        while (start < normalized.Length && !char.IsLetterOrDigit(normalized[start])) start++;
        // With no letters or digits, as in "!!", start reaches the end and the result is an empty
        // string.
        int end = normalized.Length;
        while (end > start && !char.IsLetterOrDigit(normalized[end - 1])) end--;
        // When nothing was stripped, the already normalised string is returned as it is.
        return start == 0 && end == normalized.Length ? normalized : normalized[start..end];
    }

    /// <summary>
    /// Line breaks are control characters and are dropped without a separator, so "a\nb" becomes
    /// "ab". Null yields an empty string. The text is truncated before the final Trim, so the
    /// result can be shorter than the maximum.
    /// </summary>
    private static string NormalizeAuthoredSingleLine(string? value, int maximumLength)
        => new string((value ?? string.Empty)
            .Where(character => !char.IsControl(character))
            .Take(Math.Max(0, maximumLength))
            .ToArray()).Trim();
}
