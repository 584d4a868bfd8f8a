/*
 * Lists icon drawing styles; Round, numbered zero, is the enum's default value.
 */
namespace GaldaVio.Windows;

internal enum GaldaVioIconStyle
{
    Round,
    Sharp,
    Bold,
    Duotone,
    Solid
}
