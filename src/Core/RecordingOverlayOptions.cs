/*
 * Settings for drawing mouse clicks and keystrokes over a recording, with a default preset in
 * which both are turned off. Normalize returns a copy whose counts, sizes and durations are forced
 * into fixed ranges, while colors, anchor and privacy mode pass through untouched.
 */
namespace GaldaVio.Core;

internal sealed record RecordingOverlayOptions(
    bool ShowMouseClicks,
    bool ShowKeystrokes,
    RecordingKeystrokePrivacyMode KeystrokePrivacyMode,
    int MaximumQueuedEvents,
    TimeSpan ClickVisibleDuration,
    int ClickRadiusPixels,
    RecordingOverlayColor ClickColor,
    TimeSpan KeystrokeVisibleDuration,
    int KeystrokeScale,
    RecordingOverlayAnchor KeystrokeAnchor,
    RecordingOverlayColor KeystrokeBackground,
    RecordingOverlayColor KeystrokeForeground)
{
    /// <summary>
    /// Both show flags are false, so RequiresInputHooks is false here. The remaining values give
    /// the sizes and timings used once a caller turns the overlay on with a `with` copy.
    /// </summary>
    public static RecordingOverlayOptions Disabled { get; } = new(
        ShowMouseClicks: false,
        ShowKeystrokes: false,
        KeystrokePrivacyMode: RecordingKeystrokePrivacyMode.CommandKeysOnly,
        MaximumQueuedEvents: 256,
        ClickVisibleDuration: TimeSpan.FromMilliseconds(550),
        ClickRadiusPixels: 28,
        ClickColor: RecordingOverlayColor.Accent,
        KeystrokeVisibleDuration: TimeSpan.FromMilliseconds(1_100),
        KeystrokeScale: 2,
        KeystrokeAnchor: RecordingOverlayAnchor.BottomCenter,
        KeystrokeBackground: RecordingOverlayColor.BadgeBackground,
        KeystrokeForeground: RecordingOverlayColor.BadgeForeground);

    /// <summary>
    /// True when either overlay feature is on; with both off, input does not need to be captured.
    /// </summary>
    public bool RequiresInputHooks => ShowMouseClicks || ShowKeystrokes;

    /// <summary>
    /// For example, MaximumQueuedEvents 4096 becomes 2048, and KeystrokeScale 0 becomes 1.
    /// </summary>
    public RecordingOverlayOptions Normalize()
        => this with
        {
            MaximumQueuedEvents = Math.Clamp(MaximumQueuedEvents, 16, 2048),
            ClickVisibleDuration = ClampDuration(ClickVisibleDuration, 100, 3_000, 550),
            ClickRadiusPixels = Math.Clamp(ClickRadiusPixels, 6, 192),
            KeystrokeVisibleDuration = ClampDuration(KeystrokeVisibleDuration, 250, 5_000, 1_100),
            KeystrokeScale = Math.Clamp(KeystrokeScale, 1, 6)
        };

    private static TimeSpan ClampDuration(
        TimeSpan value,
        double minimumMs,
        double maximumMs,
        double fallbackMs)
    {
        // Zero and negative durations get the fallback instead of the minimum, so a 0 click
        // duration becomes 550 ms and not 100 ms.
        if (value <= TimeSpan.Zero)
        {
            return TimeSpan.FromMilliseconds(fallbackMs);
        }

        // A positive value is clamped in milliseconds: a 50 ms click duration rises to 100 ms, and
        // 8 s falls to 3,000 ms.
        return TimeSpan.FromMilliseconds(Math.Clamp(value.TotalMilliseconds, minimumMs, maximumMs));
    }
}
