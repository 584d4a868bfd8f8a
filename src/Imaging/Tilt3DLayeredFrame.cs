using System.Collections.Generic;
using System.Linq;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// One playback frame staged for the 3D pose over the layered annotation drivers: the flat
/// pose plate plus per-annotation sprites (raster, plate rectangle and depth) that the
/// engine re-draws at any later pose.
/// </summary>
internal sealed record Tilt3DLayeredFrame(
    BgraFrame Stage,
    BgraFrame Plate,
    Tilt3DRect PlateContent,
    IReadOnlyList<Tilt3DSprite> Sprites,
    int OutputWidth,
    int OutputHeight)
{
    /// <summary>
    /// The whole output canvas as a flat plate. Null when none is available.
    /// </summary>
    public BgraFrame? WholeCanvasPlate { get; init; }

    /// <summary>
    /// The frame's camera canvas origin in canvas pixels; null when not known.
    /// </summary>
    public (double X, double Y)? BaseContentOrigin { get; init; }

    /// <summary>
    /// The annotation layer's drop-shadow opacity factor at this frame's time.
    /// </summary>
    public double ShadowOpacityScale { get; init; } = 1;

    /// <summary>
    /// The annotation layer's drop-shadow blur factor at this frame's time.
    /// </summary>
    public double ShadowSoftnessScale { get; init; } = 1;

    /// <summary>
    /// This frame's scene lighting. Defaults to Off.
    /// </summary>
    public SceneLighting Lighting { get; init; } = SceneLighting.Off;

    /// <summary>
    /// The callout canvas-backdrop colour as BGRA; <c>null</c> keeps the overlay's default.
    /// </summary>
    public uint? BackdropBgra { get; init; }

    /// <summary>
    /// The layer plate's footprint that <paramref name="pose"/> stands on the map:
    /// the stage content, or the whole output canvas under
    /// <c>SceneAndAnnotations</c>.
    /// </summary>
    public Tilt3DRect ContentFor(Tilt3DSettings pose) =>
        pose.Scope == Tilt3DScope.SceneAndAnnotations
            ? new Tilt3DRect(2, 2, OutputWidth, OutputHeight)
            : PlateContent;

    /// <summary>Each sprite as its seam layer: plate rectangle, depth and shadow.</summary>
    public Tilt3DLayer[] CreateLayers() =>
        Sprites.Select(sprite => new Tilt3DLayer(
            sprite.PlateRect, sprite.DepthPixels, sprite.Shadow)).ToArray();

    /// <summary>
    /// The engine's output size for this frame at <paramref name="pose"/>: the
    /// output canvas grown to bound the content plate and every sprite layer.
    /// </summary>
    public (int Width, int Height) GrownOutputSize(Tilt3DSettings pose) =>
        Tilt3DMath.GrownOutputSize(
            pose, ContentFor(pose), OutputWidth, OutputHeight,
            CreateLayers(), ShadowOpacityScale, ShadowSoftnessScale);
}
