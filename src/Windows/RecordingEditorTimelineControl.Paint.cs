using System.Drawing;
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl
{
    private readonly partial record struct TimelinePaintColors;
}
