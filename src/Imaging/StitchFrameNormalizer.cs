/*
 * Decides how the later viewports of a stitch session are captured and brought to the pixel size
 * of the first scroll frame, using that frame and the display layouts seen before and after it.
 * TryCreate checks the first frame's per-display scale regions against both layouts and freezes
 * one of three policies: a single-display logical anchor, a set of per-display piecewise anchors,
 * or an unchanged physical-pixel rectangle. Before each capture the caller gets a
 * StitchCapturePlan from TryPrepareCapture, built from the live displays. After the capture,
 * TryNormalizeFrame rebuilds that plan, rejects the frame if the plan or the frame's metadata no
 * longer agree, and otherwise returns the frame either unchanged or resampled into the frozen
 * session width and height. All instance state is set once in the constructor and only read
 * afterwards, and most failures come back through message and detail-code out values rather than
 * exceptions.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// Freezes the first scroll frame as the output scale of a Stitch Session and
/// reacquires/normalizes subsequent viewports before matching them.
/// </summary>
internal sealed class StitchFrameNormalizer
{
    /// <summary>
    /// Absolute tolerance used by NearlyEqual, applied both to capture scales and to DPI values, so
    /// 96 and 96.0004 count as equal but 96 and 96.001 do not.
    /// </summary>
    private const double ScaleTolerance = 0.0005;
    /// <summary>
    /// Upper limit, in physical pixels, on the width and height of a remapped capture rectangle,
    /// checked for single-display plans and for the piecewise union.
    /// </summary>
    private const int MaximumAreaCaptureDimension = 16384;

    /// <summary>
    /// Physical desktop rectangle of the first frame, reused unchanged as the capture bounds for
    /// identity plans and stamped onto every normalized frame.
    /// </summary>
    private readonly DesktopPhysicalRect _sessionBounds;
    /// <summary>
    /// Width and height of the first frame, which are the output dimensions every accepted viewport
    /// must have after normalization.
    /// </summary>
    private readonly int _sessionWidth;
    private readonly int _sessionHeight;
    /// <summary>
    /// Scale and DPI of the first frame's first scale region; for a mixed-display session this is
    /// simply the region listed first in the frame.
    /// </summary>
    private readonly double _sessionScale;
    private readonly double _sessionDpiX;
    private readonly double _sessionDpiY;
    /// <summary>
    /// Byte limit derived from the clamped megabyte setting; the budget checks compare their buffer
    /// estimates against half of this value.
    /// </summary>
    private readonly long _normalizationMemoryBudgetBytes;
    /// <summary>
    /// Scale summary string of the first frame, either one formatted scale or "mixed", copied onto
    /// every normalized frame.
    /// </summary>
    private readonly string _sessionScaleMetadata;
    /// <summary>
    /// Display slices seen after the first capture, kept so the identity policy can require an
    /// exactly equal topology later.
    /// </summary>
    private readonly TopologySnapshot _initialTopology;
    /// <summary>
    /// TryCreate sets at most one of these two anchors; when both stay null the normalizer uses the
    /// identity physical-pixel policy.
    /// </summary>
    private readonly SingleDisplayAnchor? _singleDisplayAnchor;
    private readonly PiecewiseDisplayAnchor[]? _piecewiseDisplayAnchors;

    /// <summary>
    /// Only called from TryCreate after the first frame has passed validation, so
    /// CaptureScaleRegions is known to be non-empty here.
    /// </summary>
    private StitchFrameNormalizer(
        AcquiredFrame firstFrame,
        TopologySnapshot topology,
        SingleDisplayAnchor? singleDisplayAnchor,
        PiecewiseDisplayAnchor[]? piecewiseDisplayAnchors,
        int memoryBudgetMegabytes)
    {
        _sessionBounds = firstFrame.CapturedBounds;
        _sessionWidth = firstFrame.Width;
        _sessionHeight = firstFrame.Height;
        _sessionScaleMetadata = firstFrame.CaptureScaleMetadata;
        _initialTopology = topology;
        _singleDisplayAnchor = singleDisplayAnchor;
        _piecewiseDisplayAnchors = piecewiseDisplayAnchors;
        // The setting is clamped to 64–1024 MiB before conversion; for example 32 becomes 64 MiB,
        // which is 67,108,864 bytes.
        _normalizationMemoryBudgetBytes = Math.Clamp(
            memoryBudgetMegabytes,
            64,
            1024) * 1024L * 1024L;

        // The session scale is copied from region 0 of the first frame; the validation in
        // TryCreate guarantees that region exists.
        var primaryRegion = firstFrame.CaptureScaleRegions[0];
        _sessionScale = primaryRegion.SourceCaptureScale;
        _sessionDpiX = primaryRegion.SourceDpiX;
        _sessionDpiY = primaryRegion.SourceDpiY;
    }

    public string CaptureScaleMetadata => _sessionScaleMetadata;

    /// <summary>
    /// Number of display slices the first frame's bounds overlapped after its capture.
    /// </summary>
    public int DisplayCount => _initialTopology.Slices.Length;

    /// <summary>
    /// Label naming the frozen policy, chosen in the same priority order that TryPrepareCapture
    /// uses to dispatch.
    /// </summary>
    public string PolicyLabel => _singleDisplayAnchor is not null
        ? "single-display-logical-remap-to-session-scale"
        : _piecewiseDisplayAnchors is not null
            ? "piecewise-display-local-remap-to-session-layout"
            : "identity-physical-pixels";

    /// <summary>
    /// Builds a normalizer only when the first frame's layout stayed stable across its capture and
    /// its scale regions agree with it; on failure normalizer stays null and message and detailCode
    /// explain the reason.
    /// </summary>
    public static bool TryCreate(
        AcquiredFrame firstFrame,
        IReadOnlyList<DisplayDescriptor> displaysBefore,
        IReadOnlyList<DisplayDescriptor> displaysAfter,
        int memoryBudgetMegabytes,
        out StitchFrameNormalizer? normalizer,
        out string message,
        out string detailCode)
    {
        ArgumentNullException.ThrowIfNull(firstFrame);
        ArgumentNullException.ThrowIfNull(displaysBefore);
        ArgumentNullException.ThrowIfNull(displaysAfter);

        normalizer = null;
        // Both display lists are described against the first frame's bounds; if either description
        // fails, message and detailCode come from that failing call.
        if (!TryDescribeTopology(
                firstFrame.CapturedBounds,
                displaysBefore,
                out var initialBefore,
                out message,
                out detailCode)
            || !TryDescribeTopology(
                firstFrame.CapturedBounds,
                displaysAfter,
                out var initialAfter,
                out message,
                out detailCode))
        {
            return false;
        }

        // The comparison is exact on every slice field, including the double DPI and scale values,
        // so any layout or scale change during the first capture aborts the session.
        if (!initialBefore.IsEquivalentTo(initialAfter))
        {
            message = "The display topology or Capture Scale changed while the first scrolling viewport was being acquired. Start the Stitch Session again after the display layout is stable.";
            detailCode = "stitch-topology-changed-during-initial-capture";
            return false;
        }

        // Validation uses the after-capture topology, which is also the one frozen into the
        // normalizer.
        if (!TryValidateFrameScaleRegions(firstFrame, initialAfter, out message, out detailCode))
        {
            return false;
        }

        SingleDisplayAnchor? singleDisplayAnchor = null;
        PiecewiseDisplayAnchor[]? piecewiseDisplayAnchors = null;
        // The single-display anchor needs one region, one slice and a successful anchor build; if
        // that build fails with one region, neither branch applies and the session falls back to
        // the identity policy.
        if (firstFrame.CaptureScaleRegions.Count == 1
            && initialAfter.Slices.Length == 1
            && TryCreateSingleDisplayAnchor(firstFrame, initialAfter.Slices[0], out var anchor))
        {
            singleDisplayAnchor = anchor;
        }
        else if (firstFrame.CaptureScaleRegions.Count > 1
            && !TryCreatePiecewiseDisplayAnchors(
                firstFrame,
                initialAfter,
                out piecewiseDisplayAnchors,
                out message,
                out detailCode))
        {
            return false;
        }

        normalizer = new StitchFrameNormalizer(
            firstFrame,
            initialAfter,
            singleDisplayAnchor,
            piecewiseDisplayAnchors,
            memoryBudgetMegabytes);

        // The success message and detail code describe which policy was frozen; the single-display
        // and identity policies share the identity detail code.
        message = singleDisplayAnchor is not null
            ? "The first scrolling viewport defines the Stitch Session output scale and a display-local logical viewport that can be reacquired across scale changes."
            : piecewiseDisplayAnchors is not null
                ? "The first scrolling viewport freezes a piecewise per-display output layout; each display-local logical slice can be reacquired and normalized independently."
                : "The first scrolling viewport is already in the session's physical-pixel output scale; this topology must remain stable.";
        detailCode = piecewiseDisplayAnchors is not null
            ? "stitch-piecewise-session-layout-frozen"
            : "stitch-session-scale-identity";
        return true;
    }

    /// <summary>
    /// Builds the plan for the next capture from the live display list, dispatching on the frozen
    /// policy; TryNormalizeFrame calls it again after capture to detect changes made during
    /// acquisition.
    /// </summary>
    public bool TryPrepareCapture(
        IReadOnlyList<DisplayDescriptor> displays,
        out StitchCapturePlan plan,
        out string message,
        out string detailCode)
    {
        ArgumentNullException.ThrowIfNull(displays);

        if (_singleDisplayAnchor is { } anchor)
        {
            return TryPrepareSingleDisplayCapture(
                anchor,
                displays,
                out plan,
                out message,
                out detailCode);
        }

        // The piecewise branch only runs when more than one anchor exists, which TryCreate
        // guarantees whenever it sets the array.
        if (_piecewiseDisplayAnchors is { Length: > 1 } pieces)
        {
            return TryPreparePiecewiseCapture(
                pieces,
                displays,
                out plan,
                out message,
                out detailCode);
        }

        // Identity policy: the live displays are described against the original session bounds and
        // must match the frozen topology exactly.
        if (!TryDescribeTopology(
                _sessionBounds,
                displays,
                out var currentTopology,
                out message,
                out detailCode))
        {
            plan = default;
            return false;
        }

        // No remapping is possible on this path, so any difference, even a small DPI change,
        // refuses the capture instead of planning a resample.
        if (!_initialTopology.IsEquivalentTo(currentTopology))
        {
            plan = default;
            message = "This multi-display scrolling viewport changed topology or Capture Scale. GaldaVio cannot remap a composite viewport without a single display-local anchor, so the next frame was not captured.";
            detailCode = "stitch-composite-topology-changed";
            return false;
        }

        // Identity plans reuse the session bounds, scale, DPI and dimensions and never request
        // resampling.
        plan = new StitchCapturePlan(
            _sessionBounds,
            _sessionScaleMetadata,
            _sessionScale,
            _sessionDpiX,
            _sessionDpiY,
            _sessionWidth,
            _sessionHeight,
            false);
        message = "The live composite viewport still matches the Stitch Session physical-pixel output scale.";
        detailCode = "stitch-session-scale-identity";
        return true;
    }

    /// <summary>
    /// Checks a captured frame against the plan it was taken with and the display list read after
    /// capture, then returns either the same frame or a new one resampled to the session
    /// dimensions, plus an observation of source and target scales.
    /// </summary>
    public bool TryNormalizeFrame(
        AcquiredFrame frame,
        StitchCapturePlan plan,
        IReadOnlyList<DisplayDescriptor> displaysAfter,
        out AcquiredFrame normalizedFrame,
        out StitchNormalizationObservation observation,
        out string message,
        out string detailCode)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(displaysAfter);

        normalizedFrame = null!;
        observation = default;
        // The caller captured the plan's rectangle; a frame with different bounds cannot be mapped
        // into the session layout.
        if (frame.CapturedBounds != plan.CaptureBounds)
        {
            message = "The scrolling capture region changed while this viewport was being acquired. The viewport was not added.";
            detailCode = "stitch-captured-bounds-changed";
            return false;
        }

        // Rebuilding the plan from the after-capture displays and comparing it with the plan used
        // for capture catches topology or scale changes that happened while the frame was being
        // acquired.
        if (!TryPrepareCapture(displaysAfter, out var currentPlan, out message, out detailCode))
        {
            return false;
        }

        if (!CapturePlansMatch(plan, currentPlan))
        {
            message = "The display topology or Capture Scale changed while this scrolling viewport was being acquired. The viewport was not added; capture again after the display state settles.";
            detailCode = "stitch-topology-or-scale-changed-during-capture";
            return false;
        }

        // Checks that the frame's size and scale regions are what the plan predicted before any
        // pixels are used.
        if (!TryValidateFrameForPlan(frame, plan, out message, out detailCode))
        {
            return false;
        }

        // Without a planned resample the raw frame is returned as the normalized frame, provided
        // its size already equals the session size.
        if (!plan.RequiresResample)
        {
            if (frame.Width != _sessionWidth || frame.Height != _sessionHeight)
            {
                message = "The scrolling viewport no longer matches the Stitch Session output dimensions even though its Capture Scale is unchanged. The viewport was not added.";
                detailCode = "stitch-session-dimensions-changed";
                return false;
            }

            normalizedFrame = frame;
            // Plans built without pieces, or with a single piece, are reported as plain identity.
            var identityPieceCount = plan.Pieces?.Count ?? 0;
            var identityPolicyLabel = identityPieceCount > 1
                ? "piecewise-identity-physical-pixels"
                : "identity-physical-pixels";
            observation = new StitchNormalizationObservation(
                identityPolicyLabel,
                plan.SourceScale,
                _sessionScale,
                plan.SourceDpiX,
                plan.SourceDpiY,
                _sessionDpiX,
                _sessionDpiY,
                frame.Width,
                frame.Height,
                frame.Width,
                frame.Height);
            message = identityPieceCount > 1
                ? "Every display-local viewport slice already matches its frozen Stitch Session output bounds."
                : "The viewport already matches the Stitch Session output scale.";
            detailCode = identityPieceCount > 1
                ? "stitch-piecewise-session-identity"
                : "stitch-session-scale-identity";
            return true;
        }

        // Only 8-bit pixels are resampled; high-precision frames are refused once a scale change
        // is planned.
        if (frame.HasHighPrecisionPixels)
        {
            message = "The live viewport changed Capture Scale while carrying high-precision/HDR pixels. GaldaVio does not yet have a validated high-precision Stitch Session resampler, so this viewport was not added.";
            detailCode = "stitch-scale-normalization-high-precision-unavailable";
            return false;
        }

        // Requires BGRA8 data whose byte length is exactly width × height × 4; the checked product
        // throws OverflowException rather than wrapping for huge dimensions.
        if (!string.Equals(frame.PixelFormat, "B8G8R8A8_UNORM", StringComparison.OrdinalIgnoreCase)
            || frame.BgraPixels.Length != checked(frame.Width * frame.Height * 4))
        {
            message = "The live viewport changed Capture Scale, but its pixel format is not supported by the bounded Stitch Session scale normalizer. The viewport was not added.";
            detailCode = "stitch-scale-normalization-format-unavailable";
            return false;
        }

        var isPiecewiseNormalization = (plan.Pieces?.Count ?? 0) > 1;
        // Frames with transparent virtual gaps are only accepted on the piecewise path, where the
        // later alpha scan rejects any output pixel left non-opaque.
        var alphaIsUsable = string.Equals(frame.AlphaMode, "opaque", StringComparison.OrdinalIgnoreCase)
            || (isPiecewiseNormalization
                && string.Equals(frame.AlphaMode, "transparent-virtual-gaps", StringComparison.OrdinalIgnoreCase));
        if (!string.Equals(frame.ColorSpace, "sRGB", StringComparison.OrdinalIgnoreCase) || !alphaIsUsable)
        {
            message = "The live viewport changed Capture Scale, but its color/alpha representation is not yet supported by the Stitch Session scale normalizer. The viewport was not added rather than resampling it in an ambiguous representation.";
            detailCode = "stitch-scale-normalization-color-alpha-unavailable";
            return false;
        }

        // Multi-piece plans are normalized slice by slice; the rest of this method handles a
        // single region resized as a whole.
        if (plan.Pieces is { Count: > 1 } normalizationPieces)
        {
            return TryNormalizePiecewiseFrame(
                frame,
                plan,
                normalizationPieces,
                out normalizedFrame,
                out observation,
                out message,
                out detailCode);
        }

        // The whole frame is resized from its live dimensions to the session dimensions, for
        // example 1920×1080 at 1.5× down to 1280×720 at 1×.
        var normalizedPixels = StitchScaleResampler.Resize(
            frame.BgraPixels.Span,
            frame.Width,
            frame.Height,
            _sessionWidth,
            _sessionHeight);

        // The normalized region covers the full output but keeps the source display's bounds, DPI,
        // scale and rotation so the origin of the pixels stays recorded.
        var sourceRegion = frame.CaptureScaleRegions[0];
        var normalizedRegion = new CaptureScaleRegion(
            new FramePixelRect(0, 0, _sessionWidth, _sessionHeight),
            sourceRegion.SourceBounds,
            sourceRegion.DisplayDeviceName,
            sourceRegion.SourceDpiX,
            sourceRegion.SourceDpiY,
            sourceRegion.SourceCaptureScale,
            sourceRegion.SourceRotation);

        // The new frame takes the session bounds and session scale summary, keeps format, color,
        // alpha and source fields from the input, and appends a tag to the adapter string.
        normalizedFrame = new AcquiredFrame(
            normalizedPixels,
            _sessionWidth,
            _sessionHeight,
            frame.Source,
            frame.PixelFormat,
            frame.ColorSpace,
            frame.AlphaMode,
            frame.CursorIncluded,
            frame.DurationMilliseconds,
            _sessionScaleMetadata,
            frame.SourceKind,
            frame.Window,
            _sessionBounds,
            frame.Presentation,
            frame.CaptureAdapter + ";stitch-scale-normalized-area-linear",
            null,
            [normalizedRegion]);

        observation = new StitchNormalizationObservation(
            "area-downsample-linear-upsample",
            plan.SourceScale,
            _sessionScale,
            plan.SourceDpiX,
            plan.SourceDpiY,
            _sessionDpiX,
            _sessionDpiY,
            frame.Width,
            frame.Height,
            _sessionWidth,
            _sessionHeight);
        // FormatScale trims trailing zeros, so scales of 1.5 and 1 read as "1.5×" and "1×".
        message = $"The viewport was normalized from {FormatScale(plan.SourceScale)}× to the Stitch Session output scale {FormatScale(_sessionScale)}× before matching.";
        detailCode = "stitch-session-scale-resampled";
        return true;
    }

    /// <summary>
    /// Recomputes each frozen display-local logical slice in live physical pixels, checks that each
    /// still sits wholly on its own display, and plans one capture of the union rectangle with
    /// per-piece source and target bounds.
    /// </summary>
    private bool TryPreparePiecewiseCapture(
        IReadOnlyList<PiecewiseDisplayAnchor> anchors,
        IReadOnlyList<DisplayDescriptor> displays,
        out StitchCapturePlan plan,
        out string message,
        out string detailCode)
    {
        var pieces = new List<StitchCapturePiece>(anchors.Count);
        foreach (var anchor in anchors)
        {
            // Displays are matched by exact device name; the first display with that name is used.
            var display = displays.FirstOrDefault(item =>
                string.Equals(item.DeviceName, anchor.DeviceName, StringComparison.Ordinal));
            if (display is null || !IsValidScale(display.CaptureScale))
            {
                plan = default;
                message = "A display used by this mixed-display Stitch Session (" + anchor.DeviceName + ") is no longer available with valid Capture Scale metadata.";
                detailCode = "stitch-mixed-dpi-source-display-unavailable";
                return false;
            }

            if (display.Rotation != anchor.Rotation)
            {
                plan = default;
                message = "The rotation of " + anchor.DeviceName + " changed during this mixed-display Stitch Session. The viewport was not remapped implicitly.";
                detailCode = "stitch-mixed-dpi-source-display-rotation-changed";
                return false;
            }

            // Effective DPI is turned into a factor relative to 96, so 144 DPI gives 1.5 and 120
            // DPI gives 1.25.
            var dpiScaleX = display.DpiX / 96d;
            var dpiScaleY = display.DpiY / 96d;
            if (!IsValidScale(dpiScaleX) || !IsValidScale(dpiScaleY))
            {
                plan = default;
                message = "A display used by this mixed-display Stitch Session (" + anchor.DeviceName + ") reported invalid effective DPI.";
                detailCode = "stitch-mixed-dpi-source-display-dpi-invalid";
                return false;
            }

            // Logical anchor values are scaled back to physical pixels; for example a logical left
            // of 200 at factor 1.5 on a display whose physical left is 1920 gives 1920 + 300 =
            // 2220.
            var physicalLeft = checked(
                display.PhysicalBounds.Left + ScaleLogical(anchor.LogicalLeft, dpiScaleX));
            var physicalTop = checked(
                display.PhysicalBounds.Top + ScaleLogical(anchor.LogicalTop, dpiScaleY));
            // Width and height are at least one pixel even if rounding would produce zero.
            var physicalWidth = Math.Max(1, ScaleLogical(anchor.LogicalWidth, dpiScaleX));
            var physicalHeight = Math.Max(1, ScaleLogical(anchor.LogicalHeight, dpiScaleY));
            var sourceBounds = checked(new DesktopPhysicalRect(
                physicalLeft,
                physicalTop,
                physicalLeft + physicalWidth,
                physicalTop + physicalHeight));
            // The intersection equals the slice only when the slice lies entirely inside the
            // display, so a piece that would spill onto a neighbour is refused.
            if (display.PhysicalBounds.Intersect(sourceBounds) != sourceBounds)
            {
                plan = default;
                message = "The display-local slice on " + anchor.DeviceName + " no longer fits entirely on that display after its DPI/topology change.";
                detailCode = "stitch-mixed-dpi-piece-crosses-display";
                return false;
            }

            pieces.Add(new StitchCapturePiece(
                anchor.DeviceName,
                sourceBounds,
                anchor.TargetFrameBounds,
                display.DpiX,
                display.DpiY,
                display.CaptureScale,
                display.Rotation,
                anchor.InitialSourceBounds));
        }

        // The union is the bounding box of all pieces and can include desktop area between them,
        // which is why its topology is checked next.
        var unionBounds = Union(pieces.Select(piece => piece.SourceBounds));
        if (unionBounds.Width <= 0
            || unionBounds.Height <= 0
            || unionBounds.Width > MaximumAreaCaptureDimension
            || unionBounds.Height > MaximumAreaCaptureDimension)
        {
            plan = default;
            message = "The remapped mixed-display viewport exceeds the supported area-capture dimensions.";
            detailCode = "stitch-mixed-dpi-normalized-capture-dimension-limit";
            return false;
        }

        // Describing the union finds every display it touches, including ones the pieces
        // themselves do not use.
        if (!TryDescribeTopology(unionBounds, displays, out var unionTopology, out message, out detailCode))
        {
            plan = default;
            return false;
        }

        var expectedDevices = pieces.Select(piece => piece.DeviceName).ToHashSet(StringComparer.Ordinal);
        // The union must touch exactly the displays the pieces came from, one slice each, so no
        // unrelated display's pixels end up in the captured rectangle.
        if (unionTopology.Slices.Length != pieces.Count
            || unionTopology.Slices.Any(slice => !expectedDevices.Contains(slice.DeviceName)))
        {
            plan = default;
            message = "The physical union needed for the mixed-display viewport now intersects a different display set. GaldaVio will not capture unrelated display pixels and guess how to splice them.";
            detailCode = "stitch-mixed-dpi-topology-union-ambiguous";
            return false;
        }

        // Resampling is needed when the union moved, when any piece moved from its first-frame
        // bounds, or when any piece's size no longer equals its frozen target size.
        var requiresResample = unionBounds != _sessionBounds
            || pieces.Any(piece => piece.SourceBounds != piece.InitialSourceBounds
                || piece.SourceBounds.Width != piece.TargetFrameBounds.Width
                || piece.SourceBounds.Height != piece.TargetFrameBounds.Height);
        // The memory budget is only checked when resampling will actually allocate temporary
        // buffers.
        if (requiresResample && !FitsPiecewiseNormalizationBudget(unionBounds, pieces))
        {
            plan = default;
            message = "The remapped mixed-display viewport would exceed the configured Stitch Session normalization memory budget. Finish with the accepted frames or raise the scrolling memory budget before starting a new session.";
            detailCode = "stitch-mixed-dpi-scale-normalization-memory-limit";
            return false;
        }

        // The summary is built the same way as in TryValidateFrameScaleRegions, so a frame
        // captured with this plan can match it exactly.
        var distinctScales = pieces
            .Select(piece => piece.SourceScale)
            .Distinct()
            .OrderBy(scale => scale)
            .ToArray();
        var captureScaleMetadata = distinctScales.Length == 1
            ? FormatScale(distinctScales[0])
            : "mixed";
        // The plan-level scale and DPI come from the first piece; per-piece values live in the
        // pieces list.
        var firstPiece = pieces[0];
        plan = new StitchCapturePlan(
            unionBounds,
            captureScaleMetadata,
            firstPiece.SourceScale,
            firstPiece.SourceDpiX,
            firstPiece.SourceDpiY,
            unionBounds.Width,
            unionBounds.Height,
            requiresResample,
            pieces);
        message = requiresResample
            ? "Each display-local slice will be reacquired at its live physical scale and normalized independently into the frozen mixed-display session layout."
            : "Every display-local slice still maps one-for-one to the frozen mixed-display session layout.";
        detailCode = requiresResample
            ? "stitch-piecewise-session-normalization-planned"
            : "stitch-piecewise-session-identity";
        return true;
    }

    /// <summary>
    /// Assembles the output by cropping each planned piece out of the captured frame and copying or
    /// resizing it into its frozen target rectangle of a session-sized buffer.
    /// </summary>
    private bool TryNormalizePiecewiseFrame(
        AcquiredFrame frame,
        StitchCapturePlan plan,
        IReadOnlyList<StitchCapturePiece> pieces,
        out AcquiredFrame normalizedFrame,
        out StitchNormalizationObservation observation,
        out string message,
        out string detailCode)
    {
        normalizedFrame = null!;
        observation = default;
        // A new byte array starts as all zeros, so any output pixel no piece writes keeps alpha 0
        // and is caught by the scan after the loop.
        var outputPixels = new byte[checked(_sessionWidth * _sessionHeight * 4)];
        var normalizedRegions = new List<CaptureScaleRegion>(pieces.Count);
        foreach (var piece in pieces)
        {
            // TryValidatePiecewiseFrameForPlan already required exactly one region per planned
            // device name, so this lookup meets at most one match.
            var sourceRegion = frame.CaptureScaleRegions.SingleOrDefault(region =>
                string.Equals(
                    region.DisplayDeviceName,
                    piece.DeviceName,
                    StringComparison.Ordinal));
            if (sourceRegion is null)
            {
                message = "The acquired mixed-display viewport no longer contains the planned source region for " + piece.DeviceName + ".";
                detailCode = "stitch-mixed-dpi-frame-region-missing";
                return false;
            }

            // Maps the piece's desktop bounds into frame pixels through its region's offset; for a
            // region with frame left 0 and source left 1920, a piece spanning 1950–2550 crops
            // frame columns 30–630.
            var cropRect = new FramePixelRect(
                checked(checked(sourceRegion.FrameBounds.Left + piece.SourceBounds.Left)
                    - sourceRegion.SourceBounds.Left),
                checked(checked(sourceRegion.FrameBounds.Top + piece.SourceBounds.Top)
                    - sourceRegion.SourceBounds.Top),
                checked(checked(sourceRegion.FrameBounds.Left + piece.SourceBounds.Right)
                    - sourceRegion.SourceBounds.Left),
                checked(checked(sourceRegion.FrameBounds.Top + piece.SourceBounds.Bottom)
                    - sourceRegion.SourceBounds.Top));
            // The crop must stay inside its own region's frame rectangle so no pixels of a
            // neighbouring display are read.
            if (cropRect.Left < sourceRegion.FrameBounds.Left
                || cropRect.Top < sourceRegion.FrameBounds.Top
                || cropRect.Right > sourceRegion.FrameBounds.Right
                || cropRect.Bottom > sourceRegion.FrameBounds.Bottom)
            {
                message = "The acquired physical slice for " + piece.DeviceName + " does not fully contain the planned remapped viewport piece.";
                detailCode = "stitch-mixed-dpi-frame-region-crop-mismatch";
                return false;
            }

            // Pieces whose crop already has the target size are copied row by row; others are
            // extracted into a packed buffer, resized, then copied in.
            if (cropRect.Width == piece.TargetFrameBounds.Width
                && cropRect.Height == piece.TargetFrameBounds.Height)
            {
                CopyBgraRegion(
                    frame.BgraPixels.Span,
                    frame.Width,
                    cropRect,
                    outputPixels,
                    _sessionWidth,
                    piece.TargetFrameBounds);
            }
            else
            {
                var cropPixels = ExtractBgraRegion(frame.BgraPixels.Span, frame.Width, cropRect);
                var resizedPixels = StitchScaleResampler.Resize(
                    cropPixels,
                    cropRect.Width,
                    cropRect.Height,
                    piece.TargetFrameBounds.Width,
                    piece.TargetFrameBounds.Height);
                CopyPackedBgra(
                    resizedPixels,
                    piece.TargetFrameBounds.Width,
                    piece.TargetFrameBounds.Height,
                    outputPixels,
                    _sessionWidth,
                    piece.TargetFrameBounds);
            }

            // Output regions record the frozen target rectangle together with the live source
            // bounds, DPI, scale and rotation of each piece.
            normalizedRegions.Add(new CaptureScaleRegion(
                piece.TargetFrameBounds,
                piece.SourceBounds,
                piece.DeviceName,
                piece.SourceDpiX,
                piece.SourceDpiY,
                piece.SourceScale,
                piece.SourceRotation));
        }

        // Every fourth byte from index 3 is the alpha channel of a BGRA pixel; a single value
        // below 255 rejects the frame.
        for (var index = 3; index < outputPixels.Length; index += 4)
        {
            if (outputPixels[index] != 255)
            {
                message = "Piecewise mixed-display normalization produced non-opaque output. The viewport was rejected rather than passing an incomplete or ambiguous composition to the matcher.";
                detailCode = "stitch-mixed-dpi-normalized-alpha-invalid";
                return false;
            }
        }

        // After the alpha scan succeeds the output is known to be fully opaque BGRA8, so format,
        // color space and alpha mode are set explicitly.
        normalizedFrame = new AcquiredFrame(
            outputPixels,
            _sessionWidth,
            _sessionHeight,
            frame.Source,
            "B8G8R8A8_UNORM",
            "sRGB",
            "opaque",
            frame.CursorIncluded,
            frame.DurationMilliseconds,
            _sessionScaleMetadata,
            frame.SourceKind,
            frame.Window,
            _sessionBounds,
            frame.Presentation,
            frame.CaptureAdapter + ";stitch-piecewise-scale-normalized",
            null,
            normalizedRegions);

        // The observation reports the first piece's scale and DPI as the source values, matching
        // the plan-level fields.
        var firstPiece = pieces[0];
        observation = new StitchNormalizationObservation(
            "piecewise-display-local-remap",
            firstPiece.SourceScale,
            _sessionScale,
            firstPiece.SourceDpiX,
            firstPiece.SourceDpiY,
            _sessionDpiX,
            _sessionDpiY,
            frame.Width,
            frame.Height,
            _sessionWidth,
            _sessionHeight);
        message = $"Normalized {pieces.Count} display-local viewport slices independently into the frozen {_sessionWidth}×{_sessionHeight} Stitch Session layout before matching.";
        detailCode = "stitch-piecewise-session-normalized";
        return true;
    }

    /// <summary>
    /// Reprojects the frozen logical viewport onto its display's live physical pixels and plans a
    /// resample whenever DPI or size differ from the first frame.
    /// </summary>
    private bool TryPrepareSingleDisplayCapture(
        SingleDisplayAnchor anchor,
        IReadOnlyList<DisplayDescriptor> displays,
        out StitchCapturePlan plan,
        out string message,
        out string detailCode)
    {
        var display = displays.FirstOrDefault(item =>
            string.Equals(item.DeviceName, anchor.DeviceName, StringComparison.Ordinal));
        if (display is null || !IsValidScale(display.CaptureScale))
        {
            plan = default;
            message = "The display that owns this Stitch Session viewport is no longer available with valid DPI metadata. The next viewport was not captured.";
            detailCode = "stitch-source-display-unavailable";
            return false;
        }

        if (display.Rotation != anchor.Rotation)
        {
            plan = default;
            message = "The source display rotation changed during this Stitch Session. GaldaVio does not rotate an in-progress stitch viewport implicitly, so the next viewport was not captured.";
            detailCode = "stitch-source-display-rotation-changed";
            return false;
        }

        // Example: a first frame at 144 DPI with a logical width of 600 later seen at 96 DPI gives
        // a factor of 1 and a physical width of 600 instead of 900.
        var dpiScaleX = display.DpiX / 96d;
        var dpiScaleY = display.DpiY / 96d;
        if (!IsValidScale(dpiScaleX) || !IsValidScale(dpiScaleY))
        {
            plan = default;
            message = "The display that owns this Stitch Session viewport reported invalid effective DPI. The next viewport was not captured.";
            detailCode = "stitch-source-display-dpi-invalid";
            return false;
        }

        var left = checked(display.PhysicalBounds.Left + ScaleLogical(anchor.LogicalLeft, dpiScaleX));
        var top = checked(display.PhysicalBounds.Top + ScaleLogical(anchor.LogicalTop, dpiScaleY));
        var width = Math.Max(1, ScaleLogical(anchor.LogicalWidth, dpiScaleX));
        var height = Math.Max(1, ScaleLogical(anchor.LogicalHeight, dpiScaleY));
        // The dimension limit is checked before the rectangle is built so oversized remaps fail
        // with their own detail code.
        if (width > MaximumAreaCaptureDimension || height > MaximumAreaCaptureDimension)
        {
            plan = default;
            message = "The equivalent logical scrolling viewport exceeds the supported area-capture dimension after the display scale change. The next viewport was not captured.";
            detailCode = "stitch-normalized-capture-dimension-limit";
            return false;
        }

        var sourceBounds = checked(new DesktopPhysicalRect(left, top, left + width, top + height));
        // Same containment test as the piecewise path: the viewport must still lie completely on
        // the display it was anchored to.
        if (display.PhysicalBounds.Intersect(sourceBounds) != sourceBounds)
        {
            plan = default;
            message = "The equivalent logical scrolling viewport no longer fits entirely on its source display after the topology/scale change. GaldaVio will not splice a partially remapped viewport.";
            detailCode = "stitch-normalized-viewport-crosses-display";
            return false;
        }

        // DPI is compared with tolerance, dimensions exactly; either difference turns the plan
        // into a resample plan.
        var requiresResample = !NearlyEqual(display.DpiX, _sessionDpiX)
            || !NearlyEqual(display.DpiY, _sessionDpiY)
            || width != _sessionWidth
            || height != _sessionHeight;
        // The budget check only applies when resampling will allocate buffers.
        if (requiresResample && !FitsNormalizationBudget(width, height))
        {
            plan = default;
            message = "The remapped viewport would exceed the configured Stitch Session normalization memory budget. Finish with the accepted frames or raise the scrolling memory budget before starting a new session.";
            detailCode = "stitch-scale-normalization-memory-limit";
            return false;
        }

        // The plan records the live scale and DPI, so a later frame must carry these values, not
        // the session's.
        plan = new StitchCapturePlan(
            sourceBounds,
            FormatScale(display.CaptureScale),
            display.CaptureScale,
            display.DpiX,
            display.DpiY,
            width,
            height,
            requiresResample);
        message = requiresResample
            ? $"The same display-local logical viewport will be reacquired at {FormatScale(display.CaptureScale)}× and normalized to the session's {FormatScale(_sessionScale)}× output scale."
            : "The display-local viewport still maps one-for-one to the Stitch Session output scale.";
        detailCode = requiresResample
            ? "stitch-session-scale-resample-planned"
            : "stitch-session-scale-identity";
        return true;
    }

    /// <summary>
    /// Converts a first frame that lies wholly on one display and has one frame pixel per physical
    /// pixel into display-local logical coordinates; otherwise it returns false and TryCreate falls
    /// back to the identity policy.
    /// </summary>
    private static bool TryCreateSingleDisplayAnchor(
        AcquiredFrame firstFrame,
        TopologySlice slice,
        out SingleDisplayAnchor anchor)
    {
        anchor = default;
        var dpiScaleX = slice.DpiX / 96d;
        var dpiScaleY = slice.DpiY / 96d;
        // CapturedBounds equal to the slice's intersection means the frame lies entirely on that
        // display.
        if (!IsValidScale(slice.CaptureScale)
            || !IsValidScale(dpiScaleX)
            || !IsValidScale(dpiScaleY)
            || slice.Rotation == DisplayRotation.Unknown
            || firstFrame.CapturedBounds != slice.Intersection
            || firstFrame.Width != firstFrame.CapturedBounds.Width
            || firstFrame.Height != firstFrame.CapturedBounds.Height)
        {
            return false;
        }

        // Logical values are physical offsets divided by the DPI factor; a frame at physical left
        // 2220 on a display starting at 1920 with factor 1.5 gives a logical left of 200.
        anchor = new SingleDisplayAnchor(
            slice.DeviceName,
            slice.Rotation,
            (firstFrame.CapturedBounds.Left - slice.DisplayBounds.Left) / dpiScaleX,
            (firstFrame.CapturedBounds.Top - slice.DisplayBounds.Top) / dpiScaleY,
            firstFrame.CapturedBounds.Width / dpiScaleX,
            firstFrame.CapturedBounds.Height / dpiScaleY);
        return true;
    }

    /// <summary>
    /// Builds one logical anchor per scale region of a multi-display first frame, accepting only
    /// opaque BGRA8 sRGB frames whose regions tile the frame exactly.
    /// </summary>
    private static bool TryCreatePiecewiseDisplayAnchors(
        AcquiredFrame firstFrame,
        TopologySnapshot topology,
        out PiecewiseDisplayAnchor[]? anchors,
        out string message,
        out string detailCode)
    {
        anchors = null;
        if (firstFrame.HasHighPrecisionPixels
            || !string.Equals(firstFrame.PixelFormat, "B8G8R8A8_UNORM", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(firstFrame.ColorSpace, "sRGB", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(firstFrame.AlphaMode, "opaque", StringComparison.OrdinalIgnoreCase))
        {
            message = "Mixed-display Stitch Session normalization currently supports only opaque BGRA8/sRGB source pixels. HDR/high-precision or other color/alpha representations remain fail-closed.";
            detailCode = "stitch-mixed-dpi-format-color-high-precision-unavailable";
            return false;
        }

        // Frame size must equal the captured physical size, and the regions must cover it without
        // gaps or overlaps, so every output pixel has exactly one owner.
        if (firstFrame.Width != firstFrame.CapturedBounds.Width
            || firstFrame.Height != firstFrame.CapturedBounds.Height
            || !FrameRegionsTileExactly(
                firstFrame.CaptureScaleRegions,
                firstFrame.Width,
                firstFrame.Height))
        {
            message = "The initial mixed-display viewport is not a complete non-overlapping physical-pixel tiling. GaldaVio will not invent output pixels for gaps or overlapping display regions.";
            detailCode = "stitch-mixed-dpi-initial-layout-not-tiled";
            return false;
        }

        // Sorting by top then left fixes the piece order, which CapturePlansMatch later relies on
        // when comparing pieces index by index.
        var sortedRegions = firstFrame.CaptureScaleRegions
            .OrderBy(region => region.FrameBounds.Top)
            .ThenBy(region => region.FrameBounds.Left)
            .ToArray();
        var resolvedAnchors = new List<PiecewiseDisplayAnchor>(sortedRegions.Length);
        foreach (var region in sortedRegions)
        {
            // A missing slice yields the default struct, whose null device name is caught by the
            // IsNullOrWhiteSpace check below.
            var slice = topology.Slices.FirstOrDefault(candidate =>
                string.Equals(candidate.DeviceName, region.DisplayDeviceName, StringComparison.Ordinal)
                && candidate.Intersection == region.SourceBounds);
            if (string.IsNullOrWhiteSpace(slice.DeviceName)
                || slice.Rotation == DisplayRotation.Unknown)
            {
                message = "The initial mixed-display viewport is missing stable display identity/rotation metadata for one of its physical slices.";
                detailCode = "stitch-mixed-dpi-initial-display-metadata-incomplete";
                return false;
            }

            var dpiScaleX = slice.DpiX / 96d;
            var dpiScaleY = slice.DpiY / 96d;
            if (!IsValidScale(dpiScaleX) || !IsValidScale(dpiScaleY))
            {
                message = "The initial mixed-display viewport contains invalid effective DPI metadata.";
                detailCode = "stitch-mixed-dpi-initial-display-dpi-invalid";
                return false;
            }

            // Each anchor keeps its first-frame physical bounds and frame rectangle as the frozen
            // target, plus logical coordinates relative to its display's origin.
            resolvedAnchors.Add(new PiecewiseDisplayAnchor(
                slice.DeviceName,
                slice.Rotation,
                region.SourceBounds,
                region.FrameBounds,
                (region.SourceBounds.Left - slice.DisplayBounds.Left) / dpiScaleX,
                (region.SourceBounds.Top - slice.DisplayBounds.Top) / dpiScaleY,
                region.SourceBounds.Width / dpiScaleX,
                region.SourceBounds.Height / dpiScaleY));
        }

        anchors = resolvedAnchors.ToArray();
        message = string.Empty;
        detailCode = string.Empty;
        return true;
    }

    /// <summary>
    /// Requires at least one region, each structurally valid and matching a live slice one for one,
    /// a region count equal to the slice count, and a scale summary agreeing with both the regions
    /// and the topology.
    /// </summary>
    private static bool TryValidateFrameScaleRegions(
        AcquiredFrame frame,
        TopologySnapshot topology,
        out string message,
        out string detailCode)
    {
        if (frame.CaptureScaleRegions.Count == 0)
        {
            message = "The scrolling viewport does not declare Capture Scale regions, so GaldaVio cannot normalize it safely.";
            detailCode = "stitch-frame-scale-regions-missing";
            return false;
        }

        foreach (var region in frame.CaptureScaleRegions)
        {
            if (!IsStructurallyValidScaleRegion(frame, region))
            {
                message = "The scrolling viewport contains invalid Capture Scale region metadata and cannot be normalized safely.";
                detailCode = "stitch-frame-scale-regions-invalid";
                return false;
            }

            if (!ScaleRegionMatchesTopology(region, topology))
            {
                message = "The scrolling viewport Capture Scale regions do not map one-for-one to the live physical display slices. The viewport was not accepted.";
                detailCode = "stitch-frame-scale-regions-topology-mismatch";
                return false;
            }
        }

        // Each region already matched some slice; equal counts then leave no slice without its
        // region unless two regions matched the same slice.
        if (frame.CaptureScaleRegions.Count != topology.Slices.Length)
        {
            message = "The scrolling viewport does not declare exactly one Capture Scale region for every live display slice. The viewport was not accepted.";
            detailCode = "stitch-frame-scale-regions-count-mismatch";
            return false;
        }

        // The expected summary is the single formatted scale when all regions agree, for example
        // "1.25", and "mixed" when they differ.
        var distinctScales = frame.CaptureScaleRegions
            .Select(region => region.SourceCaptureScale)
            .Distinct()
            .OrderBy(scale => scale)
            .ToArray();
        var expectedMetadata = distinctScales.Length == 1
            ? FormatScale(distinctScales[0])
            : "mixed";
        if (!string.Equals(frame.CaptureScaleMetadata, expectedMetadata, StringComparison.Ordinal)
            || !string.Equals(frame.CaptureScaleMetadata, topology.CaptureScaleMetadata, StringComparison.Ordinal))
        {
            message = "The scrolling viewport Capture Scale metadata does not agree with its per-region/live-display metadata. The viewport was not accepted.";
            detailCode = "stitch-frame-scale-metadata-mismatch";
            return false;
        }

        message = string.Empty;
        detailCode = string.Empty;
        return true;
    }

    /// <summary>
    /// Checks the frame rectangle is non-empty and inside the frame, the device name is present,
    /// the DPIs are finite and positive, the rotation is a defined enum value and the scale is
    /// valid.
    /// </summary>
    private static bool IsStructurallyValidScaleRegion(
        AcquiredFrame frame,
        CaptureScaleRegion region)
        => region.FrameBounds.Width > 0
            && region.FrameBounds.Height > 0
            && region.FrameBounds.Left >= 0
            && region.FrameBounds.Top >= 0
            && region.FrameBounds.Right <= frame.Width
            && region.FrameBounds.Bottom <= frame.Height
            && !string.IsNullOrWhiteSpace(region.DisplayDeviceName)
            && double.IsFinite(region.SourceDpiX)
            && double.IsFinite(region.SourceDpiY)
            && region.SourceDpiX > 0d
            && region.SourceDpiY > 0d
            && Enum.IsDefined(region.SourceRotation)
            && IsValidScale(region.SourceCaptureScale);

    /// <summary>
    /// Finds the slice with the same device name and identical physical bounds, then requires DPI,
    /// scale and rotation to agree and the region to hold one frame pixel per physical pixel.
    /// </summary>
    private static bool ScaleRegionMatchesTopology(
        CaptureScaleRegion region,
        TopologySnapshot topology)
    {
        var slice = topology.Slices.FirstOrDefault(slice =>
            string.Equals(slice.DeviceName, region.DisplayDeviceName, StringComparison.Ordinal)
            && slice.Intersection == region.SourceBounds);
        // When no slice matches, FirstOrDefault returns the default struct, whose empty device
        // name fails the first condition.
        return !string.IsNullOrEmpty(slice.DeviceName)
            && NearlyEqual(slice.DpiX, region.SourceDpiX)
            && NearlyEqual(slice.DpiY, region.SourceDpiY)
            && NearlyEqual(slice.CaptureScale, region.SourceCaptureScale)
            && slice.Rotation == region.SourceRotation
            && region.FrameBounds.Width == region.SourceBounds.Width
            && region.FrameBounds.Height == region.SourceBounds.Height;
    }

    /// <summary>
    /// Checks that a captured frame has exactly the raw size the plan predicted and that its scale
    /// regions match the plan, handing multi-piece plans to the piecewise validator.
    /// </summary>
    private static bool TryValidateFrameForPlan(
        AcquiredFrame frame,
        StitchCapturePlan plan,
        out string message,
        out string detailCode)
    {
        if (frame.Width != plan.ExpectedRawWidth || frame.Height != plan.ExpectedRawHeight)
        {
            message = "The acquired scrolling viewport dimensions do not match the physical dimensions planned for its live Capture Scale. The viewport was not added.";
            detailCode = "stitch-normalized-raw-dimensions-mismatch";
            return false;
        }

        if (plan.Pieces is { Count: > 1 } pieces)
        {
            return TryValidatePiecewiseFrameForPlan(
                frame,
                plan,
                pieces,
                out message,
                out detailCode);
        }

        // A single-display or identity plan expects exactly one region; more than one means the
        // viewport now spans several displays.
        if (frame.CaptureScaleRegions.Count != 1)
        {
            message = "The acquired viewport unexpectedly spans multiple display scale regions. GaldaVio will not flatten those regions into a guessed Stitch Session scale.";
            detailCode = "stitch-normalized-frame-became-composite";
            return false;
        }

        var region = frame.CaptureScaleRegions[0];
        var expectedFrameBounds = new FramePixelRect(
            0,
            0,
            frame.Width,
            frame.Height);
        // The sole region must cover the whole frame, come from the planned bounds, and carry the
        // planned scale, DPI and scale summary.
        if (region.FrameBounds != expectedFrameBounds
            || region.SourceBounds != plan.CaptureBounds
            || !NearlyEqual(region.SourceCaptureScale, plan.SourceScale)
            || !NearlyEqual(region.SourceDpiX, plan.SourceDpiX)
            || !NearlyEqual(region.SourceDpiY, plan.SourceDpiY)
            || !string.Equals(
                frame.CaptureScaleMetadata,
                plan.SourceCaptureScaleMetadata,
                StringComparison.Ordinal))
        {
            message = "The acquired viewport's scale region does not match the live capture plan. The viewport was not added.";
            detailCode = "stitch-normalized-frame-scale-region-mismatch";
            return false;
        }

        message = string.Empty;
        detailCode = string.Empty;
        return true;
    }

    /// <summary>
    /// Validates a frame captured for a multi-piece plan: its pixel representation, alpha mode, one
    /// region per planned display, and each region's position and metadata.
    /// </summary>
    private static bool TryValidatePiecewiseFrameForPlan(
        AcquiredFrame frame,
        StitchCapturePlan plan,
        IReadOnlyList<StitchCapturePiece> pieces,
        out string message,
        out string detailCode)
    {
        if (frame.HasHighPrecisionPixels
            || !string.Equals(frame.PixelFormat, "B8G8R8A8_UNORM", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(frame.ColorSpace, "sRGB", StringComparison.OrdinalIgnoreCase))
        {
            message = "The acquired mixed-display viewport changed to an unsupported HDR/high-precision or non-sRGB pixel representation.";
            detailCode = "stitch-mixed-dpi-frame-format-color-unavailable";
            return false;
        }

        // Transparent virtual gaps are allowed only when resampling is planned, because only that
        // path rebuilds an opaque output and scans its alpha.
        if (!string.Equals(frame.AlphaMode, "opaque", StringComparison.OrdinalIgnoreCase)
            && !(plan.RequiresResample
                && string.Equals(frame.AlphaMode, "transparent-virtual-gaps", StringComparison.OrdinalIgnoreCase)))
        {
            message = "The acquired mixed-display viewport uses an alpha representation that cannot be normalized safely into the frozen opaque session layout.";
            detailCode = "stitch-mixed-dpi-frame-alpha-unavailable";
            return false;
        }

        if (frame.CaptureScaleRegions.Count != pieces.Count)
        {
            message = "The acquired mixed-display viewport does not contain exactly one live scale region for every planned display slice.";
            detailCode = "stitch-mixed-dpi-frame-region-count-mismatch";
            return false;
        }

        foreach (var piece in pieces)
        {
            // All regions with the piece's device name are collected so that both a missing
            // display and a duplicated one fail.
            var matchingRegions = frame.CaptureScaleRegions
                .Where(region => string.Equals(
                    region.DisplayDeviceName,
                    piece.DeviceName,
                    StringComparison.Ordinal))
                .ToArray();
            if (matchingRegions.Length != 1)
            {
                message = "The acquired mixed-display viewport does not map uniquely to the planned display " + piece.DeviceName + ".";
                detailCode = "stitch-mixed-dpi-frame-display-mismatch";
                return false;
            }

            var region = matchingRegions[0];
            // A region's frame rectangle must equal its desktop rectangle shifted by the capture
            // origin; for a capture starting at x 1000, a region at 1920–3840 must occupy frame
            // columns 920–2840.
            var expectedFrameBounds = new FramePixelRect(
                region.SourceBounds.Left - plan.CaptureBounds.Left,
                region.SourceBounds.Top - plan.CaptureBounds.Top,
                region.SourceBounds.Right - plan.CaptureBounds.Left,
                region.SourceBounds.Bottom - plan.CaptureBounds.Top);
            // The live region must fully contain the planned piece and carry the piece's scale,
            // DPI and rotation.
            if (!IsStructurallyValidScaleRegion(frame, region)
                || region.FrameBounds != expectedFrameBounds
                || region.SourceBounds.Intersect(piece.SourceBounds) != piece.SourceBounds
                || !NearlyEqual(region.SourceCaptureScale, piece.SourceScale)
                || !NearlyEqual(region.SourceDpiX, piece.SourceDpiX)
                || !NearlyEqual(region.SourceDpiY, piece.SourceDpiY)
                || region.SourceRotation != piece.SourceRotation)
            {
                message = "The acquired physical/scale metadata for " + piece.DeviceName + " does not contain the exact planned display-local slice.";
                detailCode = "stitch-mixed-dpi-frame-region-metadata-mismatch";
                return false;
            }
        }

        if (!string.Equals(
                frame.CaptureScaleMetadata,
                plan.SourceCaptureScaleMetadata,
                StringComparison.Ordinal))
        {
            message = "The acquired mixed-display Capture Scale summary no longer matches the planned per-display scales.";
            detailCode = "stitch-mixed-dpi-frame-scale-summary-mismatch";
            return false;
        }

        message = string.Empty;
        detailCode = string.Empty;
        return true;
    }

    /// <summary>
    /// Lists, in a fixed order, every display that overlaps the given bounds, together with a scale
    /// summary; fails when no display overlaps.
    /// </summary>
    private static bool TryDescribeTopology(
        DesktopPhysicalRect bounds,
        IReadOnlyList<DisplayDescriptor> displays,
        out TopologySnapshot topology,
        out string message,
        out string detailCode)
    {
        // Ordering by top, left, device name and handle makes the array independent of display
        // enumeration order, which the element-by-element comparison in IsEquivalentTo depends on.
        var slices = displays
            .Select(display => CreateSlice(display, bounds))
            .Where(slice => slice is not null)
            .Select(slice => slice!.Value)
            .OrderBy(slice => slice.Intersection.Top)
            .ThenBy(slice => slice.Intersection.Left)
            .ThenBy(slice => slice.DeviceName, StringComparer.Ordinal)
            .ThenBy(slice => slice.MonitorHandle)
            .ToArray();
        if (slices.Length == 0)
        {
            topology = default;
            message = "The scrolling capture region is no longer covered by a connected display. The viewport was not added.";
            detailCode = "stitch-source-display-unavailable";
            return false;
        }

        // Scales are compared as exact doubles here, so values differing only slightly already
        // produce "mixed".
        var distinctScales = slices
            .Select(slice => slice.CaptureScale)
            .Distinct()
            .OrderBy(scale => scale)
            .ToArray();
        var scaleMetadata = distinctScales.Length == 1
            ? FormatScale(distinctScales[0])
            : "mixed";
        topology = new TopologySnapshot(slices, scaleMetadata);
        message = string.Empty;
        detailCode = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns null when the display and bounds share no area of positive width and height.
    /// </summary>
    private static TopologySlice? CreateSlice(
        DisplayDescriptor display,
        DesktopPhysicalRect bounds)
    {
        var intersection = display.PhysicalBounds.Intersect(bounds);
        if (intersection.Width <= 0 || intersection.Height <= 0)
        {
            return null;
        }

        // The monitor handle is stored as a long so the slice can be compared and sorted as a
        // plain value.
        return new TopologySlice(
            display.DeviceName,
            display.MonitorHandle.ToInt64(),
            display.PhysicalBounds,
            intersection,
            display.DpiX,
            display.DpiY,
            display.CaptureScale,
            display.Rotation);
    }

    /// <summary>
    /// Compares the plan used for capture with one rebuilt afterwards: bounds, scale summary and
    /// raw size exactly, then either every piece in order or the plan-level DPI and scale within
    /// tolerance.
    /// </summary>
    private static bool CapturePlansMatch(StitchCapturePlan left, StitchCapturePlan right)
    {
        if (left.CaptureBounds != right.CaptureBounds
            || !string.Equals(
                left.SourceCaptureScaleMetadata,
                right.SourceCaptureScaleMetadata,
                StringComparison.Ordinal)
            || left.ExpectedRawWidth != right.ExpectedRawWidth
            || left.ExpectedRawHeight != right.ExpectedRawHeight)
        {
            return false;
        }

        // Plans with no pieces or a single piece are treated as non-piecewise, so a piecewise plan
        // never matches a single-region one.
        var leftPieces = left.Pieces is { Count: > 1 } ? left.Pieces : null;
        var rightPieces = right.Pieces is { Count: > 1 } ? right.Pieces : null;
        if (leftPieces is not null || rightPieces is not null)
        {
            if (leftPieces is null
                || rightPieces is null
                || leftPieces.Count != rightPieces.Count)
            {
                return false;
            }

            for (var index = 0; index < leftPieces.Count; index++)
            {
                var leftPiece = leftPieces[index];
                var rightPiece = rightPieces[index];
                if (!string.Equals(leftPiece.DeviceName, rightPiece.DeviceName, StringComparison.Ordinal)
                    || leftPiece.SourceBounds != rightPiece.SourceBounds
                    || leftPiece.TargetFrameBounds != rightPiece.TargetFrameBounds
                    || !NearlyEqual(leftPiece.SourceScale, rightPiece.SourceScale)
                    || !NearlyEqual(leftPiece.SourceDpiX, rightPiece.SourceDpiX)
                    || !NearlyEqual(leftPiece.SourceDpiY, rightPiece.SourceDpiY)
                    || leftPiece.SourceRotation != rightPiece.SourceRotation)
                {
                    return false;
                }
            }

            return true;
        }

        // Non-piecewise plans compare DPI and scale within tolerance, since identical bounds and
        // size were already required above.
        return NearlyEqual(left.SourceDpiX, right.SourceDpiX)
            && NearlyEqual(left.SourceDpiY, right.SourceDpiY)
            && NearlyEqual(left.SourceScale, right.SourceScale);
    }

    /// <summary>
    /// Returns true only if every rectangle lies inside the frame, no two overlap, and the areas
    /// add up to the frame's area; together these mean the frame is covered exactly once.
    /// </summary>
    private static bool FrameRegionsTileExactly(
        IReadOnlyList<CaptureScaleRegion> regions,
        int width,
        int height)
    {
        long totalArea = 0;
        for (var index = 0; index < regions.Count; index++)
        {
            var rect = regions[index].FrameBounds;
            if (rect.Left < 0 || rect.Top < 0 || rect.Right > width || rect.Bottom > height
                || rect.Width <= 0 || rect.Height <= 0)
            {
                return false;
            }

            // Area is summed as long under checked arithmetic so that large frames cannot wrap the
            // total.
            totalArea = checked(totalArea + rect.Width * (long)rect.Height);
            for (var comparedIndex = index + 1; comparedIndex < regions.Count; comparedIndex++)
            {
                if (Intersects(rect, regions[comparedIndex].FrameBounds))
                {
                    return false;
                }
            }
        }

        // Example: in a 100×50 frame, regions of 60×50 and 40×50 sum to 3000 + 2000 = 5000, which
        // equals 100 × 50.
        return totalArea == (long)width * height;
    }

    /// <summary>
    /// Edges are treated as exclusive, so rectangles covering columns 0–60 and 60–100 touch but do
    /// not intersect.
    /// </summary>
    private static bool Intersects(FramePixelRect left, FramePixelRect right)
        => left.Left < right.Right
            && left.Right > right.Left
            && left.Top < right.Bottom
            && left.Bottom > right.Top;

    /// <summary>
    /// Returns the bounding box of all rectangles, or the default rectangle when the sequence is
    /// empty.
    /// </summary>
    private static DesktopPhysicalRect Union(
        IEnumerable<DesktopPhysicalRect> rectangles)
    {
        using var enumerator = rectangles.GetEnumerator();
        if (!enumerator.MoveNext())
        {
            return default;
        }

        var first = enumerator.Current;
        var left = first.Left;
        var top = first.Top;
        var right = first.Right;
        var bottom = first.Bottom;
        while (enumerator.MoveNext())
        {
            var rectangle = enumerator.Current;
            left = Math.Min(left, rectangle.Left);
            top = Math.Min(top, rectangle.Top);
            right = Math.Max(right, rectangle.Right);
            bottom = Math.Max(bottom, rectangle.Bottom);
        }

        return new DesktopPhysicalRect(left, top, right, bottom);
    }

    /// <summary>
    /// Estimates the capture buffer, the session output buffer, and the largest per-piece temporary
    /// set (source crop, target-width by source-height buffer, resized target), and requires their
    /// sum to fit within half the byte budget.
    /// </summary>
    private bool FitsPiecewiseNormalizationBudget(
        DesktopPhysicalRect captureBounds,
        IReadOnlyList<StitchCapturePiece> pieces)
    {
        var captureBytes = checked((long)captureBounds.Width * captureBounds.Height * 4L);
        var outputBytes = checked((long)_sessionWidth * _sessionHeight * 4L);
        long peakTemporaryBytes = 0;
        foreach (var piece in pieces)
        {
            var sourceBytes = checked(
                (long)piece.SourceBounds.Width * piece.SourceBounds.Height * 4L);
            var resizedRowBytes = checked(
                (long)piece.TargetFrameBounds.Width * piece.SourceBounds.Height * 4L);
            var targetBytes = checked(
                (long)piece.TargetFrameBounds.Width * piece.TargetFrameBounds.Height * 4L);
            peakTemporaryBytes = Math.Max(
                peakTemporaryBytes,
                checked(sourceBytes + resizedRowBytes + targetBytes));
        }

        // Example: with 64 MiB the limit is 33,554,432 bytes, so a 3000×1000 capture (12,000,000
        // bytes) and a 2500×1000 output (10,000,000 bytes) leave about 11.5 million bytes for the
        // largest piece's temporaries.
        return checked(captureBytes + outputBytes + peakTemporaryBytes)
            <= _normalizationMemoryBudgetBytes / 2L;
    }

    /// <summary>
    /// Copies a rectangle out of a frame with row stride sourceWidth × 4 into a new tightly packed
    /// buffer, one row at a time.
    /// </summary>
    private static byte[] ExtractBgraRegion(
        ReadOnlySpan<byte> source,
        int sourceWidth,
        FramePixelRect sourceRect)
    {
        var result = new byte[checked(sourceRect.Width * sourceRect.Height * 4)];
        var rowBytes = checked(sourceRect.Width * 4);
        for (var row = 0; row < sourceRect.Height; row++)
        {
            var sourceOffset = checked(((sourceRect.Top + row) * sourceWidth + sourceRect.Left) * 4);
            source.Slice(sourceOffset, rowBytes)
                .CopyTo(result.AsSpan(row * rowBytes, rowBytes));
        }

        return result;
    }

    /// <summary>
    /// Copies a same-sized rectangle between two BGRA buffers with different row strides;
    /// mismatched sizes throw InvalidDataException, although TryNormalizePiecewiseFrame only calls
    /// it when the sizes match.
    /// </summary>
    private static void CopyBgraRegion(
        ReadOnlySpan<byte> source,
        int sourceWidth,
        FramePixelRect sourceRect,
        Span<byte> destination,
        int destinationWidth,
        FramePixelRect destinationRect)
    {
        if (sourceRect.Width != destinationRect.Width
            || sourceRect.Height != destinationRect.Height)
        {
            throw new InvalidDataException("Piecewise Stitch Session identity copy requires equal source/target slice dimensions.");
        }

        var rowBytes = checked(sourceRect.Width * 4);
        for (var row = 0; row < sourceRect.Height; row++)
        {
            var sourceOffset = checked(((sourceRect.Top + row) * sourceWidth + sourceRect.Left) * 4);
            var destinationOffset = checked(
                ((destinationRect.Top + row) * destinationWidth + destinationRect.Left) * 4);
            source.Slice(sourceOffset, rowBytes)
                .CopyTo(destination.Slice(destinationOffset, rowBytes));
        }
    }

    /// <summary>
    /// Copies a tightly packed resized slice into its target rectangle of the output buffer; the
    /// dimensions must equal the target rectangle exactly.
    /// </summary>
    private static void CopyPackedBgra(
        ReadOnlySpan<byte> source,
        int sourceWidth,
        int sourceHeight,
        Span<byte> destination,
        int destinationWidth,
        FramePixelRect destinationRect)
    {
        if (sourceWidth != destinationRect.Width || sourceHeight != destinationRect.Height)
        {
            throw new InvalidDataException("Piecewise Stitch Session resized slice does not match its frozen target bounds.");
        }

        var rowBytes = checked(sourceWidth * 4);
        for (var row = 0; row < sourceHeight; row++)
        {
            var destinationOffset = checked(
                ((destinationRect.Top + row) * destinationWidth + destinationRect.Left) * 4);
            source.Slice(row * rowBytes, rowBytes)
                .CopyTo(destination.Slice(destinationOffset, rowBytes));
        }
    }

    /// <summary>
    /// Multiplies and rounds half away from zero, so 33 × 1.5 = 49.5 becomes 50; the checked cast
    /// throws OverflowException when the result does not fit an int.
    /// </summary>
    private static int ScaleLogical(double logicalValue, double captureScale)
        => checked((int)Math.Round(logicalValue * captureScale, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Example: with 64 MiB, a 1920×1080 source resized to 1280×720 needs 8,294,400 + 5,529,600 +
    /// 3,686,400 = 17,510,400 bytes, under the 33,554,432-byte half budget.
    /// </summary>
    private bool FitsNormalizationBudget(int sourceWidth, int sourceHeight)
    {
        var sourceBytes = checked((long)sourceWidth * sourceHeight * 4L);
        var horizontalBytes = checked((long)_sessionWidth * sourceHeight * 4L);
        var targetBytes = checked((long)_sessionWidth * _sessionHeight * 4L);
        return checked(sourceBytes + horizontalBytes + targetBytes)
            <= _normalizationMemoryBudgetBytes / 2L;
    }

    /// <summary>
    /// Viewport position and size relative to its display's origin, in physical pixels divided by
    /// the DPI factor relative to 96, so the same area can be found again after a DPI change.
    /// </summary>
    private readonly record struct SingleDisplayAnchor(
        string DeviceName,
        DisplayRotation Rotation,
        double LogicalLeft,
        double LogicalTop,
        double LogicalWidth,
        double LogicalHeight);

    /// <summary>
    /// Per-display slice of a mixed-display first frame: its original desktop bounds, its frozen
    /// rectangle in the session output, and its logical position and size on its display.
    /// </summary>
    private readonly record struct PiecewiseDisplayAnchor(
        string DeviceName,
        DisplayRotation Rotation,
        DesktopPhysicalRect InitialSourceBounds,
        FramePixelRect TargetFrameBounds,
        double LogicalLeft,
        double LogicalTop,
        double LogicalWidth,
        double LogicalHeight);

    /// <summary>
    /// One display's overlap with a bounds rectangle, with the display's full bounds and its DPI,
    /// scale and rotation at the moment it was described.
    /// </summary>
    private readonly record struct TopologySlice(
        string DeviceName,
        long MonitorHandle,
        DesktopPhysicalRect DisplayBounds,
        DesktopPhysicalRect Intersection,
        double DpiX,
        double DpiY,
        double CaptureScale,
        DisplayRotation Rotation);

    private readonly record struct TopologySnapshot(
        TopologySlice[] Slices,
        string CaptureScaleMetadata)
    {
        /// <summary>
        /// Equivalence requires the same scale summary and the same slices in the same order, with
        /// every field equal under the record struct's exact comparison.
        /// </summary>
        public bool IsEquivalentTo(TopologySnapshot other)
            => string.Equals(CaptureScaleMetadata, other.CaptureScaleMetadata, StringComparison.Ordinal)
                && Slices.AsSpan().SequenceEqual(other.Slices);
    }

    /// <summary>
    /// Rejects NaN, infinities, zero and negative values.
    /// </summary>
    private static bool IsValidScale(double scale)
        => double.IsFinite(scale) && scale > 0d;

    private static bool NearlyEqual(double left, double right)
        => Math.Abs(left - right) <= ScaleTolerance;

    /// <summary>
    /// Uses the invariant culture and up to three decimals, so 1.0 gives "1", 1.25 gives "1.25" and
    /// 1.33333 gives "1.333".
    /// </summary>
    private static string FormatScale(double scale)
        => scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
