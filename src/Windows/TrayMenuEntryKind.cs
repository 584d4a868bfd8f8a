namespace GaldaVio.Windows;

/// <summary>
/// Decides which fields of a TrayMenuEntry are meaningful.
/// </summary>
internal enum TrayMenuEntryKind
{
    Command,
    Separator,
    Submenu
}
