namespace GaldaVio.Imaging;

// Compiles the cursor track's motion and visibility history into linear scans. Idle opacity is stateful: after a
// complete stop it is pinned to zero until motion resumes, and a pointer that moves again fades back in before
// following the track. Every phase boundary is an event time, so evaluating the compiled curve
// at any centered preview/export timestamp is deterministic. Short hidden samples keep the shape shown before
// disappearing; presentation normalization makes export and preview treat that sample like any other shown pixel.
internal static class RecordingCursorIdleTimeline
{
    private const long FadeOutDuration = 2_500_000L; // 250 ms.
    private const long FadeInDuration = 1_200_000L;  // 120 ms.
    /// <summary>
    /// A hidden run qualifies only if the next visible sample arrives within this span of its first
    /// hidden sample.
    /// </summary>
    private const long HiddenBlipDuration = 3_000_000L;
    /// <summary>
    /// A look must last at least this long between two visible looks, or it is replaced by the one
    /// before it.
    /// </summary>
    private const long ShapeFlickerDuration = 600_000L;
    /// <summary>
    /// Keyed weakly by the sample list itself, so a list edited in place keeps its stale index;
    /// callers must pass a new list after changing samples.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IReadOnlyList<Core.RecordingTimelineCursorSample>, MotionIndex> Indices = new();

    public static double GetOpacity(
        IReadOnlyList<Core.RecordingTimelineCursorSample> samples,
        long timestamp,
        Core.RecordingCursorEditSettings settings)
    {
        // With idle hiding off, or no samples to index, the pointer is always fully opaque.
        if (!settings.HideWhenIdle || samples.Count == 0)
        {
            return 1;
        }

        // The index is built once per list and shared by all three entry points.
        return Indices.GetValue(samples, static source => new MotionIndex(source))
            .GetOpacity(timestamp, settings.IdleTimeout100Nanoseconds);
    }

    public static Core.RecordingTimelineCursorSample StabilizeHiddenSample(
        IReadOnlyList<Core.RecordingTimelineCursorSample> samples,
        int index)
    {
        var sample = samples[index];
        // LastShown is -1 when nothing visible was seen since the last movement, so a hidden
        // sample after a move stays hidden.
        var lastShown = Indices.GetValue(samples, static source => new MotionIndex(source)).LastShown[index];
        if (lastShown >= 0)
        {
            return sample with { IsVisible = true, Shape = samples[lastShown].Shape };
        }

        return sample;
    }

    /// <summary>
    /// Replaces a sample's appearance with the one elected for presentation (preview and export): the last visible
    /// look before a short hidden run or a brief shape flicker. The unabridged track is unchanged.
    /// </summary>
    public static Core.RecordingTimelineCursorSample Presented(
        IReadOnlyList<Core.RecordingTimelineCursorSample> samples,
        int index)
    {
        var sample = samples[index];
        var shown = Indices.GetValue(samples, static source => new MotionIndex(source)).Presented[index];
        // Presented[index] equals index unless a blip or flicker elected an earlier sample.
        if (shown != index)
        {
            return sample with { IsVisible = samples[shown].IsVisible, Shape = samples[shown].Shape };
        }
        return sample;
    }

    /// <summary>
    /// Cubic smoothstep on the clamped progress: 0 maps to 0, 0.5 to 0.5, 1 to 1, with flat ends.
    /// </summary>
    private static double Smooth(double progress)
    {
        var p = Math.Clamp(progress, 0, 1);
        return p * p * (3 - (2 * p));
    }

    // One resting period and the fade currently resolving within it.
    //   MovementTime  timestamp of the last movement that opened/refreshed this phase.
    //   FadeInStart   timestamp the current fade-in resolves from, or -1 while the pointer is still fully visible.
    //   StartOpacity  the fade's starting value.
    private readonly record struct Phase(long MovementTime, long FadeInStart, double StartOpacity)
    {
        public double Evaluate(long timestamp, long timeout)
        {
            // With no fade-in running the rising term is 1; otherwise it climbs from StartOpacity
            // to 1 over FadeInDuration.
            var rising = FadeInStart < 0
                ? 1
                : StartOpacity + (1 - StartOpacity) * Smooth((timestamp - FadeInStart) / (double)FadeInDuration);
            // Stays 1 until timeout after the movement, then falls to 0 over FadeOutDuration, so
            // the opacity stays pinned at zero until a later movement opens a new phase.
            var falling = 1 - Smooth((timestamp - MovementTime - timeout) / (double)FadeOutDuration);
            // Multiplying lets a fade-out begin even while a fade-in is unfinished.
            return rising * falling;
        }
    }

    private sealed class MotionIndex
    {
        /// <summary>
        /// Guards the compiled phases, which are rebuilt when callers pass a different timeout.
        /// </summary>
        private readonly object _sync = new();
        private readonly long[] _movements; // Timestamps of the first sample and of each sample where the pointer moved.
        public int[] LastShown { get; }
        public int[] Presented { get; }
        private long _timeout = -1;
        private Phase[] _phases = Array.Empty<Phase>();

        public MotionIndex(IReadOnlyList<Core.RecordingTimelineCursorSample> samples)
        {
            Presented = ResolvePresented(samples);

            // The first sample always opens a phase, so _movements is never empty; this throws on
            // an empty list, which GetOpacity filters out.
            var moved = new List<long> { samples[0].ActiveTime100Nanoseconds };
            var previous = samples[0];
            LastShown = new int[samples.Count];
            var lastShown = samples[0].IsVisible ? 0 : -1;
            LastShown[0] = lastShown;
            for (var index = 1; index < samples.Count; index++)
            {
                var sample = samples[index];
                if (sample.DesktopX != previous.DesktopX || sample.DesktopY != previous.DesktopY)
                {
                    moved.Add(sample.ActiveTime100Nanoseconds);
                    // A movement forgets the earlier shown sample, so stabilizing never carries a
                    // shape across a position change.
                    lastShown = -1;
                }
                if (sample.IsVisible)
                {
                    lastShown = index;
                }
                LastShown[index] = lastShown;
                previous = sample;
            }
            _movements = moved.ToArray();
        }

        /// <summary>
        /// Elects, for each maximal run of hidden samples at most <see cref="HiddenBlipDuration"/> long whose
        /// neighbours are visible, the last shown sample before it to be presented everywhere in the run; then
        /// replaces each visible look lasting less than <see cref="ShapeFlickerDuration"/> with the visible look before it.
        /// </summary>
        private static int[] ResolvePresented(IReadOnlyList<Core.RecordingTimelineCursorSample> samples)
        {
            var count = samples.Count;
            var presented = new int[count];
            for (var index = 0; index < count; index++)
            {
                presented[index] = index;
            }

            for (var index = 1; index < count; index++)
            {
                // Only the first hidden sample after a visible one starts a run; leading hidden
                // samples are left alone.
                if (samples[index].IsVisible || !samples[index - 1].IsVisible)
                {
                    continue;
                }
                var blipEnd = index;
                while (blipEnd < count && !samples[blipEnd].IsVisible)
                {
                    blipEnd++;
                }
                // A run reaching the end of the track has no visible neighbour after it and is
                // never bridged. Example: hidden at 1,000,000 and visible again at 3,500,000 gives
                // 2,500,000, which fits.
                var fitsBlip = blipEnd < count
                    && samples[blipEnd].ActiveTime100Nanoseconds - samples[index].ActiveTime100Nanoseconds <= HiddenBlipDuration;
                if (fitsBlip)
                {
                    for (var hidden = index; hidden < blipEnd; hidden++)
                    {
                        presented[hidden] = index - 1;
                    }
                }
                // Skips past the run; the loop increment then also skips the visible sample that
                // ended it.
                index = blipEnd;
            }

            var start = 0;
            // Runs to count so the final run is closed; the last run is never treated as a flicker
            // because it has no look after it.
            for (var index = 1; index <= count; index++)
            {
                // Compares presented looks, so bridged blips merge into the run of the look they
                // adopted.
                if (index < count && SameLook(samples[presented[index]], samples[presented[start]]))
                {
                    continue;
                }
                var shown = samples[presented[start]];
                // This run's look lasts less than ShapeFlickerDuration between two others: treat it as a flicker and
                // adopt the earlier look.
                if (start > 0 && index < count && shown.IsVisible
                    && samples[presented[start - 1]].IsVisible
                    && samples[index].ActiveTime100Nanoseconds - samples[start].ActiveTime100Nanoseconds < ShapeFlickerDuration)
                {
                    var earlier = presented[start - 1];
                    for (var sample = start; sample < index; sample++)
                    {
                        presented[sample] = earlier;
                    }
                }
                start = index;
            }

            return presented;
        }

        private static bool SameLook(Core.RecordingTimelineCursorSample first, Core.RecordingTimelineCursorSample second)
            => first.IsVisible == second.IsVisible && first.Shape == second.Shape;

        public double GetOpacity(
            long timestamp,
            long timeout)
        {
            lock (_sync)
            {
                // Recompiles only on a timeout change; repeated scrubbing with one setting reuses
                // the phases.
                if (_timeout != timeout)
                {
                    _phases = Compile(timeout);
                    _timeout = timeout;
                }

                // Last phase starting at or before now. Before the first sample the pointer is fully visible.
                var phase = Array.BinarySearch(_movements, timestamp);
                if (phase < 0)
                {
                    // The complement of a miss is the insertion point; one less is the last
                    // movement at or before the timestamp.
                    phase = ~phase - 1;
                }
                return phase < 0 ? 1 : _phases[phase].Evaluate(timestamp, timeout);
            }
        }

        private Phase[] Compile(long timeout)
        {
            var phases = new Phase[_movements.Length];

            phases[0] = new Phase(_movements[0], FadeInStart: -1, StartOpacity: 1);
            for (var index = 1; index < phases.Length; index++)
            {
                var previous = phases[index - 1];
                var movement = _movements[index];
                // Opacity the previous phase had at the moment the pointer moved again; the next
                // phase fades in from there rather than jumping to 1.
                var reached = previous.Evaluate(movement, timeout);
                // A movement during an unfinished fade-in keeps that fade's start and origin, so
                // repeated small moves do not restart it.
                var stillFadingIn = previous.FadeInStart >= 0 && movement - previous.FadeInStart < FadeInDuration;

                phases[index] = reached >= 1
                    ? new Phase(movement, -1, 1)                         // Fully back before resting again.
                    : stillFadingIn
                        ? new Phase(movement, previous.FadeInStart, previous.StartOpacity)
                        : new Phase(movement, movement, reached);        // A new fade-in starts from the reached opacity.
            }
            return phases;
        }
    }
}
