/*
 * Declares the timeline control's private nested enums for its layout lanes and for what a
 * subtitle or zoom drag is changing, where None marks no active drag.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    internal readonly partial record struct LanePalette(
        Color LaneFill,
        Color Accent,
        Color Fill,
        Color Text
    );

    /// <summary>
    /// Each member's underlying value follows its declared order, from Video at zero to Effect at
    /// four.
    /// </summary>
    private enum LayoutLane
    {
        Video,
        Caption,
        Zoom,
        Shortcut,
        Effect,
    }

    private enum SubtitleDragMode
    {
        None,
        Move,
        Start,
        End,
    }

    private enum ZoomEdgeDragMode
    {
        None,
        Start,
        End,
        Move,
    }
}
