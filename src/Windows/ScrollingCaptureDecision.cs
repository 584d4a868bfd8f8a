/*
 * Two outcomes of a scrolling capture; Finished is zero, the default value.
 */
namespace GaldaVio.Windows;

internal enum ScrollingCaptureDecision
{
    Finished,
    Cancelled
}
