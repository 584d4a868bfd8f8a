using System.Drawing;
using GaldaVio.Core;

namespace GaldaVio.Windows;

sealed partial class RecordingEditorForm
{
    void UpdateVideoOutputFromEditors()
    {
        // The indexes here must match the mapping in SynchronizeStudioOutputEditors; any unlisted
        // index, including -1, falls back to the default choice.
        RecordingQualityPreset quality = _outputQuality.SelectedIndex switch
        {
            0 => RecordingQualityPreset.Balanced,
            2 => RecordingQualityPreset.Ultra,
            _ => RecordingQualityPreset.High
        };
        RecordingResolutionPreset resolution = _outputResolution.SelectedIndex switch
        {
            1 => RecordingResolutionPreset.Max2160p,
            2 => RecordingResolutionPreset.Max1440p,
            3 => RecordingResolutionPreset.Max1080p,
            4 => RecordingResolutionPreset.Max720p,
            _ => RecordingResolutionPreset.Source
        };
        int frameRate = _outputFrameRate.SelectedIndex switch
        {
            0 => 24,
            1 => 30,
            3 => 120,
            _ => 60
        };

        _state = _state
            .WithVideoOutput(resolution, quality)
            .WithOutputFrameRate(frameRate);
        RefreshExportRecap();
        _status.Text = $"Export set to {GetChoiceText(_outputResolution)}. " +
            RecordingFrameRatePresentation.Describe(_source.SourceFrameRate, frameRate, quality);
    }

    void UpdateOutputAspectFromEditor()
    {
        if (_outputAspect is null)
        {
            return;
        }

        // An index outside the enum, including -1 for no selection, falls back to Source.
        var aspect = Enum.IsDefined((RecordingOutputAspect)_outputAspect.SelectedIndex)
            ? (RecordingOutputAspect)_outputAspect.SelectedIndex
            : RecordingOutputAspect.Source;
        // An unchanged shape returns early, so re-selecting the same choice leaves the status text
        // and the preview alone.
        if (aspect == _state.OutputAspect)
        {
            return;
        }

        _state = _state.WithOutputAspect(aspect);
        // Safe area only means anything once the frame is 9:16, and hiding it is what keeps the
        // inspector readable the rest of the time.
        if (_outputSafeArea is not null && _outputShapeRowLayout is not null && _outputShapeCard is not null)
        {
            _outputShapeRowLayout.SetHidden(_outputSafeArea, aspect != RecordingOutputAspect.Vertical9x16);
            _outputShapeRowLayout.Apply(_outputShapeCard.Width);
        }

        RefreshExportRecap();
        // The title, the blurred backdrop and the preview chrome all depend on the shape.
        _preview.Invalidate();
        _status.Text = aspect switch
        {
            RecordingOutputAspect.Source => "Export keeps the recording's own shape.",
            _ => $"Export reframed to {GetChoiceText(_outputAspect)}: the frame follows the pointer, captions are re-laid out for the new shape."
        };
    }

    void SynchronizeStudioOutputEditors(VideoExportSelection selection)
    {
        _outputQuality.SelectedIndex = selection.Quality switch
        {
            RecordingQualityPreset.Balanced => 0,
            RecordingQualityPreset.Ultra => 2,
            _ => 1
        };
        _outputResolution.SelectedIndex = selection.Resolution switch
        {
            RecordingResolutionPreset.Max2160p => 1,
            RecordingResolutionPreset.Max1440p => 2,
            RecordingResolutionPreset.Max1080p => 3,
            RecordingResolutionPreset.Max720p => 4,
            _ => 0
        };
        _outputFrameRate.SelectedIndex = OutputFrameRateIndex(selection.FrameRate);
        // The backend-specific subtitle choice stays on the export action. The project retains
        // global subtitle intent so the next export can re-derive it.
        var tracks = _state.Subtitles;
        // The sidecar flag is copied into the project only when subtitles exist and the value
        // actually differs, so an unchanged export adds no state change.
        if (tracks is not null && tracks.WriteSidecar != selection.WriteSubtitleSidecar)
        {
            _state = _state.WithSubtitles(tracks with { WriteSidecar = selection.WriteSubtitleSidecar });
        }
    }

    /// <summary>
    /// Resolution names depend on whether the export runs at scene size, so they are
    /// refreshed after such changes. Choice names are swapped in place: replacing Items
    /// would clear the selection.
    /// </summary>
    void RefreshOutputResolutionNames()
    {
        ReadOnlySpan<RecordingResolutionPreset> presets = RecordingEditFrameResizer.ResolutionChoices;
        // Both bounds are checked, so a list with fewer items than presets, or the reverse, never
        // indexes past either.
        for (int index = 0; index < presets.Length && index < _outputResolution.Items.Count; index++)
        {
            string name = RecordingEditFrameResizer.ResolutionName(presets[index], _state.ExportsAtSceneSize);
            // Writing only changed names avoids needless item updates on a list whose selection
            // must survive.
            if (!Equals(_outputResolution.Items[index], name))
            {
                _outputResolution.Items[index] = name;
            }
        }
    }

    void SetStudioOutputEditorsEnabled(bool enabled)
    {
        _outputQuality.Enabled = enabled;
        _outputResolution.Enabled = enabled;
        _outputFrameRate.Enabled = enabled;
        if (_outputAspect is not null)
        {
            _outputAspect.Enabled = enabled;
        }
    }

    void BuildStudioPopover(FlowLayoutPanel body)
    {
        var popover = new StudioPopoverWindow(_theme, ForwardStudioPopoverKey, () =>
        {
            CloseStudioPopover(restoreFocus: true);
        });
        var viewport = new EditorScrollViewport(body)
        {
            Dock = DockStyle.Fill,
            // The popover paints from its own background, so the viewport has to match: a
            // studio color is not a system color even where it usually is.
            BackColor = _theme.Card
        };
        // BackColor is set again after ApplyTheme, which may otherwise replace the card color set
        // in the initializer.
        viewport.ApplyTheme(_theme);
        viewport.BackColor = _theme.Card;
        body.BackColor = _theme.Card;
        viewport.SetScrollAccessibleName("Scroll settings");
        popover.Controls.Add(viewport);
        popover.Width = StudioPx(StudioPopoverWidthDip);
        popover.Height = StudioPx(200);
        popover.ApplyTheme(_theme);
        // Size the inner column by hand so the cards beneath the first are never laid out
        // at width zero.
        body.Width = popover.ClientSize.Width;
        // Only a user close is intercepted; closes by the application or at shutdown go through
        // unchanged.
        popover.FormClosing += (_, eventArgs) =>
        {
            // Alt+F4 follows the panel it is pointed at, never the studio underneath.
            if (eventArgs.CloseReason == CloseReason.UserClosing)
            {
                eventArgs.Cancel = true;
                CloseStudioPopover(restoreFocus: true);
            }
        };
        popover.DpiChanged += (_, _) =>
        {
            RelayoutStudioInspectorCards();
            QueueStudioPopoverResize();
        };
        // Size watchers are attached once per card at build time, so cards added to the body later
        // get no resize hook.
        foreach (Control card in body.Controls)
        {
            card.SizeChanged += (_, _) =>
            {
                // Hidden cards and a closed popup ignore size changes, so layout work behind a
                // closed popup queues nothing.
                if (card.Visible && _studioPopover is { Visible: true })
                {
                    QueueStudioPopoverResize();
                }
            };
        }
        _studioPopover = popover;
        _studioPopoverViewport = viewport;
        _studioPopoverDismissFilter = new StudioPopoverDismissFilter(this);
        Application.AddMessageFilter(_studioPopoverDismissFilter);
        // Moving the studio or resizing it reseats the popover beside the last anchor,
        // so its beak keeps pointing at the object it belongs to.
        Move += (_, _) => QueueStudioPopoverReposition();
        SizeChanged += (_, _) => QueueStudioPopoverReposition();
        // The message filter is application wide, so it is removed when the form goes away;
        // otherwise it would outlive the form it refers to.
        Disposed += (_, _) =>
        {
            if (_studioPopoverDismissFilter is not null)
            {
                Application.RemoveMessageFilter(_studioPopoverDismissFilter);
            }

            _studioPopoverDismissFilter = null;
            _studioPopoverMotion?.Cancel();
            popover.Dispose();
        };
    }

    /// <summary>
    /// Open only while the popup is actually shown.
    /// </summary>
    bool StudioPopoverOpen => _studioPopover is { IsDisposed: false } p && p.Visible;

    /// <summary>
    /// Opens the popup hung off <paramref name="anchor"/> (re-measured whenever it needs
    /// placing) with <paramref name="cards"/> arranged top-down on top of one another,
    /// the way the inspector used to stack them on its single column.
    /// </summary>
    void OpenStudioPopover(Panel[] cards, Func<Rectangle> anchor, StudioPopoverPlacement placement, object ownerKey, Control anchorControl = null, bool forSelection = false)
    {
        if (_studioPopover is not { IsDisposed: false } popover || _studioInspectorBody is not { } body)
        {
            return;
        }

        // Null cards are dropped, and an empty result closes the popup instead of opening an empty
        // one.
        Panel[] next = [.. cards.Where(static card => card is not null)];
        if (next.Length == 0)
        {
            CloseStudioPopover(restoreFocus: false);
            return;
        }

        bool swapping = StudioPopoverOpen;
        // Same content means an already open popup with the same cards in the same order and the
        // same owner; only then is the scroll position kept.
        bool sameContent = swapping && next.SequenceEqual(_studioPopoverCards) && Equals(_studioPopoverOwnerKey, ownerKey);
        // Cards leaving the popup are ended before the new set is stored, because
        // LeaveStudioPopoverCards compares against the cards still marked as open.
        LeaveStudioPopoverCards(next);

        _studioPopoverCards = next;
        _studioPopoverAnchor = anchor;
        _studioPopoverAnchorControl = anchorControl;
        _studioPopoverOwnerKey = ownerKey;
        _studioPopoverForSelection = forSelection;
        _studioPopoverPlacement = placement;
        // The row of look chips shows at rest; the card it fronts hides while its sub-section
        // opens, so the popup has exactly one card of it whichever way it was invoked.
        RefreshStudioLookChipStates();
        body.SuspendLayout();
        try
        {
            foreach (Control control in body.Controls)
            {
                if (control is Panel card)
                {
                    // Every card in the shared column is shown or hidden here, so a card not in
                    // the new set never stays visible from the previous opening.
                    card.Visible = Array.IndexOf(next, card) >= 0;
                }
            }
        }
        finally
        {
            body.ResumeLayout(true);
        }
        if (!sameContent)
        {
            // A freshly chosen row reads from its top: scrolling position is per card, not
            // per popup.
            _studioPopoverViewport?.ScrollTo(0);
        }

        popover.AccessibleName = DescribeStudioPopover(next);
        popover.Text = popover.AccessibleName;

        foreach (Panel card in next)
        {
            ApplyStudioCardLayout(card);
        }

        // A swap repositions an already visible popup and returns without the fade; only a fresh
        // open shows the window and animates.
        PlaceStudioPopover(animateFromRest: !swapping);
        if (swapping)
        {
            _studioPopoverViewport?.ArrangeNow();
            return;
        }

        // Opacity starts at zero only when motion is on; AnimateStudioPopoverOpen otherwise forces
        // it to 1 anyway.
        popover.Opacity = UiMotion.Enabled ? 0 : 1;
        popover.Show(this);
        popover.Beak.Show(popover);
        // The panel measures its content while it is still transparent: until its handle
        // exists there is nothing to scroll, and a wrong scroll range would survive into the
        // panel's first visible frame.
        _studioPopoverViewport?.ArrangeNow();
        AnimateStudioPopoverOpen();
    }

    static string DescribeStudioPopover(IReadOnlyList<Panel> cards)
    {
        // Window titles fold to one line: a card label may wrap at the width the control
        // column wants, never into the name the title bar and a screen reader announce.
        string[] headings = [.. cards
            .Select(static card => (card.Controls.OfType<ModernTextLabel>().FirstOrDefault())?.Text)
            .Where(static text => !string.IsNullOrWhiteSpace(text))];
        return headings.Length == 0 ? "Settings" : string.Join(" and ", headings) + " settings";
    }

    /// <summary>
    /// A card that is about to close still holds capture, transport or sub-section state
    /// that its closed state promises is over (WAI-ARIA APG Disclosure: state ends where
    /// the revealed content goes). Driven from what is actually open, because cards also
    /// close by paths that never reach their own controls.
    /// </summary>
    void LeaveStudioPopoverCards(IReadOnlyCollection<Panel> next)
    {
        if (!next.Contains(_filterInspectorCard))
        {
            EndStudioFilterCompare();
        }

        if (_transitionAuditionActive && !next.Contains(_transitionInspectorCard))
        {
            StopStudioTransitionAudition(queueSavedPreview: true);
        }

        // The card lands back on its look chip instead of reopening on the fan.
        if (_studioCanvasSection is not null && !next.Contains(_canvasInspectorCard))
        {
            ShowStudioCanvasSection(null);
        }

        if (_studioZoomSection != StudioZoomSectionMain && !next.Contains(_zoomInspectorCard))
        {
            ShowStudioZoomSection(StudioZoomSectionMain, null);
        }
    }

    /// <summary>
    /// Closes the open popup, handing keyboard focus back when it still holds one: to
    /// the timeline, whose rows and tracks are focus targets in their own right (APG Menu
    /// Button Pattern: focus returns to the invoking button).
    /// </summary>
    /// <returns>True when a popup was actually open.</returns>
    bool CloseStudioPopover(bool restoreFocus)
    {
        // Returns false when nothing is shown, so callers can tell whether a close really
        // happened.
        if (!StudioPopoverOpen || _studioPopover is not { } popover)
        {
            return false;
        }

        _studioPopoverMotion?.Cancel();
        _studioPopoverMotion = null;
        // This is read before the popover hides, because once it is hidden it can no longer be the
        // active form.
        bool focusInsidePopover = ReferenceEquals(Form.ActiveForm, popover);
        // Hidden or not, a closed popover leaves no capture or transport running.
        LeaveStudioPopoverCards([]);
        popover.Beak.Hide();
        popover.Hide();
        _studioPopoverCards = [];
        _studioPopoverAnchor = null;
        _studioPopoverAnchorControl = null;
        _studioPopoverOwnerKey = null;
        _studioPopoverForSelection = false;
        // Whichever way the card closed, its cover is back on the studio: the chip it hid behind
        // returns, and a keyboard opener's focus lands on that chip (The APG Menu Button
        // Pattern's return-focus rule).
        RefreshStudioLookChipStates();
        // Focus is handed back either on request or whenever the popup held it, so keyboard focus
        // never stays on a hidden window.
        if (restoreFocus || focusInsidePopover)
        {
            Activate();
            StudioPopoverReturnFocusTarget?.Focus();
        }

        return true;
    }

    /// <summary>
    /// The timeline gets focus when it can take it; otherwise the preview does.
    /// </summary>
    Control StudioPopoverReturnFocusTarget => _studioTimeline is { CanFocus: true } timeline ? timeline : _preview;

    /// <summary>True while <paramref name="ownerKey"/> is the owner of the open popup.</summary>
    bool StudioPopoverOwnedBy(object ownerKey) =>
        StudioPopoverOpen && Equals(_studioPopoverOwnerKey, ownerKey);

    /// <summary>
    /// Clicking the opener again closes it (APG Menu Button Pattern). Only honest when this
    /// popup was opened by that same part; the caller falls through to open-or-swap otherwise.
    /// </summary>
    bool ToggleStudioPopoverOwnedBy(object ownerKey)
    {
        // Only the owner that opened the popup toggles it closed; any other owner gets false and
        // opens or swaps.
        if (!StudioPopoverOpen || !Equals(_studioPopoverOwnerKey, ownerKey))
        {
            return false;
        }

        CloseStudioPopover(restoreFocus: false);
        return true;
    }

    /// <summary>
    /// Keys pressed in the popup go through the studio's own key handling, so the
    /// shortcuts do exactly what they do with the pointer over the studio. A result of
    /// false leaves the key with the popup for its own edit controls.
    /// </summary>
    bool ForwardStudioPopoverKey(KeyEventArgs eventArgs)
    {
        if (IsDisposed)
        {
            return false;
        }

        RecordingEditorKeyDown(this, eventArgs);
        // A key counts as consumed if the studio handler either handled it or suppressed its key
        // press.
        return eventArgs.Handled || eventArgs.SuppressKeyPress;
    }

    /// <summary>
    /// Fades the settings popup in while it rises into its resting position, or shows it
    /// at rest straight away when motion is off.
    /// </summary>
    void AnimateStudioPopoverOpen()
    {
        _studioPopoverMotion?.Cancel();
        if (!UiMotion.Enabled || _studioPopover is not { } popover)
        {
            _studioPopoverRise = 0;
            _studioPopoverOpacity = 1;
            if (_studioPopover is not null)
            {
                _studioPopover.Opacity = 1;
            }

            PlaceStudioPopover(animateFromRest: false);
            return;
        }

        // Rise is zero when movement is off, so the popup only fades.
        int riseStart = UiMotion.MovementEnabled ? StudioPx(4) : 0;
        _studioPopoverMotion = UiAnimation.Run(
            popover,
            StudioPopoverOpenMs,
            MotionEasing.Calm,
            progress =>
            {
                _studioPopoverRise = riseStart * (1 - progress);
                _studioPopoverOpacity = progress;
                // The tween may outlive the popover; the shared rise and opacity fields are still
                // updated so the next placement starts from consistent values.
                if (popover.IsDisposed)
                {
                    return;
                }

                popover.Opacity = progress;
                PlaceStudioPopover(animateFromRest: false);
            },
            () =>
            {
                _studioPopoverMotion = null;
                _studioPopoverRise = 0;
                _studioPopoverOpacity = 1;
                if (popover.IsDisposed)
                {
                    return;
                }

                popover.Opacity = 1;
                PlaceStudioPopover(animateFromRest: false);
            });

        // The first frame starts lowered and transparent; the tween brings it to rest.
        _studioPopoverRise = riseStart;
        _studioPopoverOpacity = 0;
        PlaceStudioPopover(animateFromRest: false);
    }

    /// <summary>
    /// Reseats the popover after the studio window moves or resizes, on the message
    /// loop: the studio's bounds are final by then, so the popover stays beside the
    /// anchor it was last placed against.
    /// </summary>
    void QueueStudioPopoverReposition()
    {
        // The queued flag collapses a burst of Move and SizeChanged events into one deferred
        // placement.
        if (!StudioPopoverOpen || _studioPopoverRepositionQueued || !IsHandleCreated)
        {
            return;
        }

        _studioPopoverRepositionQueued = true;
        BeginInvoke(() =>
        {
            _studioPopoverRepositionQueued = false;
            if (StudioPopoverOpen)
            {
                PlaceStudioPopover(animateFromRest: false);
            }
        });
    }

    /// <summary>
    /// Reseats the popover after its innards' heights change (a header opens or folds up
    /// to a screenful), on the message loop: a SizeChanged belongs to the control layout
    /// that caused it, and re-measuring from inside that layout would measure the pass
    /// still in flight.
    /// </summary>
    void QueueStudioPopoverResize()
    {
        if (!StudioPopoverOpen || _studioPopoverResizeQueued || !IsHandleCreated)
        {
            return;
        }

        _studioPopoverResizeQueued = true;
        BeginInvoke(() =>
        {
            _studioPopoverResizeQueued = false;
            // The popup may have closed between queuing and running, so the open check is repeated
            // inside the callback.
            if (!StudioPopoverOpen)
            {
                return;
            }

            PlaceStudioPopover(animateFromRest: false);
            // A collapsed header with a non-zero scroll offset has no valid range, and a
            // freshly folded page keeps the offset it was accumulated at: re-arrange once
            // the new geometry is in, so the viewport's bounds never float over the card
            // body around an offset the content can no longer answer for.
            _studioPopoverViewport?.ArrangeNow();
        });
    }

    /// <summary>
    /// The inner column's full height: what the open cards cost with nothing scrolled away.
    /// </summary>
    int MeasureStudioPopoverContent()
    {
        if (_studioInspectorBody is not { } body)
        {
            // Without an inspector body a fixed 120 px fallback height is used.
            return StudioPx(120);
        }

        // Each card knows its own resting height; summing them avoids a full
        // preferred-size layout pass on every open and every reflow.
        int height = body.Padding.Vertical;
        foreach (Panel card in _studioPopoverCards)
        {
            // Hidden cards are not in _studioPopoverCards, so only the open cards count toward the
            // height; at least 60 px is returned.
            height += card.Height + card.Margin.Vertical;
        }

        return Math.Max(StudioPx(60), height);
    }

    /// <summary>
    /// Seats the popover beside its anchor inside the studio's client area, flipping to
    /// the roomier side when the preferred one is too short. The beak stays on the
    /// anchor's horizontal center.
    /// </summary>
    void PlaceStudioPopover(bool animateFromRest)
    {
        if (_studioPopover is not { IsDisposed: false } popover || _studioPopoverAnchor is not { } anchorFactory)
        {
            return;
        }

        // An anchor that can no longer be measured keeps the last measured one instead.
        Rectangle anchor = anchorFactory();
        // An empty measurement falls back first to the last anchor, then to the top center of the
        // timeline bar (or the studio when the bar has no handle), so placement always has a 1×1
        // point at worst.
        if (anchor.IsEmpty)
        {
            anchor = _studioPopoverLastAnchor;
        }

        if (anchor.IsEmpty)
        {
            var dockZone = _studioTimelineBar is { IsHandleCreated: true } zone ? (Control)zone : this;
            Rectangle zoneRect = dockZone.RectangleToScreen(dockZone.ClientRectangle);
            anchor = new Rectangle(zoneRect.Left + zoneRect.Width / 2, zoneRect.Top, 1, 1);
        }

        _studioPopoverLastAnchor = anchor;

        Rectangle studioScreen = RectangleToScreen(ClientRectangle);
        int margin = StudioPx(8);
        // The top inset of 48 px is larger than the side and bottom margins, so the popup never
        // rises over the studio's top band.
        var confinement = Rectangle.FromLTRB(
            studioScreen.Left + margin,
            studioScreen.Top + StudioPx(48),
            studioScreen.Right - margin,
            studioScreen.Bottom - margin);

        int beakSize = StudioPx(StudioPopoverBeakWidthDip);
        int beakHeight = StudioPx(9);
        int gap = StudioPx(2);
        // Width is the design width, shrunk to the confinement but never below 200 px.
        int width = Math.Min(
            StudioPx(StudioPopoverWidthDip),
            Math.Max(StudioPx(200), confinement.Width));

        int contentHeight = MeasureStudioPopoverContent();

        int aboveSpace = anchor.Top - gap - beakHeight - confinement.Top;
        int belowSpace = confinement.Bottom - (anchor.Bottom + gap + beakHeight);
        StudioPopoverPlacement primary = _studioPopoverPlacement;
        int primarySpace = primary == StudioPopoverPlacement.Above ? aboveSpace : belowSpace;
        int opposite = primary == StudioPopoverPlacement.Above ? belowSpace : aboveSpace;
        // A card that will not fit beside the beak takes the side with more room
        // instead of growing taller than either.
        if (primarySpace < Math.Min(contentHeight, StudioPx(StudioExportCardMinWidthDip)) && opposite > primarySpace)
        {
            primary = primary == StudioPopoverPlacement.Above ? StudioPopoverPlacement.Below : StudioPopoverPlacement.Above;
        }
        _studioPopoverResolvedPlacement = primary;
        // The height never drops below 120 px even when both sides are cramped, so the popup may
        // overlap the anchor or leave the confinement rather than collapse.
        int space = Math.Max(StudioPx(120), primary == StudioPopoverPlacement.Above ? aboveSpace : belowSpace);
        int height = Math.Min(contentHeight, space);

        int anchorCenter = anchor.Left + anchor.Width / 2;
        // Clamping with Max(left, right - width) keeps the range valid when the popup is wider
        // than the confinement: then it pins to the left edge instead of Math.Clamp throwing on
        // min > max.
        int x = Math.Clamp(anchorCenter - width / 2, confinement.Left, Math.Max(confinement.Left, confinement.Right - width));
        int rise2 = (int)Math.Round(_studioPopoverRise);
        // Rise is added above and subtracted below, so during the open tween the popup always
        // starts displaced toward the anchor by riseStart and slides away from it to rest.
        int y = primary == StudioPopoverPlacement.Above
            ? anchor.Top - gap - beakHeight - height + rise2
            : anchor.Bottom + gap + beakHeight - rise2;
        var desired = new Rectangle(x, y, width, height);
        if (popover.Bounds != desired)
        {
            popover.SetBounds(x, y, width, height);
        }

        int beakMargin = StudioPx(12) + beakSize / 2;
        // Same guard for the beak: on a popup narrower than two beak margins the upper bound
        // collapses to the lower one, so the beak sits at x + beakMargin instead of throwing.
        int beakCenterX = Math.Clamp(anchorCenter, x + beakMargin, Math.Max(x + beakMargin, x + width - beakMargin));
        int overlap = Math.Max(1, StudioPx(1));
        // The beak overlaps the popup body by at least one pixel, so no seam shows between the
        // beak and the panel at any scale.
        var beakTip = primary == StudioPopoverPlacement.Above
            ? new Rectangle(beakCenterX - beakSize / 2, y + height - overlap, beakSize, beakHeight + overlap)
            : new Rectangle(beakCenterX - beakSize / 2, y - beakHeight, beakSize, beakHeight + overlap);
        popover.Beak.Place(beakTip, above: primary == StudioPopoverPlacement.Above, opacity: _studioPopoverOpacity);
    }

    /// <summary>
    /// The selected item's on-screen bounds, clipped to the visible lanes: an item
    /// scrolled out of view anchors at the nearest lane edge instead.
    /// </summary>
    Rectangle StudioSelectionAnchor()
    {
        if (_studioTimeline is not { } timeline)
        {
            return Rectangle.Empty;
        }

        Rectangle item = timeline.SelectedItemScreenBounds;
        if (item.IsEmpty)
        {
            return Rectangle.Empty;
        }

        Rectangle lanes = timeline.VisibleLanesScreenBounds;
        if (lanes.IsEmpty)
        {
            return item;
        }

        Rectangle visible = Rectangle.Intersect(item, lanes);
        if (!visible.IsEmpty)
        {
            return visible;
        }

        // An item entirely outside the lanes becomes a 1 px wide anchor at its center clamped into
        // the lanes, keeping the item's own vertical span.
        return new Rectangle(Math.Clamp(item.Left + item.Width / 2, lanes.Left, lanes.Right - 1), item.Top, width: 1, item.Height);
    }

    /// <summary>
    /// A chip anchor that re-measures the chip's own screen bounds each time the popup
    /// is seated: a width recompute (a name swap fitting a chip now) must not leave the
    /// popup beaked at a stale midpoint of its own making.
    /// </summary>
    static Func<Rectangle> StudioControlAnchor(Control control) =>
        () => control.IsHandleCreated && control.Visible ? control.RectangleToScreen(control.ClientRectangle) : Rectangle.Empty;

    /// <summary>
    /// Every inspector settings card goes through here, so a card the timeline drives
    /// (the add chips) and one picked from a row share one presentation. A row reads the
    /// selected item's fields, so it opens beside that item (APG Menu Button Pattern);
    /// the add chips answer for the project, not for the recording, so they keep the
    /// shared home column.
    /// </summary>
    void ShowStudioInspectorCard(Panel target)
    {
        // The canvas card is not opened here; an open popup closes only if it was for a selection
        // or does not already show the canvas card.
        if (target is null || target == _canvasInspectorCard)
        {
            // Nothing to show, or the canvas card: close a popover that shows something else.
            if (StudioPopoverOpen && (_studioPopoverForSelection || !_studioPopoverCards.Contains(_canvasInspectorCard)))
            {
                CloseStudioPopover(restoreFocus: false);
            }

            return;
        }

        // A selection card opens beside the item only when it is the card for the current
        // selection; otherwise it opens in the home column.
        if (IsStudioSelectionCard(target) && HasStudioTimelineSelection() && ReferenceEquals(StudioSelectionCard(), target))
        {
            OpenStudioSelectionPopover(target);
            return;
        }

        OpenStudioCardAtHome(target);
    }

    /// <summary>
    /// The canvas card opens through its background look chip; every other card goes
    /// the usual way.
    /// </summary>
    void ShowStudioInspectorCardFromUser(Panel target)
    {
        if (target == _canvasInspectorCard)
        {
            OpenStudioLookChip(StudioLookChipKind.Background);
            return;
        }

        ShowStudioInspectorCard(target);
    }

    void ShowStudioSelectionInspector()
    {
        if (StudioSelectionCard() is not { } card)
        {
            if (_studioPopoverForSelection)
            {
                CloseStudioPopover(restoreFocus: false);
            }

            return;
        }

        OpenStudioSelectionPopover(card);
    }

    void RefreshStudioPopoverAfterHistory()
    {
        if (!StudioPopoverOpen)
        {
            return;
        }

        // A row popover shows whatever is selected now: an undone addition has nothing
        // to show, a redone one the item the timeline selected.
        if (_studioPopoverForSelection)
        {
            ShowStudioSelectionInspector();
        }
    }

    void OpenStudioSelectionPopover(Panel card) =>
        OpenStudioPopover([card], StudioSelectionAnchor, StudioPopoverPlacement.Above, "selection", forSelection: true);

    Panel StudioSelectionCard()
    {
        if (GetSelectedStudioZoomSegment() is not null)
        {
            return _zoomInspectorCard;
        }

        // Order matters: the first match wins, so a zoom segment selection hides any other
        // selected id.
        if (_selectedIntroId is { } introId && _state.Intro?.Id == introId)
        {
            return _introInspectorCard;
        }

        if (_selectedTransitionId is { } transitionId && _state.Transitions.Any(item => item.Id == transitionId))
        {
            return _transitionInspectorCard;
        }

        if (_selectedRegionEffectId is { } effectId && _state.RegionEffects.Any(item => item.Id == effectId))
        {
            return _regionInspectorCard;
        }

        if (_selectedVideoClipId is { } clipId && _state.VideoClips.Any(item => item.Id == clipId))
        {
            return _regionInspectorCard;
        }

        if (_selectedShortcutBadgeId is { } shortcutId && _state.ShortcutBadges.Any(item => item.Id == shortcutId))
        {
            return _shortcutInspectorCard;
        }

        if (_selectedCaptionId is { } captionId && _state.Captions.Any(item => item.Id == captionId))
        {
            return _captionInspectorCard;
        }

        // A selected subtitle cue is not checked against the state, unlike the ids above.
        if (_selectedSubtitleCueId is not null)
        {
            return _captionInspectorCard;
        }

        return null;
    }

    bool IsStudioSelectionCard(Panel card) =>
        card == _zoomInspectorCard
            || card == _introInspectorCard
            || card == _transitionInspectorCard
            || card == _regionInspectorCard
            || card == _shortcutInspectorCard
            || card == _captionInspectorCard;
}
