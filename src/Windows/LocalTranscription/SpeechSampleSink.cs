namespace GaldaVio.Windows.LocalTranscription;

/// <summary>
/// Receives 16 kHz mono float32 samples synchronously on the capture driver's callback thread.
/// Implementations must not block and must not retain <paramref name="samples"/> past the call
/// (copy what outlives it). This is the only way recognition sees audio: the driver fans the same
/// samples out to file capture in the same block, so recognition can never re-tap the microphone
/// or diverge in rate or conversion from the recorded audio.
/// </summary>
internal delegate void SpeechSampleSink(System.ReadOnlySpan<float> samples);
