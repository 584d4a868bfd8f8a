/*
 * Builds the zoom track inspector card and handles changes to the automatic zoom sensitivity. The
 * card reuses the existing _smartZoom toggle and adds a generate button, a sensitivity choice and
 * a help note. All are placed by an InspectorRowLayout that is kept in _zoomTrackRowLayout and
 * re-applied when the note text changes. Changing the sensitivity updates the field, saves the
 * preference in the background, regenerates zooms when the track has automatic segments and
 * editing is enabled, and then refreshes the timeline.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    // ── Zoom track inspector ──────

    // The zoom's 3D look choices: the video's own look ("Video"), then every 3D preset.
    private static readonly (Tilt3DPresetId Id, string Name)[] ZoomTilt3DLooks =
    [
        (Tilt3DPresetId.Custom, "Video"),
        (Tilt3DPresetId.Off, "Flat"),
        (Tilt3DPresetId.Subtle, "Subtle"),
        (Tilt3DPresetId.Hero, "Hero"),
        (Tilt3DPresetId.IsoLeft, "Iso left"),
        (Tilt3DPresetId.IsoRight, "Iso right"),
        (Tilt3DPresetId.TiltUp, "Tilt up"),
        (Tilt3DPresetId.SideLeft, "Side left"),
        (Tilt3DPresetId.SideRight, "Side right"),
        (Tilt3DPresetId.LowAngle, "Low angle"),
        (Tilt3DPresetId.Dramatic, "Dramatic"),
        (Tilt3DPresetId.Float, "Float"),
    ];

    private Panel BuildZoomTrackInspectorCard()
    {
        Panel card = CreateInspectorCard("Zoom track", 170);
        // Keeps the layout in a field so the rows can be laid out again outside this builder.
        var rows = new InspectorRowLayout(card, 38, 14, 8, 14);
        _zoomTrackRowLayout = rows;

        _smartZoom.Dock = DockStyle.None;
        _smartZoom.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _smartZoom.Text = "Enable zoom track";
        _smartZoom.AccessibleName = "Enable timeline zooms during preview and export";
        card.Controls.Add(_smartZoom);

        _generateZooms = new ModernActionButton(_theme, false)
        {
            Height = 36,
            Text = "Generate zooms",
            Font = CreateRecordingPrimaryActionFont(),
            AccessibleName = "Generate automatic zooms from retained interaction data",
            Enabled = BuildCurrentAutomaticStudioZoomSuggestions().Count > 0,
        };
        _generateZooms.Click += (_, _) => GenerateAutomaticStudioZooms();
        card.Controls.Add(_generateZooms);

        ModernTextLabel sensitivityCaption = AddInspectorCaption(card, "Sensitivity", 0, 0);
        _autoZoomSensitivityChoice = CreateChoice(
            _theme,
            0,
            0,
            StudioExportCardMinWidthDip,
            "How many automatic zooms to plan");
        _autoZoomSensitivityChoice.Items.AddRange(new object[]
        {
            "Fewer zooms",
            "Balanced",
            "More zooms",
        });
        // Item indexes 0 to 2 are cast directly to and from RecordingAutoZoomSensitivity, so the
        // item order must match the enum values.
        _autoZoomSensitivityChoice.SelectedIndex = (int)_autoZoomSensitivity;
        _autoZoomSensitivityChoice.SelectedIndexChanged += (_, _) => ChangeAutoZoomSensitivity();
        card.Controls.Add(_autoZoomSensitivityChoice);

        // The note is chosen in priority order: existing suggestions first, then recorded pointer
        // samples, then the unavailable message.
        _zoomTrackHelp = new ModernTextLabel
        {
            Height = StudioTimelineBarHeightDip,
            Text = _timelineAnalysis.SmartZoomSuggestions.Count > 0
                ? "Regenerating keeps manual intervals. Select a zoom to edit timing, amount, easing, or focus."
                : _timelineAnalysis.CursorSamples.Count > 0
                    ? "Recorded pointer data is available for automatic zoom planning."
                    : "Automatic zooms unavailable: this recording has no retained interaction data to analyze.",
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AutoEllipsis = false,
        };
        RecordingThemeRoles.SetThemeRole(_zoomTrackHelp, RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(_zoomTrackHelp);

        rows.AddRow(null, _smartZoom, 0, null, -1, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddRow(sensitivityCaption, _autoZoomSensitivityChoice, 0, null, 6, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddRow(null, _generateZooms, 0, null, 8, StudioPopoverBeakWidthDip, 28, -1, false);
        rows.AddNote(_zoomTrackHelp, 6, StudioTimelineBarHeightDip);
        rows.Apply(card.Width);
        // The layout is recomputed for the new note text whenever that text changes.
        _zoomTrackHelp.TextChanged += (_, _) => rows.Apply(card.Width);

        // Runs after the first layout so the card starts in step with the current state.
        RefreshStudioZoomTrackInspector();
        return card;
    }

    private void ChangeAutoZoomSensitivity()
    {
        ModernChoice? choice = _autoZoomSensitivityChoice;
        // Does nothing when there is no choice, no selection (-1), or a repeat of the current
        // value, so no save or regeneration happens.
        if (choice is null || choice.SelectedIndex < 0 || choice.SelectedIndex == (int)_autoZoomSensitivity)
        {
            return;
        }

        _autoZoomSensitivity = (RecordingAutoZoomSensitivity)choice.SelectedIndex;
        AppSettings? settings = _autoZoomSettings;
        if (settings is not null)
        {
            // Copied into a local so the update lambda captures this value rather than reading the
            // field later.
            RecordingAutoZoomSensitivity chosen = _autoZoomSensitivity;
            // Fire-and-forget: the task is discarded, and ObserveAutoZoomPreferenceSaveAsync
            // handles its failures.
            _ = ObserveAutoZoomPreferenceSaveAsync(SettingsGate.UpdateAsync(
                settings,
                live => live.RecordingAutoZoomSensitivity = chosen,
                null));
        }

        // Automatic zooms follow the new sensitivity; manual-only tracks are left alone.
        if (_state.CameraTrack.BuildSegments(_source.Duration100Nanoseconds).Any(segment => !segment.IsManual)
            && _recordingEditingEnabled)
        {
            // Runs only when at least one segment for the full source duration is not manual, and
            // only while editing is enabled.
            GenerateAutomaticStudioZooms();
        }

        // Runs whether or not zooms were regenerated.
        UpdateStudioTimelineFromState();
    }

    /// <summary>
    /// Only IOException, UnauthorizedAccessException and InvalidOperationException are journaled.
    /// Any other exception type still faults the returned task. ConfigureAwait(false) means Report
    /// may run off the UI thread.
    /// </summary>
    private static async Task ObserveAutoZoomPreferenceSaveAsync(Task save)
    {
        try
        {
            await save.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or InvalidOperationException)
        {
            UiWorkJournal.Report("recording-auto-zoom-sensitivity-save", exception);
        }
    }
}
