/*
 * Lists the selectable backdrop choices, each with an id, a label, a kind and two uint values, and
 * resolves a stored id back to one of them.
 */
namespace GaldaVio.Core;

internal static class DeviceBackdrops
{
    public const string Canvas = "canvas";
    public const string Transparent = "none";
    public const string Custom = "custom";
    public const uint DefaultCustomBgra = 0xFFE6ECF4u;

    /// <summary>
    /// Ids are matched exactly, and an id that matches no entry falls back to the first entry, the
    /// canvas backdrop.
    /// </summary>
    public static DeviceBackdrop Resolve(string id)
        => All.FirstOrDefault(item => item.Id == id) ?? All[0];

    /// <summary>
    /// Solid entries repeat one value, while canvas, transparent and custom carry zeros.
    /// </summary>
    public static IReadOnlyList<DeviceBackdrop> All { get; } =
    [
        new("canvas", "Same as the image's background", DeviceBackdropKind.Canvas, 0u, 0u),
        new("none", "Transparent", DeviceBackdropKind.Transparent, 0u, 0u),
        new("white", "White", DeviceBackdropKind.Solid, 0xFFFFFFFFu, 0xFFFFFFFFu),
        new("studio-light", "Light studio", DeviceBackdropKind.Radial, 0xFFF8F9FBu, 0xFFD3D8DFu),
        new("studio-dark", "Dark studio", DeviceBackdropKind.Radial, 0xFF3C4049u, 0xFF0F1013u),
        new("black", "Black", DeviceBackdropKind.Solid, 0xFF000000u, 0xFF000000u),
        new("dusk", "Dusk gradient", DeviceBackdropKind.Linear, 0xFF5B4BDBu, 0xFFE58BB8u),
        new("pastel", "Pastel gradient", DeviceBackdropKind.Linear, 0xFFA8EDEAu, 0xFFFED6E3u),
        new("custom", "Custom colour", DeviceBackdropKind.Custom, 0u, 0u),
    ];
}
