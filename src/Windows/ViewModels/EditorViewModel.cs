namespace GaldaVio.Windows.ViewModels;

/// <summary>
/// The editor's view-model registry: <see cref="ShadowHost"/> is the command host of the editor
/// window that is active now, so inspector commands reach the window they were clicked in.
/// </summary>
internal sealed class EditorViewModel
{
    public static EditorViewModel Current { get; } = new();

    public object? ShadowHost { get; set; }
}
