/*
 * Pairs a display with a source rectangle and its desktop destination.
 */
namespace GaldaVio.Core;

internal sealed record SelectionSlice(
    DisplayDescriptor Display,
    MonitorPhysicalRect SourceBounds,
    DesktopPhysicalRect DestinationBounds);
