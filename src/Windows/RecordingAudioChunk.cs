namespace GaldaVio.Windows;

/// <summary>
/// Owned PCM frame range dequeued from the recorder's audio source.
/// </summary>
/// <param name="Pcm16">PCM16 bytes for <paramref name="SampleDuration100Nanoseconds" />.</param>
/// <param name="SampleTime100Nanoseconds">First-sample recording timestamp in 100-nanosecond units.</param>
/// <param name="SampleDuration100Nanoseconds">Duration represented by <paramref name="Pcm16" /> in 100-nanosecond units.</param>
internal readonly record struct RecordingAudioChunk(
    byte[] Pcm16,
    long SampleTime100Nanoseconds,
    long SampleDuration100Nanoseconds);
