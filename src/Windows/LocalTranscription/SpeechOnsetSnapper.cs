using GaldaVio.Core;

namespace GaldaVio.Windows.LocalTranscription;

/// <summary>
/// Refines the timing of decoded subtitle words against the loudness of the
/// chunk they were decoded from. The phrase as a whole is first squeezed onto
/// its loud frames, then each word's start snaps onto its onset and a word
/// ending in silence contracts to its last loud frame.
/// </summary>
internal static class SpeechOnsetSnapper
{
    private const int FrameSamples = 160; // 10 ms frames at 16 kHz
    private const long FrameTicks = 100_000L; // 10 ms in 100 ns units
    private const double AbsoluteFloor = 0.005;
    private const double RelativeToLoud = 0.05;
    private const int MaxBackSnapFrames = 30; // not earlier than ~300 ms before STT first-loud

    public static IReadOnlyList<RecordingSubtitleWord> Snap(IReadOnlyList<RecordingSubtitleWord> words, float[] samples, long chunkStart)
    {
        // An empty word list, or a chunk shorter than one frame, has no frames to measure, so the
        // words come back unchanged.
        if (words.Count == 0 || samples.Length < FrameSamples)
        {
            return words;
        }
        double[] frames = FrameRms(samples);
        double[] sorted = frames.Order().ToArray();
        // The threshold is 5% of the 95th-percentile frame loudness, never below 0.005; for 200
        // frames the index is 190, and a loud level of 0.2 gives 0.01.
        double threshold = Math.Max(AbsoluteFloor, sorted[(int)(sorted.Length * 0.95)] * RelativeToLoud);
        List<RecordingSubtitleWord> snapped = new(words.Count);
        int previousEnd = -1;
        foreach (RecordingSubtitleWord word in RemapSegment(words, frames, chunkStart, threshold))
        {
            int firstFrame = ToFrame(word.Start100Nanoseconds - chunkStart, frames.Length);
            // The end is exclusive, so the last covered frame is one before it; a zero-length word
            // still covers its first frame.
            int lastFrame = Math.Max(firstFrame, ToFrame(word.End100NanosecondsExclusive - chunkStart, frames.Length) - 1);
            long start = word.Start100Nanoseconds;
            long end = word.End100NanosecondsExclusive;
            if (frames[firstFrame] < threshold)
            {
                // A word starting in silence snaps forward to its first loud frame.
                if (FirstLoud(frames, firstFrame, lastFrame, threshold) is int loud)
                {
                    start = chunkStart + loud * FrameTicks;
                }
            }
            else if (OnsetBefore(frames, firstFrame, Math.Max(previousEnd, firstFrame - MaxBackSnapFrames), threshold) is int onset)
            {
                // A word starting inside a sound snaps back to where that sound
                // began, but not past the previous word's end.
                start = chunkStart + onset * FrameTicks;
            }
            // A word ending in silence contracts to its last loud frame.
            if (frames[lastFrame] < threshold && LastLoud(frames, lastFrame, ToFrame(start - chunkStart, frames.Length), threshold) is int lastLoud)
            {
                end = chunkStart + ((long)lastLoud + 1) * FrameTicks;
            }
            // The next word's back-snap limit comes from this word's end before the one-frame
            // minimum below is applied.
            previousEnd = ToFrame(end - chunkStart, frames.Length);
            // Every word keeps at least one frame (10 ms) of length even when contraction would
            // leave it empty or inverted.
            snapped.Add(word with { Start100Nanoseconds = start, End100NanosecondsExclusive = Math.Max(end, start + FrameTicks) });
        }
        return snapped;
    }

    /// <summary>
    /// Moves the phrase start forward to its first loud frame and the phrase end
    /// back to its last loud frame, then maps every word linearly into that new
    /// span so the words keep their relative order and cadence.
    /// </summary>
    private static IReadOnlyList<RecordingSubtitleWord> RemapSegment(IReadOnlyList<RecordingSubtitleWord> words, double[] frames, long chunkStart, double threshold)
    {
        long oldStart = words[0].Start100Nanoseconds;
        long oldEnd = words[^1].End100NanosecondsExclusive;
        int oldStartFrame = ToFrame(oldStart - chunkStart, frames.Length);
        int oldEndFrame = Math.Max(oldStartFrame, ToFrame(oldEnd - chunkStart, frames.Length) - 1);
        long newStart = oldStart, newEnd = oldEnd;
        if (frames[oldStartFrame] < threshold && FirstLoud(frames, oldStartFrame, oldEndFrame, threshold) is int loud)
        {
            // Max and Min keep the new span inside the old one, so the phrase only ever shrinks.
            newStart = Math.Max(oldStart, chunkStart + loud * FrameTicks);
        }
        if (frames[oldEndFrame] < threshold && LastLoud(frames, oldEndFrame, ToFrame(newStart - chunkStart, frames.Length), threshold) is int loudEnd)
        {
            newEnd = Math.Min(oldEnd, chunkStart + ((long)loudEnd + 1) * FrameTicks);
        }
        // Nothing to remap when neither edge moved, when the loud region collapsed, or when the
        // old span has no length, which would divide by zero.
        if ((newStart == oldStart && newEnd == oldEnd) || newEnd <= newStart || oldEnd <= oldStart)
        {
            return words;
        }
        // With an old span of 0 to 2 s squeezed to 0.5 to 1.5 s, scale is 0.5 and a word at 1 s
        // maps to 1 s.
        double scale = (double)(newEnd - newStart) / (oldEnd - oldStart);
        long P(long time) => newStart + (long)((time - oldStart) * scale);
        return words.Select(word => word with { Start100Nanoseconds = P(word.Start100Nanoseconds), End100NanosecondsExclusive = P(word.End100NanosecondsExclusive) }).ToList();
    }

    private static double[] FrameRms(float[] samples)
    {
        // Trailing samples that do not fill a whole 160-sample frame are dropped.
        double[] rms = new double[samples.Length / FrameSamples];
        for (int i = 0; i < rms.Length; i++)
        {
            rms[i] = SpeechAudioBuffer.Rms(samples.AsSpan(i * FrameSamples, FrameSamples));
        }
        return rms;
    }

    /// <summary>
    /// Times before the chunk clamp to frame 0 and times past its end clamp to the last frame.
    /// </summary>
    private static int ToFrame(long ticks, int frameCount) => (int)Math.Clamp(ticks / FrameTicks, 0, frameCount - 1);

    private static int? FirstLoud(double[] frames, int from, int to, double threshold)
    {
        for (int i = from; i <= to; i++)
        {
            if (frames[i] >= threshold)
            {
                return i;
            }
        }
        return null;
    }

    private static int? OnsetBefore(double[] frames, int from, int downTo, double threshold)
    {
        // Stops above index 0 because each step reads the previous frame; an onset at frame 0 is
        // never reported.
        for (int i = from; i > Math.Max(0, downTo); i--)
        {
            if (frames[i] >= threshold && frames[i - 1] < threshold)
            {
                return i;
            }
            // A quiet frame before any rising edge means the word does not sit inside one
            // continuous sound, so there is no onset to snap to.
            if (frames[i] < threshold)
            {
                return null;
            }
        }
        return null;
    }

    private static int? LastLoud(double[] frames, int from, int downTo, double threshold)
    {
        // Walks backwards and yields null when every frame from the start down to the limit is
        // quiet.
        for (int i = from; i >= downTo; i--)
        {
            if (frames[i] >= threshold)
            {
                return i;
            }
        }
        return null;
    }
}
