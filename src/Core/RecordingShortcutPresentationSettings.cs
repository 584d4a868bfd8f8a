namespace GaldaVio.Core;

/// <summary>Persisted shortcut configuration for one recording presentation.</summary>
/// <param name="Enabled">Whether to draw the keyboard shortcut presentation.</param>
/// <param name="SizePercent">The keycap scale, from <see cref="MinimumSizePercent"/> through <see cref="MaximumSizePercent"/>.</param>
/// <param name="Anchor">The reference position for the keycap area relative to the document frame.</param>
/// <param name="PositionX">The fractional X center inside the document frame.</param>
/// <param name="PositionY">The fractional Y center inside the document frame.</param>
/// <param name="VisibleDuration100Nanoseconds">How long the shortcut remains after input events are rendered.</param>
/// <remarks>
/// KeycapStyle, Animation, ShowSingleKeys and ShowModifierOnlyCombos are
/// nullable; null means the default applies.
/// </remarks>
internal sealed record RecordingShortcutPresentationSettings(
    bool Enabled,
    int SizePercent,
    RecordingOverlayAnchor Anchor,
    double PositionX,
    double PositionY,
    long VisibleDuration100Nanoseconds)
{
    /// <summary>The smallest keycap scale, in percent.</summary>
    public const int MinimumSizePercent = 50;

    /// <summary>The largest keycap scale, in percent.</summary>
    public const int MaximumSizePercent = 200;

    /// <summary>The keycap appearance theme; null means the default.</summary>
    public string? KeycapStyle
    {
        // Resolved names are stored; null defers to the renderer default.
        get;
        init;
    }

    /// <summary>The key transition for newly appearing shortcut presses; null means the default.</summary>
    public string? Animation
    {
        // Same rule as KeycapStyle: null keeps the default.
        get;
        init;
    }

    /// <summary>Whether ordinary key presses are shown; null means the default.</summary>
    public bool? ShowSingleKeys
    {
        // Null lets records saved before this field existed keep the default behaviour.
        get;
        init;
    }

    /// <summary>Whether completed modifier-only gestures are shown; null means the default.</summary>
    public bool? ShowModifierOnlyCombos
    {
        // Null means the default applies, as for ShowSingleKeys.
        get;
        init;
    }

    /// <summary>Lower bound of the configurable hold (250 ms), in 100-nanosecond ticks.</summary>
    public static readonly long MinimumVisibleDuration100Nanoseconds =
        TimeSpan.FromMilliseconds(250).Ticks;

    /// <summary>Upper bound of the configurable hold (5 s), in 100-nanosecond ticks.</summary>
    public static readonly long MaximumVisibleDuration100Nanoseconds =
        TimeSpan.FromSeconds(5).Ticks;

    /// <summary>The default hold time of 1.1 s, in 100-nanosecond ticks.</summary>
    public static readonly long DefaultVisibleDuration100Nanoseconds =
        TimeSpan.FromMilliseconds(1100).Ticks;

    /// <summary>Legacy/unconfigured presentation: no shortcut overlay, centered bottom at the default hold.</summary>
    public static RecordingShortcutPresentationSettings Hidden { get; } = new(
        false,
        100,
        RecordingOverlayAnchor.BottomCenter,
        0.5,
        0.92,
        DefaultVisibleDuration100Nanoseconds)
    {
        KeycapStyle = "glass",
        Animation = "pop",
    };

    /// <summary>Normalizes imported values to safe bounds while preserving defaults for fields absent from old requests.</summary>
    public RecordingShortcutPresentationSettings Normalize() =>
        this with
        {
            SizePercent = Math.Clamp(SizePercent, MinimumSizePercent, MaximumSizePercent),
            Anchor = Enum.IsDefined(Anchor) ? Anchor : RecordingOverlayAnchor.BottomCenter,
            PositionX = Math.Clamp(double.IsFinite(PositionX) ? PositionX : 0.5, 0, 1),
            PositionY = Math.Clamp(double.IsFinite(PositionY) ? PositionY : 0.92, 0, 1),
            VisibleDuration100Nanoseconds = Math.Clamp(
                VisibleDuration100Nanoseconds,
                MinimumVisibleDuration100Nanoseconds,
                MaximumVisibleDuration100Nanoseconds),
            KeycapStyle = KeycapStyle is null ? null : RecordingKeycapStyles.Resolve(KeycapStyle),
            Animation = Animation is null ? null : RecordingKeystrokeAnimations.Resolve(Animation),
        };

    /// <summary>The recording-start snapshot: the overlay is enabled only when the source
    /// captured command-key events and its baked presentation is known and does not already
    /// contain the command keys. Everything else stays the hidden defaults.</summary>
    public static RecordingShortcutPresentationSettings CreateDefault(
        bool hasCommandKeyEvents,
        RecordingTimelineBakedPresentation? bakedPresentation) =>
        Hidden with
        {
            Enabled = hasCommandKeyEvents
                && bakedPresentation is { } baked
                && !baked.HasFlag(RecordingTimelineBakedPresentation.CommandKeys),
        };
}
