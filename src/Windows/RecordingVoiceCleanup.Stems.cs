namespace GaldaVio.Windows;

internal static partial class RecordingVoiceCleanup
{
    /// <summary>
    /// The recording's voice-stem sidecar (voice on channel 0, system sound after it), or null
    /// when there is none or it cannot be read, in which case the mixed track is used.
    /// </summary>
    private static PcmWavFile? TryOpenStems(string stemsPath)
    {
        if (!File.Exists(stemsPath)) return null;
        try
        {
            var stems = PcmWavFile.Open(stemsPath);
            if (stems.Channels >= 2 && stems.FrameCount > 0) return stems;
            stems.Dispose();
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            return null;
        }
    }
}
