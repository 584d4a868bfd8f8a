/*
 * Describes which audio sources a recording captures and from which devices. Normalize turns blank
 * or whitespace-only device ids and app names into null and trims the rest.
 */
namespace GaldaVio.Core;

internal sealed record RecordingAudioOptions(
    bool IncludeMicrophone,
    string? MicrophoneDeviceId,
    bool IncludeSystemAudio,
    string? SystemAudioDeviceId)
{
    public static RecordingAudioOptions Disabled { get; } = new(false, null, false, null);

    public bool IsEnabled => IncludeMicrophone || IncludeSystemAudio;

    public string? SystemAudioApp { get; init; }

    public RecordingAudioOptions Normalize() =>
        this with
        {
            MicrophoneDeviceId = NormalizeDeviceId(MicrophoneDeviceId),
            SystemAudioDeviceId = NormalizeDeviceId(SystemAudioDeviceId),
            SystemAudioApp = NormalizeDeviceId(SystemAudioApp)
        };

    /// <summary>
    /// Example: "  mic  " becomes "mic", while "   " becomes null, so callers need only a null
    /// check.
    /// </summary>
    private static string? NormalizeDeviceId(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
