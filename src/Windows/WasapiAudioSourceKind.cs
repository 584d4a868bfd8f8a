/*
 * Two audio source kinds; Microphone is zero, so it is the default.
 */
namespace GaldaVio.Windows;

internal enum WasapiAudioSourceKind
{
    Microphone,
    SystemLoopback
}
