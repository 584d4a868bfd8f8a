using System;
using System.Collections.Generic;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// One annotation sprite for the 3D pose seam: raster pixels, where their plate sits inside
/// them, and how far that plate rides from the desk. Pixels are premultiplied BGRA
/// (<see cref="Tilt3DPixelConversion.Premultiply(ReadOnlySpan{byte})"/>) and stay shared
/// with their source image. <see cref="PlateRect"/> has top-left origin;
/// <see cref="DepthPixels"/> is the surface-to-plate gap.
/// </summary>
internal sealed record Tilt3DSprite(BgraFrame Pixels, Tilt3DRect PlateRect, double DepthPixels)
{
    /// <summary>
    /// Ids of the annotation(s) this sprite was built from; empty when the producer
    /// attaches no identity.
    /// </summary>
    public IReadOnlyList<Guid> ObjectIds { get; init; } = Array.Empty<Guid>();

    /// <summary>
    /// The sprite's attached drop shadow for this frame.
    /// </summary>
    public Tilt3DLayerShadow Shadow { get; init; }
}
