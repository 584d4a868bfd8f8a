/*
 * Identifies the selected editor item by its kind and its Guid.
 */
namespace GaldaVio.Windows;

internal readonly record struct RecordingEditorSelection(RecordingEditorSelectionKind Kind, Guid Id);
