/*
 * Implements part of a WinForms timeline control for a recording editor: dragging video clips to
 * reorder them, turning DIP design sizes into pixel metrics, sizing the track header, and
 * declaring the editing state that the rest of the control works on. A clip reorder runs in four
 * steps. ArmClipReorder records the pressed clip on mouse down. TryUpdateClipReorder switches to
 * an active drag once the pointer passes a small threshold and computes an insert position.
 * DrawClipReorder paints a ghost and an insert marker from that state. TryEndClipReorder raises
 * ClipReorderRequested with the complete new id order. RefreshDpiMetrics caches pixel sizes in
 * fields whenever the device DPI changes, and the layout properties read those fields.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;
using Rectangle = System.Drawing.Rectangle;
using PointF = System.Drawing.PointF;
using Pen = System.Drawing.Pen;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    /// <summary>
    /// Horizontal distance the pointer must travel after pressing a clip before the press counts as
    /// a drag; it is scaled through S, so at 144 DPI it is 9 px.
    /// </summary>
    private const float ClipReorderThresholdDip = 6f;
    /// <summary>
    /// Stays -1 until an active drag computes a position; after that it counts how many other
    /// reorderable clips have their midpoint left of the pointer.
    /// </summary>
    private int _clipReorderInsertIndex = -1;
    /// <summary>
    /// A non-null value means a reorder is armed, even while the drag has not yet become active.
    /// </summary>
    private Guid? _clipReorderId;
    /// <summary>
    /// Pointer X at the press; the ghost is drawn shifted by pointer X minus this origin.
    /// </summary>
    private int _clipReorderOriginX;
    private int _clipReorderPointerX;
    /// <summary>
    /// Only an active drag draws the ghost and marker, and only an active drag can request a
    /// reorder on release.
    /// </summary>
    private bool _clipReorderActive;

    private const int HorizontalPaddingDip = 12;
    private const int MinimumTrackHeaderWidthDip = 112;
    private const int TrackHeaderGapDip = 8;
    private const int MinimumHeaderHeightDip = 28;
    private const int TrackHeightDip = 48;
    private const int VideoTrackHeightDip = 56;
    private const int LaneGapDip = 4;
    private const int BottomPaddingDip = 12;
    private const int PlayheadInvalidationHaloDip = 7;
    /// <summary>
    /// Stays 0 until the first refresh, so the first RefreshDpiMetrics call always recomputes the
    /// metrics.
    /// </summary>
    private int _metricsDpi;

    /// <summary>
    /// Raised only on a left-button release that changes the order; the arguments carry every
    /// sequenced clip id in its new order plus the dragged id.
    /// </summary>
    public event EventHandler<RecordingTimelineClipReorderRequestedEventArgs>? ClipReorderRequested;

    private void ArmClipReorder(TimelineLayout layout, Point point)
    {
        // With no subscriber a drop would have no effect, so the press falls through to other
        // handling.
        if (ClipReorderRequested is null)
            return;
        var orderable = ReorderableClips();
        // A single visible clip cannot change order, so a reorder is not armed.
        if (orderable is { Length: < 2 })
            return;
        if (!TryHitVideoClip(layout, point, out var hit))
            return;
        _clipReorderId = hit;
        _clipReorderOriginX = point.X;
        _clipReorderPointerX = point.X;
        _clipReorderActive = false;
        _clipReorderInsertIndex = -1;
        // Mouse capture keeps move and release messages arriving while the pointer leaves the
        // control.
        Capture = true;
    }

    /// <summary>
    /// Returns false when nothing is armed so the caller can handle the move in another way;
    /// returns true whenever a reorder owns the pointer, including below the threshold.
    /// </summary>
    private bool TryUpdateClipReorder(TimelineLayout layout, MouseEventArgs eventArgs)
    {
        if (_clipReorderId is not Guid clipId)
            return false;
        // Example at 96 DPI: a 4 px move keeps the press inactive, and a 7 px move activates it.
        if (!_clipReorderActive && Math.Abs(eventArgs.X - _clipReorderOriginX) < S(ClipReorderThresholdDip))
            return true;
        // Once active, the drag stays active until reset, even if the pointer returns within the
        // threshold.
        _clipReorderActive = true;
        _clipReorderPointerX = eventArgs.X;
        Cursor = Cursors.SizeAll;
        var others = ReorderableClips().Where(item => item.Id != clipId).ToArray();
        var insertIndex = 0;
        foreach (var other in others)
        {
            // Example: others spanning 0–100, 100–200 and 200–300 px with the pointer at 160 give
            // index 2, because 160 is past midpoints 50 and 150 but not 250.
            var (left, right) = ClipSpan(other, layout.VideoBounds);
            if (eventArgs.X > (left + right) / 2f)
                insertIndex++;
        }
        _clipReorderInsertIndex = insertIndex;
        Invalidate();
        return true;
    }

    /// <summary>
    /// Returns false only when no reorder was armed. Any armed press is consumed here, whether or
    /// not it reorders.
    /// </summary>
    private bool TryEndClipReorder(MouseEventArgs eventArgs)
    {
        if (_clipReorderId is not Guid clipId)
            return false;
        // The state is copied before ResetClipReorder clears it.
        var active = _clipReorderActive;
        var insertIndex = _clipReorderInsertIndex;
        ResetClipReorder();
        Capture = false;
        Cursor = Cursors.Hand;
        Invalidate();
        // A right-button release, a press that never passed the threshold, or a missing insert
        // index ends the gesture without an event.
        if (eventArgs.Button != MouseButtons.Left || !active || insertIndex < 0)
            return true;
        var ids = ReorderableClips().Select(item => item.Id).ToArray();
        var order = ids.Where(id => id != clipId).ToList();
        // Example: visible ids [A, B, C] with A dropped at index 2 give [B, C, A]. The clamp keeps
        // Insert within bounds.
        order.Insert(Math.Clamp(insertIndex, 0, order.Count), clipId);
        // Dropping a clip back into its own slot, such as A at index 0, raises nothing.
        if (!order.SequenceEqual(ids))
        {
            // Sequenced clips outside the current source range keep their relative order and are
            // appended, so the event still lists every sequenced clip.
            var otherLane = _timelineIndex.SequencedClips
                .Select(item => item.Id)
                .Where(id => !order.Contains(id))
                .ToArray();
            // ResetClipReorder leaves the pointer and origin X untouched, so this ghost rectangle
            // still reflects the drop position. The override exists only while the event is being
            // raised.
            _layoutFromOverride = _videoClips.FirstOrDefault(item => item.Id == clipId) is { } dragged
                ? (clipId, ClipReorderGhostBounds(ResolveLayout().VideoBounds, dragged))
                : null;
            ClipReorderRequested?.Invoke(
                this,
                new RecordingTimelineClipReorderRequestedEventArgs(order.Concat(otherLane).ToArray(), clipId));
            _layoutFromOverride = null;
        }
        return true;
    }

    /// <summary>
    /// Runs when capture is lost. If the control still holds capture, nothing happens; otherwise
    /// the armed reorder is dropped without any event.
    /// </summary>
    private void CancelClipReorderOnCaptureLoss()
    {
        if (_clipReorderId is null || Capture)
            return;
        ResetClipReorder();
        Cursor = Cursors.Hand;
        Invalidate();
    }

    /// <summary>
    /// Pointer and origin X are not cleared here; the next ArmClipReorder reassigns them.
    /// </summary>
    private void ResetClipReorder()
    {
        _clipReorderId = null;
        _clipReorderActive = false;
        _clipReorderInsertIndex = -1;
    }

    /// <summary>
    /// Draws nothing until the drag is active. The ghost is the dragged clip's span shifted by the
    /// pointer offset, filled at alpha 120 with a dashed accent border.
    /// </summary>
    private void DrawClipReorder(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        if (!_clipReorderActive || _clipReorderId is not Guid clipId)
            return;
        var dragged = _videoClips.FirstOrDefault(item => item.Id == clipId);
        if (dragged is null)
            return;
        var lane = layout.VideoBounds;
        using (var ghost = CreateRoundedPath(ClipReorderGhostBounds(lane, dragged), S(6f)))
        {
            using var ghostFill = new SolidBrush(Color.FromArgb(120, colors.VideoClipFill));
            graphics.FillPath(ghostFill, ghost);
            using var ghostBorder = new Pen(colors.Accent, 1.5f) { DashStyle = DashStyle.Dash };
            graphics.DrawPath(ghostBorder, ghost);
        }
        var others = ReorderableClips().Where(item => item.Id != clipId).ToArray();
        if (others.Length == 0 || _clipReorderInsertIndex < 0)
            return;
        // Index 0 puts the marker at the first other clip's left edge. Any other index uses the
        // right edge of the clip before it, and Math.Min caps the index at the last clip.
        var markerX = _clipReorderInsertIndex == 0
            ? ClipSpan(others[0], lane).Left
            : ClipSpan(others[Math.Min(_clipReorderInsertIndex, others.Length) - 1], lane).Right;
        // The marker is kept 2 DIP inside the lane so a line at either end stays visible.
        markerX = Math.Clamp(markerX, lane.Left + S(2f), lane.Right - S(2f));
        using var marker = new Pen(colors.Accent, S(3f));
        graphics.DrawLine(marker, markerX, lane.Top + S(1f), markerX, lane.Bottom - S(1f));
    }

    /// <summary>
    /// Returns sequenced clips that overlap the half-open current source range. For a range [100,
    /// 200), a clip [50, 100) is excluded and a clip [50, 101) is included.
    /// </summary>
    private RecordingVideoClip[] ReorderableClips()
    {
        var range = CurrentSourceRange;
        return _timelineIndex.SequencedClips
            .Where(item =>
                item.End100NanosecondsExclusive > range.Start100Nanoseconds
                && item.Start100Nanoseconds < range.End100NanosecondsExclusive)
            .ToArray();
    }

    /// <summary>
    /// Width never drops below 24 DIP, so very short clips still show a ghost. Height is the lane
    /// minus 3 DIP at top and bottom, with a floor of 1.
    /// </summary>
    private RectangleF ClipReorderGhostBounds(RectangleF lane, RecordingVideoClip dragged)
    {
        var (left, right) = ClipSpan(dragged, lane);
        var width = Math.Max(S(24f), right - left);
        return new RectangleF(
            left + (_clipReorderPointerX - _clipReorderOriginX),
            lane.Top + S(3f),
            width,
            Math.Max(1f, lane.Height - S(6f)));
    }

    private (float Left, float Right) ClipSpan(RecordingVideoClip clip, RectangleF lane) =>
        (SourceTimestampToPosition(clip.Start100Nanoseconds, lane), SourceEndTimestampToPosition(clip.End100NanosecondsExclusive, lane));
    private int HorizontalPadding => _horizontalPadding;
    private int MinimumTrackHeaderWidth => _minimumTrackHeaderWidth;
    private int TrackHeaderGap => _trackHeaderGap;
    private int MinimumHeaderHeight => _minimumHeaderHeight;
    private int VideoTrackHeight => _videoTrackHeight;
    private int LaneGap => _laneGap;
    /// <summary>
    /// The intro, caption and shortcut tracks collapse to zero height when they have no content;
    /// the zoom and effect tracks always keep their height.
    /// </summary>
    private int IntroTrackHeight => _introScene is null || !HasTitleCard ? 0 : _trackHeight;
    private int CaptionTrackHeight => _captions.Length == 0 ? 0 : _trackHeight;
    private int ZoomTrackHeight => _trackHeight;
    private int ShortcutTrackHeight => _shortcutBadges.Length == 0 ? 0 : _trackHeight;
    private int EffectTrackHeight => _trackHeight;
    private int BottomPadding => _bottomPadding;
    private int KeyframeHitRadius => _keyframeHitRadius;
    private int SegmentEdgeHitWidth => _segmentEdgeHitWidth;
    private int EdgeSnapThresholdPixels => _edgeSnapThresholdPixels;
    /// <summary>
    /// Uses the DPI stored at the last refresh rather than the current DeviceDpi.
    /// </summary>
    private int ScaleHitDip(int dip) => GaldaVioDesign.Scale(dip, _metricsDpi);
    /// <summary>
    /// Float scale for drawing sizes; for example, 6 DIP becomes 9 px at 144 DPI.
    /// </summary>
    private float S(float dip) => dip * _dpiScale;
    private int PlayheadInvalidationHalo => _playheadInvalidationHalo;
    private float _dpiScale = 1f;

    /// <summary>
    /// Does nothing when the DPI is unchanged. Integer metrics go through GaldaVioDesign.Scale with
    /// the raw DPI. _dpiScale treats any DPI below 96 as 96, so S never shrinks a size below its
    /// DIP value.
    /// </summary>
    private void RefreshDpiMetrics()
    {
        var dpi = DeviceDpi;
        if (_metricsDpi == dpi)
            return;
        _metricsDpi = dpi;
        _dpiScale = Math.Max(96, dpi) / 96f;
        _horizontalPadding = GaldaVioDesign.Scale(HorizontalPaddingDip, dpi);
        _minimumTrackHeaderWidth = GaldaVioDesign.Scale(MinimumTrackHeaderWidthDip, dpi);
        _trackHeaderGap = GaldaVioDesign.Scale(TrackHeaderGapDip, dpi);
        _minimumHeaderHeight = GaldaVioDesign.Scale(MinimumHeaderHeightDip, dpi);
        _trackHeight = GaldaVioDesign.Scale(TrackHeightDip, dpi);
        _videoTrackHeight = GaldaVioDesign.Scale(VideoTrackHeightDip, dpi);
        _laneGap = GaldaVioDesign.Scale(LaneGapDip, dpi);
        _bottomPadding = GaldaVioDesign.Scale(BottomPaddingDip, dpi);
        _playheadInvalidationHalo = GaldaVioDesign.Scale(PlayheadInvalidationHaloDip, dpi);
        // The hit radius, edge hit width, snap threshold and header text padding have no named
        // constants; their field initializers hold the same values.
        _keyframeHitRadius = GaldaVioDesign.Scale(8, dpi);
        _segmentEdgeHitWidth = GaldaVioDesign.Scale(10, dpi);
        _edgeSnapThresholdPixels = GaldaVioDesign.Scale(8, dpi);
        _headerTextPadding = GaldaVioDesign.Scale(10, dpi);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        // Metrics are computed before base.OnHandleCreated raises HandleCreated, so its
        // subscribers see scaled values.
        RefreshDpiMetrics();
        base.OnHandleCreated(e);
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        RefreshDpiMetrics();
        // Track heights have just changed, so the scroll offset is clamped again before repainting
        // and before the preferred height is re-reported.
        ClampVerticalScroll();
        base.OnDpiChangedAfterParent(e);
        Invalidate();
        RaisePreferredHeightChangedIfNeeded();
    }
    /// <summary>
    /// At a font scale of about 1 the shared header font is returned. Otherwise a scaled copy is
    /// cached and rebuilt only when the scale moves by more than 0.001, and the previous copy is
    /// disposed first.
    /// </summary>
    private Font TrackHeaderDrawFont()
    {
        var scale = DpiLayout.FontScale(this);
        if (Math.Abs(scale - 1f) < 0.001f)
            return _trackHeaderFont;
        if (_trackHeaderDrawFont is null || Math.Abs(_trackHeaderDrawScale - scale) > 0.001f)
        {
            _trackHeaderDrawFont?.Dispose();
            _trackHeaderDrawFont = new Font(_trackHeaderFont.FontFamily, _trackHeaderFont.Size * scale,
                _trackHeaderFont.Style, _trackHeaderFont.Unit);
            _trackHeaderDrawScale = scale;
        }
        return _trackHeaderDrawFont;
    }

    /// <summary>
    /// The header grows with the control font, so larger fonts never clip the header text.
    /// </summary>
    private int HeaderHeight => Math.Max(MinimumHeaderHeight, Font.Height + _headerTextPadding);

    /// <summary>
    /// Cached per DeviceDpi, with 0 meaning not yet computed. The widest of four labels is measured
    /// with the unscaled header font, then 78 DIP is added for padding and the action button. The
    /// result has a floor of 124 DIP, is scaled, and is clamped between MinimumTrackHeaderWidth and
    /// 160 DIP. Example: a 50 px label gives 128 DIP.
    /// </summary>
    private int TrackHeaderWidth
    {
        get
        {
            if (_trackHeaderWidthCache != 0 && _trackHeaderWidthDpi == DeviceDpi)
                return _trackHeaderWidthCache;
            var widestLabel = 0;
            foreach (var label in new[] { "Shortcuts", "Captions", "Subtitles", "Highlight" })
                widestLabel = Math.Max(widestLabel, ModernFitTip.TextWidth(label, _trackHeaderFont));
            var scale = DeviceDpi / 96f;
            var preferred = (int)Math.Ceiling(
                Math.Max(124, widestLabel + 36 + 8 + TrackActionSizeDip + TrackActionInsetDip) * scale);
            var maximum = (int)Math.Ceiling(160f * scale);
            _trackHeaderWidthCache = Math.Clamp(preferred, MinimumTrackHeaderWidth, Math.Max(MinimumTrackHeaderWidth, maximum));
            _trackHeaderWidthDpi = DeviceDpi;
            return _trackHeaderWidthCache;
        }
    }

    /// <summary>
    /// These start at their 96-DPI values; the RefreshDpiMetrics call in the constructor replaces
    /// them.
    /// </summary>
    private int _horizontalPadding = HorizontalPaddingDip;
    private int _minimumTrackHeaderWidth = MinimumTrackHeaderWidthDip;
    private int _trackHeaderGap = TrackHeaderGapDip;
    private int _minimumHeaderHeight = MinimumHeaderHeightDip;
    private int _trackHeight = TrackHeightDip;
    private int _videoTrackHeight = VideoTrackHeightDip;
    private int _laneGap = LaneGapDip;
    private int _bottomPadding = BottomPaddingDip;
    private readonly Font _trackHeaderFont = AppTypography.CreateLabel(9f, GraphicsUnit.Point);
    private readonly ScaledFont _blockLabelFont = new(AppTypography.Create(9.75f, UiFontWeight.Medium, GraphicsUnit.Point, UiFontRole.Body));
    private readonly ScaledFont _blockTagFont = new(AppTypography.Create(8.25f, UiFontWeight.Medium, GraphicsUnit.Point, UiFontRole.Body));
    private readonly UiPaintCache _paintCache = new();
    private int _headerTextPadding = 10;
    private int _playheadInvalidationHalo = PlayheadInvalidationHaloDip;
    private int _keyframeHitRadius = 8;
    private int _segmentEdgeHitWidth = 10;
    private int _edgeSnapThresholdPixels = 8;
    private const double CalmLaneTint = 0.35;
    /// <summary>
    /// 50,000,000 ticks of 100 ns is a 5 second seek step.
    /// </summary>
    private const long KeyboardPageSeekStep100Nanoseconds = 50_000_000;
    private RecordingIntroScene? _introScene;
    private RecordingProjectTimeline _projectTimeline;
    private Font? _trackHeaderDrawFont;
    private float _trackHeaderDrawScale;
    private int _trackHeaderWidthCache;
    private int _trackHeaderWidthDpi;
    private EditorThemePalette _theme = EditorThemePalette.Light;
    private RecordingCameraKeyframe[] _zoomKeyframes = Array.Empty<RecordingCameraKeyframe>();
    private RecordingCaptionEdit[] _captions = Array.Empty<RecordingCaptionEdit>();
    private RecordingTransitionEdit[] _transitions = Array.Empty<RecordingTransitionEdit>();
    private RecordingTimelineIndex _timelineIndex = RecordingTimelineIndex.Empty;
    private RecordingShortcutBadgeEdit[] _shortcutBadges = Array.Empty<RecordingShortcutBadgeEdit>();
    private RecordingRegionEffect[] _regionEffects = Array.Empty<RecordingRegionEffect>();
    private RecordingVideoClip[] _videoClips = Array.Empty<RecordingVideoClip>();
    private RecordingTimelineZoomSuggestion[] _zoomSuggestions = Array.Empty<RecordingTimelineZoomSuggestion>();
    private int _hoveredSuggestionTarget = -1;
    private int _hoveredZoomKeyframeIndex = -1;
    private long _duration100Nanoseconds;
    private long _sourceOffset100Nanoseconds;
    private long _sourceDuration100Nanoseconds;
    private Func<RecordingTrimRange>? _sourceRangeProvider;
    /// <summary>
    /// 166,666 ticks of 100 ns is about 16.7 ms, one frame at 60 fps.
    /// </summary>
    private long _frameDuration100Nanoseconds = 166666;
    private long _currentPosition100Nanoseconds;
    private RecordingEditorSelection? _selection;
    private int _hoverDrawIndex = -1;
    private bool _magneticSnappingEnabled = true;
    private Guid? _draggingTransitionId;
    private long _draggingTransitionAnchor100Nanoseconds;
    private long _draggingTransitionMaximumDuration100Nanoseconds;
    private bool _draggingTransitionResizesFromStart;
    private bool _draggingTransitionUsesVideoLane;
    private Guid? _movingTransitionId;
    private Point _movingTransitionOrigin;
    private bool _movingTransitionActive;
    private bool _transitionDropPreviewActive;
    private RecordingResolvedTransitionBoundary? _transitionDropTarget;
    private ZoomEdgeDragMode _zoomEdgeDragMode = ZoomEdgeDragMode.None;
    private Guid? _draggingZoomPrimaryKeyframeId;
    private long _draggingZoomStart100Nanoseconds;
    private long _draggingZoomEnd100Nanoseconds;
    private long _draggingZoomPointerOffset100Nanoseconds;
    private RecordingTimelineCutTargetKind _timedRangeDragKind;
    private ZoomEdgeDragMode _timedRangeEdgeDragMode = ZoomEdgeDragMode.None;
    private Guid? _draggingTimedRangeId;
    private long _draggingTimedRangeStart100Nanoseconds;
    private long _draggingTimedRangeEnd100Nanoseconds;
    private long _draggingTimedRangePointerOffset100Nanoseconds;
    private long? _dragFeedbackTimestamp100Nanoseconds;
    private long _dragFeedbackDuration100Nanoseconds;
    private bool _dragFeedbackMagneticSnap;
    private bool _rangeBodyDragMoved;
    private int _dragPointerOriginX;
    private bool _motionPlaybackActive;
    private Guid? _settleItemId;
    private ZoomEdgeDragMode _settleEdge = ZoomEdgeDragMode.None;
    private float _settleOffset;
    private UiAnimation? _settleAnimation;
    private CompositionSprite? _settleSprite;
    private UiTween? _selectionTween;
    private UiTween? _hoverTween;
    private UiTween? _playheadTween;
    private int _verticalScrollOffset;
    private bool _cutToolActive;
    private bool _paintOnGlass;
    private const float IntroHandleHitDip = 6f;
    private const long IntroResizeSnap100Nanoseconds = 500_000; // 0.05 s ruler snap
    private bool _introResizeActive;
    private bool _introResizeHover;
    private long _introResizeDuration100Nanoseconds;
    /// <summary>
    /// The intro defaults allow durations from 1 s to 15 s.
    /// </summary>
    public long IntroMinimumDuration100Nanoseconds { get; set; } = 10_000_000;
    public long IntroMaximumDuration100Nanoseconds { get; set; } = 150_000_000;
    private const long StreamingSnapshotMs = 120;
    private const int MaxLayoutMotionItems = 12;
    private Dictionary<Guid, RectangleF>? _layoutFrom;
    private HashSet<Guid>? _layoutAppearing;
    private List<LayoutGhost>? _layoutGhosts;
    private UiAnimation? _layoutAnimation;
    private bool _layoutCheckFirstPaint;
    private bool _layoutAnyMovement;
    private long _lastSnapshotTicks;
    private bool _paintedSinceSnapshot;
    /// <summary>
    /// Set only while ClipReorderRequested is being raised, and cleared right after.
    /// </summary>
    private (Guid Id, RectangleF OriginalLane)? _layoutFromOverride;
    private readonly Dictionary<Guid, RectangleF> _paintedItems = new();
    private readonly Dictionary<Guid, (float Dx, float Dy)> _layoutDelta = new();
    private float _layoutProgress = 1f;
    private RecordingTimelineWebcamLane? _webcamLane;
    private RecordingTimelineAudioLane? _audioLane;
    private (RecordingTimelinePartLane Lane, long Start100Nanoseconds, long End100Nanoseconds)? _laneSelection;
    private (RecordingTimelinePartLane Lane, int X)? _lanePress;
    private bool _laneDragging;
    private RecordingSubtitleCue[] _subtitleCues = Array.Empty<RecordingSubtitleCue>();
    private Dictionary<Guid, (int Row, int Rows)> _captionStackRows = new();
    private Guid? _selectedSubtitleCueId;
    private const float SubtitleEdgeHitDip = 6f;
    /// <summary>
    /// 2,000,000 ticks of 100 ns is 0.2 s.
    /// </summary>
    private const long SubtitleMinimumDuration100Nanoseconds = 2_000_000;
    private SubtitleDragMode _subtitleDragMode = SubtitleDragMode.None;
    private Guid? _subtitleDragId;
    private long _subtitleDragStart;
    private long _subtitleDragEnd;
    private long _subtitleDragPointerOffset;
    private int _subtitleDragOriginX;
    private bool _subtitleDragMoved;
    private RecordingCaptionEdit[]? _captionStackSource;
    private const int MaximumCaptionStackRows = 3;
    private bool _titleCardDragArmed;
    private bool _titleCardDragActive;
    private int _titleCardDragOriginX;
    private int _titleCardDragPointerX;
    private const int TrackActionSizeDip = 28;
    private const int TrackActionInsetDip = 6;
    private RecordingTimelineTrackAction? _hoveredTrackAction;
    private int _lastPreferredHeight;
    private const float CutBadgeRadiusDip = 9.5f;
    private readonly PointF[] _cutBadgeDiamond = new PointF[4];
    private RecordingResolvedTransitionBoundary? _hoveredCut;
    private RecordingResolvedTransitionBoundary? _fadingCut;
    private UiTween? _cutHoverTween;
    private UiTween? _cutFadeTween;

    /// <summary>
    /// User painting with optimized double buffering avoids flicker. Selectable and TabStop allow
    /// keyboard focus. Metrics are computed here, and OnHandleCreated skips recomputing them when
    /// the DPI has not changed.
    /// </summary>
    public RecordingEditorTimelineControl()
    {
        DoubleBuffered = true;
        TabStop = true;
        AccessibleRole = AccessibleRole.Slider;
        AccessibleName = "Recording timeline";
        Font = AppTypography.Create(9.75f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
        BackColor = _theme.PanelBottom;
        ForeColor = _theme.Text;
        Cursor = Cursors.Hand;
        MinimumSize = new Size(240, 180);
        Size = new Size(720, 200);
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer,
            true);
        RefreshDpiMetrics();
        UpdateAccessibleDescription();
    }

    public event EventHandler<RecordingTimelineSeekRequestedEventArgs>? SeekRequested;
    public event EventHandler? SelectionChanged;
    public event EventHandler? SelectedZoomKeyframeIndexChanged;
    public event EventHandler? SelectedTransitionIdChanged;
    public event EventHandler? SelectedIntroIdChanged;
    public event EventHandler<RecordingTimelineTransitionDurationChangedEventArgs>? TransitionDurationChanged;
    public event EventHandler<RecordingTimelineTransitionBoundaryChangedEventArgs>? TransitionBoundaryChanged;
    public event EventHandler? SelectedRegionEffectIdChanged;
    public event EventHandler? SelectedVideoClipIdChanged;
    public event EventHandler? SelectedCaptionIdChanged;
    public event EventHandler? SelectedShortcutBadgeIdChanged;
    public event EventHandler<RecordingTimelineZoomRangeChangedEventArgs>? ZoomRangeChanged;
    public event EventHandler<RecordingTimelineTimedRangeChangedEventArgs>? TimedRangeChanged;
    public event EventHandler<RecordingTimelineCutRequestedEventArgs>? CutRequested;
    public event EventHandler<RecordingTimelineGapCloseRequestedEventArgs>? GapCloseRequested;
    public event EventHandler<(int, int)>? ScaleWheelRequested;
    public event EventHandler<int>? HorizontalWheelScrollRequested;
    public event EventHandler<RecordingTimelineZoomCutToggleRequestedEventArgs>? ZoomCutToggleRequested;
    public event EventHandler<RecordingTimelineZoomSuggestionRequestedEventArgs>? ZoomSuggestionRequested;
    public event EventHandler<RecordingTimelineZoomMenuRequestedEventArgs>? ZoomMenuRequested;

    /// <summary>
    /// A null provider throws before any state changes. A zero or negative duration becomes 1. The
    /// current position is clamped again against the new range.
    /// </summary>
    internal void ConfigureSourceRange(long sourceDuration100Nanoseconds, Func<RecordingTrimRange> sourceRangeProvider)
    {
        ArgumentNullException.ThrowIfNull(sourceRangeProvider);
        _sourceDuration100Nanoseconds = Math.Max(1L, sourceDuration100Nanoseconds);
        _sourceRangeProvider = sourceRangeProvider;
        _currentPosition100Nanoseconds = ClampTimestamp(_currentPosition100Nanoseconds);
        Invalidate();
        UpdateAccessibleDescription();
    }
}
