/*
 * Event data for a pointer action on a transition gallery item, carrying the item's recipe, its
 * kind taken from that recipe, and the screen point.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed class RecordingTransitionGalleryPointerEventArgs : EventArgs
{
    public RecordingTransitionGalleryPointerEventArgs(
        RecordingTransitionRecipe recipe,
        Point screenPoint)
    {
        Recipe = recipe;
        ScreenPoint = screenPoint;
    }

    public RecordingTransitionRecipe Recipe { get; }
    public RecordingTransitionKind Kind => Recipe.Kind;
    public Point ScreenPoint { get; }
}
