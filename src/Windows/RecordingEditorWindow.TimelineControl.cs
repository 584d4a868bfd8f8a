/*
 * Finishes timeline drags with a short settle animation and handles the control's keyboard, focus,
 * hover and accessibility behavior. When a timed-range drag is released,
 * ResolveTimedRangeReleaseOffset measures the pixel gap between the pointer and where the resolved
 * timestamp is drawn. StartDropSettle then either fades a compositor sprite at that position or
 * animates _settleOffset back to zero, and ApplyDropSettle shifts the settling item's bounds by
 * that offset. Arrow, paging, Home and End keys seek; plain Up/Down cycles the selection across
 * all item kinds; Alt+Up/Down moves a selected transition to a neighboring boundary.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows
{
    internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
    {
        /// <summary>
        /// Returns null unless a timed-range edge or body drag is active with a dragged id, and
        /// both its lane bounds and its applied start/end resolve. Otherwise it passes them to
        /// ResolveReleaseOffset.
        /// </summary>
        private (Guid ItemId, ZoomEdgeDragMode Edge, float Offset)? ResolveTimedRangeReleaseOffset(TimelineLayout layout, int pointerX)
        {
            if (_timedRangeEdgeDragMode == ZoomEdgeDragMode.None
                || _draggingTimedRangeId is not { } draggedItemId
                || !TryResolveTimedRangeLaneBounds(layout, _timedRangeDragKind, draggedItemId, out var lane)
                || !TryResolveAppliedTimedRange(_timedRangeDragKind, draggedItemId, out var start, out var end))
            {
                return null;
            }

            return ResolveReleaseOffset(
                draggedItemId,
                _timedRangeEdgeDragMode,
                pointerX,
                lane,
                start,
                end,
                _draggingTimedRangePointerOffset100Nanoseconds);
        }

        private (Guid ItemId, ZoomEdgeDragMode Edge, float Offset)? ResolveReleaseOffset(
            Guid id,
            ZoomEdgeDragMode edge,
            int pointerX,
            RectangleF lane,
            long start,
            long end,
            long pointerOffset)
        {
            // A whole-item move that ends with no net time change must produce no
            // edit and no settle: a click or jitter on a clip is not a drag.
            // Start/End edges are unaffected.
            if (edge == ZoomEdgeDragMode.Move && !_rangeBodyDragMoved)
            {
                return null;
            }

            // End uses the range end. Move uses the time under the grabbed point: start 10_000_000
            // with pointer offset 2_500_000 gives 12_500_000. Start, and any other mode, uses the
            // range start.
            var timestamp = edge switch
            {
                ZoomEdgeDragMode.End => end,
                ZoomEdgeDragMode.Move => start + pointerOffset,
                _ => start,
            };
            // Pixel gap between the pointer and where the timestamp is drawn in the lane. A
            // pointer at 300 and a timestamp drawn at 296.4 give 3.6.
            var offset = pointerX - SourceTimestampToPosition(timestamp, lane);
            // Gaps under half a pixel return null, so a 0.3 gap starts no settle.
            return MathF.Abs(offset) >= 0.5f ? (id, edge, offset) : null;
        }

        private void StartDropSettle(Guid id, ZoomEdgeDragMode edge, float offset, int pointerX)
        {
            // Any earlier settle is finished and its sprite disposed first, so two settles never
            // share the settle fields at once.
            _settleAnimation?.Complete();
            EndSettleSprite();
            if (_motionPlaybackActive || !IsHandleCreated || !Visible)
            {
                return;
            }

            // Prefer a compositor-owned sprite so the settle runs off the
            // message loop; the invalidation loop remains the fallback.
            if (TryStartSettleSprite(pointerX - offset))
            {
                return;
            }

            // With movement disabled and no sprite, the item simply appears at its final place.
            if (!UiMotion.MovementEnabled)
            {
                return;
            }

            _settleItemId = id;
            _settleEdge = edge;
            // Over 320 ms the offset shrinks by (1 - progress): an offset of 12 becomes 9 at
            // progress 0.25. The completion callback resets every settle field, so ApplyDropSettle
            // returns bounds unchanged afterwards.
            _settleAnimation = UiAnimation.Run(this, 320, MotionEasing.Spring, progress =>
            {
                _settleOffset = offset * (1f - progress);
                Invalidate();
            }, () =>
            {
                _settleOffset = 0f;
                _settleItemId = null;
                _settleEdge = ZoomEdgeDragMode.None;
                _settleAnimation = null;
                Invalidate();
            });
        }

        /// <summary>
        /// Draws a vertical accent line over the rows viewport at committedX. Returns false when
        /// the viewport has no height or no sprite is created, which tells StartDropSettle to use
        /// the invalidation fallback.
        /// </summary>
        private bool TryStartSettleSprite(float committedX)
        {
            var layout = ResolveLayout();
            var bounds = layout.RowsViewport;
            // Width scales with DPI but never drops below 2: 96 DPI gives 2, 144 gives 3, 192
            // gives 4.
            var lineWidth = MathF.Max(2f, 2f * DeviceDpi / 96f);
            var spriteBounds = new RectangleF(committedX - lineWidth / 2f, bounds.Top, lineWidth, bounds.Height);
            if (spriteBounds.Height <= 0f)
            {
                return false;
            }

            // The sprite owns a DPI-sized surface, so all drawing happens in
            // surface-local pixel coordinates at the sprite origin.
            var color = _theme.AccentIndicator;
            var sprite = CompositionSprites.Create(this, spriteBounds, g =>
            {
                using var brush = new SolidBrush(color);
                g.FillRectangle(brush, 0f, 0f, spriteBounds.Width, spriteBounds.Height);
            });
            if (sprite is null)
            {
                return false;
            }

            sprite.ClipToAnchor = true;
            sprite.Reanchor();
            // Stored before the fade starts so the completion callback can compare against it.
            _settleSprite = sprite;
            // Opacity jumps to full with a zero duration, then fades out over the same 320 ms as
            // the fallback animation.
            sprite.AnimateOpacity(1f, 0, MotionEasing.Standard, null);
            sprite.AnimateOpacity(0f, 320, MotionEasing.Standard, () =>
            {
                // Only the sprite still current is ended, so a late callback from a replaced
                // sprite cannot dispose a newer one.
                if (ReferenceEquals(_settleSprite, sprite))
                {
                    EndSettleSprite();
                }
            });
            return true;
        }

        private void EndSettleSprite()
        {
            _settleSprite?.Dispose();
            _settleSprite = null;
        }

        /// <summary>
        /// Only the settling item with a nonzero offset is changed. Start and End move one edge but
        /// keep at least 1 px width. With left 100, right 150 and a Start offset of 60, left
        /// becomes min(149, 160) = 149.
        /// </summary>
        private RectangleF ApplyDropSettle(Guid id, RectangleF bounds)
        {
            if (_settleItemId != id || _settleOffset == 0f)
            {
                return bounds;
            }

            return _settleEdge switch
            {
                ZoomEdgeDragMode.Move => new(bounds.Left + _settleOffset, bounds.Top, bounds.Width, bounds.Height),
                ZoomEdgeDragMode.Start => RectangleF.FromLTRB(Math.Min(bounds.Right - 1f, bounds.Left + _settleOffset), bounds.Top, bounds.Right, bounds.Bottom),
                ZoomEdgeDragMode.End => RectangleF.FromLTRB(bounds.Left, bounds.Top, Math.Max(bounds.Left + 1f, bounds.Right + _settleOffset), bounds.Bottom),
                _ => bounds,
            };
        }

        /// <summary>
        /// Hover states are cleared. The cursor resets to Hand only when no transition, zoom-edge
        /// or timed-range drag is active, so a drag keeps its own cursor. Repaints happen only when
        /// a hover index actually changes.
        /// </summary>
        protected override void OnMouseLeave(EventArgs eventArgs)
        {
            base.OnMouseLeave(eventArgs);
            ClearIntroResizeHover();
            ClearTransitionCutHover();
            ClearTrackActionHover();
            if (_draggingTransitionId is null && _movingTransitionId is null && _zoomEdgeDragMode == ZoomEdgeDragMode.None && _timedRangeEdgeDragMode == ZoomEdgeDragMode.None)
            {
                Cursor = Cursors.Hand;
            }
            _playheadTween?.SetTarget(0f);
            if (_hoveredSuggestionTarget != -1)
            {
                _hoveredSuggestionTarget = -1;
                Invalidate();
            }
            if (_hoveredZoomKeyframeIndex != -1)
            {
                SetZoomHover(-1);
                Invalidate();
            }
        }

        protected override void OnGotFocus(EventArgs eventArgs)
        {
            base.OnGotFocus(eventArgs);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs eventArgs)
        {
            base.OnLostFocus(eventArgs);
            Invalidate();
        }

        /// <summary>
        /// Marking these keys as input keys lets them reach OnKeyDown instead of being consumed by
        /// dialog or focus navigation.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            var key = keyData & Keys.KeyCode;
            if (key is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End)
            {
                return true;
            }

            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Alt+Up/Down is checked first, then plain Up/Down selection. If either returns false, the
        /// key falls to the seek switch, where Up and Down map to null and nothing seeks.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs eventArgs)
        {
            if (eventArgs.Modifiers == Keys.Alt
                && (eventArgs.KeyCode == Keys.Up || eventArgs.KeyCode == Keys.Down)
                && TryMoveSelectedTransitionBoundaryByKeyboard(eventArgs.KeyCode == Keys.Down))
            {
                eventArgs.Handled = true;
                eventArgs.SuppressKeyPress = true;
                return;
            }

            if (eventArgs.Modifiers == Keys.None
                && (eventArgs.KeyCode == Keys.Up || eventArgs.KeyCode == Keys.Down)
                && SelectAdjacentTimelineItem(eventArgs.KeyCode == Keys.Down))
            {
                eventArgs.Handled = true;
                eventArgs.SuppressKeyPress = true;
                return;
            }

            // Left and Right step one frame, the page keys step by
            // KeyboardPageSeekStep100Nanoseconds, Home goes to 0 and End to the duration. No
            // clamping is done here.
            long? position = eventArgs.KeyCode switch
            {
                Keys.Left => _currentPosition100Nanoseconds - _frameDuration100Nanoseconds,
                Keys.Right => _currentPosition100Nanoseconds + _frameDuration100Nanoseconds,
                Keys.PageUp => _currentPosition100Nanoseconds - KeyboardPageSeekStep100Nanoseconds,
                Keys.PageDown => _currentPosition100Nanoseconds + KeyboardPageSeekStep100Nanoseconds,
                Keys.Home => 0L,
                Keys.End => _duration100Nanoseconds,
                _ => null,
            };

            if (position is not null)
            {
                RequestSeek(position.GetValueOrDefault());
                eventArgs.Handled = true;
                eventArgs.SuppressKeyPress = true;
            }

            // Base is still called, so KeyDown subscribers see the event with Handled already set.
            base.OnKeyDown(eventArgs);
        }

        /// <summary>
        /// Needs a selected transition that is not the primary video entrance. Entrance boundaries
        /// are excluded from the list, and ties on timestamp are ordered by kind, then target clip,
        /// so the order is stable. Stepping wraps: with 4 boundaries, going backward from index 0
        /// gives (0 - 1 + 4) % 4 = 3. Only the event is raised; the transition is not changed here.
        /// </summary>
        private bool TryMoveSelectedTransitionBoundaryByKeyboard(bool forward)
        {
            if (SelectedTransitionId is not { } transitionId
                || _transitions.FirstOrDefault(item => item.Id == transitionId) is not { BoundaryKind: not RecordingTransitionBoundaryKind.PrimaryVideoEntrance } transition)
            {
                return false;
            }

            var boundaries = _timelineIndex.Boundaries
                .Where(item => item.BoundaryKind != RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
                .OrderBy(item => item.SourceTimestamp100Nanoseconds)
                .ThenBy(item => item.BoundaryKind)
                .ThenBy(item => item.TargetClipId)
                .ToArray();
            if (boundaries.Length < 2)
            {
                return false;
            }

            var currentIndex = Array.FindIndex(
                boundaries,
                item => item.BoundaryKind == transition.BoundaryKind && item.TargetClipId == transition.TargetClipId);
            if (currentIndex < 0)
            {
                return false;
            }

            var itemCount = boundaries.Length;
            var nextIndex = (currentIndex + (forward ? 1 : -1) + itemCount) % itemCount;
            TransitionBoundaryChanged?.Invoke(this, new RecordingTimelineTransitionBoundaryChangedEventArgs(transitionId, boundaries[nextIndex]));
            return true;
        }

        /// <summary>
        /// Cycle order by group: resolvable transitions, video clips, the intro when a title card
        /// exists, captions, zoom entries, shortcut badges and region effects. Each group is sorted
        /// by start time.
        /// </summary>
        private bool SelectAdjacentTimelineItem(bool forward)
        {
            var items = new List<RecordingEditorSelection>();
            items.AddRange(_transitions
                .Where(item => TryResolveTransitionProjectRange(item, out _, out _))
                .OrderBy(item => ResolveTransitionProjectStart(item))
                .Select(item => new RecordingEditorSelection(RecordingEditorSelectionKind.Transition, item.Id)));

            items.AddRange(_videoClips.OrderBy(item => item.Start100Nanoseconds)
                .Select(item => new RecordingEditorSelection(RecordingEditorSelectionKind.VideoClip, item.Id)));

            if (_introScene is { } intro && HasTitleCard)
            {
                items.Add(new RecordingEditorSelection(RecordingEditorSelectionKind.Intro, intro.Id));
            }

            items.AddRange(_captions.OrderBy(item => item.Start100Nanoseconds)
                .ThenBy(item => item.End100NanosecondsExclusive)
                .Select(item => new RecordingEditorSelection(RecordingEditorSelectionKind.Caption, item.Id)));

            var zoomSegments = BuildZoomSegments();
            var segmentedZoomIds = zoomSegments.SelectMany(segment => segment.Keyframes).Select(item => item.Keyframe.Id).ToHashSet();
            // Each zoom segment adds one entry at its start, using its primary keyframe id.
            // Keyframes outside every segment add their own entries, and both kinds are merged by
            // time.
            items.AddRange(zoomSegments.Select(segment => (Timestamp: segment.Start100Nanoseconds, Selection: new RecordingEditorSelection(RecordingEditorSelectionKind.Zoom, segment.PrimaryKeyframeId)))
                .Concat(_zoomKeyframes
                    .Select((item, index) => (Keyframe: item, Index: index))
                    .Where(pair => !segmentedZoomIds.Contains(pair.Keyframe.Id))
                    .Select(pair => (Timestamp: pair.Keyframe.MediaTime100Nanoseconds, Selection: new RecordingEditorSelection(RecordingEditorSelectionKind.Zoom, pair.Keyframe.Id))))
                .OrderBy(item => item.Timestamp)
                .Select(item => item.Selection));
            items.AddRange(_shortcutBadges.OrderBy(item => item.Start100Nanoseconds)
                .ThenBy(item => item.End100NanosecondsExclusive)
                .Select(item => new RecordingEditorSelection(RecordingEditorSelectionKind.ShortcutBadge, item.Id)));
            items.AddRange(_regionEffects.OrderBy(item => item.Start100Nanoseconds)
                .Select(item => new RecordingEditorSelection(RecordingEditorSelectionKind.RegionEffect, item.Id)));

            if (items.Count == 0)
            {
                return false;
            }

            var currentIndex = items.FindIndex(item => _selection == item);
            // A selection not in the list makes forward pick the first entry and backward the
            // last. Otherwise the index wraps, so forward from the last of 5 goes to 0.
            var nextIndex = currentIndex < 0
                ? forward ? 0 : items.Count - 1
                : (currentIndex + (forward ? 1 : -1) + items.Count) % items.Count;
            Selection = items[nextIndex];
            return true;
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new RecordingTimelineAccessibleObject(this);
        }
    }
}
