namespace GaldaVio.Windows;

/// <summary>
/// Which editing surface a Look-tab chip opens. The chip label is a fixed, short
/// affordance ("Background", "Light") so the user never sees the bare subject id
/// like "bg" or "light"; mapping to the popover keeps its source typed into one
/// place rather than reading the chip's text.
/// </summary>
internal enum StudioLookChipKind
{
    /// <summary>
    /// Values are implicit, so reordering changes their numbers. Map chips to popovers by member,
    /// not by ordinal.
    /// </summary>
    Background,
    Frame,
    Light,
    Tilt3D,
    Cursor,
    Filters,
    Shape
}
