namespace GaldaVio.Core;

/// <summary>What backs the finished image wherever the padding shows through: a solid colour,
/// a two-stop gradient, the picture itself as an edge-enlarged cover backdrop, or a file the
/// user has chosen. Animated backgrounds need video codec support and are not in this version.</summary>
internal enum BrandKitBackgroundKind
{
    /// <summary>One colour washes the whole finished area.</summary>
    Solid,

    /// <summary>Two colours shade the finished area along an angle, with three built-in presets.</summary>
    Gradient,

    /// <summary>The picture itself: enlarged to cover the whole finished area and blurred so
    /// it backs the padding as a soft glow.</summary>
    Picture,

    /// <summary>An image file the user has chosen, scaled to cover and blurred.</summary>
    Image,

    /// <summary>No backing at all — the image over whatever is behind it, as when others are
    /// given work to add captions or annotations to.</summary>
    Transparent
}

/// <summary>Which ingredients of a Brand Kit are wanted — toggleable in Artifacts settings,
/// and pickable per use when one Kit is applied to many snapshots: the same background on
/// every one, with each one's own captions or annotations drawn above it.</summary>
[Flags]
internal enum BrandKitParts
{
    /// <summary>
    /// Each part is a distinct bit, so parts combine freely; for example, Background | Shadow is 9.
    /// HasFlag(None) is always true, so test for no parts with == None.
    /// </summary>
    None = 0,
    /// <summary>The presented background work around the image.</summary>
    Background = 1,
    /// <summary>Space between the image and its container.</summary>
    Padding = 2,
    /// <summary>Rounded corners on the image.</summary>
    Corners = 4,
    /// <summary>A drop shadow behind the image.</summary>
    Shadow = 8,
    /// <summary>Caption overlays across the result.</summary>
    Captions = 16,
    /// <summary>The pixel font every Brand Kit caption is set in — library members included.</summary>
    Font = 32,
    /// <summary>
    /// All is 63, which is 1 + 2 + 4 + 8 + 16 + 32. A new part is not included in All until it is
    /// added here.
    /// </summary>
    All = Background | Padding | Corners | Shadow | Captions | Font
}
