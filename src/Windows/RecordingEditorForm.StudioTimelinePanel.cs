/*
 * Builds the timeline area of the recording editor's studio layout: a themed surface panel holding
 * a toolbar and an auto-scrolling viewport that contains the timeline control. Timeline events are
 * forwarded to editor methods, and the zoom, timed-range and transition-duration resizes open an
 * edit-history gesture first. ArrangeStudioTimelineBar computes the toolbar layout and records
 * divider positions and a scale-icon rectangle, which PaintStudioTimelineBar then draws. Changes
 * to the timeline's preferred height pass through QueueStudioTimelineCellHeight into the fifth row
 * of the studio root table. Smaller helpers rebuild the More menu, select or add the intro, and
 * track busy reasons for the toast.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    #region Staged studio shell
    /// <summary>
    /// Creates the panel and stores the viewport and timeline in fields for other methods. The
    /// timeline has Dock None inside an AutoScroll viewport, so a timeline wider than the viewport
    /// makes the viewport scroll horizontally rather than squeezing the timeline.
    /// </summary>
    private GaldaVioSurfacePanel BuildStudioTimelinePanel()
    {
        GaldaVioSurfacePanel panel = new()
        {
            Dock = DockStyle.Fill,
            BackColor = _theme.PanelBottom,
            Radius = 12,
            CastsShadow = false,
            Margin = StudioPad(8, 0, 8, 8),
            Padding = StudioPad(4, 4, 4, 6),
            AccessibleName = "Timeline"
        };
        panel.SetThemeRole(RecordingThemeRole.PanelBottom);
        _studioTimelineViewport = new()
        {
            Dock = DockStyle.Fill,
            BackColor = _theme.PanelBottom,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AutoScroll = true,
            AccessibleName = "Scrollable video timeline viewport"
        };
        _studioTimelineViewport.SetThemeRole(RecordingThemeRole.PanelBottom);
        RecordingEditorTimelineControl timeline = new()
        {
            Dock = DockStyle.None,
            MinimumSize = new Size(StudioPx(240), StudioPx(48)),
            CurrentPosition100Nanoseconds = 0
        };
        _studioTimeline = timeline;
        // The snapshot is built from _studioSelection, so the first paint already shows the
        // current selection.
        timeline.ApplySnapshot(CreateStudioTimelineSnapshot(_studioSelection));
        timeline.ApplyTheme(_theme);
        timeline.SeekRequested += (_, eventArgs) =>
        {
            SeekStudioTimeline(eventArgs.Timestamp100Nanoseconds);
        };
        timeline.SelectionChanged += (_, _) =>
        {
            OnStudioTimelineSelectionChanged();
        };
        timeline.ZoomRangeChanged += (_, eventArgs) =>
        {
            // Of the handlers here, only the zoom, timed-range and transition-duration resizes
            // call BeginRecordingEditHistoryGesture before they apply the change.
            BeginRecordingEditHistoryGesture();
            ResizeStudioZoomFromTimeline(eventArgs);
        };
        timeline.TimedRangeChanged += (_, eventArgs) =>
        {
            BeginRecordingEditHistoryGesture();
            ResizeStudioTimedRangeFromTimeline(eventArgs);
        };
        timeline.TransitionDurationChanged += (_, eventArgs) =>
        {
            BeginRecordingEditHistoryGesture();
            ResizeStudioTransitionDurationFromTimeline(eventArgs);
        };
        timeline.TransitionBoundaryChanged += (_, eventArgs) =>
        {
            MoveStudioTransitionBoundaryFromTimeline(eventArgs);
        };
        WireStudioTransitionTimelineEvents(timeline);
        timeline.CutRequested += (_, eventArgs) =>
        {
            CutStudioTimelineTarget(eventArgs);
        };
        timeline.GapCloseRequested += (_, eventArgs) =>
        {
            CloseStudioTimelineGap(eventArgs.Start100Nanoseconds, eventArgs.End100Nanoseconds);
        };
        timeline.ScaleWheelRequested += (_, eventArgs) =>
        {
            // The wheel event carries a tuple whose two items become StepStudioTimelineScale's two
            // arguments; the toolbar buttons use the one-argument form.
            StepStudioTimelineScale(eventArgs.Item1, eventArgs.Item2);
        };
        timeline.HorizontalWheelScrollRequested += (_, delta) =>
        {
            ScrollStudioTimelineHorizontally(delta);
        };
        timeline.ClipReorderRequested += (_, eventArgs) =>
        {
            ReorderStudioVideoClips(eventArgs.Order, eventArgs.MovedClipId);
        };
        timeline.TitleCardPlacementRequested += (_, eventArgs) =>
        {
            PlaceStudioTitleCard(eventArgs.IsOutro);
        };
        timeline.ZoomCutToggleRequested += (_, eventArgs) =>
        {
            ToggleStudioZoomCutFromTimeline(eventArgs.PrimaryKeyframeId);
        };
        timeline.ZoomSuggestionRequested += (_, eventArgs) =>
        {
            OnStudioZoomSuggestionRequested(eventArgs);
        };
        timeline.ZoomMenuRequested += (_, eventArgs) =>
        {
            ShowStudioZoomTrackMenu(eventArgs);
        };
        timeline.LaneMenuRequested += (_, eventArgs) =>
        {
            OnStudioLaneMenuRequested(eventArgs);
        };
        timeline.IntroDurationChanged += (_, eventArgs) =>
        {
            ResizeStudioIntroFromTimeline(eventArgs);
        };
        timeline.TrackActionRequested += (_, eventArgs) =>
        {
            OnStudioTrackActionRequested(eventArgs);
        };
        timeline.PreferredHeightChanged += (_, _) =>
        {
            // Height requests can arrive in bursts, so they are coalesced rather than applied to
            // the row one by one.
            QueueStudioTimelineCellHeight();
        };
        // Every repaint of the timeline re-anchors the studio popover while playback is idle.
        timeline.Paint += (_, _) =>
        {
            if (!_playbackActive)
            {
                QueueStudioPopoverReposition();
            }
        };
        EnsureStudioSubtitleTimelineWired();
        timeline.MouseMove += (_, eventArgs) =>
        {
            UpdateStudioTimelineHoverDetails(eventArgs.Location);
        };
        timeline.MouseLeave += (_, _) =>
        {
            ClearStudioTimelineHoverDetails();
        };
        // Wheel input scrolls and zooms the timeline; show no stale hover detail while it acts on it.
        timeline.MouseWheel += (_, _) =>
        {
            ClearStudioTimelineHoverDetails();
        };
        _studioTimelineViewport.Controls.Add(timeline);
        Panel viewport = _studioTimelineViewport;
        // Size changes re-run the timeline scale math.
        viewport.HandleCreated += (_, _) => ApplyNativeScrollbarTheme(viewport, _theme);
        viewport.SizeChanged += (_, _) => ApplyStudioTimelineScale();
        // Scrolling moves what part of the timeline is visible, so stale hover detail is cleared,
        // the timeline is repainted and the popover is re-anchored to the new position.
        viewport.Scroll += (_, _) =>
        {
            ClearStudioTimelineHoverDetails();
            _studioTimeline?.Invalidate();
            QueueStudioPopoverReposition();
        };
        // The Top-docked bar is added after the Fill viewport, so WinForms docks the bar first and
        // reserves the top strip before the viewport fills the rest.
        panel.Controls.Add(viewport);
        panel.Controls.Add(BuildStudioTimelineBar());
        // These lambdas repeat the DIP-based margin, padding and minimum size set at construction,
        // converting them again through StudioPx.
        StudioMetrics(() =>
        {
            panel.Margin = StudioPad(8, 0, 8, 8);
            panel.Padding = StudioPad(4, 4, 4, 6);
            timeline.MinimumSize = new Size(StudioPx(240), StudioPx(48));
        });
        return panel;
    }

    /// <summary>
    /// Builds the toolbar above the timeline. Control positions are not set here;
    /// ArrangeStudioTimelineBar places every control from explicit bounds on each resize and
    /// metrics pass.
    /// </summary>
    private Panel BuildStudioTimelineBar()
    {
        ToolTip tips = EnsureStudioToolTip();
        Panel bar = new()
        {
            Dock = DockStyle.Top,
            Height = StudioPx(StudioTimelineBarHeightDip),
            BackColor = _theme.PanelBottom,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AccessibleName = "Timeline tools",
            AccessibleRole = AccessibleRole.ToolBar
        };
        bar.SetThemeRole(RecordingThemeRole.PanelBottom);
        _studioTimelineBar = bar;
        // Button widths are kept as DIP values and converted to pixels with StudioPx inside the
        // StudioMetrics lambda below.
        int addWidthDip = ModernFitTip.ButtonWidth("Add", 76, 66);
        ModernActionButton add = _studioAddButton = new(_theme)
        {
            Text = "Add",
            Icon = GaldaVioIcon.Plus,
            Tint = true,
            TrailingChevron = true,
            Font = AppTypography.CreateCommand(9F, GraphicsUnit.Point),
            Margin = Padding.Empty,
            AccessibleName = "Add to the video",
            AccessibleDescription = "Add a zoom, a caption, subtitles, a drawing, a highlight, a blur, a transition, an intro, the webcam, shortcut badges or smart redact."
        };
        add.Click += (_, _) => ShowStudioAddMenu(add);
        int splitWidthDip = ModernFitTip.ButtonWidth("Split", 68, 48);
        _splitTimeline = new ModernActionButton(_theme)
        {
            Text = "Split",
            Icon = GaldaVioIcon.Split,
            Quiet = true,
            Font = AppTypography.CreateCommand(9F, GraphicsUnit.Point),
            Margin = Padding.Empty,
            AccessibleName = "Split at playhead",
            AccessibleDescription = "Split the selected timeline item at the current playhead. Shortcut Ctrl+B."
        };
        _splitTimeline.Click += (_, _) => CutStudioTimelineAtPlayhead();
        _cutTimeline = CreateStudioIconButton(GaldaVioIcon.Cut, "Cut tool", "Cut tool", "Activate the Cut tool, then click a video, zoom, or effect block to split it at that point. Shortcut C.");
        _cutTimeline.Click += (_, _) => SetStudioCutToolActive(!_studioCutToolActive);
        _deleteTimeline = CreateStudioIconButton(GaldaVioIcon.Delete, "Delete", "Delete selected timeline item");
        _deleteTimeline.Click += (_, _) => DeleteSelectedStudioTimelineItem();
        ModernActionButton snap = _snapTimeline = CreateStudioIconButton(GaldaVioIcon.Magnet, "Snap", "Magnetic timeline snapping", "Snap timeline drags to nearby edit edges. Hold Shift to bypass magnetic snapping. Frame alignment remains enabled.");
        snap.AccessibleRole = AccessibleRole.CheckButton;
        // Snap starts selected. Each click flips the button and copies the new state onto the
        // timeline's MagneticSnappingEnabled.
        snap.Selected = true;
        snap.Click += (_, _) =>
        {
            snap.Selected = !snap.Selected;
            if (_studioTimeline is not null)
            {
                _studioTimeline.MagneticSnappingEnabled = snap.Selected;
            }
        };
        _studioTimelineZoomOut = CreateStudioIconButton(GaldaVioIcon.Minus, "Show more", "Show more of the timeline");
        // RecordingHistoryLimit is the slider minimum, the Fit button's target, and the threshold
        // UpdateStudioTimelineCellHeight uses for the scrollbar, so the minimum scale is the
        // fitted view.
        _studioTimelineScale = new ModernSlider
        {
            Minimum = RecordingHistoryLimit,
            Maximum = StudioTimelineMaximumScalePercent,
            Value = _studioTimelineScalePercent,
            Margin = Padding.Empty,
            AccessibleName = "Timeline scale percentage",
            AccessibleDescription = "Adjust how much recording time is visible horizontally without changing the recording."
        };
        ApplyStudioTimelineScaleColors(_theme);
        _studioTimelineZoomIn = CreateStudioIconButton(GaldaVioIcon.Plus, "Show less", "Show less of the timeline");
        int fitWidthDip = ModernFitTip.ButtonWidth("Fit", 40, 20);
        _studioTimelineFit = new ModernActionButton(_theme)
        {
            Text = "Fit",
            Quiet = true,
            Font = AppTypography.CreateCommand(9F, GraphicsUnit.Point),
            Margin = Padding.Empty,
            AccessibleName = "Fit the whole video in the timeline"
        };
        // Zoom out steps the scale by -1 and zoom in by +1; the slider's ValueChanged sets the
        // scale to the slider value directly.
        _studioTimelineZoomOut.Click += (_, _) => StepStudioTimelineScale(-1);
        _studioTimelineZoomIn.Click += (_, _) => StepStudioTimelineScale(1);
        _studioTimelineFit.Click += (_, _) => SetStudioTimelineScale(RecordingHistoryLimit);
        _studioTimelineScale.ValueChanged += (_, _) => SetStudioTimelineScale(_studioTimelineScale.Value);
        tips.SetToolTip(add, "Add");
        tips.SetToolTip(_splitTimeline, "Split at playhead · Ctrl+B");
        tips.SetToolTip(_cutTimeline, "Cut tool · C — click a timeline item where it should split");
        tips.SetToolTip(_deleteTimeline, "Delete · Del");
        tips.SetToolTip(snap, "Snap to nearby edges · Hold Shift to bypass");
        tips.SetToolTip(_studioTimelineZoomOut, "Show more of the timeline");
        tips.SetToolTip(_studioTimelineScale, "Timeline scale");
        tips.SetToolTip(_studioTimelineZoomIn, "Show less of the timeline");
        tips.SetToolTip(_studioTimelineFit, "Fit the whole video");
        // The order of adding does not decide position, because ArrangeStudioTimelineBar sets each
        // control's bounds itself.
        foreach (Control control in new Control[] { add, _splitTimeline, _cutTimeline, _deleteTimeline, snap, _studioTimelineZoomOut, _studioTimelineScale, _studioTimelineZoomIn, _studioTimelineFit })
        {
            bar.Controls.Add(control);
        }
        // Bar painting goes through PaintStudioPanel, so the dividers and scale icon are drawn by
        // both the normal Paint path and the glass layer.
        PaintStudioPanel(bar, PaintStudioTimelineBar);
        // Controls sit at the bar's vertical centre, using the live height.
        bar.Resize += (_, _) => ArrangeStudioTimelineBar();
        // All bar controls share the height StudioPx(32). The icon buttons are square, and Add,
        // Split, the slider and Fit use their own DIP widths. Sizing happens before
        // ArrangeStudioTimelineBar so placement uses the new sizes.
        StudioMetrics(() =>
        {
            int iconWidth = StudioPx(32);
            bar.Height = StudioPx(StudioTimelineBarHeightDip);
            add.Size = new Size(StudioPx(addWidthDip), iconWidth);
            _splitTimeline.Size = new Size(StudioPx(splitWidthDip), iconWidth);
            foreach (Control control in new Control[] { _cutTimeline, _deleteTimeline, snap, _studioTimelineZoomOut, _studioTimelineZoomIn })
            {
                control.Size = new Size(iconWidth, iconWidth);
            }
            _studioTimelineScale.Size = new Size(StudioPx(84), iconWidth);
            _studioTimelineFit.Size = new Size(StudioPx(fitWidthDip), iconWidth);
            ArrangeStudioTimelineBar();
        });
        return bar;
    }

    // Colours the scale slider from the editor palette.
    private void ApplyStudioTimelineScaleColors(EditorThemePalette theme)
    {
        // Does nothing until the slider exists, which happens partway through
        // BuildStudioTimelineBar.
        if (_studioTimelineScale is not { } slider)
        {
            return;
        }
        slider.TrackColor = theme.ButtonHover;
        slider.FillColor = theme.MutedText;
        slider.ThumbColor = theme.Text;
        slider.FocusRingColor = theme.FocusRing;
        slider.Invalidate();
    }

    // The add button, the split/cut/delete group and the Snap toggle run from the left with
    // dividers between groups; the scale controls run from the right. Every control is
    // centred vertically.
    private void ArrangeStudioTimelineBar()
    {
        // Returns until all ten controls, the bar included, have been assigned.
        if (_studioTimelineBar is not { } bar || _studioAddButton is null || _splitTimeline is null ||
            _cutTimeline is null || _deleteTimeline is null || _snapTimeline is null ||
            _studioTimelineZoomOut is null || _studioTimelineScale is null ||
            _studioTimelineZoomIn is null || _studioTimelineFit is null)
        {
            return;
        }
        int height = bar.ClientSize.Height;
        int gap = StudioPx(4);
        int x = StudioPx(4);
        // Clamps at 0, so a control taller than the bar is aligned to the top instead of getting a
        // negative Y.
        int Middle(int size) => Math.Max(0, (height - size) / 2);
        void Place(Control control)
        {
            control.SetBounds(x, Middle(control.Height), control.Width, control.Height);
            x = control.Right + gap;
        }
        // If StudioPx returns its input: after a control ends at 36, x is 40 with the gap. The
        // divider is recorded at 46, and the next control starts at 46 + 1 + 6 + 4 = 57.
        void Divider()
        {
            x += StudioPx(6);
            _studioTimelineBarDividers.Add(x);
            x += StudioPx(1) + StudioPx(6) + gap;
        }
        // Arrangement runs on every resize, so the divider list is rebuilt rather than appended
        // to.
        _studioTimelineBarDividers.Clear();
        Place(_studioAddButton);
        Divider();
        Place(_splitTimeline);
        Place(_cutTimeline);
        Place(_deleteTimeline);
        Divider();
        Place(_snapTimeline);
        // Right-side controls are placed from the right inset inward, and each one's gapBefore
        // separates it from the next control to its left. For example, a 600-pixel-wide bar gives
        // right = 596; a 40-pixel Fit button lands at 556, and right moves to 554.
        int right = bar.ClientSize.Width - StudioPx(4);
        void PlaceRight(Control control, int gapBefore)
        {
            right -= control.Width;
            control.SetBounds(right, Middle(control.Height), control.Width, control.Height);
            right -= gapBefore;
        }
        PlaceRight(_studioTimelineFit, StudioPx(2));
        PlaceRight(_studioTimelineZoomIn, StudioPx(8));
        PlaceRight(_studioTimelineScale, StudioPx(8));
        PlaceRight(_studioTimelineZoomOut, StudioPx(8));
        // The scale icon sits left of the zoom-out button.
        int beak = StudioPx(StudioPopoverBeakWidthDip);
        // The beak width is reused as the icon size. Because right already includes the 8-pixel
        // gap before zoom-out, the square icon ends 8 pixels left of that button and is centred
        // vertically.
        _studioTimelineScaleIconBounds = new Rectangle(right - beak, Middle(beak), beak, beak);
        bar.Invalidate();
    }

    /// <summary>
    /// Registers the same paint action twice: on the panel's Paint event, and as a glass layer
    /// whose first callback paints the background behind the panel and then the content. The second
    /// callback paints only the background.
    /// </summary>
    private static void PaintStudioPanel(Panel panel, Action<Graphics> paint)
    {
        panel.Paint += (_, eventArgs) => paint(eventArgs.Graphics);
        AeroGlass.RegisterLayer(panel, eventArgs =>
        {
            AeroGlass.PaintBehind(panel, eventArgs.Graphics);
            paint(eventArgs.Graphics);
        }, eventArgs =>
        {
            AeroGlass.PaintBehind(panel, eventArgs.Graphics);
        });
    }

    private void PaintStudioTimelineBar(Graphics graphics)
    {
        // In high-contrast mode, dividers and the icon use the system WindowText colour instead of
        // theme colours.
        bool highContrast = SystemInformation.HighContrast;
        using (Pen border = new(highContrast ? SystemColors.WindowText : StudioPopoverBeak.LineColor(_theme),
            Math.Max(1, StudioPx(1))))
        {
            // Short, vertically centred divider hairlines.
            int span = StudioPx(20);
            // With a 40-pixel bar and a 20-pixel span, top is 10 and each hairline runs from 10 to
            // 30.
            int top = (_studioTimelineBar?.ClientSize.Height ?? 0) / 2 - span / 2;
            foreach (int x in _studioTimelineBarDividers)
            {
                graphics.DrawLine(border, x, top, x, top + span);
            }
        }
        // The icon rectangle stays empty until ArrangeStudioTimelineBar has run once, so nothing
        // is drawn before layout.
        if (!_studioTimelineScaleIconBounds.IsEmpty)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            GaldaVioIcons.Draw(graphics, GaldaVioIcon.TimelineScale, _studioTimelineScaleIconBounds,
                highContrast ? SystemColors.WindowText : _theme.MutedText);
        }
    }

    /// <summary>Grows the timeline row to fit the timeline's preferred height, capped at half the
    /// editor. Once the handle exists, requests are coalesced into one deferred update.</summary>
    private void QueueStudioTimelineCellHeight()
    {
        // BeginInvoke cannot be used before the form's handle exists, so the update runs
        // synchronously instead.
        if (!IsHandleCreated)
        {
            UpdateStudioTimelineCellHeight();
            return;
        }
        if (_studioTimelineHeightQueued)
        {
            return;
        }
        // The flag is set before posting and cleared at the start of the callback, so any request
        // made after the deferred update begins queues a fresh one.
        _studioTimelineHeightQueued = true;
        BeginInvoke(() =>
        {
            _studioTimelineHeightQueued = false;
            // The form may have been disposed between posting and running the callback.
            if (!IsDisposed)
            {
                UpdateStudioTimelineCellHeight();
            }
        });
    }

    private void UpdateStudioTimelineCellHeight()
    {
        // The root table needs at least five rows, because row index 4 holds the timeline.
        if (_studioRoot is not { } root
            || _studioTimeline is not { } timeline
            || root.RowStyles.Count < 5)
        {
            return;
        }
        // Above the minimum scale the timeline can be wider than the viewport, so room is reserved
        // for the horizontal scrollbar at the current DPI.
        int horizontalScrollBar = _studioTimelineScalePercent > RecordingHistoryLimit
            ? SystemInformation.GetHorizontalScrollBarHeightForDpi(DeviceDpi) : 0;
        // Suppose StudioPx(StudioLookBarHeight) is 40, the preferred height is 200, the scrollbar
        // is 17 and the root is 480 pixels tall. Desired height is 40 + 200 + 17 + 14 = 271, the
        // maximum is max(160, 240) = 240, and the row becomes 240.
        int desired = StudioPx(StudioLookBarHeight)
            + timeline.PreferredHeight
            + horizontalScrollBar
            + StudioPx(14);
        int maximum = Math.Max(StudioPx(160), root.ClientSize.Height / 2);
        int height = Math.Min(desired, maximum);
        // A change smaller than half a pixel leaves the row style untouched, which avoids a
        // needless table relayout.
        if (Math.Abs(root.RowStyles[4].Height - height) < 0.5F)
        {
            return;
        }
        root.RowStyles[4].Height = height;
    }

    /// <summary>
    /// Items are copied to an array before disposal, since disposing an item can change the
    /// collection being enumerated. Clear then empties whatever remains.
    /// </summary>
    private static void ClearStudioMenu(ContextMenuStrip menu)
    {
        foreach (ToolStripItem item in menu.Items.Cast<ToolStripItem>().ToArray())
        {
            item.Dispose();
        }
        menu.Items.Clear();
    }

    /// <summary>
    /// Without an intro, the work is handed to ToggleStudioIntro. Otherwise the existing intro is
    /// selected, and the timeline and intro inspector are refreshed before the inspector is shown.
    /// </summary>
    private void AddOrSelectStudioIntro()
    {
        if (_state.Intro is not { } intro)
        {
            ToggleStudioIntro();
            return;
        }
        _studioSelection = new RecordingEditorSelection(RecordingEditorSelectionKind.Intro, intro.Id);
        UpdateStudioTimelineFromState();
        RefreshStudioIntroInspector();
        ShowStudioSelectionInspector();
    }

    /// <summary>
    /// The menu is rebuilt from scratch on each open and shown 4 scaled pixels below the anchor's
    /// bottom-left corner.
    /// </summary>
    private void ShowStudioMoreMenu(Control anchor)
    {
        ContextMenuStrip menu = _studioMoreMenu;
        ClearStudioMenu(menu);
        ToolStripMenuItem save = (ToolStripMenuItem)menu.Items.Add("Save project", null, async (_, _) =>
        {
            await SaveRecordingProjectAsync(false).ConfigureAwait(true);
        });
        save.ShortcutKeyDisplayString = "Ctrl+S";
        GaldaVioMenuStyle.SetIcon(save, GaldaVioIcon.Save);
        ToolStripMenuItem saveAs = (ToolStripMenuItem)menu.Items.Add("Save project as…", null, async (_, _) =>
        {
            await SaveRecordingProjectAsync(true).ConfigureAwait(true);
        });
        saveAs.ShortcutKeyDisplayString = "Ctrl+Shift+S";
        GaldaVioMenuStyle.SetIcon(saveAs, GaldaVioIcon.Save);
        ToolStripMenuItem open = (ToolStripMenuItem)menu.Items.Add("Open project…", null, (_, _) => OpenRecordingProject());
        open.ShortcutKeyDisplayString = "Ctrl+O";
        GaldaVioMenuStyle.SetIcon(open, GaldaVioIcon.Folder);
        menu.Items.Add(new ToolStripSeparator());
        GaldaVioMenuStyle.SetIcon(menu.Items.Add("Open recording folder", null, (_, _) => OpenRecordingFolder()), GaldaVioIcon.Folder);
        // This item runs the export button's click, and its enabled state copies the export
        // button's state at the moment the menu opens.
        menu.Items.Add("Keep the original and close", null, (_, _) => _export.PerformClick()).Enabled = _export.Enabled;
        GaldaVioMenuStyle.Apply(menu, _theme, _studioMenuChoiceFont);
        menu.Show(anchor, new Point(0, anchor.Height + StudioPx(4)));
    }

    /// <summary>
    /// Busy reasons form a set, so adding a reason twice or removing an absent one leaves it
    /// unchanged and skips the toast update. With only "playback" present the toast is not busy;
    /// adding "save" makes it busy with "Saving project…".
    /// </summary>
    private void SetStudioBusy(string reason, bool busy)
    {
        bool changed = busy ? _studioBusyReasons.Add(reason) : _studioBusyReasons.Remove(reason);
        if (!changed)
        {
            return;
        }
        _studioToast?.SetBusy(
            _studioBusyReasons.Any(name => name != "playback"),
            _studioBusyReasons.Contains("save") ? "Saving project…" : null);
    }
    #endregion
}
