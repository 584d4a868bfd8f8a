namespace GaldaVio.Windows;

/// <summary>
/// One active audio endpoint: its device id, the name Windows shows, whether it is a microphone or
/// an output captured by loopback, and whether it is the current default of its kind.
/// </summary>
internal sealed record WasapiAudioEndpoint(string Id, string FriendlyName, WasapiAudioSourceKind SourceKind, bool IsDefault);
