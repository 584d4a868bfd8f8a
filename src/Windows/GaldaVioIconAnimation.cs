/*
 * Lists icon animation kinds; PlayPause, numbered zero, is the default value.
 */
namespace GaldaVio.Windows;

internal enum GaldaVioIconAnimation
{
    PlayPause,
    CheckDraw,
    RecordPulse,
    ChevronRotate,
    CopyNudge,
    SaveNudge
}
