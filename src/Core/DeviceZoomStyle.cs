namespace GaldaVio.Core;

/// <summary>
/// How a device frame takes part in a zoom.
/// </summary>
internal enum DeviceZoomStyle
{
    None,
    FlyIn,
    FlyTo,
    Clips,
    InsideDevice,
    PlaysOnScreen,
    ZoomInPanel
}
