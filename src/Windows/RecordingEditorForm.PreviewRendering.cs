/*
 * Supplies preview zoom transforms by timestamp. A context wraps an optional evaluator and render
 * session. Without an evaluator it returns an identity transform centred on the frame. Otherwise
 * it keeps the two most recently evaluated timestamps so repeated lookups skip re-evaluation. A
 * cache-entry record pairs an evaluator with the keyframes, clips, reset timestamps, size and
 * flags it belongs to.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;
using SkiaSharp;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
	private sealed record StudioCameraEvaluatorCacheEntry(
		IReadOnlyList<RecordingCameraKeyframe> Keyframes,
		IReadOnlyList<RecordingVideoClip> VideoClips,
		IReadOnlyList<long> TemporalHistoryResetTimestamps100Nanoseconds,
		int Width,
		int Height,
		bool SuppressContentZoom,
		bool OnDevice,
		RecordingZoomTransformEvaluator Evaluator);

	private sealed class StudioPreviewCameraContext
	{
		private readonly int _width;
		private readonly int _height;
		private RecordingZoomTransform _firstTransform;
		private RecordingZoomTransform _secondTransform;

		public StudioPreviewCameraContext(RecordingZoomTransformEvaluator? evaluator, int width, int height)
			: this(evaluator, width, height, renderSession: null)
		{
		}

		/// <summary>
		/// Both start at long.MinValue so that no ordinary timestamp matches an empty slot before
		/// the first evaluation.
		/// </summary>
		private long _firstTimestamp = long.MinValue;
		private long _secondTimestamp = long.MinValue;

		public StudioPreviewCameraContext(
			RecordingZoomTransformEvaluator? evaluator,
			int width,
			int height,
			RecordingCompositionRenderSession? renderSession)
		{
			Evaluator = evaluator;
			_width = width;
			_height = height;
			RenderSession = renderSession;
		}

		public RecordingZoomTransformEvaluator? Evaluator { get; }

		public RecordingCompositionRenderSession? RenderSession { get; }

		public bool StreakSourceMotion { get; init; }

		public RecordingZoomTransform Evaluate(long timestamp100Nanoseconds)
		{
			if (Evaluator is null)
			{
				// Zoom is 1.0 centred on the frame, so 1920x1080 gives (960, 540); nothing is
				// cached on this path.
				return IdentityTransform();
			}

			if (_firstTimestamp == timestamp100Nanoseconds)
			{
				return _firstTransform;
			}

			if (_secondTimestamp == timestamp100Nanoseconds)
			{
				return _secondTransform;
			}

			// On a miss, the newest entry moves to slot two and the older one is dropped. Querying
			// A, B, A finds A in slot two; C then evicts A, because hits do not reorder the slots.
			RecordingZoomTransform transform = Evaluator.Evaluate(timestamp100Nanoseconds);
			_secondTimestamp = _firstTimestamp;
			_secondTransform = _firstTransform;
			_firstTimestamp = timestamp100Nanoseconds;
			_firstTransform = transform;
			return transform;
		}

		private RecordingZoomTransform IdentityTransform() =>
			new(1.0, _width / 2.0, _height / 2.0);
	}
}
