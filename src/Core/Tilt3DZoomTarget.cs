namespace GaldaVio.Core;

/// <summary>
/// What a zoom under 3D tilt frames.
/// </summary>
internal enum Tilt3DZoomTarget
{
    Canvas,
    Content,
    SceneContents = Content,
    Device
}
