/*
 * Five states of a studio export card; Running is zero, the default.
 */
namespace GaldaVio.Windows;

internal enum StudioExportCardState
{
    Running,
    Cancelling,
    Done,
    Cancelled,
    Failed
}
