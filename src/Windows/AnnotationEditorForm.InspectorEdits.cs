using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Applies an inspector change to the canvas style. An update that normalizes to the current
    /// style changes nothing and records nothing; inside a continuous edit (a slider drag, typing
    /// in a number box) the snapshot taken when the edit began stands as the one undo step.
    /// </summary>
    private void ApplyInspectorCanvas(Func<CanvasVisualStyle, CanvasVisualStyle> update)
    {
        var style = GetCanvasStyle();
        var updated = update(style).Normalize();
        if (updated == style)
        {
            return;
        }

        var before = _inspectorEditBefore.HasValue ? null : (EditorSnapshot?)Snapshot();
        _document = _document with { CanvasStyle = updated };
        if (before is { } snapshot)
        {
            RecordUndo(snapshot, false);
        }

        QueuePreviewRender(before.HasValue);
        _canvas.Invalidate();
    }

    /// <summary>
    /// Applies an inspector change to one layer, read afresh from the document by id so a stale
    /// reference from before an earlier edit is never written back. Undo follows the same rule
    /// as <see cref="ApplyInspectorCanvas"/>.
    /// </summary>
    private void ApplyInspectorObject(AnnotationObject selected, Func<AnnotationObject, AnnotationObject> update)
    {
        var current = _document.Objects.FirstOrDefault(item => item.Id == selected.Id);
        if (current is null)
        {
            return;
        }

        var updated = update(current);
        if (Equals(updated, current))
        {
            return;
        }

        var before = _inspectorEditBefore.HasValue ? null : (EditorSnapshot?)Snapshot();
        ReplaceObject(updated, syncInspector: false);
        if (before is { } snapshot)
        {
            RecordUndo(snapshot, false);
        }

        InvalidateAnnotationTransition(current, updated);
        RefreshLayersPanel(false);
        QueuePreviewRender(before.HasValue);
    }
}
