/*
 * Holds the cursor and click-effect choices for a recording edit as an immutable record, with a
 * Hidden preset, size bounds and timing options. Normalize repairs out-of-range or undefined
 * values. CreateDefault chooses starting settings from what the recording captured, what is
 * already baked into the video, and what the presentation intent asks for.
 */
namespace GaldaVio.Core;

internal sealed record RecordingCursorEditSettings(
    RecordingCursorStyle Style,
    RecordingClickEffectStyle ClickEffect,
    int SizePercent)
{
    public static RecordingCursorEditSettings Hidden { get; } = new(
        RecordingCursorStyle.Hidden,
        RecordingClickEffectStyle.None,
        SizePercent: 100);

    public const int MinimumSizePercent = 50;
    public const int MaximumSizePercent = 400;
    public const int LargeSizePercent = 200;

    /// <summary>
    /// Depends on Style alone, so settings with a click effect but a Hidden cursor still report
    /// false.
    /// </summary>
    public bool IsEnabled => Style != RecordingCursorStyle.Hidden;
    public RecordingMotionSpeed Speed { get; init; }
    public bool HideWhenIdle { get; init; }
    public bool StabilizeTypingCursor { get; init; } = true;
    /// <summary>
    /// Default is 3 seconds (30,000,000 × 100 ns).
    /// </summary>
    public long IdleTimeout100Nanoseconds { get; init; } = 30_000_000;
    public bool LoopToStart { get; init; }

    public RecordingCursorEditSettings Normalize()
    {
        // Undefined Style falls back to MacOS, not Hidden, while an undefined Speed falls back to
        // Medium. SizePercent 20 becomes 50 and 500 becomes 400. The idle timeout is clamped to
        // the range 0.5 to 60 seconds. The `with` expression carries HideWhenIdle,
        // StabilizeTypingCursor and LoopToStart over unchanged.
        return this with
        {
            Style = Enum.IsDefined(Style) ? Style : RecordingCursorStyle.MacOS,
            ClickEffect = Enum.IsDefined(ClickEffect) ? ClickEffect : RecordingClickEffectStyle.None,
            SizePercent = Math.Clamp(SizePercent, MinimumSizePercent, MaximumSizePercent),
            Speed = Enum.IsDefined(Speed) ? Speed : RecordingMotionSpeed.Medium,
            IdleTimeout100Nanoseconds = Math.Clamp(IdleTimeout100Nanoseconds, 5_000_000, 600_000_000)
        };
    }

    public static RecordingCursorEditSettings CreateDefault(
        bool hasCursorSamples,
        bool hasClicks,
        RecordingTimelineBakedPresentation? bakedPresentation,
        RecordingTimelinePresentationIntentFlags presentationIntent)
    {
        // Without baked-presentation information nothing is added, even when samples and clicks
        // exist.
        if (bakedPresentation is null)
        {
            return Hidden;
        }

        // A cursor is only drawn when samples exist, the video has no cursor baked in, and the
        // intent asks for one; otherwise the style stays Hidden.
        var addCursor = hasCursorSamples &&
            !bakedPresentation.Value.HasFlag(RecordingTimelineBakedPresentation.Cursor) &&
            presentationIntent.HasFlag(RecordingTimelinePresentationIntentFlags.Cursor);
        // Decided independently of addCursor, so a Halo click effect can pair with a Hidden
        // cursor.
        var addClicks = hasClicks &&
            !bakedPresentation.Value.HasFlag(RecordingTimelineBakedPresentation.MouseClicks) &&
            presentationIntent.HasFlag(RecordingTimelinePresentationIntentFlags.MouseClicks);
        // Init-only properties keep their declared defaults: a 3-second idle timeout and typing
        // stabilization on.
        return new RecordingCursorEditSettings(
            addCursor ? RecordingCursorStyle.MacOS : RecordingCursorStyle.Hidden,
            addClicks ? RecordingClickEffectStyle.Halo : RecordingClickEffectStyle.None,
            SizePercent: 100);
    }
}
