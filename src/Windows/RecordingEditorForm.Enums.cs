/*
 * Nested enums and one delegate give names to the editor form's pointer-interaction states: bubble
 * drag, caption, sketch and zoom-area handles. They also name the fields an intro or transition
 * edit changed, the zoom phases and the subtitle colour slots. They hold no logic of their own.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using SharpGen.Runtime;
using Vortice.MediaFoundation;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    private enum StudioAeroBubbleDrag
    {
        None,
        Move,
        Resize
    }

    private enum StudioCaptionInteractionMode
    {
        None,
        Move,
        ResizeBottomRight
    }

    private enum StudioIntroEditorChange
    {
        Content,
        Duration,
        Entrance,
        Hold,
        Exit
    }

    /// <summary>
    /// Maps an x, y pair to a PointF through the out parameter and reports success as its bool
    /// result.
    /// </summary>
    private delegate bool StudioPreviewPointMapper(double x, double y, out PointF point);

    private enum StudioSketchHandle
    {
        None,
        Move,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        ArrowTail,
        ArrowTip
    }

    private enum StudioTransitionEditorChange
    {
        Kind,
        Direction,
        Duration,
        Feather,
        Intensity,
        Easing,
        FocalX,
        FocalY
    }

    private enum StudioZoomAreaPart
    {
        None,
        Outside,
        Inside,
        TopLeft,
        TopRight,
        BottomRight,
        BottomLeft,
        Pan
    }

    private enum StudioZoomPhase
    {
        In,
        Hold,
        Out
    }

    private enum SubtitleColorSlot
    {
        Text,
        Box,
        Highlight
    }
}
