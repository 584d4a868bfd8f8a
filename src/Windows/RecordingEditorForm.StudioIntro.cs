using System.Numerics;
using System.Text.Json;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
	/// <summary>
	/// Input controls for one intro title card, covering its text, keyword pick, font, size,
	/// animation and the total, entrance, hold and exit durations.
	/// </summary>
	private sealed partial record StudioIntroEditors(
		ModernTextField Headline,
		ModernTextField Subtitle,
		ModernTextField Kicker,
		ModernTextField KeywordSelection,
		ModernNumberBox KeywordOccurrence,
		ModernChoice FontFamily,
		ModernNumberBox TextSize,
		ModernNumberBox Duration,
		ModernNumberBox EntranceDuration,
		ModernNumberBox HoldDuration,
		ModernNumberBox ExitDuration,
		ModernChoice Animation);
}
