/*
 * Checks the audio path used for speech: resampling captured audio into a time-stamped sample
 * buffer, reading and truncating that buffer, notching mains hum out of a voice, and grouping
 * timed words into subtitle cues. Test signals are pure sines built by Tone, so expected levels
 * and pitches follow from their amplitudes and frequencies. Level is read with
 * SpeechAudioBuffer.Rms and pitch by counting zero crossings. Samples are floats; times are in 100
 * ns ticks.
 */
using GaldaVio.Core;
using GaldaVio.Windows;
using GaldaVio.Windows.LocalTranscription;
using Xunit;

namespace GaldaVio.Tests.CaptureMedia;

public sealed class SpeechAudioTests
{
    /// <summary>
    /// Sums each (Hz, Amplitude) sine at time index / rate. The length is rate × seconds truncated,
    /// so 48 000 × 0.5 gives 24 000 samples. Parts are added without limiting.
    /// </summary>
    private static float[] Tone(int rate, double seconds, params (double Hz, double Amplitude)[] parts)
    {
        var samples = new float[(int)(rate * seconds)];
        for (var index = 0; index < samples.Length; index++)
        {
            double value = 0;
            foreach (var (hz, amplitude) in parts) value += amplitude * Math.Sin(2 * Math.PI * hz * index / rate);
            samples[index] = (float)value;
        }

        return samples;
    }

    /// <summary>Zero crossings per second of the steady middle part, twice the frequency.</summary>
    private static double CrossingsPerSecond(float[] samples, int rate)
    {
        // Only the middle half, from a quarter to three quarters of the length, is counted, so
        // start-up and tail effects of filtering at the ends do not skew the count.
        var from = samples.Length / 4;
        var to = samples.Length * 3 / 4;
        var crossings = 0;
        for (var index = from + 1; index < to; index++)
        {
            if ((samples[index - 1] < 0) != (samples[index] < 0)) crossings++;
        }

        // Scales the count to one second. A 440 Hz sine crosses zero twice per cycle, about 880
        // times a second, which the 870–890 ranges below allow for.
        return crossings * (double)rate / (to - from);
    }

    [Fact]
    public void ResamplerKeepsSpeechBandAndRemovesWhatSixteenKilohertzCannotHold()
    {
        var input = Tone(48_000, 1.0, (440, 0.5));
        // The buffer starts at 20 000 000 ticks, which is 2 s, so SampleToTime adds that offset to
        // every sample time.
        using var buffer = new SpeechAudioBuffer(start100Nanoseconds: 20_000_000);
        var resampler = new SpeechAudioResampler(48_000);
        // Pushed in uneven pieces, as packets arrive.
        for (var offset = 0; offset < input.Length; offset += 4_801)
        {
            // Pieces of 4 801 samples leave a last piece of 48 000 − 9 × 4 801 = 4 791, so the
            // resampler must carry its state across calls.
            resampler.Push(input.AsSpan(offset, Math.Min(4_801, input.Length - offset)), buffer.Append);
        }

        // Pushing FlushFrames zero samples lets what the resampler still holds reach the buffer.
        // Truncate then trims the output to exactly 16 000 samples, one second.
        resampler.Push(new float[resampler.FlushFrames], buffer.Append);
        buffer.Truncate(16_000);
        Assert.Equal(16_000, buffer.SampleCount);
        // The 2 s start plus 16 000 samples at 16 kHz gives 3 s, which is 30 000 000 ticks.
        Assert.Equal(30_000_000, buffer.SampleToTime(16_000));
        // A read of 20 000 returns only the 16 000 samples held, because reads stop at the
        // buffer's end.
        var output = buffer.Read(0, 20_000);
        Assert.Equal(16_000, output.Length);
        Assert.InRange(CrossingsPerSecond(output, 16_000), 870, 890);
        // A 0.5-amplitude sine has an RMS of 0.5 / √2 ≈ 0.354. Checking samples 4 000 to 12 000
        // shows that the speech band keeps its level.
        Assert.InRange(SpeechAudioBuffer.Rms(output.AsSpan(4_000, 8_000)), 0.34, 0.37);

        // 10 kHz is above the 8 kHz limit of 16 kHz audio: the filter takes it out instead of
        // folding it down to 6 kHz.
        using var high = new SpeechAudioBuffer(0);
        var highResampler = new SpeechAudioResampler(48_000);
        highResampler.Push(Tone(48_000, 0.5, (10_000, 0.5)), high.Append);
        var highOutput = high.Read(0, (int)high.SampleCount);
        // Skipping 1 000 samples at each end leaves the settled middle, where the input's 0.354
        // RMS must fall below 0.01.
        Assert.True(SpeechAudioBuffer.Rms(highOutput.AsSpan(1_000, highOutput.Length - 2_000)) < 0.01);
    }

    [Fact]
    public void BufferReadsAcrossBlocksAndTruncatesForFurtherAppends()
    {
        using var buffer = new SpeechAudioBuffer(0);
        // 61 seconds crosses the one-minute block boundary.
        var ramp = Enumerable.Range(0, 61 * 16_000).Select(index => (float)index).ToArray();
        // Each sample's value equals its index, so any read shows which positions it came from.
        buffer.Append(ramp);
        // At 16 kHz, 960 000 samples is one minute. This read starts two samples before that
        // boundary and ends two after it.
        var across = buffer.Read(60 * 16_000 - 2, 4);
        Assert.Equal(new float[] { 959_998, 959_999, 960_000, 960_001 }, across);
        // Truncating to 959 999 keeps indexes up to 959 998, so the next append lands at 959 999
        // and replaces the old data from there.
        buffer.Truncate(60 * 16_000 - 1);
        buffer.Append([-1f, -2f]);
        // Only three samples exist from 959 998 onward, so a read of 10 returns 3.
        Assert.Equal(new float[] { 959_998, -1, -2 }, buffer.Read(60 * 16_000 - 2, 10));
        // An empty span gives an RMS of 0.
        Assert.Equal(0d, SpeechAudioBuffer.Rms([]));
    }

    [Fact]
    public void HumFilterFindsMainsHumAndNotchesItButLeavesTheVoice()
    {
        const int rate = 48_000;
        var voice = Tone(rate, 2.0, (440, 0.3));
        var hummed = Tone(rate, 2.0, (440, 0.3), (60, 0.2), (120, 0.1), (180, 0.05));
        // A clean 440 Hz voice must not be reported as hum. The hummed copy adds 60 Hz with
        // harmonics at 120 and 180 Hz, each at a falling level.
        Assert.Null(VoiceHumFilter.Detect(voice, rate));
        var hum = VoiceHumFilter.Detect(hummed, rate);
        Assert.NotNull(hum);
        Assert.Equal(60d, hum.Value.FundamentalHz);
        Assert.True(hum.Value.Harmonics >= 3);

        // Apply filters the array in place, so hummed now holds the cleaned signal.
        VoiceHumFilter.Apply(hummed, rate, hum);
        // Skipping the first half second, rate / 2 = 24 000 samples, leaves out the time the
        // filters take to settle.
        var settled = hummed.AsSpan(rate / 2).ToArray();
        // What remains is the 440 Hz voice: its level, and nothing left at 60 Hz.
        Assert.InRange(SpeechAudioBuffer.Rms(settled), 0.19, 0.23);
        Assert.Null(VoiceHumFilter.Detect(settled, rate));
        Assert.InRange(CrossingsPerSecond(settled, rate), 870, 890);

        // Without a hum only the high-pass runs: low rumble goes, the voice stays.
        var rumble = Tone(rate, 2.0, (20, 0.3));
        VoiceHumFilter.Apply(rumble, rate, null);
        // A 20 Hz tone with an RMS of about 0.212 must fall below 0.03 once the first half second
        // is skipped.
        Assert.True(SpeechAudioBuffer.Rms(rumble.AsSpan(rate / 2)) < 0.03);
    }

    [Fact]
    public void CueBuilderBreaksAtPausesAndSentencesAndLingersWithinTheRange()
    {
        static RecordingSubtitleWord Word(double start, double end, string text) =>
            new((long)(start * 10_000_000), (long)(end * 10_000_000), text);

        var words = new[]
        {
            Word(1.0, 1.3, "Hello"),
            Word(1.3, 1.7, "there."),
            // A pause of a second starts a new cue.
            Word(2.7, 3.0, "This"),
            Word(3.0, 3.2, "is"),
            Word(3.2, 3.6, "the"),
            Word(3.6, 4.0, "recording"),
            Word(4.0, 4.4, "editor."),
            Word(4.4, 4.7, "Next"),
            // Outside the range: dropped.
            Word(9.5, 9.9, "late"),
        };

        // The range is 0 to 5 s in ticks, which drops the word at 9.5 s. The pause from 1.7 to 2.7
        // s and the full stop after "editor." split the cues.
        var cues = SpeechCueBuilder.Build(words, 0, 50_000_000);
        Assert.Equal(["Hello there.", "This is the recording editor.", "Next"], cues.Select(cue => cue.Text));
        // The first cue lingers 0.4 s after its last word; the second is cut where the third starts.
        Assert.Equal(10_000_000, cues[0].Start100Nanoseconds);
        Assert.Equal(21_000_000, cues[0].End100NanosecondsExclusive);
        Assert.Equal(44_000_000, cues[1].End100NanosecondsExclusive);
        // The last cue would linger to 4.7 + 0.4 = 5.1 s, but it is capped at the 5.0 s end of the
        // range.
        Assert.Equal(50_000_000, cues[2].End100NanosecondsExclusive);
        // Each cue keeps its own words: the first holds "Hello" and "there.".
        Assert.Equal(2, cues[0].Words.Count);
    }
}
