/*
 * Describes one requested action as an immutable record: a kind plus optional parameters that only
 * some kinds use, left null or zero when unset.
 */
namespace GaldaVio.Core;

internal sealed record CaptureIntent(
	CaptureIntentKind Kind,
	PostCaptureAction? Action = null,
	int TimerSeconds = 0,
	WindowCaptureOptions? WindowOptions = null,
	int? DisplayIndex = null,
	DesktopPhysicalRect? Region = null,
	string? FilePath = null,
	string? SettingsSection = null,
	string? DesktopIconAction = null,
	OcrTextMode? OcrMode = null,
	string? OcrLanguage = null,
	bool? OcrPreview = null,
	StitchDirection? ScrollingDirection = null,
	bool? ScrollingAuto = null,
	RecordingSourceKind? RecordingSourceKind = null)
{
	/// <summary>
	/// Set through an object initializer rather than the constructor.
	/// </summary>
	public WindowDescriptor? KnownWindow { get; init; }
	/// <summary>
	/// True only for the six capture kinds; None and any other kind give false.
	/// </summary>
	public bool IsCapture => Kind is CaptureIntentKind.CaptureFullscreen or
		CaptureIntentKind.CaptureAllDisplays or
		CaptureIntentKind.CaptureArea or
		CaptureIntentKind.CapturePreviousArea or
		CaptureIntentKind.CaptureWindow or
		CaptureIntentKind.CaptureScrolling;
}
