namespace GaldaVio.Windows;

/// <summary>One row of the tray menu: a command with its label and shortcut text, a separator, or a submenu.</summary>
internal sealed record TrayMenuEntry(TrayMenuEntryKind Kind, TrayCommand Command, string Label, string? Shortcut, IReadOnlyList<TrayMenuEntry> Children)
{
    public static TrayMenuEntry CommandItem(TrayCommand command, string label, string? shortcut = null) =>
        new(TrayMenuEntryKind.Command, command, label, shortcut, []);

    public static TrayMenuEntry Separator() => new(TrayMenuEntryKind.Separator, default, string.Empty, null, []);

    public static TrayMenuEntry Submenu(string label, TrayMenuEntry[] children) =>
        new(TrayMenuEntryKind.Submenu, default, label, null, children);
}
