namespace GaldaVio.Windows;

/// <summary>
/// Interleaved PCM16 layout of the recorder's mixed audio output and of decoded export audio.
/// </summary>
/// <param name="SampleRate">Frames per second.</param>
/// <param name="Channels">Interleaved channel count.</param>
internal readonly record struct RecordingAudioOutputFormat(int SampleRate, int Channels)
{
    public const int BitsPerSample = 16;

    /// <summary>Bytes per interleaved frame: two bytes per channel.</summary>
    public int BlockAlign => Channels * (BitsPerSample / 8);

    public int AverageBytesPerSecond => SampleRate * BlockAlign;
}
