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
    bool Drawn)
{
    /// <summary>The angle with this id; an unknown id falls back to the first angle.</summary>
    public DeviceAngle Angle(string? id) => Angles.FirstOrDefault(angle => angle.Id == id) ?? Angles[0];

    /// <summary>The colour with this id; an unknown id falls back to graphite, then the first colour.</summary>
    public DeviceColour Colour(string? id) => Colours.FirstOrDefault(colour => colour.Id == id)
        ?? Colours.FirstOrDefault(colour => colour.Id == DeviceFrameSettings.DefaultColour) ?? Colours[0];
}
