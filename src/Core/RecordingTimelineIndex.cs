/*
 * Builds a read-only lookup over a recording's video clips and the transitions between them.
 * Create normalizes the clips against the source duration, gives them unique Ids and sorts them.
 * It then links each clip to a previous and a next clip, either by touching start and end times or
 * by an explicit Id order. From those links it maps every boundary a caller may name (the primary
 * entrance, and each clip's entrance and exit) to one resolved boundary, so a clip's exit and its
 * successor's entrance share a key. WithTransitions returns a new index that shares that clip data
 * and attaches transitions moved onto resolved boundaries, at most one per boundary; queries pass
 * through both maps.
 */
using System.Runtime.CompilerServices;

namespace GaldaVio.Core;

internal sealed class RecordingTimelineIndex
{
    /// <summary>
    /// Clips ordered by start, then exclusive end, then Id; _clipIndices holds positions into this
    /// array.
    /// </summary>
    private readonly RecordingVideoClip[] _sortedClips;
    /// <summary>
    /// Playback order: the caller's order with leftover clips appended, or the sorted clips when no
    /// order was given.
    /// </summary>
    private readonly RecordingVideoClip[] _sequencedClips;
    private readonly Dictionary<Guid, int> _clipIndices;
    /// <summary>
    /// Maps every key a caller may ask for to its resolved boundary; an exit with a successor maps
    /// to the successor's entrance.
    /// </summary>
    private readonly Dictionary<RecordingTransitionBoundaryKey, RecordingResolvedTransitionBoundary> _requestedBoundaries;
    /// <summary>
    /// Each distinct resolved boundary once, in sequence order, starting with the primary entrance.
    /// </summary>
    private readonly RecordingResolvedTransitionBoundary[] _canonicalBoundaries;
    private readonly RecordingTransitionEdit[] _transitions;
    private readonly Dictionary<Guid, RecordingTransitionEdit> _transitionsById;
    /// <summary>
    /// Keyed by the resolved boundary's kind and target, so a request for either alias finds the
    /// same transition.
    /// </summary>
    private readonly Dictionary<RecordingTransitionBoundaryKey, RecordingTransitionEdit> _transitionsByBoundary;

    private RecordingTimelineIndex(
        RecordingVideoClip[] sortedClips,
        RecordingVideoClip[] sequencedClips,
        Dictionary<Guid, int> clipIndices,
        Dictionary<RecordingTransitionBoundaryKey, RecordingResolvedTransitionBoundary> requestedBoundaries,
        RecordingResolvedTransitionBoundary[] canonicalBoundaries,
        RecordingTransitionEdit[]? transitions = null,
        Dictionary<Guid, RecordingTransitionEdit>? transitionsById = null,
        Dictionary<RecordingTransitionBoundaryKey, RecordingTransitionEdit>? transitionsByBoundary = null)
    {
        _sortedClips = sortedClips;
        _sequencedClips = sequencedClips;
        _clipIndices = clipIndices;
        _requestedBoundaries = requestedBoundaries;
        _canonicalBoundaries = canonicalBoundaries;
        // Create omits the transition arguments, so a fresh index starts with no transitions and
        // empty lookups instead of nulls.
        _transitions = transitions ?? Array.Empty<RecordingTransitionEdit>();
        _transitionsById = transitionsById ?? new Dictionary<Guid, RecordingTransitionEdit>();
        _transitionsByBoundary = transitionsByBoundary ?? new Dictionary<RecordingTransitionBoundaryKey, RecordingTransitionEdit>();
    }

    /// <summary>
    /// Built with a one-unit duration and no clips, so it has no boundaries and every lookup fails.
    /// </summary>
    public static RecordingTimelineIndex Empty { get; } = Create(1, Array.Empty<RecordingVideoClip>());

    public IReadOnlyList<RecordingVideoClip> SortedClips => _sortedClips;
    public IReadOnlyList<RecordingVideoClip> SequencedClips => _sequencedClips;
    public IReadOnlyList<RecordingResolvedTransitionBoundary> Boundaries => _canonicalBoundaries;
    public IReadOnlyList<RecordingTransitionEdit> Transitions => _transitions;

    public static RecordingTimelineIndex Create(
        long sourceDuration100Nanoseconds,
        IReadOnlyList<RecordingVideoClip> clips,
        IReadOnlyList<Guid>? order = null)
    {
        ArgumentNullException.ThrowIfNull(clips);
        // Clamps the source duration to at least one 100-nanosecond unit before it is passed to
        // each clip's Normalize.
        var duration = Math.Max(1, sourceDuration100Nanoseconds);
        var usedIds = new HashSet<Guid>();
        // Ids are made unique in input order before sorting, so the first clip with a given Id
        // keeps it and later copies get new Guids.
        var sortedClips = clips
            .Select(item => item.Normalize(duration))
            .Select(item => EnsureUniqueClipId(item, usedIds))
            .OrderBy(item => item.Start100Nanoseconds)
            .ThenBy(item => item.End100NanosecondsExclusive)
            .ThenBy(item => item.Id)
            .ToArray();

        var clipIndices = new Dictionary<Guid, int>(sortedClips.Length);
        for (var index = 0; index < sortedClips.Length; index++)
        {
            clipIndices[sortedClips[index].Id] = index;
        }

        // For each end time, the clip that should act as the outgoing side at that instant, and
        // for each start time the incoming one.
        var previousByEnd = new Dictionary<long, RecordingVideoClip>();
        var nextByStart = new Dictionary<long, RecordingVideoClip>();
        foreach (var clip in sortedClips)
        {
            // When several clips end at the same time, the one starting latest wins, then the
            // smaller Id: with [0,10) and [5,10), [5,10) becomes the predecessor of a clip
            // starting at 10.
            if (!previousByEnd.TryGetValue(clip.End100NanosecondsExclusive, out var currentPrevious)
                || IsPreferredOutgoingClip(clip, currentPrevious))
            {
                previousByEnd[clip.End100NanosecondsExclusive] = clip;
            }

            if (!nextByStart.TryGetValue(clip.Start100Nanoseconds, out var currentNext)
                || IsPreferredIncomingClip(clip, currentNext))
            {
                nextByStart[clip.Start100Nanoseconds] = clip;
            }
        }

        var sequencedClips = order is null ? sortedClips : Sequence(sortedClips, order);
        var previousOf = new Dictionary<Guid, RecordingVideoClip>(sortedClips.Length);
        var nextOf = new Dictionary<Guid, RecordingVideoClip>(sortedClips.Length);
        // Without an order, neighbours come from exact time contact: a clip's previous clip ends
        // where it starts, and its next clip starts where it ends.
        if (order is null)
        {
            foreach (var clip in sortedClips)
            {
                if (previousByEnd.TryGetValue(clip.Start100Nanoseconds, out var previous))
                {
                    previousOf[clip.Id] = previous;
                }

                if (nextByStart.TryGetValue(clip.End100NanosecondsExclusive, out var next))
                {
                    nextOf[clip.Id] = next;
                }
            }
        }
        else
        {
            // With an order, neighbours are simply adjacent entries in the sequence, whether or
            // not their times touch.
            for (var index = 1; index < sequencedClips.Length; index++)
            {
                previousOf[sequencedClips[index].Id] = sequencedClips[index - 1];
                nextOf[sequencedClips[index - 1].Id] = sequencedClips[index];
            }
        }

        // Both builders get the sequenced clips, so the primary entrance and the canonical listing
        // follow playback order rather than time order.
        var requestedBoundaries = BuildRequestedBoundaries(sequencedClips, previousOf, nextOf);
        var canonicalBoundaries = BuildCanonicalBoundaries(sequencedClips, requestedBoundaries);
        return new RecordingTimelineIndex(
            sortedClips,
            sequencedClips,
            clipIndices,
            requestedBoundaries,
            canonicalBoundaries);
    }

    public RecordingTimelineIndex WithTransitions(IReadOnlyList<RecordingTransitionEdit> transitions)
    {
        ArgumentNullException.ThrowIfNull(transitions);
        var usedIds = new HashSet<Guid>();
        // Each edit keeps its input index so that ties between edits on one boundary can be
        // settled by input position.
        var normalized = transitions
            .Select((item, index) => new { Edit = item, Index = index })
            .Where(item => RecordingTransitionEdit.IsSupported(item.Edit))
            .Select(item => new { Item = item, Normalized = item.Edit.Normalize() })
            .Select(item => new { item.Item, Normalized = NormalizeTransitionBoundary(item.Normalized) })
            .Where(item => item.Normalized is not null)
            .Select(item => new { item.Item, Normalized = EnsureUniqueTransitionId(item.Normalized!, usedIds) })
            .Select(item => new
            {
                item.Normalized,
                item.Item.Index,
                BoundaryKey = new RecordingTransitionBoundaryKey(
                    item.Normalized.BoundaryKind,
                    item.Normalized.TargetClipId)
            })
            .GroupBy(item => item.BoundaryKey)
            .Select(group => group
                .OrderBy(item => item.Index)
                .Last())
            .OrderBy(item => item.Index)
            .Select(item => item.Normalized)
            .ToArray();
        var transitionsById = new Dictionary<Guid, RecordingTransitionEdit>(normalized.Length);
        var transitionsByBoundary = new Dictionary<RecordingTransitionBoundaryKey, RecordingTransitionEdit>(normalized.Length);

        foreach (var transition in normalized)
        {
            transitionsById[transition.Id] = transition;
            transitionsByBoundary[new RecordingTransitionBoundaryKey(
                transition.BoundaryKind,
                transition.TargetClipId)] = transition;
        }

        // The clip arrays and boundary maps are passed by reference, so the new index shares them
        // with this one.
        return new RecordingTimelineIndex(
            _sortedClips,
            _sequencedClips,
            _clipIndices,
            _requestedBoundaries,
            _canonicalBoundaries,
            normalized,
            transitionsById,
            transitionsByBoundary);
    }

    public bool ContainsClip(Guid clipId)
    {
        // Guid.Empty is never treated as a clip Id, even if a dictionary key happens to equal it.
        return clipId != Guid.Empty && _clipIndices.ContainsKey(clipId);
    }

    public bool TryGetClip(Guid clipId, out RecordingVideoClip clip)
    {
        if (clipId != Guid.Empty && _clipIndices.TryGetValue(clipId, out var index))
        {
            // _clipIndices stores positions in _sortedClips, so the clip is read from the sorted
            // array, not the sequence.
            clip = _sortedClips[index];
            return true;
        }

        clip = null!;
        return false;
    }

    public bool TryGetPreviousTouchingClip(Guid clipId, out RecordingVideoClip clip)
    {
        // Reads the outgoing side of the clip's entrance boundary; with an explicit order this is
        // the preceding clip in the sequence, which need not touch in time.
        if (TryResolveBoundary(RecordingTransitionBoundaryKind.VideoClipEntrance, clipId, out var boundary)
            && boundary.OutgoingClipId is { } previousId)
        {
            return TryGetClip(previousId, out clip);
        }

        clip = null!;
        return false;
    }

    public bool TryGetNextTouchingClip(Guid clipId, out RecordingVideoClip clip)
    {
        // Reads the incoming side of the clip's exit, which, when a successor exists, is the
        // successor's entrance boundary.
        if (TryResolveBoundary(RecordingTransitionBoundaryKind.VideoClipExit, clipId, out var boundary)
            && boundary.IncomingClipId is { } nextId)
        {
            return TryGetClip(nextId, out clip);
        }

        clip = null!;
        return false;
    }

    public bool ContainsTransition(Guid transitionId)
    {
        return transitionId != Guid.Empty && _transitionsById.ContainsKey(transitionId);
    }

    public bool TryGetTransition(Guid transitionId, out RecordingTransitionEdit transition)
    {
        // Unlike ContainsTransition, this does not reject Guid.Empty before the lookup.
        return _transitionsById.TryGetValue(transitionId, out transition!);
    }

    /// <summary>
    /// Resolves an edit's own kind and target to the boundary it would attach to; unsupported edits
    /// resolve to nothing.
    /// </summary>
    public bool TryResolveBoundary(RecordingTransitionEdit transition, out RecordingResolvedTransitionBoundary boundary)
    {
        ArgumentNullException.ThrowIfNull(transition);
        if (!RecordingTransitionEdit.IsSupported(transition))
        {
            boundary = default!;
            return false;
        }

        var normalized = transition.Normalize();
        return TryResolveBoundary(normalized.BoundaryKind, normalized.TargetClipId, out boundary);
    }

    public bool TryResolveBoundary(
        RecordingTransitionBoundaryKind boundaryKind,
        Guid? targetClipId,
        out RecordingResolvedTransitionBoundary boundary)
    {
        // The primary entrance has a single entry keyed with a null target, so any supplied target
        // is ignored.
        if (boundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
        {
            return _requestedBoundaries.TryGetValue(
                new RecordingTransitionBoundaryKey(boundaryKind, null),
                out boundary);
        }

        // Clip boundaries need a real target Id; null or Guid.Empty fails instead of throwing.
        if (!targetClipId.HasValue || targetClipId.Value == Guid.Empty)
        {
            boundary = default!;
            return false;
        }

        return _requestedBoundaries.TryGetValue(
            new RecordingTransitionBoundaryKey(boundaryKind, targetClipId.Value),
            out boundary);
    }

    public RecordingTransitionEdit? ResolveTransitionAtBoundary(
        RecordingTransitionBoundaryKind boundaryKind,
        Guid? targetClipId)
    {
        if (!TryResolveBoundary(boundaryKind, targetClipId, out var boundary))
        {
            return null;
        }

        // Looks up by the resolved boundary's key, matching how WithTransitions stored the edits.
        return _transitionsByBoundary.TryGetValue(
            BoundaryKey(boundary),
            out var transition)
            ? transition
            : null;
    }

    private RecordingTransitionEdit? NormalizeTransitionBoundary(RecordingTransitionEdit transition)
    {
        if (!TryResolveBoundary(transition.BoundaryKind, transition.TargetClipId, out var boundary))
        {
            return null;
        }

        // Moves the edit onto the resolved kind and target and caps its duration at the boundary's
        // maximum, which the builders set to the incoming clip's length, or the clip's own length
        // at a final exit.
        return transition with
        {
            BoundaryKind = boundary.BoundaryKind,
            TargetClipId = boundary.TargetClipId,
            Duration100Nanoseconds = Math.Min(
                transition.Duration100Nanoseconds,
                boundary.MaximumDuration100Nanoseconds)
        };
    }

    private static RecordingVideoClip[] Sequence(
        RecordingVideoClip[] sortedClips,
        IReadOnlyList<Guid> order)
    {
        // Sorted clips already have unique Ids after Create, so ToDictionary cannot hit a
        // duplicate key here.
        var byId = sortedClips.ToDictionary(clip => clip.Id);
        var used = new HashSet<Guid>();
        var sequenced = new List<RecordingVideoClip>(sortedClips.Length);
        foreach (var id in order)
        {
            // Order Ids that are unknown or repeated are skipped; only the first occurrence of
            // each clip counts.
            if (byId.TryGetValue(id, out var clip) && used.Add(id))
            {
                sequenced.Add(clip);
            }
        }

        // Clips missing from the order follow in sorted order; used.Add skips those already
        // placed.
        sequenced.AddRange(sortedClips.Where(clip => used.Add(clip.Id)));
        return sequenced.ToArray();
    }

    private static Dictionary<RecordingTransitionBoundaryKey, RecordingResolvedTransitionBoundary> BuildRequestedBoundaries(
        IReadOnlyList<RecordingVideoClip> sortedClips,
        Dictionary<Guid, RecordingVideoClip> previousOf,
        Dictionary<Guid, RecordingVideoClip> nextOf)
    {
        // Capacity covers one primary entrance plus an entrance and an exit per clip; checked
        // raises OverflowException instead of wrapping.
        var boundaries = new Dictionary<RecordingTransitionBoundaryKey, RecordingResolvedTransitionBoundary>(
            checked(sortedClips.Count * 2 + 1));
        if (sortedClips.Count == 0)
        {
            return boundaries;
        }

        // The primary entrance always opens into the first clip of the sequence, at that clip's
        // start.
        var firstClip = sortedClips[0];
        boundaries[new RecordingTransitionBoundaryKey(
            RecordingTransitionBoundaryKind.PrimaryVideoEntrance,
            null)] = new RecordingResolvedTransitionBoundary(
            RecordingTransitionBoundaryKind.PrimaryVideoEntrance,
            null,
            null,
            firstClip.Id,
            firstClip.Start100Nanoseconds,
            ClipDuration(firstClip));

        foreach (var clip in sortedClips)
        {
            previousOf.TryGetValue(clip.Id, out var previous);
            // A clip with no next clip keeps a real exit boundary; one with a successor has its
            // exit aliased to the successor's entrance.
            RecordingVideoClip? next = nextOf.TryGetValue(clip.Id, out var structuralNext) ? structuralNext : null;
            boundaries[new RecordingTransitionBoundaryKey(
                RecordingTransitionBoundaryKind.VideoClipEntrance,
                clip.Id)] = new RecordingResolvedTransitionBoundary(
                RecordingTransitionBoundaryKind.VideoClipEntrance,
                clip.Id,
                previous?.Id,
                clip.Id,
                clip.Start100Nanoseconds,
                ClipDuration(clip));

            if (next is not null)
            {
                // Stored under the clip's exit key but built as the next clip's entrance, with
                // this clip as the outgoing side.
                boundaries[new RecordingTransitionBoundaryKey(
                    RecordingTransitionBoundaryKind.VideoClipExit,
                    clip.Id)] = new RecordingResolvedTransitionBoundary(
                    RecordingTransitionBoundaryKind.VideoClipEntrance,
                    next.Id,
                    clip.Id,
                    next.Id,
                    next.Start100Nanoseconds,
                    ClipDuration(next));
            }
            else
            {
                // A final exit has no incoming clip and sits at the clip's exclusive end.
                boundaries[new RecordingTransitionBoundaryKey(
                    RecordingTransitionBoundaryKind.VideoClipExit,
                    clip.Id)] = new RecordingResolvedTransitionBoundary(
                    RecordingTransitionBoundaryKind.VideoClipExit,
                    clip.Id,
                    clip.Id,
                    null,
                    clip.End100NanosecondsExclusive,
                    ClipDuration(clip));
            }
        }

        return boundaries;
    }

    /// <summary>
    /// For A [0,10) and B [10,20) in time order this yields four boundaries: primary, A entrance, B
    /// entrance (reached through A's exit) and B exit; B's own entrance key is skipped as a
    /// duplicate.
    /// </summary>
    private static RecordingResolvedTransitionBoundary[] BuildCanonicalBoundaries(
        IReadOnlyList<RecordingVideoClip> clips,
        IReadOnlyDictionary<RecordingTransitionBoundaryKey, RecordingResolvedTransitionBoundary> requestedBoundaries)
    {
        if (clips.Count == 0)
        {
            return Array.Empty<RecordingResolvedTransitionBoundary>();
        }

        var boundaries = new List<RecordingResolvedTransitionBoundary>(checked(clips.Count * 2 + 1));
        var usedKeys = new HashSet<RecordingTransitionBoundaryKey>();
        AddBoundary(new RecordingTransitionBoundaryKey(RecordingTransitionBoundaryKind.PrimaryVideoEntrance, null));
        foreach (var clip in clips)
        {
            AddBoundary(new RecordingTransitionBoundaryKey(
                RecordingTransitionBoundaryKind.VideoClipEntrance,
                clip.Id));
            AddBoundary(new RecordingTransitionBoundaryKey(
                RecordingTransitionBoundaryKind.VideoClipExit,
                clip.Id));
        }

        return boundaries.ToArray();

        void AddBoundary(RecordingTransitionBoundaryKey requestedKey)
        {
            if (!requestedBoundaries.TryGetValue(requestedKey, out var boundary))
            {
                return;
            }

            // Deduplicates by the resolved key, not the requested one, so aliases collapse to
            // their first occurrence.
            var boundaryKey = BoundaryKey(boundary);
            if (!usedKeys.Add(boundaryKey))
            {
                return;
            }

            boundaries.Add(boundary);
        }
    }

    private static RecordingTransitionBoundaryKey BoundaryKey(RecordingResolvedTransitionBoundary boundary)
    {
        return new RecordingTransitionBoundaryKey(boundary.BoundaryKind, boundary.TargetClipId);
    }

    private static RecordingVideoClip EnsureUniqueClipId(RecordingVideoClip clip, HashSet<Guid> usedIds)
    {
        if (usedIds.Add(clip.Id))
        {
            return clip;
        }

        // A duplicate gets a fresh Guid, which is recorded so later duplicates are checked against
        // it too.
        clip = clip with { Id = Guid.NewGuid() };
        usedIds.Add(clip.Id);
        return clip;
    }

    private static RecordingTransitionEdit EnsureUniqueTransitionId(RecordingTransitionEdit transition, HashSet<Guid> usedIds)
    {
        if (usedIds.Add(transition.Id))
        {
            return transition;
        }

        transition = transition with { Id = Guid.NewGuid() };
        usedIds.Add(transition.Id);
        return transition;
    }

    /// <summary>
    /// Among clips ending at the same time, prefers the one starting later, then the smaller Id by
    /// Guid.CompareTo.
    /// </summary>
    private static bool IsPreferredOutgoingClip(RecordingVideoClip candidate, RecordingVideoClip current)
    {
        if (candidate.Start100Nanoseconds > current.Start100Nanoseconds)
        {
            return true;
        }

        return candidate.Start100Nanoseconds == current.Start100Nanoseconds
            && candidate.Id.CompareTo(current.Id) < 0;
    }

    /// <summary>
    /// Among clips starting at the same time, prefers the one ending earlier, then the smaller Id.
    /// </summary>
    private static bool IsPreferredIncomingClip(RecordingVideoClip candidate, RecordingVideoClip current)
    {
        if (candidate.End100NanosecondsExclusive < current.End100NanosecondsExclusive)
        {
            return true;
        }

        return candidate.End100NanosecondsExclusive == current.End100NanosecondsExclusive
            && candidate.Id.CompareTo(current.Id) < 0;
    }

    private static long ClipDuration(RecordingVideoClip clip)
    {
        // Clamped so that an end before the start yields zero rather than a negative duration.
        return Math.Max(0, clip.End100NanosecondsExclusive - clip.Start100Nanoseconds);
    }

    /// <summary>
    /// Value-equal key; the primary entrance uses a null target, while clip boundaries carry the
    /// clip Id.
    /// </summary>
    private readonly record struct RecordingTransitionBoundaryKey(
        RecordingTransitionBoundaryKind BoundaryKind,
        Guid? TargetClipId);
}
