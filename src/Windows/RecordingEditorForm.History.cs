/*
 * Defines an immutable record capturing the editor's edit state, selection, project timestamp,
 * zoom-focus editing flags and an edit revision.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
	private sealed record RecordingEditHistorySnapshot(
		RecordingEditState State,
		RecordingEditorSelection? Selection,
		long ProjectTimestamp100Nanoseconds,
		bool EditingZoomFocus,
		bool PreviewZoomDuringFocusEdit,
		long EditRevision);
}
