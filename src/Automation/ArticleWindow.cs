using GaldaVio.Core;

namespace GaldaVio.Automation;

/// <summary>
/// Where a walkthrough's window sat when its article pictures are drawn: the display it is on and
/// the desktop pixel its recorded points are relative to.
/// </summary>
internal sealed record ArticleWindow(DisplayDescriptor Display, int Left, int Top)
{
    public static ArticleWindow Of(WindowDescriptor window) =>
        new(window.Display, window.CaptureBounds.Left, window.CaptureBounds.Top);
}
