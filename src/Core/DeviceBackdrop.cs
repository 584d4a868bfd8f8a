namespace GaldaVio.Core;

/// <summary>
/// A backdrop: the surface a device sits on and is framed against — a
/// wallpaper in miniature.
/// </summary>
/// <param name="Id">The backdrop's id.</param>
/// <param name="Name">For the picker.</param>
/// <param name="Kind">What the pixel shader paints.</param>
/// <param name="From">Gradient's first stop, BGRA.</param>
/// <param name="To">Gradient's second stop, BGRA. Zero for a solid.</param>
internal sealed record DeviceBackdrop(
    string Id,
    string Name,
    DeviceBackdropKind Kind,
    uint From = 0,
    uint To = 0);
