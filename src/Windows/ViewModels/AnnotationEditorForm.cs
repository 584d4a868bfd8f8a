namespace GaldaVio.Windows.ViewModels;

/// <summary>
/// The command side of one annotation editor window, as the retired view-model shell called it:
/// each command is handed to the window that registered this host.
/// </summary>
internal sealed class AnnotationEditorForm(Action<int> chooseRelativeSize)
{
    /// <summary>Applies the size preset in the given slot (0 to 4) of the inspector's preset row.</summary>
    public void ChooseRelativeSize(int index) => chooseRelativeSize(index);
}
