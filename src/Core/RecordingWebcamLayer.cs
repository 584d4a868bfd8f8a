/*
 * An immutable record describing the webcam overlay on a recording: placement as fractions of the
 * frame, shape and styling, a colour look, and two source-time timelines of hidden ranges and
 * corner pins. Each editing method returns a modified copy through `with`, and every timeline edit
 * passes through NormalizeRanges or NormalizePins, so the stored lists stay sorted, start at or
 * after zero and never overlap. OpacityAt fades the camera around the hidden ranges, while
 * PinnedCorner and HiddenCoverage summarise how a selection of ranges is covered. Bounds turns the
 * fractional centre and size into a pixel rectangle, and AtCorner and CornerRadius build on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

internal sealed record RecordingWebcamLayer
{
    /// <summary>
    /// Upper bound that Normalize applies to BorderWidth.
    /// </summary>
    public const int MaximumBorderWidth = 24;
    /// <summary>
    /// Size is a fraction of the frame height, and Normalize keeps it between MinimumSize and
    /// MaximumSize.
    /// </summary>
    public const double MinimumSize = 0.08;
    public const double MaximumSize = 1.0;
    public const double MaximumZoom = 3.0;
    /// <summary>
    /// Counted in 100-nanosecond ticks, this is 0.2 seconds: the width of the fade on each side of
    /// a hidden range in OpacityAt.
    /// </summary>
    public const long FadeDuration100Nanoseconds = 2_000_000;

    /// <summary>
    /// Because the record is immutable, this one shared instance can serve as the fallback source
    /// for Normalize when a coordinate or size is not finite.
    /// </summary>
    public static RecordingWebcamLayer Default { get; } = new();

    public bool Visible { get; init; } = true;
    /// <summary>
    /// Centre as a fraction of the frame width, and the next property of the frame height; Bounds
    /// clamps the centre so the box stays inside the frame.
    /// </summary>
    public double CenterX { get; init; } = 0.89875;
    public double CenterY { get; init; } = 0.82;
    public double Size { get; init; } = 0.30;
    /// <summary>
    /// The default shape gets a radius of half the shorter side in CornerRadius, while every other
    /// shape uses Roundness.
    /// </summary>
    public RecordingWebcamShape Shape { get; init; }
    /// <summary>
    /// A percentage from 0 to 100 of half the shorter side, used by CornerRadius only for
    /// non-default shapes.
    /// </summary>
    public int Roundness { get; init; } = 28;
    /// <summary>
    /// Normalize keeps this between 1 and MaximumZoom and replaces a non-finite value with 1.0.
    /// </summary>
    public double Zoom { get; init; } = 1.0;
    public bool Mirror { get; init; } = true;
    public int BorderWidth { get; init; }
    public uint BorderColorBgra { get; init; } = 0xffffffff;
    public int Shadow { get; init; } = 45;
    public int Smoothing { get; init; }
    public RecordingWebcamLook Look { get; init; }

    public string LutCube { get; init; }
    public string LutName { get; init; } = string.Empty;
    public int LutAmount { get; init; } = 100;

    // Source-time ranges in which the camera is hidden; OpacityAt fades around them.
    public IReadOnlyList<RecordingWebcamHiddenRange> HiddenRanges { get; init; }
        = Array.Empty<RecordingWebcamHiddenRange>();

    public bool AutoCorner { get; init; } = true;

    // Source-time intervals pinned to one of the four corners (0 to 3).
    public IReadOnlyList<RecordingWebcamCornerPin> CornerPins { get; init; }
        = Array.Empty<RecordingWebcamCornerPin>();

    /// <summary>
    /// Wide boxes are 16:9 and every other shape is square; Bounds multiplies the height by this to
    /// get the width.
    /// </summary>
    [JsonIgnore]
    public double Aspect => Shape == RecordingWebcamShape.Wide
        ? 16.0 / 9.0
        : 1.0;

    [JsonIgnore]
    public bool TakesSceneLook => Look == RecordingWebcamLook.Scene;

    /// <summary>
    /// Returns a clamped copy: non-finite doubles fall back to Default's values (Zoom to 1.0),
    /// undefined enum values reset to the default member, a null LutName becomes empty, and both
    /// timelines are made canonical.
    /// </summary>
    public RecordingWebcamLayer Normalize() => this with
    {
        CenterX = Clamp(CenterX, 0, 1, Default.CenterX),
        CenterY = Clamp(CenterY, 0, 1, Default.CenterY),
        Size = Clamp(Size, MinimumSize, MaximumSize, Default.Size),
        Shape = Enum.IsDefined(Shape) ? Shape : default,
        Roundness = Math.Clamp(Roundness, 0, 100),
        Zoom = Clamp(Zoom, 1, MaximumZoom, 1.0),
        BorderWidth = Math.Clamp(BorderWidth, 0, MaximumBorderWidth),
        Shadow = Math.Clamp(Shadow, 0, 100),
        Smoothing = Math.Clamp(Smoothing, 0, 100),
        Look = Enum.IsDefined(Look) ? Look : default,
        LutName = LutName ?? string.Empty,
        LutAmount = Math.Clamp(LutAmount, 0, 100),
        HiddenRanges = NormalizeRanges(HiddenRanges),
        CornerPins = NormalizePins(CornerPins),
    };

    /// <summary>Removal opacity at a source moment: 0 inside an episode,
    /// rising back to 1 over <see cref="FadeDuration100Nanoseconds"/> after;
    /// the fade-out mirrors that curve before each episode. Smoothstep.</summary>
    public double OpacityAt(long sourceTime)
    {
        // Holds the smallest gap in ticks to any hidden range; with no ranges it stays at
        // long.MaxValue and the method returns 1.
        var nearest = long.MaxValue;
        foreach (var range in HiddenRanges)
        {
            if (sourceTime >= range.Start100Nanoseconds && sourceTime < range.End100Nanoseconds)
            {
                return 0;
            }

            // Ranges are half-open, so after a range the End tick itself counts as a gap of 1 and
            // the fade-in starts at once instead of holding at 0.
            var distance = sourceTime < range.Start100Nanoseconds
                ? range.Start100Nanoseconds - sourceTime
                : sourceTime - range.End100Nanoseconds + 1;
            nearest = Math.Min(nearest, distance);
        }

        if (nearest >= FadeDuration100Nanoseconds)
        {
            return 1;
        }

        // Smoothstep 3t² − 2t³ over the gap; for example, 500,000 ticks from a range gives t =
        // 0.25 and an opacity of 0.0625 × 2.5 = 0.15625.
        var t = nearest / (double)FadeDuration100Nanoseconds;

        return t * t * (3 - 2 * t);
    }

    /// <summary>Camera hidden over the ranges.</summary>
    public RecordingWebcamLayer Hide(IEnumerable<RecordingWebcamHiddenRange> ranges) => this with
    {
        HiddenRanges = NormalizeRanges([.. HiddenRanges, .. ranges]),
    };

    /// <summary>Back for the ranges — cuts out any episode overlap inside.</summary>
    public RecordingWebcamLayer Show(IEnumerable<RecordingWebcamHiddenRange> ranges)
    {
        // Each range to show is subtracted from every hidden range in turn; a hidden range that
        // straddles it splits, so hidden [0,100) minus [40,60) leaves [0,40) and [60,100).
        var result = HiddenRanges.ToList();

        foreach (var remove in ranges)
        {
            // Empty or inverted ranges are ignored rather than treated as removals.
            if (remove.End100Nanoseconds <= remove.Start100Nanoseconds)
            {
                continue;
            }

            var next = new List<RecordingWebcamHiddenRange>(result.Count + 1);

            foreach (var range in result)
            {
                if (range.End100Nanoseconds <= remove.Start100Nanoseconds
                    || range.Start100Nanoseconds >= remove.End100Nanoseconds)
                {
                    next.Add(range);

                    continue;
                }

                if (range.Start100Nanoseconds < remove.Start100Nanoseconds)
                {
                    next.Add(range with { End100Nanoseconds = remove.Start100Nanoseconds });
                }

                if (range.End100Nanoseconds > remove.End100Nanoseconds)
                {
                    next.Add(range with { Start100Nanoseconds = remove.End100Nanoseconds });
                }
            }

            result = next;
        }

        // Normalizing here keeps the canonical form, so the split pieces remain sorted and
        // separate.
        return this with { HiddenRanges = NormalizeRanges(result) };
    }

    /// <summary>Pins one corner over the ranges, replacing any pins there.</summary>
    public RecordingWebcamLayer PinCorner(
        IEnumerable<RecordingWebcamHiddenRange> ranges,
        int corner)
    {
        // Materialised once because the ranges are enumerated twice, by Unpin and by the Select
        // below.
        var targetRanges = ranges.ToArray();
        // Clears any existing pins across the target ranges so the new corner alone covers them.
        var withoutConflicts = Unpin(targetRanges);
        var appended = withoutConflicts.CornerPins.ToList();
        appended.AddRange(targetRanges.Select(range =>
            new RecordingWebcamCornerPin(
                range.Start100Nanoseconds,
                range.End100Nanoseconds,
                corner)));

        // NormalizePins drops pins whose corner is outside 0 to 3 and joins touching pins that
        // share a corner with the new ones.
        return withoutConflicts with { CornerPins = NormalizePins(appended) };
    }

    /// <summary>Removes corner intervals without changing layer visibility.</summary>
    public RecordingWebcamLayer Unpin(IEnumerable<RecordingWebcamHiddenRange> ranges)
    {
        // Uses the same subtraction as Show, applied to pins; the split pieces keep their original
        // corner.
        var result = CornerPins.ToList();

        foreach (var remove in ranges)
        {
            if (remove.End100Nanoseconds <= remove.Start100Nanoseconds)
            {
                continue;
            }

            var next = new List<RecordingWebcamCornerPin>(result.Count + 1);
            foreach (var pin in result)
            {
                if (pin.End100Nanoseconds <= remove.Start100Nanoseconds
                    || pin.Start100Nanoseconds >= remove.End100Nanoseconds)
                {
                    next.Add(pin);
                    continue;
                }

                if (pin.Start100Nanoseconds < remove.Start100Nanoseconds)
                {
                    next.Add(pin with { End100Nanoseconds = remove.Start100Nanoseconds });
                }

                if (pin.End100Nanoseconds > remove.End100Nanoseconds)
                {
                    next.Add(pin with { Start100Nanoseconds = remove.End100Nanoseconds });
                }
            }

            result = next;
        }

        return this with { CornerPins = NormalizePins(result) };
    }

    /// <summary>The corner pinned over all of the ranges, -1 when none is pinned,
    /// or -2 when the pins are mixed or cover only part.</summary>
    public int PinnedCorner(IEnumerable<RecordingWebcamHiddenRange> ranges)
    {
        // total is the length of the query ranges, covered sums their overlap with pins, common
        // holds the corner last seen, and mixed becomes true once two overlapping pins disagree.
        long total = 0;
        long covered = 0;
        var common = -1;
        var mixed = false;
        foreach (var remove in ranges)
        {
            if (remove.End100Nanoseconds <= remove.Start100Nanoseconds)
            {
                continue;
            }

            total += remove.End100Nanoseconds - remove.Start100Nanoseconds;
            foreach (var pin in CornerPins)
            {
                var start = Math.Max(pin.Start100Nanoseconds, remove.Start100Nanoseconds);
                var end = Math.Min(pin.End100Nanoseconds, remove.End100Nanoseconds);
                if (end <= start)
                {
                    continue;
                }

                covered += end - start;
                mixed |= common >= 0 && common != pin.Corner;
                common = pin.Corner;
            }
        }

        if (covered == 0)
        {
            return -1;
        }

        // Coverage counts on pins not overlapping one another, which NormalizePins ensures. For
        // example, a query [0,100) against pin [0,50) on corner 2 returns -2, while a pin [0,100)
        // on corner 2 returns 2.
        return !mixed && covered >= total ? common : -2;
    }

    /// <summary>Reports whether any part of the ranges is hidden and also
    /// whether all of it is.</summary>
    public (bool AnyCovered, bool FullyCovered) HiddenCoverage(
        IEnumerable<RecordingWebcamHiddenRange> ranges)
    {
        // The same overlap sum as PinnedCorner, taken against the hidden ranges.
        long total = 0;
        long covered = 0;
        foreach (var remove in ranges)
        {
            if (remove.End100Nanoseconds <= remove.Start100Nanoseconds)
            {
                continue;
            }

            total += remove.End100Nanoseconds - remove.Start100Nanoseconds;
            foreach (var hidden in HiddenRanges)
            {
                var start = Math.Max(hidden.Start100Nanoseconds, remove.Start100Nanoseconds);
                var end = Math.Min(hidden.End100Nanoseconds, remove.End100Nanoseconds);
                if (end > start)
                {
                    covered += end - start;
                }
            }
        }

        // When no query range has positive length, total stays 0 and the result is (false, false).
        return (covered > 0, total > 0 && covered >= total);
    }

    // After normalization all ranges are sorted, nonnegative and non-overlapping.
    private static IReadOnlyList<RecordingWebcamHiddenRange> NormalizeRanges(
        IReadOnlyList<RecordingWebcamHiddenRange>? ranges)
    {
        // Null becomes an empty array, and an empty list is returned unchanged.
        if (ranges is null || ranges.Count == 0)
        {
            return ranges ?? Array.Empty<RecordingWebcamHiddenRange>();
        }

        // Fast path: when the list is already canonical, the same instance is returned without
        // allocating.
        var canonical = true;
        for (var index = 0; index < ranges.Count && canonical; index++)
        {
            var range = ranges[index];
            // The strict greater-than means touching ranges such as [0,10) and [10,20) are not
            // canonical and get merged below.
            canonical = range.Start100Nanoseconds >= 0
                && range.End100Nanoseconds > range.Start100Nanoseconds
                && (index == 0 || range.Start100Nanoseconds > ranges[index - 1].End100Nanoseconds);
        }
        if (canonical)
        {
            return ranges;
        }

        var result = new List<RecordingWebcamHiddenRange>(ranges.Count);
        // Negative starts are clipped to 0, ranges that become empty are dropped, and the rest are
        // sorted by start.
        foreach (var item in ranges
            .Select(item => item with
            {
                Start100Nanoseconds = Math.Max(0, item.Start100Nanoseconds),
            })
            .Where(item => item.End100Nanoseconds > item.Start100Nanoseconds)
            .OrderBy(item => item.Start100Nanoseconds))
        {
            // Overlapping or touching ranges merge; Max keeps the later end when one range
            // contains the next, so [0,50) followed by [10,20) stays [0,50).
            if (result.Count > 0 && item.Start100Nanoseconds <= result[^1].End100Nanoseconds)
            {
                result[^1] = result[^1] with
                {
                    End100Nanoseconds = Math.Max(result[^1].End100Nanoseconds,
                        item.End100Nanoseconds),
                };
            }
            else
            {
                result.Add(item);
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// Where pins overlap, later entries take precedence over earlier ones, because each record
    /// cuts its span out of the pins gathered so far before it is added.
    /// </summary>
    private static IReadOnlyList<RecordingWebcamCornerPin> NormalizePins(
        IReadOnlyList<RecordingWebcamCornerPin>? pins)
    {
        if (pins is null || pins.Count == 0)
        {
            return pins ?? Array.Empty<RecordingWebcamCornerPin>();
        }

        var canonical = true;
        for (var index = 0; index < pins.Count && canonical; index++)
        {
            var pin = pins[index];
            // Canonical pins may touch, meaning a start equals the previous end, but only when
            // their corners differ; otherwise they must be merged.
            canonical = pin.Start100Nanoseconds >= 0
                && pin.End100Nanoseconds > pin.Start100Nanoseconds
                && pin.Corner is >= 0 and <= 3
                && (index == 0 || (pin.Start100Nanoseconds >= pins[index - 1].End100Nanoseconds
                    && !(pin.Start100Nanoseconds == pins[index - 1].End100Nanoseconds
                        && pin.Corner == pins[index - 1].Corner)));
        }
        if (canonical)
        {
            return pins;
        }

        var array = new List<RecordingWebcamCornerPin>();
        foreach (var record in pins)
        {
            var start = Math.Max(0, record.Start100Nanoseconds);
            // Pins with a corner outside 0 to 3, or empty after clipping, are discarded.
            if (record.End100Nanoseconds <= start || record.Corner is < 0 or > 3)
            {
                continue;
            }

            var next = new List<RecordingWebcamCornerPin>(array.Count + 2);
            foreach (var pin in array)
            {
                if (pin.End100Nanoseconds <= start
                    || pin.Start100Nanoseconds >= record.End100Nanoseconds)
                {
                    next.Add(pin);
                    continue;
                }

                if (pin.Start100Nanoseconds < start)
                {
                    next.Add(pin with { End100Nanoseconds = start });
                }

                if (pin.End100Nanoseconds > record.End100Nanoseconds)
                {
                    next.Add(pin with { Start100Nanoseconds = record.End100Nanoseconds });
                }
            }

            // The record is added after the cutting, so within its span it replaces any earlier
            // pins.
            next.Add(record with { Start100Nanoseconds = start });
            array = next;
        }

        var result = new List<RecordingWebcamCornerPin>(array.Count);
        // Sorted, then touching neighbours on the same corner merge, so [0,10) and [10,30) on
        // corner 1 become [0,30).
        foreach (var pin in array.OrderBy(item => item.Start100Nanoseconds))
        {
            if (result.Count > 0 && result[^1].End100Nanoseconds == pin.Start100Nanoseconds
                && result[^1].Corner == pin.Corner)
            {
                result[^1] = result[^1] with { End100Nanoseconds = pin.End100Nanoseconds };
            }
            else
            {
                result.Add(pin);
            }
        }

        return result.ToArray();
    }

    public RecordingWebcamRect Bounds(int frameWidth, int frameHeight)
    {
        // Height is Size times the frame height, at least 2 pixels. If the derived width is too
        // wide, it shrinks to the frame width: Wide at Size 1.0 in a 1000×1000 frame gives 1777.8,
        // which becomes 1000 wide by 562.5 high.
        var height = Math.Max(2, Size * frameHeight);
        var width = height * Aspect;

        if (width > frameWidth)
        {
            width = frameWidth;
            height = width / Aspect;
        }

        // The centre is clamped so the whole box stays inside the frame.
        var left = Math.Clamp(CenterX * frameWidth, width / 2, frameWidth - width / 2);
        var top = Math.Clamp(CenterY * frameHeight, height / 2, frameHeight - height / 2);

        return new(left - width / 2, top - height / 2, width, height);
    }

    /// <summary>
    /// The default shape uses half the shorter side; other shapes scale that by Roundness, so
    /// 200×200 at 28 gives 28.
    /// </summary>
    public double CornerRadius(double width, double height)
    {
        return Shape != default
            ? Math.Min(width, height) / 2 * Roundness / 100.0
            : Math.Min(width, height) / 2;
    }

    /// <summary>Centre at one corner, three percent of the frame height in from each
    /// edge — the free-form placement snapped to a corner.</summary>
    public RecordingWebcamLayer AtCorner(bool right, bool bottom, int frameWidth, int frameHeight)
    {
        var bounds = Bounds(frameWidth, frameHeight);
        // The margin comes from the height on both axes, so the gap from each edge is equal in
        // pixels. At 1920×1080 with a square box at Size 0.30 (324 pixels), the bottom-right
        // centre is 1725.6, 885.6, which gives the defaults 0.89875 and 0.82.
        var margin = 0.03 * frameHeight;
        var centerX = right
            ? frameWidth - margin - bounds.Width / 2
            : margin + bounds.Width / 2;
        var centerY = bottom
            ? frameHeight - margin - bounds.Height / 2
            : margin + bounds.Height / 2;

        return this with
        {
            CenterX = centerX / Math.Max(1, frameWidth),
            CenterY = centerY / Math.Max(1, frameHeight),
        };
    }

    private static double Clamp(double value, double minimum, double maximum, double fallback)
    {
        // NaN and infinities are replaced by the fallback before clamping, since Math.Clamp would
        // pass NaN through.
        return Math.Clamp(double.IsFinite(value) ? value : fallback, minimum, maximum);
    }
}
