/*
 * Builds and drives the Cursor inspector card and handles mouse dragging and wheel zooming of the
 * device frame in the studio preview. The card's editors start from `_state.Cursor`, and any later
 * edit runs through `UpdateStudioCursorFromEditors`, which records history, replaces the cursor
 * settings and queues a preview. Cursor editing is allowed only when the timeline has cursor
 * samples and a known baked presentation without cursor pixels; click effects follow the same rule
 * for mouse clicks. `_updatingStudioEditors` and `_restoringRecordingHistory` suppress that
 * handler while code sets editor values itself. Device drags run in order: begin (arm and
 * capture), update (threshold, then offset from the start snapshot) and end (commit history or
 * treat as a click).
 */
using System.Diagnostics.CodeAnalysis;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    private Panel BuildCursorInspectorCard()
    {
        Panel card = CreateInspectorCard("Cursor", 425);

        // A null `BakedPresentation` (legacy metadata) makes both flags false, so every cursor
        // editor starts disabled; the same two expressions are recomputed in the update and enable
        // methods.
        bool cursorAvailable = _timelineAnalysis.CursorSamples.Count > 0
            && _timelineAnalysis.BakedPresentation is { } cursorPresentation
            && !cursorPresentation.HasFlag(RecordingTimelineBakedPresentation.Cursor);
        bool clicksAvailable = _timelineAnalysis.MouseClickEvents.Count > 0
            && _timelineAnalysis.BakedPresentation is { } clickPresentation
            && !clickPresentation.HasFlag(RecordingTimelineBakedPresentation.MouseClicks);
        // The same layout object is kept in `_cursorRowLayout` so the card can be laid out again
        // later, and rows are stacked in the order `AddRow` and `AddNote` are called.
        InspectorRowLayout layout = new(card, 42, 14, 27, 14);
        _cursorRowLayout = layout;
        ModernTextLabel styleLabel = AddInspectorCaption(card, "Style");
        _cursorStyle = CreateChoice(_theme, 0, 0, 260, "Rendered cursor style");
        _cursorStyle.Items.AddRange(
        [
            "Outline",
            "Standard pointer",
            "Glass touch",
            "Hidden",
            "Glenbrook"
        ]);
        // Index order must match the `Items` order above and the reverse switch in
        // `UpdateStudioCursorFromEditors`; any style not listed there falls to index 0.
        _cursorStyle.SelectedIndex = _state.Cursor.Style switch
        {
            RecordingCursorStyle.StandardPointer => 1,
            RecordingCursorStyle.GlassTouch => 2,
            RecordingCursorStyle.Hidden => 3,
            RecordingCursorStyle.Glenbrook => 4,
            _ => 0
        };
        _cursorStyle.Enabled = cursorAvailable;
        card.Controls.Add(_cursorStyle);
        layout.AddRow(styleLabel, _cursorStyle);

        ModernTextLabel sizeLabel = AddInspectorCaption(card, "Size");
        _cursorSize = CreateNumberBox(_theme, 0, 0, 112);
        _cursorSize.Minimum = 50;
        _cursorSize.Maximum = 400;
        _cursorSize.Increment = 5;
        _cursorSize.Value = _state.Cursor.SizePercent;
        _cursorSize.AccessibleName = "Rendered cursor size percent";
        _cursorSize.Enabled = cursorAvailable;
        card.Controls.Add(_cursorSize);
        ModernTextLabel sizeUnitLabel = AddInspectorCaption(card, "%", 0, 28);
        layout.AddRow(sizeLabel, _cursorSize, 112,
            sizeUnitLabel);

        ModernTextLabel movementLabel = AddInspectorCaption(card, "Movement");
        _cursorSpeed = CreateChoice(_theme, 0, 0, 260, "Replacement cursor movement speed");
        _cursorSpeed.Items.AddRange(["Slow · cinematic", "Medium · balanced", "Fast · hasty tilt"]);
        _cursorSpeed.SelectedIndex = _state.Cursor.Speed switch
        {
            RecordingMotionSpeed.Slow => 0,
            RecordingMotionSpeed.Fast => 2,
            _ => 1
        };
        _cursorSpeed.Enabled = cursorAvailable;
        card.Controls.Add(_cursorSpeed);
        layout.AddRow(movementLabel, _cursorSpeed);

        ModernTextLabel clickLabel = AddInspectorCaption(card, "Click effect");
        _cursorClickEffect = CreateChoice(_theme, 0, 0, 260, "Mouse click animation style");
        _cursorClickEffect.Items.AddRange(["None", "Press", "Target", "Ring", "Touch", "Halo", "Spark"]);
        // The enum value is used directly as the index, so the seven item strings must stay in the
        // same order as `RecordingClickEffectStyle`.
        _cursorClickEffect.SelectedIndex = (int)_state.Cursor.ClickEffect;
        _cursorClickEffect.Enabled = clicksAvailable;
        card.Controls.Add(_cursorClickEffect);
        layout.AddRow(clickLabel, _cursorClickEffect);

        _cursorAvailability = new ModernTextLabel
        {
            Text = GetCursorAvailabilityMessage(cursorAvailable, clicksAvailable),
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AutoEllipsis = true
        };
        RecordingThemeRoles.SetThemeRole(_cursorAvailability, RecordingThemeRole.Card,
            RecordingThemeRole.MutedText);
        card.Controls.Add(_cursorAvailability);
        layout.AddNote(_cursorAvailability, -1, 22);
        // A longer or shorter availability message can change the note's height, so the inspector
        // cards are laid out again whenever its text changes.
        _cursorAvailability.TextChanged += (_, _) => RelayoutStudioInspectorCards();

        _cursorHideWhenIdle = CreateToggle(_theme, "Hide cursor when idle", 0, 0, 260);
        _cursorHideWhenIdle.AccessibleName = "Hide cursor when not moving";
        _cursorHideWhenIdle.Checked = _state.Cursor.HideWhenIdle;
        _cursorHideWhenIdle.Enabled = cursorAvailable;
        card.Controls.Add(_cursorHideWhenIdle);
        layout.AddRow(null, _cursorHideWhenIdle, gapBeforeDip: 2);

        ModernTextLabel idleLabel = AddInspectorCaption(card, "Inactivity (seconds)", 0, 230);
        _cursorIdleSeconds = CreateNumberBox(_theme, 0, 0, 124);
        _cursorIdleSeconds.Minimum = 0.5M;
        _cursorIdleSeconds.Maximum = 60M;
        _cursorIdleSeconds.DecimalPlaces = 1;
        _cursorIdleSeconds.Increment = 0.5M;
        // Timeouts are stored in 100-nanosecond units, 10,000,000 per second; for example,
        // 25,000,000 shows as 2.5 seconds.
        _cursorIdleSeconds.Value = _state.Cursor.IdleTimeout100Nanoseconds / 10_000_000M;
        _cursorIdleSeconds.AccessibleName = "Cursor inactivity seconds before fading out";
        // The timeout box is active only while hiding when idle is on, and the update handler
        // keeps that rule after each toggle.
        _cursorIdleSeconds.Enabled = cursorAvailable && _state.Cursor.HideWhenIdle;
        card.Controls.Add(_cursorIdleSeconds);
        layout.AddRow(idleLabel, _cursorIdleSeconds, 124, gapBeforeDip: 12);

        _cursorLoopToStart = CreateToggle(_theme, "Return to start at the end", 0, 0, 260);
        _cursorLoopToStart.AccessibleName = "Cursor glides back to its starting point at the end so the video loops";
        _cursorLoopToStart.Checked = _state.Cursor.LoopToStart;
        _cursorLoopToStart.Enabled = cursorAvailable;
        card.Controls.Add(_cursorLoopToStart);
        layout.AddRow(null, _cursorLoopToStart, gapBeforeDip: 8);
        layout.Apply(card.Width);

        // Handlers are attached only after all initial values are set, so filling the editors from
        // state does not record a history entry or change the state.
        _cursorLoopToStart.CheckedChanged += (_, _) => UpdateStudioCursorFromEditors();
        _cursorHideWhenIdle.CheckedChanged += (_, _) => UpdateStudioCursorFromEditors();
        _cursorIdleSeconds.ValueChanged += (_, _) => UpdateStudioCursorFromEditors();
        _cursorStyle.SelectedIndexChanged += (_, _) => UpdateStudioCursorFromEditors();
        _cursorSize.ValueChanged += (_, _) => UpdateStudioCursorFromEditors();
        _cursorSpeed.SelectedIndexChanged += (_, _) => UpdateStudioCursorFromEditors();
        _cursorClickEffect.SelectedIndexChanged += (_, _) => UpdateStudioCursorFromEditors();
        return card;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first match wins: legacy metadata, a cursor already in
    /// the pixels, no cursor samples, clicks that cannot be rendered while clicks exist, and only
    /// then the fully editable message.
    /// </summary>
    private string GetCursorAvailabilityMessage(bool canReplaceCursor, bool canRenderClicks)
    {
        if (_timelineAnalysis.BakedPresentation is null)
            return "Legacy metadata cannot prove a clean pointer layer, so replacement is unavailable.";
        if (_timelineAnalysis.BakedPresentation.Value.HasFlag(RecordingTimelineBakedPresentation.Cursor))
            return "This original recording already contains pointer pixels. Replacement is blocked to prevent a duplicate cursor.";
        if (_timelineAnalysis.CursorSamples.Count == 0)
            return canRenderClicks
                ? "Click effects are editable; this recording has no retained cursor samples to restyle."
                : "No retained cursor metadata is available for this recording.";
        if (!canRenderClicks && _timelineAnalysis.MouseClickEventCount > 0)
            return "Cursor styling is available; click effects are baked or unavailable for this original recording.";
        if (!canReplaceCursor)
            return "Cursor presentation is unavailable for this recording.";
        return "Cursor and click presentation stay editable and render after motion processing.";
    }

    /// <summary>
    /// Applies idle-hiding defaults only to a recording that is not yet backed by a project file; a
    /// saved project keeps its own settings. For example, 90 seconds is clamped to 60 and stored as
    /// 600,000,000.
    /// </summary>
    public void ConfigureCursorIdleDefaults(bool enabled, decimal seconds)
    {
        if (_recordingProjectPath is not null)
            return;

        _state = _state.WithCursor(_state.Cursor with
        {
            HideWhenIdle = enabled,
            IdleTimeout100Nanoseconds = (long)(Math.Clamp(seconds, 0.5M, 60M) * 10_000_000M)
        });
        // Setting the flag makes the editor change events return early, so these assignments
        // neither add a history entry nor overwrite the state built just above.
        _updatingStudioEditors = true;
        try
        {
            _cursorHideWhenIdle.Checked = _state.Cursor.HideWhenIdle;
            _cursorIdleSeconds.Value = Math.Clamp(seconds, 0.5M, 60M);
            _cursorIdleSeconds.Enabled = _cursorStyle.Enabled && enabled;
        }
        finally { _updatingStudioEditors = false; }
    }

    /// <summary>
    /// Turns the current editor values into a new `RecordingCursorEditSettings`. Each part that
    /// cannot be edited for this recording keeps its value from `_state.Cursor`, so a disabled
    /// editor never overrides stored settings.
    /// </summary>
    private void UpdateStudioCursorFromEditors()
    {
        // Returns early while code is filling the editors or restoring history, and before the
        // card exists; `CursorEditorsBuilt` also tells the compiler the editor fields are non-null
        // after this point.
        if (_updatingStudioEditors || _restoringRecordingHistory || !CursorEditorsBuilt())
            return;
        bool canReplaceCursor = _timelineAnalysis.CursorSamples.Count > 0
            && _timelineAnalysis.BakedPresentation is { } cursorPresentation
            && !cursorPresentation.HasFlag(RecordingTimelineBakedPresentation.Cursor);
        bool canRenderClicks = _timelineAnalysis.MouseClickEvents.Count > 0
            && _timelineAnalysis.BakedPresentation is { } clickPresentation
            && !clickPresentation.HasFlag(RecordingTimelineBakedPresentation.MouseClicks);
        // With nothing editable, the method returns before `RecordRecordingEditMutation`, so no
        // empty history entry is made.
        if (!canReplaceCursor && !canRenderClicks)
            return;
        // Index 0, listed as "Outline", becomes `RecordingCursorStyle.MacOS`, as does any index
        // outside the switch.
        RecordingCursorStyle style = canReplaceCursor
            ? _cursorStyle.SelectedIndex switch
            {
                1 => RecordingCursorStyle.StandardPointer,
                2 => RecordingCursorStyle.GlassTouch,
                3 => RecordingCursorStyle.Hidden,
                4 => RecordingCursorStyle.Glenbrook,
                _ => RecordingCursorStyle.MacOS
            }
            : _state.Cursor.Style;
        // `Enum.IsDefined` guards the cast, so an index of -1 (no selection) or an index past the
        // enum keeps the stored click effect.
        RecordingClickEffectStyle clickEffect = canRenderClicks
            && Enum.IsDefined(typeof(RecordingClickEffectStyle), _cursorClickEffect.SelectedIndex)
            ? (RecordingClickEffectStyle)_cursorClickEffect.SelectedIndex
            : _state.Cursor.ClickEffect;
        // The history entry is recorded before `_state` is replaced, so undo returns to the
        // settings as they were before this edit.
        RecordRecordingEditMutation();
        _state = _state.WithCursor(new RecordingCursorEditSettings(style, clickEffect,
            canReplaceCursor ? (int)_cursorSize.Value : _state.Cursor.SizePercent)
        {
            Speed = canReplaceCursor ? MotionSpeedFromIndex(_cursorSpeed.SelectedIndex) : _state.Cursor.Speed,
            HideWhenIdle = canReplaceCursor ? _cursorHideWhenIdle.Checked : _state.Cursor.HideWhenIdle,
            StabilizeTypingCursor = _state.Cursor.StabilizeTypingCursor,
            LoopToStart = canReplaceCursor ? _cursorLoopToStart.Checked : _state.Cursor.LoopToStart,
            IdleTimeout100Nanoseconds = canReplaceCursor
                ? (long)(_cursorIdleSeconds.Value * 10_000_000M)
                : _state.Cursor.IdleTimeout100Nanoseconds
        });
        _cursorIdleSeconds.Enabled = canReplaceCursor && _state.Cursor.HideWhenIdle;
        QueueStudioPreview();
        // The status line always names the style combo's text and the size, and names the click
        // effect only when it is not `None`.
        _status.Text = $"Cursor: {GetChoiceText(_cursorStyle)} • {_state.Cursor.SizePercent}%" +
            (_state.Cursor.ClickEffect == RecordingClickEffectStyle.None ? " • click effect off." : " • " + GetChoiceText(_cursorClickEffect) + " click effect.");
    }

    /// <summary>
    /// True only when all seven editors exist; the attribute lets callers use the fields without
    /// null checks after a true result.
    /// </summary>
    [MemberNotNullWhen(true, nameof(_cursorStyle), nameof(_cursorSize), nameof(_cursorSpeed),
        nameof(_cursorHideWhenIdle), nameof(_cursorIdleSeconds), nameof(_cursorLoopToStart), nameof(_cursorClickEffect))]
    private bool CursorEditorsBuilt() => _cursorStyle is not null &&
        _cursorSize is not null &&
        _cursorSpeed is not null &&
        _cursorHideWhenIdle is not null &&
        _cursorIdleSeconds is not null &&
        _cursorLoopToStart is not null &&
        _cursorClickEffect is not null;

    /// <summary>
    /// Each editor is null-checked on its own, so this can run before the card is built; the
    /// editors are enabled only when editing is on and the recording allows that part.
    /// </summary>
    private void SetStudioCursorEditorsEnabled(bool editingEnabled)
    {
        bool canReplaceCursor = _timelineAnalysis.CursorSamples.Count > 0
            && _timelineAnalysis.BakedPresentation is { } cursorPresentation
            && !cursorPresentation.HasFlag(RecordingTimelineBakedPresentation.Cursor);
        bool canRenderClicks = _timelineAnalysis.MouseClickEvents.Count > 0
            && _timelineAnalysis.BakedPresentation is { } clickPresentation
            && !clickPresentation.HasFlag(RecordingTimelineBakedPresentation.MouseClicks);
        if (_cursorStyle is not null) _cursorStyle.Enabled = editingEnabled && canReplaceCursor;
        if (_cursorSize is not null) _cursorSize.Enabled = editingEnabled && canReplaceCursor;
        if (_cursorSpeed is not null) _cursorSpeed.Enabled = editingEnabled && canReplaceCursor;
        if (_cursorClickEffect is not null)
            _cursorClickEffect.Enabled = editingEnabled && canRenderClicks;
        if (_cursorHideWhenIdle is not null)
            _cursorHideWhenIdle.Enabled = editingEnabled && canReplaceCursor;
        if (_cursorIdleSeconds is not null)
            _cursorIdleSeconds.Enabled = editingEnabled && canReplaceCursor && _state.Cursor.HideWhenIdle;
        if (_cursorLoopToStart is not null)
            _cursorLoopToStart.Enabled = editingEnabled && canReplaceCursor;
    }

    /// <summary>
    /// Copies `_state.Cursor` back into the editors using the same index mappings as the builder.
    /// The fields inside the `_cursorSpeed` block are accessed with no null check of their own.
    /// </summary>
    private void SynchronizeStudioCursorEditorsFromState()
    {
        if (_cursorStyle is not null)
            _cursorStyle.SelectedIndex = _state.Cursor.Style switch
            {
                RecordingCursorStyle.StandardPointer => 1,
                RecordingCursorStyle.GlassTouch => 2,
                RecordingCursorStyle.Hidden => 3,
                RecordingCursorStyle.Glenbrook => 4,
                _ => 0
            };
        if (_cursorSize is not null)
            _cursorSize.Value = _state.Cursor.SizePercent;
        if (_cursorSpeed is not null)
        {
            _cursorSpeed.SelectedIndex = MotionSpeedIndex(_state.Cursor.Speed);
            _cursorHideWhenIdle.Checked = _state.Cursor.HideWhenIdle;
            _cursorIdleSeconds.Value = _state.Cursor.IdleTimeout100Nanoseconds / 10_000_000M;
            // The timeout box follows the style combo's enabled state, which already combines
            // editing and cursor availability, so idle seconds is editable only when hiding is on.
            _cursorIdleSeconds.Enabled = _cursorStyle?.Enabled == true && _state.Cursor.HideWhenIdle;
        }
        if (_cursorLoopToStart is not null)
            _cursorLoopToStart.Checked = _state.Cursor.LoopToStart;
        if (_cursorClickEffect is not null)
            _cursorClickEffect.SelectedIndex = (int)_state.Cursor.ClickEffect;
    }

    /// <summary>
    /// Returns the card's two numeric editors, cursor size and idle seconds.
    /// </summary>
    private ModernNumberBox[] GetCursorHistoryNumberBoxes() => [_cursorSize, _cursorIdleSeconds];

    /// <summary>
    /// True only when device framing is enabled, a tilt preview exists, and the point lies inside
    /// the preview frame bounds but does not map onto the recording frame, that is, on the device
    /// backdrop around the video.
    /// </summary>
    private bool IsOverStudioDeviceBackdrop(System.Drawing.Point location)
    {
        if (!_state.Device.Enabled || _previewTilt3D is not { } device ||
            !TryGetStudioPreviewFrameBounds(out System.Drawing.RectangleF frame) ||
            !frame.Contains(location))
            return false;
        return !TryMapPreviewPointToFrameNormalized(location, clampToFrame: false, out _, out _);
    }

    /// <summary>
    /// A double-click on the backdrop fits the device at once. A single press only arms the drag,
    /// storing the start point and a snapshot of the device settings, and captures the mouse so
    /// moves outside the preview still arrive.
    /// </summary>
    private bool TryBeginStudioDeviceDrag(System.Windows.Forms.MouseEventArgs eventArgs)
    {
        if (!_recordingEditingEnabled || !IsOverStudioDeviceBackdrop(eventArgs.Location))
            return false;
        if (eventArgs.Clicks >= 2)
        {
            FitStudioDevice();
            return true;
        }
        _deviceDragArmed = true;
        _deviceDragStart = eventArgs.Location;
        _deviceDragFrom = _state.Device;
        _preview.Capture = true;
        return true;
    }

    /// <summary>
    /// Returns true while a drag is armed so the caller does not process the move as anything else.
    /// </summary>
    private bool UpdateStudioDeviceDrag(System.Drawing.Point location)
    {
        if (!_deviceDragArmed)
            return false;
        if (!_deviceDragging)
        {
            // Movement counts as a drag only after it leaves half the system drag rectangle; with
            // a 4×4 drag size, moves of 2 pixels or less on both axes are ignored.
            Size drag = System.Windows.Forms.SystemInformation.DragSize;
            if (Math.Abs(location.X - _deviceDragStart.X) <= drag.Width / 2 &&
                Math.Abs(location.Y - _deviceDragStart.Y) <= drag.Height / 2)
                return true;
            _deviceDragging = true;
            // The history gesture begins only once the threshold is crossed, so a plain click adds
            // no history.
            BeginRecordingEditHistoryGesture();
            _preview.Cursor = System.Windows.Forms.Cursors.SizeAll;
        }
        if (!TryGetStudioPreviewFrameBounds(out System.Drawing.RectangleF frame) ||
            frame.Width <= 0f || frame.Height <= 0f)
            return true;
        DeviceFrameSettings start = _deviceDragFrom;
        // Offsets are frame fractions taken from the start snapshot, not added step by step; for
        // example, moving 96 pixels across a 960-pixel-wide frame sets OffsetX to the start value
        // plus 0.1.
        double horizontal = (double)(location.X - _deviceDragStart.X) / frame.Width;
        double vertical = (double)(location.Y - _deviceDragStart.Y) / frame.Height;
        SetStudioDeviceFraming(start with
        {
            FreeFraming = true,
            OffsetX = start.OffsetX + horizontal,
            OffsetY = start.OffsetY + vertical
        });
        _status.Text = "Moving the device. Double-click around it to fit it again.";
        return true;
    }

    /// <summary>
    /// Ends a drag only on the left button. A press that never crossed the threshold is treated as
    /// a click and selects the region under the pointer, while a real drag commits its history
    /// gesture.
    /// </summary>
    private bool EndStudioDeviceDrag(System.Windows.Forms.MouseEventArgs eventArgs)
    {
        if (!_deviceDragArmed || eventArgs.Button != System.Windows.Forms.MouseButtons.Left)
            return false;
        bool dragged = _deviceDragging;
        _deviceDragArmed = false;
        _deviceDragging = false;
        _preview.Capture = false;
        if (dragged)
        {
            CommitRecordingEditHistoryGesture();
            _status.Text = FormattableString.Invariant($"Device at {_state.Device.Zoom * 100d:0}%, moved {_state.Device.OffsetX * 100d:0}% across and {_state.Device.OffsetY * 100d:0}% down. Framing is Free.");
        }
        else
        {
            SelectStudioRegionAtPreviewPoint(eventArgs.Location);
        }
        // The pointer shape is chosen again from the release position, so it stays the move cursor
        // if the button is released over the backdrop.
        _preview.Cursor = IsOverStudioDeviceBackdrop(eventArgs.Location)
            ? System.Windows.Forms.Cursors.SizeAll
            : System.Windows.Forms.Cursors.Default;
        return true;
    }

    /// <summary>
    /// Each 120-unit wheel notch multiplies zoom by 1.1; for example, a delta of 240 scales zoom by
    /// 1.21 and a delta of -120 divides it by 1.1. The zoom is anchored at the pointer's position
    /// in the frame, clamped to 0–1 on each axis.
    /// </summary>
    private void ZoomStudioDeviceAtPreview(System.Windows.Forms.MouseEventArgs eventArgs)
    {
        if (!TryGetStudioPreviewFrameBounds(out System.Drawing.RectangleF frame) ||
            frame.Width <= 0f || frame.Height <= 0f)
            return;
        BeginPreviewWheelGesture();
        double anchorX = Math.Clamp((double)(eventArgs.X - frame.Left) / frame.Width, 0d, 1d);
        double anchorY = Math.Clamp((double)(eventArgs.Y - frame.Top) / frame.Height, 0d, 1d);
        // Zooming always switches the device to free framing before the new zoom is computed.
        DeviceFrameSettings start = _state.Device with { FreeFraming = true };
        double zoom = start.Zoom * Math.Pow(1.1, eventArgs.Delta / 120d);
        SetStudioDeviceFraming(DeviceSceneRenderer.ZoomFramingAbout(start, zoom, anchorX, anchorY));
        _status.Text = FormattableString.Invariant($"Device {_state.Device.Zoom * 100d:0}% (wheel over the preview). Drag around the device to move it, double-click there to fit it.");
    }

    /// <summary>Fits the device back into the frame: free framing off, zoom and offset reset.</summary>
    private void FitStudioDevice()
    {
        // Already fitted framing returns here, so no history commit or state change happens.
        if (!_state.Device.FreeFraming)
            return;
        CommitRecordingEditHistoryGesture();
        SetStudioDevice(device => device with
        {
            FreeFraming = false,
            Zoom = 1d,
            OffsetX = 0d,
            OffsetY = 0d
        });
        _status.Text = "The device fits the frame again.";
    }

    /// <summary>Keeps the device framing in view.</summary>
    private void SetStudioDeviceFraming(DeviceFrameSettings framing)
    {
        (int outputWidth, int outputHeight) = _previewTilt3D is { } tilt
            ? (tilt.Width, tilt.Height) : (16, 9);
        // Settings are normalized and then kept in view of the tilt preview's output size; without
        // a tilt preview, a 16×9 size is used so only the aspect ratio counts.
        DeviceFrameSettings kept = Imaging.DeviceSceneRenderer.KeepFramingInView(framing.Normalize(), outputWidth, outputHeight);
        SetStudioDevice(_ => kept);
    }
}
