namespace GaldaVio.Core;

/// <summary>
/// One keystroke on the recording timeline. A real key press and the synthetic typing marker share
/// this record and differ only in VirtualKey, so readers must check IsTypingActivity before
/// treating the value as a Win32 key code.
/// </summary>
internal sealed record RecordingTimelineKeystrokeEvent(
    long ActiveTime100Nanoseconds,
    int VirtualKey,
    RecordingOverlayKeyModifiers Modifiers,
    RecordingTimelineKeyState State)
    : RecordingTimelineEvent(ActiveTime100Nanoseconds, 0)
{
    /// <summary>Synthetic virtual-key value representing "user typed text".
    /// Consumers treat an event carrying this <see cref="VirtualKey"/> as a
    /// "the user is typing something" signal.
    ///
    /// 0xFFFF is process-synthetic: real Win32 VK codes top out at 0xFE
    /// (<c>VK_OEM_CLEAR</c>), so no actually-pressed key can collide
    /// with this value.</summary>
    public const int TypingActivityKey = 0xFFFF;

    /// <summary>
    /// Redeclared so the positional parameter becomes an init-only property; a with-expression can
    /// change it and still yield a separate immutable record.
    /// </summary>
    public int VirtualKey { get; init; } = VirtualKey;

    /// <summary>Modifier state at the moment the key event fired
    /// (Shift / Ctrl / Alt / Win combined as in
    /// <see cref="RecordingOverlayKeyModifiers"/>).</summary>
    public RecordingOverlayKeyModifiers Modifiers { get; init; } = Modifiers;

    /// <summary>State of the key at the moment of the event.</summary>
    public RecordingTimelineKeyState State { get; init; } = State;

    /// <summary>
    /// True only for the synthetic marker; any real key code compares false.
    /// </summary>
    public bool IsTypingActivity => VirtualKey == TypingActivityKey;

    public override RecordingTimelineEventKind Kind => RecordingTimelineEventKind.Keystroke;
}
