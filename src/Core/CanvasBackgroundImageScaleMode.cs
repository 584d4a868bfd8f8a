namespace GaldaVio.Core;

/// <summary>
/// How a background image fills the canvas.
/// </summary>
internal enum CanvasBackgroundImageScaleMode
{
    Fill,
    Fit,
    Stretch,
    Cover,
    CoverReclaimBleed,
    Repeat
}
