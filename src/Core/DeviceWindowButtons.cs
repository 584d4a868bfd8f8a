namespace GaldaVio.Core;

/// <summary>
/// Where a drawn window puts its buttons: Mac-style on the left, or Windows caption buttons.
/// </summary>
internal enum DeviceWindowButtons
{
    Left,
    Mac = Left,
    Caption
}
