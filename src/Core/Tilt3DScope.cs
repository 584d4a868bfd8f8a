namespace GaldaVio.Core;

/// <summary>
/// What a 3D tilt turns: the whole composed content or only the image.
/// </summary>
internal enum Tilt3DScope
{
    Content,
    WholeCanvas = Content,
    SceneAndAnnotations = Content,
    Canvas,
    ImageOnly,
    Plate,
    Tile,
    Objects,
    FrameOutside
}
