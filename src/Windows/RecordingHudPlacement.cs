/*
 * Chooses where to put a HUD rectangle of a given size next to a recording rectangle, preferring
 * spots outside the recording within a list of working areas. Calculate validates its inputs, then
 * asks TryPlaceOutside about the first working area alone and, only if that finds nothing, about
 * all remaining areas together. Each pass shrinks an area to its safe region with GetSafeArea and
 * collects up to four side candidates through the Add*Candidate helpers. When no outside spot
 * fits, PlaceInside picks the inset position in the first area that overlaps the recording least.
 */
using System.Drawing;

namespace GaldaVio.Windows;

internal readonly record struct RecordingHudPlacementResult(
    Rectangle Bounds,
    RecordingHudPlacementSide Side,
    Rectangle WorkingArea,
    bool IsOutsideRecording);

internal static class RecordingHudPlacement
{
    /// <summary>
    /// Space kept between the HUD and the recording edge it sits beside; an outside candidate that
    /// can't keep at least this gap is rejected.
    /// </summary>
    internal const int Gap = 12;
    /// <summary>
    /// Inset from working-area edges, applied on each axis only when the area can hold the HUD plus
    /// both margins.
    /// </summary>
    internal const int WorkingAreaMargin = 12;

    public static RecordingHudPlacementResult Calculate(
        Rectangle recordingBounds,
        Size hudSize,
        IReadOnlyList<Rectangle> workingAreas)
    {
        if (recordingBounds.Width <= 0 || recordingBounds.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(recordingBounds));
        }

        if (hudSize.Width <= 0 || hudSize.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(hudSize));
        }

        ArgumentNullException.ThrowIfNull(workingAreas);
        // Areas with no width or height are dropped; the first remaining area is tried first and
        // is also the one used for the inside placement.
        var usableAreas = workingAreas.Where(area => area.Width > 0 && area.Height > 0).ToArray();
        if (usableAreas.Length == 0)
        {
            // With no usable area left, a fixed rectangle at the origin is used so that
            // usableAreas[0] below always exists.
            usableAreas = [new Rectangle(0, 0, 1280, 720)];
        }

        // Because the first area is tried alone, an outside spot there wins even if another area
        // has a closer one; the other areas compete only when it has none.
        if (TryPlaceOutside(
                recordingBounds,
                hudSize,
                usableAreas.AsSpan(0, 1),
                out var placement) ||
            TryPlaceOutside(
                recordingBounds,
                hudSize,
                usableAreas.AsSpan(1),
                out placement))
        {
            return placement;
        }

        return PlaceInside(recordingBounds, hudSize, usableAreas[0]);
    }

    private static bool TryPlaceOutside(
        Rectangle recordingBounds,
        Size hudSize,
        ReadOnlySpan<Rectangle> workingAreas,
        out RecordingHudPlacementResult placement)
    {
        var candidates = new List<Candidate>(checked(workingAreas.Length * 4));
        foreach (var workingArea in workingAreas)
        {
            var safeArea = GetSafeArea(workingArea, hudSize);
            // A safe region too small for the HUD adds no candidates for that area.
            if (safeArea.Width < hudSize.Width || safeArea.Height < hudSize.Height)
            {
                continue;
            }

            AddAboveCandidate(candidates, recordingBounds, hudSize, safeArea, workingArea);
            AddBelowCandidate(candidates, recordingBounds, hudSize, safeArea, workingArea);
            AddLeftCandidate(candidates, recordingBounds, hudSize, safeArea, workingArea);
            AddRightCandidate(candidates, recordingBounds, hudSize, safeArea, workingArea);
        }

        if (candidates.Count == 0)
        {
            placement = default!;
            return false;
        }

        // The nearest spot wins, then the one with more room between the HUD and the far safe
        // edge, then the fixed order Above, Below, Left, Right. Ties on distance are common: a
        // 40-high HUD above a recording whose top is 200 spans 148 to 188 and scores 12 squared,
        // 144, just as a spot Gap away on another side does.
        var selected = candidates
            .OrderBy(candidate => candidate.DistanceSquared)
            .ThenByDescending(candidate => candidate.OutwardSlack)
            .ThenBy(candidate => candidate.Priority)
            .First();
        placement = new RecordingHudPlacementResult(
            selected.Bounds,
            selected.Side,
            selected.WorkingArea,
            IsOutsideRecording: true);
        return true;
    }

    private static RecordingHudPlacementResult PlaceInside(
        Rectangle recordingBounds,
        Size hudSize,
        Rectangle workingArea)
    {
        var safeArea = GetSafeArea(workingArea, hudSize);
        // Furthest right and bottom origins that keep the HUD inside the safe area, never less
        // than its left or top edge even when the HUD is larger.
        int rightEdge = Math.Max(safeArea.Left, safeArea.Right - hudSize.Width);
        int bottomEdge = Math.Max(safeArea.Top, safeArea.Bottom - hudSize.Height);
        int centeredLeft = CenterAndClamp(recordingBounds.Left, recordingBounds.Width, hudSize.Width, safeArea.Left, safeArea.Right);
        int centeredTop = CenterAndClamp(recordingBounds.Top, recordingBounds.Height, hudSize.Height, safeArea.Top, safeArea.Bottom);
        var insetCandidates = new[]
        {
            new Point(centeredLeft, safeArea.Top),
            new Point(centeredLeft, bottomEdge),
            new Point(safeArea.Left, centeredTop),
            new Point(rightEdge, centeredTop)
        };

        var best = Rectangle.Empty;
        // Starting at long.MaxValue means the first spot is always taken; the strict comparison
        // keeps the earliest spot on ties, so top beats bottom, then left, then right.
        long bestOverlap = long.MaxValue;
        foreach (var origin in insetCandidates)
        {
            var bounds = new Rectangle(origin, hudSize);
            long overlap = IntersectionArea(bounds, recordingBounds);
            if (overlap >= bestOverlap)
            {
                continue;
            }

            best = bounds;
            bestOverlap = overlap;
        }

        return new RecordingHudPlacementResult(
            best,
            RecordingHudPlacementSide.SafeInset,
            workingArea,
            bestOverlap == 0);
    }

    private static void AddAboveCandidate(
        ICollection<Candidate> candidates,
        Rectangle recordingBounds,
        Size hudSize,
        Rectangle safeArea,
        Rectangle workingArea)
    {
        // When the recording lies below the safe area, Min pulls the HUD up to the safe bottom
        // edge, which keeps it above the recording but further than Gap away.
        int top = Math.Min(recordingBounds.Top - Gap - hudSize.Height, safeArea.Bottom - hudSize.Height);
        int left = CenterAndClamp(recordingBounds.Left, recordingBounds.Width, hudSize.Width, safeArea.Left, safeArea.Right);
        var bounds = new Rectangle(left, top, hudSize.Width, hudSize.Height);
        // Rejects spots that spill out of the safe area, e.g. a 40-high HUD above a recording
        // whose top is 30 would start at -22, above a safe top of 12.
        if (!safeArea.Contains(bounds) || bounds.Bottom > recordingBounds.Top - Gap)
        {
            return;
        }

        // Outward slack is the room left above the HUD up to the safe top.
        candidates.Add(CreateCandidate(bounds, RecordingHudPlacementSide.Above, workingArea, recordingBounds, bounds.Top - safeArea.Top, 0));
    }

    private static void AddBelowCandidate(
        ICollection<Candidate> candidates,
        Rectangle recordingBounds,
        Size hudSize,
        Rectangle safeArea,
        Rectangle workingArea)
    {
        // Mirror of the Above case: when the recording lies above the safe area, Max moves the HUD
        // down to the safe top.
        int top = Math.Max(recordingBounds.Bottom + Gap, safeArea.Top);
        int left = CenterAndClamp(recordingBounds.Left, recordingBounds.Width, hudSize.Width, safeArea.Left, safeArea.Right);
        var bounds = new Rectangle(left, top, hudSize.Width, hudSize.Height);
        if (!safeArea.Contains(bounds) || bounds.Top < recordingBounds.Bottom + Gap)
        {
            return;
        }

        candidates.Add(CreateCandidate(bounds, RecordingHudPlacementSide.Below, workingArea, recordingBounds, safeArea.Bottom - bounds.Bottom, 1));
    }

    private static void AddLeftCandidate(
        ICollection<Candidate> candidates,
        Rectangle recordingBounds,
        Size hudSize,
        Rectangle safeArea,
        Rectangle workingArea)
    {
        // Same rule as Above, applied horizontally: if the recording lies right of the safe area,
        // the HUD is pulled to the safe right edge.
        int left = Math.Min(recordingBounds.Left - Gap - hudSize.Width, safeArea.Right - hudSize.Width);
        int top = CenterAndClamp(recordingBounds.Top, recordingBounds.Height, hudSize.Height, safeArea.Top, safeArea.Bottom);
        var bounds = new Rectangle(left, top, hudSize.Width, hudSize.Height);
        if (!safeArea.Contains(bounds) || bounds.Right > recordingBounds.Left - Gap)
        {
            return;
        }

        candidates.Add(CreateCandidate(bounds, RecordingHudPlacementSide.Left, workingArea, recordingBounds, bounds.Left - safeArea.Left, 2));
    }

    private static void AddRightCandidate(
        ICollection<Candidate> candidates,
        Rectangle recordingBounds,
        Size hudSize,
        Rectangle safeArea,
        Rectangle workingArea)
    {
        int left = Math.Max(recordingBounds.Right + Gap, safeArea.Left);
        int top = CenterAndClamp(recordingBounds.Top, recordingBounds.Height, hudSize.Height, safeArea.Top, safeArea.Bottom);
        var bounds = new Rectangle(left, top, hudSize.Width, hudSize.Height);
        if (!safeArea.Contains(bounds) || bounds.Left < recordingBounds.Right + Gap)
        {
            return;
        }

        candidates.Add(CreateCandidate(bounds, RecordingHudPlacementSide.Right, workingArea, recordingBounds, safeArea.Right - bounds.Right, 3));
    }

    /// <summary>
    /// Ranking keys are computed once per candidate; slack is floored at zero.
    /// </summary>
    private static Candidate CreateCandidate(
        Rectangle bounds,
        RecordingHudPlacementSide side,
        Rectangle workingArea,
        Rectangle recordingBounds,
        int outwardSlack,
        int priority)
    {
        return new Candidate(
            bounds,
            side,
            workingArea,
            DistanceSquared(bounds, recordingBounds),
            Math.Max(0, outwardSlack),
            priority);
    }

    private static Rectangle GetSafeArea(Rectangle workingArea, Size hudSize)
    {
        // Example: a 100-wide area and an 80-wide HUD would need 104 for both margins, so no
        // horizontal inset is applied; a 200-wide area shrinks to 176.
        int horizontalInset = workingArea.Width >= hudSize.Width + (WorkingAreaMargin * 2)
            ? WorkingAreaMargin
            : 0;
        int verticalInset = workingArea.Height >= hudSize.Height + (WorkingAreaMargin * 2)
            ? WorkingAreaMargin
            : 0;

        return Rectangle.FromLTRB(
            workingArea.Left + horizontalInset,
            workingArea.Top + verticalInset,
            workingArea.Right - horizontalInset,
            workingArea.Bottom - verticalInset);
    }

    private static long IntersectionArea(Rectangle first, Rectangle second)
    {
        var intersection = Rectangle.Intersect(first, second);
        // Computed in long so the product of two large int sides fits; disjoint rectangles give 0.
        return intersection.Width <= 0 || intersection.Height <= 0
            ? 0
            : checked((long)intersection.Width * intersection.Height);
    }

    private static long DistanceSquared(Rectangle first, Rectangle second)
    {
        // Gap between the nearest edges on each axis, 0 when the rectangles overlap on that axis;
        // Right and Bottom are exclusive, so touching rectangles also give 0.
        int deltaX = first.Right < second.Left
            ? second.Left - first.Right
            : second.Right < first.Left
                ? first.Left - second.Right
                : 0;
        int deltaY = first.Bottom < second.Top
            ? second.Top - first.Bottom
            : second.Bottom < first.Top
                ? first.Top - second.Bottom
                : 0;

        checked
        {
            return ((long)deltaX * deltaX) + ((long)deltaY * deltaY);
        }
    }

    private static int CenterAndClamp(
        int sourceStart,
        int sourceLength,
        int targetLength,
        int minimum,
        int maximumExclusive)
    {
        // Centres the target over the source span, then clamps into the range minimum to
        // maximumExclusive minus targetLength. A 200 target over source 100..500 gives 200, but a
        // range ending at 350 clamps it to 150. Maximum never drops below minimum, so a target too
        // large to fit starts at minimum.
        int centered = sourceStart + ((sourceLength - targetLength) / 2);
        int maximum = Math.Max(minimum, maximumExclusive - targetLength);
        return Clamp(centered, minimum, maximum);
    }

    private static int Clamp(int value, int minimum, int maximum)
        => Math.Min(Math.Max(value, minimum), maximum);

    /// <summary>
    /// Ranking data for one outside spot, kept with the working area it came from so the result can
    /// report that area.
    /// </summary>
    private readonly record struct Candidate(
        Rectangle Bounds,
        RecordingHudPlacementSide Side,
        Rectangle WorkingArea,
        long DistanceSquared,
        int OutwardSlack,
        int Priority);
}
