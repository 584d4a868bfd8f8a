using System.Drawing;
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl
{
    private readonly partial record struct TimelinePaintColors(
        Color Text,
        Color MutedText,
        Color Border,
        Color VideoFill,
        Color VideoClipFill,
        Color VideoClipText,
        Color ZoomLaneFill,
        Color EffectLaneFill,
        Color ShortcutLaneFill,
        Color VideoLaneAccent,
        Color ZoomLaneAccent,
        Color EffectLaneAccent,
        Color ShortcutLaneAccent,
        Color ShortcutFill,
        Color ShortcutText,
        Color ZoomFill,
        Color HoverZoomFill,
        Color SelectedZoomFill,
        Color ZoomBorder,
        Color SelectedText,
        Color ManualKeyframe,
        Color AutomaticKeyframe,
        Color ZoomBlockFill,
        Color SelectedZoomBlockFill,
        Color SelectionRing,
        Color BlockTagFill,
        Color BlockTagText);
}
