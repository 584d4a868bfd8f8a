using GaldaVio.Core;

namespace GaldaVio.Imaging;
internal sealed class RecordingWebcamPlacementPlan(
	(double X, double Y)[] corners,
	int start,
	RecordingWebcamPlacementPlan.Move[] moves,
	(long SourceStart, long SourceEnd, long PlayStart)[] clips)
{
	/// <summary>
	/// Durations are in 100-nanosecond ticks: 0.5 s glide, 2 s hold.
	/// </summary>
	public const long Glide = 5_000_000;
	public const long MinimumHold = 20_000_000;
	private readonly (double X, double Y)[] _corners = corners;
	private readonly int _start = start;
	private readonly Move[] _moves = moves;
	private readonly (long SourceStart, long SourceEnd, long PlayStart)[] _clips = clips;

	public IReadOnlyList<Move> Moves => _moves;
	public int StartCorner => _start;

	internal readonly record struct Move(long PlayStart, int From, int To)
	{
		/// <summary>
		/// Fades when the move changes both row and column, i.e. a diagonal; corners are indexed
		/// with 0 and 1 sharing one axis and 0 and 2 the other.
		/// </summary>
		public bool Fades => (From is 0 or 2) != (To is 0 or 2) && (From is 0 or 1) != (To is 0 or 1);
	}

	public (double X, double Y, double Opacity) PlaceAt(long sourceTime)
	{
		(double x, double y) = _corners[_start];
		if (_moves.Length == 0 || PlayTime(sourceTime) is not { } play)
			return (x, y, 1);
		int i = LastMoveAt(play);
		if (i < 0)
			return (x, y, 1);
		Move move = _moves[i];
		double t = (play - move.PlayStart) / (double)Glide;
		(double toX, double toY) = _corners[move.To];
		if (t >= 1)
			return (toX, toY, 1);
		if (move.Fades)
		{
			(double fromX, double fromY) = _corners[t < 0.5 ? move.From : move.To];
			// Each half of a fade is stretched to a full 0..1 ease: at t = 0.25, raw is 0.5; at t
			// = 0.75, raw is 0.5 again.
			double raw = t < 0.5 ? t * 2 : t * 2 - 1;
			double eased = Ease(raw);
			return (fromX, fromY, t < 0.5 ? 1 - eased : eased);
		}
		double gone = Ease(t);
		(double originX, double originY) = _corners[move.From];
		return (originX + (toX - originX) * gone, originY + (toY - originY) * gone, 1);
	}

	public IEnumerable<(long Start, long End, int Corner, bool Push)> Stretches(
		IReadOnlyList<RecordingWebcamCornerPin> pins)
	{
		foreach ((long s, long e, int c) in CornerStretches())
		{
			long cursor = s;
			foreach (RecordingWebcamCornerPin pin in pins)
			{
				// Pins must be sorted by start and not overlap, or the break below skips later
				// pins.
				if (pin.End100Nanoseconds <= cursor) continue;
				if (pin.Start100Nanoseconds >= e) break;
				if (pin.Start100Nanoseconds > cursor)
					yield return (cursor, pin.Start100Nanoseconds, c, false);
				long to = Math.Min(e, pin.End100Nanoseconds);
				yield return (Math.Max(cursor, pin.Start100Nanoseconds), to, c, true);
				cursor = to;
			}
			if (cursor < e) yield return (cursor, e, c, false);
		}
	}

	// Where the camera rests at each source moment, by timeline rule: the placement sat
	// in the start corner until the first move passed the middle of its glide, then in
	// the glide's destination until the next move passed the middle of its own glide.
	// Gaps belong to the corner resting before them — a stretch must not borrow its lead-in's.
	private IEnumerable<(long Start, long End, int Corner)> CornerStretches()
	{
		foreach ((long sourceStart, long sourceEnd, long playStart) in _clips)
		{
			long playEnd = playStart + sourceEnd - sourceStart;
			// The minus one makes a move whose handover falls exactly on the clip start count as
			// the next move, not the last, so it still yields its boundary.
			int last = LastMoveAt(playStart + Glide / 2 - 1);
			int from = last < 0 ? _start : _moves[last].To;
			long cursor = playStart;
			for (int next = last + 1; next < _moves.Length; next++)
			{
				// With Glide of 5,000,000 ticks, the handover falls 2,500,000 after the move
				// starts, where a fade turns around.
				long handover = _moves[next].PlayStart + Glide / 2;
				if (handover >= playEnd) break;
				if (handover > cursor)
					yield return (sourceStart + cursor - playStart,
						sourceStart + handover - playStart, from);
				// Handovers can land before the clip's play start; the cursor never moves
				// backwards.
				cursor = Math.Max(cursor, handover);
				from = _moves[next].To;
			}
			if (playEnd > cursor)
				yield return (sourceStart + cursor - playStart, sourceEnd, from);
		}
	}

	// Index of the last move at or before `play`, -1 if none: upper bound over the starts.
	private int LastMoveAt(long play)
	{
		int low = 0, high = _moves.Length;
		while (low < high)
		{
			// Unsigned shift keeps the midpoint correct even if low + high overflows int.
			int mid = low + high >>> 1;
			if (_moves[mid].PlayStart <= play) low = mid + 1;
			else high = mid;
		}
		return low - 1;
	}

	private static double Ease(double t) => t < 0.5
		? 4 * t * t * t
		: 1 - Math.Pow(-2 * t + 2, 3) / 2;

	private long? PlayTime(long sourceTime)
	{
		foreach ((long sourceStart, long sourceEnd, long playStart) in _clips)
			if (sourceTime >= sourceStart && sourceTime < sourceEnd)
				return playStart + sourceTime - sourceStart;
		return null;
	}
}
