namespace GaldaVio.Imaging;

using GaldaVio.Core;
using GaldaVio.Imaging.Redaction;
using GaldaVio.Imaging.Redaction.Tracking;
using GaldaVio.Windows;

/// <summary>One committed analysis: the tracks plus how much work produced them.</summary>
internal sealed record RecordingRedactionAnalysis(
    RecordingRedactionSet Redaction,
    IReadOnlyDictionary<string, int> TracksByKind,
    int ScannedFrames,
    int SampledFrames);

/// <summary>
/// Smart redact: decode the selected ranges once, detect sensitive text on
/// the sampled frames where something changed, and let
/// <see cref="RedactionTracker"/> follow each finding between scans.
/// </summary>
internal static class RecordingRedactionAnalyzer
{
    /// <summary>How many frames per second of recording are sampled.</summary>
    public const int SamplesPerSecond = 15;

    /// <summary>The most consecutive samples a scan may be skipped across.</summary>
    private const int MaximumSamplesBetweenScans = 8;

    /// <summary>The most samples between scans while the picture moves.</summary>
    private const int MovingSamplesBetweenScans = 2;

    /// <summary>Mean difference below which two frames read the same.</summary>
    private const double IdenticalFrameDifference = 0.002;

    /// <summary>The largest frame size the analysis decodes at.</summary>
    private const int MaximumAnalysisWidth = 2560;
    private const int MaximumAnalysisHeight = 1600;

    /// <param name="recognize">
    /// One still in, its text recognition results out.
    /// </param>
    public static RecordingRedactionAnalysis Analyze(
        string sourcePath,
        IReadOnlyList<RecordingVideoClip> ranges,
        Func<BgraFrame, CancellationToken, IReadOnlyList<CapturedTextAnalysisResult>> recognize,
        IProgress<double>? progress,
        CancellationToken cancellation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(ranges);
        ArgumentNullException.ThrowIfNull(recognize);

        // Empty or inverted ranges are dropped, and the rest are processed in start order.
        var segments = ranges
            .Where(range => range.End100NanosecondsExclusive > range.Start100Nanoseconds)
            .OrderBy(range => range.Start100Nanoseconds)
            .ToArray();
        // The floor of 1 keeps the progress division defined when there are no segments.
        var totalTicks = Math.Max(1L, segments.Sum(range => range.End100NanosecondsExclusive - range.Start100Nanoseconds));
        // Ticks between two samples.
        const long FrameTicks = 10_000_000L / SamplesPerSecond;

        using var decoder = MediaFoundationRecordingReader.OpenPreviewDecoder(
            sourcePath,
            MaximumAnalysisWidth,
            MaximumAnalysisHeight);

        RedactionTracker? tracker = null;
        RecordingPreviewFrame? grid = null;
        RecordingPreviewFrame? scanned = null;
        IReadOnlyList<SensitiveTextMatch>? lastDetections = null;
        var sampleTimes = new List<long>();
        var (width, height, scans, decoded, sinceScan) = (0, 0, 0, 0, 0);
        var due = true;
        // A backward or repeated stamp is skipped.
        var previousStamp = long.MinValue;
        var playedBefore = 0L;

        foreach (var clip in segments)
        {
            var first = true;
            for (var at = clip.Start100Nanoseconds; at < clip.End100NanosecondsExclusive; at += FrameTicks)
            {
                cancellation.ThrowIfCancellationRequested();
                // Only a segment's first read asks for the exact start frame; later reads follow
                // the sequential prefetch.
                var frame = decoder.ReadFrame(at, forceSeek: first, cancellation);
                progress?.Report(Math.Clamp(
                    (double)(playedBefore + (at - clip.Start100Nanoseconds)) / totalTicks,
                    0d,
                    1d));

                // A stamp that is not newer gets no decode count, tracking or scan, which keeps
                // the tracker's time strictly increasing.
                if (frame.Timestamp100Nanoseconds <= previousStamp)
                {
                    continue;
                }
                previousStamp = frame.Timestamp100Nanoseconds;

                // The first accepted frame fixes the analysis size; every later frame has to match
                // it.
                if (tracker is null)
                {
                    width = frame.Width;
                    height = frame.Height;
                    tracker = new RedactionTracker(
                        width,
                        height,
                        MaximumSamplesBetweenScans,
                        new RedactionFill(PrivacyMode.Blur, 0xFF000000, 0xFF000000, false));
                }
                else if (frame.Width != width || frame.Height != height)
                {
                    throw new InvalidOperationException("The recording changes size mid-stream; Smart redact cannot track it.");
                }
                decoded++;

                // The first frame of a segment counts as a scene change.
                var sceneChange = first;
                var estimate = new FrameMotionEstimate(0d, 0d, 1d);
                // Motion and scene change are measured against the previous accepted frame and
                // never across a segment boundary, where first forces a scene change.
                if (grid is not null && !first)
                {
                    sceneChange = SceneChangeDetector.Compare(
                        grid.BgraPixels,
                        frame.BgraPixels,
                        width,
                        height,
                        grid.Stride,
                        frame.Stride).IsSceneChange;
                    estimate = FrameMotionEstimator.Estimate(
                        grid.BgraPixels,
                        frame.BgraPixels,
                        width,
                        height,
                        grid.Stride,
                        frame.Stride);
                }

                sinceScan++;
                // A motion estimate that is not reliable counts as movement and also makes a scan
                // due.
                var moving = !estimate.IsReliable || estimate.Dx != 0d || estimate.Dy != 0d;
                due |= sceneChange
                    || !estimate.IsReliable
                    || sinceScan >= MaximumSamplesBetweenScans
                    || (moving && sinceScan >= MovingSamplesBetweenScans);

                IReadOnlyList<SensitiveTextMatch>? detections = null;
                if (due)
                {
                    // A due scan may reuse the last verdict when the frame is nearly identical to
                    // the last scanned frame (mean difference under 0.002), except at a scene
                    // change.
                    if (scanned is not null
                        && lastDetections is not null
                        && !sceneChange
                        && SceneChangeDetector.Compare(
                            scanned.BgraPixels,
                            frame.BgraPixels,
                            width,
                            height,
                            scanned.Stride,
                            frame.Stride).MeanDifference < IdenticalFrameDifference)
                    {
                        // Same pixels as the last scan: the same verdict.
                        detections = lastDetections;
                    }
                    else
                    {
                        detections = Scan(frame, recognize, cancellation);
                        scanned = frame;
                        lastDetections = detections;
                        scans++;
                    }

                    // Reused verdicts also record a sample time, so Extend sees every sample that
                    // carried detections.
                    sampleTimes.Add(frame.Timestamp100Nanoseconds);
                    sinceScan = 0;
                }

                var update = tracker.Advance(
                    TimeSpan.FromTicks(frame.Timestamp100Nanoseconds),
                    estimate,
                    sceneChange,
                    detections);
                // The tracker can ask for a scan on the next frame; a frame that already had
                // detections does not carry that request forward.
                due = update.RequiresDetection && detections is null;
                grid = frame;
                first = false;
            }
            playedBefore += clip.End100NanosecondsExclusive - clip.Start100Nanoseconds;
        }

        progress?.Report(1d);

        // With no accepted frames there are no tracks, and the set keeps width and height at 0.
        var raw = tracker is null ? [] : Extend(tracker.ExportTracks(), sampleTimes, FrameTicks);
        var byKind = raw
            .GroupBy(track => track.SensitiveKind)
            .ToDictionary(group => group.Key, group => group.Count());
        var set = new RecordingRedactionSet(width, height, raw).Normalize();
        // ScannedFrames counts only real recognizer calls, while SampledFrames counts every
        // accepted decoded frame.
        return new RecordingRedactionAnalysis(set, byKind, scans, decoded);
    }

    /// <summary>Reads the frame's text and classifies the sensitive matches.</summary>
    private static SensitiveTextMatch[] Scan(
        RecordingPreviewFrame frame,
        Func<BgraFrame, CancellationToken, IReadOnlyList<CapturedTextAnalysisResult>> recognize,
        CancellationToken cancellation)
    {
        // Only a padded frame gets copied; a tightly packed buffer is passed as it is.
        var buffer = frame.Stride == frame.Width * 4 ? frame.BgraPixels : Pack(frame);
        var reading = recognize(new BgraFrame(buffer, frame.Width, frame.Height), cancellation);
        // The whole analysis stops unless at least one result succeeded, and the reason codes go
        // into the message.
        if (!RedactionTextReader.AnySucceeded(reading))
        {
            throw new InvalidOperationException(
                "Text recognition failed, so the recording could not be checked. "
                + string.Join(" ", reading.Select(result => result.ReasonCode)));
        }

        return RedactionTextReader
            .Classify(reading, new ImagePixelRect(0, 0, frame.Width, frame.Height), 0)
            .ToArray();
    }

    /// <summary>The frame's rows without its padding; the recognizer reads exactly width*height*4 bytes.</summary>
    private static byte[] Pack(RecordingPreviewFrame frame)
    {
        var rowBytes = frame.Width * 4;
        var packed = new byte[rowBytes * frame.Height];
        for (var row = 0; row < frame.Height; row++)
        {
            Buffer.BlockCopy(frame.BgraPixels, row * frame.Stride, packed, row * rowBytes, rowBytes);
        }

        return packed;
    }

    /// <summary>
    /// A finding may have appeared any time after the scan before the one
    /// that saw it: every track is widened back to just after that earlier
    /// scan (at least one sample step) and held one step past its end.
    /// </summary>
    private static RedactionTrack[] Extend(IReadOnlyList<RedactionTrack> tracks, List<long> sampleTimes, long step)
    {
        var widened = new List<RedactionTrack>(tracks.Count);
        foreach (var track in tracks)
        {
            // Safety guards are tracking state, not a finding to cover.
            if (track.IsSafetyGuard || track.Keyframes.Count == 0)
            {
                continue;
            }

            var first = track.Keyframes[0];
            var entry = first.Timestamp.Ticks;
            // A missing stamp gives the complement of the insertion point, so index - 1 is the
            // last sample before the entry.
            var index = sampleTimes.BinarySearch(entry);
            if (index < 0)
            {
                index = ~index;
            }
            // One tick after the previous sample; with no earlier sample the track reaches back to
            // zero.
            var before = index > 0 ? sampleTimes[index - 1] + 1 : 0;
            // The lead is at least one step before the entry and never below zero; if the entry is
            // at 1,000,000 with a step of 666,666, the lead is at most 333,334.
            var lead = Math.Max(0L, Math.Min(before, entry - step));

            var keyframes = track.Keyframes.ToList();
            if (lead < entry)
            {
                // The added leading keyframe copies the first region and is marked certain.
                keyframes.Insert(0, first with { Timestamp = TimeSpan.FromTicks(lead), Uncertain = false });
            }

            // Tracks that are still open keep a null end and are not extended.
            TimeSpan? end = track.EndTime is { } finishedAt
                ? finishedAt + TimeSpan.FromTicks(step)
                : null;
            widened.Add(track with { Keyframes = keyframes, EndTime = end });
        }

        return [.. widened];
    }
}
