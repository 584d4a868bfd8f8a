using SkiaSharp;
using GaldaVio.Core;
using GaldaVio.Rendering;

namespace GaldaVio.Imaging;

/// <summary>Mapping from desktop coordinates to card space for one overlay frame.</summary>
internal readonly record struct RecordingOverlayFrameMapping(SKRect ContentRect,
                                                             float CornerRadius,
                                                             RecordingTimelineBounds SourceBounds,
                                                             Func<double, double, SKPoint> MapDesktop);

/// <summary>
/// The cursor's loop window: from the first clip start to the last clip end within the trim,
/// with the glide duration clamped to a quarter of that span.
/// </summary>
internal readonly record struct RecordingCursorLoopWindow(long Start100Nanoseconds, long End100Nanoseconds)
{
    private const long GlideDuration100Nanoseconds = 10_000_000;

    public static RecordingCursorLoopWindow? From(RecordingEditState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!state.Cursor.LoopToStart)
            return null;
        // The window spans every clip's range within the trim; without such a range it is the trim itself.
        RecordingTrimRange trim = state.Trim.Normalize(
            Math.Max(1, state.Source.Duration100Nanoseconds));
        var ranges = state.VideoClips
            .Select(clip => (
                Start: Math.Max(clip.Start100Nanoseconds, trim.Start100Nanoseconds),
                End: Math.Min(clip.End100NanosecondsExclusive, trim.End100NanosecondsExclusive)))
            .Where(range => range.End > range.Start)
            .ToArray();
        return ranges.Length == 0
            ? new RecordingCursorLoopWindow(trim.Start100Nanoseconds, trim.End100NanosecondsExclusive)
            : new RecordingCursorLoopWindow(ranges.Min(range => range.Start),
                                            ranges.Max(range => range.End));
    }

    /// <summary>
    /// Whether a timestamp falls in the wrap glide around the window's end, and how far it is
    /// through it.
    /// </summary>
    public bool Contains(long timestamp, out double progress)
    {
        // The glide lasts a quarter of the window, at least one tick and at most one second. For a
        // 0 to 20_000_000 window, 20_000_000 / 4 is 5_000_000, so the glide runs from 15_000_000
        // to 25_000_000.
        long duration = Math.Min(GlideDuration100Nanoseconds, Math.Max(1L, (End100Nanoseconds - Start100Nanoseconds) / 4L));
        long glideStart = End100Nanoseconds - duration;
        progress = Math.Clamp((double)(timestamp - glideStart) / duration, 0d, 1d);
        // The glide straddles the end by its length on each side. Progress reaches 1 at the end
        // and stays clamped at 1 past it.
        return timestamp >= glideStart && timestamp < End100Nanoseconds + duration;
    }
}

internal sealed class RecordingDeviceOpening
{
    // Times in 100-nanosecond units: the opening holds before it travels, and the ending
    // lands this long before the end.
    public const long Hold = 3_000_000;
    public const long Travel = 12_000_000;
    public const long Landed = 2_000_000;

    private readonly (long Start, long End, long Output)[] _clips;
    private readonly long _duration;

    // Retained and compared by identity, so an unchanged state reuses the opening.
    public IReadOnlyList<RecordingVideoClip> ClipsKey { get; private init; } =
        Array.Empty<RecordingVideoClip>();
    private RecordingDeviceOpening((long Start, long End, long Output)[] clips, long duration)
    {
        _clips = clips;
        _duration = duration;
    }

    public IReadOnlyList<Guid> OrderKey { get; private init; }
    /// <summary>
    /// Every clip is clamped to the trim window when the opening is built, so the key
    /// has to cover the window too; a moved trim handle would otherwise reuse a stale opening.
    /// </summary>
    public RecordingTrimRange TrimKey { get; private init; }

    /// <summary>
    /// Clips and order are matched by reference, so an edit has to replace the collection to be
    /// seen. The trim is compared by value.
    /// </summary>
    public bool Matches(RecordingEditState state)
        => ReferenceEquals(ClipsKey, state.VideoClips) && ReferenceEquals(OrderKey, state.VideoClipOrder) &&
           TrimKey == state.Trim;

    public static RecordingDeviceOpening For(RecordingEditState state)
    {
        long duration = Math.Max(1, state.Source.Duration100Nanoseconds);
        RecordingTrimRange trim = state.Trim.Duration100Nanoseconds > 0
            ? state.Trim
            : new RecordingTrimRange(0, duration);
        // A sequenced state plays its clips in their set order; otherwise they play in
        // timeline order.
        bool sequenced = state.VideoClipOrder is not null;
        IEnumerable<RecordingVideoClip> orderedClips = sequenced
            ? state.SequencedVideoClips
            : state.VideoClips.OrderBy(clip => clip.Start100Nanoseconds);
        // With no clips, the whole source plays as a single range.
        var ranges = state.VideoClips.Count == 0
            ? [(Start: 0L, End: duration)]
            : orderedClips.Select(clip => (clip.Start100Nanoseconds, clip.End100NanosecondsExclusive)).ToArray();
        var builder = new List<(long Start, long End, long Output)>(ranges.Length);
        long output = 0;
        long? previousEnd = null;
        foreach ((long rawStart, long rawEnd) in ranges)
        {
            long start = Math.Max(trim.Start100Nanoseconds, rawStart);
            long end = Math.Min(trim.End100NanosecondsExclusive, rawEnd);
            // In timeline order a clip never starts before the previous one ended, and a gap
            // between them still passes as play time.
            if (!sequenced && previousEnd is long reorderCut)
            {
                // Overlapping clips are cut to start where the previous one ended. With a previous
                // end of 100 and a clip spanning 150 to 200, the 50-tick gap is added to output
                // before the clip.
                long clamped = Math.Max(start, reorderCut);
                // The gap counts only when the clip keeps some length after clamping. A clip that
                // lies wholly inside the previous one adds nothing.
                if (clamped > reorderCut && end > clamped)
                    output += clamped - reorderCut;
                start = clamped;
            }
            // Empty or fully trimmed ranges are dropped, and previousEnd keeps the last kept
            // clip's end.
            if (end > start)
            {
                builder.Add((start, end, output));
                output += end - start;
                previousEnd = end;
            }
        }
        var clips = builder.ToArray();
        return new RecordingDeviceOpening(clips, output) { ClipsKey = state.VideoClips, OrderKey = state.VideoClipOrder, TrimKey = state.Trim };
    }

    /// <summary>
    /// Blends the opening and ending on-screen weight into the frame's flight, by the
    /// elapsed play time across clips.
    /// </summary>
    public DeviceFlyIn Apply(DeviceFrameSettings device, long sourceTime, DeviceFlyIn flight)
    {
        // The && binds first. Flight is unchanged when neither end is on screen, or when the time
        // falls outside every clip.
        if (!device.StartOnScreen && !device.EndOnScreen || PlayTime(sourceTime) is not { } play)
            return flight;
        double on = 0;
        if (device.StartOnScreen)
            on = 1 - Ease((play - Hold) / (double)Travel);
        if (device.EndOnScreen)
            on = Math.Max(on, Ease((play - (_duration - Landed - Travel)) / (double)Travel));
        if (on <= 0)
            return flight;
        // A card that does not fly rests centred at full scale with the on-screen weight;
        // a flying card blends its own weight with it.
        if (!flight.Flies)
            return flight with { Weight = on, Scale = 1, CenterX = 0.5, CenterY = 0.5 };
        double weight = Math.Clamp(flight.Weight, 0, 1);
        // This keeps whichever weight is stronger and combines them. A weight of 0.5 with an on of
        // 0.5 gives 1 - 0.5 * 0.5 = 0.75.
        return flight with { Weight = 1 - (1 - weight) * (1 - on) };
    }

    /// <summary>The elapsed play time at a source time, across cuts.</summary>
    private long? PlayTime(long sourceTime)
    {
        foreach ((long start, long end, long output) in _clips)
        {
            if (sourceTime >= start && sourceTime < end)
                return output + sourceTime - start;
        }

        // Past the last clip, play time holds at the full length so the ending stays landed.
        // Before the first clip or in a gap there is no play time, and the flight passes through
        // unchanged.
        return _clips.Length != 0 && sourceTime >= _clips[^1].End ? _duration : null;
    }

    private static double Ease(double t)
    {
        t = Math.Clamp(t, 0, 1);
        // This is 6t^5 - 15t^4 + 10t^3, which runs from 0 to 1 with flat slope and curvature at
        // both ends. Ease(0.5) is 0.5.
        return t * t * t * (t * (t * 6 - 15) + 10);
    }
}

/// <summary>
/// Caches the device frame's scene layers per distinct device settings, output size and
/// lighting, most recently used first.
/// </summary>
internal static class RecordingDeviceScene
{
    private const int Entries = 4;
    private static readonly object Gate = new();
    private static readonly LinkedList<(Key Key, DeviceSceneLayers Value)> Cache = new();

    /// <param name="final">Whether the layers are built for the final output rather than the preview.</param>
    public static DeviceSceneLayers? Resolve(RecordingEditState state, int width, int height, bool final = false)
    {
        if (!state.Device.Enabled || width <= 0 || height <= 0)
            return null;
        // Zoom and backdrop are fixed in the key, so edits to them reuse the same scene.
        var key = new Key(state.Device with { Zooms = DeviceZoomStyle.None, Backdrop = "canvas", BackdropBgra = 0xFFE6ECF4u, }, width, height, state.Lighting.Enabled ? state.Lighting : null, final);

        // Most recent use first; an entry that differs only in lighting lends its layers to
        // the new build.
        DeviceSceneLayers? sharedFrom = null;
        lock (Gate)
        {
            for (LinkedListNode<(Key Key, DeviceSceneLayers Value)>? node = Cache.First;
                 node != null;
                 node = node.Next)
            {
                if (node.Value.Key != key)
                {
                    // Only the first such entry is kept, which is the most recently used one.
                    sharedFrom ??= node.Value.Key with { Lighting = key.Lighting } == key
                        ? node.Value.Value
                        : null;
                    continue;
                }
                // A hit moves to the front, so eviction drops the least recently used entry.
                Cache.Remove(node);
                Cache.AddFirst(node);
                return node.Value.Value;
            }
        }
        // Building runs outside the lock, so a slow build does not block lookups.
        if (DeviceSceneRenderer.BuildLayers(width, height, key.Settings, key.Lighting, sharedFrom, key.Final) is not { } built)
            return null;

        lock (Gate)
        {
            Cache.AddFirst((key, built));
            // No more than Entries scenes are kept. The oldest are dropped from the back.
            while (Cache.Count > Entries)
                Cache.RemoveLast();
        }
        return built;
    }

    private sealed record Key(DeviceFrameSettings Settings, int Width, int Height, SceneLighting? Lighting, bool Final);
}

/// <summary>Card geometry with the overlay's corner radius.</summary>
internal readonly record struct RecordingCardGeometry(SKRect Card, float CornerRadius);
