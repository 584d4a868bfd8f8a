namespace GaldaVio.Core;

/// <summary>
/// One device of the catalogue: its angles and colours, the screen aspect the picture is fitted
/// to, and the shared screen outline where it has one. Drawn devices (the browser window) are
/// painted in code and shaped around the picture instead of read from plates.
/// </summary>
internal sealed record DeviceModel(
    string Id,
    string Name,
    double ScreenAspect,
    IReadOnlyList<DeviceAngle> Angles,
    IReadOnlyList<DeviceColour> Colours,
    DevicePanel? Panel,
    bool Drawn);
