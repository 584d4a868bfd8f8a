/*
 * Builds one tall BGRA image from a series of same-size captures of a scrolling region. Each
 * TryAppend call compares a frame with the last accepted one. It finds unchanged header, footer
 * and side bands, turns away near-identical frames, and searches for the vertical shift using
 * column strips, a luma pyramid, a full-width scan and the previous shift. The winning shift must
 * pass a reverse template check before the new rows are spliced below a chosen seam. The canvas
 * grows geometrically inside a memory budget fixed at construction, and every step is reported as
 * a StitchStepResult carrying running counts. BuildFrame hands the canvas over and can run only
 * once.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// Incrementally composes constant-width BGRA viewport frames by detecting the vertical displacement between
/// consecutive captures. Only the overlap rows are inspected, so appending remains linear with frame size.
/// A frame is rejected when its motion is not meaningfully better than static/animation content.
/// </summary>
internal sealed class VerticalStitchSession
{
    private const int BytesPerPixel = 4;
    /// <summary>
    /// Smallest shift ever searched; every scan range is clipped to start at or above it.
    /// </summary>
    private const int MinimumDisplacement = 4;
    /// <summary>
    /// With MinimumOverlapFraction this sets how many content rows both frames must share: the
    /// larger of 48 and 45% of the content height, rounded up. For 1000 content rows that is 450,
    /// so shifts can reach at most 550.
    /// </summary>
    private const int AbsoluteMinimumOverlapRows = 48;
    private const double MinimumOverlapFraction = 0.45d;
    /// <summary>
    /// Mean absolute luma difference (0–255 scale, sampled, same pixel positions) at or below which
    /// a frame counts as unchanged.
    /// </summary>
    private const double DuplicateDifferenceThreshold = 1.6d;
    /// <summary>
    /// Largest brightness-compensated mean luma difference accepted for the chosen shift; worse
    /// matches are reported as alignment failures.
    /// </summary>
    private const double MaximumAcceptedMatchDifference = 18d;
    /// <summary>
    /// Caps every static band, rows and columns alike, on top of the one-third-of-frame limit in
    /// DetectStaticBands.
    /// </summary>
    private const int MaximumStaticBandRows = 320;
    /// <summary>
    /// Least margin by which the chosen shift must beat the zero-shift score; the bar rises to 5%
    /// of the match difference when that is larger.
    /// </summary>
    private const double MinimumDisplacementAdvantage = 0.35d;
    /// <summary>
    /// A second shift far enough away, at least MinimumAmbiguousDisplacementSeparation rows or 8%
    /// of the best shift, whose adjusted score lies within this margin (or 3% of the best
    /// difference) marks the search ambiguous.
    /// </summary>
    private const double AmbiguousMatchMargin = 0.3d;
    private const int MinimumAmbiguousDisplacementSeparation = 8;
    /// <summary>
    /// Used beyond the pyramid: it is the quarter-level shift step, how many seeds are kept, a
    /// sampling stride in several difference helpers and the floor of the strip-consensus
    /// tolerance.
    /// </summary>
    private const int PyramidCoarseStep = 12;
    private const int PyramidMediumRadius = 32;
    private const int PyramidMediumStep = 4;
    private const int PyramidFineRadius = 4;
    /// <summary>
    /// The reverse check scans ±4 rows around the best shift, and its winner must fall within 1 row
    /// of that shift.
    /// </summary>
    private const int ReverseTemplateRefinementRadius = 4;
    private const int ReverseTemplateAgreementTolerance = 1;

    /// <summary>
    /// Budget in bytes after clamping. Every size check counts two full frames plus
    /// _additionalReservedBytes against it in addition to the canvas.
    /// </summary>
    private readonly int _memoryBudgetBytes;
    private readonly int _maximumDimension;
    private readonly int _additionalReservedBytes;
    private readonly int _frameWidth;
    private readonly int _frameHeight;
    /// <summary>
    /// Metadata copied from the first frame and passed unchanged to the frame BuildFrame returns;
    /// later frames are checked only for size and pixel format.
    /// </summary>
    private readonly DisplayDescriptor _source;
    private readonly string _pixelFormat;
    private readonly string _colorSpace;
    private readonly string _alphaMode;
    private readonly bool _cursorIncluded;
    private readonly long _firstDurationMilliseconds;
    private readonly string _captureScaleMetadata;
    private readonly DesktopPhysicalRect _capturedBounds;

    /// <summary>
    /// May be longer than _canvasHeight rows because it grows geometrically; only the first
    /// _canvasHeight rows hold image data.
    /// </summary>
    private byte[] _canvas;
    /// <summary>
    /// Last accepted frame. Each new frame is matched against it, so a rejected frame never becomes
    /// the reference. It can be the caller's own array, as GetPixelBuffer does not always copy.
    /// </summary>
    private byte[] _previousPixels;
    private int _canvasHeight;
    private int _ignoredFrames;
    /// <summary>
    /// Diagnostics reported by Snapshot. _lastDisplacement also serves as the temporal prior that
    /// pulls the next search toward a similar shift.
    /// </summary>
    private int? _lastDisplacement;
    private double? _lastDifference;
    private int _lastStaticHeaderRows;
    private int _lastStaticFooterRows;
    private int _lastStaticLeftColumns;
    private int _lastStaticRightColumns;
    /// <summary>
    /// Per-column fill rows painted over static side bands on newly stitched rows; built from a
    /// reference frame and rebuilt only when a band's width changes.
    /// </summary>
    private byte[]? _leftStaticFill;
    private byte[]? _rightStaticFill;
    private bool _built;
    /// <summary>
    /// int.MaxValue means not yet set. PrepareStaticSideFill sets it once, and ApplyStaticSideFill
    /// never paints above it after that.
    /// </summary>
    private int _staticSideFillStartRow = int.MaxValue;

    /// <summary>
    /// Validates the first frame, clamps the limits and seeds the canvas with a copy of its pixels.
    /// The budget is clamped to 64–1024 MB and the size limit to 4096–65535 px, so out-of-range
    /// settings are adjusted rather than rejected. It throws when a side exceeds the size limit, or
    /// when two copies of the frame plus the reserve already exceed the budget.
    /// </summary>
    public VerticalStitchSession(
        AcquiredFrame firstFrame,
        int memoryBudgetMegabytes,
        int maximumDimension,
        int additionalReservedBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(firstFrame);

        if (firstFrame.Width <= 0 || firstFrame.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(firstFrame), "The first Stitch Session frame must have positive dimensions.");
        }

        _frameWidth = firstFrame.Width;
        _frameHeight = firstFrame.Height;
        _source = firstFrame.Source;
        _pixelFormat = firstFrame.PixelFormat;
        _colorSpace = firstFrame.ColorSpace;
        _alphaMode = firstFrame.AlphaMode;
        _cursorIncluded = firstFrame.CursorIncluded;
        _firstDurationMilliseconds = firstFrame.DurationMilliseconds;
        _captureScaleMetadata = firstFrame.CaptureScaleMetadata;
        _capturedBounds = firstFrame.CapturedBounds;
        _memoryBudgetBytes = checked(Math.Clamp(memoryBudgetMegabytes, 64, 1_024) * 1_024 * 1_024);
        _maximumDimension = Math.Clamp(maximumDimension, 4_096, 65_535);
        _additionalReservedBytes = Math.Max(0, additionalReservedBytes);

        int frameBytes = GetRequiredByteCount(firstFrame.Width, firstFrame.Height);
        byte[] firstPixels = GetPixelBuffer(firstFrame.BgraPixels);

        if (firstPixels.Length != frameBytes)
        {
            throw new InvalidDataException("The first Stitch Session frame does not contain tightly packed BGRA pixels.");
        }

        if (firstFrame.Width > _maximumDimension
            || firstFrame.Height > _maximumDimension
            || checked(frameBytes * 2L + _additionalReservedBytes) > _memoryBudgetBytes)
        {
            throw new InvalidDataException("The selected scrolling region exceeds the configured Stitch Session resource budget.");
        }

        // The canvas gets its own copy because it is later grown and overwritten, while
        // firstPixels is kept only as the comparison reference.
        _canvas = new byte[frameBytes];
        Buffer.BlockCopy(firstPixels, 0, _canvas, 0, frameBytes);
        _previousPixels = firstPixels;
        _canvasHeight = firstFrame.Height;
    }

    /// <summary>
    /// Reads the counters and last-step diagnostics without changing state; the budget is converted
    /// back to megabytes.
    /// </summary>
    public StitchSessionSnapshot Snapshot =>
        new(
            _acceptedFrames,
            _ignoredFrames,
            _frameWidth,
            _canvasHeight,
            _memoryBudgetBytes / (1_024 * 1_024),
            _maximumDimension,
            _lastDisplacement,
            _lastDifference,
            _lastStaticHeaderRows,
            _lastStaticFooterRows,
            _lastStaticLeftColumns,
            _lastStaticRightColumns);

    /// <summary>
    /// The first frame counts as accepted.
    /// </summary>
    private int _acceptedFrames = 1;

    /// <summary>
    /// Tries to extend the canvas by one frame and reports most outcomes as a result rather than an
    /// exception. The checks run in this order: size and format, near-duplicate, match quality and
    /// ambiguity, motion versus in-place change, overlap, then resource limits. Only when all of
    /// them pass is the canvas changed and the frame made the new reference.
    /// </summary>
    public StitchStepResult TryAppend(AcquiredFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        if (frame.Width != _frameWidth || frame.Height != _frameHeight)
        {
            return Failure(
                StitchStepKind.NeedsUserAction,
                $"The scrolling viewport changed from {_frameWidth}×{_frameHeight} to {frame.Width}×{frame.Height}. Keep the source window and selected region at a stable size.");
        }

        if (!string.Equals(frame.PixelFormat, _pixelFormat, StringComparison.OrdinalIgnoreCase))
        {
            return Failure(StitchStepKind.NeedsUserAction, "The capture pixel format changed during the Stitch Session.");
        }

        int frameBytes;

        try
        {
            frameBytes = GetRequiredByteCount(frame.Width, frame.Height);
        }
        catch (InvalidDataException exception)
        {
            return Failure(StitchStepKind.ResourceLimit, exception.Message);
        }

        byte[] nextPixels = GetPixelBuffer(frame.BgraPixels);

        if (nextPixels.Length != frameBytes)
        {
            return Failure(
                StitchStepKind.NeedsUserAction,
                "The scrolling viewport did not provide tightly packed BGRA pixels.");
        }

        // Bands are measured between the reference and this frame; the same values feed duplicate
        // detection, the shift search, splicing and the reported diagnostics for this step.
        StaticBands staticBands = DetectStaticBands(_previousPixels, nextPixels, frame.Width, frame.Height);
        // Plain same-position difference inside the bands. An empty interior yields 0 and is
        // therefore handled as a duplicate.
        double samePositionDifference = ComputeSamePositionDifference(
            _previousPixels,
            nextPixels,
            frame.Width,
            staticBands.HeaderRows,
            frame.Height - staticBands.FooterRows,
            staticBands.LeftColumns,
            frame.Width - staticBands.RightColumns);

        if (samePositionDifference <= DuplicateDifferenceThreshold)
        {
            _ignoredFrames++;
            _lastDifference = samePositionDifference;
            _lastStaticHeaderRows = staticBands.HeaderRows;
            _lastStaticFooterRows = staticBands.FooterRows;
            _lastStaticLeftColumns = staticBands.LeftColumns;
            _lastStaticRightColumns = staticBands.RightColumns;
            return Failure(
                StitchStepKind.IgnoredNearDuplicate,
                "No meaningful scrolling displacement was detected. The near-identical frame was ignored; scroll farther or Finish.",
                difference: samePositionDifference,
                staticHeaderRows: staticBands.HeaderRows,
                staticFooterRows: staticBands.FooterRows,
                staticLeftColumns: staticBands.LeftColumns,
                staticRightColumns: staticBands.RightColumns);
        }

        MatchSearchResult? bestMatch = FindBestDisplacement(
            _previousPixels,
            nextPixels,
            frame.Width,
            frame.Height,
            staticBands.HeaderRows,
            staticBands.FooterRows,
            staticBands.LeftColumns,
            staticBands.RightColumns,
            _lastDisplacement);

        // Rejected when no search was possible (for example, content shorter than the overlap
        // minimum allows or narrower than 64 px), when the best raw difference exceeds 18, or when
        // the search flagged ambiguity, which includes a failed reverse-template check.
        if (bestMatch is null
            || bestMatch.Value.Candidate.Difference > MaximumAcceptedMatchDifference
            || bestMatch.Value.Ambiguous)
        {
            _ignoredFrames++;
            _lastDifference = bestMatch?.Candidate.Difference;
            _lastStaticHeaderRows = staticBands.HeaderRows;
            _lastStaticFooterRows = staticBands.FooterRows;
            _lastStaticLeftColumns = staticBands.LeftColumns;
            _lastStaticRightColumns = staticBands.RightColumns;
            return Failure(
                StitchStepKind.AlignmentFailed,
                bestMatch?.Ambiguous == true
                    ? "GaldaVio found multiple equally plausible offsets in repetitive content. The frame was not added; scroll a different distance or continue manually."
                    : "GaldaVio could not confidently align this viewport with the previous one. The frame was not added; use a smaller scroll step and try again.",
                bestMatch?.Candidate.Displacement,
                bestMatch?.Candidate.Difference,
                staticBands.HeaderRows,
                staticBands.FooterRows,
                staticBands.LeftColumns,
                staticBands.RightColumns);
        }

        int displacement = bestMatch.Value.Candidate.Displacement;
        // Scores the zero shift with the same brightness-compensated measure and 8×5 sampling as
        // the final refinements, so the two numbers are comparable.
        double staticInteriorDifference = ComputeOverlapDifference(
            _previousPixels,
            nextPixels,
            frame.Width,
            staticBands.HeaderRows,
            frame.Height - staticBands.FooterRows,
            staticBands.LeftColumns,
            frame.Width - staticBands.RightColumns,
            0,
            sampleX: 8,
            sampleY: 5);
        // Example: a best difference of 10 needs an advantage of max(0.35, 0.5) = 0.5. A
        // zero-shift score of 10.4 then rejects the frame as changed in place, while 10.6 lets it
        // through.
        double requiredAdvantage = Math.Max(
            MinimumDisplacementAdvantage,
            bestMatch.Value.Candidate.Difference * 0.05d);

        if (staticInteriorDifference - bestMatch.Value.Candidate.Difference < requiredAdvantage)
        {
            _ignoredFrames++;
            _lastDifference = staticInteriorDifference;
            _lastStaticHeaderRows = staticBands.HeaderRows;
            _lastStaticFooterRows = staticBands.FooterRows;
            _lastStaticLeftColumns = staticBands.LeftColumns;
            _lastStaticRightColumns = staticBands.RightColumns;
            return Failure(
                StitchStepKind.IgnoredNearDuplicate,
                "The viewport changed, but GaldaVio could not prove that it moved rather than animated in place. The frame was ignored; scroll farther or Finish.",
                difference: staticInteriorDifference,
                staticHeaderRows: staticBands.HeaderRows,
                staticFooterRows: staticBands.FooterRows,
                staticLeftColumns: staticBands.LeftColumns,
                staticRightColumns: staticBands.RightColumns);
        }
        // FindBestDisplacement already caps shifts at this content height minus the same overlap
        // minimum. The test below therefore turns away only the largest shift it could return: for
        // 1000 content rows, 550 is rejected and 549 passes.
        int contentHeight = frame.Height - staticBands.FooterRows;
        int contentTop = staticBands.HeaderRows;
        int contentBottom = contentHeight;
        int previousContentHeight = contentBottom - contentTop;
        int minimumOverlapRows = Math.Max(
            AbsoluteMinimumOverlapRows,
            (int)Math.Ceiling(previousContentHeight * MinimumOverlapFraction));

        if (displacement >= previousContentHeight - minimumOverlapRows)
        {
            _ignoredFrames++;
            return Failure(
                StitchStepKind.AlignmentFailed,
                "The scroll step left too little overlapping content to stitch safely. Scroll a smaller distance and try again.",
                displacement,
                bestMatch.Value.Candidate.Difference,
                staticBands.HeaderRows,
                staticBands.FooterRows,
                staticBands.LeftColumns,
                staticBands.RightColumns);
        }

        // Matches the height AppendAlignedFrame will produce whenever the canvas is at least as
        // tall as the footer. The byte test mirrors the capacity cap in EnsureCanvasCapacity, so
        // growth within this limit cannot throw.
        int candidateHeight = checked(_canvasHeight + displacement);

        if (candidateHeight > _maximumDimension
            || checked((long)frame.Width * candidateHeight * BytesPerPixel + frameBytes * 2L + _additionalReservedBytes) > _memoryBudgetBytes)
        {
            return Failure(
                StitchStepKind.ResourceLimit,
                $"The Stitch Session reached its configured limit ({_maximumDimension:N0} px or {_memoryBudgetBytes / (1_024 * 1_024):N0} MB). Finish now or raise the scrolling limits in Settings.",
                displacement,
                bestMatch.Value.Candidate.Difference,
                staticBands.HeaderRows,
                staticBands.FooterRows,
                staticBands.LeftColumns,
                staticBands.RightColumns);
        }

        // Splices before the reference is swapped, because AppendAlignedFrame reads
        // _previousPixels as the earlier frame.
        AppendAlignedFrame(
            nextPixels,
            frame.Width,
            frame.Height,
            displacement,
            staticBands.HeaderRows,
            staticBands.FooterRows,
            staticBands.LeftColumns,
            staticBands.RightColumns,
            frameBytes);
        // The new frame becomes the reference; its buffer is kept as is, not copied.
        _previousPixels = nextPixels;
        _acceptedFrames++;
        _lastDisplacement = displacement;
        _lastDifference = bestMatch.Value.Candidate.Difference;
        _lastStaticHeaderRows = staticBands.HeaderRows;
        _lastStaticFooterRows = staticBands.FooterRows;
        _lastStaticLeftColumns = staticBands.LeftColumns;
        _lastStaticRightColumns = staticBands.RightColumns;

        return new StitchStepResult(
            StitchStepKind.Appended,
            $"Added {displacement:N0} new vertical pixels.",
            _acceptedFrames,
            _ignoredFrames,
            frame.Width,
            _canvasHeight,
            displacement,
            bestMatch.Value.Candidate.Difference,
            staticBands.HeaderRows,
            staticBands.FooterRows,
            staticBands.LeftColumns,
            staticBands.RightColumns);
    }

    /// <summary>
    /// Hands the stitched image over as a single frame. The array is trimmed to exactly width ×
    /// height × 4 bytes because growth may have over-allocated it. The duration is the larger of
    /// the given value and the first frame's, and the frame is tagged as a stitch capture.
    /// </summary>
    public AcquiredFrame BuildFrame(long durationMilliseconds)
    {
        if (_built)
        {
            throw new InvalidOperationException("A Stitch Session can build its final frame only once.");
        }

        int exactSize = GetRequiredByteCount(_frameWidth, _canvasHeight);

        if (_canvas.Length != exactSize)
        {
            Array.Resize(ref _canvas, exactSize);
        }

        byte[] pixels = _canvas;
        // After this, the session no longer holds the returned array through _canvas, and a second
        // call throws.
        _canvas = Array.Empty<byte>();
        _built = true;

        return new AcquiredFrame(
            pixels,
            _frameWidth,
            _canvasHeight,
            _source,
            _pixelFormat,
            _colorSpace,
            _alphaMode,
            _cursorIncluded,
            Math.Max(durationMilliseconds, _firstDurationMilliseconds),
            _captureScaleMetadata,
            CaptureSourceKind.Stitch,
            capturedBounds: _capturedBounds,
            captureAdapter: "stitch-session");
    }

    /// <summary>
    /// Writes the next frame into the canvas at shift d. Rows above the seam keep the reference's
    /// pixels, overlap rows from the seam down take the next frame's, the d revealed rows start
    /// where the old footer began, and the new footer comes last. Example: 1000-row frames, header
    /// 100, footer 50, d = 200, on a 1000-row canvas. The overlap is 650, content ended at canvas
    /// row 950, a seam of 300 rewrites rows 600–949, new rows fill 950–1149, the footer fills
    /// 1150–1199, and the height becomes 1200.
    /// </summary>
    private void AppendAlignedFrame(
        byte[] nextPixels,
        int width,
        int height,
        int displacement,
        int staticHeaderRows,
        int staticFooterRows,
        int staticLeftColumns,
        int staticRightColumns,
        int frameBytes)
    {
        int rowBytes = checked(width * BytesPerPixel);
        int contentTop = staticHeaderRows;
        int contentBottom = height - staticFooterRows;
        // Uses the reference frame, before it is replaced, to build fill rows for the side bands.
        PrepareStaticSideFill(
            _previousPixels,
            width,
            height,
            staticHeaderRows,
            staticFooterRows,
            staticLeftColumns,
            staticRightColumns);
        // previousContentHeight is the overlap: the number of content rows both frames share.
        int nextContentHeight = contentBottom - contentTop;
        int previousContentHeight = nextContentHeight - displacement;
        // The old footer occupies the bottom rows of the canvas, clamped to the canvas height.
        // previousCanvasContentBottom is where that footer starts, and so where the new content
        // rows go.
        int previousContentBottom = Math.Min(staticFooterRows, _canvasHeight);
        int previousCanvasContentBottom = _canvasHeight - previousContentBottom;
        // The reference's content ends just above the footer on the canvas, so its content top
        // lies one content height higher; the result is clamped so it never rises into the header
        // rows.
        int previousCanvasContentTop = Math.Max(
            staticHeaderRows,
            previousCanvasContentBottom - nextContentHeight);
        // The seam is an offset from contentTop inside the overlap, chosen where both frames agree
        // and the image is flat.
        int seamInsideOverlap = FindBestSeamRow(
            _previousPixels,
            nextPixels,
            width,
            height,
            displacement,
            contentTop,
            previousContentHeight,
            staticLeftColumns,
            width - staticRightColumns);
        // Next-frame row contentTop+s shows what reference row contentTop+s+d showed, and that row
        // sits on the canvas at previousCanvasContentTop+d+s.
        int canvasBottomPreservationStart = Math.Clamp(
            previousCanvasContentTop + displacement + seamInsideOverlap,
            0,
            previousCanvasContentBottom);
        int nextSourceBottomRow = contentTop + seamInsideOverlap;
        // Covers the overlap rows from the seam down to where new content starts; the Max keeps
        // the count from going negative.
        int copyRows = Math.Max(0, contentBottom - displacement - nextSourceBottomRow);
        int newHeight = checked(previousCanvasContentBottom + displacement + staticFooterRows);

        // Capacity is ensured before any copy, because the three copies below write straight into
        // _canvas.
        EnsureCanvasCapacity(checked(newHeight * rowBytes), frameBytes);

        if (copyRows > 0)
        {
            checked
            {
                Buffer.BlockCopy(
                    nextPixels,
                    nextSourceBottomRow * rowBytes,
                    _canvas,
                    canvasBottomPreservationStart * rowBytes,
                    copyRows * rowBytes);
            }
        }

        // The last d content rows of the next frame are the newly revealed content.
        int newRowsSourceY = contentBottom - displacement;
        int newRowsDestinationY = previousCanvasContentBottom;
        checked
        {
            Buffer.BlockCopy(
                nextPixels,
                newRowsSourceY * rowBytes,
                _canvas,
                newRowsDestinationY * rowBytes,
                displacement * rowBytes);
        }

        // The newest frame's footer always ends the canvas; the earlier footer's rows were already
        // overwritten by new content.
        if (staticFooterRows > 0)
        {
            checked
            {
                Buffer.BlockCopy(
                    nextPixels,
                    contentBottom * rowBytes,
                    _canvas,
                    (newRowsDestinationY + displacement) * rowBytes,
                    staticFooterRows * rowBytes);
            }
        }

        // Side bands are painted from the seam, never above the first fill row, down to the end of
        // the new content, so footer rows stay as captured.
        ApplyStaticSideFill(
            Math.Max(_staticSideFillStartRow, canvasBottomPreservationStart),
            newRowsDestinationY + displacement,
            width,
            staticLeftColumns,
            staticRightColumns);
        _canvasHeight = newHeight;
    }

    /// <summary>
    /// Does nothing when there are no side bands. Otherwise it fixes the fill start row once, at
    /// the frame's content bottom, and builds a fill row for each side that has none or whose width
    /// no longer matches. Example: with header 100 and footer 50 in a 1000-row frame, painting can
    /// start no higher than row 950.
    /// </summary>
    private void PrepareStaticSideFill(
        byte[] pixels,
        int width,
        int height,
        int staticHeaderRows,
        int staticFooterRows,
        int staticLeftColumns,
        int staticRightColumns)
    {
        if (staticLeftColumns <= 0 && staticRightColumns <= 0)
        {
            return;
        }

        int contentTop = staticHeaderRows;
        int contentBottom = height - staticFooterRows;

        if (_staticSideFillStartRow == int.MaxValue)
        {
            _staticSideFillStartRow = Math.Max(contentTop, contentBottom);
        }

        if (staticLeftColumns > 0 && (_leftStaticFill is null || _leftStaticFill.Length != staticLeftColumns * BytesPerPixel))
        {
            _leftStaticFill = CreateStaticSideFillRow(pixels, width, contentTop, contentBottom, 0, staticLeftColumns);
        }

        if (staticRightColumns > 0 && (_rightStaticFill is null || _rightStaticFill.Length != staticRightColumns * BytesPerPixel))
        {
            _rightStaticFill = CreateStaticSideFillRow(
                pixels,
                width,
                contentTop,
                contentBottom,
                width - staticRightColumns,
                staticRightColumns);
        }
    }

    /// <summary>
    /// For each column, picks the most frequent BGRA value among every fourth content row, so the
    /// fill takes the column's dominant color rather than a blend. Ties go to the value that
    /// reached the winning count first. An empty row range leaves the column as zero bytes.
    /// </summary>
    private static byte[] CreateStaticSideFillRow(
        byte[] pixels,
        int width,
        int contentTop,
        int contentBottom,
        int startColumn,
        int columnCount)
    {
        byte[] fill = new byte[checked(columnCount * BytesPerPixel)];
        // One dictionary is reused and cleared for each column to avoid reallocating it.
        var frequencies = new Dictionary<uint, int>();

        for (int column = 0; column < columnCount; column++)
        {
            frequencies.Clear();
            int sourceColumn = startColumn + column;
            uint bestPixel = 0;
            int bestFrequency = -1;

            for (int sourceY = contentTop; sourceY < contentBottom; sourceY += 4)
            {
                int sourceIndex = checked((sourceY * width + sourceColumn) * BytesPerPixel);
                uint pixel = PackPixel(pixels, sourceIndex);
                int frequency = frequencies.TryGetValue(pixel, out int existing) ? existing + 1 : 1;
                frequencies[pixel] = frequency;

                if (frequency > bestFrequency)
                {
                    bestPixel = pixel;
                    bestFrequency = frequency;
                }
            }

            // Unpacks in the same byte order PackPixel used, so each channel returns to its B, G,
            // R, A slot.
            int destinationIndex = column * BytesPerPixel;
            fill[destinationIndex] = (byte)bestPixel;
            fill[destinationIndex + 1] = (byte)(bestPixel >> 8);
            fill[destinationIndex + 2] = (byte)(bestPixel >> 16);
            fill[destinationIndex + 3] = (byte)(bestPixel >> 24);
        }

        return fill;
    }

    /// <summary>
    /// Overwrites the outer columns of canvas rows [startRow, endRow) with the stored fill rows.
    /// The byte counts are the smaller of the current band width and the stored fill, so a band
    /// that is narrower this step paints only its own width.
    /// </summary>
    private void ApplyStaticSideFill(
        int startRow,
        int endRow,
        int width,
        int staticLeftColumns,
        int staticRightColumns)
    {
        if (startRow >= endRow)
        {
            return;
        }

        int rowBytes = checked(width * BytesPerPixel);
        int leftBytes = Math.Min(staticLeftColumns * BytesPerPixel, _leftStaticFill?.Length ?? 0);
        int rightBytes = Math.Min(staticRightColumns * BytesPerPixel, _rightStaticFill?.Length ?? 0);

        for (int row = startRow; row < endRow; row++)
        {
            int rowStart = checked(row * rowBytes);

            if (leftBytes > 0 && _leftStaticFill is not null)
            {
                Buffer.BlockCopy(_leftStaticFill, 0, _canvas, rowStart, leftBytes);
            }

            if (rightBytes > 0 && _rightStaticFill is not null)
            {
                // The right fill is placed so that it ends at the row's last byte.
                Buffer.BlockCopy(_rightStaticFill, 0, _canvas, checked(rowStart + rowBytes - rightBytes), rightBytes);
            }
        }
    }

    /// <summary>
    /// Packs the four bytes of a pixel into a uint with the first (blue) byte lowest; used as a
    /// dictionary key and unpacked again by CreateStaticSideFillRow.
    /// </summary>
    private static uint PackPixel(byte[] pixels, int index) =>
        pixels[index] |
        ((uint)pixels[index + 1] << 8) |
        ((uint)pixels[index + 2] << 16) |
        ((uint)pixels[index + 3] << 24);

    /// <summary>
    /// Grows _canvas to at least requiredBytes by doubling, capped at what the budget leaves after
    /// two frames and the reserve. It throws InvalidOperationException when even the cap is too
    /// small. Example: with an 8 MB canvas, 9 MB needed and a 200 MB cap, the canvas becomes 16 MB.
    /// Array.Resize keeps the existing bytes.
    /// </summary>
    private void EnsureCanvasCapacity(int requiredBytes, int frameBytes)
    {
        if (_canvas.Length >= requiredBytes)
        {
            return;
        }

        int maximumCanvasBytes = checked(_memoryBudgetBytes - frameBytes * 2 - _additionalReservedBytes);

        if (requiredBytes > maximumCanvasBytes)
        {
            throw new InvalidOperationException(
                "The Stitch Session exceeded its memory budget while growing the incremental canvas.");
        }

        int newSize = _canvas.Length;

        while (newSize < requiredBytes)
        {
            newSize = checked((int)Math.Min(
                maximumCanvasBytes,
                Math.Max(requiredBytes, newSize * 2L)));

            if (newSize < requiredBytes)
            {
                throw new InvalidOperationException(
                    "The Stitch Session exceeded its memory budget while growing the incremental canvas.");
            }
        }

        Array.Resize(ref _canvas, newSize);
    }

    /// <summary>
    /// Band sizes in pixels, each measured from its frame edge; zero means no band on that side.
    /// </summary>
    private readonly record struct StaticBands(
        int HeaderRows,
        int FooterRows,
        int LeftColumns,
        int RightColumns);

    /// <summary>
    /// Counts rows from the top and then from the bottom, and columns from the left and then from
    /// the right, whose sampled luma differs by at most 2.2 between the two frames. Header and
    /// footer share one limit of a third of the height (at most 320), so together they never exceed
    /// it; left and right share a third of the width. Runs of fewer than 8 are set to zero.
    /// </summary>
    private static StaticBands DetectStaticBands(byte[] previous, byte[] next, int width, int height)
    {
        int headerLimit = Math.Min(MaximumStaticBandRows, Math.Max(0, height / 3));
        int headerRows = 0;

        while (headerRows < headerLimit && ComputeRowDifference(previous, next, width, headerRows) <= 2.2d)
        {
            headerRows++;
        }

        int footerRows = 0;

        while (footerRows < headerLimit - headerRows &&
               ComputeRowDifference(previous, next, width, height - footerRows - 1) <= 2.2d)
        {
            footerRows++;
        }

        if (headerRows < 8)
        {
            headerRows = 0;
        }

        if (footerRows < 8)
        {
            footerRows = 0;
        }

        int sideLimit = Math.Min(MaximumStaticBandRows, Math.Max(0, width / 3));
        int leftColumns = 0;

        // Column comparisons sample every 12th row over the full height, including any header and
        // footer.
        while (leftColumns < sideLimit && ComputeColumnDifference(previous, next, width, height, leftColumns) <= 2.2d)
        {
            leftColumns++;
        }

        int rightColumns = 0;

        while (rightColumns < sideLimit - leftColumns &&
               ComputeColumnDifference(previous, next, width, height, width - rightColumns - 1) <= 2.2d)
        {
            rightColumns++;
        }

        if (leftColumns < 8)
        {
            leftColumns = 0;
        }

        if (rightColumns < 8)
        {
            rightColumns = 0;
        }

        return new StaticBands(headerRows, footerRows, leftColumns, rightColumns);
    }

    /// <summary>
    /// Difference is the raw image score; AdjustedDifference adds the temporal penalty. Candidates
    /// are ranked by the adjusted value, while TryAppend's acceptance thresholds use the raw one.
    /// </summary>
    private readonly record struct MatchCandidate(int Displacement, double Difference, double AdjustedDifference);
    /// <summary>
    /// Ambiguous is set when a clearly different shift scores almost as well, or when the reverse
    /// template check disagrees.
    /// </summary>
    private readonly record struct MatchSearchResult(MatchCandidate Candidate, bool Ambiguous);

    /// <summary>
    /// Gathers candidate shifts from several searches, refines each, and keeps the best by adjusted
    /// score. Seeds come from three column strips and their consensus, the luma pyramid, a
    /// full-width scan every 8 rows, and the previous shift. Returns null when the content cannot
    /// hold a 4-row shift with the required overlap, or is narrower than 64 px.
    /// </summary>
    private static MatchSearchResult? FindBestDisplacement(
        byte[] previous,
        byte[] next,
        int width,
        int height,
        int headerRows,
        int footerRows,
        int leftColumns,
        int rightColumns,
        int? temporalPrior)
    {
        int contentTop = headerRows;
        int contentBottom = height - footerRows;
        int contentHeight = contentBottom - contentTop;
        int minimumOverlapRows = Math.Max(
            AbsoluteMinimumOverlapRows,
            (int)Math.Ceiling(contentHeight * MinimumOverlapFraction));
        // Example: 1000 content rows give 550; 100 rows give 100 − 48 = 52; below 52 rows the
        // maximum drops under 4 and the search gives up.
        int maximumShift = contentHeight - minimumOverlapRows;

        if (maximumShift < MinimumDisplacement)
        {
            return null;
        }

        int contentLeft = leftColumns;
        int contentRight = width - rightColumns;
        int contentWidth = contentRight - contentLeft;

        if (contentWidth < 64)
        {
            return null;
        }

        var seeds = new HashSet<int>();
        var strips = CreateSamplingStrips(contentLeft, contentRight);
        var stripCandidates = new List<MatchCandidate>(strips.Length);

        foreach (SamplingStrip strip in strips)
        {
            MatchCandidate? candidate = FindStripCandidate(
                previous,
                next,
                width,
                contentTop,
                contentBottom,
                strip.Left,
                strip.Right,
                maximumShift,
                temporalPrior);

            if (candidate is { } bestCandidate)
            {
                stripCandidates.Add(bestCandidate);
                seeds.Add(bestCandidate.Displacement);
            }
        }

        // Example: strip shifts 200, 204 and 260 have median 204 and tolerance max(12, 37) = 37.
        // So 200 and 204 agree, 260 is ignored, and their average 202 is added as a seed.
        if (stripCandidates.Count >= 2)
        {
            int[] sortedDisplacements = stripCandidates
                .Select(candidate => candidate.Displacement)
                .Order()
                .ToArray();
            int median = sortedDisplacements[sortedDisplacements.Length / 2];
            int outlierTolerance = Math.Max(
                PyramidCoarseStep,
                (int)Math.Round(median * 0.18d));
            MatchCandidate[] agreeingCandidates = stripCandidates
                .Where(candidate => Math.Abs(candidate.Displacement - median) <= outlierTolerance)
                .ToArray();

            if (agreeingCandidates.Length >= 2)
            {
                seeds.Add((int)Math.Round(agreeingCandidates.Average(candidate => candidate.Displacement)));
            }
        }

        MatchPyramid pyramid = BuildMatchPyramid(
            previous,
            next,
            width,
            contentTop,
            contentBottom,
            contentLeft,
            contentRight);

        foreach (int seed in FindPyramidSeeds(pyramid, maximumShift, temporalPrior))
        {
            seeds.Add(seed);
        }

        // The full-width coarse scan tests every 8th shift with 18×12 sampling; its ten best are
        // kept as seeds.
        var coarseCandidates = new List<MatchCandidate>();

        for (int candidate = MinimumDisplacement; candidate <= maximumShift; candidate += 8)
        {
            double absoluteDifference = ComputeOverlapDifference(
                previous,
                next,
                width,
                contentTop,
                contentBottom,
                contentLeft,
                contentRight,
                candidate,
                sampleX: 18,
                sampleY: PyramidCoarseStep);

            coarseCandidates.Add(
                new MatchCandidate(
                    candidate,
                    absoluteDifference,
                    absoluteDifference + TemporalPenalty(candidate, temporalPrior)));
        }

        foreach (MatchCandidate candidate in coarseCandidates.OrderBy(candidate => candidate.AdjustedDifference).Take(10))
        {
            seeds.Add(candidate.Displacement);
        }

        // The previous shift is tried directly, but only when it lies in this frame's valid range.
        if (temporalPrior is { } prior
            && prior >= MinimumDisplacement
            && prior <= maximumShift)
        {
            seeds.Add(prior);
        }

        if (seeds.Count == 0)
        {
            return null;
        }

        // Different seeds can refine to the same shift, so only the best-scoring entry for each
        // shift is kept before ranking.
        MatchCandidate[] rankedSeeds = seeds
            .Select(seed => RefineCandidate(
                previous,
                next,
                width,
                contentTop,
                contentBottom,
                contentLeft,
                contentRight,
                maximumShift,
                temporalPrior,
                seed))
            .GroupBy(candidate => candidate.Displacement)
            .Select(group => group.OrderBy(candidate => candidate.AdjustedDifference).First())
            .OrderBy(candidate => candidate.AdjustedDifference)
            .ToArray();

        if (rankedSeeds.Length == 0)
        {
            return null;
        }

        MatchCandidate best = rankedSeeds[0];
        // Example: a best shift of 300 with difference 5 needs an alternative at least max(8, 24)
        // = 24 rows away. That alternative makes the result ambiguous if its adjusted score is
        // within max(0.3, 0.15) = 0.3 of the best.
        int minimumSeparation = Math.Max(
            MinimumAmbiguousDisplacementSeparation,
            (int)Math.Round(best.Displacement * 0.08d));
        MatchCandidate? distinctAlternative = null;

        foreach (MatchCandidate candidate in rankedSeeds.Skip(1))
        {
            if (Math.Abs(candidate.Displacement - best.Displacement) >= minimumSeparation)
            {
                distinctAlternative = candidate;
                break;
            }
        }

        double ambiguityMargin = Math.Max(
            AmbiguousMatchMargin,
            best.Difference * 0.03d);
        bool ambiguous = distinctAlternative is { } alternativeCandidate
            && alternativeCandidate.AdjustedDifference - best.AdjustedDifference <= ambiguityMargin;
        // An independent confirmation; it can also move the result by one row.
        MatchCandidate? reverseTemplateRefinement = RefineWithReverseTemplateAgreement(
            previous,
            next,
            width,
            contentTop,
            contentBottom,
            contentLeft,
            contentRight,
            maximumShift,
            temporalPrior,
            best);

        // When the reverse check disagrees, the unrefined best is returned flagged as ambiguous,
        // which TryAppend rejects.
        return reverseTemplateRefinement is null
            ? new MatchSearchResult(best, true)
            : new MatchSearchResult(reverseTemplateRefinement.Value, ambiguous);
    }

    /// <summary>
    /// Single-byte luma image of the content area. Scale is how many full-resolution rows one level
    /// row covers: 2 at half resolution, 4 at quarter resolution.
    /// </summary>
    private readonly record struct LumaLevel(byte[] Pixels, int Width, int Height, int Scale);

    private readonly record struct MatchPyramid(
        LumaLevel PreviousHalf,
        LumaLevel NextHalf,
        LumaLevel PreviousQuarter,
        LumaLevel NextQuarter);

    /// <summary>
    /// Both levels cover only the content rectangle, so level row 0 corresponds to contentTop.
    /// </summary>
    private static MatchPyramid BuildMatchPyramid(
        byte[] previous,
        byte[] next,
        int width,
        int contentTop,
        int contentBottom,
        int contentLeft,
        int contentRight)
    {
        LumaLevel previousHalf = CreateHalfResolutionLuma(
            previous,
            width,
            contentTop,
            contentBottom,
            contentLeft,
            contentRight);
        LumaLevel nextHalf = CreateHalfResolutionLuma(
            next,
            width,
            contentTop,
            contentBottom,
            contentLeft,
            contentRight);

        return new MatchPyramid(
            previousHalf,
            nextHalf,
            DownsampleLuma(previousHalf),
            DownsampleLuma(nextHalf));
    }

    /// <summary>
    /// Coarse-to-fine seed search by normalized correlation. Every multiple of 12 up to
    /// maximumShift is scored at quarter resolution. The best 12 are rescanned ±32 rows in 4-row
    /// steps at half resolution, and the 12 best shifts from that scan are returned. Shifts below
    /// 12 are tried only within reach of a coarse winner.
    /// </summary>
    private static int[] FindPyramidSeeds(
        MatchPyramid pyramid,
        int maximumShift,
        int? temporalPrior)
    {
        var coarseCandidates = new List<MatchCandidate>();

        for (int shift = PyramidCoarseStep; shift <= maximumShift; shift += PyramidCoarseStep)
        {
            double penalty = ComputeNccPenalty(
                pyramid.PreviousQuarter,
                pyramid.NextQuarter,
                shift);
            coarseCandidates.Add(new MatchCandidate(
                shift,
                penalty,
                penalty + TemporalPenalty(shift, temporalPrior)));
        }

        if (coarseCandidates.Count == 0)
        {
            return Array.Empty<int>();
        }

        var mediumCandidates = new Dictionary<int, MatchCandidate>();

        foreach (MatchCandidate coarse in coarseCandidates
                     .OrderBy(candidate => candidate.AdjustedDifference)
                     .Take(PyramidCoarseStep))
        {
            int first = Math.Max(MinimumDisplacement, coarse.Displacement - PyramidMediumRadius);
            int last = Math.Min(maximumShift, coarse.Displacement + PyramidMediumRadius);
            int remainder = first % MinimumDisplacement;

            if (remainder != 0)
            {
                first += MinimumDisplacement - remainder;
            }

            for (int shift = first; shift <= last; shift += MinimumDisplacement)
            {
                double penalty = ComputeNccPenalty(
                    pyramid.PreviousHalf,
                    pyramid.NextHalf,
                    shift);
                var candidate = new MatchCandidate(
                    shift,
                    penalty,
                    penalty + TemporalPenalty(shift, temporalPrior));

                // Neighbouring ±32 windows revisit the same shift, so only one entry per shift is
                // kept.
                if (!mediumCandidates.TryGetValue(shift, out MatchCandidate existing)
                    || candidate.AdjustedDifference < existing.AdjustedDifference)
                {
                    mediumCandidates[shift] = candidate;
                }
            }
        }

        return mediumCandidates.Values
            .OrderBy(candidate => candidate.AdjustedDifference)
            .Take(PyramidCoarseStep)
            .Select(candidate => candidate.Displacement)
            .ToArray();
    }

    /// <summary>
    /// Averages 2×2 blocks of luma over the content rectangle, with the result rounded down. An odd
    /// last row or column is dropped; the bounds checks matter only when a side is a single pixel.
    /// </summary>
    private static LumaLevel CreateHalfResolutionLuma(
        byte[] pixels,
        int width,
        int contentTop,
        int contentBottom,
        int contentLeft,
        int contentRight)
    {
        int sourceWidth = contentRight - contentLeft;
        int sourceHeight = contentBottom - contentTop;
        int targetWidth = Math.Max(1, sourceWidth / 2);
        int targetHeight = Math.Max(1, sourceHeight / 2);
        byte[] levelPixels = new byte[checked(targetWidth * targetHeight)];

        for (int y = 0; y < targetHeight; y++)
        {
            int sourceStartY = contentTop + y * 2;

            for (int x = 0; x < targetWidth; x++)
            {
                int sourceStartX = contentLeft + x * 2;
                int sum = 0;
                int count = 0;

                for (int subY = 0; subY < 2 && sourceStartY + subY < contentBottom; subY++)
                {
                    for (int subX = 0; subX < 2 && sourceStartX + subX < contentRight; subX++)
                    {
                        int index = checked(((sourceStartY + subY) * width + sourceStartX + subX) * BytesPerPixel);
                        sum += Luma(pixels, index);
                        count++;
                    }
                }

                levelPixels[y * targetWidth + x] = (byte)(sum / Math.Max(1, count));
            }
        }

        return new LumaLevel(levelPixels, targetWidth, targetHeight, 2);
    }

    /// <summary>
    /// Halves a luma level again with the same 2×2 averaging, and doubles Scale to match.
    /// </summary>
    private static LumaLevel DownsampleLuma(LumaLevel source)
    {
        int targetWidth = Math.Max(1, source.Width / 2);
        int targetHeight = Math.Max(1, source.Height / 2);
        byte[] levelPixels = new byte[checked(targetWidth * targetHeight)];

        for (int y = 0; y < targetHeight; y++)
        {
            int sourceStartY = y * 2;

            for (int x = 0; x < targetWidth; x++)
            {
                int sourceStartX = x * 2;
                int sum = 0;
                int count = 0;

                for (int subY = 0; subY < 2 && sourceStartY + subY < source.Height; subY++)
                {
                    for (int subX = 0; subX < 2 && sourceStartX + subX < source.Width; subX++)
                    {
                        sum += source.Pixels[(sourceStartY + subY) * source.Width + sourceStartX + subX];
                        count++;
                    }
                }

                levelPixels[y * targetWidth + x] = (byte)(sum / Math.Max(1, count));
            }
        }

        return new LumaLevel(levelPixels, targetWidth, targetHeight, checked(source.Scale * 2));
    }

    /// <summary>
    /// Scores a shift by the Pearson correlation between the top rows of the next level and the
    /// previous level's rows that lie shiftInLevel lower. It samples every second row and column,
    /// over at most a third of the level's height. The penalty is (1 − r) × 20, from 0 for matching
    /// patterns to 40 for inverted ones; r = 0.9 gives 2. A shift outside the level, too few
    /// samples or no variance returns double.MaxValue.
    /// </summary>
    private static double ComputeNccPenalty(
        LumaLevel previous,
        LumaLevel next,
        int shiftPixels)
    {
        // Integer division: a shift of 14 at scale 4 becomes 3 level rows, so nearby shifts can
        // score the same.
        int shiftInLevel = shiftPixels / previous.Scale;

        if (shiftInLevel <= 0
            || shiftInLevel >= previous.Height
            || previous.Width != next.Width
            || previous.Height != next.Height)
        {
            return double.MaxValue;
        }

        int overlap = previous.Height - shiftInLevel;
        int sampleHeight = Math.Max(4, Math.Min(overlap, previous.Height / 3));
        double sumPrevious = 0;
        double sumNext = 0;
        double sumPreviousSquared = 0;
        double sumNextSquared = 0;
        double sumProduct = 0;
        long samples = 0;

        for (int y = 0; y < sampleHeight; y += 2)
        {
            int previousRow = (y + shiftInLevel) * previous.Width;
            int nextRow = y * next.Width;

            for (int x = 0; x < previous.Width; x += 2)
            {
                byte a = previous.Pixels[previousRow + x];
                byte b = next.Pixels[nextRow + x];
                sumPrevious += a;
                sumNext += b;
                sumPreviousSquared += a * a;
                sumNextSquared += b * b;
                sumProduct += a * b;
                samples++;
            }
        }

        if (samples < 8)
        {
            return double.MaxValue;
        }

        // These are the sums of squares and products about the mean, all scaled by the same sample
        // count, so their ratio is the correlation. Any uniform brightness or contrast change
        // cancels out.
        double covariance = sumProduct - sumPrevious * sumNext / samples;
        double varianceA = sumPreviousSquared - sumPrevious * sumPrevious / samples;
        double varianceB = sumNextSquared - sumNext * sumNext / samples;
        double denominator = Math.Sqrt(Math.Max(0, varianceA) * Math.Max(0, varianceB));

        if (denominator <= 0.0001d)
        {
            return double.MaxValue;
        }

        double correlation = Math.Clamp(covariance / denominator, -1d, 1d);
        return (1d - correlation) * 20d;
    }

    /// <summary>
    /// Confirms the chosen shift with the separate top-template measure: the best reverse shift
    /// within ±4 must lie within 1 row of it. If it does, the result is the best of the agreed
    /// shift and its two neighbours, scored with the densest sampling (every 6th column, every 3rd
    /// row); otherwise it is null. Example: best 200, reverse 201, so 200, 201 and 202 are
    /// compared.
    /// </summary>
    private static MatchCandidate? RefineWithReverseTemplateAgreement(
        byte[] previous,
        byte[] next,
        int width,
        int contentTop,
        int contentBottom,
        int contentLeft,
        int contentRight,
        int maximumShift,
        int? temporalPrior,
        MatchCandidate candidate)
    {
        MatchCandidate? reverseCandidate = FindReverseTemplateCandidate(
            previous,
            next,
            width,
            contentTop,
            contentBottom,
            contentLeft,
            contentRight,
            maximumShift,
            temporalPrior,
            candidate.Displacement);

        if (reverseCandidate is null
            || Math.Abs(reverseCandidate.Value.Displacement - candidate.Displacement) > ReverseTemplateAgreementTolerance)
        {
            return null;
        }

        int agreedCenter = reverseCandidate.Value.Displacement;
        MatchCandidate? bestRefinement = null;

        for (int shift = Math.Max(MinimumDisplacement, agreedCenter - 1);
             shift <= Math.Min(maximumShift, agreedCenter + 1);
             shift++)
        {
            double difference = ComputeOverlapDifference(
                previous,
                next,
                width,
                contentTop,
                contentBottom,
                contentLeft,
                contentRight,
                shift,
                sampleX: 6,
                sampleY: 3);
            var refined = new MatchCandidate(
                shift,
                difference,
                difference + TemporalPenalty(shift, temporalPrior));

            if (bestRefinement is null || refined.AdjustedDifference < bestRefinement.Value.AdjustedDifference)
            {
                bestRefinement = refined;
            }
        }

        return bestRefinement;
    }

    /// <summary>
    /// Scans every shift within ±4 of center, clipped to [4, maximumShift], with the top-template
    /// measure. Returns null only when that range is empty.
    /// </summary>
    private static MatchCandidate? FindReverseTemplateCandidate(
        byte[] previous,
        byte[] next,
        int width,
        int contentTop,
        int contentBottom,
        int contentLeft,
        int contentRight,
        int maximumShift,
        int? temporalPrior,
        int center)
    {
        MatchCandidate? best = null;
        int first = Math.Max(MinimumDisplacement, center - ReverseTemplateRefinementRadius);
        int last = Math.Min(maximumShift, center + ReverseTemplateRefinementRadius);

        for (int shift = first; shift <= last; shift++)
        {
            double difference = ComputeTopNewTemplateDifference(
                previous,
                next,
                width,
                contentTop,
                contentBottom,
                contentLeft,
                contentRight,
                shift);
            var candidate = new MatchCandidate(
                shift,
                difference,
                difference + TemporalPenalty(shift, temporalPrior));

            if (best is null || candidate.AdjustedDifference < best.Value.AdjustedDifference)
            {
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// Compares the unique new top slice from the later screenshot against the content that physically
    /// scrolled upward into lower coordinates of the earlier screenshot. It is the reverse orientation of
    /// the primary matcher and is accepted only when both orientations select the same alignment.
    /// </summary>
    private static double ComputeTopNewTemplateDifference(
        byte[] previous,
        byte[] next,
        int width,
        int contentTop,
        int contentBottom,
        int contentLeft,
        int contentRight,
        int shift)
    {
        int overlap = contentBottom - contentTop - shift;

        if (overlap <= 0)
        {
            return double.MaxValue;
        }

        // Example: an overlap of 600 compares min(192, 300) = 192 rows. An overlap of 30 gives
        // max(24, 15) = 24 rows, which the overlap still allows.
        int newRows = Math.Min(overlap, Math.Max(24, Math.Min(192, overlap / 2)));
        long brightnessDelta = 0;
        long samples = 0;

        for (int row = 0; row < newRows; row += 4)
        {
            int previousY = contentTop + row + shift;
            int nextY = contentTop + row;

            for (int x = contentLeft; x < contentRight; x += 8)
            {
                int previousIndex = checked((previousY * width + x) * BytesPerPixel);
                int nextIndex = checked((nextY * width + x) * BytesPerPixel);
                brightnessDelta += Luma(previous, previousIndex) - Luma(next, nextIndex);
                samples++;
            }
        }

        if (samples == 0)
        {
            return double.MaxValue;
        }

        // The mean brightness offset is subtracted afterwards, so a uniform brightening or dimming
        // between the frames is not counted as a mismatch.
        double meanBrightnessDelta = brightnessDelta / (double)samples;
        double absoluteDifference = 0;

        for (int row = 0; row < newRows; row += 4)
        {
            int previousY = contentTop + row + shift;
            int nextY = contentTop + row;
            absoluteDifference += ComputeDirectionalTemplateRowDifference(
                previous,
                next,
                width,
                previousY,
                nextY,
                contentLeft,
                contentRight,
                meanBrightnessDelta);
        }

        // Divided by the sample count from the first pass, which covers the same rows and columns,
        // so this is a mean per sample.
        return absoluteDifference / samples;
    }

    /// <summary>
    /// Sums, for one row pair and every 8th column, the absolute luma difference after subtracting
    /// the mean offset; the caller divides by the sample count.
    /// </summary>
    private static double ComputeDirectionalTemplateRowDifference(
        byte[] previous,
        byte[] next,
        int width,
        int previousY,
        int nextY,
        int contentLeft,
        int contentRight,
        double meanBrightnessDelta)
    {
        double difference = 0;

        for (int x = contentLeft; x < contentRight; x += 8)
        {
            int previousIndex = checked((previousY * width + x) * BytesPerPixel);
            int nextIndex = checked((nextY * width + x) * BytesPerPixel);
            difference += Math.Abs(
                (Luma(previous, previousIndex) - Luma(next, nextIndex)) - meanBrightnessDelta);
        }

        return difference;
    }

    /// <summary>
    /// Two-stage refinement of one seed. First a ±32-row scan on a 4-row grid sampled every 12th
    /// column and 8th row, then a ±4-row single-step scan around its winner sampled every 8th
    /// column and 5th row. Without a medium winner, the fine scan centres on the seed clamped into
    /// [4, maximumShift].
    /// </summary>
    private static MatchCandidate RefineCandidate(
        byte[] previous,
        byte[] next,
        int width,
        int contentTop,
        int contentBottom,
        int contentLeft,
        int contentRight,
        int maximumShift,
        int? temporalPrior,
        int seed)
    {
        MatchCandidate? bestMedium = null;
        int first = Math.Max(MinimumDisplacement, seed - PyramidMediumRadius);
        int last = Math.Min(maximumShift, seed + PyramidMediumRadius);
        // Rounds the start up to a multiple of 4 (13 becomes 16), so the medium scan always stays
        // on the same 4-row grid.
        int remainder = first % MinimumDisplacement;

        if (remainder != 0)
        {
            first += MinimumDisplacement - remainder;
        }

        for (int shift = first; shift <= last; shift += 4)
        {
            double difference = ComputeOverlapDifference(
                previous,
                next,
                width,
                contentTop,
                contentBottom,
                contentLeft,
                contentRight,
                shift,
                PyramidCoarseStep,
                8);
            var candidate = new MatchCandidate(
                shift,
                difference,
                difference + TemporalPenalty(shift, temporalPrior));

            if (bestMedium is null || candidate.AdjustedDifference < bestMedium.Value.AdjustedDifference)
            {
                bestMedium = candidate;
            }
        }

        int center = bestMedium?.Displacement ?? Math.Clamp(seed, MinimumDisplacement, maximumShift);
        MatchCandidate? bestFine = null;

        for (int shift = Math.Max(MinimumDisplacement, center - 4);
             shift <= Math.Min(maximumShift, center + 4);
             shift++)
        {
            double difference = ComputeOverlapDifference(
                previous,
                next,
                width,
                contentTop,
                contentBottom,
                contentLeft,
                contentRight,
                shift,
                sampleX: 8,
                sampleY: 5);
            var candidate = new MatchCandidate(
                shift,
                difference,
                difference + TemporalPenalty(shift, temporalPrior));

            if (bestFine is null || candidate.AdjustedDifference < bestFine.Value.AdjustedDifference)
            {
                bestFine = candidate;
            }
        }

        return bestFine ?? bestMedium ?? new MatchCandidate(seed, double.MaxValue, double.MaxValue);
    }

    /// <summary>
    /// Finds the best shift using only one column strip. It runs a coarse scan every 8 rows sampled
    /// every 24th column and 20th row. For each of the 8 best it does a ±12-row scan in 2-row
    /// steps, then a ±3-row single-step scan with denser sampling, replacing the candidate only
    /// when the adjusted score drops. Returns the lowest refined result, or null when the coarse
    /// range is empty.
    /// </summary>
    private static MatchCandidate? FindStripCandidate(
        byte[] previous,
        byte[] next,
        int width,
        int contentTop,
        int contentBottom,
        int contentLeft,
        int contentRight,
        int maximumShift,
        int? temporalPrior)
    {
        var coarseCandidates = new List<MatchCandidate>();

        for (int candidate = MinimumDisplacement; candidate <= maximumShift; candidate += 8)
        {
            double difference = ComputeOverlapDifference(
                previous,
                next,
                width,
                contentTop,
                contentBottom,
                contentLeft,
                contentRight,
                candidate,
                sampleX: 24,
                sampleY: 20);
            double adjusted = difference + TemporalPenalty(candidate, temporalPrior);
            coarseCandidates.Add(new MatchCandidate(candidate, difference, adjusted));
        }

        if (coarseCandidates.Count == 0)
        {
            return null;
        }

        MatchCandidate? rankedCandidate = null;

        foreach (MatchCandidate coarse in coarseCandidates
                     .OrderBy(candidate => candidate.AdjustedDifference)
                     .Take(8))
        {
            MatchCandidate best = coarse;

            for (int candidate = Math.Max(
                        MinimumDisplacement,
                        coarse.Displacement - PyramidCoarseStep);
                 candidate <= Math.Min(maximumShift, coarse.Displacement + PyramidCoarseStep);
                 candidate += 2)
            {
                double difference = ComputeOverlapDifference(
                    previous,
                    next,
                    width,
                    contentTop,
                    contentBottom,
                    contentLeft,
                    contentRight,
                    candidate,
                    sampleX: 14,
                    sampleY: 10);
                double adjusted = difference + TemporalPenalty(candidate, temporalPrior);

                if (adjusted < best.AdjustedDifference)
                {
                    best = new MatchCandidate(candidate, difference, adjusted);
                }
            }

            MatchCandidate refined = best;

            for (int candidate = Math.Max(MinimumDisplacement, best.Displacement - 3);
                 candidate <= Math.Min(maximumShift, best.Displacement + 3);
                 candidate++)
            {
                double difference = ComputeOverlapDifference(
                    previous,
                    next,
                    width,
                    contentTop,
                    contentBottom,
                    contentLeft,
                    contentRight,
                    candidate,
                    sampleX: 8,
                    sampleY: 5);
                double adjusted = difference + TemporalPenalty(candidate, temporalPrior);

                if (adjusted < refined.AdjustedDifference)
                {
                    refined = new MatchCandidate(candidate, difference, adjusted);
                }
            }

            if (rankedCandidate is null || refined.AdjustedDifference < rankedCandidate.Value.AdjustedDifference)
            {
                rankedCandidate = refined;
            }
        }

        return rankedCandidate;
    }

    private readonly record struct SamplingStrip(int Left, int Right);

    /// <summary>
    /// Places three strips centred at 1/5, 1/2 and 4/5 of the content width, each max(32, width/5)
    /// wide and clipped to the content; strips narrower than 24 px are dropped. Example: content
    /// 0–1000 gives 100–300, 400–600 and 700–900.
    /// </summary>
    private static SamplingStrip[] CreateSamplingStrips(int contentLeft, int contentRight)
    {
        int width = contentRight - contentLeft;
        int stripWidth = Math.Max(PyramidMediumRadius, width / 5);
        int[] centers =
        {
            contentLeft + width / 5,
            contentLeft + width / 2,
            contentLeft + width * 4 / 5
        };

        return centers
            .Select(center =>
                new SamplingStrip(
                    Math.Max(contentLeft, center - stripWidth / 2),
                    Math.Min(contentRight, center + stripWidth / 2)))
            .Where(strip => strip.Right - strip.Left >= 24)
            .ToArray();
    }

    /// <summary>
    /// Biases ranking toward the previous shift by 0.08 per row of distance, capped at 4. Example:
    /// with a prior of 200, a candidate at 230 pays 2.4 and one 50 or more rows away pays 4. With
    /// no prior there is no penalty.
    /// </summary>
    private static double TemporalPenalty(int displacement, int? prior) =>
        prior is null
            ? 0d
            : Math.Min(4d, Math.Abs(displacement - prior.Value) * 0.08d);

    /// <summary>
    /// Brightness-compensated mean absolute luma difference between next-frame content rows and the
    /// reference rows that lie shift rows lower, over the whole overlap. A first pass measures the
    /// mean offset between the frames, and a second sums deviations from it, so a uniform fade
    /// scores near 0. About 1/14 of the width is skipped at each side. Strides range from 24×20 in
    /// coarse scans down to 6×3 in the final check.
    /// </summary>
    private static double ComputeOverlapDifference(
        byte[] previous,
        byte[] next,
        int width,
        int contentTop,
        int contentBottom,
        int contentLeft,
        int contentRight,
        int shift,
        int sampleX,
        int sampleY)
    {
        int overlapHeight = contentBottom - contentTop - shift;

        if (overlapHeight <= 0)
        {
            return double.MaxValue;
        }

        int sideMargin = Math.Max(0, (contentRight - contentLeft) / 14);
        int sampleLeft = Math.Min(contentRight - 1, contentLeft + sideMargin);
        int sampleRight = Math.Max(sampleLeft + 1, contentRight - sideMargin);

        long brightnessDelta = 0;
        int samples = 0;

        // Row y of the next frame is compared with row y + shift of the reference, which is where
        // that content sat before it moved up.
        for (int sampleYOffset = 0; sampleYOffset < overlapHeight; sampleYOffset += sampleY)
        {
            int previousY = contentTop + sampleYOffset + shift;
            int nextY = contentTop + sampleYOffset;

            for (int x = sampleLeft; x < sampleRight; x += sampleX)
            {
                int previousIndex = checked((previousY * width + x) * BytesPerPixel);
                int nextIndex = checked((nextY * width + x) * BytesPerPixel);

                int previousLuma = Luma(previous, previousIndex);
                int nextLuma = Luma(next, nextIndex);
                brightnessDelta += previousLuma - nextLuma;
                samples++;
            }
        }

        if (samples == 0)
        {
            return double.MaxValue;
        }

        double meanBrightnessDelta = brightnessDelta / (double)samples;
        double absoluteDifference = 0;

        for (int sampleYOffset = 0; sampleYOffset < overlapHeight; sampleYOffset += sampleY)
        {
            int previousY = contentTop + sampleYOffset + shift;
            int nextY = contentTop + sampleYOffset;

            for (int x = sampleLeft; x < sampleRight; x += sampleX)
            {
                int previousIndex = checked((previousY * width + x) * BytesPerPixel);
                int nextIndex = checked((nextY * width + x) * BytesPerPixel);

                int previousLuma = Luma(previous, previousIndex);
                int nextLuma = Luma(next, nextIndex);
                absoluteDifference += Math.Abs(previousLuma - nextLuma - meanBrightnessDelta);
            }
        }

        return absoluteDifference / samples;
    }

    /// <summary>
    /// Compares pixels at identical positions with no brightness compensation, so a uniform fade
    /// counts as change. Samples every 12th row and 16th column; an empty region returns 0.
    /// </summary>
    private static double ComputeSamePositionDifference(
        byte[] previous,
        byte[] next,
        int width,
        int top,
        int bottom,
        int left,
        int right)
    {
        long difference = 0;
        long samples = 0;

        for (int y = top; y < bottom; y += PyramidCoarseStep)
        {
            for (int x = left; x < right; x += 16)
            {
                int index = checked((y * width + x) * BytesPerPixel);
                difference += Math.Abs(Luma(previous, index) - Luma(next, index));
                samples++;
            }
        }

        return samples == 0 ? 0 : difference / (double)samples;
    }

    /// <summary>
    /// Samples every 12th pixel across the full row, including any side bands.
    /// </summary>
    private static double ComputeRowDifference(byte[] previous, byte[] next, int width, int y)
    {
        long difference = 0;
        long samples = 0;

        for (int x = 0; x < width; x += PyramidCoarseStep)
        {
            int index = checked((y * width + x) * BytesPerPixel);
            difference += Math.Abs(Luma(previous, index) - Luma(next, index));
            samples++;
        }

        return samples == 0 ? 0 : difference / (double)samples;
    }

    private static double ComputeColumnDifference(
        byte[] previous,
        byte[] next,
        int width,
        int height,
        int x)
    {
        long difference = 0;
        long samples = 0;

        for (int y = 0; y < height; y += PyramidCoarseStep)
        {
            int index = checked((y * width + x) * BytesPerPixel);
            difference += Math.Abs(Luma(previous, index) - Luma(next, index));
            samples++;
        }

        return samples == 0 ? 0 : difference / (double)samples;
    }

    /// <summary>
    /// Chooses where inside the overlap the canvas switches from reference pixels to next-frame
    /// pixels. Every second row, at least 6 rows from each overlap edge, is scored by how much the
    /// two frames disagree there plus 0.18 times the vertical edge strength in both. The lowest
    /// score wins, favouring rows that match and are flat. Overlaps of 16 rows or fewer use their
    /// middle.
    /// </summary>
    private static int FindBestSeamRow(
        byte[] previous,
        byte[] next,
        int width,
        int height,
        int displacement,
        int contentTop,
        int overlap,
        int contentLeft,
        int contentRight)
    {
        if (overlap <= 16)
        {
            return Math.Max(0, overlap / 2);
        }

        // Kept when every scanned row is skipped.
        int bestRow = overlap - 8;
        double bestScore = double.MaxValue;
        const int margin = 6;

        for (int row = margin; row < overlap - margin; row += 2)
        {
            int previousY = contentTop + row + displacement;
            int nextY = contentTop + row;

            // Edge energy reads rows y − 1 and y + 1, so the first and last rows of the frame are
            // skipped.
            if (previousY <= 0 || previousY >= height - 1 || nextY <= 0 || nextY >= height - 1)
            {
                continue;
            }

            double rowDifference = ComputeMappedRowDifference(previous, next, width, previousY, nextY, contentLeft, contentRight);
            double edgeEnergy = (ComputeRowEdgeEnergy(previous, width, previousY, contentLeft, contentRight) +
                                 ComputeRowEdgeEnergy(next, width, nextY, contentLeft, contentRight)) * 0.18;
            double score = rowDifference + edgeEnergy;

            if (score < bestScore)
            {
                bestScore = score;
                bestRow = row;
            }
        }

        return bestRow;
    }

    /// <summary>
    /// Mean absolute luma difference between two rows, sampled every 8th column after skipping
    /// about 1/16 of the width at each side; no brightness compensation.
    /// </summary>
    private static double ComputeMappedRowDifference(
        byte[] previous,
        byte[] next,
        int width,
        int previousY,
        int nextY,
        int contentLeft,
        int contentRight)
    {
        long difference = 0;
        int samples = 0;
        int sideMargin = Math.Max(0, (contentRight - contentLeft) / 16);
        int left = Math.Min(contentRight - 1, contentLeft + sideMargin);
        int right = Math.Max(left + 1, contentRight - sideMargin);

        for (int x = left; x < right; x += 8)
        {
            int previousIndex = checked((previousY * width + x) * BytesPerPixel);
            int nextIndex = checked((nextY * width + x) * BytesPerPixel);
            difference += Math.Abs(Luma(previous, previousIndex) - Luma(next, nextIndex));
            samples++;
        }

        return samples == 0 ? 0 : difference / (double)samples;
    }

    /// <summary>
    /// Vertical gradient: the mean luma change between the rows above and below y, sampled every
    /// 8th column. Higher values mean more visible detail at that row.
    /// </summary>
    private static double ComputeRowEdgeEnergy(byte[] pixels, int width, int y, int contentLeft, int contentRight)
    {
        long energy = 0;
        int samples = 0;
        int left = Math.Max(1, contentLeft);
        int right = Math.Min(width - 1, contentRight);

        for (int x = left; x < right; x += 8)
        {
            int above = checked(((y - 1) * width + x) * BytesPerPixel);
            int below = checked(((y + 1) * width + x) * BytesPerPixel);
            energy += Math.Abs(Luma(pixels, above) - Luma(pixels, below));
            samples++;
        }

        return samples == 0 ? 0 : energy / (double)samples;
    }

    /// <summary>
    /// Integer luma from BGRA bytes, with blue first in memory. The weights sum to 256, so the
    /// shift divides by 256 with rounding; white gives (255 × 256 + 128) &gt;&gt; 8 = 255.
    /// </summary>
    private static int Luma(byte[] pixels, int index)
    {
        byte blue = pixels[index];
        byte green = pixels[index + 1];
        byte red = pixels[index + 2];
        return (red * 54 + green * 183 + blue * 19 + 128) >> 8;
    }

    /// <summary>
    /// Builds a result that leaves the canvas unchanged, carrying the current counters and canvas
    /// height. Counters are read at call time, so any increment made before the call is included.
    /// </summary>
    private StitchStepResult Failure(
        StitchStepKind kind,
        string message,
        int? displacement = null,
        double? difference = null,
        int staticHeaderRows = 0,
        int staticFooterRows = 0,
        int staticLeftColumns = 0,
        int staticRightColumns = 0) =>
        new(
            kind,
            message,
            _acceptedFrames,
            _ignoredFrames,
            _frameWidth,
            _canvasHeight,
            displacement,
            difference,
            staticHeaderRows,
            staticFooterRows,
            staticLeftColumns,
            staticRightColumns);

    /// <summary>
    /// Reuses the backing array when the memory spans a whole array, and copies otherwise. A reused
    /// array belongs to the caller, and the session keeps a reference to it as the comparison
    /// reference.
    /// </summary>
    private static byte[] GetPixelBuffer(ReadOnlyMemory<byte> pixels)
    {
        if (MemoryMarshal.TryGetArray(pixels, out ArraySegment<byte> segment) &&
            segment.Array is not null &&
            segment.Offset == 0 &&
            segment.Count == segment.Array.Length)
        {
            return segment.Array;
        }

        return pixels.ToArray();
    }

    /// <summary>
    /// Returns width × height × 4, throwing InvalidDataException for non-positive sizes or when the
    /// byte count would exceed the largest array length .NET allows. The pixel count is checked
    /// against that limit divided by 4 before multiplying, so the product cannot overflow.
    /// </summary>
    private static int GetRequiredByteCount(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException("The scrolling viewport must have positive dimensions.");
        }

        long requiredBytes = (long)width * height;

        if (requiredBytes > Array.MaxLength / BytesPerPixel)
        {
            throw new InvalidDataException("The scrolling viewport dimensions exceed the supported in-memory BGRA frame size.");
        }

        return checked((int)(requiredBytes * BytesPerPixel));
    }
}
