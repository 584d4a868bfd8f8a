using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>A quick-style control may still act on a text block only while it is in the document.</summary>
    private bool QuickControlsValid(TextAnnotation text) =>
        !_closing && !IsDisposed && _quickStyleBar is not null
        && _document.Objects.Any(annotation => annotation.Id == text.Id && annotation is TextAnnotation);

    /// <summary>Closes whichever quick-style popup (text or colour) is open.</summary>
    private void RemoveQuickStylePopup()
    {
        _quickTextPopup?.Close();
        _quickColorPopup?.Close();
    }
}
