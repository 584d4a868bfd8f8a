namespace GaldaVio.Imaging;

/// <summary>
/// Finds the times at which the recorded frames change clearly more around the pointer than elsewhere, i.e. where
/// the screen visibly reacts to the cursor.
/// </summary>
internal static class RecordingCursorHoverSync
{
    private const int AnalysisMaximumWidth = 640;
    private const int AnalysisMaximumHeight = 360;
    // Grid on which the video is sampled during analysis.
    private static readonly long Step = TimeSpan.FromMilliseconds(50).Ticks;
    /// <summary>
    /// Mean per-channel difference, on the 0 to 255 scale, that the area around the pointer must
    /// reach.
    /// </summary>
    private const double LocalThreshold = 5;
    private const double ContrastToGlobal = 3;
    /// <summary>
    /// Reaction weights span LeadIn before to Hold after each reaction, plus Ramp on either side.
    /// </summary>
    private static readonly long LeadIn = TimeSpan.FromMilliseconds(250).Ticks;
    private static readonly long Hold = TimeSpan.FromMilliseconds(450).Ticks;
    private static readonly long Ramp = TimeSpan.FromMilliseconds(150).Ticks;
    /// <summary>
    /// A reaction up to LeadIn plus Ramp after a time can still weight it; one extra Step covers
    /// the sampling grid. With 50, 250 and 150 ms this is 450 ms.
    /// </summary>
    private static readonly long LookAhead = LeadIn + Ramp + Step;

    // One analysis per track, keyed weakly so it lives as long as the track does; the video is decoded in one
    // forward pass and replaying the same recording reuses the result.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        IReadOnlyList<Core.RecordingTimelineCursorSample>,
        Analysis> Analyses = new();

    public static long[]? GetReactionTimes(
        IReadOnlyList<Core.RecordingTimelineCursorSample> samples,
        string videoPath,
        Core.RecordingTimelineBounds bounds,
        bool wait,
        CancellationToken cancellation,
        long? neededAt = null)
    {
        // Both samples and positive bounds are needed to map the pointer onto frames.
        if (samples.Count < 2 || string.IsNullOrWhiteSpace(videoPath) || !bounds.IsValid)
        {
            return null;
        }

        Analysis analysis;
        // Locks the table so only one analysis task starts per track.
        lock (Analyses)
        {
            if (!Analyses.TryGetValue(samples, out analysis!))
            {
                var path = videoPath;
                var started = new Analysis();
                // Started on a long-running thread with no token: the analysis outlives any single
                // caller's cancellation.
                Task.Factory.StartNew(
                    () => Analyze(path, samples, bounds, started),
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
                Analyses.Add(samples, started);
                analysis = started;
            }
        }

        if (!wait)
        {
            // Without waiting, results are only returned once the whole video has been scanned;
            // until then null.
            return analysis.Result();
        }
        // Only reactions starting within a look-ahead of the time being resolved can weight it; waiting through the
        // whole video when the track is stopped would defeat stopping early.
        return analysis.WaitThrough(neededAt is { } time ? time + LookAhead : long.MaxValue, cancellation);
    }

    /// <summary>
    /// How strongly a time is tied to the track's reactions, from 0 to 1: full from <see cref="LeadIn"/> before a
    /// reaction through <see cref="Hold"/> after it, ramping linearly over <see cref="Ramp"/> on either side.
    /// </summary>
    public static double Weight(long[]? reactions, long time)
    {
        if (reactions is null || reactions.Length == 0)
        {
            return 0;
        }

        var near = Array.BinarySearch(reactions, time);
        if (near < 0)
        {
            near = ~near;
        }

        var weight = 0d;
        // Reactions are sorted by decode order, so the two on either side of the insertion point
        // are enough given non-overlapping windows.
        for (var candidate = Math.Max(0, near - 2);
             candidate < Math.Min(reactions.Length, near + 2);
             candidate++)
        {
            var at = reactions[candidate];
            var begin = at - LeadIn;
            var end = at + Hold;
            double cross;
            if (time >= begin && time <= end)
            {
                cross = 1;
            }
            else if (time < begin)
            {
                // Example: 75 ms before the lead-in begins, the cross is 1 minus 75/150, which is
                // 0.5.
                cross = 1 - ((begin - time) / (double)Ramp);
            }
            else
            {
                cross = 1 - ((time - end) / (double)Ramp);
            }
            weight = Math.Max(weight, Math.Clamp(cross, 0, 1));
        }
        // Smoothstep the strongest weight.
        return weight * weight * (3 - (2 * weight));
    }

    private sealed class Analysis
    {
        private readonly List<long> _found = new();
        private long _through = long.MinValue;
        private bool _complete;
        private long[]? _snapshot;

        public void Reached(long time, long? reaction)
        {
            lock (_found)
            {
                if (reaction is { } found)
                {
                    _found.Add(found);
                }
                // Progress advances even without a reaction so waiters can stop once their needed
                // time is scanned.
                _through = time;
                Monitor.PulseAll(_found);
            }
        }

        public void Completed()
        {
            lock (_found)
            {
                _complete = true;
                Monitor.PulseAll(_found);
            }
        }

        public long[]? Result()
        {
            lock (_found)
            {
                return _complete ? Snapshot() : null;
            }
        }

        public long[]? WaitThrough(long time, CancellationToken cancellation)
        {
            lock (_found)
            {
                while (!_complete && _through < time)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Waits time out every 50 ms so cancellation is checked even if no pulse
                    // arrives.
                    Monitor.Wait(_found, 50);
                }
                return Snapshot();
            }
        }

        private long[]? Snapshot()
            => _snapshot is null || _snapshot.Length != _found.Count ? _snapshot = _found.ToArray() : _snapshot;
    }

    private static void Analyze(
        string videoPath,
        IReadOnlyList<Core.RecordingTimelineCursorSample> samples,
        Core.RecordingTimelineBounds bounds,
        Analysis analysis)
    {
        try
        {
            using var decoder = Windows.MediaFoundationRecordingReader.OpenPreviewDecoder(
                videoPath,
                AnalysisMaximumWidth,
                AnalysisMaximumHeight);
            Core.RecordingPreviewFrame? previous = null;
            var span = samples[^1].ActiveTime100Nanoseconds;
            // Decoding starts at the first sample and steps on the fixed grid up to the last
            // sample.
            var time = Math.Max(0, samples[0].ActiveTime100Nanoseconds);
            while (time <= span)
            {
                Core.RecordingPreviewFrame frame;
                try
                {
                    frame = decoder.ReadFrame(time, forceSeek: false, CancellationToken.None);
                }
                catch (InvalidOperationException)
                {
                    // The decoder reads strictly forward. What was found so far still applies.
                    break;
                }
                long? reaction = null;
                // Only a newly decoded frame can show a reaction.
                if (previous is not null
                    && frame.Timestamp100Nanoseconds != previous.Timestamp100Nanoseconds
                    && TryPointer(samples, frame.Timestamp100Nanoseconds, bounds, frame, out var x, out var y)
                    && IsReaction(previous, frame, x, y))
                {
                    reaction = frame.Timestamp100Nanoseconds;
                }

                analysis.Reached(time, reaction);
                previous = frame;
                time += Step;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Analysis is advisory. Decoding failures must not affect editing or the recording itself.
        }
        finally
        {
            // Publish whatever was found (possibly nothing).
            analysis.Completed();
        }
    }

    /// <summary>
    /// The pointer position at a timestamp, or no answer when the cursor is hidden then or when it lies outside the
    /// area this video covers.
    /// </summary>
    private static bool TryPointer(
        IReadOnlyList<Core.RecordingTimelineCursorSample> samples,
        long time,
        Core.RecordingTimelineBounds bounds,
        Core.RecordingPreviewFrame frame,
        out int x,
        out int y)
    {
        x = y = 0;
        var lo = 0;
        var hi = samples.Count - 1;
        var at = -1;
        while (lo <= hi)
        {
            var mid = lo + ((hi - lo) >> 1);
            if (samples[mid].ActiveTime100Nanoseconds <= time)
            {
                at = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        if (at < 0 || !samples[at].IsVisible)
        {
            return false;
        }
        var sample = samples[at];
        // Scales desktop coordinates to the downscaled frame; the unsigned compare below rejects
        // negatives and values at or past the edge.
        x = (int)Math.Round((sample.DesktopX - bounds.Left) * (double)frame.Width / bounds.Width);
        y = (int)Math.Round((sample.DesktopY - bounds.Top) * (double)frame.Height / bounds.Height);
        return (uint)x < (uint)frame.Width && (uint)y < (uint)frame.Height;
    }

    /// <summary>
    /// Whether a square around the pointer changed noticeably between two frames, and clearly more than the frame
    /// as a whole did.
    /// </summary>
    private static bool IsReaction(
        Core.RecordingPreviewFrame previous,
        Core.RecordingPreviewFrame current,
        int x,
        int y)
    {
        // Frames of different sizes cannot be compared pixel by pixel.
        var dimension = previous.Width != current.Width || previous.Height != current.Height;
        if (dimension)
        {
            return false;
        }
        // The square's half-side is at least 10 pixels, or 1/28 of the width: 640 wide gives 22.
        var reach = Math.Max(10, current.Width / 28);
        var local = MeanDifference(previous, current, x - reach, y - reach, x + reach, y + reach, 2);
        if (local < LocalThreshold)
        {
            return false;
        }
        var global = MeanDifference(previous, current, 0, 0, current.Width, current.Height, 8);
        // Example: a global change of 2 requires local above 7, so full-screen changes such as
        // scrolling do not count.
        return local > (global * ContrastToGlobal) + 1;
    }

    private static double MeanDifference(
        Core.RecordingPreviewFrame a,
        Core.RecordingPreviewFrame b,
        int left,
        int top,
        int right,
        int bottom,
        int step)
    {
        left = Math.Clamp(left, 0, a.Width);
        right = Math.Clamp(right, 0, a.Width);
        top = Math.Clamp(top, 0, a.Height);
        bottom = Math.Clamp(bottom, 0, a.Height);
        long total = 0;
        long samples = 0;
        for (var py = top; py < bottom; py += step)
        {
            // Four bytes per BGRA pixel; alpha is skipped, only the three colour channels are
            // compared.
            var ai = (py * a.Stride) + (left * 4);
            var bi = (py * b.Stride) + (left * 4);
            for (var px = left; px < right; px += step)
            {
                total += Math.Abs(a.BgraPixels[ai] - b.BgraPixels[bi])
                    + Math.Abs(a.BgraPixels[ai + 1] - b.BgraPixels[bi + 1])
                    + Math.Abs(a.BgraPixels[ai + 2] - b.BgraPixels[bi + 2]);
                samples += 3;
                ai += step * 4;
                bi += step * 4;
            }
        }
        return samples == 0 ? 0 : total / (double)samples;
    }
}
