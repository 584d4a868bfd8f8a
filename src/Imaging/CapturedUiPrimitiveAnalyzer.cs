/*
 * Finds straight one-pixel separator lines in a captured BGRA frame and groups suitable sets of
 * four into rounded-border rectangles, returning them as render nodes. Analyze runs only after
 * text recognition has succeeded, and it rejects any line that touches a recognized word box grown
 * by one pixel. Rows are scanned first, then columns while the shared candidate list holds fewer
 * than 256 nodes. Each scan keeps runs of at least 64 near-identical opaque pixels whose
 * neighbours on both sides form steady surfaces that contrast with the line. GroupRoundedBorders
 * then swaps matching top, bottom, left and right edges for one border node, and the result is
 * sorted and capped at 256.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>Detects simple horizontal/vertical UI separators from a captured BGRA frame.</summary>
/// <remarks>The scan is bounded and only accepts strong, isolated neighbouring surfaces.</remarks>
internal static class CapturedUiPrimitiveAnalyzer
{
    private const int MinimumRunLength = 64;
    private const int MaximumCandidates = 256;
    /// <summary>
    /// Per-channel tolerance, in 0–255 units, for pixels to count as one line and for the four
    /// edges of a border to share a colour.
    /// </summary>
    private const int LineColorTolerance = 2;
    private const int SideColorTolerance = 6;
    /// <summary>
    /// Compared against ColorDistance, which looks at blue, green and red only, so alpha never adds
    /// contrast.
    /// </summary>
    private const int MinimumSideContrast = 8;
    private const int MaximumRoundedGroupingCandidatesPerOrientation = 32;
    private const int MaximumRoundedBorders = 16;

    /// <summary>Returns renderable separator nodes over simple uniform backgrounds.</summary>
    public static IReadOnlyList<CapturedUiPrimitiveRenderNode> Analyze(OriginalCapture original, CapturedTextAnalysisResult textAnalysis, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(textAnalysis);
        // Without recognized text there is nothing to exclude the scan from, and an empty list is
        // returned.
        if (textAnalysis.Status != CapturedTextAnalysisStatus.Recognized || textAnalysis.Analysis is null)
            return Array.Empty<CapturedUiPrimitiveRenderNode>();

        var frame = original.Frame;
        // A frame narrower than 64 cannot hold a horizontal run, and one shorter than 3 rows has
        // no row with a neighbour both above and below.
        if (frame.Width < MinimumRunLength || frame.Height < 3)
            return Array.Empty<CapturedUiPrimitiveRenderNode>();

        // Each word box grows by one pixel, clamped to the frame, so a line that only touches a
        // glyph edge is still rejected; boxes that clamp to empty are dropped.
        var textBounds = textAnalysis.Analysis?.Lines.SelectMany(line => line.Words)
            .Select(word => Expand(word.Bounds, frame.Width, frame.Height, pixels: 1))
            .Where(bounds => !bounds.IsEmpty).ToArray() ?? Array.Empty<ImagePixelRect>();
        var pixels = frame.BgraPixels.Span;
        var candidates = new List<CapturedUiPrimitiveRenderNode>(MinimumRunLength);
        ScanHorizontal(pixels, frame.Width, frame.Height, textBounds, candidates, cancellation);

        // Both scans append to the same list and stop at 256, so a frame full of horizontal runs
        // never gets a vertical scan.
        if (candidates.Count < MaximumCandidates)
            ScanVertical(pixels, frame.Width, frame.Height, textBounds, candidates, cancellation);

        candidates = GroupRoundedBorders(candidates, frame.Width, frame.Height);
        // Ties on confidence go to the larger tight rectangle, which is where a grouped border
        // beats a single edge.
        return candidates.OrderByDescending(candidate => candidate.Confidence).ThenByDescending(candidate => candidate.PrimitiveBounds.Width * candidate.PrimitiveBounds.Height)
            .Take(MaximumCandidates).ToArray();
    }

    /// <summary>
    /// Only the 32 strongest edges of each orientation are considered, reordered top-to-bottom and
    /// left-to-right, and matching is greedy: the first valid set of four wins and its edges cannot
    /// be reused.
    /// </summary>
    private static List<CapturedUiPrimitiveRenderNode> GroupRoundedBorders(List<CapturedUiPrimitiveRenderNode> candidates, int width, int height)
    {
        // Finding four edges alone would be too weak. The later edge-colour consistency pass is
        // therefore mandatory before the edge nodes are consumed and the rectangle is emitted.
        var horizontals = candidates.Where(node => node.Kind is CapturedUiPrimitiveKind.HorizontalSeparator)
            .OrderByDescending(node => node.Confidence).ThenByDescending(node => node.PrimitiveBounds.Width)
            .Take(MaximumRoundedGroupingCandidatesPerOrientation).OrderBy(node => node.PrimitiveBounds.Top).ToArray();
        var verticals = candidates.Where(node => node.Kind is CapturedUiPrimitiveKind.VerticalSeparator)
            .OrderByDescending(node => node.Confidence).ThenByDescending(node => node.PrimitiveBounds.Height)
            .Take(MaximumRoundedGroupingCandidatesPerOrientation).OrderBy(node => node.PrimitiveBounds.Left).ToArray();
        // A border needs two edges of each orientation; otherwise the candidates pass through
        // unchanged.
        if (horizontals.Length < 2 || verticals.Length < 2)
            return candidates;

        var used = new HashSet<CapturedUiPrimitiveRenderNode>();
        var grouped = new List<CapturedUiPrimitiveRenderNode>();
        foreach (var top in horizontals)
        {
            if (grouped.Count >= MaximumRoundedBorders)
                break;
            if (used.Contains(top)) continue;
            var matched = false;
            foreach (var bottom in horizontals)
            {
                if (matched) break;
                // The bottom edge must start more than 24 rows below the top edge and must not
                // already belong to a border.
                if (used.Contains(bottom) || bottom.PrimitiveBounds.Top <= top.PrimitiveBounds.Top + 24) continue;
                if (!Similar(top.PrimitiveBgra, bottom.PrimitiveBgra, LineColorTolerance)) continue;
                // Both ends of the two horizontal edges must line up within 4 pixels.
                if (Math.Abs(top.PrimitiveBounds.Left - bottom.PrimitiveBounds.Left) > 4 ||
                    Math.Abs(top.PrimitiveBounds.Right - bottom.PrimitiveBounds.Right) > 4) continue;
                foreach (var left in verticals)
                {
                    if (matched) break;
                    // The left vertical must sit in a column strictly left of the top edge's first
                    // pixel.
                    if (used.Contains(left) || left.PrimitiveBounds.Left >= top.PrimitiveBounds.Left || !Similar(top.PrimitiveBgra, left.PrimitiveBgra, LineColorTolerance)) continue;
                    foreach (var right in verticals)
                    {
                        // The verticals do not need identical extents; all four edges still must fit,
                        // be same-coloured, and have the same captured background sides.
                        if (used.Contains(right) || right.PrimitiveBounds.Left <= top.PrimitiveBounds.Right - 1 ||
                            !Similar(top.PrimitiveBgra, right.PrimitiveBgra, LineColorTolerance)) continue;
                        if (!TryCreateRoundedBorder(top, bottom, left, right, width, height, out var border)) continue;
                        grouped.Add(border!);
                        used.Add(top); used.Add(bottom); used.Add(left); used.Add(right);
                        matched = true;
                        break;
                    }
                }
            }
        }
        if (grouped.Count == 0) return candidates;
        // Consumed edges are removed and the border nodes are appended, so each edge ends up in at
        // most one output node.
        return candidates.Where(node => !used.Contains(node)).Concat(grouped).ToList();
    }

    /// <summary>
    /// Builds the border only if all four corners leave similar gaps and the surfaces on both sides
    /// of the edges agree; grouped stays null when this returns false.
    /// </summary>
    private static bool TryCreateRoundedBorder(CapturedUiPrimitiveRenderNode top, CapturedUiPrimitiveRenderNode bottom, CapturedUiPrimitiveRenderNode left, CapturedUiPrimitiveRenderNode right, int width, int height, out CapturedUiPrimitiveRenderNode? grouped)
    {
        grouped = null;
        // Each corner is measured twice: across, from the vertical's column to the end of the
        // horizontal line, and down, from the horizontal's row to the end of the vertical line.
        // For example, a top edge at x 12 to 99 with verticals at x 8 and 103 gives across gaps of
        // 4 and 4.
        var gaps = new[]{top.PrimitiveBounds.Left - left.PrimitiveBounds.Left, right.PrimitiveBounds.Left - (top.PrimitiveBounds.Right - 1),
            bottom.PrimitiveBounds.Left - left.PrimitiveBounds.Left, right.PrimitiveBounds.Left - (bottom.PrimitiveBounds.Right - 1),
            left.PrimitiveBounds.Top - top.PrimitiveBounds.Top, bottom.PrimitiveBounds.Top - (left.PrimitiveBounds.Bottom - 1),
            right.PrimitiveBounds.Top - top.PrimitiveBounds.Top, bottom.PrimitiveBounds.Top - (right.PrimitiveBounds.Bottom - 1)};
        // Every gap must be between 2 and 32, and the largest may exceed the smallest by at most
        // 4.
        if (gaps.Any(gap => gap is < 2 or > MaximumRoundedGroupingCandidatesPerOrientation) || gaps.Max() - gaps.Min() > 4) return false;

        // The outside of the top and the inside of the bottom border must share a surface, while the
        // other outside sides share the other surface. This prevents arbitrary isolated segments from
        // becoming a border merely because each one passed the shorter line scanner.
        var outside = top.TrailingBackgroundBgra;
        var inside = top.LeadingBackgroundBgra;
        // The colours sampled below the top edge, above the bottom edge, right of the left edge
        // and left of the right edge face into the rectangle and must all match within 6 per
        // channel. The four colours on the opposite sides must also match each other.
        if (!Similar(outside, bottom.LeadingBackgroundBgra, SideColorTolerance) || !Similar(outside, left.TrailingBackgroundBgra, SideColorTolerance) ||
            !Similar(outside, right.LeadingBackgroundBgra, SideColorTolerance) || !Similar(inside, bottom.TrailingBackgroundBgra, SideColorTolerance) ||
            !Similar(inside, left.LeadingBackgroundBgra, SideColorTolerance) || !Similar(inside, right.TrailingBackgroundBgra, SideColorTolerance)) return false;

        var primitiveBounds = new ImagePixelRect(left.PrimitiveBounds.Left, top.PrimitiveBounds.Top, right.PrimitiveBounds.Right, bottom.PrimitiveBounds.Bottom);
        // The tight rectangle must be at least 64 wide and 32 tall and lie inside the frame.
        if (primitiveBounds.Width < MinimumRunLength || primitiveBounds.Height < MaximumRoundedGroupingCandidatesPerOrientation ||
            primitiveBounds.Right > width || primitiveBounds.Bottom > height) return false;
        // The rounded mean corner gap goes into the thickness slot; for example, gaps averaging
        // 4.5 round up to 5.
        var thickness = (int)Math.Round(gaps.Average(), MidpointRounding.AwayFromZero);
        var bounds = Expand(primitiveBounds, width, height, pixels: 1);
        // The mean of the four edge confidences plus 0.02, capped at 0.995; four edges at 0.9 give
        // 0.92.
        var stability = Math.Clamp((top.Confidence + bottom.Confidence + left.Confidence + right.Confidence) / 4d + 0.02, 0d, 0.995);
        grouped = new CapturedUiPrimitiveRenderNode(bounds, primitiveBounds, CapturedUiPrimitiveKind.RoundedBorder,
            top.PrimitiveBgra, inside, outside, thickness, stability);
        return true;
    }

    /// <summary>
    /// Rows start at 1 and stop before the last row, so the reads at y - 1 and y + 1 stay in the
    /// frame.
    /// </summary>
    private static void ScanHorizontal(ReadOnlySpan<byte> pixels, int width, int height, IReadOnlyList<ImagePixelRect> textBounds, List<CapturedUiPrimitiveRenderNode> candidates, CancellationToken cancellation)
    {
        for (var y = 1; y < height - 1 && candidates.Count < MaximumCandidates; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = 0; x < width && candidates.Count < MaximumCandidates;)
            {
                var start = x;
                var color = ReadBgra(pixels, width, x, y);
                // A translucent pixel is skipped on its own and never starts a run.
                if (!IsOpaque(color)) { x++; continue; }
                x++;
                while (x < width && Similar(ReadBgra(pixels, width, x, y), color, LineColorTolerance)) x++;
                var run = x - start;
                if (run < MinimumRunLength) continue;
                var bounds = new ImagePixelRect(start, y, x, y + 1);
                if (IntersectsAny(bounds, textBounds) || !TryValidateHorizontalSides(pixels, width, y, start, x, color, out var leading, out var trailing, out var stability)) continue;
                // The three-row band spans the line and both sampled neighbours.
                var primitiveBounds = new ImagePixelRect(start, y - 1, x, y + 2);
                // The length bonus is capped at 0.12, reached once a run covers half the width.
                // For example, 640 of 1280 pixels gives 0.12, and stability 0.95 adds 0.095, so
                // 0.995 is clamped to 0.99.
                var confidence = Math.Clamp(0.78 + Math.Min(0.12, run / (double)width * 0.24) + stability * 0.10, 0, 0.99);
                // The one-pixel run goes in the second constructor slot, the slot that receives
                // the tight rectangle in TryCreateRoundedBorder, and the three-pixel band goes in
                // the first. Separators carry thickness 0.
                candidates.Add(new CapturedUiPrimitiveRenderNode(primitiveBounds, bounds, CapturedUiPrimitiveKind.HorizontalSeparator, color, leading, trailing, 0, confidence));
            }
        }
    }

    private static void ScanVertical(ReadOnlySpan<byte> pixels, int width, int height, IReadOnlyList<ImagePixelRect> textBounds, List<CapturedUiPrimitiveRenderNode> candidates, CancellationToken cancellation)
    {
        // Analyze checked only the width and the row count, so the column scan checks its own
        // limits.
        if (height < MinimumRunLength || width < 3) return;
        for (var x = 1; x < width - 1 && candidates.Count < MaximumCandidates; x++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var y = 0; y < height && candidates.Count < MaximumCandidates;)
            {
                var start = y;
                var color = ReadBgra(pixels, width, x, y);
                if (!IsOpaque(color)) { y++; continue; }
                y++;
                while (y < height && Similar(ReadBgra(pixels, width, x, y), color, LineColorTolerance)) y++;
                var run = y - start;
                if (run < MinimumRunLength) continue;
                var bounds = new ImagePixelRect(x, start, x + 1, y);
                if (IntersectsAny(bounds, textBounds) || !TryValidateVerticalSides(pixels, width, x, start, y, color, out var leading, out var trailing, out var stability)) continue;
                var primitiveBounds = new ImagePixelRect(x - 1, start, x + 2, y);
                // The length bonus here is measured against the frame height.
                var confidence = Math.Clamp(0.78 + Math.Min(0.12, run / (double)height * 0.24) + stability * 0.10, 0, 0.99);
                candidates.Add(new CapturedUiPrimitiveRenderNode(primitiveBounds, bounds, CapturedUiPrimitiveKind.VerticalSeparator, color, leading, trailing, 0, confidence));
            }
        }
    }

    /// <summary>
    /// The reference surfaces are the pixels just above and below the run's midpoint, for example x
    /// 60 for a run from 10 to 110. At least 90% of the evenly spaced samples must match them, and
    /// that fraction is returned as stability.
    /// </summary>
    private static bool TryValidateHorizontalSides(ReadOnlySpan<byte> pixels, int width, int y, int left, int right, uint lineColor, out uint leading, out uint trailing, out double stability)
    {
        var midpoint = left + (right - left) / 2;
        leading = ReadBgra(pixels, width, midpoint, y - 1);
        trailing = ReadBgra(pixels, width, midpoint, y + 1);
        stability = 0;
        if (!SidesCanBoundLine(lineColor, leading, trailing)) return false;

        var samples = SampleCount(left, right);
        var valid = 0;
        for (var index = 0; index < samples; index++)
        {
            var x = SampleCoordinate(left, right, index);
            var above = ReadBgra(pixels, width, x, y - 1);
            var below = ReadBgra(pixels, width, x, y + 1);
            if (IsStableSideSample(above, below, leading, trailing)) valid++;
        }
        stability = valid / (double)samples;
        return stability >= 0.9;
    }

    /// <summary>
    /// The vertical counterpart compares the columns just left and right of the run.
    /// </summary>
    private static bool TryValidateVerticalSides(ReadOnlySpan<byte> pixels, int width, int x, int top, int bottom, uint lineColor, out uint leading, out uint trailing, out double stability)
    {
        var midpoint = top + (bottom - top) / 2;
        leading = ReadBgra(pixels, width, x - 1, midpoint);
        trailing = ReadBgra(pixels, width, x + 1, midpoint);
        stability = 0;
        if (!SidesCanBoundLine(lineColor, leading, trailing)) return false;

        var samples = SampleCount(top, bottom);
        var valid = 0;
        for (var index = 0; index < samples; index++)
        {
            var y = SampleCoordinate(top, bottom, index);
            var side0 = ReadBgra(pixels, width, x - 1, y);
            var side1 = ReadBgra(pixels, width, x + 1, y);
            if (IsStableSideSample(side0, side1, leading, trailing)) valid++;
        }
        stability = valid / (double)samples;
        return stability >= 0.9;
    }

    /// <summary>
    /// Both sides must be opaque, and each must differ from the line by at least 8 in its most
    /// different colour channel.
    /// </summary>
    private static bool SidesCanBoundLine(uint lineColor, uint leading, uint trailing) =>
        IsOpaque(leading) && IsOpaque(trailing) && ColorDistance(lineColor, leading) >= MinimumSideContrast && ColorDistance(lineColor, trailing) >= MinimumSideContrast;

    private static bool IsStableSideSample(uint first, uint second, uint leading, uint trailing) =>
        IsOpaque(first) && IsOpaque(second) && Similar(first, leading, SideColorTolerance) && Similar(second, trailing, SideColorTolerance);

    /// <summary>
    /// Run length divided by 16, clamped to 8..64; a run of 100 gives 8 samples and a run of 2000
    /// gives 64.
    /// </summary>
    private static int SampleCount(int start, int end) => Math.Clamp((end - start) / MaximumRoundedBorders, 8, MinimumRunLength);

    private static int SampleCoordinate(int start, int end, int sample)
    {
        var count = SampleCount(start, end);
        // Spreads the samples evenly from start to end - 1 inclusive; 8 samples over 0..100 land
        // at 0, 14, 28, … 99. The long product keeps the multiply from overflowing.
        return Math.Min(end - 1, start + (int)((long)(end - start - 1) * sample / Math.Max(1, count - 1)));
    }

    private static bool IntersectsAny(ImagePixelRect candidate, IReadOnlyList<ImagePixelRect> textBounds)
    {
        foreach (var textBounds1 in textBounds)
            if (candidate.Left < textBounds1.Right && candidate.Right > textBounds1.Left && candidate.Top < textBounds1.Bottom && candidate.Bottom > textBounds1.Top) return true;
        return false;
    }

    private static ImagePixelRect Expand(ImagePixelRect bounds, int width, int height, int pixels) =>
        new(Math.Clamp(bounds.Left - pixels, 0, width), Math.Clamp(bounds.Top - pixels, 0, height), Math.Clamp(bounds.Right + pixels, 0, width), Math.Clamp(bounds.Bottom + pixels, 0, height));

    /// <summary>
    /// Alpha sits in the top byte after ReadBgra, and 250 or more counts as opaque.
    /// </summary>
    private static bool IsOpaque(uint color) => (color >> 24 & 0xFF) >= 250;
    /// <summary>
    /// Unlike ColorDistance, this also compares alpha.
    /// </summary>
    private static bool Similar(uint left, uint right, int tolerance) => ChannelDistance(left, right, 0) <= tolerance && ChannelDistance(left, right, 8) <= tolerance && ChannelDistance(left, right, 16) <= tolerance && ChannelDistance(left, right, 24) <= tolerance;
    private static int ColorDistance(uint left, uint right) => Math.Max(ChannelDistance(left, right, 0), Math.Max(ChannelDistance(left, right, 8), ChannelDistance(left, right, 16)));
    private static int ChannelDistance(uint left, uint right, int shift) => Math.Abs((int)(left >>> shift & 0xFF) - (int)(right >>> shift & 0xFF));
    private static uint ReadBgra(ReadOnlySpan<byte> pixels, int width, int x, int y)
    {
        // Pixels are read row by row with four bytes each and rows packed back to back; checked
        // makes an overflowing offset throw.
        var offset = checked((y * width + x) * 4);
        // Byte order B, G, R, A puts blue in the low byte and alpha in the high byte.
        return pixels[offset] | (uint)pixels[offset + 1] << 8 | (uint)pixels[offset + 2] << 16 | (uint)pixels[offset + 3] << 24;
    }
}
