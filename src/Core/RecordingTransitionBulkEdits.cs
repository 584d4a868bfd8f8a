/*
 * Applies one transition setting to every cut in an edit state, and finds the timeline window used
 * to preview a transition. Cuts are the resolved transition boundaries other than the primary
 * video entrance. A bulk edit keeps any entrance transition, replaces all other transitions with
 * copies of a template fitted to each cut's maximum length, and returns a new state through
 * WithTransitions. The preview range widens a boundary's source interval by a margin, clamps it to
 * the trimmed source and maps it to project time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaVio.Core;

internal static class RecordingTransitionBulkEdits
{
    public static IReadOnlyList<RecordingResolvedTransitionBoundary> ResolveCuts(
        this RecordingEditState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The entrance boundary is dropped, so only boundaries between clips count as cuts;
        // ToArray takes a snapshot of them.
        return state.ResolveTransitionBoundaries()
            .Where(boundary => boundary.BoundaryKind != RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
            .ToArray();
    }

    public static RecordingEditState WithTransitionAtAllCuts(
        this RecordingEditState state,
        RecordingTransitionEdit template)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(template);
        var boundaries = state.ResolveCuts();
        // With no cuts the state is returned unchanged, including any transitions it holds;
        // otherwise every non-entrance transition is replaced below.
        if (boundaries.Count == 0)
            return state;

        // Capacity covers one transition per cut plus a kept entrance transition.
        var updated = new List<RecordingTransitionEdit>(boundaries.Count + 1);
        updated.AddRange(state.Transitions.Where(item =>
            item.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance));
        foreach (var boundary in boundaries)
        {
            // Reusing the Id of a transition already at this boundary keeps its identity across
            // bulk edits; a new Guid is made only where none exists.
            var existing = state.ResolveTransitionAtBoundary(boundary.BoundaryKind, boundary.TargetClipId);
            // Duration is at least 1 and at most the cut's maximum: a template of 5,000,000
            // against a maximum of 3,000,000 gives 3,000,000, and a template of 0 gives 1.
            var maximum = Math.Max(1L, boundary.MaximumDuration100Nanoseconds);
            updated.Add((template with
            {
                Id = existing?.Id ?? Guid.NewGuid(),
                BoundaryKind = boundary.BoundaryKind,
                TargetClipId = boundary.TargetClipId,
                Duration100Nanoseconds = Math.Min(Math.Max(1L, template.Duration100Nanoseconds), maximum)
            }).Normalize());
        }

        return state.WithTransitions(updated);
    }

    public static RecordingEditState WithTransitionAtAllCuts(
        this RecordingEditState state,
        RecordingTransitionRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        // The draft is built from the first cut only and then used as the template for every cut,
        // with its duration reset to the recipe's so each cut is clamped from the same requested
        // length.
        var boundaries = state.ResolveCuts();
        return boundaries.Count == 0
            ? state
            : state.WithTransitionAtAllCuts(
                recipe.CreateDraft(boundaries[0]) with
                {
                    Duration100Nanoseconds = recipe.Duration100Nanoseconds
                });
    }

    public static RecordingEditState WithoutTransitions(this RecordingEditState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Avoids building a new state when there is nothing to remove.
        return state.Transitions.Count == 0
            ? state
            : state.WithTransitions(Array.Empty<RecordingTransitionEdit>());
    }
}

/// <summary>
/// A bounded timeline range that contains both sides of a transition with a small
/// editing margin.
/// </summary>
internal readonly record struct RecordingTransitionPreviewRange(long Start, long End)
{
    public static RecordingTransitionPreviewRange Resolve(
        RecordingEditState state,
        RecordingResolvedTransitionBoundary boundary,
        long duration100Nanoseconds)
    {
        // 2,400,000 units of 100 ns is 0.24 seconds on each side.
        const long margin = 2400000L;
        var project = state.ProjectTimeline;
        var sourceTrim = state.Trim.Normalize(state.Source.Duration100Nanoseconds);
        var sourceEnd = project.ProjectDurationForSourceRange(
            sourceTrim.Start100Nanoseconds,
            sourceTrim.End100NanosecondsExclusive);

        if (boundary.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
        {
            // For the entrance, the window runs from a margin before IntroDuration to a margin
            // after PreRollDuration, floored at 0 and capped at the trimmed source's project
            // length.
            return new RecordingTransitionPreviewRange(
                Math.Max(0L, project.IntroDuration - margin),
                Math.Min(sourceEnd, project.PreRollDuration + margin));
        }

        var duration = Math.Min(
            Math.Max(1L, duration100Nanoseconds),
            Math.Max(1L, boundary.MaximumDuration100Nanoseconds));
        var boundaryTime = boundary.SourceTimestamp100Nanoseconds;
        // A transition ending at the boundary covers [time − duration, time), otherwise [time,
        // time + duration). For example, time 10,000,000 and duration 5,000,000 ending there gives
        // 5,000,000 to 10,000,000, widened to 2,600,000 to 12,400,000.
        var sourceStart = boundary.TransitionEndsAtBoundary
            ? boundaryTime - duration
            : boundaryTime;
        var sourceEndForTransition = boundary.TransitionEndsAtBoundary
            ? boundaryTime
            : boundaryTime + duration;

        // Both ends are clamped to the trim range before conversion, so the window never extends
        // past the trimmed source.
        return new RecordingTransitionPreviewRange(
            project.SourceToProject(
                Math.Clamp(
                    sourceStart - margin,
                    sourceTrim.Start100Nanoseconds,
                    sourceTrim.End100NanosecondsExclusive),
                sourceTrim.Start100Nanoseconds),
            project.SourceToProject(
                Math.Clamp(
                    sourceEndForTransition + margin,
                    sourceTrim.Start100Nanoseconds,
                    sourceTrim.End100NanosecondsExclusive),
                sourceTrim.Start100Nanoseconds));
    }
}
