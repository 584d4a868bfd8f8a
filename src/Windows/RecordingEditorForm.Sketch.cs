using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
	private sealed partial record SketchRow
	{
	}
}
