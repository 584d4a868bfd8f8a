/*
 * Builds and runs the intro (or outro) section of the recording editor's inspector. It covers
 * grouped style galleries, a length slider, pace chips, a placement choice and timing boxes. Each
 * user action turns into a new RecordingIntroScene copy, which is normalized, recorded as an edit
 * with RecordRecordingEditMutation, and stored with _state.WithIntro. The change is then shown
 * again through RefreshStudioIntroInspector, the timeline and the preview queue. _introGalleryIds
 * maps each gallery's tile positions to style ids, and it is rebuilt whenever the style library's
 * Version moves. The _updatingStudioEditors flag keeps handlers from reacting to the inspector's
 * own writes to its controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using GaldaVio.Core;
using UiGraphics = System.Drawing.Graphics;
using WinFormsApplication = System.Windows.Forms.Application;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsPanel = System.Windows.Forms.Panel;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Replaces any earlier row set instead of appending, then lays the rows out with initialLayout
    /// set.
    /// </summary>
    private void RegisterIntroRows(params IntroInspectorRow[] rows)
    {
        _introRows.Clear();
        _introRows.AddRange(rows);
        ApplyStudioIntroRowVisibility(initialLayout: true);
    }

    /// <summary>
    /// The box shows seconds, but its limits arrive in 100 ns ticks. For example, a maximum of
    /// 150_000_000 ticks becomes 15 s. Two decimals and a 0.05 s step match the length slider's
    /// resolution.
    /// </summary>
    private ModernNumberBox CreateIntroTimingBox(
        int width,
        long minimum,
        long maximum,
        string accessibleName)
    {
        var box = CreateNumberBox(_theme, 0, 0, width);
        ConfigureInspectorNumberBox(box, 0, 0, width);
        // The decimal cast comes before the division so fractional seconds survive: 5_000_000
        // ticks gives 0.5 rather than 0.
        box.Minimum = (decimal)minimum / TimeSpan.TicksPerSecond;
        box.Maximum = (decimal)maximum / TimeSpan.TicksPerSecond;
        box.DecimalPlaces = 2;
        box.Increment = 0.05m;
        box.AccessibleName = accessibleName;
        return box;
    }

    /// <summary>
    /// Creates a muted, non-ellipsized note inside the card and returns it so the caller can
    /// position it.
    /// </summary>
    private ModernTextLabel CreateIntroNote(WinFormsPanel card, int height, string text)
    {
        var label = new ModernTextLabel
        {
            Height = height,
            Text = text,
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AutoEllipsis = false,
        };
        // Tags the label with card and muted-text roles so later theme passes can recolor it.
        RecordingThemeRoles.SetThemeRole(label, RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Yields the six intro number boxes in a fixed order.
    /// </summary>
    private IEnumerable<ModernNumberBox> GetIntroHistoryNumberBoxes() =>
    [
        _introTextSize,
        _introDuration,
        _introEntranceDuration,
        _introHoldDuration,
        _introExitDuration,
        _introKeywordOccurrence,
    ];

    /// <summary>
    /// The extra styles stay visible while the user has them open, or whenever the current style is
    /// absent from the first gallery group. A saved style chosen earlier therefore stays visible
    /// even if the section was collapsed.
    /// </summary>
    private bool IntroMoreStylesVisible(RecordingIntroScene? intro) => _introMoreStylesOpen ||
        (intro is not null && _introGalleryIds.Length > 0 && Array.IndexOf(_introGalleryIds[0], intro.StyleId) < 0);

    /// <summary>
    /// The saved group lists the user's saved styles in library order. Every other group lists the
    /// built-ins whose Group equals that group's name.
    /// </summary>
    private static string[] IntroGalleryStyleIds(int group) => IntroGalleryGroupNames[group] == IntroSavedGroupName
        ? IntroStyleLibrary.Saved.Select(style => style.Id).ToArray()
        : IntroStyleLibrary.BuiltIns
            .Where(style => style.Group == IntroGalleryGroupNames[group])
            .Select(style => style.Id)
            .ToArray();

    /// <summary>
    /// An out-of-range index is clamped, so -1 uses the first factor and a too-large index uses the
    /// last.
    /// </summary>
    private static (long EntranceTicks, long ExitTicks) ResolveIntroPace(
        IntroStyle style,
        int index)
    {
        var factor = IntroPaceFactors[Math.Clamp(
            index, 0, IntroPaceFactors.Length - 1)];
        // Casting to long truncates fractional ticks before clamping. For example, a 0.8 s
        // entrance with a factor of 1.5 becomes 12_000_000 ticks, and entrances are capped at 7 s.
        var entranceTicks = Math.Clamp((long)(style.EntranceSeconds *
            factor * TimeSpan.TicksPerSecond), MinimumCinematicZoomHold100Nanoseconds,
            70_000_000L);
        var exitTicks = Math.Clamp((long)(style.ExitSeconds * factor *
            TimeSpan.TicksPerSecond), TranscriptPauseKeep100Nanoseconds,
            DefaultRegionDuration100Nanoseconds);
        return (entranceTicks, exitTicks);
    }

    /// <summary>
    /// Applies a style using pace index 1, with the hold taken straight from the style and capped
    /// at 10 s. Text, colors, logo and frames carry over through the with copy.
    /// </summary>
    private static RecordingIntroScene WithIntroStyle(
        RecordingIntroScene intro, IntroStyle style)
    {
        var (entranceTicks, exitTicks) = ResolveIntroPace(style, 1);
        var holdTicks = Math.Clamp((long)(style.HoldSeconds *
            TimeSpan.TicksPerSecond), MediaPlaybackClockMaximumDrift100Nanoseconds,
            100_000_000L);
        // Duration is set to the sum of the three legs before Normalize, so the total starts out
        // consistent with them.
        return (intro with
        {
            StyleId = style.Id,
            EntranceDuration100Nanoseconds = entranceTicks,
            HoldDuration100Nanoseconds = holdTicks,
            ExitDuration100Nanoseconds = exitTicks,
            Duration100Nanoseconds = entranceTicks + holdTicks + exitTicks,
        }).Normalize();
    }

    /// <summary>
    /// The logo check wins: a style that uses both a logo and screens mentions only the logo.
    /// </summary>
    private static string FormatIntroStyleDescription(IntroStyle style)
    {
        if (style.UsesLogo)
        {
            return style.Description + " Uses your logo when you add one.";
        }

        return style.UsesScreens || style.UsesVideo
            ? style.Description + " Uses frames from your recording."
            : style.Description;
    }

    /// <summary>
    /// Tiles use a 0.5625 height-to-width aspect, which is 16:9. Selection and size events are
    /// wired here, so each gallery reacts to picks and re-runs the row layout.
    /// </summary>
    private ModernSwatchGrid CreateIntroGallery(WinFormsPanel card, int group)
    {
        var grid = new ModernSwatchGrid
        {
            Width = StudioExportCardMinWidthDip,
            AccessibleName = IntroGalleryGroupNames[group] + " intro styles",
            MinimumTileDip = 110,
            MaximumTileDip = 170,
            TileAspect = 0.5625f,
            ShowLabels = true,
        };
        SetIntroGalleryItems(grid, group);
        RecordingThemeRoles.SetThemeRole(grid, RecordingThemeRole.Card, null);
        grid.ApplyTheme(_theme, _theme.Card);
        // ??= creates the thumbnail cache once, so every gallery shares it.
        _introThumbnails ??= CreateIntroThumbnailCache();
        grid.TilePainter = (graphics, art, index, state) =>
        {
            // Bounds are re-checked at paint time, because _introGalleryIds can be rebuilt or
            // shortened between layout and painting.
            if (group < _introGalleryIds.Length && index < _introGalleryIds[group].Length)
            {
                PaintIntroTemplateTile(graphics, grid, art, _introGalleryIds[group][index], state);
            }
        };
        grid.SelectedIndexChanged += (_, _) => OnStudioIntroTemplateChosen(grid, group);
        grid.SizeChanged += (_, _) => _introRowLayout?.Apply(card.Width);
        card.Controls.Add(grid);
        return grid;
    }

    /// <summary>
    /// The id table is recreated when its length differs from the group count, for example on first
    /// use. That empties the other groups' ids until their own call runs.
    /// </summary>
    private void SetIntroGalleryItems(ModernSwatchGrid grid, int group)
    {
        if (_introGalleryIds.Length != IntroGalleryGroupNames.Length)
        {
            _introGalleryIds = IntroGalleryGroupNames.Select(_ => Array.Empty<string>()).ToArray();
        }

        var ids = IntroGalleryStyleIds(group);
        _introGalleryIds[group] = ids;
        // Tiles follow the ids array order, so tile index i always corresponds to
        // _introGalleryIds[group][i]. Each item's long text is the name plus the description, and
        // its label is the name alone.
        grid.SetItems(ids.Select(id => IntroStyleLibrary.Resolve(id))
            .Select(style => new SwatchItem(
                style.Id,
                style.Name + ". " + FormatIntroStyleDescription(style),
                style.Name)));
    }

    /// <summary>
    /// Runs only when the library Version differs from the cached one. The thumbnail cache is then
    /// reset so art is redrawn, and each gallery is reloaded, treating its array position as its
    /// group index.
    /// </summary>
    private void RefreshIntroGalleriesIfLibraryChanged()
    {
        if (_introStyleLibraryVersion == IntroStyleLibrary.Version)
        {
            return;
        }

        _introStyleLibraryVersion = IntroStyleLibrary.Version;
        _introThumbnails?.Reset();
        for (var index = 0; index < _introGalleries.Length; index++)
        {
            SetIntroGalleryItems(_introGalleries[index], index);
        }
    }

    /// <summary>
    /// The _introLibraryWatched flag keeps repeated calls from stacking more Activated handlers.
    /// </summary>
    private void WatchIntroStyleLibrary()
    {
        if (_introLibraryWatched)
        {
            return;
        }

        _introLibraryWatched = true;
        Activated += (_, _) =>
        {
            // Skips the refresh when the form is closing or the library has not changed since it
            // was last seen.
            if (_closing || _introStyleLibraryVersion == IntroStyleLibrary.Version)
            {
                return;
            }

            RefreshStudioIntroInspector();
            var intro = _state.Intro;
            // Only a non-built-in style triggers a new preview, since only the library contents
            // can differ for it.
            if (intro is not null && !IntroStyleLibrary.IsBuiltIn(intro.StyleId))
            {
                QueueStudioPreview();
            }
        };
    }

    /// <summary>
    /// Forces a fresh capture of the screens and handoff frame for the current style.
    /// </summary>
    private void RetakeStudioIntroScreens()
    {
        var intro = _state.Intro;
        if (intro is null || !_recordingEditingEnabled)
        {
            return;
        }

        var refreshed = WithRecordingFrames(intro, intro.ResolveStyle(), retake: true);
        // A failed capture falls back to the scene's existing frames. This error therefore appears
        // only when the scene ends up with neither screens nor a handoff frame, and in that case
        // nothing is recorded.
        if (refreshed.ScreenPngs is not { Count: > 0 } && refreshed.HandoffFrame is null)
        {
            _status.Text = "Couldn't read frames from the recording.";
            return;
        }

        // As in every edit path here, the edit is recorded before _state is replaced.
        RecordRecordingEditMutation();
        _state = _state.WithIntro(refreshed);
        RefreshStudioIntroInspector();
        QueueStudioPreview();
        _status.Text = "Intro screens retaken from the recording.";
    }

    /// <summary>
    /// Captures only what the style uses and is missing, or everything it uses when retake is set.
    /// Returns the scene unchanged when nothing is needed, which skips the wait cursor.
    /// </summary>
    private RecordingIntroScene WithRecordingFrames(
        RecordingIntroScene intro,
        IntroStyle style,
        bool retake)
    {
        var needScreens = style.UsesScreens && (retake || intro.ScreenPngs is not { Count: > 0 });
        var needHandoff = style.UsesVideo && (retake || intro.HandoffFrame is null);
        if (!needScreens && !needHandoff)
        {
            return intro;
        }

        var previousCursor = Cursor.Current;
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            // A null from either capture keeps the scene's previous value instead of clearing it.
            return intro with
            {
                ScreenPngs = needScreens
                    ? RecordingIntroScreenCapture.Capture(_state, 3) ?? intro.ScreenPngs
                    : intro.ScreenPngs,
                HandoffFrame = needHandoff
                    ? RecordingIntroScreenCapture.CaptureHandoff(_state, intro.IsOutro) ?? intro.HandoffFrame
                    : intro.HandoffFrame,
            };
        }
        finally
        {
            // finally restores the cursor even if a capture throws.
            Cursor.Current = previousCursor;
        }
    }

    /// <summary>
    /// The cache reports through InvalidateOwners. BeginInvoke posts the repaint onto the form's UI
    /// thread, and only visible, undisposed galleries are invalidated.
    /// </summary>
    private RecordingIntroThumbnailCache CreateIntroThumbnailCache() => new()
    {
        InvalidateOwners = () =>
        {
            try
            {
                // These checks avoid posting to a closing or handle-less form. The catch covers
                // the handle being destroyed between this check and BeginInvoke.
                if (!_closing && !IsDisposed && IsHandleCreated)
                {
                    BeginInvoke(() =>
                    {
                        foreach (var grid in _introGalleries)
                        {
                            if (!grid.IsDisposed && grid.Visible)
                            {
                                grid.Invalidate();
                            }
                        }
                    });
                }
            }
            catch (InvalidOperationException)
            {
            }
        },
    };

    /// <summary>
    /// Draws the cached thumbnail first, passing the hover state. It then adds an "Add logo" badge
    /// when the style uses a logo and the intro has none.
    /// </summary>
    private void PaintIntroTemplateTile(
        UiGraphics graphics,
        ModernSwatchGrid grid,
        RectangleF art,
        string styleId,
        SwatchTileState state)
    {
        _introThumbnails?.Paint(graphics, grid, art, grid.ArtCornerRadiusPixels, styleId, state.Hover);
        var intro = _state.Intro;
        // A missing intro and a null logo both count as an empty logo here, so the badge still
        // shows.
        if (!IntroStyleLibrary.Resolve(styleId).UsesLogo || (intro?.LogoPng ?? []).Length > 0)
        {
            return;
        }

        var dip = state.Scale;
        // The badge is inset 4 DIP from the art's top-left and measures 58 by 15 DIP, all
        // multiplied by the tile's scale.
        var badge = new RectangleF(art.X + 4f * dip, art.Y + 4f * dip, 58f * dip, 15f * dip);
        // The rounded path is built at the origin, so the transform moves it onto the badge. It is
        // undone right after so the label below is drawn in plain coordinates.
        graphics.TranslateTransform(badge.X, badge.Y);
        graphics.FillPath(
            _introTilePaint.Brush(Color.FromArgb(210, StudioPopoverBeakWidthDip, 20, 26)),
            _introTilePaint.RoundedPath(badge.Size, 7.5f * dip));
        graphics.TranslateTransform(-badge.X, -badge.Y);
        AppTypography.DrawLabel(
            graphics,
            "Add logo",
            _introTilePaint.Font(grid.Font, 7f, UiFontWeight.Medium),
            Rectangle.Round(badge),
            Color.White,
            centered: true);
    }

    /// <summary>
    /// Ignores selection changes caused by inspector refreshes or history restore, and out-of-range
    /// indexes.
    /// </summary>
    private void OnStudioIntroTemplateChosen(ModernSwatchGrid grid, int group)
    {
        if (_updatingStudioEditors || _restoringRecordingHistory || grid.SelectedIndex < 0 ||
            group >= _introGalleryIds.Length || grid.SelectedIndex >= _introGalleryIds[group].Length)
        {
            return;
        }

        var style = IntroStyleLibrary.Resolve(_introGalleryIds[group][grid.SelectedIndex]);
        if (_state.Intro is null)
        {
            if (!_recordingEditingEnabled)
            {
                return;
            }

            // Picking a style with no intro creates one, but ToggleStudioIntro may still leave it
            // null, so it is read again below.
            ToggleStudioIntro();
        }

        var intro = _state.Intro;
        if (intro is null)
        {
            return;
        }

        if (intro.StyleId != style.Id)
        {
            // The style is applied first. Frames are captured only if the new style needs ones the
            // scene lacks (retake false), so existing screens are reused.
            var restyled = WithRecordingFrames(WithIntroStyle(intro, style), style, retake: false);
            RecordRecordingEditMutation();
            _state = _state.WithIntro(restyled);
            RefreshStudioIntroInspector();
            UpdateStudioTimelineFromState();
            _status.Text = "Intro style: " + style.Name + ".";
        }
        else
        {
            // Re-picking the current style only resyncs the inspector, but the playhead still
            // jumps to the scene below.
            RefreshStudioIntroInspector();
        }

        var current = _state.Intro;
        if (current is not null)
        {
            var timing = current.ResolveTiming();
            // Seeks to the middle of the hold, capped one tick before the end. For example, a hold
            // starting at 1 s and lasting 2 s seeks to 2 s.
            SeekStudioTimeline(Math.Min(
                current.Duration100Nanoseconds - 1,
                timing.HoldStart100Nanoseconds + timing.HoldDuration100Nanoseconds / 2));
        }
    }

    /// <summary>
    /// Writes the state into the controls and does nothing until the key controls exist.
    /// </summary>
    private void RefreshStudioIntroInspectorExtras()
    {
        if (_introLengthSlider is null || _introPaceChips is null || _introBackgroundSource is null ||
            _introEnabledToggle is null)
        {
            return;
        }

        var intro = _state.Intro?.Normalize();
        var previousUpdatingStudioEditors = _updatingStudioEditors;
        // Restores the previous flag value rather than false, so a refresh nested in another
        // guarded update keeps the outer guard.
        _updatingStudioEditors = true;
        try
        {
            RefreshIntroGalleriesIfLibraryChanged();
            var enabled = _recordingEditingEnabled && intro is not null;
            foreach (var gallery in _introGalleries)
            {
                // Galleries stay enabled without an intro, because choosing a style creates one.
                gallery.Enabled = _recordingEditingEnabled;
                gallery.SelectId(intro?.StyleId);
            }
            _introEnabledToggle.Enabled = enabled;
            // With no intro, the switch shows as on.
            _introEnabledToggle.Checked = intro?.IsEnabled ?? true;
            _introLengthSlider.Enabled = enabled;
            _introPaceChips.Enabled = enabled;
            _introBackgroundSource.Enabled = enabled;
            _introBackgroundSwatches.Enabled = enabled;
            _introBackgroundImageButton.Enabled = enabled;
            _introTextColor.Enabled = enabled;
            // The auto-contrast reset is offered only while a text color is set, meaning
            // TextColorBgra is nonzero.
            _introTextColorAuto.Enabled = enabled && intro?.TextColorBgra != 0;
            _introTimingDetailsButton.Text =
                _introTimingDetailsOpen ? "Timing details ▾" : "Timing details ▸";
            _introMoreStylesButton.Text =
                IntroMoreStylesVisible(intro) ? "Fewer styles ▾" : "More styles ▸";
            _introPlacementChips.Enabled = enabled;
            _introPlacementChips.SelectedIndex = intro?.IsOutro == true ? 1 : 0;
            if (intro is not null)
            {
                var timing = intro.ResolveTiming();
                // Each slider unit is 500_000 ticks, which is 0.05 s. A 3.2 s intro maps to 64,
                // and the value is clamped to at least 20, which is 1 s.
                _introLengthSlider.Value = Math.Clamp((int)Math.Round(
                    timing.Duration100Nanoseconds / 500_000d), 20, IntroLengthSliderMaximum);
                _introLengthValue.Text =
                    $"{timing.Duration100Nanoseconds / (double)TimeSpan.TicksPerSecond:0.00} s";
                // -1 is returned when no pace matches, which leaves every chip unselected for
                // custom timing.
                _introPaceChips.SelectedIndex = ResolveIntroPaceIndex(timing, intro.ResolveStyle());
                _introBackgroundSource.SelectedIndex = ResolveIntroBackgroundSourceIndex(intro);
                // Gradients resolve through their preset to a gradient tile, built-in images map
                // to image tiles, and anything else clears the selection.
                _introBackgroundSwatches.SelectId(intro.ResolveRenderBackground() switch
                {
                    { Kind: RecordingBackgroundKind.Gradient } gradientBackground =>
                        BackgroundSwatchGrid.GradientTileId(
                            BackgroundGradientPresets.Find(gradientBackground.GradientId).Id),
                    { Kind: RecordingBackgroundKind.Image, BuiltInId.Length: > 0 } imageBackground =>
                        BackgroundSwatchGrid.ImageTileId(imageBackground.BuiltInId),
                    _ => null,
                });
                // A custom image, meaning an image background with no BuiltInId, switches the
                // button to "Replace image…".
                _introBackgroundImageButton.Text =
                    intro.ResolveRenderBackground() is { Kind: RecordingBackgroundKind.Image, BuiltInId: null }
                        ? "Replace image…"
                        : "Choose your own image…";
                _introBackgroundColor.Text =
                    FormatStudioColorButton("Color", intro.BackgroundColorBgra);
                // A zero top (alpha) byte means automatic contrast, not an actual color.
                _introTextColor.Text = intro.TextColorBgra >> 24 == 0
                    ? "Auto contrast"
                    : FormatStudioColorButton("Text", intro.TextColorBgra);
                _introTextColor.AccessibleName = intro.TextColorBgra >> 24 == 0
                    ? "Choose intro text color, currently automatic contrast"
                    : "Choose intro text color, current " +
                        FormatStudioColorValue(intro.TextColorBgra);
            }

            _introThumbnails?.SetStyle(BuildIntroThumbnailStyle(intro));
            if (_studioTimeline is not null)
            {
                // The timeline's intro drag range uses the same bounds as
                // ResolveIntroTimingForLength.
                _studioTimeline.IntroMinimumDuration100Nanoseconds =
                    TranscriptPauseThreshold100Nanoseconds;
                _studioTimeline.IntroMaximumDuration100Nanoseconds = 150_000_000L;
            }
        }
        finally
        {
            _updatingStudioEditors = previousUpdatingStudioEditors;
        }

        // Row visibility is applied outside the guard, after all control values are in place.
        ApplyStudioIntroRowVisibility(initialLayout: false);
    }

    private IntroThumbnailStyle BuildIntroThumbnailStyle(RecordingIntroScene? intro)
    {
        if (intro is null)
        {
            // With no intro, the thumbnails use the canvas color and the project background, with
            // a legacy background passed as null.
            return new IntroThumbnailStyle(
                "Inter",
                _state.Canvas.BackgroundColorBgra,
                _state.Background.IsLegacy ? null : _state.Background,
                0,
                0,
                RecordingPresentationAnimation.KineticWords,
                null);
        }

        // The active intro exists only once its switch is on, independent of the scene
        // checkbox the user may be toggling this very moment.
        // The with copy leaves _state untouched. The scene is forced on so ActiveIntro resolves it
        // even while the user's switch is off.
        var projected = _state with { Intro = intro with { IsEnabled = true } };
        // Falls back to the scene itself if the projection still yields no active intro.
        var current = projected.ActiveIntro ?? intro;
        return new IntroThumbnailStyle(
            current.FontFamily,
            current.BackgroundColorBgra,
            current.ResolveRenderBackground(),
            current.AccentColorBgra,
            current.TextColorBgra,
            current.Animation,
            current.LogoPng,
            current.ScreenPngs,
            current.BackgroundSource);
    }

    /// <summary>
    /// Picks the pace whose entrance plus exit is closest to the current legs, measured as the sum
    /// of absolute differences. On a tie, strict &lt; keeps the earlier index.
    /// </summary>
    private static int ResolveIntroPaceIndex(
        RecordingIntroTiming timing, IntroStyle style)
    {
        var index = 1;
        var best = long.MaxValue;
        for (var candidate = 0; candidate < IntroPaceFactors.Length; candidate++)
        {
            var pace = ResolveIntroPace(style, candidate);
            var difference = Math.Abs(
                pace.EntranceTicks - timing.EntranceDuration100Nanoseconds) +
                Math.Abs(pace.ExitTicks - timing.ExitDuration100Nanoseconds);
            if (difference < best)
            {
                index = candidate;
                best = difference;
            }
        }

        // A match must be within 20_000 ticks (2 ms). For example, being 5_000 off on entrance and
        // 10_000 off on exit gives 15_000, which matches.
        return best <= 20_000 ? index : -1;
    }

    /// <summary>
    /// Maps BackgroundSource to a chip: "style" is 0 and "video" is 1. "custom" splits by resolved
    /// kind into 4 (gradient), 5 (image) or 3 (anything else, including no background). Any other
    /// value, including null, gives 2.
    /// </summary>
    private static int ResolveIntroBackgroundSourceIndex(RecordingIntroScene intro) =>
        intro.BackgroundSource switch
        {
            "style" => 0,
            "video" => 1,
            "custom" => intro.ResolveRenderBackground()?.Kind switch
            {
                RecordingBackgroundKind.Gradient => 4,
                RecordingBackgroundKind.Image => 5,
                _ => 3,
            },
            _ => 2,
        };

    /// <summary>
    /// Turns a requested total length into legs, clamped to the timeline's range. The hold is
    /// capped at 10 s, so a 15 s request with 1 s in and 1 s out yields a 10 s hold.
    /// </summary>
    private static RecordingIntroTiming ResolveIntroTimingForLength(
        RecordingIntroTiming current, long length, IntroStyle style)
    {
        length = Math.Clamp(
            length,
            TranscriptPauseThreshold100Nanoseconds,
            150_000_000L);
        var entranceTicks = current.EntranceDuration100Nanoseconds;
        var exitTicks = current.ExitDuration100Nanoseconds;
        if (length - entranceTicks - exitTicks < MediaPlaybackClockMaximumDrift100Nanoseconds)
        {
            // Preserve the current pace while it still leaves the minimum hold; otherwise
            // fall back to the first pace before finally trimming the fixed time.
            (entranceTicks, exitTicks) = ResolveIntroPace(style, 0);
            if (length - entranceTicks - exitTicks < MediaPlaybackClockMaximumDrift100Nanoseconds)
            {
                entranceTicks = MinimumCinematicZoomHold100Nanoseconds;
                exitTicks = TranscriptPauseKeep100Nanoseconds;
            }
        }

        // If even the minimal legs exceed the length, the hold is forced up to its minimum, so the
        // total can run longer than requested.
        var holdTicks = Math.Clamp(
            length - entranceTicks - exitTicks,
            MediaPlaybackClockMaximumDrift100Nanoseconds,
            100_000_000L);
        return new RecordingIntroTiming(entranceTicks, holdTicks, exitTicks);
    }

    private void OnStudioIntroLengthSliderChanged(bool commit)
    {
        if (_introLengthSlider is null || _introLengthValue is null || _updatingStudioEditors)
        {
            return;
        }

        // The slider runs in 0.05 s steps.
        var length = _introLengthSlider.Value * (TimeSpan.TicksPerSecond / 20L);
        _introLengthValue.Text = $"{length / (double)TimeSpan.TicksPerSecond:0.00} s";
        // The label follows the drag live, but the scene changes only when the value is committed.
        if (!commit || _state.Intro is not { } intro)
        {
            return;
        }

        ApplyStudioIntroTiming(
            ResolveIntroTimingForLength(intro.ResolveTiming(), length, intro.ResolveStyle()),
            "length");
    }

    private void OnStudioIntroPaceChanged()
    {
        // An index of -1 means no chip is selected, so nothing is applied.
        if (_updatingStudioEditors || _introPaceChips?.SelectedIndex is not { } index || index < 0 ||
            _state.Intro is not { } intro)
        {
            return;
        }

        // A gear swaps both fixed legs for the style's rhythm while keeping the
        // chosen length.
        var timing = intro.ResolveTiming();
        var (entranceTicks, exitTicks) = ResolveIntroPace(intro.ResolveStyle(), index);
        // The hold absorbs the difference and is clamped, so the total length can shift when the
        // new legs leave too little or too much hold.
        var holdTicks = Math.Clamp(
            timing.Duration100Nanoseconds - entranceTicks - exitTicks,
            MediaPlaybackClockMaximumDrift100Nanoseconds,
            100_000_000L);
        ApplyStudioIntroTiming(
            new RecordingIntroTiming(entranceTicks, holdTicks, exitTicks),
            _introPaceChips.Items[index].ToLowerInvariant() + " pace");
    }

    private void ResizeStudioIntroFromTimeline(RecordingTimelineIntroDurationChangedEventArgs eventArgs)
    {
        // Ignores events for an intro other than the current one.
        if (_state.Intro is not { } intro || intro.Id != eventArgs.IntroId)
        {
            return;
        }

        ApplyStudioIntroTiming(
            ResolveIntroTimingForLength(
                intro.ResolveTiming(), eventArgs.Duration100Nanoseconds, intro.ResolveStyle()),
            "length");
    }

    /// <summary>
    /// Applies the timing to the current scene, normalizes it, and rewrites the status line, for
    /// example "Intro length • 3.20 s (0.60 in, 2.00 hold, 0.60 out)."
    /// </summary>
    private void ApplyStudioIntroTiming(RecordingIntroTiming timing, string what)
    {
        if (_restoringRecordingHistory || !_recordingEditingEnabled ||
            _state.Intro is not { } current)
        {
            return;
        }

        var resized = (current with
        {
            Duration100Nanoseconds = timing.Duration100Nanoseconds,
            EntranceDuration100Nanoseconds = timing.EntranceDuration100Nanoseconds,
            HoldDuration100Nanoseconds = timing.HoldDuration100Nanoseconds,
            ExitDuration100Nanoseconds = timing.ExitDuration100Nanoseconds,
        }).Normalize();
        // A no-op still refreshes the inspector, which snaps controls such as the slider back to
        // the stored values.
        if (resized == current)
        {
            RefreshStudioIntroInspector();
            return;
        }

        // The project position is read before _state changes, because the restore further down
        // needs the position from before the edit.
        var previousProjectPosition = TryCurrentStudioSourceTimestamp(out var preRollSeconds)
            ? (long?)preRollSeconds
            : null;
        RecordRecordingEditMutation();
        _state = _state.WithIntro(resized);
        RefreshStudioIntroInspector();
        UpdateStudioTimelineFromState();
        // A disabled intro is not on the timeline, so only the preview is refreshed.
        if (!resized.IsEnabled)
        {
            QueueStudioPreview();
        }
        else if (_selectedIntroId == resized.Id || _introInspectorCard?.Visible == true)
        {
            // While it is the selected clip, keep the playhead and drag what the user is
            // shaping: clamp it into the new span and preview that moment.
            SeekStudioTimeline(Math.Min(
                CurrentStudioTimestamp(),
                Math.Max(0, resized.Duration100Nanoseconds - 1)));
        }
        else
        {
            RestoreStudioProjectPositionAfterPreRollChange(previousProjectPosition);
        }

        _status.Text =
            $"Intro {what} • {TimestampToStudioSeconds(resized.Duration100Nanoseconds):0.00} s " +
            $"({TimestampToStudioSeconds(resized.EntranceDuration100Nanoseconds):0.00} in, " +
            $"{TimestampToStudioSeconds(resized.HoldDuration100Nanoseconds):0.00} hold, " +
            $"{TimestampToStudioSeconds(resized.ExitDuration100Nanoseconds):0.00} out).";
    }

    /// <summary>
    /// Switches the intro on or off while keeping its settings. Returns early when the requested
    /// state already holds.
    /// </summary>
    private void SetStudioIntroEnabled(bool enabled)
    {
        if (_updatingStudioEditors || _restoringRecordingHistory || !_recordingEditingEnabled ||
            _state.Intro is not { } intro || intro.IsEnabled == enabled)
        {
            return;
        }

        var previousProjectPosition = TryCurrentStudioSourceTimestamp(out var preRollSeconds)
            ? (long?)preRollSeconds
            : null;
        RecordRecordingEditMutation();
        _state = _state.WithIntro(intro with { IsEnabled = enabled });
        RefreshStudioIntroInspector();
        UpdateStudioTimelineFromState();
        RefreshPreviewTransparencyChecker();
        if (enabled)
        {
            // Show the staged scene itself while its section is open instead of the
            // moment behind it (a stale playhead may sit outside the intro entirely).
            var timing = intro.ResolveTiming();
            // The timing comes from the pre-toggle scene, which is fine because IsEnabled does not
            // change it.
            SeekStudioTimeline(timing.HoldStart100Nanoseconds + timing.HoldDuration100Nanoseconds / 2);
            _status.Text = "Intro on.";
        }
        else
        {
            RestoreStudioProjectPositionAfterPreRollChange(previousProjectPosition);
            _status.Text = "Intro off • its settings are kept; preview and export start with the video.";
        }
    }

    /// <summary>
    /// The shared path for non-timing edits: change builds the new scene, and an unchanged
    /// normalized result only resyncs the inspector.
    /// </summary>
    private void SetStudioIntro(
        Func<RecordingIntroScene, RecordingIntroScene> change, string status)
    {
        if (_updatingStudioEditors || _restoringRecordingHistory || !_recordingEditingEnabled ||
            _state.Intro is not { } intro)
        {
            return;
        }

        var changed = change(intro).Normalize();
        if (changed == intro)
        {
            RefreshStudioIntroInspector();
            return;
        }

        RecordRecordingEditMutation();
        _state = _state.WithIntro(changed);
        RefreshStudioIntroInspector();
        if (_studioTimeline is not null)
        {
            // Only the timeline's scene is updated here, rather than rebuilding the whole timeline
            // from state.
            _studioTimeline.IntroScene = _state.Intro;
        }

        // A changed background feeds the timeline swatches and the transparency check.
        RefreshPreviewTransparencyChecker();
        QueueStudioPreview();
        _status.Text = status;
    }
}
