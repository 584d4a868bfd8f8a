/*
 * Turns a recorded stream of key-down and key-up events into shortcut badges, each with a start,
 * press spans measured from that start, and a visible end. Build walks the events in order,
 * keeping one pending modifier-only chain and one current keyed combo that quick later presses can
 * extend. ResolvePhysicalPresses first pairs key-downs with key-ups when the stream has any, so
 * spans follow real hold times; otherwise fixed tap and repeat timings are used. All times are
 * 100-nanosecond ticks. SanitizePressSpans and ActiveSpan check and read stored span arrays.
 */
namespace GaldaVio.Core;

/// <summary>
/// Folds raw low-level keypress stream into user-facing key combinations.
/// Rules: modifier within 650 ms extends chain; the same combo pressed
/// again within 650 ms adds a press; lone modifiers only if user opted in.
/// </summary>
internal static class RecordingKeystrokeComboBuilder
{
    /// <summary>
    /// Per key-down: Release is the absolute key-up time when one was matched, and Repeat marks a
    /// down folded into an earlier one as auto-repeat.
    /// </summary>
    internal readonly record struct PhysicalPress(long? Release, bool Repeat);

    public const int MaximumPressSpans = 32;
    /// <summary>
    /// TimeSpan ticks are 100 ns, so these durations share the unit of event times.
    /// </summary>
    public static readonly long GroupWindow100Nanoseconds = TimeSpan.FromMilliseconds(150).Ticks;
    public static readonly long AutoRepeatGap100Nanoseconds = TimeSpan.FromMilliseconds(120).Ticks;
    public static readonly long RepeatWindow100Nanoseconds = TimeSpan.FromMilliseconds(650).Ticks;
    public static readonly long TapDuration100Nanoseconds = TimeSpan.FromMilliseconds(110).Ticks;
    public static readonly long HeldRepeatGap100Nanoseconds = TimeSpan.FromSeconds(1.05).Ticks;
    public static readonly long MaximumRealHold100Nanoseconds = TimeSpan.FromSeconds(30).Ticks;

    /// <summary>
    /// Counts every Down event, auto-repeats included; Up events are ignored.
    /// </summary>
    public static int CountPresses(IReadOnlyList<RecordingTimelineKeystrokeEvent> events)
    {
        var count = 0;
        foreach (var item in events)
        {
            if (item.State == RecordingTimelineKeyState.Down) count += 1;
        }
        return count;
    }

    /// <summary>
    /// Builds shortcut badges from key-down events. Each badge stays
    /// visible for the configured hold after its last press.
    /// </summary>
    public static RecordingShortcutBadgeEdit[] Build(IReadOnlyList<RecordingTimelineKeystrokeEvent> commandKeyEvents, RecordingShortcutPresentationSettings settings, long sourceDuration100Nanoseconds)
    {
        ArgumentNullException.ThrowIfNull(commandKeyEvents);
        ArgumentNullException.ThrowIfNull(settings);
        // Hold is how long a badge remains after its last press span ends, clamped to the
        // settings' allowed range.
        var hold = Math.Clamp(settings.VisibleDuration100Nanoseconds, RecordingShortcutPresentationSettings.MinimumVisibleDuration100Nanoseconds, RecordingShortcutPresentationSettings.MaximumVisibleDuration100Nanoseconds);
        // Only an explicit true turns these options on.
        var showSingleKeys = settings.ShowSingleKeys == true;
        var showModifierOnly = settings.ShowModifierOnlyCombos == true;
        var builders = new List<ComboBuilder>();
        // chain holds modifier presses not yet followed by a key; single is the last keyed badge,
        // kept so a quick repeat of the same combo extends it.
        ComboBuilder? chain = null;
        ComboBuilder? single = null;

        void FinishChain()
        {
            // Drops the chain unless modifier-only badges are wanted; either way the next modifier
            // press starts fresh.
            if (chain is not null && showModifierOnly) builders.Add(chain);
            chain = null;
        }

        // Null when the stream has no Up events, in which case every press falls back to the
        // timing rules in ComboBuilder.
        var releaseByEvent = ResolvePhysicalPresses(commandKeyEvents);
        for (var index = 0; index < commandKeyEvents.Count; index += 1)
        {
            var item = commandKeyEvents[index];
            if (item.State != RecordingTimelineKeyState.Down) continue;
            var release = releaseByEvent?[index];
            // Negative event times count as 0.
            var time = Math.Max(0, item.ActiveTime100Nanoseconds);
            if (IsModifierVirtualKey(item.VirtualKey))
            {
                // OR-ing in the key's own flag makes a lone Shift press register as Shift whatever
                // the event's modifier field holds.
                var modifiers = item.Modifiers | ModifierFor(item.VirtualKey);
                if (chain is not null && time - chain.LastPress <= RepeatWindow100Nanoseconds)
                {
                    chain.Modifiers |= modifiers;
                    // sameKey is true only when this modifier matches the previous one, so Ctrl
                    // auto-repeats can fold into one span while Ctrl then Shift adds a second
                    // span.
                    chain.AddPress(time, chain.LastKey == item.VirtualKey, release);
                    chain.LastKey = item.VirtualKey;
                }
                else
                {
                    FinishChain();
                    chain = new ComboBuilder(item.Sequence, item.VirtualKey, modifiers, time, time, release?.Release);
                }
                continue;
            }
            // A key joins the chain only within 650 ms of the last modifier press and only if it
            // shares a modifier flag with it; e.g. Ctrl at 1.0 s then Ctrl+C at 1.3 s joins, a
            // plain C does not.
            var joinsChain = chain is not null && time - chain.LastPress <= RepeatWindow100Nanoseconds && (chain.Modifiers & item.Modifiers) != 0;
            var nonModifierStart = joinsChain ? chain!.Start : time;
            // A joined chain is consumed by the keyed badge and never becomes a modifier-only
            // badge; an unjoined one is flushed first.
            if (joinsChain) chain = null; else FinishChain();
            // Skipping an unmodified key also clears single, so a later identical press starts a
            // new badge rather than extending an old one.
            if (item.Modifiers == RecordingOverlayKeyModifiers.None && !showSingleKeys) { single = null; continue; }
            // Same key and modifiers within 650 ms of the previous press adds a span to the
            // existing badge, e.g. Ctrl+Z at 1.0 s and 1.4 s make one badge with two spans.
            if (single is not null && single.VirtualKey == item.VirtualKey && single.Modifiers == item.Modifiers && time - single.LastPress <= RepeatWindow100Nanoseconds)
            {
                single.AddPress(time, sameKey: true, release);
                continue;
            }
            // A badge that continues a chain starts at the chain's first modifier press; any other
            // starts up to 150 ms before the press. Example: press at 1.0 s with no chain gives 0.85 s.
            var comboStart = joinsChain ? nonModifierStart : Math.Max(0L, time - GroupWindow100Nanoseconds);
            single = new ComboBuilder(item.Sequence, item.VirtualKey, item.Modifiers, comboStart, time, release?.Release);
            builders.Add(single);
        }
        // Flushes a chain still open at the end of the stream.
        FinishChain();

        // Sorting is needed because a start shifted back by the group window can precede one added
        // earlier: a chain begun at 1.00 s, then an unrelated key at 1.10 s, gives starts 1.00 s
        // and 0.95 s in that order.
        return builders
            .OrderBy(item => item.Start)
            .Select(item => item.ToBadge(hold, sourceDuration100Nanoseconds))
            .ToArray();
    }

    internal static PhysicalPress[]? ResolvePhysicalPresses(IReadOnlyList<RecordingTimelineKeystrokeEvent> events)
    {
        // One Up event anywhere switches the whole stream to release pairing.
        var hasReleaseMetadata = false;
        foreach (var item in events) hasReleaseMetadata |= item.State == RecordingTimelineKeyState.Up;
        if (!hasReleaseMetadata) return null;
        var result = new PhysicalPress[events.Count];
        // One open hold per key family, so left and right variants of a modifier share a hold.
        var active = new Dictionary<int, HeldKey>();
        for (var index = 0; index < events.Count; index += 1)
        {
            var item = events[index];
            var family = KeyFamily(item.VirtualKey);
            var time = Math.Max(0, item.ActiveTime100Nanoseconds);
            if (item.State == RecordingTimelineKeyState.Down)
            {
                // A down within 1.05 s of the latest down in the same open hold counts as
                // auto-repeat; a longer gap replaces the hold, leaving its downs without a
                // release.
                if (active.TryGetValue(family, out var held) && time - held.LastDown <= HeldRepeatGap100Nanoseconds)
                {
                    held.Downs.Add(index);
                    held.LastDown = time;
                    result[index] = new PhysicalPress { Repeat = true };
                }
                else
                {
                    active[family] = new HeldKey(index, time);
                }
            }
            else if (item.State == RecordingTimelineKeyState.Up && active.Remove(family, out var held) && time > held.FirstDown && time - held.FirstDown <= MaximumRealHold100Nanoseconds)
            {
                foreach (var downIndex in held.Downs) result[downIndex] = result[downIndex] with { Release = time };
            }
        }
        return result;
    }

    /// <summary>
    /// Downs lists the event indices folded into one physical hold; LastDown moves with each repeat
    /// so the 1.05 s gap is measured from the latest down.
    /// </summary>
    private sealed class HeldKey(int firstIndex, long firstDown)
    {
        public List<int> Downs { get; } = [firstIndex];
        public long FirstDown { get; } = firstDown;
        public long LastDown { get; set; } = firstDown;
    }

    /// <summary>
    /// Maps 160 and 161 to 16, 162 and 163 to 17, 164 and 165 to 18, and 92 to 91; any other code
    /// is its own family.
    /// </summary>
    private static int KeyFamily(int virtualKey) => ModifierFor(virtualKey) switch
    {
        RecordingOverlayKeyModifiers.Shift => 16,
        RecordingOverlayKeyModifiers.Control => 17,
        RecordingOverlayKeyModifiers.Alt => 18,
        RecordingOverlayKeyModifiers.Windows => 91,
        _ => virtualKey
    };

    /// <summary>
    /// Snapshot sanitization for edit replay. Well-formed spans (even count,
    /// at most 32 pairs, non-negative, positive length, non-decreasing
    /// start times) are returned as they are; otherwise up to 32 pairs are
    /// clamped and sorted by start. Returns null for null or empty input.
    /// </summary>
    public static long[]? SanitizePressSpans(long[]? spans)
    {
        if (spans is null) return null;
        // Each start must also be at least the previous span's end, so spans may touch but not
        // overlap.
        var valid = spans.Length % 2 == 0 && spans.Length <= MaximumPressSpans * 2;
        for (var index = 0; valid && index < spans.Length; index += 2)
            valid = spans[index] >= 0 && spans[index + 1] > spans[index] && (index == 0 || spans[index] >= spans[index - 1]);
        // A valid array is returned as the same instance, and a valid empty one becomes null.
        if (valid) return spans.Length == 0 ? null : spans;
        var pairs = new List<(long Start, long End)>();
        // Repair keeps at most 32 pairs, drops a trailing odd value, lifts starts to 0 and ends to
        // at least start + 1, and keeps overlaps; e.g. [-5, -10, 40, 20] becomes [0, 1, 40, 41].
        for (var index = 0; index + 1 < spans.Length && pairs.Count < MaximumPressSpans; index += 2)
        {
            var start = Math.Max(0L, spans[index]);
            var end = Math.Max(start + 1, spans[index + 1]);
            pairs.Add((start, end));
        }
        return pairs.Count == 0 ? null : pairs.OrderBy(pair => pair.Start).SelectMany(pair => new[] { pair.Start, pair.End }).ToArray();
    }

    /// <summary>End of the last press span.</summary>
    public static long ActiveSpan(long[]? spans) => spans is null || spans.Length < 2 ? 0 : Math.Max(0, spans[^1]);

    /// <summary>
    /// Accumulates one badge: a fixed Start and a flat list of start/end pairs measured from it, in
    /// ticks.
    /// </summary>
    private sealed class ComboBuilder
    {
        private readonly List<long> _spans = new(4);

        public ComboBuilder(long sequence, int virtualKey, RecordingOverlayKeyModifiers modifiers, long start, long firstPress, long? release)
        {
            Sequence = sequence;
            VirtualKey = virtualKey;
            LastKey = virtualKey;
            Modifiers = modifiers;
            Start = start;
            LastPress = firstPress;
            // The first span begins at the press's offset from Start, e.g. 150 ms for a badge
            // opened one group window before its press.
            _spans.Add(firstPress - start);
            _spans.Add(PressEnd(firstPress - start, release));
        }

        public long Sequence { get; }
        public int VirtualKey { get; }
        public int LastKey { get; set; }
        public RecordingOverlayKeyModifiers Modifiers { get; set; }
        public long Start { get; }
        public long LastPress { get; private set; }

        public void AddPress(long time, bool sameKey, PhysicalPress? press)
        {
            var localStart = time - Start;
            // Matched physical data decides repeat when present; without it, the same key again
            // within 120 ms counts as auto-repeat.
            var repeat = press is { Repeat: var knownRepeat } ? knownRepeat : sameKey && time - LastPress <= AutoRepeatGap100Nanoseconds;
            if (repeat)
            {
                // A repeat lengthens the last span to the release, or to half a tap past this
                // press, and never shortens it.
                var pressEnd = press?.Release is { } knownRelease ? knownRelease - Start : localStart + TapDuration100Nanoseconds / 2;
                _spans[^1] = Math.Max(_spans[^1], pressEnd);
            }
            else if (_spans.Count < MaximumPressSpans * 2)
            {
                // A new span starts at least 1 tick after the previous end, so spans never
                // overlap; once 32 pairs exist further presses add nothing but still move
                // LastPress, keeping the repeat window open.
                var pressStart = Math.Max(localStart, _spans[^1] + 1);
                _spans.Add(pressStart);
                _spans.Add(PressEnd(pressStart, press?.Release));
            }
            LastPress = time;
        }

        /// <summary>
        /// Returns an end relative to Start: the release if known but at least 1 tick past the
        /// start, else one 110 ms tap; e.g. Start 0.85 s, press 1.00 s, release 1.30 s give span
        /// 0.15–0.45 s.
        /// </summary>
        private long PressEnd(long pressStart, long? release) => release is { } end ? Math.Max(pressStart + 1, end - Start) : pressStart + TapDuration100Nanoseconds;

        public RecordingShortcutBadgeEdit ToBadge(long hold, long sourceDuration)
        {
            var spans = _spans.ToArray();
            // Example: Start 0.85 s, last span end 0.45 s and hold 2 s give a visual end of 3.30
            // s.
            var visualEnd = Start + spans[^1] + hold;
            return new RecordingShortcutBadgeEdit(Guid.NewGuid(), Sequence, VirtualKey, Modifiers, Start, visualEnd, false) { PressSpans100Nanoseconds = spans }.Normalize(sourceDuration);
        }
    }

    /// <summary>
    /// Codes 16–18, 91, 92 and 160–165, the same set ModifierFor maps to a flag.
    /// </summary>
    public static bool IsModifierVirtualKey(int virtualKey) => virtualKey is
        >= 16 and <= 18 or 91 or 92 or >= 160 and <= 165;

    public static RecordingOverlayKeyModifiers ModifierFor(int virtualKey) => virtualKey switch
    {
        16 or 160 or 161 => RecordingOverlayKeyModifiers.Shift,
        17 or 162 or 163 => RecordingOverlayKeyModifiers.Control,
        18 or 164 or 165 => RecordingOverlayKeyModifiers.Alt,
        91 or 92 => RecordingOverlayKeyModifiers.Windows,
        _ => RecordingOverlayKeyModifiers.None
    };
}
