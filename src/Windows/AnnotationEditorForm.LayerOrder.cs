using System.Drawing;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>The layer placed on the given side of the device frame.</summary>
    private static AnnotationObject Behind(AnnotationObject item, bool behind) =>
        item.BehindDevice == behind ? item : item with { BehindDevice = behind };

    /// <summary>
    /// Where a dragged layer lands in its lane (the lane no longer holds it): below the row it
    /// was dropped on when it was dragged down the list, above that row when dragged up.
    /// </summary>
    private int GetDragDropTargetInsertionIndex(List<Guid> lane, int overIndex)
    {
        if (_layerDragId is not { } dragged)
        {
            return overIndex;
        }

        // The list shows the topmost layer first, the reverse of the document's order.
        var shown = _document.Objects.Select(item => item.Id).Reverse().ToList();
        int from = shown.IndexOf(dragged);
        int to = shown.IndexOf(lane[overIndex]);
        bool draggedDown = from >= 0 && to >= 0 && from < to;
        return Math.Min(lane.Count, draggedDown ? overIndex + 1 : overIndex);
    }

    /// <summary>The whole-pixel client rectangle that holds a four-point quad.</summary>
    private static Rectangle QuadBounds(PointF[] quad)
    {
        float left = quad.Min(point => point.X);
        float top = quad.Min(point => point.Y);
        float right = quad.Max(point => point.X);
        float bottom = quad.Max(point => point.Y);
        return Rectangle.FromLTRB(
            (int)Math.Floor(left),
            (int)Math.Floor(top),
            (int)Math.Ceiling(right),
            (int)Math.Ceiling(bottom));
    }
}
