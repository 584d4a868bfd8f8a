/*
 * Event data for a requested clip reorder, carrying the proposed clip ID order and the ID of the
 * moved clip.
 */
namespace GaldaVio.Windows;

internal sealed class RecordingTimelineClipReorderRequestedEventArgs : EventArgs
{
    public RecordingTimelineClipReorderRequestedEventArgs(
        IReadOnlyList<Guid> order,
        Guid movedClipId)
    {
        Order = order;
        MovedClipId = movedClipId;
    }

    public IReadOnlyList<Guid> Order { get; }

    public Guid MovedClipId { get; }
}
