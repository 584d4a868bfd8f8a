/*
 * Pairs an accepted flag, an intent and a message for one parse outcome.
 */
namespace GaldaVio.Core;

internal sealed record IntentParseResult(bool Accepted, CaptureIntent Intent, string Message)
{
	public static IntentParseResult Accept(CaptureIntent intent) => new(true, intent, string.Empty);

	/// <summary>
	/// Rejections carry a None-kind placeholder intent rather than null.
	/// </summary>
	public static IntentParseResult Reject(string message) => new(
		false,
		new CaptureIntent(CaptureIntentKind.None),
		message);
}
