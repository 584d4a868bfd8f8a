namespace GaldaVio.Windows;

/// <summary>
/// Which side of its anchor a <see cref="StudioPopover"/> opens on. The anchor is
/// the ribbon or a rail control, so the panel opens on the floating canvas side of
/// it (above a control that sits on the panel's bottom edge, below one on its top).
/// </summary>
internal enum StudioPopoverPlacement
{
    /// <summary>
    /// Above is zero, so a placement that is never set opens above its anchor.
    /// </summary>
    Above,
    Below
}
