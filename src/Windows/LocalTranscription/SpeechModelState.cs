/*
 * Lists speech model install states; NotInstalled is zero, so it is the default.
 */
namespace GaldaVio.Windows.LocalTranscription;

internal enum SpeechModelState
{
    NotInstalled,
    PartiallyDownloaded,
    Installed,
    Unreviewed
}
