namespace GaldaVio.Core;

/// <summary>
/// How a sketch mark leaves the screen.
/// </summary>
internal enum SketchExit
{
    Fade,
    Erase,
    Cut,
    Instant = Cut,
    Hold,
    Forever = Hold
}
